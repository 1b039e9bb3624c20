namespace Lookback.Core.Backup;

/// <summary>
/// Google sign-in in two steps: start the device flow, then complete it once the user has
/// confirmed.
/// </summary>
public interface IGoogleAuth
{
    /// <summary>Inicia o device flow. A confirmação acontece no navegador.</summary>
    Task<GoogleDeviceFlow> StartSignInAsync(string clientId, string clientSecret, CancellationToken ct);

    Task<GoogleSignInResult> CompleteSignInAsync(GoogleDeviceFlow flow, CancellationToken ct);

    /// <summary>
    /// Gets a token from a blob saved at sign-in.
    /// </summary>
    Task<GoogleToken> AcquireTokenAsync(string tokenBlob, CancellationToken ct);
}
