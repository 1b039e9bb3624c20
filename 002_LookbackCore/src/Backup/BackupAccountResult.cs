namespace Lookback.Core.Backup;

/// <summary>Per-account outcome of a backup run.</summary>
public sealed record BackupAccountResult(
    string Account,
    string FileName,
    long Bytes,
    bool Ok,
    string Error,
    int Pruned,
    bool  Encrypted,
    string Archive = "",
    bool   Skipped = false);
