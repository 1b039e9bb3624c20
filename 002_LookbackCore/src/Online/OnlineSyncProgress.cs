namespace Lookback.Core.Online;

/// <summary>Progresso da sincronização da cache em segundo plano: a pasta atual e quantas pastas já foram tratadas.</summary>
public sealed record OnlineSyncProgress(
    string Folder,
    int FoldersDone,
    int FoldersTotal);
