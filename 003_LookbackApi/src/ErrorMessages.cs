using System.Net.Sockets;
using Lookback.Core.Backup;
using Lookback.Updates;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.Identity.Client;
using Renci.SshNet.Common;

namespace Lookback.Api;

/// <summary>
/// Translates raw exceptions from IO, IMAP/SMTP, SFTP and OAuth into Portuguese text that tells
/// the customer what actually went wrong and what to do about it.
/// </summary>
public static class ErrorMessages
{
    /// <summary>
    /// Switch arms are tried top to bottom, so a derived exception must come before its base: the
    /// specific SSH authentication and connection arms sit above SshException, and
    /// MsalUiRequiredException above MsalServiceException. Anything unmatched falls back to its own
    /// message, or to the generic text only when that message is blank.
    /// </summary>
    public static string Friendly(Exception ex) => ex switch
    {
        // Our own exceptions already carry a user-facing message.
        ApiException e => e.Message,

        AuthenticationException =>
            "O servidor recusou o utilizador ou a palavra-passe. No Gmail, iCloud e Yahoo é preciso uma palavra-passe de aplicação.",
        SslHandshakeException =>
            "Não foi possível estabelecer uma ligação segura ao servidor. Verifique o tipo de segurança (SSL ou STARTTLS) e a porta.",
        ImapProtocolException or ProtocolException =>
            $"O servidor respondeu de forma inesperada. Verifique o servidor, a porta e o tipo de segurança. ({ex.Message})",
        SocketException =>
            "Não foi possível contactar o servidor. Verifique o endereço, a porta e a ligação à internet.",

        BackupDecryptionException or BackupFingerprintException => ex.Message,

        // OAuth
        MsalUiRequiredException =>
            "A sessão Microsoft expirou ou foi revogada. Remova a conta e adicione-a outra vez.",
        MsalServiceException msal =>
            "A Microsoft recusou o pedido: " + (string.IsNullOrWhiteSpace(msal.Message) ? msal.ErrorCode : msal.Message),
        MsalClientException mce =>
            "Não foi possível iniciar a sessão Microsoft: " + mce.Message,

        // SSH / SFTP
        SshAuthenticationException =>
            "O servidor SFTP recusou o utilizador ou a palavra-passe.",
        SshConnectionException =>
            "Não foi possível estabelecer a ligação SFTP: " + ex.Message,
        SshException =>
            "Erro SFTP: " + ex.Message,

        TimeoutException or OperationCanceledException =>
            "O servidor demorou demasiado a responder.",

        UnauthorizedAccessException =>
            "Sem permissão para aceder a essa pasta ou ficheiro. Escolha outro local.",
        DirectoryNotFoundException or FileNotFoundException =>
            "O ficheiro ou a pasta não existe: " + ex.Message,

        _ when !string.IsNullOrWhiteSpace(ex.Message) => ex.Message,
        _ => "Ocorreu um erro inesperado.",
    };

    /// <summary>
    /// True when the exception means the saved password or OAuth session no longer works — the
    /// conditions under which the UI offers to let the user change the password. Walks the chain
    /// because services wrap MailKit's exceptions in a generic connection error.
    /// </summary>
    public static bool IsAuthFailure(Exception ex) => ex switch
    {
        AuthenticationException => true,
        MsalUiRequiredException => true,
        AggregateException agg when agg.InnerException is { } inner => IsAuthFailure(inner),
        _ => ex.InnerException is not null && !ReferenceEquals(ex.InnerException, ex) && IsAuthFailure(ex.InnerException),
    };

    /// <summary>The status line an account shows after an authentication failure.</summary>
    public static string AuthStatusText(string accountKind) =>
        string.Equals(accountKind, "m365", StringComparison.OrdinalIgnoreCase)
            ? "Sessão Microsoft expirada"
            : "Palavra-passe recusada";

    /// <summary>The HTTP status code that best represents the exception's meaning to the client.</summary>
    public static int StatusFor(Exception ex) => ex switch
    {
        ApiException e => e.Status,
        AuthenticationException or SslHandshakeException
            or ProtocolException or SocketException => 502,
        TimeoutException or OperationCanceledException => 504,
        _ => 500,
    };
}
