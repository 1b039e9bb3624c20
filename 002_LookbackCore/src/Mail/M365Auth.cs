using Microsoft.Identity.Client;

namespace Lookback.Core.Mail;

/// <summary>
/// Microsoft 365 sem palavra-passe: o único caminho é início de sessão moderno (MSAL).
/// O PC pede um token de acesso ao IMAP na cloud da Microsoft. O gestor do PC vê o
/// código para inserir na página de início de sessão da Microsoft, entra e autoriza.
/// O token fica renovável a partir do cache. Só o ID do cliente (o ID da aplicação
/// registada, público por natureza): nunca palavras-passe de mailbox nem segredos.
/// </summary>
public sealed record M365Token(string AccessToken, string? UpdatedCacheBlob);

/// <summary>O IMAP do Exchange Online e o início de sessão com a aplicação registada.</summary>
public sealed class MsalM365Auth : IM365Auth
{
    /// <summary>
    /// Exchange Online IMAP endpoint over implicit TLS on 993; the token from this class is only
    /// valid for this host.
    /// </summary>
    public const string ImapHost = "outlook.office365.com";
    public const int ImapPort = 993;
    /// <summary>
    /// Delegated IMAP scope only; MSAL adds the refresh-token scopes itself, so the cache can renew
    /// silently.
    /// </summary>
    private static readonly string[] Scopes = ["https://outlook.office.com/IMAP.AccessAsUser.All"];
    private const string Authority = "https://login.microsoftonline.com/common";

    /// <summary>
    /// O cache de tokens é o segredo de verdade da instalação: persiste mesmo depois
    /// de reiniciar o serviço (senão o gestor teria de repetir o código todos os dias).
    /// </summary>
    private static IPublicClientApplication Build(string clientId, Func<byte[]?> load, Action<byte[]?> save)
    {
        var pca = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(Authority, true)
            .Build();
        // MSAL calls these hooks around every cache access: load before, save only when state
        // changed, so an unchanged cache is never written back.
        pca.UserTokenCache.SetBeforeAccess(args =>
        { var blob = load(); if (blob is { Length: > 0 }) args.TokenCache.DeserializeMsalV3(blob); });
        pca.UserTokenCache.SetAfterAccess(args =>
        { if (args.HasStateChanged) save(args.TokenCache.SerializeMsalV3()); });
        return pca;
    }

    /// <summary>O gestor liga a conta na janela do Lookback: devolve o rótulo e o cache.</summary>
    public async Task<M365SignInResult> SignInAsync(string clientId, Action<DeviceCodeInfo> onCode, CancellationToken ct)
    {
        byte[]? blob = null;
        // The cache lives only in this local until sign-in ends; it is then handed to the caller
        // as Base64 to persist.
        var pca = Build(clientId, () => blob, b => blob = b);
        var result = await pca.AcquireTokenWithDeviceCode(Scopes, cb =>
        {
            onCode(new DeviceCodeInfo(cb.UserCode, cb.VerificationUrl, cb.Message));
            return Task.CompletedTask;
        }).ExecuteAsync(ct);
        // Null here means the after-access hook never saw a state change, leaving nothing
        // renewable to store.
        if (blob is null)
            throw new InvalidOperationException("O início de sessão terminou sem tokens para guardar.");
        return new M365SignInResult(result.Account.Username, Convert.ToBase64String(blob));
    }

    /// <summary>
    /// O serviço pede o token de acesso (renovando em silêncio com o refresh token do
    /// cache). Se a sessão morreu: <see cref="MsalUiRequiredException"/> - fica para o
    /// chamador traduzir no estado em que o gestor precisa de voltar.
    /// </summary>
    public async Task<M365Token> AcquireTokenAsync(string clientId, string username, string cacheBlob, CancellationToken ct)
    {
        var blob = Convert.FromBase64String(cacheBlob);
        var changed = false;
        // changed flips only when MSAL rewrote the cache, e.g. after a silent refresh, so callers
        // persist only real updates.
        var pca = Build(clientId, () => blob, b => { blob = b; changed = true; });

        // A conta volta do cache pelo username: sem ele o MSAL não encontra a sessão
        // e cai sempre no UI interativo.
        var accounts = await pca.GetAccountsAsync();
        // Prefers the stored username, case-insensitively; otherwise any cached account is used,
        // and an empty cache is treated like an expired session.
        var account = accounts.FirstOrDefault(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase))
                      ?? accounts.FirstOrDefault()
                      ?? throw new MsalUiRequiredException("no_account", "A sessão Microsoft deste computador já não existe.");

        var result = await pca.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct);
        // A null blob tells the caller the stored cache is still current.
        return new M365Token(result.AccessToken, changed ? Convert.ToBase64String(blob) : null);
    }
}
