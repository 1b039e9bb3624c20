namespace Lookback.Core.Online;

/// <summary>Прогресс фоновой синхронизации кэша: текущая папка и счётчик обработанных папок.</summary>
public sealed record OnlineSyncProgress(
    string Folder,
    int FoldersDone,
    int FoldersTotal);
