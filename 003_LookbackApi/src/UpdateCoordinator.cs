using Lookback.Updates;
using Microsoft.Extensions.Logging;

namespace Lookback.Api;

/// <summary>
/// Everything the client has to say about updates.
///
/// <para>
/// The application checks, downloads and hands the installer to the update
/// service — and stops there. It does not replace files itself; once the service
/// has accepted the version, the application closes.
/// </para>
///
/// <para>Settings' update box, the banner, and the automatic check all read this one object.</para>
/// </summary>
public sealed class UpdateCoordinator : IDisposable
{
    /// <summary>
    /// Counted per available version; a new version resets it in CheckCoreAsync.
    /// </summary>
    public const int MaxAttempts = 3;

    /// <summary>How long to wait after the first launch before looking at all.</summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(5);

    /// <summary>How often the client looks for a new version when there is nothing to do.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    /// <summary>How long to wait before trying again when the network was down.</summary>
    public static readonly TimeSpan CheckOffline = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How often the client looks for a pending, mandatory version to take care of
    /// once it is idle.
    /// </summary>
    public static readonly TimeSpan MandatoryEvery = TimeSpan.FromMinutes(1);

    /// <summary>How long to wait between two attempts at a pending mandatory version.</summary>
    public static readonly TimeSpan AttemptGap = TimeSpan.FromMinutes(30);

    /// <summary>How long to wait after the hand-over before closing.</summary>
    internal TimeSpan CloseDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>How often to look at the job queue while waiting for an empty one.</summary>
    internal TimeSpan JobPoll { get; set; } = TimeSpan.FromSeconds(2);

    private readonly AppServices _s;
    private readonly UpdateStateFile _file;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly Updater? _updater;

    /// <summary>
    /// One of idle, checking, available, downloading, waiting, installing or error; read and
    /// written only under _gate.
    /// </summary>
    private string _state = "idle";
    private ReleaseEntry? _available;
    private double? _progress;
    private string? _waitingFor;
    private DateTimeOffset? _lastCheck;
    private string? _error;
    private UpdatedDto? _justUpdated;
    /// <summary>
    /// Set by "More later" and cleared when a different version appears.
    /// </summary>
    private bool _later;

    private int _attempts;
    private DateTimeOffset? _lastAttempt;
    private CancellationTokenSource? _installCts;

