/*
 * Keeps an archive of mail messages in one SQLite file, storing each message as a metadata row in
 * messages, a Zstd-compressed raw copy in message_blobs and an FTS5 row in messages_fts, all three
 * sharing the same id. Open builds the store and then Initialise either creates the schema or
 * migrates an older one, so every other method can assume the current layout. AddBatch parses,
 * compresses and inserts messages inside one transaction. Search, Count and FindIds all build
 * their filters through BuildWhere. Soft deletion only sets deleted_at, while Delete and
 * PurgeDeleted remove all three rows together; a path-to-id folder cache is shared across calls
 * and reset when a batch rolls back.
 */
using System.Globalization;
using ZstdSharp;

namespace Lookback.Core.Storage;

public sealed class ArchiveStore : IArchiveStore, IDisposable
{
    /// <summary>
    /// Initialise compares the file's stored version with this value: a file with a higher number
    /// is refused, 0 means a fresh file, and a lower number runs Migrate.
    /// </summary>
    public const int SchemaVersion = 2;

    private readonly Db _db;
    /// <summary>
    /// Zstd compression level used by the Compressor that AddBatch creates for each batch.
    /// </summary>
    private readonly int _level;
    private readonly bool _checkpointOnDispose;
    /// <summary>
    /// Caches folder ids by exact, case-sensitive path so that repeated messages in the same folder
    /// skip the SELECT; only GetOrCreateFolder fills it, and AddBatch clears it on rollback.
    /// </summary>
    private readonly Dictionary<string, long> _folderIds = new(StringComparer.Ordinal);

    public string FilePath { get; }

    private ArchiveStore(Db db, string filePath, int level, bool checkpointOnDispose)
    {
        _db = db;
        FilePath = filePath;
        _level = level;
        _checkpointOnDispose = checkpointOnDispose;
    }

