using Lookback.Core.Mail;
using MailKit.Security;

namespace Lookback.Core.Config;

/// <summary>Ligação a uma conta a partir da configuração.</summary>
public static class AccountConnection
{
    /// <summary>"auto", "ssl", "starttls" ou "none".</summary>
    public static SecureSocketOptions ParseSecurity(string? security) => (security ?? "auto").ToLowerInvariant() switch
    {
        "ssl" => SecureSocketOptions.SslOnConnect,
        "starttls" => SecureSocketOptions.StartTls,
        "none" => SecureSocketOptions.None,
        _ => SecureSocketOptions.Auto,
    };

    /// <summary>
    /// The password comes only from the parameter, never from the account settings.
    /// </summary>
    public static ImapOptions ToOptions(AccountConfig account, string password) => new()
    {
        Host = account.Host,
        Port = account.Port,
        Security = ParseSecurity(account.Security),
        Username = account.Username,
        Password = password,
        GmailMode = string.Equals(account.Kind, "gmail", StringComparison.OrdinalIgnoreCase),
    };

    /// <summary>
    /// Liga e autentica usando o que está guardado na configuração (<c>host</c>, <c>port</c>,
    /// <c>security</c>, <c>username</c>) mais a palavra-passe passada por parâmetro — quem a
    /// resolve é o chamador, porque a palavra-passe nunca vive na configuração.
    /// </summary>
    public static Task<ImapMailServer> ConnectAsync(AccountConfig account, string password, CancellationToken ct = default)
        => ImapMailServer.ConnectAsync(ToOptions(account, password), ct);

    /// <summary>
    /// Variante resiliente: recalcula as opções a cada tentativa (para o OAuth renovar o
    /// token a meio de uma operação longa) e reconecta sozinha se a ligação cair.
    /// </summary>
    public static async Task<IMailServer> ConnectResilientAsync(
        Func<CancellationToken, Task<ImapOptions>> options,
        CancellationToken ct = default)
        => await ResilientMailServer.ConnectAsync(
            async c => await ImapMailServer.ConnectAsync(await options(c), c), 4, null, ct);
}
