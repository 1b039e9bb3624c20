namespace Lookback.Core.Mail;

/// <summary>
/// Microsoft 365 sign-in by device flow. AcquireTokenAsync restores the session from a saved cache
/// blob.
/// </summary>
public interface IM365Auth
{
    /// <summary>Inicia o device flow. A confirmação acontece no navegador.</summary>
    Task<M365SignInResult> SignInAsync(
        string clientId,
        Action<DeviceCodeInfo> onCode,
        CancellationToken ct);

    Task<M365Token> AcquireTokenAsync(
        string clientId, string username, string cacheBlob, CancellationToken ct);
}
