namespace Lookback.Updates;

/// <summary>What a look at the feed found.</summary>
public enum CheckStatus
{
    /// <summary>A newer, signed release for this platform and channel.</summary>
    Available,
    /// <summary>The announced release is the installed one or older.</summary>
    LatestAnnounced,
    /// <summary>No answer from the feed (network, timeout, HTTP error).</summary>
    Unreachable,
    /// <summary>The announcement did not pass verification.</summary>
    Rejected,
}

/// <summary>
/// The outcome of a check; Entry is set when Available (and when the announced release is not
/// newer), Reason says why it was unreachable or rejected.
/// </summary>
public sealed record CheckResult(CheckStatus Status, ReleaseEntry? Entry = null, string? Reason = null);
