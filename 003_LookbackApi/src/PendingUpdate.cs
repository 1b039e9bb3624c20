namespace Lookback.Api;

/// <summary>An update waiting to be applied.</summary>
public sealed record PendingUpdate(
    string Version,
    string From,
    IReadOnlyList<string> Notes,
    DateTimeOffset When);
