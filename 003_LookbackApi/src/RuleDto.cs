namespace Lookback.Api;

/// <summary>
/// Record equality compares Folders by reference, not contents. Schedule, LastStatus and
/// ArchiveMode are plain strings, so any value outside the listed ones is accepted.
/// </summary>
public sealed record RuleDto(
    string Id,
    string AccountId,
    string Name,
    IReadOnlyList<string> Folders,
    int OlderThanDays,
    int BlockSize,
    bool DeleteAfterVerify,
    bool SkipFlagged,
    bool Enabled,
    string Schedule, // "manual" | "diario" | "semanal" | "mensal"
    int RunHour,
    int RunDay,
    DateTimeOffset? LastRunAt,
    string? LastStatus, // "ok" | "needs_review" | "failed" | null
    string? LastSummary,
    DateTimeOffset? NextRunAt,
    bool IncludeSubfolders,
    string ArchiveMode, // "current" | the id of one of the account's archives
    bool ConfirmBeforeDelete
);
