/*
 * Signs in to a Microsoft account by device code and later gets access tokens silently, keeping
 * MSAL's user token cache only as a base64 string held by the caller. Build connects the cache to
 * a load and a save delegate, so each method keeps the serialized bytes in a local variable.
 * SignInAsync starts from an empty cache and returns the blob written during sign-in.
 * AcquireTokenAsync seeds the cache from a blob returned earlier and hands back a new blob only
 * when MSAL changed the cache.
 */
using Microsoft.Identity.Client;

namespace Lookback.Core.Backup;

/// <summary>
/// MSAL público (autoridade «common"), com a cache serializada em base64 para o segredo do
/// destino. O cliente só precisa do Id. Sem navegador: o início de sessão usa o código do
/// dispositivo.
/// </summary>
public sealed class OneDriveAuth : IOneDriveAuth
{
    /// <summary>
    /// The same single scope is requested at sign-in and in silent calls, so the cached token
    /// issued at sign-in can be found and reused later.
    /// </summary>
    private static readonly string[] Scopes = ["https://graph.microsoft.com/Files.ReadWrite"];
    private const string Authority = "https://login.microsoftonline.com/common";

    private static IPublicClientApplication Build(string clientId, Func<byte[]?> load,
        Action<byte[]> save)
    {
        var app = PublicClientApplicationBuilder.Create(clientId)
            .WithAuthority(Authority, true)
            .WithDefaultRedirectUri()
            .Build();
        // Runs before every cache access and reloads the current bytes; a null or empty blob
        // leaves the cache empty, so a first sign-in starts with no accounts.
        TokenCacheCallback before = args =>
        {
            var blob = load();
            if (blob is { Length: > 0 }) args.TokenCache.DeserializeMsalV3(blob);
        };
        TokenCacheCallback after = args =>
        {
            // Saves only when MSAL reports a change, so a silent call that simply reuses a cached
            // token never calls save.
            if (args.HasStateChanged) save(args.TokenCache.SerializeMsalV3());
        };
        app.UserTokenCache.SetBeforeAccess(before);
        app.UserTokenCache.SetAfterAccess(after);
        return app;
    }

    public async Task<Mail.M365SignInResult> SignInAsync(string clientId,
        Action<Mail.DeviceCodeInfo> onCode, CancellationToken ct)
    {
        byte[]? blob = null;
        var app = Build(clientId, () => blob, b => blob = b);
        var result = await app.AcquireTokenWithDeviceCode(Scopes, cb =>
        {
            onCode(new Mail.DeviceCodeInfo(cb.UserCode, cb.VerificationUrl, cb.Message));
            return Task.CompletedTask;
        }).ExecuteAsync(ct);
        // The blob is still null if the after-access callback never saw a state change, and then
        // nothing could be stored for later silent calls.
        if (blob is null)
            throw new InvalidOperationException("O início de sessão terminou sem tokens para guardar.");
        return new Mail.M365SignInResult(result.Account.Username, Convert.ToBase64String(blob));
    }

    public async Task<Mail.M365Token> AcquireTokenAsync(string clientId, string username,
        string cacheBlob, bool forceRefresh, CancellationToken ct)
    {
        var blob = Convert.FromBase64String(cacheBlob);
        var changed = false;
        var app = Build(clientId, () => blob, b => { blob = b; changed = true; });
        var accounts = await app.GetAccountsAsync();
        // Prefers the cached account whose username matches ignoring case, so "User@X" matches
        // "user@x". Otherwise it takes the first cached account. An empty cache means the stored
        // blob holds no session.
        var account = accounts.FirstOrDefault(a =>
                          string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase))
                      ?? (accounts.FirstOrDefault()
                          ?? throw new CloudBackupException(
                              "A sessão Microsoft deste computador já não existe. Inicie sessão de novo."));
        try
        {
            var result = await app.AcquireTokenSilent(Scopes, account)
                .WithForceRefresh(forceRefresh).ExecuteAsync(ct);
            return new Mail.M365Token(result.AccessToken, changed ? Convert.ToBase64String(blob) : null);
        }
        catch (MsalUiRequiredException e)
        {
            // UI-required means silent renewal cannot succeed, so the user is asked to sign in
            // again.
            throw new CloudBackupException(
                "A sessão no OneDrive expirou ou foi revogada. Inicie sessão de novo.", null, e);
        }
    }
}
