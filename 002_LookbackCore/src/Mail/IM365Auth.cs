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

/// <summary>O código que o utilizador introduz na página de verificação, e o texto a mostrar-lhe.</summary>
public sealed record DeviceCodeInfo(string UserCode, string VerificationUrl, string Message);

/// <summary>Fim do início de sessão: a conta e a cache de tokens (Base64) a guardar no cofre.</summary>
public sealed record M365SignInResult(string Username, string CacheBlob);
