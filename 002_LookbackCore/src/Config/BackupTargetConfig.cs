namespace Lookback.Core.Config;

/// <summary>One configurable automatic-backup destination.</summary>
public sealed record BackupTargetConfig(
    string Id,
    string Name,
    string Kind,
    string SettingsJson,
    bool Encrypt,
    int Keep,
    string Schedule,
    int RunHour,
    int RunDay,
    bool Enabled,
    long CreatedAt = 0,
    long? LastRunAt = null,
    string? LastStatus = null,
    string? LastSummary = null,
    bool IncludeSettings = true,
    bool IncludeOnlineCache = false,
    bool RequireBeforeDelete = false);
