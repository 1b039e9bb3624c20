using Lookback.Core.Config;
using Microsoft.Extensions.Logging;

namespace Lookback.Api;

/// <summary>Tarefas agendadas a correr dentro da aplicação. De minuto a minuto confronta-se com a hora: uma
/// regra recorrente ou uma cópia vencidas arrancam por sua própria iniciativa, sem abrir nenhum ecrã.</summary>
public sealed class BackgroundScheduler : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly AppServices _s;
    private ILogger? _log;
    private Timer? _timer;
    private bool _ticking;
    private readonly object _gate = new();

    /// <summary>Última tentativa de sincronização agendada por conta.</summary>
    private readonly Dictionary<string, DateTimeOffset> _lastSyncAttempt = [];

    internal BackgroundScheduler(AppServices services, ILogger? log = null)
    {
        _s = services;
        _log = log;
    }

    /// <summary>O registo de operação pode chegar depois de o relógio ser construído.</summary>
    internal ILogger? Log { set => _log = value; }

    /// <summary>Arranca o relógio — 20 segundos depois, para dar ao servidor tempo de subir, e depois de minuto
    /// a minuto.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // The ??= keeps a second Start from creating another timer.
            _timer ??= new Timer(_ => SafeTick(), null, TimeSpan.FromSeconds(20), Interval);
        }
    }

    private void SafeTick()
    {
        lock (_gate)
        {
            // A tick still running when the timer fires again is skipped, not queued, so ticks
            // never overlap.
            if (_ticking)
            {
                return;
            }
            _ticking = true;
        }
        try
        {
            var now = _s.Now;
            Tick(now);
            TickSync(now);
        }
        catch (Exception e)
        {
            _log?.LogError(e, "Falha ao verificar as tarefas agendadas");
        }
        finally
        {
            lock (_gate)
            {
                _ticking = false;
            }
        }
    }

    /// <summary>Um percurso pelas tarefas — a parte de relógio, devolvendo os números das tarefas que abriram.</summary>
    public IReadOnlyList<string> Tick(DateTimeOffset now)
    {
        var started = new List<string>();
        started.AddRange(RunDueRules(now));
        started.AddRange(RunDueBackups(now));
        return started;
    }

    /// <summary>As contas do arquivo que pedem ir ao servidor sozinhas — a sincronização online de fundo.
    /// Com a opção activa, uma conta nunca sincronizada arranca depressa, para o arquivo aparecer sem tocar em nada.</summary>
    public IReadOnlyList<string> TickSync(DateTimeOffset now)
    {
        var started = new List<string>();
        var onOpen = _s.SyncOnOpen;
        var every = _s.SyncEveryMinutes;
        // With both options off there is nothing to schedule, and no account is even listed.
        if (!onOpen && every <= 0)
        {
            return started;
        }
        foreach (var acc in _s.WithConfig(c => c.ListAccounts()))
        {
            // Accounts in the "auth" status are skipped on every tick.
            if (acc.Status == "auth")
            {
                continue;
            }
            DateTimeOffset last;
            bool first;
            lock (_gate)
            {
                first = !_lastSyncAttempt.TryGetValue(acc.Id, out last);
            }
            // A never-seen account syncs at once only when SyncOnOpen is set; otherwise it needs
            // SyncEveryMinutes since the last attempt, e.g. every=15 and last at 10:00 makes it
            // due from 10:15.
            if (!(first ? onOpen : every > 0 && now - last >= TimeSpan.FromMinutes(every)))
            {
                if (first)
                {
                    // Recording the first sighting starts the interval clock, so without
                    // SyncOnOpen an account first syncs one full interval after it is first seen.
                    lock (_gate)
                    {
                        _lastSyncAttempt[acc.Id] = now;
                    }
                }
                continue;
            }
            if (_s.Jobs.HasRunning(acc.Id))
            {
                continue;
            }
            var m365 = string.Equals(acc.Kind, "m365", StringComparison.OrdinalIgnoreCase);
            // The secret check is skipped when a connector is configured.
            if (_s.Options.Connector is null && _s.Secrets.Get(m365 ? M365Accounts.SecretKey(acc.Id) : AppServices.SecretKey(acc)) is null)
            {
                continue; // segredo em falta — nem tenta
            }
            try
            {
                var captured = acc;
                var job = _s.Jobs.Start(acc.Id, "sync", (j, ct) => TaskRunners.SyncAsync(_s, captured, j, ct), acc.Name);
                // The attempt time is only updated after the job starts, so a failed start is
                // retried next minute.
                lock (_gate)
                {
                    _lastSyncAttempt[acc.Id] = now;
                }
                _log?.LogInformation("Sincronização online de {Account} arrancou por agendamento", acc.Name);
                started.Add(job.Id);
            }
            catch (ApiException)
            {
                // a conta acabou de arrancar outra operação — fica para o minuto seguinte
            }
        }
        return started;
    }

    private IEnumerable<string> RunDueRules(DateTimeOffset now)
    {
        var rules = _s.WithConfig(c => c.ListAllRules());
        foreach (var rule in rules)
        {
            // Disabled rules and rules not yet due are ignored; Schedule.IsDue decides from the
            // schedule, hour, day, last run and creation time.
            if (!rule.Enabled || !Schedule.IsDue(rule.Schedule, rule.RunHour, rule.RunDay, rule.LastRunAt, rule.CreatedAt, now))
            {
                continue;
            }
            var acc = _s.WithConfig(c => c.GetAccount(rule.AccountId));
            if (acc is null || _s.Jobs.HasRunning(acc.Id))
            {
                continue; // a conta desapareceu, ou está ocupada — fica para o minuto seguinte
            }
            // A missing archive file is recorded as a failed run, which also stamps the run time.
            if (!File.Exists(acc.ArchivePath))
            {
                _s.WithConfig(c => c.RecordRuleRun(rule.Id, _s.Now, "failed", "O ficheiro de arquivo não existe: " + acc.ArchivePath));
                continue;
            }
            Job job;
            try
            {
                var captured = rule;
                job = _s.Jobs.Start(acc.Id, "archive", (j, ct) => Rules.RunAsync(_s, acc, captured, j, ct, false));
            }
            catch (ApiException)
            {
                continue;
            }
            _log?.LogInformation("Regra '{Rule}' ({Account}) arrancou por agendamento", rule.Name, acc.Name);
            // This is a lazy iterator: rules are only started as Tick enumerates it through
            // AddRange.
            yield return job.Id;
        }
    }

    private IEnumerable<string> RunDueBackups(DateTimeOffset now)
    {
        var targets = _s.WithConfig(c => c.ListBackupTargets());
        foreach (var t in targets)
        {
            if (!t.Enabled || !Schedule.IsDue(t.Schedule, t.RunHour, t.RunDay, t.LastRunAt, t.CreatedAt, now))
            {
                continue;
            }
            // Backups use their own job key, so they run independently of account jobs.
            if (_s.Jobs.HasRunning(Backups.JobKey(t.Id)))
            {
                continue;
            }
            Job job;
            try
            {
                var captured = t;
                job = _s.Jobs.Start(Backups.JobKey(t.Id), "backup", (j, ct) => Backups.RunAsync(_s, captured, j, ct));
            }
            catch (ApiException)
            {
                continue;
            }
            _log?.LogInformation("Cópia '{Target}' arrancou por agendamento", t.Name);
            yield return job.Id;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
