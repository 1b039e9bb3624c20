namespace Lookback.Api;

/// <summary>
/// Positional record, so equality compares every field by value. FinishedAt stays null until the
/// job ends; Result is untyped.
/// </summary>
public sealed record JobDto(
    string Id,
    string AccountId,
    string Kind, // archive | plan | sync | restore | export | snapshot | verify | backup | backup-restore
    string State, // running | completed | failed | cancelled
    DateTimeOffset StartedAt,
    DateTimeOffset? FinishedAt,
    JobProgressDto Progress,
    object? Result,
    string? Error,
    // Friendly labels (populated for account-run jobs)
    string? AccountName,
    string? ArchiveName
);
