/*
 * Gives the mail tests their connection settings, fixed dates and message builders. Settings come
 * from environment variables, and a missing one fails fast with a message saying the server is not
 * running. Seeding appends a generated message and returns its uid, and MessagesAsync lists a
 * folder in uid order. TempDir supplies a scratch folder that is removed when the test is
 * disposed.
 */
using System.Text;
using Lookback.Core.Mail;
using MailKit.Security;

namespace Lookback.Tests.Mail;

/// <summary>The Dovecot of tests/servers/imap.start, reached through the LOOKBACK_TEST_IMAP_* variables.</summary>
internal static class TestImap
{
    /// <summary>
    /// Old falls before Cutoff and Recent after it, so archive jobs using Cutoff take Old messages
    /// and keep Recent ones.
    /// </summary>
    public static readonly DateTimeOffset Old = new(2020, 3, 4, 10, 0, 0, TimeSpan.Zero);
    public static readonly DateTimeOffset Cutoff = new(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public static readonly DateTimeOffset Recent = new(2025, 6, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// An unset or empty variable throws instead of returning a blank value.
    /// </summary>
    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
            : throw new InvalidOperationException(
                $"{name} is not set: the test IMAP server is not running (run the tests through tests/run).");

    public static ImapOptions Options(string user, string password) => new()
    {
        Host = Env("LOOKBACK_TEST_IMAP_HOST"),
        Port = int.Parse(Env("LOOKBACK_TEST_IMAP_PORT")),
        Security = SecureSocketOptions.None,
        Username = user,
        Password = password,
    };

    /// <summary>A user of its own, with an empty mailbox.</summary>
    public static ImapOptions NewUser() => Options("t" + Guid.NewGuid().ToString("N"), Env("LOOKBACK_TEST_IMAP_ANYPASS"));

    /// <summary>
    /// A fixed user and password, unlike NewUser, which gives a different user name on each call.
    /// </summary>
    public static ImapOptions Alice() => Options(Env("LOOKBACK_TEST_IMAP_USER"), Env("LOOKBACK_TEST_IMAP_PASS"));

    public static Task<ImapMailServer> ConnectAsync(ImapOptions o) => ImapMailServer.ConnectAsync(o, CancellationToken.None);

    /// <summary>
    /// Builds the message with CRLF line endings and a new Message-ID on each call. With attachment
    /// set, it becomes multipart/mixed with the text part and a base64 PDF named fatura.pdf.
    /// </summary>
    public static byte[] Eml(string subject, string body = "Olá, segue o texto.", bool attachment = false)
    {
        var head = $"From: Ana Lima <ana@example.com>\r\nTo: bob@example.com\r\nSubject: {subject}\r\n" +
                   $"Message-ID: <{Guid.NewGuid():N}@example.com>\r\nDate: Wed, 4 Mar 2020 10:00:00 +0000\r\nMIME-Version: 1.0\r\n";
        var text = attachment
            ? head + "Content-Type: multipart/mixed; boundary=b1\r\n\r\n--b1\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" +
              body + "\r\n--b1\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=fatura.pdf\r\n" +
              "Content-Transfer-Encoding: base64\r\n\r\nJVBERi0xLjQK\r\n--b1--\r\n"
            : head + "Content-Type: text/plain; charset=utf-8\r\n\r\n" + body + "\r\n";
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Flags default to "\Seen". Pass "" for an unread message.
    /// </summary>
    public static async Task<uint> SeedAsync(IMailServer s, string folder, string subject, DateTimeOffset date,
        string flags = "\\Seen") => (await s.AppendAsync(folder, Eml(subject), flags, date, default)).Uid;

    /// <summary>
    /// Sorting by uid gives a stable order to compare against.
    /// </summary>
    public static async Task<List<RemoteMessage>> MessagesAsync(IMailServer s, string folder) =>
        (await s.SnapshotAsync(folder, default)).Messages.OrderBy(m => m.Uid).ToList();
}

/// <summary>A scratch folder for archive and cache files, removed after the test.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// The folder is created when the instance is constructed. File therefore needs System.IO.Path,
    /// because this property hides that name.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("lookback-mail-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Deletes the folder and everything in it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
