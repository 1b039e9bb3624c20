using System.IO;
using Lookback.Core;
using Lookback.Core.Backup;
using Lookback.Core.Config;
using Lookback.Core.Export;
using Lookback.Core.Mail;
using Lookback.Core.Online;
using Lookback.Core.Search;
using Lookback.Core.Storage;

namespace Lookback.Api;

/// <summary>
/// Shared state behind the endpoints: the config store, secret store, host hooks, jobs, pollers, and the
/// helpers that turn configured accounts/archives into live server connections and archive stores.
/// The config connection is not thread-safe, so every use of it goes through a lock.
/// </summary>
public sealed class AppServices : IDisposable
{
    /// <summary>
    /// Shared by every request. It is only ever touched inside WithConfig or under _configLock,
    /// including when it is disposed.
    /// </summary>
    private readonly ConfigStore _config;
    private readonly object _configLock = new();
    /// <summary>
    /// Created eagerly, but only used when the options inject no IM365Auth of their own.
    /// </summary>
    private readonly IM365Auth _defaultM365 = new MsalM365Auth();
    internal M365Flows Flows { get; } = new();
    private readonly IGoogleAuth _defaultGoogle = new GoogleAuth();
    private readonly IOneDriveAuth _defaultOneDrive = new OneDriveAuth();

    // The Google sign-in clients the settings hold, and the secret kept in the OS store.
    public const string GoogleClientIdSetting = "google.clientId";
    /// <summary>
    /// Stored in the secret store rather than config.db. The "settings:" prefix keeps it apart from
    /// the "account:" keys made by SecretKey.
    /// </summary>
    public const string GoogleSecretKey = "settings:google-secret";
    public const string SyncOnOpenSetting = "sync.onOpen";
    public const string SyncEveryMinutesSetting = "sync.everyMinutes";

    public JobManager Jobs { get; } = new();

    /// <summary>
    /// The order matters here. The data directory must exist before config.db and the secrets
    /// folder are opened, and the scheduler, task manager and updater all receive this half-built
    /// instance, so their constructors see Secrets and the config already set.
    /// </summary>
    public AppServices(ApiOptions options)
    {
        Options = options;
        Directory.CreateDirectory(options.DataDir);
        _config = ConfigStore.Open(Path.Combine(options.DataDir, "config.db"));
        Secrets = options.Secrets ?? new SystemSecretStore(Path.Combine(options.DataDir, "secrets"));
        Scheduler = new BackgroundScheduler(this);
        BackgroundTask = new BackgroundTaskManager(this);
        Updates = new UpdateCoordinator(this);
    }

    /// <summary>Keeps accounts refreshed while this app is open.</summary>
    public BackgroundScheduler Scheduler { get; }

    /// <summary>Keeps accounts refreshed while this app is closed (a separate copy of the app).</summary>
    public BackgroundTaskManager BackgroundTask { get; }

    /// <summary>Checks for, and applies, updates to this app.</summary>
    public UpdateCoordinator Updates { get; }

    /// <summary>
    /// An injected implementation always wins over the default MSAL one. The same holds for
    /// GoogleAuth and OneDriveAuth below.
    /// </summary>
    public IM365Auth M365Auth => Options.M365Auth ?? _defaultM365;

    /// <summary>The Azure app-registration client id used for Exchange Online sign-in (MSAL device code).</summary>
    public string? M365ClientId =>
        Clean(WithConfig(c => c.GetSetting(M365Accounts.ClientIdSetting))) ??
        Clean(Options.M365ClientId) ??
        Clean(Environment.GetEnvironmentVariable("LOOKBACK_M365_CLIENT_ID"));

    public IGoogleAuth GoogleAuth => Options.GoogleAuth ?? _defaultGoogle;
    public IOneDriveAuth OneDriveAuth => Options.OneDriveAuth ?? _defaultOneDrive;

    /// <summary>The OAuth client id kept in settings — the app-owner setup; null until the user has set one up.</summary>
    public string? GoogleClientId => Clean(WithConfig(c => c.GetSetting(GoogleClientIdSetting)));

    /// <summary>The OAuth client secret for a "Desktop app" client — stored in the OS protected store, never a setting.</summary>
    public string? GoogleClientSecret => Clean(Secrets.Get(GoogleSecretKey));

