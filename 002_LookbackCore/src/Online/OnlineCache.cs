/*
 * Opens a per-account SQLite header cache and brings its schema to the current version, then keeps
 * it in step with an IMAP server. SyncAsync reconciles the folder list and hands each downloadable
 * folder to SyncFolderAsync. That method compares cached uids and flags with a server snapshot,
 * applies deletions and flag changes, and fetches new headers in batches. ListFolders, Search and
 * GetMessage read the tables back, and an optional lookup marks rows that are already archived.
 * Every write to messages passes through the triggers, which keep the full-text index aligned with
 * the rows.
 */
using Lookback.Core.Mail;
using Lookback.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Lookback.Core.Online;

/// <summary>
/// Cache local dos headers da mailbox IMAP, um ficheiro SQLite por conta.
///
/// Guarda apenas cabeçalhos — o corpo e os anexos continuam no servidor.
/// A pesquisa por texto usa uma tabela FTS5 mantida por triggers.
/// </summary>
public sealed class OnlineCache : IDisposable
{
    /// <summary>user_version do ficheiro. Subir quando o schema mudar.</summary>
    public const int SchemaVersion = 2;

    /// <summary>Quantos headers se pedem ao servidor de cada vez.</summary>
    private const int BatchSize = 200;

    /// <summary>
    /// Supplied by Open after the file is opened; Dispose is the only place this instance releases
    /// it.
    /// </summary>
    private readonly Db _db;
    /// <summary>
    /// When true, Dispose runs a TRUNCATE checkpoint before closing, so the -wal file is emptied
    /// rather than left at its last size.
    /// </summary>
    private readonly bool _checkpointOnDispose;

    /// <summary>
    /// Private so that every instance comes from Open, which runs Initialise before handing the
    /// cache out.
    /// </summary>
    private OnlineCache(Db db, bool checkpointOnDispose)
    {
        _db = db;
        _checkpointOnDispose = checkpointOnDispose;
    }

    /// <summary>
    /// The account id is used as given in the file name, e.g. dataDir "/d" and account "a1" give
    /// "/d/online/a1.online.db".
    /// </summary>
    public static string PathFor(string dataDir, string accountId) =>
        Path.Combine(dataDir, "online", accountId + ".online.db");

    /// <summary>Tamanho em disco, WAL e shm incluídos.</summary>
    public static long BytesOnDisk(string path)
    {
        // A file that is missing, or whose size can't be read, adds nothing, so the result is at
        // least 0 and never throws for those cases.
        long total = 0;
        foreach (var p in new[] { path, path + "-wal", path + "-shm" })
        {
            try { if (File.Exists(p)) total += new FileInfo(p).Length; }
            catch (Exception) { }
        }
        return total;
    }

    public static void DeleteFiles(string path)
    {
        // Unlike BytesOnDisk, errors from File.Delete are not caught and reach the caller; a
        // missing companion file is simply skipped.
        foreach (var p in new[] { path, path + "-wal", path + "-shm" })
            if (File.Exists(p)) File.Delete(p);
    }

