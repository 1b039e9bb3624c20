namespace Lookback.Core.Archiving;

/// <summary>
/// Progress for one block of one folder. The counts are cumulative for the run, Partial marks a
/// block whose commit saved only part of its messages, and Working is true while the block is still
/// being copied (false once it is done).
/// </summary>
public sealed record ArchiveProgress(
    string Folder,
    int BlockIndex,
    int BlocksTotal,
    int ProcessedInFolder,
    int TotalInFolder,
    int Copied,
    int Deleted,
    int Failed,
    // O commit deste bloco só gravou o que havia — o arquivo ficou atrás do servidor.
    bool Partial = false,
    bool Working = false);