    internal UpdateCoordinator(AppServices services)
    {
        _s = services;
        _file = new UpdateStateFile(Path.Combine(services.DataDir, "atualizacoes.json"));
        Channel = _file.Channel;
        // An unparsable version reads as 0.0.0, so every published version looks newer.
        Installed = ReleaseCheck.ParseVersion(services.Options.Version) ?? new Version(0, 0, 0);
        Platform = services.Options.UpdatesPlatform ?? Platforms.Current;
        UpdateLog.FilePath = Path.Combine(services.DataDir, "logs", "atualizacoes.log");

        _http = new HttpClient(services.Options.UpdatesHttp ?? new HttpClientHandler(),
                               disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
        // Without a known platform there is no updater, and Supported and Automatic stay false.
        if (Platform is not null)
        {
            // A configured feed that fails the HTTPS-or-loopback rule falls back to the public
            // base.
            _updater = new Updater(_http, _file.Feed ?? UpdateFeed.PublicBase, Platform,
                                   Channel, Installed,
                                   Path.Combine(services.DataDir, "atualizacoes"),
                                   services.Options.UpdateKeys);
        }
        // Runs in the constructor so the first snapshot already carries the outcome of the last
        // hand-over.
        ReadOutcome();
    }

    internal ILogger? Log { get; set; }

    public string Channel { get; }
    public Version Installed { get; }
    public string? Platform { get; }

    private IUpdateInstaller? Installer => _s.Options.UpdateInstaller;
    public bool Supported => _updater is not null && Installer is not null;
    public bool Automatic => Supported && _s.Options.UpdatesAutomatic;

    // ---------------------------------------------------------------- state

    public UpdatesDto Snapshot()
    {
        lock (_gate) return SnapshotUnlocked();
    }

    /// <summary>Starts looking, in the background. Call once, at startup.</summary>
    public void Start()
    {
        // A version that did not arrive is explained without waiting for the first check.
        if (_justUpdated is { Ok: false, Reason: null })
        {
            _ = Task.Run(() => ExplainFailureAsync(_stop.Token));
        }
        if (!Automatic)
        {
            return;
        }
        _ = Task.Run(() => LoopAsync(_stop.Token));
    }

    private async Task LoopAsync(CancellationToken stop)
    {
        try
        {
            await Task.Delay(FirstCheck, stop).ConfigureAwait(false);
            while (!stop.IsCancellationRequested)
            {
                var status = await CheckCoreAsync(manual: false).ConfigureAwait(false);
                // Unreachable waits 15 minutes before the next look, anything else an hour; a null
                // status counts as a normal wait.
                var until = DateTimeOffset.UtcNow
                    + (status == CheckStatus.Unreachable ? CheckOffline : CheckEvery);

                // While waiting for the next look, the client still watches for a
                // pending mandatory version.
                while (DateTimeOffset.UtcNow < until)
                {
                    // With a one-minute step, a mandatory version is picked up within about a
                    // minute of the queue emptying, not only at the hourly check.
                    await Task.Delay(MandatoryEvery, stop).ConfigureAwait(false);
                    MandatoryTick(DateTimeOffset.UtcNow);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log?.LogError(ex, "As verificações de atualizações pararam");
            UpdateLog.Write($"as verificações pararam: {UpdateLog.Describe(ex)}");
        }
    }

    /// <summary>An explicit check: settings' "check now" and nothing else.</summary>
    public async Task<UpdatesDto> CheckAsync()
    {
        await CheckCoreAsync(manual: true).ConfigureAwait(false);
        return Snapshot();
    }

    private async Task<CheckStatus?> CheckCoreAsync(bool manual)
    {
        if (_updater is null)
        {
            if (manual)
            {
                lock (_gate) _error = "Não há atualizações automáticas para este sistema.";
            }
            return null;
        }

        lock (_gate)
        {
            // A check never runs over an install in progress, and two checks never overlap.
            if (_state is "checking" or "downloading" or "waiting" or "installing")
            {
                return null;
            }
            _state = "checking";
            if (manual) _error = null;
        }

        CheckResult result;
        try
        {
            result = await _updater.CheckAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check leaves the offer as it was, and an install started meanwhile keeps
            // its state.
            lock (_gate) if (_state == "checking") _state = _available is null ? "idle" : "available";
            return null;
        }

        lock (_gate)
        {
            _lastCheck = DateTimeOffset.Now;
            switch (result.Status)
            {
                case CheckStatus.Available:
                    // A version that has come and gone starts over; one that is
                    // still there keeps its attempt count, or three failures would
                    // never stop.
                    if (_available?.Version != result.Entry!.Version)
                    {
                        _later = false;
                        _attempts = 0;
                        _lastAttempt = null;
                    }
                    _available = result.Entry;
                    _error = null;
                    UpdateLog.Write($"há a {result.Entry!.Version} ({Channel})");
                    break;

                case CheckStatus.LatestAnnounced:
                    _available = null;
                    _error = null;
                    break;

                // The previous offer is kept when the network is down.
                case CheckStatus.Unreachable:
                    if (manual) _error = "Sem ligação a cdn.updates.example.";
                    UpdateLog.Write($"sem ligação: {result.Reason}");
                    break;

                default: // the published version did not pass verification
                    _available = null;
                    if (manual) _error = "A versão publicada não passou na verificação.";
                    break;
            }
            // An install started while the check ran owns the state from then on.
            if (_state == "checking") _state = _available is null ? "idle" : "available";
        }
        return result.Status;
    }

    /// <summary>
    /// One look at a pending, mandatory version. While fewer than
    /// <see cref="MaxAttempts"/> attempts have been made, at least
    /// <see cref="AttemptGap"/> apart, it installs on its own as soon as no job is
    /// running.
    /// </summary>
    internal bool MandatoryTick(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_state != "available" || _available is not { } entry
                || !entry.IsMandatoryFor(Installed))
            {
                return false;
            }
            // Example: attempts at 10:00 and 10:20; the second is refused because 20 minutes is
            // less than AttemptGap.
            if (_attempts >= MaxAttempts
                || (_lastAttempt is { } last && now - last < AttemptGap))
            {
                return false;
            }
            if (_s.Jobs.RunningSummary() != null)
            {
                return false; // wait for the queue to be empty
            }
            // Counted before Install runs, so a failed install still uses up an attempt.
            _attempts++;
            _lastAttempt = now;
        }

        UpdateLog.Write($"obrigatória: a instalar sozinha (tentativa {_attempts})");
        // Called outside the lock; Install takes _gate itself.
        Install();
        return true;
    }

    /// <summary>
    /// "Install and restart". Returns at once with <c>downloading</c>; the rest
    /// happens in the background and the client watches the snapshot.
    /// </summary>
    public UpdatesDto Install()
    {
        CancellationTokenSource cts;
        lock (_gate)
        {
            // A repeated request while an install runs returns the current state and does not
            // start a second one.
            if (_state is "downloading" or "waiting" or "installing")
            {
                return SnapshotUnlocked();
            }
            if (_available is null)
            {
                throw new ApiException(409, "Não há nenhuma versão nova para instalar.");
            }
            if (!Supported)
            {
                throw new ApiException(409,
                    "Esta cópia do Lookback não se atualiza sozinha. Instale a versão nova à mão.");
            }
            // The token source is linked to _stop, so disposing the coordinator also stops a
            // running install.
            _installCts?.Dispose();
            cts = _installCts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            _state = "downloading";
            _progress = 0;
            _error = null;
        }

        _ = Task.Run(() => InstallCoreAsync(cts.Token));
        return Snapshot();
    }

    private async Task InstallCoreAsync(CancellationToken ct)
    {
        try
        {
            var progress = new Progress<double>(p =>
            {
                lock (_gate) _progress = p;
            });
            var path = await _updater!.DownloadAsync(progress, ct).ConfigureAwait(false);
            // Read after the download, so the entry and signature match the file that was fetched.
            var entry = _updater.Available!;
            var signed = _updater.Signed!;

            // The install waits for the first moment without running jobs.
            while (_s.Jobs.RunningSummary() is { } busy)
            {
                lock (_gate)
                {
                    _state = "waiting";
                    _waitingFor = busy;
                }
                await Task.Delay(JobPoll, ct).ConfigureAwait(false);
            }

            lock (_gate)
            {
                _state = "installing";
                _waitingFor = null;
                _progress = null;
            }

            // Recorded before the service is asked, so the next run can tell
            // whether that version arrived.
            _file.Pending = new PendingUpdate(
                entry.Version, ReleaseCheck.Text(Installed), entry.Notes, DateTimeOffset.Now);

            var response = await Installer!.InstallAsync(signed, Channel, path, ct)
                                            .ConfigureAwait(false);
            if (response is not { Ok: true })
            {
                // A refused hand-over clears the record, so the next start does not report this
                // version as lost.
                _file.Pending = null;
                Fail(response?.Reason
                     ?? (Installer.Presence() is { Exists: true }
                         ? "O serviço de atualizações não respondeu."
                         : "O serviço de atualizações não está instalado. Reinstale o Lookback."));
                return;
            }
            UpdateLog.Write($"a {entry.Version} foi entregue ao serviço; a fechar");

            await Task.Delay(CloseDelay, ct).ConfigureAwait(false);
            // Closing only after the service accepted, so the files are free to replace.
            _s.Options.Shell?.Close();
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                _state = _available is null ? "idle" : "available";
                _waitingFor = null;
                _progress = null;
            }
        }
        catch (UpdateException ex)
        {
            Fail(ex.Message);
        }
        catch (Exception ex)
        {
            Log?.LogError(ex, "Falha ao instalar a atualização");
            Fail(ErrorMessages.Friendly(ex));
        }
    }

