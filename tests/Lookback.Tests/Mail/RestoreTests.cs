/*
 * Restores archived messages through RestoreEngine. ArchivedAsync first archives and deletes a
 * fresh INBOX so that the server no longer holds the messages. The tests check restoring into
 * another account under a prefix, with flags and dates kept, progress reported and the rows marked
 * as deleted in the archive. They also check that a missing target folder fails every message and
 * keeps the archive, and that default options put the mail back in its original folder.
 */
using Lookback.Core;
using Lookback.Core.Archiving;
using Lookback.Core.Config;
using Lookback.Core.Mail;
using Lookback.Core.Restore;
using Lookback.Core.Storage;
using Xunit;
using static Lookback.Tests.Mail.TestImap;

namespace Lookback.Tests.Mail;

public class RestoreTests : IDisposable
{
    private readonly TempDir _dir = new();
    public void Dispose() => _dir.Dispose();

    /// <summary>Archives (and deletes) all of a fresh account's INBOX and returns the refs.</summary>
    private async Task<(ArchiveStore Store, List<ArchivedRef> Refs)> ArchivedAsync(IMailServer s)
    {
        await SeedAsync(s, "INBOX", "um", Old);
        await SeedAsync(s, "INBOX", "dois", Old, "\\Seen \\Flagged");
        var store = ArchiveStore.Open(_dir.File("a.db"));
        var r = await new ArchiveEngine(s, store).RunAsync(new ArchiveJob { OlderThan = Cutoff });
        // Both messages must be gone from the server, or the restore would have nothing to put
        // back.
        Assert.Equal(2, r.TotalDeleted);
        return (store, store.FindIds(new SearchCriteria()).Select(id => new ArchivedRef(store, id)).ToList());
    }

    [Fact]
    public async Task Restores_into_another_account_under_a_prefix_and_removes_from_the_archive()
    {
        await using var source = await ConnectAsync(NewUser());
        var (store, refs) = await ArchivedAsync(source);
        using var _ = store;
        var dest = NewUser();
        // The connection is built from a factory that yields the destination's options, so the
        // restore writes to a different account than the one archived.
        await using var target = await AccountConnection.ConnectResilientAsync(_ => Task.FromResult(dest));
        var seen = new List<int>();

        var report = await new RestoreEngine(target).RestoreAsync(refs,
            new RestoreOptions { TargetPrefix = "Restaurado", RemoveFromArchive = true }, new SyncProgress(seen.Add), default);

        Assert.Equal((2, 0, 2, 0), (report.Restored, report.Failed, report.RemovedFromArchive, report.SkippedRemoval));
        // Progress reports a running count, one value after each message.
        Assert.Equal(new[] { 1, 2 }, seen);
        var back = await MessagesAsync(target, "Restaurado/INBOX");
        // The \Seen and \Flagged flags come back as archived, and the internal date keeps the
        // original year.
        Assert.Equal(new[] { "\\Seen", "\\Seen \\Flagged" }, back.Select(m => m.Flags).Order());
        Assert.All(back, m => Assert.Equal(Old.Year, m.InternalDate.Year));
        // Removed messages no longer count in a normal search but remain as deleted rows.
        Assert.Equal(0, store.Count(new SearchCriteria()));
        Assert.Equal(2, store.Count(new SearchCriteria { Deleted = DeletedFilter.Only }));
    }

    [Fact]
    public async Task A_missing_folder_fails_and_keeps_the_archive_then_restores_into_the_original_folder()
    {
        await using var s = await ConnectAsync(NewUser());
        var (store, refs) = await ArchivedAsync(s);
        using var _ = store;

        // With CreateFolder off and the folder absent, every append fails. Each failed message is
        // also counted as a skipped removal, so the archive keeps both.
        var failed = await new RestoreEngine(s).RestoreAsync(refs,
            new RestoreOptions { TargetFolder = "Nao/Existe", CreateFolder = false, RemoveFromArchive = true }, null, default);
        Assert.Equal((0, 2, 0, 2), (failed.Restored, failed.Failed, failed.RemovedFromArchive, failed.SkippedRemoval));
        Assert.Equal(2, failed.Errors.Count);
        Assert.Equal(2, store.Count(new SearchCriteria()));

        // Default options restore into the original folder and leave the archive unchanged, as the
        // count of 2 afterwards shows.
        var report = await new RestoreEngine(s).RestoreAsync(refs, new RestoreOptions(), null, default);
        Assert.Equal((2, 0), (report.Restored, report.Failed));
        Assert.Equal(2, (await MessagesAsync(s, "INBOX")).Count);
        Assert.Equal(2, store.Count(new SearchCriteria()));
    }

    /// <summary>
    /// Invokes the callback on the reporting thread, so the list is complete when RestoreAsync
    /// returns; Progress&lt;T&gt; may post callbacks later.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
