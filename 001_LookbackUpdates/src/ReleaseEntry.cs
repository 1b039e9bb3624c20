namespace Lookback.Updates;

/// <summary>
/// The signed description of one release: its canonical "X.Y.Z" version, the platform and channel
/// it is for, where the installer is (absolute, or relative to the feed), the installer's SHA-256
/// (hex) and exact size in bytes, when it was published and its notes. A release is mandatory when
/// <see cref="Mandatory"/> is set, or for an installed version below <see cref="Minimum"/>.
/// </summary>
public sealed record ReleaseEntry(
    string Version,
    string Platform,
    string Channel,
    string Url,
    string Sha256,
    long Size,
    DateTimeOffset Published,
    IReadOnlyList<string> Notes,
    bool Mandatory = false,
    string? Minimum = null)
{
    /// <summary>Whether the installed version must take this release.</summary>
    public bool IsMandatoryFor(Version installed) =>
        Mandatory || (ReleaseCheck.ParseVersion(Minimum) is { } minimum
                      && ReleaseCheck.ThreeParts(installed) < minimum);
}

/// <summary>The signed release history of a channel and platform, newest first.</summary>
public sealed record ReleaseHistory(IReadOnlyList<ReleaseEntry> Releases);