    /// <summary>
    /// Whitespace-only values count as unset, so a blank setting falls through to the next source
    /// in a ?? chain. For example, "  abc " becomes "abc".
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>What Outlook this machine has. Never throws: no Outlook is a normal answer.</summary>
    public OutlookInfo DetectOutlook() => (Options.OutlookDetect ?? OutlookDetector.Detect)();

    /// <summary>A session for speaking with Outlook: over COM on Windows, scripted in tests.</summary>
    public IOutlookSession NewOutlookSession() => (Options.OutlookSession ?? OutlookSessions.Create)();

    /// <summary>The import clock: DateTimeOffset.Now, or whatever a test supplies.</summary>
    public DateTimeOffset Now => Options.Clock?.Invoke() ?? DateTimeOffset.Now;

    public ApiOptions Options { get; }
    public string DataDir => Options.DataDir;
    public ISecretStore Secrets { get; }

    /// <summary>Runs against the (unthread-safe) config connection, serialized.</summary>
    public T WithConfig<T>(Func<ConfigStore, T> action)
    {
        // Holds the lock only while the delegate runs. Anything returned that is lazily evaluated
        // and read later would escape the lock.
        lock (_configLock) return action(_config);
    }

    public void WithConfig(Action<ConfigStore> action) { lock (_configLock) action(_config); }

    public AccountConfig GetAccount(string id) =>
        WithConfig(c => c.GetAccount(id)) ?? throw new ApiException(404, "Conta não encontrada.");

    /// <summary>
    /// One secret per account, keyed by id, so renaming an account keeps its password. For example,
    /// id "a1" gives the key "account:a1".
    /// </summary>
    public static string SecretKey(AccountConfig account) => "account:" + account.Id;

    public string GetPassword(AccountConfig account) =>
        Secrets.Get(SecretKey(account)) ??
        throw new ApiException(409, "A palavra-passe desta conta não está guardada neste computador. Remova a conta e adicione-a outra vez.");

    public IReadOnlyList<ArchiveConfig> GetArchives(AccountConfig account) =>
        WithConfig(c => c.ListArchives(account.Id));

    /// <summary>The account's current archive, or a specific one when an archive id is given.</summary>
    public ArchiveConfig GetArchive(AccountConfig account, string? archiveId)
    {
        // A null or blank id means "the current archive". Any other id is trimmed first.
        if (string.IsNullOrWhiteSpace(archiveId))
        {
            return WithConfig(c => c.GetCurrentArchive(account.Id))
                ?? throw new ApiException(404, "Esta conta não tem nenhum arquivo.");
        }
        var a = WithConfig(c => c.GetArchive(archiveId.Trim()));
        // An archive that belongs to a different account is reported as missing, so one account's
        // id cannot reach another account's archive.
        if (a is null || a.AccountId != account.Id) throw new ApiException(404, "O arquivo não existe nesta conta.");
        return a;
    }

    /// <summary>Opens the account's current archive (creates it when asked). Caller disposes.</summary>
    public ArchiveStore OpenStore(AccountConfig account, bool create = false, bool checkpointOnDispose = false) =>
        ArchiveStore.Open(account.ArchivePath, create: create, zstdLevel: 9,
            accountName: account.Name, checkpointOnDispose: checkpointOnDispose);

    public ArchiveStore OpenStore(AccountConfig account, ArchiveConfig archive, bool create = false,
        bool checkpointOnDispose = false) =>
        ArchiveStore.Open(archive.Path, create: create, zstdLevel: 9,
            accountName: account.Name, checkpointOnDispose: checkpointOnDispose);

    /// <summary>All of an account's archives, opened (or just the one asked for). Caller disposes.</summary>
    public ArchiveSet OpenArchives(AccountConfig account, string? onlyArchiveId = null)
    {
        // Without an id, every registered archive is tried. With an id, an unknown one has already
        // thrown 404 in GetArchive.
        var configs = onlyArchiveId is null
            ? GetArchives(account)
            : new[] { GetArchive(account, onlyArchiveId) };
        var set = new ArchiveSet();
        try
        {
            foreach (var a in configs)
            {
                // A missing file is skipped silently when listing all archives. It is an error
                // only when that one archive was asked for.
                if (!File.Exists(a.Path))
                {
                    if (onlyArchiveId is not null) throw new ApiException(404, "O ficheiro do arquivo não existe: " + a.Path);
                    continue;
                }
                set.Add(a, OpenStore(account, a));
            }
            return set;
        }
        catch
        {
            // Stores opened before the failure are closed here, so a partial set never leaks open
            // files.
            set.Dispose();
            throw;
        }
    }