    private void Fail(string reason)
    {
        UpdateLog.Write($"não instalada: {reason}");
        lock (_gate)
        {
            _state = "error";
            _error = reason;
            _waitingFor = null;
            _progress = null;
        }
    }

    /// <summary>Stops a download that has not been handed over yet.</summary>
    public UpdatesDto Cancel()
    {
        lock (_gate)
        {
            // Once installing, the service has the version; cancelling then would leave the record
            // and the service out of step, so it is ignored.
            if (_state is "downloading" or "waiting")
            {
                _installCts?.Cancel();
            }
            return SnapshotUnlocked();
        }
    }

    /// <summary>The banner's "More later".</summary>
    public UpdatesDto Later()
    {
        lock (_gate)
        {
            // A mandatory version cannot be put off.
            if (_available is not null && _available.IsMandatoryFor(Installed))
            {
                throw new ApiException(409,
                    "Esta versão é obrigatória: instala-se quando não houver tarefas a correr.");
            }
            _later = true;
            return SnapshotUnlocked();
        }
    }

    /// <summary>
    /// The "Novidades da versão N" banner has been dismissed.
    /// </summary>
    public UpdatesDto UpdatedSeen()
    {
        lock (_gate) _justUpdated = null;
        return Snapshot();
    }

    /// <summary>
    /// The published release history.
    /// </summary>
    public async Task<IReadOnlyList<HistoryReleaseDto>> HistoryAsync()
    {
        if (_updater is null) return Array.Empty<HistoryReleaseDto>();
        var history = await _updater.HistoryAsync(_stop.Token).ConfigureAwait(false)
                      ?? throw new ApiException(502,
                          "Não foi possível ler as novidades (sem ligação ou não assinadas).");
        return history.Releases
            .Select(r => new HistoryReleaseDto(r.Version, r.Published, r.Notes, r.Mandatory))
            .ToList();
    }