    /// <summary>
    /// Abre (ou cria) a cache em <paramref name="path"/>.
    /// checkpointOnDispose força o merge do WAL e encolhe-o ao fechar.
    /// </summary>
    public static OnlineCache Open(string path, bool checkpointOnDispose = false)
    {
        // If Initialise throws (for example on a file with a newer schema), the handle is disposed
        // and the exception rethrown, so a caller never receives a half-initialised cache.
        var db = new Db(path, true);
        try
        {
            var cache = new OnlineCache(db, checkpointOnDispose);
            cache.Initialise();
            return cache;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    private void Initialise()
    {
        _db.Exec("PRAGMA journal_mode = WAL");
        _db.Exec("PRAGMA synchronous = NORMAL");

        // Version 0 means a new file and gets both tables. A higher version than SchemaVersion is
        // refused, and an equal one returns without opening a transaction.
        int version = _db.UserVersion;
        // Nunca despromove: um ficheiro de versão mais recente é recusado.
        if (version > SchemaVersion)
            throw new InvalidDataException(
                "A cache online foi criada por uma versão mais recente. Apague-a para a reconstruir.");
        if (version == SchemaVersion) return;

        // The whole create or migrate step is one transaction, and user_version is written inside
        // it, so a failure leaves the file at its old version for the next Open to retry.
        _db.Begin();
        try
        {
            if (version == 0)
            {
                // folders.synced_at fica nullable: null distingue uma pasta
                // nunca sincronizada.
                _db.Exec(@"CREATE TABLE folders(
                    path TEXT PRIMARY KEY,
                    delimiter TEXT,
                    selectable INTEGER NOT NULL,
                    duplicate INTEGER NOT NULL,
                    uid_validity INTEGER NOT NULL DEFAULT 0,
                    synced_at INTEGER)");
                // Only version 0 creates folders; the migration branch keeps the existing folders
                // table as it is.
                CreateMessagesTable();
            }
            else
            {
                // Recria a tabela de mensagens com o schema actual e copia as
                // linhas da v1.
                _db.Exec("ALTER TABLE messages RENAME TO messages_v1");
                // SQLite keeps index names when a table is renamed, so the old indexes still exist
                // on messages_v1 and must be dropped before CreateMessagesTable reuses their
                // names.
                _db.Exec("DROP INDEX IF EXISTS ix_online_folder_date");
                _db.Exec("DROP INDEX IF EXISTS ix_online_date");
                CreateMessagesTable();
                // id is not copied, so rows get new ids. Each insert fires messages_ai, which
                // fills messages_fts for the copied rows.
                _db.Exec(@"INSERT INTO messages(folder, uid, uid_validity, internal_date, flags, size,
                                from_name, from_addr, to_addrs, subject, preview, has_attachments)
                           SELECT folder, uid, uid_validity, internal_date, flags, size,
                                from_name, from_addr, to_addrs, subject, preview, has_attachments
                           FROM messages_v1");
                _db.Exec("DROP TABLE messages_v1");
            }

            _db.UserVersion = SchemaVersion;
            _db.Commit();
        }
        catch
        {
            _db.Rollback();
            throw;
        }
    }

    /// <summary>
    /// messages_fts is an external-content FTS5 table: it stores only the index and reads text from
    /// messages by id. That is why the three triggers must mirror every insert, delete and text
    /// change.
    /// </summary>
    private void CreateMessagesTable()
    {
        _db.Exec(@"CREATE TABLE messages(
            id INTEGER PRIMARY KEY,
            folder TEXT NOT NULL,
            uid INTEGER NOT NULL,
            uid_validity INTEGER NOT NULL,
            internal_date INTEGER NOT NULL,
            flags TEXT NOT NULL DEFAULT '',
            size INTEGER NOT NULL DEFAULT 0,
            from_name TEXT NOT NULL DEFAULT '',
            from_addr TEXT NOT NULL DEFAULT '',
            to_addrs TEXT NOT NULL DEFAULT '',
            subject TEXT NOT NULL DEFAULT '',
            preview TEXT NOT NULL DEFAULT '',
            has_attachments INTEGER NOT NULL DEFAULT 0,
            UNIQUE(folder, uid))");
        // The (folder, internal_date) index serves per-folder listings in date order; the
        // date-only index serves searches across all folders.
        _db.Exec("CREATE INDEX ix_online_folder_date ON messages(folder, internal_date)");
        _db.Exec("CREATE INDEX ix_online_date ON messages(internal_date)");

        // unicode61 with remove_diacritics 2 folds accents, so a search without accents still
        // matches accented words.
        _db.Exec(@"CREATE VIRTUAL TABLE messages_fts USING fts5(
            subject, from_name, from_addr, to_addrs, preview,
            content = 'messages', content_rowid = 'id',
            tokenize = 'unicode61 remove_diacritics 2')");
        _db.Exec(@"CREATE TRIGGER messages_ai AFTER INSERT ON messages BEGIN
            INSERT INTO messages_fts(rowid, subject, from_name, from_addr, to_addrs, preview)
            VALUES (new.id, new.subject, new.from_name, new.from_addr, new.to_addrs, new.preview);
        END");
        // External-content FTS5 removes an entry with the special 'delete' insert. It needs the
        // old column values, which is why the trigger passes old.* rather than just the rowid.
        _db.Exec(@"CREATE TRIGGER messages_ad AFTER DELETE ON messages BEGIN
            INSERT INTO messages_fts(messages_fts, rowid, subject, from_name, from_addr, to_addrs, preview)
            VALUES ('delete', old.id, old.subject, old.from_name, old.from_addr, old.to_addrs, old.preview);
        END");
        // Fires only when an indexed text column changes. Flag updates from SyncFolderAsync
        // therefore leave the index untouched.
        _db.Exec(@"CREATE TRIGGER messages_au AFTER UPDATE OF subject, from_name, from_addr, to_addrs, preview ON messages BEGIN
            INSERT INTO messages_fts(messages_fts, rowid, subject, from_name, from_addr, to_addrs, preview)
            VALUES ('delete', old.id, old.subject, old.from_name, old.from_addr, old.to_addrs, old.preview);
            INSERT INTO messages_fts(rowid, subject, from_name, from_addr, to_addrs, preview)
            VALUES (new.id, new.subject, new.from_name, new.from_addr, new.to_addrs, new.preview);
        END");
    }

    /// <summary>
    /// Re-reads every row of messages into messages_fts. It is the way back when IndexIsConsistent
    /// reports false.
    /// </summary>
    public void RebuildIndex() => _db.Exec("INSERT INTO messages_fts(messages_fts) VALUES('rebuild')");

    /// <summary>
    /// Corre o integrity-check do FTS5; false se o índice divergir da tabela.
    /// </summary>
    public bool IndexIsConsistent()
    {
        try
        {
            // The integrity-check command raises an SqliteException when the index and table
            // disagree; that exception becomes false, and any other exception type propagates.
            _db.Exec("INSERT INTO messages_fts(messages_fts, rank) VALUES('integrity-check', 1)");
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// Idempotente: cada execução só desce o que mudou, e um uid_validity
    /// diferente obriga a descer a pasta de novo — os uids são outros.
    /// </summary>
    public async Task<OnlineSyncReport> SyncAsync(IMailServer server, IProgress<OnlineSyncProgress>? progress = null, CancellationToken ct = default)
    {
        var report = new OnlineSyncReport();

        // As listas servem dois propósitos distintos:
        //   remote   — TODAS as pastas do servidor, para saber o que apagar.
        //   work     — só pastas selecionáveis e não-duplicadas, o que se desce.
        var remote = (await server.ListFoldersAsync(ct)).OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
        // Removal uses ordinal, case-sensitive matching even though sorting ignores case, so two
        // paths that differ only in case are separate folders.
        var known = new HashSet<string> (remote.Select(f => f.Path), StringComparer.Ordinal);

        // Pasta que deixou de existir no servidor sai da cache inteira, com as
        // suas mensagens.
        var removed = _db.Query<string>("SELECT path FROM folders", r => r.GetString(0))
            .Where(p => !known.Contains(p)).ToList();
        // Each delete here runs as its own statement, outside any Begin/Commit block. The
        // messages_ad trigger removes the deleted rows from the index too.
        foreach (var path in removed)
        {
            _db.Exec("DELETE FROM messages WHERE folder = @f", ("@f", path));
            _db.Exec("DELETE FROM folders WHERE path = @f", ("@f", path));
        }

        var work = remote.Where(f => f.Selectable && !f.Duplicate).ToList();
        // Folders counts only work folders; non-selectable and duplicate folders are stored but
        // not downloaded.
        report.Folders = work.Count;

        // UPSERT preserva synced_at e uid_validity das pastas que não se descem.
        foreach (var folder in remote.Where(f => !f.Selectable || f.Duplicate))
        {
            // For a new row, uid_validity takes its default 0 and synced_at stays null, so such
            // folders never count in SyncedAt.
            _db.Exec(@"INSERT INTO folders(path, delimiter, selectable, duplicate) VALUES(@p, @d, @s, @dup)
                  ON CONFLICT(path) DO UPDATE SET delimiter=@d, selectable=@s, duplicate=@dup",
                ("@p", folder.Path), ("@d", folder.Delimiter), ("@s", folder.Selectable ? 1 : 0), ("@dup", folder.Duplicate ? 1 : 0));

            // Uma pasta duplicada não guarda mensagens próprias.
            if (folder.Duplicate)
                _db.Exec("DELETE FROM messages WHERE folder = @f", ("@f", folder.Path));
        }

        Exception? first = null;
        // Folders are handled in order of case-insensitive path. Progress reports index i before
        // each folder starts, so the first report is (path, 0, count).
        for (int i = 0; i < work.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var folder = work[i];
            progress?.Report(new OnlineSyncProgress(folder.Path, i, work.Count));
            try
            {
                await SyncFolderAsync(server, folder, report, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown at once and is not counted as a folder error. Folders
                // already finished keep their data.
                throw;
            }
            catch (Exception e)
            {
                // Uma pasta a falhar não derruba as outras. O sync é idempotente: a
                // execução seguinte volta a tentar esta pasta.
                first ??= e;
                report.Errors.Add($"{folder.Path}: {e.Message}");
            }
        }

        // A final report with an empty path and index equal to count marks completion.
        progress?.Report(new OnlineSyncProgress(string.Empty, work.Count, work.Count));

        // Throws only when every work folder failed. With 3 folders and 2 failures, the report is
        // returned with 2 errors; with 3 of 3 failing, the first exception is thrown and the
        // report is dropped. With no work folders, first stays null and the report is returned.
        if (first is not null && report.Errors.Count == work.Count)
            throw first;

        return report;
    }

    private async Task SyncFolderAsync(IMailServer server, MailFolderInfo folder, OnlineSyncReport report, CancellationToken ct)
    {
        // A single snapshot supplies both the UIDVALIDITY and the uid and flags list that the diff
        // below is computed against.
        var snap = await server.SnapshotAsync(folder.Path, ct);

        // uid_validity trocado: os uids antigos já não designam as mesmas mensagens.
        if (_db.Exec("DELETE FROM messages WHERE folder = @f AND uid_validity <> @v",
                ("@f", folder.Path), ("@v", (long)snap.UidValidity)) > 0)
            report.Reset.Add(folder.Path);

        // Diferença sem nada em memória além da lista de uids e dos flags.
        var cached = new Dictionary<uint, string>();
        // Uids are stored as INTEGER and cast back to uint, so every uint value round-trips.
        foreach (var (uid, flags) in _db.Query(
            "SELECT uid, flags FROM messages WHERE folder = @f",
            r => ((uint)r.GetInt64(0), r.GetString(1)), ("@f", folder.Path)))
            cached[uid] = flags;

        var remote = snap.Messages.ToDictionary(m => m.Uid);

        // Removed uids are cached but absent on the server. Changed uids exist on both sides with
        // different flag strings, compared exactly, so a reordering of the same flags counts as a
        // change. Added uids are only on the server, sorted ascending.
        var removedUids = cached.Keys.Where(u => !remote.ContainsKey(u)).ToList();
        var changed = remote.Values.Where(m => cached.TryGetValue(m.Uid, out var f) && f != m.Flags).ToList();
        var added = remote.Keys.Where(u => !cached.ContainsKey(u)).OrderBy(u => u).ToList();

        // Deletions and flag updates are committed together, so a failure leaves the folder's
        // earlier rows untouched. The report counters rise only after the commit.
        if (removedUids.Count > 0 || changed.Count > 0)
        {
            _db.Begin();
            try
            {
                foreach (var uid in removedUids)
                    _db.Exec("DELETE FROM messages WHERE folder = @f AND uid = @u",
                        ("@f", folder.Path), ("@u", (long)uid));
                foreach (var m in changed)
                    _db.Exec("UPDATE messages SET flags = @fl WHERE folder = @f AND uid = @u",
                        ("@fl", m.Flags), ("@f", folder.Path), ("@u", (long)m.Uid));
                _db.Commit();
            }
            catch
            {
                _db.Rollback();
                throw;
            }
            report.Removed += removedUids.Count;
            report.FlagsUpdated += changed.Count;
        }

        // Headers are fetched and committed per chunk. For example, 450 new uids give chunks of
        // 200, 200 and 50, and cancelling after the second keeps 400 rows.
        for (int offset = 0; offset < added.Count; offset += BatchSize)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = added.Skip(offset).Take(BatchSize).ToList();
            var headers = await server.FetchHeadersAsync(folder.Path, chunk, ct);

            _db.Begin();
            try
            {
                // The ON CONFLICT branch rewrites a row whose (folder, uid) already exists instead
                // of failing the chunk. Its text columns changing fires messages_au to reindex it.
                foreach (var m in headers)
                {
                    _db.Exec(@"INSERT INTO messages(folder, uid, uid_validity, internal_date, flags, size,
                                from_name, from_addr, to_addrs, subject, preview, has_attachments)
                          VALUES(@f, @u, @v, @d, @fl, @sz, @fn, @fa, @to, @s, @pv, @att)
                          ON CONFLICT(folder, uid) DO UPDATE SET uid_validity=@v, internal_date=@d, flags=@fl, size=@sz,
                                from_name=@fn, from_addr=@fa, to_addrs=@to, subject=@s, preview=@pv, has_attachments=@att",
                        ("@f", folder.Path), ("@u", (long)m.Uid), ("@v", (long)snap.UidValidity),
                        ("@d", m.InternalDate.ToUnixTimeSeconds()), ("@fl", m.Flags), ("@sz", m.Size),
                        ("@fn", m.FromName), ("@fa", m.FromAddress), ("@to", m.To), ("@s", m.Subject),
                        ("@pv", m.Preview), ("@att", m.HasAttachments ? 1 : 0));
                }
                _db.Commit();
            }
            catch
            {
                _db.Rollback();
                throw;
            }
            // Counts the headers the server returned, which may differ from the number of uids
            // requested in the chunk.
            report.Added += headers.Count;
        }

        // Só agora a pasta fica marcada como consistente. Se o processo tiver
        // sido abortado a meio, o próximo sync redesce em vez de confiar num
        // estado parcial.
        _db.Exec(@"INSERT INTO folders(path, delimiter, selectable, duplicate, uid_validity, synced_at)
              VALUES(@p, @d, 1, 0, @v, @t)
              ON CONFLICT(path) DO UPDATE SET delimiter=@d, selectable=1, duplicate=0, uid_validity=@v, synced_at=@t",
            ("@p", folder.Path), ("@d", folder.Delimiter), ("@v", (long)snap.UidValidity),
            ("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    /// <summary>Quando a cache foi atualizada pela última vez; o mais antigo se houver várias pastas.</summary>
    public DateTimeOffset? SyncedAt()
    {
        // MIN ignores null synced_at values. A work folder that was never synced therefore doesn't
        // pull the result down, and the result is null only when no work folder has a timestamp.
        var v = _db.Scalar("SELECT MIN(synced_at) FROM folders WHERE selectable = 1 AND duplicate = 0");
        return v is null ? null : DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture));
    }

    public IReadOnlyList<OnlineFolderRow> ListFolders(ArchivedUidLookup? archived = null)
    {
        // Unread counts rows whose flags lack the substring \Seen. Both counts come from
        // correlated subqueries, one pair per folder.
        var rows = _db.Query("""
              SELECT f.path, f.delimiter, f.selectable, f.duplicate, f.uid_validity, f.synced_at,
                     (SELECT COUNT(*) FROM messages m WHERE m.folder = f.path),
                     (SELECT COUNT(*) FROM messages m WHERE m.folder = f.path AND instr(m.flags, '\Seen') = 0)
              FROM folders f ORDER BY f.path
              """, r => (Path: r.GetString(0),
                         Delimiter: r.IsDBNull(1) ? null : r.GetString(1),
                         Selectable: r.GetInt64(2) != 0,
                         Duplicate: r.GetInt64(3) != 0,
                         Validity: (uint)r.GetInt64(4),
                         Synced: r.IsDBNull(5) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(5)),
                         Total: r.GetInt64(6),
                         Unread: r.GetInt64(7)));

        var result = new List<OnlineFolderRow>(rows.Count);
        foreach (var r in rows)
        {
            long arch = 0;
            // The archived lookup is asked only for folders with rows. Its uid set is then matched
            // against every cached uid of that folder, using the stored uid_validity, which is 0
            // for a never-synced folder.
            if (archived is not null && r.Total > 0)
            {
                var set = archived(r.Path, r.Validity);
                if (set.Count > 0)
                    arch = _db.Query("SELECT uid FROM messages WHERE folder = @f", x => (uint)x.GetInt64(0), ("@f", r.Path))
                              .Count(set.Contains);
            }
            result.Add(new OnlineFolderRow(r.Path, r.Delimiter, r.Selectable, r.Duplicate,
                r.Total, r.Unread, arch, r.Synced, r.Validity));
        }
        return result;
    }

    /// <param name="text">Texto livre, convertido para FTS5 por ArchiveStore.BuildFtsQuery; sem termos válidos não há resultados.</param>
    public (long Total, IReadOnlyList<OnlineMessageRow> Rows) Search(
        string? folder, bool unreadOnly, string? text, int skip, int take, ArchivedUidLookup? archived = null)
    {
        var where = new List<string>();
        var args = new List<(string, object?)>();

        // The folder is trimmed here but not in GetMessage, so leading or trailing spaces match
        // differently there.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            where.Add("folder = @folder");
            args.Add(("@folder", folder.Trim()));
        }
        if (unreadOnly)
            // Não lidas: ausência literal de \Seen.
            where.Add("instr(flags, '\\Seen') = 0");
        if (!string.IsNullOrWhiteSpace(text))
        {
            var fts = ArchiveStore.BuildFtsQuery(text);
            // Text that produces no usable FTS terms ends the search with an empty result, without
            // touching the database.
            if (fts is null) return (0, Array.Empty<OnlineMessageRow>());
            where.Add("id IN (SELECT rowid FROM messages_fts WHERE messages_fts MATCH @fts)");
            args.Add(("@fts", fts));
        }

        var sql = where.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", where);
        // Total is counted with the same filters but no paging, so it gives the full match count
        // for the pager.
        var total = Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM messages" + sql, args.ToArray()) ?? 0L,
            System.Globalization.CultureInfo.InvariantCulture);

        // take is clamped to 0..1000 and skip floored at 0. For example, take 5000 and skip -3
        // become LIMIT 1000 OFFSET 0.
        var all = new List<(string, object?)>(args)
        {
            ("@take", (long)Math.Clamp(take, 0, 1000)),
            ("@skip", (long)Math.Max(0, skip)),
        };
        // Ordering by uid after date keeps pages stable when several messages share the same
        // internal_date.
        var rows = _db.Query("""
              SELECT folder, uid, uid_validity, internal_date, from_name, from_addr, to_addrs, subject, preview, flags, size, has_attachments
              FROM messages
              """ + sql + " ORDER BY internal_date DESC, uid DESC LIMIT @take OFFSET @skip",
            r => ReadMessage(r), all.ToArray());

        if (archived is not null)
        {
            // O conjunto de uids arquivados é pedido uma vez por (pasta, uid_validity).
            var cache = new Dictionary<(string, uint), IReadOnlySet<uint>>();
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Rows on a page mostly share a few (folder, uid_validity) pairs, so each pair's
                // lookup runs once. Matching rows are replaced with Archived set to true.
                if (!cache.TryGetValue((row.Folder, row.UidValidity), out var set))
                    cache[(row.Folder, row.UidValidity)] = set = archived(row.Folder, row.UidValidity);
                if (set.Contains(row.Uid)) rows[i] = row with { Archived = true };
            }
        }

        return (total, rows);
    }

    public OnlineMessageRow? GetMessage(string folder, uint uid, ArchivedUidLookup? archived = null)
    {
        var rows = _db.Query("""
              SELECT folder, uid, uid_validity, internal_date, from_name, from_addr, to_addrs, subject, preview, flags, size, has_attachments
              FROM messages WHERE folder = @f AND uid = @u
              """, r => ReadMessage(r), ("@f", folder), ("@u", (long)uid));
        if (rows.Count == 0) return null;
        var row = rows[0];
        // Here the lookup runs once for the single row, with no per-call memo as in Search.
        if (archived is not null && archived(row.Folder, row.UidValidity).Contains(row.Uid))
            row = row with { Archived = true };
        return row;
    }

    /// <summary>Apaga da cache as mensagens indicadas de uma pasta; devolve quantas saíram.</summary>
    public int Remove(string folder, IEnumerable<uint> uids)
    {
        var removed = 0;
        _db.Begin();
        try
        {
            // Duplicate uids are dropped first. The result sums what each DELETE reports, and all
            // deletes commit or roll back together. The folder's synced_at is left as it was.
            foreach (var uid in uids.Distinct())
                removed += _db.Exec("DELETE FROM messages WHERE folder = @f AND uid = @u", ("@f", folder), ("@u", (long)uid));
            _db.Commit();
            return removed;
        }
        catch
        {
            _db.Rollback();
            throw;
        }
    }

    /// <summary>uid_validity guardado de uma pasta; null se a pasta ainda não foi sincronizada.</summary>
    public uint? GetUidValidity(string folder)
    {
        var v = _db.Scalar("SELECT uid_validity FROM folders WHERE path = @p", ("@p", folder));
        if (v is null) return null;
        long n = Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
        // Both a missing folder row and the default 0 written for non-downloaded folders give
        // null, so 0 is never returned as a real value.
        return n == 0 ? null : (uint)n;
    }

    /// <summary>
    /// Column positions must match the SELECT lists in Search and GetMessage. Callers set Archived
    /// afterwards with a with expression, so the parameter keeps its default.
    /// </summary>
    private static OnlineMessageRow ReadMessage(SqliteDataReader r, bool archived = false) => new(
        Folder: r.GetString(0),
        Uid: (uint)r.GetInt64(1),
        UidValidity: (uint)r.GetInt64(2),
        InternalDate: DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(3)),
        FromName: r.GetString(4), FromAddress: r.GetString(5), To: r.GetString(6),
        Subject: r.GetString(7), Preview: r.GetString(8), Flags: r.GetString(9),
        Size: r.GetInt64(10), HasAttachments: r.GetInt64(11) != 0, Archived: archived);

    public void Dispose()
    {
        if (_checkpointOnDispose)
        {
            // A failed checkpoint is ignored, so closing always reaches _db.Dispose.
            try { _db.Exec("PRAGMA wal_checkpoint(TRUNCATE)"); }
            catch (Exception) { /* conteúdo já foi commitado; WAL fica para o SQLite reconciliar */ }
        }
        _db.Dispose();
    }
}
