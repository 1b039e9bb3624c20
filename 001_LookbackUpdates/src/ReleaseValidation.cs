/*
 * Outcome of checking a release: status, optional entry and reason.
 */
namespace Lookback.Updates;

public sealed record ReleaseValidation(ReleaseStatus Status, ReleaseEntry? Entry = null, string? Reason = null);