    private UpdatesDto SnapshotUnlocked()
    {
        var offer = _available is null ? null : new UpdateOfferDto(
            _available.Version, _available.Notes, _available.IsMandatoryFor(Installed),
            _available.Size, _available.Published);

        return new UpdatesDto(
            ReleaseCheck.Text(Installed), Channel, Supported, Automatic,
            _state, offer, _progress, _waitingFor, _lastCheck, _error, _justUpdated, _later);
    }

    /// <summary>
    /// What became of the version last handed to the installer, so the client can
    /// tell the user whether it is running. A record that cannot be read says
    /// nothing.
    /// </summary>
    private void ReadOutcome()
    {
        var pending = _file.Pending;
        if (pending is null)
        {
            return;
        }

        // Versions are compared as text in the same ReleaseCheck format used when recording.
        var reached = ReleaseCheck.Text(Installed) == pending.Version;

        // Either the version arrived, or the update service started this run after
        // trying: say so either way. Otherwise a recent hand-over may still be in
        // progress and is looked at again on the next start.
        if (reached || _s.Options.OpenedByUpdateService)
        {
            _justUpdated = new UpdatedDto(pending.Version, reached, pending.Notes, null);
            UpdateLog.Write(reached
                ? $"atualizado para a {pending.Version}"
                : $"a {pending.Version} não ficou instalada");
        }
        else if (DateTimeOffset.Now - pending.When < TimeSpan.FromMinutes(15))
        {
            return; // the service has not finished yet; ask again next start
        }
        _file.Pending = null;
    }

    /// <summary>
    /// Asks the update service why the version handed over did not arrive, and
    /// puts the answer on the banner.
    /// </summary>
    private async Task ExplainFailureAsync(CancellationToken ct)
    {
        var reason = "não foi possível saber porquê";
        try
        {
            // The answer is used only when it is about the same version the banner reports.
            if (Installer is not null
                && await Installer.AskAsync("resultado", ct).ConfigureAwait(false)
                            is { } response
                && response.Last is { } last
                && last.Version == _justUpdated?.Version)
            {
                reason = InstallerCodes.Reason(last.Code, Platform);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            UpdateLog.Write($"resultado do serviço: {UpdateLog.Describe(ex)}");
        }

        lock (_gate)
        {
            // The banner may have been dismissed while the service was being asked; then nothing
            // is set.
            if (_justUpdated is { Ok: false } failed)
            {
                _justUpdated = failed with { Reason = reason };
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first stops loops and installs before the client they use is disposed.
        _stop.Cancel();
        _http.Dispose();
    }
}
