namespace Lookback.Core.Backup;

/// <summary>
/// O que o utilizador escolheu levar na cópia: o arquivo da conta e, opcionalmente, a chave.
/// </summary>
public sealed record BackupSource(string AccountName, string ArchivePath, string? ArchiveName = null, string? Key = null);

/// <summary>Acompanhamento de cada fase/conta.</summary>
public sealed record BackupProgress(string Account, string Phase, int AccountIndex, int AccountsTotal);
