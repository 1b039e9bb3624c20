/*
 * Declares two immutable positional records, one for a backup target's settings, schedule and
 * last-run state and one for a test outcome, both compared by value.
 */
namespace Lookback.Api;

/// <summary>
/// Carries only HasPassword and HasPassphrase flags, not the secret values.
/// </summary>
public sealed record BackupTargetDto(
    string Id, string Name, string Kind, string Path, string Host, int Port,
    string Username, string RemotePath, string Fingerprint, bool HasPassword,
    bool Encrypt, bool HasPassphrase, int Keep, string Schedule, int RunHour, int RunDay,
    bool Enabled, DateTimeOffset? LastRunAt, string LastStatus, string LastSummary, DateTimeOffset? NextRunAt,
    string Share, string AccountLabel, bool Connected, bool IncludeSettings, bool IncludeOnlineCache, bool RequireBeforeDelete,
    string Status, string StatusText);

/// <summary>
/// Returns the fingerprint alongside the NeedsFingerprint flag.
/// </summary>
public sealed record BackupTestResultDto(bool Ok, string Error, bool NeedsFingerprint, string Fingerprint);
