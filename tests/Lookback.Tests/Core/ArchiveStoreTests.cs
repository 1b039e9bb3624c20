/*
 * Covers ArchiveStore end to end against real SQLite files in a temporary folder. Three MimeKit
 * messages in separate folders are written through AddBatch and read back through row fields, raw
 * EML, statistics and the fingerprint. The same data is also used for search criteria,
 * cross-archive search, integrity checks, index rebuilds and snapshots, and soft delete with
 * purge. Each test builds its own archive, so no test depends on state left by another.
 */
using Lookback.Core;
using Lookback.Core.Search;
using Lookback.Core.Storage;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Lookback.Tests.Core;

public sealed class ArchiveStoreTests : IDisposable
{
    private static readonly DateTimeOffset March1 = new(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The last second of March is used to show that Until includes a message dated exactly at the
    /// bound.
    /// </summary>
    private static readonly DateTimeOffset March31 = new(2024, 3, 31, 23, 59, 59, TimeSpan.Zero);

    private readonly TempDir _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// The folders Projetos/2024 and Projetos2 share a prefix, so a folder filter must stop at the
    /// delimiter and not just match the start of the text.
    /// </summary>
    private static readonly NewMessage[] Batch =
    [
        Mime.Message("INBOX", 1, "Ana Sousa <ana@exemplo.example>", "Relatório mensal",
            "A fatura de março segue em anexo.", March1, attachment: "fatura.pdf"),
        Mime.Message("Projetos/2024", 2, "bruno@exemplo.example", "Reunião de equipa",
            "Agenda da reunião de sexta.", March31),
        Mime.Message("Projetos2", 3, "carla@exemplo.example", "Outro assunto",
            "Nada a ver com a agenda.", new DateTimeOffset(2024, 4, 15, 8, 0, 0, TimeSpan.Zero)),
    ];

    private ArchiveStore Filled(string name = "a.lookback")
    {
        var store = ArchiveStore.Open(_tmp[name], create: true, accountName: "conta");
        store.AddBatch(Batch);
        return store;
    }

    /// <summary>
    /// Sorting ordinally makes the asserted order independent of the store's result order.
    /// </summary>
    private static string[] Subjects(ArchiveStore store, SearchCriteria c) =>
        store.Search(c).Select(r => r.Subject!).OrderBy(s => s, StringComparer.Ordinal).ToArray();

    [Fact]
    public void Archive_is_created_filled_and_read_back()
    {
        IReadOnlyList<long> ids;
        using (var store = Filled())
        {
            ids = store.AddBatch(Batch); // mesma origem: não repete linhas
            // The re-added batch still yields three distinct ids, which the rest of the test reads
            // back.
            Assert.Equal(3, ids.Distinct().Count());
            Assert.Equal(3, store.GetStats().Messages);
        }

        using var again = ArchiveStore.Open(_tmp["a.lookback"], create: false);
        var row = again.GetMessage(ids[0])!;
        // The "/" delimiter and UID 1 come from Mime.Message, and the folder validity is its
        // default of 7.
        Assert.Equal(("INBOX", "/", 1u), (row.Folder, row.FolderDelimiter, row.SourceUid));
        Assert.Equal(("ana@exemplo.example", "Ana Sousa", "Relatório mensal"), (row.FromAddress, row.FromName, row.Subject));
        Assert.True(row.HasAttachments);
        Assert.Equal(March1, row.InternalDate);
        Assert.Equal(Batch[0].Raw, again.ReadEml(ids[0]));

        var stats = again.GetStats();
        Assert.Equal((3L, 3L, March1), (stats.Messages, stats.Folders, stats.Oldest!.Value));
        // RawBytes counts each message once, so the second AddBatch added no bytes.
        Assert.Equal(Batch.Sum(m => (long)m.Raw.Length), stats.RawBytes);
        Assert.Equal(["INBOX", "Projetos/2024", "Projetos2"], again.ListFolders().Select(f => f.Path));
        again.RecordFolderState("INBOX", null, 42); // delimitador null mantém o guardado
        // The new UID validity of 42 replaces the 7 stored with the batch.
        Assert.Equal((42u, "/"), (again.GetFolderUidValidity("INBOX"), again.ListFolders()[0].Delimiter));

        var before = again.Fingerprint();
        Assert.StartsWith("3:", before);
        // Adding a fourth message must change the fingerprint that backup state compares against.
        again.AddBatch([Mime.Message("INBOX", 9, "d@exemplo.example", "Nova", "x", March1)]);
        Assert.NotEqual(before, again.Fingerprint());
    }

    [Fact]
    public void A_message_without_headers_is_stored_with_empty_fields()
    {
        using var s = ArchiveStore.Open(_tmp["a.lookback"]);
        var raw = "Date: ontem\r\n\r\nsó corpo"u8.ToArray();
        // The delimiter is null, the flags are empty and the Date header cannot be parsed, so the
        // parsed fields fall back to defaults.
        var id = s.AddBatch([new NewMessage("INBOX", null, 1, 1, raw, Hashing.Sha256Hex(raw), March1, "")])[0];
        var row = s.GetMessage(id)!;
        // Missing text headers become empty strings, while the unparseable date and the absent
        // Message-ID stay null.
        Assert.Equal(("", "", null, null), (row.Subject, row.FromAddress, row.SentDate, row.MessageId));
        // The body is still indexed, so full-text search finds a message that has no headers.
        Assert.Single(s.Search(new() { Text = "corpo" }));
    }

    [Fact]
    public void Open_without_create_refuses_a_missing_file()
    {
        Assert.Throws<SqliteException>(() => ArchiveStore.Open(_tmp["falta.lookback"], create: false));
        // A refused open must not leave an empty database file behind.
        Assert.False(File.Exists(_tmp["falta.lookback"]));
    }

    [Fact]
    public void Search_filters_each_criterion()
    {
        using var s = Filled();
        Assert.Equal(["Relatório mensal"], Subjects(s, new() { Text = "relatorio marco" })); // sem acentos
        Assert.Equal(["Relatório mensal"], Subjects(s, new() { Text = "fatu" }));             // prefixo
        Assert.Equal(["Outro assunto", "Reunião de equipa"], Subjects(s, new() { Text = "agenda" }));
        Assert.Equal(["Relatório mensal"], Subjects(s, new() { From = "Sousa" }));
        Assert.Equal(["Reunião de equipa"], Subjects(s, new() { From = "bruno@" }));
        Assert.Equal(["Reunião de equipa"], Subjects(s, new() { Subject = "Reunião" }));
        // A pasta leva as subpastas, mas não uma irmã com o mesmo começo.
        Assert.Equal(["Reunião de equipa"], Subjects(s, new() { Folder = "Projetos" }));
        Assert.Equal(["Outro assunto"], Subjects(s, new() { Folder = "Projetos2" }));
        // Until é inclusivo: a mensagem datada exatamente de Until entra.
        Assert.Equal(["Relatório mensal", "Reunião de equipa"], Subjects(s, new() { Until = March31 }));
        // Moving Since one second past March1 drops the message dated exactly March1.
        Assert.Equal(["Outro assunto", "Reunião de equipa"], Subjects(s, new() { Since = March1.AddSeconds(1) }));
        Assert.Equal(["Relatório mensal"], Subjects(s, new() { HasAttachments = true }));
        // HasAttachments false counts the two messages without attachments, not all messages.
        Assert.Equal(2, s.Count(new() { HasAttachments = false }));
        Assert.Empty(s.Search(new() { Text = "inexistente" }));
    }

    [Fact]
    public void Search_runs_across_several_archives()
    {
        using var a = Filled("a.lookback");
        using var b = ArchiveStore.Open(_tmp["b.lookback"]);
        b.AddBatch([Mime.Message("INBOX", 1, "dora@exemplo.example", "Agenda antiga", "agenda", March1)]);

        var hits = MultiArchiveSearch.FindAll(
            [new OpenArchive("a", "A", a), new OpenArchive("b", "B", b)], new SearchCriteria { Text = "agenda" }).ToList();

        // Hits keep the order of the archives passed in, and each hit carries its own archive,
        // because ids are only unique within one store.
        Assert.Equal(["a", "a", "b"], hits.Select(h => h.Archive.Id));
        Assert.All(hits, h => Assert.NotNull(h.Archive.Store.GetMessage(h.Id)));
        Assert.Equal("Agenda antiga", b.GetMessage(hits[2].Id)!.Subject);
    }

    [Fact]
    public void Verify_snapshot_and_reindex()
    {
        using var s = Filled();
        Assert.Equal("ok", s.IntegrityCheck());
        Assert.Empty(s.VerifyAll());

        var first = s.FindIds(new SearchCriteria { Folder = "INBOX" })[0];
        // A second connection to the same file corrupts one stored hash and empties the FTS table,
        // which the store API cannot do.
        using (var raw = new Db(s.FilePath, false))
        {
            raw.Exec("UPDATE messages SET sha256 = @h WHERE id = @id", ("@h", new string('0', 64)), ("@id", first));
            raw.Exec("DELETE FROM messages_fts");
        }
        // VerifyAll recomputes hashes and returns only the id whose stored SHA-256 no longer
        // matches.
        Assert.Equal([first], s.VerifyAll());

        // The pair is the message count and the indexed count, here 3 and 0 after the FTS table
        // was cleared.
        Assert.Equal((3L, 0L), s.IndexCounts());
        Assert.Empty(s.Search(new() { Text = "agenda" }));
        // RebuildIndex returns the number of rows indexed again, after which the "agenda" search
        // finds its two messages.
        Assert.Equal(3, s.RebuildIndex());
        Assert.Equal(2, s.Search(new() { Text = "agenda" }).Count);

        s.SnapshotTo(_tmp["copias/snap.lookback"]);
        // A snapshot refuses to overwrite an existing file, even a snapshot of the same store.
        Assert.Throws<IOException>(() => s.SnapshotTo(_tmp["copias/snap.lookback"]));
        using var snap = ArchiveStore.Open(_tmp["copias/snap.lookback"], create: false);
        // The copy goes into the copias subfolder, which did not exist before, and has the same
        // fingerprint as the source.
        Assert.Equal(s.Fingerprint(), snap.Fingerprint());
        Assert.Equal(Batch[1].Raw, snap.ReadEml(snap.FindIds(new SearchCriteria { Folder = "Projetos/2024" })[0]));
    }

    [Fact]
    public void Soft_delete_undelete_and_purge()
    {
        using var s = Filled();
        var ids = s.FindIds(new SearchCriteria());
        var (gone, live) = (ids[0], ids[1]);

        // A repeated id is counted once, and a message already deleted does not count again.
        Assert.Equal(1, s.SoftDelete([gone, gone]));
        Assert.Equal(0, s.SoftDelete([gone]));
        Assert.Equal(2, s.Count(new SearchCriteria()));
        Assert.Equal([gone], s.FindIds(new SearchCriteria { Deleted = DeletedFilter.Only }));
        // The Messages stat counts only live rows, while Deleted counts the one that was
        // soft-deleted.
        Assert.Equal((2L, 1L), (s.GetStats().Messages, s.GetStats().Deleted));

        // Undelete counts only rows that were actually deleted, so the live id adds nothing.
        Assert.Equal(1, s.Undelete([gone, live]));
        Assert.Equal(3, s.Count(new SearchCriteria()));

        s.SoftDelete([gone]);
        Assert.Equal(1, s.PurgeDeleted([gone, live])); // a viva nunca sai
        Assert.Null(s.GetMessage(gone));
        Assert.Throws<KeyNotFoundException>(() => s.ReadEml(gone));
        // Purging also removes the index row, so both counts drop from 3 to 2.
        Assert.Equal((2L, 2L), s.IndexCounts());
        Assert.NotNull(s.GetMessage(live));
    }
}