    /// <summary>Where a new archive goes when no explicit path is given — kept next to the accounts' files.</summary>
    public static string DefaultArchivePath(string dataDir, string accountName, string archiveName) =>
        Path.Combine(dataDir, "archives", Endpoints.SafeFileName(accountName) + " - " + Endpoints.SafeFileName(archiveName) + ".arquivo.db");

    /// <summary>Registers a new archive for an account and (by default) switches the account to it.</summary>
    public ArchiveConfig CreateArchive(AccountConfig account, string name, string? path = null, bool makeCurrent = true)
    {
        // A null name is treated as empty. The 80-character limit is checked after trimming.
        var clean = (name ?? string.Empty).Trim();
        if (clean.Length == 0) throw new ApiException(400, "Indique um nome para o arquivo.");
        if (clean.Length > 80) throw new ApiException(400, "O nome do arquivo é demasiado longo (máximo 80 caracteres).");

        string full;
        if (string.IsNullOrWhiteSpace(path))
        {
            full = DefaultArchivePath(DataDir, account.Name, clean);
        }
        else
        {
            var p = path.Trim();
            // Relative paths are refused, so the result does not depend on the process working
            // directory.
            if (!Path.IsPathRooted(p)) throw new ApiException(400, "Indique um caminho completo (por exemplo C:\\Pasta\\ficheiro.arquivo.db ou /Users/nome/ficheiro.arquivo.db).");
            full = Path.GetFullPath(p);
        }

        // Captured before anything is touched, so the rollback below deletes only a file this call
        // created.
        var existedBefore = File.Exists(full);
        ArchiveConfig created;
        try
        {
            // The catalogue reports a conflict, such as a duplicate, as InvalidOperationException.
            // It reaches the client as 409.
            created = WithConfig(c => c.AddArchive(account.Id, clean, full, makeCurrent));
        }
        catch (InvalidOperationException ex)
        {
            throw new ApiException(409, ex.Message);
        }

        // Creating the archive file now (rather than on first sync) means a path the user can't actually use fails here,
        // where they can still fix it, instead of on the next sync.
        try
        {
            using var store = ArchiveStore.Open(full, create: true, zstdLevel: 9, accountName: account.Name);
        }
        catch
        {
            // Roll the catalogue back so a failed "add" leaves nothing behind.
            try
            {
                // `account` still holds the path from before the switch, so it identifies the
                // archive to restore as current.
                if (makeCurrent && account.ArchivePath != full)
                {
                    // Put the account back where it was before we switched it away.
                    var previous = WithConfig(c => c.ListArchives(account.Id)).FirstOrDefault(a => a.Path == account.ArchivePath);
                    if (previous is not null) WithConfig(c => c.SetCurrentArchive(previous.Id));
                }
                // Runs after the current archive is restored, so the account is not left pointing
                // at an archive that was removed.
                WithConfig(c => c.RemoveArchive(created.Id));
            }
            catch { /* nothing more we can do about it */ }
            // An existing file that the user pointed at is never deleted, even if opening it
            // failed.
            if (!existedBefore) { try { File.Delete(full); } catch { /* ignore */ } }
            throw;
        }

        return created;
    }

    /// <summary>
    /// Resolves the account into a mail source: builds an ImapOptions from the stored password (M365 ones go
    /// through Exchange Online settings + an OAuth access token), connects IMAP or POP3.
    /// Tests replace this whole path with <see cref="ApiOptions.Connector"/>.
    /// </summary>
    public Task<IMailServer> ConnectAsync(AccountConfig account, CancellationToken ct) =>
        ConnectAsync(account, null, ct);

