namespace Lookback.Updates;

/// <summary>
/// The public update feed and the publisher keys this build trusts.
/// <para>Feed layout under the base: <c>{channel}/{platform}.json</c> announces the current release
/// and <c>{channel}/{platform}-history.json</c> the history; both are a <see cref="SignedRelease"/>,
/// whose entry text is a <see cref="ReleaseEntry"/> and a <see cref="ReleaseHistory"/>.</para>
/// </summary>
public static class UpdateFeed
{
    public static Uri PublicBase { get; } = new("https://cdn.updates.example/lookback/");

    /// <summary>
    /// Public keys only (Base64 SubjectPublicKeyInfo, P-256). The update service trusts these and
    /// never keys from the user's configuration.
    /// </summary>
    public static IReadOnlyList<string> TrustedKeys { get; } =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE1EJbck27TOIPSkpbWglnfNKo3aGSzaFvpgZp5bgraORWAObI9wBaWuTjrlWKuP5PCeSHXnChSKIP0hBF2L7t2w==",
    ];
}
