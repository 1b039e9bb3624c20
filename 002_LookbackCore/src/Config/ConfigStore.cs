/*
 * Keeps the configuration in one SQLite file reached through Storage.Db: accounts, their archive
 * files, archiving rules, backup targets, per-target backup state and key/value settings. Open
 * builds the store and runs Initialise, which turns on WAL and foreign keys. Initialise then calls
 * Migrate one version at a time, each step in its own transaction, until the file's user version
 * equals SchemaVersion. After that, each public method is one query or a short run of statements
 * on the shared _db connection, and AddArchive and SetCurrentArchive wrap theirs in Begin/Commit
 * with rollback on failure. The Read* helpers map columns by position, so each one must stay in
 * step with its matching *Select constant.
 */
using Microsoft.Data.Sqlite;

namespace Lookback.Core.Config;

/// <summary>
/// Callers get an instance only through Open and must Dispose it, which checkpoints the WAL and
/// then closes the connection it owns.
/// </summary>
public sealed class ConfigStore : IDisposable
{
    /// <summary>
    /// The highest schema version this code handles. Initialise calls Migrate(v) for every v below
    /// it, so raising it needs a matching new case in Migrate; otherwise the default branch throws.
    /// </summary>
    public const int SchemaVersion = 6;
    private readonly Storage.Db _db;

    /// <summary>
    /// Private, so every instance comes through Open and is migrated before any other method can
    /// use it.
    /// </summary>
    private ConfigStore(Storage.Db db) { _db = db; }

