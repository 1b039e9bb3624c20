/*
 * Syncs an OnlineCache from the test IMAP server, reads folder totals, searches across folders,
 * and then deletes a message on the server. The cache entry is removed directly, and a second sync
 * brings the cache back in line with the server.
 */
using Lookback.Core.Online;
using Xunit;
using static Lookback.Tests.Mail.TestImap;

namespace Lookback.Tests.Mail;

public class OnlineCacheTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Sync_then_list_search_and_delete_online()
    {
        await using var s = await ConnectAsync(NewUser());
        var report = await SeedAsync(s, "INBOX", "Relatório mensal", Old);
        // Seeded with empty flags, this is the one unread INBOX message.
        await SeedAsync(s, "INBOX", "Convite", Recent, "");
        await SeedAsync(s, "Sent", "Resposta", Old);
        using var cache = OnlineCache.Open(OnlineCache.PathFor(_dir.Path, "acc1"));

        var sync = await cache.SyncAsync(s);

        Assert.Equal((3, 0), (sync.Added, sync.Errors.Count));
        var inbox = cache.ListFolders().Single(f => f.Path == "INBOX");
        Assert.Equal((2L, 1L, "/"), (inbox.Messages, inbox.Unread, inbox.Delimiter));
        // The query "relatorio" has no accent yet matches "Relatório", and the search covers every
        // folder here.
        var (total, rows) = cache.Search(null, false, "relatorio", 0, 50);
        Assert.Equal((1L, report, "ana@example.com"), (total, rows[0].Uid, rows[0].FromAddress));

        // Delete online: to the Trash, then out of the cache; the next sync agrees with the server.
        Assert.Equal(Lookback.Core.Mail.TrashOutcome.MovedToTrash, await s.TrashAsync("INBOX", new[] { report }, false, default));
        // Removing the row from the cache right away means the next sync has nothing left to
        // remove.
        Assert.Equal(1, cache.Remove("INBOX", new[] { report }));
        var again = await cache.SyncAsync(s);

        // The resync adds only the copy that landed in Trash.
        Assert.Equal((1, 0), (again.Added, again.Removed));
        Assert.Equal("Relatório mensal", Assert.Single(cache.Search("Trash", false, null, 0, 50).Rows).Subject);
        Assert.Equal(1L, cache.Search("INBOX", false, null, 0, 50).Total);
    }
}
