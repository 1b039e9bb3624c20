namespace Lookback.Core.Online;

/// <summary>
/// Uma pasta da cache online: totais de mensagens e por ler, quantas já estão arquivadas e a última
/// sincronização (null se nunca sincronizou).
/// </summary>
public sealed record OnlineFolderRow(
    string Path,
    string? Delimiter,
    bool Selectable,
    bool Duplicate,
    long Messages,
    long Unread,
    long Archived,
    DateTimeOffset? SyncedAt,
    uint UidValidity);
