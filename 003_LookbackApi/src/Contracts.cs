/*
 * Immutable records that carry backup-target settings, restore requests, app settings and a start
 * result; they hold data only, with record-generated equality and no other behavior.
 */
namespace Lookback.Api;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them; nullable flags can be null, which
/// is distinct from false.
/// </summary>
public sealed record BackupTargetInput(
    string Name,
    string Kind,
    string Path,
    string Host,
    int    Port,
    string? Username,
    string RemotePath,
    string Fingerprint,
    string? Password,
    string? Passphrase,
    bool   Encrypt = true,
    int?   Keep = null,
    string? Schedule = null,
    int    RunHour = 3,
    int    RunDay = 0,
    bool   Enabled = true,
    string? TargetId = null,
    string? Share = null,
    string? FlowId = null,
    bool? IncludeSettings = null,
    bool? IncludeOnlineCache = null,
    bool? RequireBeforeDelete = null);

public sealed record BackupRestoreRequest(string FileName, string OutPath, string Passphrase);

/// <summary>
/// Only a flag for the Google client secret is carried here, not the secret itself.
/// </summary>
public sealed record SettingsDto(
    string M365ClientId,
    string GoogleClientId,
    bool   GoogleClientSecretSet,
    bool   SyncOnOpen,
    int    SyncEveryMinutes);

public sealed record M365StartDto(string FlowId, string UserCode, string VerificationUri, string Message);