    /// <summary>
    /// Connects with a newly typed password instead of the saved one (the no-stored-password rescue and
    /// the settings dialog's "test connection" box). Does not save it. Ignored for the OAuth account kinds.
    /// </summary>
    public async Task<IMailServer> ConnectAsync(AccountConfig account, string? passwordOverride, CancellationToken ct)
    {
        // Every attempt records its outcome on the account. Cancellation is the exception: it
        // neither marks the account "ok" nor records a failure.
        try
        {
            var source = await ConnectCoreAsync(account, passwordOverride, ct);
            WithConfig(c => c.RecordAccountStatus(account.Id, "ok"));
            return source;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            NoteFailure(account, ex);
            throw;
        }
    }

    /// <summary>
    /// Remembers why the last connection attempt failed, so the account list can say so without a
    /// round trip.
    /// </summary>
    public void NoteFailure(AccountConfig account, Exception ex)
    {
        try
        {
            if (ErrorMessages.IsAuthFailure(ex))
                WithConfig(c => c.RecordAccountStatus(account.Id, "auth", ErrorMessages.AuthStatusText(account.Kind)));
            else
            {
                var text = ErrorMessages.Friendly(ex);
                // Stored text is capped at 200 characters plus an ellipsis, so a long server reply
                // cannot bloat the account row.
                if (text.Length > 200) text = text[..200] + "…";
                WithConfig(c => c.RecordAccountStatus(account.Id, "error", text));
            }
        }
        catch
        {
            // Recording *why* a sync failed must never mask the sync failure itself.
        }
    }

    internal async Task<IMailServer> ConnectCoreAsync(AccountConfig account, string? passwordOverride, CancellationToken ct)
    {
        // Microsoft 365 accounts sign in with OAuth, so no stored password is read for them and a
        // password override is ignored.
        bool oauth = string.Equals(account.Kind, "m365", StringComparison.OrdinalIgnoreCase);
        string password = oauth ? string.Empty : passwordOverride ?? GetPassword(account);

        // A test connector receives the resolved password, so a missing saved password still
        // throws 409 before the connector is called.
        if (Options.Connector is not null) return await Options.Connector(account, password, ct);

        if (oauth)
        {
            // A refresh token broken by an expiry policy is healed in the same round trip, instead of
            // being thrown away with a "sessão expirada" the user would then have to fix by hand.
            return await AccountConnection.ConnectResilientAsync(c => M365Accounts.OptionsAsync(this, account, c), ct);
        }
        return await AccountConnection.ConnectResilientAsync(
            _ => Task.FromResult(AccountConnection.ToOptions(account, password)), ct);
    }

    /// <summary>
    /// Enabled unless the setting is exactly "0" or "false". A missing setting therefore means on.
    /// </summary>
    public bool SyncOnOpen =>
        WithConfig(c => c.GetSetting(SyncOnOpenSetting)) is not ("0" or "false");

    /// <summary>How often accounts refresh in the background while the app is open.</summary>
    public int SyncEveryMinutes =>
        int.TryParse(WithConfig(c => c.GetSetting(SyncEveryMinutesSetting)), out var m) && m >= 0 ? m : 30;

    /// <summary>The on-disk viewer cache for <paramref name="account"/>.</summary>
    public string OnlineCachePath(AccountConfig account) => OnlineCache.PathFor(DataDir, account.Id);

    /// <summary>One archive as the user sees it. Reuses <paramref name="open"/> when given; otherwise opens the file.</summary>
    public ArchiveInfoDto BuildArchiveInfo(AccountConfig account, ArchiveConfig a, ArchiveStore? open = null)
        => BuildArchiveInfo(account, a, out _, out _, open);

