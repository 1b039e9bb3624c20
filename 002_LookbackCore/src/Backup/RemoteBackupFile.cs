namespace Lookback.Core.Backup;

/// <summary>Um ficheiro que está no destino, tal como o fornecedor o lista.</summary>
public sealed record RemoteBackupFile(string Name, long Size, DateTimeOffset Modified);
