using System.Collections.Concurrent;

namespace Lookback.Api;

/// <summary>
/// One background operation (archive, restore, export, …). Work runs on a thread-pool task;
/// the <see cref="Job"/> instance itself acts as the progress sink and is exposed to the UI
/// via the jobs endpoints.
/// </summary>
public sealed class Job
{
    private readonly object _lock = new();
    private string _state = "running";
    private string _phase = "A iniciar…";
    private string? _folder;
    private int _done, _total, _copied, _deleted, _failed;
    private DateTimeOffset? _finishedAt;
    private object? _result;
    private string? _error;

    // Per-folder progress, in the order folders are first reported.
    private readonly Dictionary<string, (int done, int total)> _folders = new(StringComparer.Ordinal);
    private readonly List<string> _folderOrder = new();

    // Rolling activity log, shown so the customer can watch what is happening.
    private const int MaxLogLines = 100;
    private readonly Queue<JobLogLineDto> _log = new();

    // The block currently being transferred. A single value, not an accumulated list: only the
    // block that is streaming right now has meaningful movement.
    private string? _step;
    private int _block, _blocks, _blockMessages;

    // Pause/resume: a suspended job's background task waits on _resume (see WaitWhilePausedAsync)
    // rather than busy-polling IsPaused. A new TaskCompletionSource is created on every Pause so a
    // job that is paused, resumed and paused again always has a fresh task to park on.
    private bool _paused;
    private TaskCompletionSource? _resume;