    public ArchiveInfoDto BuildArchiveInfo(AccountConfig account, ArchiveConfig a,
        out long rawBytes, out long storedBytes, ArchiveStore? open = null)
    {
        // The out values stay 0 whenever the file is missing or unreadable, so the totals in ToDto
        // skip that archive.
        rawBytes = 0L;
        storedBytes = 0L;
        var exists = File.Exists(a.Path);
        long bytes = 0;
        long messages = 0;
        DateTimeOffset? oldest = null;
        DateTimeOffset? newest = null;
        IReadOnlyList<FolderCountDto> folders = Array.Empty<FolderCountDto>();
        bool indexIncomplete = false;
        long trashed = 0;

        if (exists)
        {
            try { bytes = new FileInfo(a.Path).Length; } catch { }
            ArchiveStore? own = null;
            try
            {
                // A store passed in by the caller is borrowed and left open. Only a store opened
                // here is disposed in the finally block.
                var s = open ?? (own = OpenStore(account, a));
                var stats = BuildStats(s);
                var (wantedIds, indexedMessages) = s.IndexCounts();
                // The index counts as incomplete whenever the wanted and indexed counts differ.
                // For example, 120 wanted against 100 indexed.
                indexIncomplete = wantedIds != indexedMessages;
                trashed = s.GetStats().Deleted;
                messages = stats.Messages;
                rawBytes = stats.RawBytes;
                storedBytes = stats.StoredBytes;
                oldest = stats.Oldest;
                newest = stats.Newest;
                folders = stats.Folders;
            }
            catch { /* a broken archive file lists as 0 messages; the sync/export will say more */ }
            finally { own?.Dispose(); }
        }

        return new ArchiveInfoDto(a.Id, a.AccountId, a.Name, a.Path, a.Current, exists, bytes, messages, oldest, newest, folders,
            IndexStale: indexIncomplete, DeletedMessages: trashed, RawBytes: rawBytes);
    }

    public AccountDto ToDto(AccountConfig account)
    {
        // Freshest status on the row we are about to send. `account` is a quick
        // lookup when we have it (a fresh connect) and stale by definition after a fail.
        account = WithConfig(c => c.GetAccount(account.Id)) ?? account;

        long rawBytes = 0;
        long storedBytes = 0;
        var dtoArchives = new List<ArchiveInfoDto>();
        foreach (var a in GetArchives(account))
        {
            dtoArchives.Add(BuildArchiveInfo(account, a, out var r, out var s));
            rawBytes += r;
            storedBytes += s;
        }

        // The headline summary spans every archive on disk, so a searchable account with messages in two
        // archives does not show "0 arquivadas" on whichever one happens to be current.
        StatsDto? stats = null;
        var existing = dtoArchives.Where(a => a.Exists).ToList();
        if (existing.Count > 0)
        {
            // Sums folders with the same path across archives using an ordinal comparison. For
            // example, INBOX with 10 in one archive and 5 in another becomes INBOX 15.
            var folderTotals = existing
                .SelectMany(a => a.Folders)
                .GroupBy(f => f.Path, StringComparer.Ordinal)
                .Select(g => new FolderCountDto(g.Key, g.Sum(f => f.Count)))
                .OrderBy(f => f.Path, StringComparer.Ordinal)
                .ToList();
            // Min and Max over nullable values skip archives with no dates. The result is null
            // when no archive has any.
            stats = new StatsDto(
                existing.Sum(a => a.Messages),
                rawBytes,
                storedBytes,
                existing.Where(a => a.Oldest is not null).Select(a => a.Oldest).Min(),
                existing.Where(a => a.Newest is not null).Select(a => a.Newest).Max(),
                folderTotals);
        }

        return new AccountDto(account.Id, account.Name, account.Kind, account.Host, account.Port, account.Security,
            account.Username, account.ArchivePath, File.Exists(account.ArchivePath), stats,
            account.Status ?? "unknown", account.StatusText,
            account.LastSyncAt is { } t ? DateTimeOffset.FromUnixTimeSeconds(t) : null,
            OnlineCache.BytesOnDisk(OnlineCachePath(account)),
            dtoArchives, dtoArchives.Sum(a => a.Bytes));
    }

    public static StatsDto BuildStats(ArchiveStore store)
    {
        var s = store.GetStats();
        // Only the folders that actually hold messages.
        var folders = store.ListFolders()
            .Where(f => f.MessageCount > 0)
            .Select(f => new FolderCountDto(f.Path, f.MessageCount))
            .ToList();
        return new StatsDto(s.Messages, s.RawBytes, s.StoredBytes, s.Oldest, s.Newest, folders);
    }

    public void Dispose()
    {
        // Stop the background work first so no periodic sync opens a new (unthread-safe) connection while we dispose.
        Updates.Dispose();
        // The updater and scheduler are stopped before the config is closed, so no tick reaches a
        // disposed store.
        Scheduler.Dispose();
        // Close Entra sign-in popups; the foreground awaiting syncs then fail fast.
        Flows.CancelAll();
        // Taken under the lock, so a WithConfig call already in flight finishes before the
        // connection is closed.
        lock (_configLock) _config.Dispose();
        // Running sync jobs are the host's responsibility (they exit with the process).
    }
}
