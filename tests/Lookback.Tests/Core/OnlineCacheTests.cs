/*
 * Tests OnlineCache, the local copy of server headers, by syncing it against an in-memory Mailbox.
 * The test changes the mailbox between syncs, then checks the counts in each report along with
 * folder listing, search, lookup and removal. A callback maps each folder and UID validity to the
 * set of archived UIDs, which is how archived counts are computed. A second test shows that a new
 * UID validity resets a folder and that a folder the server no longer lists leaves the cache.
 */
using Lookback.Core.Mail;
using Lookback.Core.Online;
using Xunit;

namespace Lookback.Tests.Core;

public sealed class OnlineCacheTests : IDisposable
{
    private readonly TempDir _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>Caixa de correio em memória: só o que a sincronização lê.</summary>
    private sealed class Mailbox : IMailServer
    {
        public List<MailFolderInfo> Folders { get; } = [];
        /// <summary>
        /// The map is mutable, so a test can change flags, drop messages or swap the validity
        /// between syncs.
        /// </summary>
        public Dictionary<string, (uint Validity, List<RemoteHeader> Messages)> Content { get; } = [];

        public bool SupportsSafeDelete => true;
        public Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<MailFolderInfo>>(Folders);
        public Task<FolderSnapshot> SnapshotAsync(string folderPath, CancellationToken ct)
        {
            var (v, msgs) = Content[folderPath];
            // The snapshot carries only UID, date, flags and size, and full headers are fetched
            // separately for the UIDs asked for.
            return Task.FromResult(new FolderSnapshot(v, [.. msgs.Select(m => new RemoteMessage(m.Uid, m.InternalDate, m.Flags, m.Size))]));
        }
        public Task<IReadOnlyList<RemoteHeader>> FetchHeadersAsync(string folderPath, IReadOnlyList<uint> uids, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<RemoteHeader>>([.. Content[folderPath].Messages.Where(m => uids.Contains(m.Uid))]);
        public Task<uint> GetUidValidityAsync(string folderPath, CancellationToken ct) => throw new NotSupportedException();
        public Task<byte[]> FetchRawAsync(string folderPath, uint uid, CancellationToken ct) => throw new NotSupportedException();
        public Task DeleteAsync(string folderPath, IReadOnlyList<uint> uids, CancellationToken ct) => throw new NotSupportedException();
        public Task<TrashOutcome> TrashAsync(string folderPath, IReadOnlyList<uint> uids, bool permanent, CancellationToken ct) => throw new NotSupportedException();
        public Task EnsureFolderAsync(string folderPath, string delimiter, CancellationToken ct) => throw new NotSupportedException();
        public Task<AppendedMessage> AppendAsync(string folderPath, byte[] raw, string flags, DateTimeOffset internalDate, CancellationToken ct) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Internal dates are 1_700_000_000 plus the UID in seconds, so each message has a distinct
    /// date.
    /// </summary>
    private static RemoteHeader Header(uint uid, string subject, string flags = "") =>
        new(uid, DateTimeOffset.FromUnixTimeSeconds(1_700_000_000 + uid), flags, 100, "Ana", "ana@exemplo.example",
            "equipa@exemplo.example", subject, "pré-visualização", false);

    /// <summary>
    /// Only INBOX has content. The report counts one folder, so neither [Gmail] entry is
    /// snapshotted, which would otherwise throw since Content has no key for them.
    /// </summary>
    private static Mailbox Server() => new()
    {
        Folders =
        {
            new("INBOX", "/", true),
            new("[Gmail]", "/", false),
            new("[Gmail]/Todos", "/", true, Duplicate: true),
        },
        Content =
        {
            ["INBOX"] = (5, [Header(1, "Orçamento anual", "\\Seen"), Header(2, "Férias"), Header(3, "Almoço")]),
        },
    };

    [Fact]
    public async Task Sync_list_search_and_remove()
    {
        var path = OnlineCache.PathFor(_tmp.Root, "acc1"); // a pasta online/ ainda não existe
        var server = Server();
        using (var cache = OnlineCache.Open(path))
        {
            var report = await cache.SyncAsync(server);
            // The report fields read here are the folders synced, messages added and messages
            // removed.
            Assert.Equal((1, 3, 0), (report.Folders, report.Added, report.Removed));
        }

        using var again = OnlineCache.Open(path, checkpointOnDispose: true);
        // O servidor mudou: uma mensagem lida, outra apagada.
        server.Content["INBOX"].Messages[1] = Header(2, "Férias", "\\Seen");
        server.Content["INBOX"].Messages.RemoveAt(2);
        var second = await again.SyncAsync(server);
        Assert.Equal((0, 1, 1), (second.Added, second.Removed, second.FlagsUpdated));
        Assert.NotNull(again.SyncedAt());
        Assert.Equal(5u, again.GetUidValidity("INBOX"));
        // A folder that was never snapshotted has no UID validity.
        Assert.Null(again.GetUidValidity("[Gmail]"));

        var folders = again.ListFolders((f, v) => f == "INBOX" && v == 5 ? new HashSet<uint> { 1 } : new HashSet<uint>());
        Assert.Equal(["INBOX", "[Gmail]", "[Gmail]/Todos"], folders.Select(f => f.Path));
        // Both remaining messages are \Seen, so none are unread, and UID 1 is archived under
        // validity 5.
        Assert.Equal((2L, 0L, 1L), (folders[0].Messages, folders[0].Unread, folders[0].Archived));
        Assert.True(folders[2].Duplicate);

        // The unaccented query matches "Orçamento", and the callback marks the row as archived.
        var (total, rows) = again.Search("INBOX", false, "orcamento", 0, 10, (_, _) => new HashSet<uint> { 1 });
        Assert.Equal(1, total);
        Assert.True(rows.Single().Archived);
        Assert.Equal(2, again.Search(null, false, null, 0, 10).Total);
        // A query made only of punctuation matches nothing instead of failing.
        Assert.Equal(0, again.Search(null, false, "-", 0, 10).Total);
        Assert.Equal("Férias", again.GetMessage("INBOX", 2)!.Subject);

        // The repeated 2 and the unknown 99 count nothing, so only one row is removed.
        Assert.Equal(1, again.Remove("INBOX", [2, 2, 99]));
        Assert.Null(again.GetMessage("INBOX", 2));
        Assert.True(again.IndexIsConsistent());
    }

    [Fact]
    public async Task A_new_uid_validity_resets_the_folder_and_a_vanished_folder_leaves()
    {
        var server = Server();
        using var cache = OnlineCache.Open(_tmp["c.online.db"]);
        await cache.SyncAsync(server);

        // The validity changes from 5 to 6, so the old rows are dropped and only "Nova" remains.
        server.Content["INBOX"] = (6, [Header(10, "Nova")]);
        server.Folders.RemoveAt(2);
        var report = await cache.SyncAsync(server);
        Assert.Equal(["INBOX"], report.Reset);
        Assert.Equal(["Nova"], cache.Search(null, false, null, 0, 10).Rows.Select(r => r.Subject));
        Assert.Equal(["INBOX", "[Gmail]"], cache.ListFolders().Select(f => f.Path));
    }
}