    public static ConfigStore Open(string filePath)
    {
        var db = new Storage.Db(filePath, create: true);
        // If Initialise throws (newer schema, failed migration), the connection is disposed before
        // the exception is rethrown, so a failed Open leaves no handle on the file.
        try
        {
            var store = new ConfigStore(db);
            store.Initialise();
            return store;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    private void Initialise()
    {
        // Once set, SQLite records WAL mode in the database file itself; the checkpoint in Dispose
        // works on the -wal file this mode creates.
        _db.Exec("PRAGMA journal_mode = WAL");
        // Foreign key enforcement is per connection in SQLite and off by default; without it the
        // ON DELETE CASCADE clauses that RemoveAccount and RemoveBackupTarget depend on would not
        // delete child rows.
        _db.Exec("PRAGMA foreign_keys = ON");

        var version = _db.UserVersion;
        // A file already migrated past SchemaVersion is refused before any migration runs, so its
        // tables and columns are left untouched.
        if (version > SchemaVersion)
            throw new InvalidDataException($"Configuração criada por uma versão mais recente (esquema {version}, suportado {SchemaVersion}).");

        // Uma migração que falha a meio não pode deixar o esquema pela metade com a versão já
        // avançada — na instalação seguinte isso daria um erro confuso de tabela inexistente.
        while (version < SchemaVersion)
        {
            // Example: a file at version 3 runs Migrate(3), Migrate(4) and Migrate(5), and each is
            // committed together with its new user version. If Migrate(4) throws, step 3 stays
            // committed and the next Open resumes from version 4.
            _db.Begin();
            try
            {
                Migrate(version);
                // The new version is written inside the same transaction as the schema change, so
                // both land or neither does.
                _db.UserVersion = version + 1;
                _db.Commit();
            }
            catch
            {
                _db.Rollback();
                throw;
            }
            version++;
        }
    }

    /// <summary>
    /// Each case moves the schema from version `from` to from + 1. A file already past a step never
    /// reruns its case, so changing an existing case affects only files that have not reached it
    /// yet; new changes go in a new case, with SchemaVersion raised.
    /// </summary>
    private void Migrate(int from)
    {
        switch (from)
        {
            // Version 0 is a file with no tables yet; this step creates the base accounts and
            // rules tables.
            case 0:
                // Os nomes não diferenciam maiúsculas: duas contas "Gmail" e "gmail" confundem na
                // linha de comandos e nos avisos.
                _db.Exec("""
                    CREATE TABLE accounts(
                        id TEXT PRIMARY KEY,
                        name TEXT NOT NULL UNIQUE COLLATE NOCASE,
                        kind TEXT NOT NULL,
                        host TEXT NOT NULL,
                        port INTEGER NOT NULL,
                        security TEXT NOT NULL,
                        username TEXT NOT NULL,
                        archive_path TEXT NOT NULL,
                        online_cache_path TEXT,
                        secret_ref TEXT,
                        created_at INTEGER NOT NULL)
                    """);
                // rules.account_id references accounts with ON DELETE CASCADE, so deleting an
                // account also removes its rules while foreign keys are on.
                _db.Exec("""
                    CREATE TABLE rules(
                        id TEXT PRIMARY KEY,
                        account_id TEXT NOT NULL REFERENCES accounts(id) ON DELETE CASCADE,
                        name TEXT NOT NULL,
                        folders TEXT NOT NULL,
                        older_than_days INTEGER NOT NULL,
                        block_size INTEGER NOT NULL,
                        delete_after_verify INTEGER NOT NULL,
                        enabled INTEGER NOT NULL)
                    """);
                break;
            case 1:
                // Agendamento: manual | diario | semanal | mensal, com a hora local em que dispara.
                // skip_flagged: respeita os e-mails marcados com estrela/bandeira.
                _db.Exec("ALTER TABLE rules ADD COLUMN schedule TEXT NOT NULL DEFAULT 'manual'");
                // SQLite only lets a NOT NULL column be added when it has a non-null default. That
                // default also fills every rule row that already exists, so older rules get run
                // hour 2, run day 1, skip_flagged 0 and created_at 0.
                _db.Exec("ALTER TABLE rules ADD COLUMN run_hour INTEGER NOT NULL DEFAULT 2");
                _db.Exec("ALTER TABLE rules ADD COLUMN run_day INTEGER NOT NULL DEFAULT 1");
                _db.Exec("ALTER TABLE rules ADD COLUMN skip_flagged INTEGER NOT NULL DEFAULT 0");
                _db.Exec("ALTER TABLE rules ADD COLUMN created_at INTEGER NOT NULL DEFAULT 0");
                // The last-run columns are nullable and stay null until RecordRuleRun writes them.
                _db.Exec("ALTER TABLE rules ADD COLUMN last_run_at INTEGER");
                _db.Exec("ALTER TABLE rules ADD COLUMN last_status TEXT");
                _db.Exec("ALTER TABLE rules ADD COLUMN last_summary TEXT");
                break;
            case 2:
                // Cópias de segurança: alvos para onde enviar o pacote cifrado da pasta.
                _db.Exec("""
                    CREATE TABLE backup_targets(
                        id TEXT PRIMARY KEY,
                        name TEXT NOT NULL UNIQUE COLLATE NOCASE,
                        kind TEXT NOT NULL,
                        settings TEXT NOT NULL,
                        encrypt INTEGER NOT NULL,
                        keep INTEGER NOT NULL,
                        schedule TEXT NOT NULL,
                        run_hour INTEGER NOT NULL,
                        run_day INTEGER NOT NULL,
                        enabled INTEGER NOT NULL,
                        created_at INTEGER NOT NULL,
                        last_run_at INTEGER,
                        last_status TEXT,
                        last_summary TEXT)
                    """);
                // The backup_targets name is unique without regard to case, the same as account
                // names.
                break;
            case 3:
                // Definições da aplicação (chave/valor) dentro da própria configuração.
                _db.Exec("CREATE TABLE settings(key TEXT PRIMARY KEY, value TEXT NOT NULL)");
                break;
            case 4:
                // Cada conta passa a ter vários arquivos. Antes só existia o caminho embutido na conta.
                _db.Exec("""
                    CREATE TABLE archives(
                        id TEXT PRIMARY KEY,
                        account_id TEXT NOT NULL REFERENCES accounts(id) ON DELETE CASCADE,
                        name TEXT NOT NULL COLLATE NOCASE,
                        path TEXT NOT NULL,
                        is_current INTEGER NOT NULL,
                        created_at INTEGER NOT NULL,
                        UNIQUE(account_id, name))
                    """);
                // UNIQUE(account_id, name) uses the name column's NOCASE collation, so "Main" and
                // "main" cannot coexist in one account; this index serves the per-account lookups.
                // The backfill below gives every existing account one current archive named
                // 'Arquivo principal' at its archive_path. Its id is six random bytes written as
                // 12 lowercase hex characters, the same length NewId produces.
                _db.Exec("CREATE INDEX ix_archives_account ON archives(account_id)");
                // Cada conta passa a ter o próprio arquivo como o primeiro da lista.
                _db.Exec("""
                    INSERT INTO archives(id, account_id, name, path, is_current, created_at)
                           SELECT lower(hex(randomblob(6))), id, 'Arquivo principal', archive_path, 1, created_at FROM accounts
                    """);
                // Estado da última sincronização — o que a página Contas mostra.
                _db.Exec("ALTER TABLE accounts ADD COLUMN last_sync_at INTEGER");
                // status and status_text start null for every existing account until
                // RecordAccountStatus fills them.
                _db.Exec("ALTER TABLE accounts ADD COLUMN status TEXT");
                _db.Exec("ALTER TABLE accounts ADD COLUMN status_text TEXT");
                // Inclui as subpastas; quando desligada, só a pasta exata.
                _db.Exec("ALTER TABLE rules ADD COLUMN include_subfolders INTEGER NOT NULL DEFAULT 1");
                // Para onde vão os e-mails arquivados: no arquivo atual ou num arquivo específico.
                _db.Exec("ALTER TABLE rules ADD COLUMN archive_mode TEXT NOT NULL DEFAULT 'current'");
                // Lembra a confirmação antes de limpar o online.
                _db.Exec("ALTER TABLE rules ADD COLUMN confirm_before_delete INTEGER NOT NULL DEFAULT 0");
                break;
            case 5:
                // Opções do que entra no pacote e se a cópia é exigida antes de apagar.
                _db.Exec("ALTER TABLE backup_targets ADD COLUMN include_settings INTEGER NOT NULL DEFAULT 1");
                _db.Exec("ALTER TABLE backup_targets ADD COLUMN include_online_cache INTEGER NOT NULL DEFAULT 0");
                // backup_state below holds one row per (target_id, archive_id), written by
                // SetBackupState. Only target_id has a foreign key, so rows for a removed archive
                // must be deleted explicitly, as RemoveArchive and RemoveAccount do.
                _db.Exec("ALTER TABLE backup_targets ADD COLUMN require_before_delete INTEGER NOT NULL DEFAULT 0");
                // Estado da última cópia feita de cada arquivo, para levar só o que mudou ("+novos").
                _db.Exec("""
                    CREATE TABLE backup_state(
                        target_id TEXT NOT NULL REFERENCES backup_targets(id) ON DELETE CASCADE,
                        archive_id TEXT NOT NULL,
                        fingerprint TEXT NOT NULL,
                        file_name TEXT NOT NULL,
                        updated_at INTEGER NOT NULL,
                        PRIMARY KEY(target_id, archive_id))
                    """);
                break;
            default:
                // Reached only if SchemaVersion is raised without a matching case; Initialise then
                // rolls back that step and rethrows.
                throw new InvalidOperationException("Passo de migração desconhecido: " + from);
        }
    }

    // ---------------------------------------------------------------- contas

    private const string AccountSelect =
        """
        SELECT id, name, kind, host, port, security, username, archive_path, online_cache_path, secret_ref,
                 status, status_text, last_sync_at FROM accounts
        """;

    public AccountConfig AddAccount(string name, string kind, string host, int port,
        string security, string username, string archivePath,
        string? onlineCachePath = null, string? secretRef = null)
    {
        // The "N" format gives 32 hex digits with no hyphens; keeping the first 12 matches the ids
        // NewId and the migration backfill produce.
        var id = Guid.NewGuid().ToString("N")[..12];
        // The name column's UNIQUE NOCASE constraint rejects a second account whose name differs
        // only in case, such as "Gmail" next to "gmail".
        _db.Exec("""
            INSERT INTO accounts(id, name, kind, host, port, security, username, archive_path,
                                   online_cache_path, secret_ref, created_at)
              VALUES(@id, @name, @kind, @host, @port, @sec, @user, @arch, @cache, @secret, @now)
            """,
            ("@id", id), ("@name", name), ("@kind", kind), ("@host", host), ("@port", port),
            ("@sec", security), ("@user", username), ("@arch", archivePath),
            ("@cache", onlineCachePath), ("@secret", secretRef),
            ("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

        // O arquivo embutido na conta é o primeiro da conta: tudo que já existia continua igual
        // e ainda aparece na página de arquivos sem nenhum passo a mais.
        _db.Exec("""
            INSERT INTO archives(id, account_id, name, path, is_current, created_at)
              VALUES(@aid, @acc, 'Arquivo principal', @path, 1, @now)
            """,
            ("@aid", NewId()), ("@acc", id), ("@path", archivePath), ("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        // The last three values (status, status text, last sync) are null, as the columns are
        // right after the insert; the row is not re-read.
        return new AccountConfig(id, name, kind, host, port, security, username, archivePath,
            onlineCachePath, secretRef, null, null, null);
    }

    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Column positions follow AccountSelect exactly: 0–9 are the connection fields and 10–12 are
    /// status, status text and last sync time. Each nullable column is checked with IsDBNull before
    /// it is read.
    /// </summary>
    private static AccountConfig ReadAccount(SqliteDataReader r) => new(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), (int)r.GetInt64(4),
            r.GetString(5), r.GetString(6), r.GetString(7),
            r.IsDBNull(8) ? null : r.GetString(8), r.IsDBNull(9) ? null : r.GetString(9),
            r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11),
            r.IsDBNull(12) ? null : r.GetInt64(12));

    /// <summary>
    /// Returns false when no account has this id. A new name is still subject to the
    /// case-insensitive uniqueness of accounts.name.
    /// </summary>
    public bool UpdateAccount(string id, string name, string host, int port, string security, string username)
    {
        // As pastas de arquivo e o cache não mudam de lugar ao editar conta — isso é outra operação.
        return _db.Exec("UPDATE accounts SET name=@name, host=@host, port=@port, security=@sec, username=@user WHERE id=@id",
            ("@id", id), ("@name", name), ("@host", host), ("@port", port),
            ("@sec", security), ("@user", username)) > 0;
    }

    /// <summary>Estado da última sincronização e o texto que a página Contas mostra.</summary>
    public void RecordAccountStatus(string id, string status, string? text = null, DateTimeOffset? syncedAt = null) =>
        // last_sync_at só muda quando vem uma data; sem ela fica a anterior.
        _db.Exec("""
            UPDATE accounts SET status=@s, status_text=@t,
                                  last_sync_at = COALESCE(@sync, last_sync_at)
              WHERE id=@id
            """,
            ("@id", id), ("@s", status), ("@t", text),
            ("@sync", syncedAt?.ToUnixTimeSeconds()));

    /// <summary>
    /// The column order here is the one ReadArchive reads by position.
    /// </summary>
    private const string ArchiveSelect =
        "SELECT id, account_id, name, path, is_current, created_at FROM archives";

    /// <summary>
    /// is_current is stored as 0/1 and read as a bool; created_at stays in Unix seconds.
    /// </summary>
    private static ArchiveConfig ReadArchive(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
        r.GetInt64(4) != 0, r.GetInt64(5));

    /// <summary>Os arquivos de uma conta: o atual primeiro, o resto por nome.</summary>
    public IReadOnlyList<ArchiveConfig> ListArchives(string accountId) =>
        _db.Query(ArchiveSelect + " WHERE account_id = @a ORDER BY is_current DESC, name",
            ReadArchive, ("@a", accountId));

    /// <summary>
    /// Sorted by account first and then current-first, so each account's archives come out together
    /// with its current one leading.
    /// </summary>
    public IReadOnlyList<ArchiveConfig> ListAllArchives() =>
        _db.Query(ArchiveSelect + " ORDER BY account_id, is_current DESC, name", ReadArchive);

    /// <summary>
    /// Null when no archive has this id.
    /// </summary>
    public ArchiveConfig? GetArchive(string archiveId) =>
        _db.Query(ArchiveSelect + " WHERE id = @id", ReadArchive, ("@id", archiveId)).FirstOrDefault();

    /// <summary>O arquivo atual da conta.</summary>
    public ArchiveConfig? GetCurrentArchive(string accountId) =>
        _db.Query(ArchiveSelect + " WHERE account_id = @a AND is_current = 1", ReadArchive,
            ("@a", accountId)).FirstOrDefault();

    /// <summary>Registra um arquivo novo na conta.</summary>
    public ArchiveConfig AddArchive(string accountId, string name, string path, bool makeCurrent = false)
    {
        // This case-insensitive check mirrors the table's NOCASE unique key, so a name clash is
        // reported with this message before the insert runs.
        if (ListArchives(accountId).Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Já existe um arquivo chamado '{name}' nesta conta.");
        // The path check spans every account, so the same file cannot be registered twice
        // anywhere, not just within this account.
        if (FindArchiveByPath(path) is not null)
            throw new InvalidOperationException("Esse ficheiro de arquivo já está registado.");
        // Both checks above run before the transaction begins.
        var id = NewId();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _db.Begin();
        try
        {
            _db.Exec("""
                INSERT INTO archives(id, account_id, name, path, is_current, created_at)
                  VALUES(@id, @acc, @name, @path, 0, @now)
                """,
                ("@id", id), ("@acc", accountId), ("@name", name), ("@path", path), ("@now", now));
            // The row is inserted as not current, and SetCurrentCore then switches to it inside
            // the same transaction, so the insert and the switch commit together or not at all.
            if (makeCurrent) SetCurrentCore(accountId, id, path);
            _db.Commit();
        }
        catch { _db.Rollback(); throw; }
        // Re-reads the row so the result carries exactly what was stored.
        return GetArchive(id)!;
    }

    /// <summary>
    /// Já existe um registo para este ficheiro? O teste compara o caminho normalizado, sem distinguir
    /// maiúsculas no Windows e no macOS (lá o mesmo ficheiro pode ser designado de várias formas);
    /// no Linux as maiúsculas contam.
    /// </summary>
    public ArchiveConfig? FindArchiveByPath(string path)
    {
        // Every archive row is loaded and normalised in memory, so the cost grows with the total
        // number of archives. Example: on Windows, "C:\Mail\a.db" matches a stored
        // "c:\mail\..\mail\A.db"; on Linux, "/m/a.db" and "/m/A.db" do not match. Relative paths
        // resolve against the current directory.
        var full = SafeFullPath(path);
        return _db.Query(ArchiveSelect, ReadArchive)
            .FirstOrDefault(a => string.Equals(SafeFullPath(a.Path), full,
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
    }

    private static string SafeFullPath(string p)
    {
        // If GetFullPath throws for a malformed path, the raw string is returned and compared as
        // it is, so one bad stored path does not stop the search.
        try { return Path.GetFullPath(p); } catch (Exception) { return p; }
    }

    public bool RenameArchive(string archiveId, string newName)
    {
        var a = GetArchive(archiveId);
        if (a is null) return false;
        // The archive being renamed is excluded, so a change of case only ("Old" to "OLD") passes
        // the check.
        if (ListArchives(a.AccountId).Any(x => x.Id != archiveId
                && string.Equals(x.Name, newName, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"Já existe um arquivo chamado '{newName}' nesta conta.");
        return _db.Exec("UPDATE archives SET name=@n WHERE id=@id", ("@id", archiveId), ("@n", newName)) > 0;
    }

    /// <summary>Troca o arquivo atual da conta; o antigo fica na lista.</summary>
    public bool SetCurrentArchive(string archiveId)
    {
        // An unknown id returns false before any transaction is opened.
        var a = GetArchive(archiveId);
        if (a is null) return false;
        _db.Begin();
        // The three updates in SetCurrentCore commit together; if one fails, all are rolled back.
        try { SetCurrentCore(a.AccountId, a.Id, a.Path); _db.Commit(); }
        catch { _db.Rollback(); throw; }
        return true;
    }

    /// <summary>
    /// Expects the caller to have opened a transaction, as AddArchive and SetCurrentArchive do, so
    /// the account is never seen with zero or two current archives.
    /// </summary>
    private void SetCurrentCore(string accountId, string archiveId, string path)
    {
        // Clearing every archive of the account first and then marking one leaves exactly one
        // current row. In the reverse order, this update would also clear the archive just marked.
        _db.Exec("UPDATE archives SET is_current = 0 WHERE account_id = @a", ("@a", accountId));
        _db.Exec("UPDATE archives SET is_current = 1 WHERE id = @id", ("@id", archiveId));
        // O caminho embutido na conta continua sendo o do arquivo atual.
        _db.Exec("UPDATE accounts SET archive_path = @p WHERE id = @a", ("@p", path), ("@a", accountId));
    }

    /// <summary>Remove um arquivo da lista (o ficheiro em si fica no disco). O atual não pode sair.</summary>
    public bool RemoveArchive(string archiveId)
    {
        var a = GetArchive(archiveId);
        if (a is null) return false;
        // Refusing the current archive keeps an account's current archive, and the archive_path
        // that mirrors it, always present.
        if (a.Current) throw new InvalidOperationException("Não se pode remover o arquivo atual. Escolha primeiro outro como atual.");
        // Also stops the removal when the account has a single archive that is not marked current,
        // a case the check above would let through.
        if (ListArchives(a.AccountId).Count <= 1)
            throw new InvalidOperationException("Uma conta tem de ter pelo menos um arquivo.");
        // O estado das cópias deste arquivo vai junto.
        _db.Exec("DELETE FROM backup_state WHERE archive_id = @id", ("@id", archiveId));
        // backup_state rows for this archive are deleted first, because archive_id there has no
        // foreign key and nothing would cascade to them.
        return _db.Exec("DELETE FROM archives WHERE id = @id", ("@id", archiveId)) > 0;
    }

    /// <summary>
    /// ORDER BY on name uses its NOCASE collation, so "alpha" sorts before "Beta".
    /// </summary>
    public IReadOnlyList<AccountConfig> ListAccounts() =>
        _db.Query(AccountSelect + " ORDER BY name", ReadAccount);

    /// <summary>
    /// Matches the id exactly, or the name without regard to case through the column's NOCASE
    /// collation; "gmail" finds the account named "Gmail".
    /// </summary>
    public AccountConfig? GetAccount(string idOrName) =>
        _db.Query(AccountSelect + " WHERE id = @k OR name = @k", ReadAccount,
            ("@k", idOrName)).FirstOrDefault();

    /// <summary>
    /// With foreign_keys on, this cascades to the account's rules and archives; the backup state of
    /// those archives has no foreign key and is removed first.
    /// </summary>
    public bool RemoveAccount(string id)
    {
        // Must run before the account is deleted: once the cascade removes the archives, this
        // subquery would find no ids and the backup_state rows would stay behind.
        _db.Exec("DELETE FROM backup_state WHERE archive_id IN (SELECT id FROM archives WHERE account_id = @id)", ("@id", id));
        return _db.Exec("DELETE FROM accounts WHERE id = @id", ("@id", id)) > 0;
    }

    // ----------------------------------------------------------------- regras

    private const string RuleSelect =
        """
        SELECT id, account_id, name, folders, older_than_days, block_size, delete_after_verify, enabled,
                 schedule, run_hour, run_day, skip_flagged, created_at, last_run_at, last_status, last_summary,
                 include_subfolders, archive_mode, confirm_before_delete
          FROM rules
        """;

    /// <summary>
    /// Positions follow RuleSelect. Stored 0/1 flags become bools, and created_at and last_run_at
    /// are Unix seconds.
    /// </summary>
    private static RuleConfig ReadRule(SqliteDataReader r) => new(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
            (int)r.GetInt64(4), (int)r.GetInt64(5),
            r.GetInt64(6) != 0, r.GetInt64(7) != 0,
            r.GetString(8), (int)r.GetInt64(9), (int)r.GetInt64(10),
            r.GetInt64(11) != 0, r.GetInt64(12),
            r.IsDBNull(13) ? null : r.GetInt64(13),
            r.IsDBNull(14) ? null : r.GetString(14),
            r.IsDBNull(15) ? null : r.GetString(15),
            r.GetInt64(16) != 0, r.GetString(17), r.GetInt64(18) != 0);

    /// <summary>
    /// These defaults apply only to rules added here. Rows that existed when the columns were added
    /// got the column defaults instead, and for confirm_before_delete those differ: 0 there, true
    /// here.
    /// </summary>
    public RuleConfig AddRule(string accountId, string name, string folders, int olderThanDays,
        int blockSize = 200, bool deleteAfterVerify = true, bool enabled = true,
        string schedule = "manual", int runHour = 2, int runDay = 1,
        bool skipFlagged = false,
        bool includeSubfolders = true, string archiveMode = "current", bool confirmBeforeDelete = true)
    {
        // Same 12-character id form as NewId.
        var id = Guid.NewGuid().ToString("N")[..12];
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _db.Exec("""
            INSERT INTO rules(id, account_id, name, folders, older_than_days, block_size, delete_after_verify, enabled,
                                schedule, run_hour, run_day, skip_flagged, created_at,
                                include_subfolders, archive_mode, confirm_before_delete)
              VALUES(@id, @acc, @name, @folders, @days, @block, @del, @en, @sched, @hour, @day, @skip, @now,
                     @subs, @mode, @confirm)
            """,
            ("@id", id), ("@acc", accountId), ("@name", name), ("@folders", folders),
            ("@days", olderThanDays), ("@block", blockSize), ("@del", deleteAfterVerify ? 1 : 0), ("@en", enabled ? 1 : 0),
            ("@sched", schedule), ("@hour", runHour), ("@day", runDay), ("@skip", skipFlagged ? 1 : 0), ("@now", now),
            ("@subs", includeSubfolders ? 1 : 0), ("@mode", archiveMode), ("@confirm", confirmBeforeDelete ? 1 : 0));
        // Returns the values just written, with the three last-run fields null, without re-reading
        // the row.
        return new RuleConfig(id, accountId, name, folders, olderThanDays, blockSize,
            deleteAfterVerify, enabled, schedule, runHour, runDay, skipFlagged, now, null, null, null,
            includeSubfolders, archiveMode, confirmBeforeDelete);
    }

    /// <summary>
    /// created_at is reset to now only when schedule, run hour, run day or enabled differ from the
    /// stored row. SQLite evaluates every SET expression against the row as it was before the
    /// update, so the CASE sees the old values even though those columns are assigned later in the
    /// statement. Example: changing schedule from 'manual' to 'diario' sets created_at to the
    /// current time, while editing only the name keeps it. account_id is never changed.
    /// </summary>
    public bool UpdateRule(RuleConfig r) =>
        _db.Exec("""
            UPDATE rules SET name=@name, folders=@folders, older_than_days=@days, block_size=@block,
                               delete_after_verify=@del, skip_flagged=@skip,
                               include_subfolders=@subs, archive_mode=@mode, confirm_before_delete=@confirm,
                               created_at = CASE WHEN schedule<>@sched OR run_hour<>@hour OR run_day<>@day OR enabled<>@en
                                                 THEN @now ELSE created_at END,
                               enabled=@en, schedule=@sched, run_hour=@hour, run_day=@day
              WHERE id=@id
            """,
            ("@id", r.Id), ("@name", r.Name), ("@folders", r.Folders), ("@days", r.OlderThanDays), ("@block", r.BlockSize),
            ("@del", r.DeleteAfterVerify ? 1 : 0), ("@en", r.Enabled ? 1 : 0),
            ("@sched", r.Schedule), ("@hour", r.RunHour), ("@day", r.RunDay), ("@skip", r.SkipFlagged ? 1 : 0),
            ("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            ("@subs", r.IncludeSubfolders ? 1 : 0), ("@mode", r.ArchiveMode), ("@confirm", r.ConfirmBeforeDelete ? 1 : 0)) > 0;

    public RuleConfig? GetRule(string id) =>
        _db.Query(RuleSelect + " WHERE id = @id", ReadRule, ("@id", id)).FirstOrDefault();

    /// <summary>
    /// Sorted by rule name within the one account.
    /// </summary>
    public IReadOnlyList<RuleConfig> ListRules(string accountId) =>
        _db.Query(RuleSelect + " WHERE account_id = @acc ORDER BY name", ReadRule, ("@acc", accountId));

    /// <summary>
    /// Rules of all accounts sorted by name alone, so rules from different accounts are
    /// interleaved.
    /// </summary>
    public IReadOnlyList<RuleConfig> ListAllRules() =>
        _db.Query(RuleSelect + " ORDER BY name", ReadRule);

    /// <summary>
    /// Returns false when no rule has this id; nothing references rules, so nothing else is
    /// removed.
    /// </summary>
    public bool RemoveRule(string id) =>
        _db.Exec("DELETE FROM rules WHERE id = @id", ("@id", id)) > 0;

    /// <summary>
    /// The run time is stored as Unix seconds, and the status and summary replace the previous
    /// ones.
    /// </summary>
    public void RecordRuleRun(string id, DateTimeOffset when, string status, string summary) =>
        _db.Exec("UPDATE rules SET last_run_at=@t, last_status=@s, last_summary=@m WHERE id=@id",
            ("@id", id), ("@t", when.ToUnixTimeSeconds()), ("@s", status), ("@m", summary));

    // ------------------------------------------------------------- cópias

    private const string TargetSelect =
        """
        SELECT id, name, kind, settings, encrypt, keep, schedule, run_hour, run_day, enabled,
                 created_at, last_run_at, last_status, last_summary,
                 include_settings, include_online_cache, require_before_delete
          FROM backup_targets
        """;

    /// <summary>
    /// Positions follow TargetSelect; columns 14–16 are the options added by the version-5
    /// migration.
    /// </summary>
    private static BackupTargetConfig ReadTarget(SqliteDataReader r) => new(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4) != 0,
            (int)r.GetInt64(5), r.GetString(6), (int)r.GetInt64(7), (int)r.GetInt64(8), r.GetInt64(9) != 0,
            r.GetInt64(10), r.IsDBNull(11) ? null : r.GetInt64(11),
            r.IsDBNull(12) ? null : r.GetString(12), r.IsDBNull(13) ? null : r.GetString(13),
            r.GetInt64(14) != 0, r.GetInt64(15) != 0, r.GetInt64(16) != 0);

    /// <summary>
    /// settingsJson is stored as given, without being parsed.
    /// </summary>
    public BackupTargetConfig AddBackupTarget(string name, string kind, string settingsJson,
        bool encrypt, int keep, string schedule = "manual", int runHour = 3, int runDay = 0,
        bool enabled = true, bool includeSettings = true, bool includeOnlineCache = false, bool requireBeforeDelete = false)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _db.Exec("""
            INSERT INTO backup_targets(id, name, kind, settings, encrypt, keep, schedule, run_hour, run_day, enabled, created_at,
                                         include_settings, include_online_cache, require_before_delete)
              VALUES(@id, @name, @kind, @set, @enc, @keep, @sched, @hour, @day, @en, @now, @isets, @ionline, @rbd)
            """,
            ("@id", id), ("@name", name), ("@kind", kind), ("@set", settingsJson),
            ("@enc", encrypt ? 1 : 0), ("@keep", keep), ("@sched", schedule), ("@hour", runHour), ("@day", runDay),
            ("@en", enabled ? 1 : 0), ("@now", now),
            ("@isets", includeSettings ? 1 : 0), ("@ionline", includeOnlineCache ? 1 : 0), ("@rbd", requireBeforeDelete ? 1 : 0));
        // Returns the values just written, with the last-run fields null, without re-reading the
        // row.
        return new BackupTargetConfig(id, name, kind, settingsJson, encrypt, keep,
            schedule, runHour, runDay, enabled, now, null, null, null, includeSettings, includeOnlineCache, requireBeforeDelete);
    }

    /// <summary>
    /// Uses the same created_at rule as UpdateRule: created_at becomes now only when schedule, run
    /// hour, run day or enabled change from the stored row.
    /// </summary>
    public bool UpdateBackupTarget(BackupTargetConfig t) =>
        _db.Exec("""
            UPDATE backup_targets SET name=@name, kind=@kind, settings=@set, encrypt=@enc, keep=@keep,
                                        include_settings=@isets, include_online_cache=@ionline, require_before_delete=@rbd,
                                        created_at = CASE WHEN schedule<>@sched OR run_hour<>@hour OR run_day<>@day OR enabled<>@en
                                                          THEN @now ELSE created_at END,
                                        schedule=@sched, run_hour=@hour, run_day=@day, enabled=@en
              WHERE id=@id
            """,
            ("@id", t.Id), ("@name", t.Name), ("@kind", t.Kind), ("@set", t.SettingsJson),
            ("@enc", t.Encrypt ? 1 : 0), ("@keep", t.Keep), ("@sched", t.Schedule),
            ("@hour", t.RunHour), ("@day", t.RunDay), ("@en", t.Enabled ? 1 : 0),
            ("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            ("@isets", t.IncludeSettings ? 1 : 0), ("@ionline", t.IncludeOnlineCache ? 1 : 0), ("@rbd", t.RequireBeforeDelete ? 1 : 0)) > 0;

    public BackupTargetConfig? GetBackupTarget(string id) =>
        _db.Query(TargetSelect + " WHERE id = @id", ReadTarget, ("@id", id)).FirstOrDefault();

    public IReadOnlyList<BackupTargetConfig> ListBackupTargets() =>
        _db.Query(TargetSelect + " ORDER BY name", ReadTarget);

    /// <summary>
    /// With foreign keys on, deleting a target cascades to its backup_state rows.
    /// </summary>
    public bool RemoveBackupTarget(string id) =>
        _db.Exec("DELETE FROM backup_targets WHERE id = @id", ("@id", id)) > 0;

    /// <summary>
    /// Records the outcome of a backup run with the same shape as RecordRuleRun.
    /// </summary>
    public void RecordBackupRun(string id, DateTimeOffset when, string status, string summary) =>
        _db.Exec("UPDATE backup_targets SET last_run_at=@t, last_status=@s, last_summary=@m WHERE id=@id",
            ("@id", id), ("@t", when.ToUnixTimeSeconds()), ("@s", status), ("@m", summary));

    // -------------------------------------- estado do último backup (+novos)

    public BackupStateRow? GetBackupState(string targetId, string archiveId) =>
        _db.Query("SELECT archive_id, fingerprint, file_name, updated_at FROM backup_state WHERE target_id=@t AND archive_id=@a",
            r => new BackupStateRow(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3)),
            ("@t", targetId), ("@a", archiveId)).FirstOrDefault();

    /// <summary>
    /// One row for each archive that has state stored for this target; the list is empty when none
    /// has.
    /// </summary>
    public IReadOnlyList<BackupStateRow> ListBackupState(string targetId) =>
        _db.Query("SELECT archive_id, fingerprint, file_name, updated_at FROM backup_state WHERE target_id=@t",
            r => new BackupStateRow(r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3)),
            ("@t", targetId));

    /// <summary>
    /// Upsert: the first call for a (target, archive) pair inserts a row, and later calls overwrite
    /// its fingerprint, file name and time from SQLite's excluded row.
    /// </summary>
    public void SetBackupState(string targetId, string archiveId, string fingerprint, string fileName, DateTimeOffset when) =>
        _db.Exec("""
            INSERT INTO backup_state(target_id, archive_id, fingerprint, file_name, updated_at)
              VALUES(@t, @a, @f, @n, @w)
              ON CONFLICT(target_id, archive_id) DO UPDATE SET fingerprint=excluded.fingerprint, file_name=excluded.file_name, updated_at=excluded.updated_at
            """,
            ("@t", targetId), ("@a", archiveId), ("@f", fingerprint), ("@n", fileName), ("@w", when.ToUnixTimeSeconds()));

    /// <summary>
    /// After this, GetBackupState returns null for each of the target's archives.
    /// </summary>
    public void ClearBackupState(string targetId) =>
        _db.Exec("DELETE FROM backup_state WHERE target_id=@t", ("@t", targetId));

    // ------------------------------------------------- configurações (chave/valor)

    public string? GetSetting(string key) =>
        _db.Scalar("SELECT value FROM settings WHERE key = @k", ("@k", key)) as string;

    /// <summary>Grava; valor vazio/nulo remove a chave (volta ao padrão).</summary>
    public void SetSetting(string key, string? value)
    {
        // Whitespace counts as empty, so "   " deletes the key. Any other value is trimmed, so "
        // dark " is stored as "dark", and the upsert replaces an existing value.
        if (string.IsNullOrWhiteSpace(value))
            _db.Exec("DELETE FROM settings WHERE key = @k", ("@k", key));
        else
            _db.Exec("INSERT INTO settings(key, value) VALUES(@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                ("@k", key), ("@v", value.Trim()));
    }

    /// <summary>
    /// A failed checkpoint is swallowed so that the connection below is still disposed.
    /// </summary>
    public void Dispose()
    {
        // Um checkpoint evita um ficheiro -wal solto quando a aplicação fecha limpa.
        try { _db.Exec("PRAGMA wal_checkpoint(TRUNCATE)"); } catch (Exception) { }
        _db.Dispose();
    }
}
