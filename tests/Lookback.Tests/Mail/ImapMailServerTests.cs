/*
 * Drives ImapMailServer against the test IMAP server. The tests cover folder creation and listing
 * (including a level that cannot be selected), a failed login, an append and fetch round trip, a
 * UID-limited delete, and trashing with and without Gmail mode. Each test except the
 * wrong-password one uses a fresh user, so mailboxes start empty.
 */
using Lookback.Core.Mail;
using MailKit.Security;
using Xunit;
using static Lookback.Tests.Mail.TestImap;

namespace Lookback.Tests.Mail;

public class ImapMailServerTests
{
    [Fact]
    public async Task Connects_creates_nested_folder_and_lists_all_folders()
    {
        var o = NewUser();
        await using var s = await ConnectAsync(o);
        // Creates each missing level of the path, using "/" as the delimiter.
        await s.EnsureFolderAsync("Projetos/2020/Q1", "/", default);
        await s.EnsureFolderAsync("Projetos/2020/Q1", "/", default); // already there: nothing to do
        // CreateBareAsync creates only "Arquivo/2019", so the server lists "Arquivo" as a parent
        // that cannot be selected.
        await CreateBareAsync(o, "Arquivo/2019"); // leaves "Arquivo" as a level that cannot be selected

        var folders = await s.ListFoldersAsync(default);
        Assert.True(s.SupportsSafeDelete);
        // Drafts, Sent and Trash are present on a new user alongside INBOX and the created
        // folders.
        Assert.Equal(new[] { "Arquivo", "Arquivo/2019", "Drafts", "INBOX", "Projetos", "Projetos/2020", "Projetos/2020/Q1", "Sent", "Trash" },
            folders.Select(f => f.Path).Order(StringComparer.Ordinal));
        Assert.All(folders, f => Assert.Equal("/", f.Delimiter));
        Assert.All(folders, f => Assert.False(f.Duplicate));
        // Only the parent created implicitly by the server is flagged as not selectable.
        Assert.Equal(new[] { "Arquivo" }, folders.Where(f => !f.Selectable).Select(f => f.Path));
    }

    /// <summary>A plain CREATE of a nested name, which MailKit does not send.</summary>
    private static async Task CreateBareAsync(ImapOptions o, string path)
    {
        // Speaks raw IMAP over plain TCP, matching the tests' SecureSocketOptions.None. Reading to
        // the end works because LOGOUT makes the server close the connection.
        using var tcp = new System.Net.Sockets.TcpClient();
        await tcp.ConnectAsync(o.Host, o.Port);
        var stream = tcp.GetStream();
        await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(
            $"a LOGIN {o.Username} {o.Password}\r\nb CREATE \"{path}\"\r\nc LOGOUT\r\n"));
        var reply = await new StreamReader(stream).ReadToEndAsync();
        Assert.Contains("b OK", reply);
    }

    [Fact]
    public async Task Wrong_password_fails_with_MailKit_AuthenticationException()
    {
        var o = Alice();
        // Any suffix makes the password wrong for the fixed user from Alice.
        o.Password += "-wrong";
        await Assert.ThrowsAsync<AuthenticationException>(() => ConnectAsync(o));
    }

    [Fact]
    public async Task Append_keeps_flags_and_date_and_reading_does_not_mark_seen()
    {
        await using var s = await ConnectAsync(NewUser());
        var raw = Eml("Fatura de março", attachment: true);
        // The flags string passes both a system flag and a keyword, and the returned Uid addresses
        // the appended message.
        var uid = (await s.AppendAsync("INBOX", raw, "\\Flagged $Label1", Old, default)).Uid;

        var fetched = await s.FetchRawAsync("INBOX", uid, default);
        var h = Assert.Single(await s.FetchHeadersAsync("INBOX", new[] { uid }, default));
        var snap = await s.SnapshotAsync("INBOX", default);

        // Fetching returns the appended bytes unchanged.
        Assert.Equal(raw, fetched);
        var m = Assert.Single(snap.Messages);
        // The snapshot carries the date given at append time, the flags as passed, and the size
        // equal to the raw byte count.
        Assert.Equal((uid, Old, "\\Flagged $Label1", (long)raw.Length), (m.Uid, m.InternalDate, m.Flags, m.Size));
        Assert.Equal(snap.UidValidity, await s.GetUidValidityAsync("INBOX", default));
        // The header summary is parsed from the message: sender name and address, subject,
        // attachment presence, recipients, and a preview of the body text.
        Assert.Equal(("Ana Lima", "ana@example.com", "Fatura de março", true), (h.FromName, h.FromAddress, h.Subject, h.HasAttachments));
        Assert.Contains("bob@example.com", h.To);
        Assert.StartsWith("Olá, segue o texto.", h.Preview);
    }

    [Fact]
    public async Task Delete_expunges_only_the_given_uids()
    {
        await using var s = await ConnectAsync(NewUser());
        var a = await SeedAsync(s, "INBOX", "a", Old);
        // b already carries \Deleted, set elsewhere, so an expunge that is not limited to the
        // given uids would remove it too.
        var b = await SeedAsync(s, "INBOX", "b", Old, "\\Seen \\Deleted"); // marked elsewhere, not ours to expunge
        var c = await SeedAsync(s, "INBOX", "c", Old);

        await s.DeleteAsync("INBOX", new[] { a }, default);

        Assert.Equal(new[] { b, c }, (await MessagesAsync(s, "INBOX")).Select(m => m.Uid));
    }

    [Fact]
    public async Task Trash_moves_to_Trash_or_deletes_permanently_also_on_Gmail()
    {
        var o = NewUser();
        await using var s = await ConnectAsync(o);
        var a = await SeedAsync(s, "INBOX", "a", Old);
        var b = await SeedAsync(s, "INBOX", "b", Old);
        var c = await SeedAsync(s, "INBOX", "c", Old);
        // The options are changed after the first connection was made, so only the second
        // connection runs in Gmail mode.
        o.GmailMode = true; // there a delete only drops the label, so it goes through the Trash
        await using var gmail = await ConnectAsync(o);

        // With the last argument false the message goes to Trash. With true it is deleted
        // outright, and in Gmail mode too.
        Assert.Equal(TrashOutcome.MovedToTrash, await s.TrashAsync("INBOX", new[] { a }, false, default));
        Assert.Equal(TrashOutcome.DeletedPermanently, await s.TrashAsync("INBOX", new[] { b }, true, default));
        Assert.Equal(TrashOutcome.DeletedPermanently, await gmail.TrashAsync("INBOX", new[] { c }, true, default));

        Assert.Empty(await MessagesAsync(s, "INBOX"));
        // Only "a" reached Trash; b and c left no copy there.
        var left = Assert.Single(await MessagesAsync(s, "Trash"));
        Assert.Equal("a", Assert.Single(await s.FetchHeadersAsync("Trash", new[] { left.Uid }, default)).Subject);
    }
}
