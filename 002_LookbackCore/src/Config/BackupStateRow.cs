namespace Lookback.Core.Config;

/// <summary>One backup state row: last file written per archive.</summary>
public sealed record BackupStateRow(string ArchiveId, string? Fingerprint, string FileName, long UpdatedAt);