    /// <summary>
    /// The first 12 hex characters of a GUID keep IDs short; collisions are treated as negligible.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
    public string AccountId { get; }
    public string Kind { get; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;

    // A human-readable name for what the job is doing, set when the job is started. Both default
    // to null, which is the answer wherever the name cannot be known yet.
    public string? AccountName { get; internal set; }
    public string? ArchiveName { get; internal set; }

    internal CancellationTokenSource Cts { get; } = new();

    internal Job(string accountId, string kind)
    {
        AccountId = accountId;
        Kind = kind;
    }

    public bool IsRunning { get { lock (_lock) return _state == "running"; } }

    public void SetPhase(string phase, string? folder = null, int done = 0, int total = 0)
    {
        lock (_lock) { _phase = phase; _folder = folder; _done = done; _total = total; }
    }

    public void SetStep(string? step, int block, int blocks, int blockMessages)
    {
        lock (_lock) { _step = step; _block = block; _blocks = blocks; _blockMessages = blockMessages; }
    }

    public void SetFolderProgress(string path, int done, int total)
    {
        lock (_lock)
        {
            // The path is recorded in order only the first time it appears, so later updates
            // change the counts without reordering the list in the UI.
            if (!_folders.ContainsKey(path)) _folderOrder.Add(path);
            _folders[path] = (done, total);
        }
    }

    public void Log(string text)
    {
        lock (_lock)
        {
            _log.Enqueue(new JobLogLineDto(DateTimeOffset.UtcNow, text));
            while (_log.Count > MaxLogLines) _log.Dequeue();
        }
    }

    // ---- Pause / resume ---------------------------------------------------------------

    /// <summary>True while the customer has asked the job to stop advancing.</summary>
    public bool IsPaused { get { lock (_lock) return _paused; } }

    /// <summary>Asks the job to stop advancing until <see cref="Resume"/> is called. Ignored once the
    /// job has finished. Returns whether the job was running when the request arrived.</summary>
    public bool Pause()
    {
        lock (_lock)
        {
            if (_state != "running") return false;
            if (_paused) return true;
            _paused = true;
            // RunContinuationsAsynchronously stops TrySetResult in Resume from running the parked
            // job inline on the thread that resumed it.
            _resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    /// <summary>Lets a paused job carry on. Returns false when the job is no longer running, so the
    /// caller can tell "resumed" apart from "nothing to resume".</summary>
    public bool Resume()
    {
        TaskCompletionSource? waiter;
        lock (_lock)
        {
            // When the job is not paused this reports whether it is still running, so resuming a
            // running job that was never paused still returns true.
            if (!_paused) return _state == "running";
            _paused = false;
            waiter = _resume;
            _resume = null;
        }
        // Outside the lock: a continuation that runs right away may take the lock again.
        waiter?.TrySetResult();
        return true;
    }

    /// <summary>Parks the background task for as long as the job stays paused, and returns as soon as
    /// it is resumed or cancelled. Call at a point where doing nothing for an unbounded time is
    /// acceptable — between blocks — not in the middle of transferring a message.</summary>
    internal async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        Task? wait;
        // The task is captured under the lock and awaited outside it. A Resume that happens in
        // between completes this same task, so no wake-up is lost.
        lock (_lock) wait = _paused ? _resume?.Task : null;
        if (wait is null) return;
        Log("Em pausa");
        // When ct is cancelled this throws OperationCanceledException, which the task in
        // JobManager.Start records as a cancellation.
        await wait.WaitAsync(ct).ConfigureAwait(false);
        Log("Retomado");
    }

    public void SetCounts(int copied, int deleted, int failed) { lock (_lock) { _copied = copied; _deleted = deleted; _failed = failed; } }
    internal void SetPartialResult(object? result) { lock (_lock) _result = result; }

    public void Cancel()
    {
        // The order matters. The token must already be cancelled when Resume wakes the parked
        // task, otherwise the task would carry on working.
        Cts.Cancel();
        // A paused task is parked on its resume source and must observe the cancellation too.
        Resume();
    }

    internal void Complete(object? result)
    {
        lock (_lock)
        {
            if (_state != "running") return;
            // A cancelled job that still returned a result counts as completed, so partial output
            // is kept and shown instead of being reported as cancelled.
            _state = Cts.IsCancellationRequested && result is null ? "cancelled" : "completed";
            _result = result;
            _finishedAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Like Complete and MarkCancelled, this only acts while the job is running, so the first
    /// terminal state wins and later calls are ignored.
    /// </summary>
    internal void Fail(string error) { lock (_lock) { if (_state != "running") return; _state = "failed"; _error = error; _finishedAt = DateTimeOffset.UtcNow; } }

    internal void MarkCancelled()
    {
        lock (_lock)
        {
            if (_state != "running") return;
            _state = "cancelled"; _phase = "Cancelado"; _paused = false; _finishedAt = DateTimeOffset.UtcNow;
        }
    }

    // Extrapolates a time remaining from the overall fraction done versus the elapsed wall
    // time. Only meaningful while the job is making progress; null tells the UI to hide it
    // rather than guess.
    private int? EtaSeconds()
    {
        // Called from Snapshot with _lock held, so it reads fields directly. It returns null
        // before any folder reports and when nothing or everything is done.
        if (_state != "running" || _folders.Count == 0) return null;
        var done = _folders.Values.Sum(f => f.done);
        var total = _folders.Values.Sum(f => f.total);
        if (done <= 0 || total <= done) return null;
        var elapsed = (DateTimeOffset.UtcNow - StartedAt).TotalSeconds;
        // For example, 120 s elapsed with 40 of 200 done gives 120/40 × 160 = 480 s. Capping at
        // int.MaxValue keeps very slow early rates from overflowing the cast.
        return (int)Math.Min(int.MaxValue, Math.Ceiling(elapsed / done * (total - done)));
    }

    public JobDto Snapshot()
    {
        lock (_lock)
        {
            var folders = _folderOrder.Select(p => new JobFolderProgressDto(p, _folders[p].done, _folders[p].total)).ToList();
            return new JobDto(
                Id, AccountId, Kind, _state, StartedAt, _finishedAt,
                new JobProgressDto(_phase, _folder, _done, _total, _copied, _deleted, _failed,
                    _step, _block, _blocks, _blockMessages,
                    folders, EtaSeconds(), _paused && _state == "running", _log.ToList()),
                _state == "running" ? null : _result, _error, AccountName, ArchiveName);
        }
    }
}

public sealed class JobManager
{
    // How many finished jobs to keep for the status API before forgetting the oldest.
    private const int KeepFinished = 20;

    private readonly object _gate = new();
    private readonly Dictionary<string, Job> _jobs = new();

    public Job Start(string accountId, string kind, Func<Job, CancellationToken, Task<object?>> work,
        string? accountName = null, string? archiveName = null)
    {
        Job job;
        lock (_gate)
        {
            // The check and the insert happen under one lock, so two concurrent starts for the
            // same account cannot both get through. The loser receives 409.
            if (_jobs.Values.Any(j => j.AccountId == accountId && j.IsRunning))
                throw new ApiException(409, "Já existe uma tarefa em curso para esta conta. Aguarde ou cancele-a.");
            job = new Job(accountId, kind) { AccountName = accountName, ArchiveName = archiveName };
            _jobs[job.Id] = job;
            // Pruning happens only when a job starts, so finished jobs beyond the limit stay in
            // memory until the next start.
            Prune();
        }
        // Every exception is caught inside the task and recorded on the job.
        _ = Task.Run(async () =>
        {
            try { var result = await work(job, job.Cts.Token).ConfigureAwait(false); job.Complete(result); }
            // Only the job's own token makes it cancelled; a timeout inside the work is a failure.
            catch (OperationCanceledException) when (job.Cts.IsCancellationRequested) { job.MarkCancelled(); }
            catch (Exception ex) { job.Fail(ErrorMessages.Friendly(ex)); }
        });
        return job;
    }

    public Job? Get(string id) { lock (_gate) return _jobs.TryGetValue(id, out var j) ? j : null; }

    /// <summary>True when any job for the account is still running, i.e. has not yet finished.</summary>
    public bool HasRunning(string accountId) { lock (_gate) return _jobs.Values.Any(j => j.AccountId == accountId && j.IsRunning); }

    /// <summary>A short plain-language list of what is still running, or null when nothing is.</summary>
    public string? RunningSummary()
    {
        List<Job> running;
        lock (_gate) running = _jobs.Values.Where(j => j.IsRunning).OrderBy(j => j.StartedAt).ToList();
        if (running.Count == 0) return null;
        return string.Join(", ", running.Select(j =>
            string.IsNullOrEmpty(j.AccountName) ? KindLabel(j.Kind) : KindLabel(j.Kind) + " " + j.AccountName));
    }

    /// <summary>Asks every running job to stop and waits a little for them to do so, returning
    /// early once none remain. Used when the application is quitting so an archive in progress
    /// is not left half-written — it is cancelled cleanly instead.</summary>
    public void CancelAllAndWait(TimeSpan timeout)
    {
        List<Job> running;
        lock (_gate) running = _jobs.Values.Where(j => j.IsRunning).ToList();
        foreach (var j in running) j.Cancel();
        var deadline = DateTime.UtcNow + timeout;
        while (running.Any(j => j.IsRunning) && DateTime.UtcNow < deadline) Thread.Sleep(50);
    }

    public IReadOnlyList<JobDto> List()
    {
        List<Job> jobs;
        lock (_gate) jobs = _jobs.Values.ToList();
        return jobs.OrderByDescending(j => j.StartedAt).Select(j => j.Snapshot()).ToList();
    }

    // Keeps all running jobs plus the most recent KeepFinished finished ones.
    private void Prune()
    {
        // Running jobs are never removed, so the dictionary can hold more than KeepFinished
        // entries while many jobs run at once.
        var finished = _jobs.Values.Where(j => !j.IsRunning).OrderByDescending(j => j.StartedAt).ToList();
        foreach (var old in finished.Skip(KeepFinished))
            _jobs.Remove(old.Id);
    }

    /// <summary>
    /// An unknown kind is shown as its raw string rather than as an error.
    /// </summary>
    internal static string KindLabel(string kind) => kind switch
    {
        "archive" => "Arquivar",
        "restore" => "Restaurar",
        "export" => "Exportar",
        "backup" => "Cópia de segurança",
        "backup-restore" => "Restaurar cópia",
        "sync" => "Sincronizar",
        "verify" => "Verificar",
        "snapshot" => "Instantâneo",
        "plan" => "Pré-visualizar",
        _ => kind,
    };
}