    /// <summary>
    /// Resolves the path to an absolute one, so FilePath and the database always agree. If
    /// Initialise throws, for example on a newer schema, the handle is disposed before the
    /// exception propagates, so a failed open never leaves the file held.
    /// </summary>
    public static ArchiveStore Open(string filePath, bool create = true, int zstdLevel = 9,
        string? accountName = null, bool checkpointOnDispose = true)
    {
        var full = Path.GetFullPath(filePath);
        var db = new Db(full, create);
        try
        {
            var store = new ArchiveStore(db, full, zstdLevel, checkpointOnDispose);
            store.Initialise(accountName);
            return store;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    private void Initialise(string? accountName)
    {
        _db.Exec("PRAGMA journal_mode = WAL");
        _db.Exec("PRAGMA synchronous = FULL");
        _db.Exec("PRAGMA foreign_keys = ON");

        var version = _db.UserVersion;
        if (version > SchemaVersion)
            throw new InvalidDataException(
                $"Este arquivo foi criado por uma versão mais recente do Lookback (esquema {version}, suportado {SchemaVersion}).");
        // Version 0 is treated as an empty file; CreateSchema writes the current layout directly,
        // so no migration step is needed after it.
        if (version == 0)
        {
            CreateSchema(accountName);
            return;
        }

        if (version < SchemaVersion)
            Migrate(version);
    }

    /// <summary>
    /// Migrações forward-only: cada uma protegida por `user_version`, dentro de uma transação.
    /// Ficheiros criados por uma versão anterior abrem sem perder nada. Soft-delete (`deleted_at`)
    /// é a primeira migração.
    /// </summary>
    private void Migrate(int from)
    {
        _db.Begin();
        try
        {
            // Each step is guarded by the starting version, so a version-1 file gets the
            // deleted_at column and its partial index. The version is stored only after every step
            // succeeds, which means a failed step leaves the file at its old version.
            if (from < 2)
            {
                _db.Exec("ALTER TABLE messages ADD COLUMN deleted_at INTEGER");
                _db.Exec("CREATE INDEX ix_messages_deleted ON messages(deleted_at) WHERE deleted_at IS NOT NULL");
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

    private void CreateSchema(string? accountName)
    {
        _db.Begin();
        try
        {
            // Holds free-form key/value facts about the archive; here it stores the creation time
            // in ISO 8601 round-trip form and, when one is given, the account name.
            _db.Exec("CREATE TABLE meta(key TEXT PRIMARY KEY, value TEXT NOT NULL)");
            _db.Exec(@"CREATE TABLE folders(
                id INTEGER PRIMARY KEY,
                path TEXT NOT NULL UNIQUE,
                delimiter TEXT,
                uid_validity INTEGER)");
            // The UNIQUE triple (folder, UIDVALIDITY, UID) is the source identity that AddBatch
            // checks for idempotence. Dates are Unix seconds, and deleted_at stays NULL while the
            // message is live.
            _db.Exec(@"CREATE TABLE messages(
                id INTEGER PRIMARY KEY,
                folder_id INTEGER NOT NULL REFERENCES folders(id),
                source_uid_validity INTEGER NOT NULL,
                source_uid INTEGER NOT NULL,
                message_id TEXT,
                sha256 TEXT NOT NULL,
                raw_size INTEGER NOT NULL,
                stored_size INTEGER NOT NULL,
                internal_date INTEGER NOT NULL,
                sent_date INTEGER,
                from_addr TEXT NOT NULL DEFAULT '',
                from_name TEXT NOT NULL DEFAULT '',
                to_addrs TEXT NOT NULL DEFAULT '',
                cc_addrs TEXT NOT NULL DEFAULT '',
                subject TEXT NOT NULL DEFAULT '',
                flags TEXT NOT NULL DEFAULT '',
                has_attachments INTEGER NOT NULL DEFAULT 0,
                preview TEXT NOT NULL DEFAULT '',
                archived_at INTEGER NOT NULL,
                deleted_at INTEGER,
                UNIQUE(folder_id, source_uid_validity, source_uid))");
            _db.Exec("CREATE INDEX ix_messages_deleted ON messages(deleted_at) WHERE deleted_at IS NOT NULL");
            // The blob keeps the compressed raw message under the same id as its messages row.
            _db.Exec(@"CREATE TABLE message_blobs(
                message_id INTEGER PRIMARY KEY REFERENCES messages(id) ON DELETE CASCADE,
                eml BLOB NOT NULL)");
            _db.Exec("CREATE INDEX ix_messages_folder_date ON messages(folder_id, internal_date)");
            _db.Exec("CREATE INDEX ix_messages_msgid ON messages(message_id)");
            _db.Exec("CREATE INDEX ix_messages_sha ON messages(sha256)");
            // The FTS table has no explicit key; AddBatch and RebuildIndex set its rowid to the
            // message id, which is how BuildWhere and Delete link the two. The unicode61 tokenizer
            // with remove_diacritics 2 lets searches match words regardless of accents.
            _db.Exec(@"CREATE VIRTUAL TABLE messages_fts USING fts5(
                subject, sender, recipients, body, attachments,
                tokenize = 'unicode61 remove_diacritics 2')");
            _db.Exec("INSERT INTO meta(key, value) VALUES('created_at', @v)",
                ("@v", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
            if (!string.IsNullOrEmpty(accountName))
                _db.Exec("INSERT INTO meta(key, value) VALUES('account', @v)", ("@v", accountName));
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
    /// Returns the folder id, inserting a row on first sight. The delimiter is written only on
    /// insert, and uid_validity is left NULL; RecordFolderState fills that in.
    /// </summary>
    private long GetOrCreateFolder(string path, string? delimiter)
    {
        if (_folderIds.TryGetValue(path, out var cached)) return cached;
        var existing = _db.Scalar("SELECT id FROM folders WHERE path = @p", ("@p", path));
        var id = existing != null
            ? Convert.ToInt64(existing, CultureInfo.InvariantCulture)
            : Convert.ToInt64(_db.Scalar(
                "INSERT INTO folders(path, delimiter) VALUES(@p, @d) RETURNING id",
                ("@p", path), ("@d", delimiter)), CultureInfo.InvariantCulture);
        _folderIds[path] = id;
        return id;
    }

    public void RecordFolderState(string folderPath, string? delimiter, uint uidValidity)
    {
        // Upserts by path. COALESCE keeps the stored delimiter when null is passed, while the new
        // UIDVALIDITY always overwrites the old one.
        _db.Exec(@"INSERT INTO folders(path, delimiter, uid_validity) VALUES(@p, @d, @v)
              ON CONFLICT(path) DO UPDATE SET uid_validity = @v, delimiter = COALESCE(@d, delimiter)",
            ("@p", folderPath), ("@d", delimiter), ("@v", (long)uidValidity));
    }

    public uint? GetFolderUidValidity(string folderPath)
    {
        var v = _db.Scalar("SELECT uid_validity FROM folders WHERE path = @p", ("@p", folderPath));
        // UIDVALIDITY is stored as a 64-bit integer so that the full uint range fits, and it is
        // cast back here. Null means the folder is unknown or its state was never recorded.
        return v == null ? null : (uint)Convert.ToInt64(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The subquery counts only live messages. Column 3, the count, is read before column 2, the
    /// UIDVALIDITY, to match the FolderRow argument order.
    /// </summary>
    public IReadOnlyList<FolderRow> ListFolders() =>
        _db.Query("SELECT f.path, f.delimiter, f.uid_validity,\n                     (SELECT COUNT(*) FROM messages m WHERE m.folder_id = f.id AND m.deleted_at IS NULL)\n              FROM folders f ORDER BY f.path", r =>
            new FolderRow(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1),
                r.GetInt64(3), r.IsDBNull(2) ? null : (uint)r.GetInt64(2)));

    /// <summary>
    /// Looks the folder up without creating it, so asking about an unknown folder writes nothing
    /// and returns null.
    /// </summary>
    public StoredRef? FindBySource(string folderPath, uint uidValidity, uint uid)
    {
        var folder = _db.Scalar("SELECT id FROM folders WHERE path = @p", ("@p", folderPath));
        if (folder == null) return null;
        return FindBySourceCore(Convert.ToInt64(folder, CultureInfo.InvariantCulture), uidValidity, uid);
    }

    private StoredRef? FindBySourceCore(long folderId, uint uidValidity, uint uid)
    {
        var rows = _db.Query("SELECT id, sha256 FROM messages WHERE folder_id = @f AND source_uid_validity = @v AND source_uid = @u",
            r => new StoredRef(r.GetInt64(0), r.GetString(1)),
            ("@f", folderId), ("@v", (long)uidValidity), ("@u", (long)uid));
        // The UNIQUE constraint on the triple allows at most one row here.
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>
    /// Returns one id per input, in input order, whether the message was new or already archived.
    /// All inserts share one transaction and one archived_at timestamp. A repeat of the same source
    /// inside a batch finds the row inserted earlier in that same transaction.
    /// </summary>
    public IReadOnlyList<long> AddBatch(IReadOnlyList<NewMessage> messages)
    {
        var ids = new List<long>(messages.Count);
        using var compressor = new Compressor(_level);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _db.Begin();
        try
        {
            foreach (var m in messages)
            {
                var folder = GetOrCreateFolder(m.FolderPath, m.FolderDelimiter);
                // Idempotência: a mesma origem (pasta, UIDVALIDITY, UID) já arquivada nunca repete linha,
                // mesmo que a mensagem tenha mudado de sha256 entre iterações.
                var existing = FindBySourceCore(folder, m.SourceUidValidity, m.SourceUid);
                if (existing != null)
                {
                    ids.Add(existing.Id);
                    continue;
                }
                // The parse happens only for new messages, so already-archived ones are never
                // parsed or compressed.
                var parsed = MessageParser.Parse(m.Raw, 200000);
                // sha256 comes from the caller and is not computed here; raw_size is the length
                // before compression and stored_size the length after.
                var stored = compressor.Wrap(m.Raw).ToArray();

                var id = Convert.ToInt64(_db.Scalar(@"INSERT INTO messages(
                            folder_id, source_uid_validity, source_uid, message_id, sha256, raw_size, stored_size,
                            internal_date, sent_date, from_addr, from_name, to_addrs, cc_addrs, subject, flags,
                            has_attachments, preview, archived_at)
                          VALUES(@folder, @uv, @uid, @mid, @sha, @raw, @stored,
                            @idate, @sdate, @fa, @fn, @to, @cc, @subj, @flags,
                            @att, @prev, @now)
                          RETURNING id",
                    ("@folder", folder), ("@uv", (long)m.SourceUidValidity), ("@uid", (long)m.SourceUid),
                    ("@mid", parsed.MessageId), ("@sha", m.Sha256), ("@raw", (long)m.Raw.Length),
                    ("@stored", (long)stored.Length), ("@idate", m.InternalDate.ToUnixTimeSeconds()),
                    ("@sdate", parsed.SentDate?.ToUnixTimeSeconds()), ("@fa", parsed.FromAddress),
                    ("@fn", parsed.FromName), ("@to", parsed.To), ("@cc", parsed.Cc),
                    ("@subj", parsed.Subject), ("@flags", m.Flags),
                    ("@att", parsed.HasAttachments ? 1L : 0L), ("@prev", parsed.Preview), ("@now", now)),
                    CultureInfo.InvariantCulture);

                _db.Exec("INSERT INTO message_blobs(message_id, eml) VALUES(@id, @eml)",
                    ("@id", id), ("@eml", stored));
                _db.Exec(@"INSERT INTO messages_fts(rowid, subject, sender, recipients, body, attachments)
                      VALUES(@id, @s, @snd, @rcp, @body, @att)",
                    ("@id", id), ("@s", parsed.Subject), ("@snd", parsed.FromName + " " + parsed.FromAddress),
                    ("@rcp", parsed.To + " " + parsed.Cc), ("@body", parsed.BodyText),
                    ("@att", parsed.AttachmentNames));
                ids.Add(id);
            }
            _db.Commit();
            return ids;
        }
        catch
        {
            _db.Rollback();
            // Folder rows inserted during the failed transaction have been rolled back, so their
            // cached ids would point at nothing; clearing the cache forces GetOrCreateFolder to
            // look them up or create them again.
            _folderIds.Clear();
            throw;
        }
    }

    /// <summary>
    /// Remove de verdade as mensagens pedidas; usado também por <see cref="PurgeDeleted"/>.
    /// A entrada FTS, o blob Zstd e a linha caem na mesma transação — apagar só um deles
    /// corromperia a busca.
    /// </summary>
    public int Delete(IEnumerable<long> ids)
    {
        var removed = 0;
        _db.Begin();
        try
        {
            // Ids are deduplicated, and unknown ids are skipped, so the return value counts only
            // messages rows actually removed. The FTS and blob rows go before the messages row,
            // which keeps message_blobs from referencing a missing row while foreign keys are
            // enforced.
            foreach (long id in ids.Distinct())
            {
                if (_db.Scalar("SELECT 1 FROM messages WHERE id = @id", ("@id", id)) == null) continue;
                _db.Exec("DELETE FROM messages_fts WHERE rowid = @id", ("@id", id));
                _db.Exec("DELETE FROM message_blobs WHERE message_id = @id", ("@id", id));
                removed += _db.Exec("DELETE FROM messages WHERE id = @id", ("@id", id));
            }

            _db.Commit();
            return removed;
        }
        catch
        {
            _db.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Counts all stored rows, including soft-deleted ones, since those keep their FTS rows; a
    /// mismatch between the two numbers shows the index is incomplete and that RebuildIndex is
    /// needed.
    /// </summary>
    public (long messages, long fts) IndexCounts()
    {
        var m = Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM messages") ?? 0L, CultureInfo.InvariantCulture);
        var f = Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM messages_fts") ?? 0L, CultureInfo.InvariantCulture);
        return (m, f);
    }

    /// <summary>Recria todo o índice FTS5 a partir dos blobs Zstd, na mesma transação. Serve para
    /// reparar um índice incompleto. Retorna quantas mensagens foram indexadas.</summary>
    public int RebuildIndex(IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // The id list is read before the transaction starts. Every FTS row is then deleted and
        // rebuilt from the decompressed blobs, so a cancel or failure rolls back to the old index.
        var snapshot = _db.Query("SELECT id FROM messages ORDER BY id", static r => r.GetInt64(0));
        _db.Begin();
        try
        {
            _db.Exec("DELETE FROM messages_fts");
            for (int i = 0; i < snapshot.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                long id = snapshot[i];
                var parsed = MessageParser.Parse(ReadEml(id), 200000);
                _db.Exec(@"INSERT INTO messages_fts(rowid, subject, sender, recipients, body, attachments)
                      VALUES(@id, @s, @snd, @rcp, @body, @att)",
                    ("@id", id), ("@s", parsed.Subject), ("@snd", parsed.FromName + " " + parsed.FromAddress),
                    ("@rcp", parsed.To + " " + parsed.Cc), ("@body", parsed.BodyText),
                    ("@att", parsed.AttachmentNames));
                // Progress is reported every 200 messages and once more after commit. For example,
                // 450 messages give reports of 200, 400 and 450.
                if (progress != null && (i + 1) % 200 == 0) progress.Report((i + 1, snapshot.Count));
            }
            _db.Commit();
            progress?.Report((snapshot.Count, snapshot.Count));
            return snapshot.Count;
        }
        catch
        {
            _db.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Only UIDs archived under the given UIDVALIDITY are returned, including soft-deleted ones. A
    /// HashSet allows fast membership tests against the server's UID list.
    /// </summary>
    public HashSet<uint> GetArchivedUids(string folderPath, uint uidValidity)
    {
        var list = _db.Query(@"SELECT m.source_uid FROM messages m JOIN folders f ON f.id = m.folder_id
              WHERE f.path = @p AND m.source_uid_validity = @v",
            r => (uint)r.GetInt64(0), ("@p", folderPath), ("@v", (long)uidValidity));
        return new HashSet<uint>(list);
    }

    public byte[] ReadEml(long id)
    {
        // A missing blob, whether the id is unknown or the message was purged, raises
        // KeyNotFoundException instead of returning null.
        var blob = _db.Scalar("SELECT eml FROM message_blobs WHERE message_id = @id", ("@id", id)) as byte[]
            ?? throw new KeyNotFoundException($"Mensagem {id} não existe no arquivo.");
        using var decompressor = new Decompressor();
        return decompressor.Unwrap(blob).ToArray();
    }

    /// <summary>
    /// Any exception, such as a missing blob or undecodable Zstd data, counts as a failed check.
    /// The hex comparison ignores case.
    /// </summary>
    public bool VerifyStored(long id, string expectedSha256)
    {
        try
        {
            return string.Equals(Hashing.Sha256Hex(ReadEml(id)), expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public MessageRow? GetMessage(long id)
    {
        var rows = _db.Query(RowSelect + " WHERE m.id = @id", ReadRow, ("@id", id));
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>
    /// The column order here must match the indexes read in ReadRow; adding a column means updating
    /// both.
    /// </summary>
    private const string RowSelect =
        "SELECT m.id, f.path, f.delimiter, m.source_uid, m.message_id, m.sha256, m.raw_size, m.stored_size, m.internal_date, " +
        "m.sent_date, m.from_addr, m.from_name, m.to_addrs, m.cc_addrs, m.subject, m.flags, m.has_attachments, m.preview, m.deleted_at " +
        "FROM messages m JOIN folders f ON f.id = m.folder_id";

    /// <summary>
    /// Negative paging values are clamped to 0, so a negative Take yields LIMIT 0 and no rows.
    /// Ordering uses newest first with id as a tiebreak, which keeps pages stable when dates are
    /// equal.
    /// </summary>
    public IReadOnlyList<MessageRow> Search(SearchCriteria c)
    {
        var ps = new List<(string, object?)>();
        var where = BuildWhere(c, ps);
        ps.Add(("@take", (long)Math.Max(0, c.Take)));
        ps.Add(("@skip", (long)Math.Max(0, c.Skip)));
        return _db.Query(RowSelect + where + " ORDER BY m.internal_date DESC, m.id DESC LIMIT @take OFFSET @skip",
            ReadRow, ps.ToArray());
    }

    /// <summary>
    /// Uses the same BuildWhere as Search but without paging, so the total matches the rows Search
    /// can page through.
    /// </summary>
    public long Count(SearchCriteria c)
    {
        var ps = new List<(string, object?)>();
        var where = BuildWhere(c, ps);
        return Convert.ToInt64(_db.Scalar(
            "SELECT COUNT(*) FROM messages m JOIN folders f ON f.id = m.folder_id" + where, ps.ToArray()) ?? 0L, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns every match, ordered by folder, then date, then id, with no paging.
    /// </summary>
    public IReadOnlyList<long> FindIds(SearchCriteria c)
    {
        var ps = new List<(string, object?)>();
        var where = BuildWhere(c, ps);
        return _db.Query("SELECT m.id FROM messages m JOIN folders f ON f.id = m.folder_id" + where +
                       " ORDER BY f.path, m.internal_date, m.id", r => r.GetInt64(0), ps.ToArray());
    }

    public ArchiveStats GetStats()
    {
        // A contagem de mensagens e a faixa de datas consideram só o que está vivo; os tamanhos
        // somam todas as linhas guardadas (o lixo soft continua ocupando disco). O lixo soft é
        // contado à parte, na última coluna.
        return _db.Query(@"SELECT COALESCE(SUM(deleted_at IS NULL), 0), COALESCE(SUM(raw_size), 0), COALESCE(SUM(stored_size), 0),
                     MIN(CASE WHEN deleted_at IS NULL THEN internal_date END),
                     MAX(CASE WHEN deleted_at IS NULL THEN internal_date END),
                     (SELECT COUNT(*) FROM folders),
                     COALESCE(SUM(deleted_at IS NOT NULL), 0)
              FROM messages",
            r => new ArchiveStats(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2),
                OptDate(r, 3), OptDate(r, 4), r.GetInt64(5), r.GetInt64(6)))[0];
    }

    /// <summary>Marca como apagadas (soft). A linha, o blob e o índice FTS continuam onde estão,
    /// e <see cref="Undelete"/> os traz de volta. Idempotente — apagar o que já está no lixo não
    /// regrava a data original.</summary>
    public int SoftDelete(IEnumerable<long> ids, DateTimeOffset? at = null)
    {
        // The timestamp is optional; when no value is given, the current UTC time is used.
        long now = (at ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        return ChangeDeleted(ids, "UPDATE messages SET deleted_at = @now WHERE id = @id AND deleted_at IS NULL", now);
    }

    public int Undelete(IEnumerable<long> ids)
        => ChangeDeleted(ids, "UPDATE messages SET deleted_at = NULL WHERE id = @id AND deleted_at IS NOT NULL", 0);

    /// <summary>
    /// Runs the given UPDATE once per distinct id in one transaction. Each statement's WHERE guard
    /// makes rows already in the target state count as zero, so the result is the number of rows
    /// actually changed.
    /// </summary>
    private int ChangeDeleted(IEnumerable<long> ids, string sql, long now)
    {
        var changed = 0;
        _db.Begin();
        try
        {
            foreach (long id in ids.Distinct())
                changed += _db.Exec(sql, ("@id", id), ("@now", now));
            _db.Commit();
            return changed;
        }
        catch
        {
            _db.Rollback();
            throw;
        }
    }

    /// <summary>Remove de verdade o que já está no lixo (<paramref name="ids"/> = null) ou só os
    /// ids pedidos que estão no lixo. Reusa <see cref="Delete"/> — a mesma transação de FTS,
    /// blobs e linhas — e nunca toca mensagens vivas, só as já marcadas.</summary>
    public int PurgeDeleted(IEnumerable<long>? ids = null)
    {
        // With null, every trashed id is collected; otherwise each requested id is kept only if it
        // exists and is already trashed, so live messages never reach Delete.
        var purge = ids == null
            ? _db.Query("SELECT id FROM messages WHERE deleted_at IS NOT NULL", static r => r.GetInt64(0))
            : ids.Distinct().Where(id => _db.Scalar(
                "SELECT 1 FROM messages WHERE id = @id AND deleted_at IS NOT NULL", ("@id", id)) != null).ToList();
        return Delete(purge);
    }

    /// <summary>
    /// Reads ids and hashes first, then decompresses and rehashes each message one by one. Progress
    /// reports the running count, and the result lists the ids whose stored copy is missing or does
    /// not match.
    /// </summary>
    public IReadOnlyList<long> VerifyAll(IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var rows = _db.Query("SELECT id, sha256 FROM messages ORDER BY id", static r => (id: r.GetInt64(0), sha: r.GetString(1)));
        var bad = new List<long>();
        int done = 0;
        foreach ((long id, string sha) in rows)
        {
            ct.ThrowIfCancellationRequested();
            if (!VerifyStored(id, sha)) bad.Add(id);
            progress?.Report(++done);
        }
        return bad;
    }

    /// <summary>
    /// Returns count:maxId:storedBytes, with a fourth field only when trashed rows exist. For
    /// example, 3 messages, max id 7, 1200 stored bytes and none trashed give "3:7:1200"; with one
    /// trashed the result is "3:7:1200:1".
    /// </summary>
    public string Fingerprint() =>
        _db.Query("SELECT COUNT(*), COALESCE(MAX(id), 0), COALESCE(SUM(stored_size), 0), COALESCE(SUM(deleted_at IS NOT NULL), 0) FROM messages",
            static r => string.Create(CultureInfo.InvariantCulture,
                    $"{r.GetInt64(0)}:{r.GetInt64(1)}:{r.GetInt64(2)}{(r.GetInt64(3) > 0 ? $":{r.GetInt64(3)}" : "")}"))[0];

    public string IntegrityCheck() => Convert.ToString(_db.Scalar("PRAGMA integrity_check"), CultureInfo.InvariantCulture) ?? "desconhecido";

    /// <summary>
    /// Creates the parent folder and refuses an existing target, since VACUUM INTO writes only to a
    /// new file. Single quotes in the path are doubled because the path is embedded as an SQL
    /// string literal.
    /// </summary>
    public void SnapshotTo(string destinationPath)
    {
        var full = Path.GetFullPath(destinationPath);
        var dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (File.Exists(full)) throw new IOException("O destino já existe: " + full);
        _db.Exec("VACUUM INTO '" + full.Replace("'", "''") + "'");
    }

    /// <summary>Constrói uma expressão MATCH do FTS5: termos tokenizados, aspas escapadas, último
    /// termo como prefixo. Assim "fatura mens" encontra "fatura.mensal@exemplo.example".</summary>
    internal static string? BuildFtsQuery(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Splits on whitespace, drops tokens with no letter or digit (for example "-"), and
        // doubles double quotes so that each token is a valid FTS5 string.
        var tokens = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Any(char.IsLetterOrDigit)).Select(t => t.Replace("\"", "\"\"")).ToList();
        if (tokens.Count == 0) return null;
        var parts = new List<string>();
        for (int i = 0; i < tokens.Count; i++)
        {
            // Each token is quoted so FTS5 operators inside it are treated as text. Only the last
            // token gets "*", so "fatura mens" becomes "fatura" "mens"* and still matches while
            // the user is typing.
            var term = "\"" + tokens[i] + "\"";
            if (i == tokens.Count - 1) term += "*";
            parts.Add(term);
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Backslash is escaped first so the escapes added for % and _ are not doubled. For example,
    /// 50%_x becomes 50\%\_x, which works with ESCAPE '\'.
    /// </summary>
    private static string EscapeLike(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Returns either an empty string or " WHERE ..." joined with AND, and appends matching named
    /// parameters to ps. Callers add their own parameters afterwards. Blank text filters add
    /// nothing, and From and Subject are trimmed and wrapped in % for substring matching.
    /// </summary>
    private static string BuildWhere(SearchCriteria c, List<(string, object?)> ps)
    {
        var clauses = new List<string>();
        var fts = BuildFtsQuery(c.Text);
        if (fts != null) { clauses.Add("m.id IN (SELECT rowid FROM messages_fts WHERE messages_fts MATCH @fts)"); ps.Add(("@fts", fts)); }
        if (!string.IsNullOrWhiteSpace(c.From)) { clauses.Add("(m.from_addr LIKE @from ESCAPE '\\' OR m.from_name LIKE @from ESCAPE '\\')"); ps.Add(("@from", "%" + EscapeLike(c.From!.Trim()) + "%")); }
        if (!string.IsNullOrWhiteSpace(c.Subject)) { clauses.Add("m.subject LIKE @subject ESCAPE '\\'"); ps.Add(("@subject", "%" + EscapeLike(c.Subject!.Trim()) + "%")); }
        if (!string.IsNullOrWhiteSpace(c.Folder))
        {
            // Filtra pela pasta exata OU por qualquer pasta-filha (que começa com `pasta<delim>`).
            // Sem esta recursão, escolher `[Gmail]` daria zero resultado, porque ninguém
            // arquiva mensagens direto em `[Gmail]` — elas vão para `[Gmail]/Todos os e-mails`,
            // `[Gmail]/Lixeira`, etc.
            clauses.Add("(f.path = @folder OR substr(f.path, 1, length(@folder) + 1) = @folder || COALESCE(f.delimiter, '/'))");
            ps.Add(("@folder", c.Folder!.Trim()));
        }
        // Both date bounds are inclusive and compared in Unix seconds against internal_date.
        if (c.Since != null) { clauses.Add("m.internal_date >= @since"); ps.Add(("@since", c.Since.Value.ToUnixTimeSeconds())); }
        if (c.Until != null) { clauses.Add("m.internal_date <= @until"); ps.Add(("@until", c.Until.Value.ToUnixTimeSeconds())); }
        if (c.HasAttachments != null) { clauses.Add("m.has_attachments = @att"); ps.Add(("@att", c.HasAttachments.Value ? 1L : 0L)); }
        // Soft-deleted filter: padrão é excluir o lixo (`Exclude`); `Only` mostra só o lixo e os
        // demais valores não filtram.
        if (c.Deleted == DeletedFilter.Exclude) clauses.Add("m.deleted_at IS NULL");
        else if (c.Deleted == DeletedFilter.Only) clauses.Add("m.deleted_at IS NOT NULL");
        return clauses.Count > 0 ? " WHERE " + string.Join(" AND ", clauses) : string.Empty;
    }

    /// <summary>
    /// Maps a NULL column to null; otherwise it reads the value as Unix seconds in UTC.
    /// </summary>
    private static DateTimeOffset? OptDate(Microsoft.Data.Sqlite.SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(i));

    /// <summary>
    /// Reads the RowSelect columns by position; has_attachments is stored as 0/1 and any non-zero
    /// value becomes true.
    /// </summary>
    private static MessageRow ReadRow(Microsoft.Data.Sqlite.SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), (uint)r.GetInt64(3),
        r.IsDBNull(4) ? null : r.GetString(4), r.GetString(5), r.GetInt64(6), r.GetInt64(7),
        DateTimeOffset.FromUnixTimeSeconds(r.GetInt64(8)), OptDate(r, 9),
        r.GetString(10), r.GetString(11), r.GetString(12), r.GetString(13), r.GetString(14), r.GetString(15),
        r.GetInt64(16) != 0, r.GetString(17), OptDate(r, 18));

    public void Dispose()
    {
        // TRUNCATE copies the WAL back into the main file and empties it, so the archive can be
        // copied as a single file. Errors are ignored so the handle is always disposed.
        if (_checkpointOnDispose)
        {
            try { _db.Exec("PRAGMA wal_checkpoint(TRUNCATE)"); }
            catch { }
        }
        _db.Dispose();
    }
}
