using Lookback.Updates;

namespace Lookback.Api;

/// <summary>An update offered on the channel.</summary>
public sealed record UpdateOfferDto(
    string Version,
    IReadOnlyList<string> Notes,
    bool Mandatory,
    long Size,
    DateTimeOffset Published);

/// <summary>The update that just replaced this build.</summary>
public sealed record UpdatedDto(
    string Version,
    bool Ok,
    IReadOnlyList<string> Notes,
    string? Reason);

/// <summary>
/// The whole update picture in one read: version, channel, state, the offered
/// update, progress and the last result.
/// </summary>
public sealed record UpdatesDto(
    string Version,
    string Channel,
    bool Supported,
    bool Automatic,
    string State,
    UpdateOfferDto? Available,
    double? Progress,
    string? WaitingFor,
    DateTimeOffset? LastCheck,
    string? Error,
    UpdatedDto? JustUpdated,
    bool Later);

/// <summary>One earlier signed release on the channel.</summary>
public sealed record HistoryReleaseDto(
    string Version,
    DateTimeOffset Published,
    IReadOnlyList<string> Notes,
    bool Mandatory);
