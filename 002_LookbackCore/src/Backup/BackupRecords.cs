namespace Lookback.Core.Backup;

/// <summary>One inventory row: a backup discovered in storage.</summary>
public sealed record BackupEntry(
    string FileName,
    string Account,
    DateTimeOffset CreatedAt,
    bool Encrypted,
    long Size,
    string Archive = "");

/// <summary>Pairs a fingerprint with the name of the file it belongs to.</summary>
public sealed record BackupStateEntry(string Fingerprint, string FileName);

/// <summary>One online account cache to bundle.</summary>
public sealed record BackupOnlineSource(string AccountName, string Path);

/// <summary>Optional extras to include in a backup.</summary>
public sealed record BackupExtras(
    byte[]? SettingsJson = null,
    IReadOnlyList<BackupOnlineSource>? OnlineCaches = null);
