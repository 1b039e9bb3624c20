/*
 * Runs the archive planner and engine against the test IMAP server with a real ArchiveStore. The
 * planner is shown to count per folder without touching the server or the store. The engine copies
 * only old mail that passes the skip filters, and deletes from the server only copies whose stored
 * hash verifies. A decorator store whose verification always fails shows that an unverified copy
 * keeps the message on the server.
 */
using Lookback.Core;
using Lookback.Core.Archiving;
using Lookback.Core.Storage;
using Xunit;
using static Lookback.Tests.Mail.TestImap;

namespace Lookback.Tests.Mail;

public class ArchiveTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Plan_counts_per_folder_and_changes_nothing()
    {
        await using var s = await ConnectAsync(NewUser());
        // Old is before Cutoff and Recent after it, so INBOX has three messages of which two
        // qualify, and Sent has one.
        await SeedAsync(s, "INBOX", "velha 1", Old);
        await SeedAsync(s, "INBOX", "velha 2", Old.AddDays(1));
        await SeedAsync(s, "INBOX", "nova", Recent);
        await SeedAsync(s, "Sent", "enviada", Old);
        using var store = ArchiveStore.Open(_dir.File("a.db"));

        var plan = await ArchivePlanner.PlanAsync(s, store, new ArchiveJob { OlderThan = Cutoff });

        // Each tuple is (path, messages considered, messages to copy). Only the messages older
        // than the cutoff are counted.
        Assert.Equal(new[] { ("INBOX", 2, 2), ("Sent", 1, 1) },
            plan.Folders.Select(f => (f.Path, f.Considered, f.ToCopy)));
        Assert.Empty(plan.Warnings);
        Assert.Equal(3, (await MessagesAsync(s, "INBOX")).Count);
        Assert.Equal(0, store.Count(new SearchCriteria()));
    }

    [Fact]
    public async Task Archive_copies_old_mail_skipping_flagged_and_unread_then_deletes_only_verified_copies()
    {
        await using var s = await ConnectAsync(NewUser());
        var read = await SeedAsync(s, "INBOX", "lida", Old);
        // The flagged message and the unread one (empty flags, so no \Seen) are both old but
        // filtered out, which leaves only "lida" to copy.
        var flagged = await SeedAsync(s, "INBOX", "marcada", Old, "\\Seen \\Flagged");
        var unread = await SeedAsync(s, "INBOX", "por ler", Old, "");
        var recent = await SeedAsync(s, "INBOX", "recente", Recent);
        using var store = ArchiveStore.Open(_dir.File("a.db"));
        var job = new ArchiveJob { OlderThan = Cutoff, SkipFlagged = true, SkipUnread = true, DeleteAfterVerify = false };

        var first = await new ArchiveEngine(s, store).RunAsync(job);
        // With DeleteAfterVerify off, the first run copies one message and deletes none.
        Assert.Equal((1, 0), (first.TotalCopied, first.TotalDeleted));
        Assert.Equal(4, (await MessagesAsync(s, "INBOX")).Count);

        // Second run: nothing new to copy; the archived copy is re-verified and only then deleted.
        var second = await new ArchiveEngine(s, store).RunAsync(job with { DeleteAfterVerify = true });
        // The second run finds "lida" already archived, verifies the stored copy again, and only
        // then deletes it from the server.
        Assert.Equal((0, 1, 1), (second.TotalCopied, second.TotalAlreadyArchived, second.TotalDeleted));
        Assert.False(second.HasProblems);

        Assert.Equal(new[] { flagged, unread, recent }, (await MessagesAsync(s, "INBOX")).Select(m => m.Uid));
        var row = Assert.Single(store.Search(new SearchCriteria()));
        // The archived row keeps its source folder, uid, delimiter and flags.
        Assert.Equal(("lida", "INBOX", read, "/", "\\Seen"), (row.Subject, row.Folder, row.SourceUid, row.FolderDelimiter, row.Flags));
        Assert.True(store.VerifyStored(row.Id, row.Sha256));
    }

    [Fact]
    public async Task A_copy_that_fails_verification_stays_on_the_server()
    {
        await using var s = await ConnectAsync(NewUser());
        await SeedAsync(s, "INBOX", "a", Old);
        using var store = ArchiveStore.Open(_dir.File("a.db"));

        // The copy is written but never verifies, so it counts as failed rather than copied and is
        // not deleted.
        var report = await new ArchiveEngine(s, new FailingVerify(store)).RunAsync(new ArchiveJob { OlderThan = Cutoff });

        Assert.Equal((0, 1, 0), (report.TotalCopied, report.TotalFailed, report.TotalDeleted));
        Assert.Single(await MessagesAsync(s, "INBOX"));
    }

    /// <summary>The real store, but every verification fails (as with a damaged disk).</summary>
    private sealed class FailingVerify(ArchiveStore inner) : IArchiveStore
    {
        public StoredRef? FindBySource(string f, uint v, uint u) => inner.FindBySource(f, v, u);
        public uint? GetFolderUidValidity(string f) => inner.GetFolderUidValidity(f);
        public void RecordFolderState(string f, string? d, uint v) => inner.RecordFolderState(f, d, v);
        public IReadOnlyList<long> AddBatch(IReadOnlyList<NewMessage> m) => inner.AddBatch(m);
        /// <summary>
        /// Every other member passes through to the real store; only this one answers false without
        /// asking it.
        /// </summary>
        public bool VerifyStored(long id, string sha) => false;
    }
}
