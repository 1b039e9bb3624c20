using System.Text.Json;

namespace Lookback.Updates;

/// <summary>
/// Versions as text and the check of a signed release entry, shared by the updater and the
/// update service.
/// </summary>
public static class ReleaseCheck
{
    /// <summary>
    /// "X.Y[.Z]" with any "-prerelease" or "+build" suffix dropped, as a three-part version;
    /// null when the text does not parse.
    /// </summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var core = text.Trim().Split('+')[0].Split('-')[0];
        return Version.TryParse(core, out var version) ? ThreeParts(version) : null;
    }

    /// <summary>The version as "X.Y.Z", whatever number of parts it has.</summary>
    public static string Text(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

    /// <summary>
    /// Checks the signature first, then the entry itself: well formed with a canonical version,
    /// for this platform and channel, and newer than the installed version.
    /// </summary>
    public static ReleaseValidation Validate(
        string entryText, string signature, IEnumerable<string> keys,
        string platform, string channel, Version installed)
    {
        if (!ReleaseSignature.IsValid(entryText, signature, keys))
            return new(ReleaseStatus.BadSignature, Reason: "A assinatura da versão não é válida.");

        ReleaseEntry? entry;
        try { entry = JsonSerializer.Deserialize(entryText, UpdatesJson.Default.ReleaseEntry); }
        catch (JsonException) { entry = null; }

        if (entry is null || ParseVersion(entry.Version) is not { } version || Text(version) != entry.Version
            || string.IsNullOrEmpty(entry.Url) || entry.Size <= 0
            || entry.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit))
            return new(ReleaseStatus.Malformed, entry, "A descrição da versão está incompleta ou mal formada.");

        entry = entry with { Notes = entry.Notes ?? [] };
        if (entry.Platform != platform)
            return new(ReleaseStatus.WrongPlatform, entry, $"A versão é para {entry.Platform}, não para {platform}.");
        if (entry.Channel != channel)
            return new(ReleaseStatus.WrongChannel, entry, $"A versão é do canal {entry.Channel}, não do canal {channel}.");
        if (version <= ThreeParts(installed))
            return new(ReleaseStatus.NotNewer, entry, $"A versão {entry.Version} não é mais recente do que a instalada.");
        return new(ReleaseStatus.Valid, entry);
    }

    // FileVersion gives "X.Y.Z.0" and Version(1,2,3,0) != Version(1,2,3): compare three parts only.
    internal static Version ThreeParts(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
