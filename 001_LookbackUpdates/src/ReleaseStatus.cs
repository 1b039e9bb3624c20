namespace Lookback.Updates;

/// <summary>The outcome of checking a signed release entry (<see cref="ReleaseCheck.Validate"/>).</summary>
public enum ReleaseStatus
{
    Valid,
    BadSignature,
    Malformed,
    WrongPlatform,
    WrongChannel,
    /// <summary>The same version as the installed one, or an older one.</summary>
    NotNewer,
}
