using Lookback.Core.Config;
using Lookback.Core.Mail;
using MailKit.Security;

namespace Lookback.Api;

/// <summary>
/// Ligação IMAP das contas Microsoft 365.
/// </summary>
static class M365Accounts
{
    /// <summary>Chave da definição com o ID da aplicação.</summary>
    public const string ClientIdSetting = "m365.clientId";

    /// <summary>
    /// For example, account "a1" gives "account:a1:m365".
    /// </summary>
    public static string SecretKey(string accountId)
        => "account:" + accountId + ":m365";

    /// <summary>Opções IMAP do Outlook autenticadas com o token de acesso.</summary>
    public static ImapOptions ToImapOptions(string username, string accessToken)
        => new()
        {
            Host = MsalM365Auth.ImapHost,
            Port = MsalM365Auth.ImapPort,
            Security = SecureSocketOptions.SslOnConnect,
            Username = username,
            OAuthToken = accessToken,
        };

    /// <summary>
    /// Obtém um token de acesso com a cache guardada da conta e grava a cache de novo
    /// quando o fornecedor a devolve alterada.
    /// </summary>
    public static async Task<ImapOptions> OptionsAsync(AppServices s, AccountConfig account,
        CancellationToken ct)
    {
        // Both checks fail with 409 before any network call when the client id or the stored cache
        // is missing.
        string clientId = s.M365ClientId
            ?? throw new ApiException(409,
                "O Microsoft 365 não está configurado neste computador (falta o ID da aplicação).");
        string blob = s.Secrets.Get(SecretKey(account.Id))
            ?? throw new ApiException(409,
                "A sessão Microsoft desta conta não está guardada neste computador. Remova a conta e adicione-a outra vez.");

        var token = await s.M365Auth.AcquireTokenAsync(clientId, account.Username, blob, ct);
        // The cache is written back only when the provider returned a changed one, which keeps
        // refreshed tokens for the next connection.
        if (token.UpdatedCacheBlob is { } updated)
            s.Secrets.Set(SecretKey(account.Id), updated);
        return ToImapOptions(account.Username, token.AccessToken);
    }
}
