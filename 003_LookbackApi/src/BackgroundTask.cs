using Lookback.Core.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lookback.Api;

/// <summary>
/// The Windows background task: a scheduled task that runs <c>Lookback --run-due</c>, so rules and
/// backup targets keep firing after the tray closes.
///
/// <para>
/// It is created on demand — once there is a schedule — not unconditionally, so installing the app
/// never adds the task by itself. The choice to not have one at all is remembered
/// (<see cref="DisabledSetting"/>) so a reconcile never silently puts it back.
/// </para>
/// </summary>
public sealed class BackgroundTaskManager
{
    /// <summary>The setting that records the user opted out.</summary>
    public const string DisabledSetting = "backgroundTaskDisabled";

    private readonly AppServices _s;
    private readonly object _gate = new();
    private string? _error;

    internal BackgroundTaskManager(AppServices services) => _s = services;

    internal ILogger? Log { get; set; }

    private IScheduledTaskService Service => _s.Options.ScheduledTasks;

    /// <summary>Whether the OS will take a task at all.</summary>
    public bool Supported => Service?.IsSupported ?? false;

    /// <summary>
    /// The executable falls back to the running process, then to an empty string. With an empty
    /// path, Matches can never succeed against a real task command.
    /// </summary>
    private string ExePath =>
        _s.Options.BackgroundTaskExe
        ?? Environment.ProcessPath
        ?? string.Empty;

    /// <summary>
    /// The arguments the task launches the app with. <c>--home</c> is included only when an
    /// explicit home was given: launched bare, the app resolves its own data directory.
    /// </summary>
    public static string BuildArguments(string? home) =>
        string.IsNullOrWhiteSpace(home) ? "--run-due" : $"--run-due --home \"{home}\"";

    /// <summary>
    /// The argument string is built from the configured home each time, so changing the home makes
    /// the next reconcile re-point an enabled task.
    /// </summary>
    private string ExpectedArguments => BuildArguments(_s.Options.BackgroundTaskHome);

    /// <summary>Whether the user has opted out of having the task at all.</summary>
    public bool DisabledByUser =>
        _s.WithConfig(static c => c.GetSetting(DisabledSetting)) == "1";

    /// <summary>
    /// Whether the task has anything to do: at least one enabled rule or backup target still on a
    /// schedule (see <see cref="IsScheduled"/>).
    /// </summary>
    public bool HasSchedules() => _s.WithConfig(static c =>
        c.ListAllRules().Any(static r => r.Enabled && IsScheduled(r.Schedule))
        || c.ListBackupTargets().Any(static t => t.Enabled && IsScheduled(t.Schedule)));

    /// <summary>The task as the user sees it — its real enabled state, not just whether it exists.</summary>
    public BackgroundTaskDto GetStatus()
    {
        lock (_gate)
        {
            var userOff = DisabledByUser;
            var hasSchedules = HasSchedules();
            if (!Supported)
                return new BackgroundTaskDto(false, false, false, userOff, null, null, null, hasSchedules, null);
            ScheduledTaskInfo? info = null;
            // A failed query replaces the error from the last change only in this response; _error
            // itself is left as it was.
            var error = _error;
            try { info = Service.Query(); }
            catch (Exception ex)
            {
                Log?.LogWarning(ex, "Não foi possível consultar a tarefa agendada do Windows");
                error = Describe(ex);
            }
            return new BackgroundTaskDto(true,
                info?.Enabled == true, info != null, userOff, info?.Command,
                info?.LastRunAt, info?.NextRunAt, hasSchedules, error);
        }
    }

    /// <summary>
    /// The user's own switch: records the choice, then creates or removes the task to match.
    /// </summary>
    public BackgroundTaskDto SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            // The choice is saved before the task is touched and is kept even when creating or
            // deleting the task fails. A null value clears the opt-out, and only "1" counts as
            // opted out.
            _s.WithConfig(c => c.SetSetting(DisabledSetting, enabled ? null : "1"));
            if (Supported)
            {
                try
                {
                    if (enabled) Service.CreateOrUpdate(ExePath, ExpectedArguments);
                    else Service.Delete();
                    _error = null;
                    Log?.LogInformation("Tarefa em segundo plano do Windows {State}", enabled ? "criada" : "removida");
                }
                catch (Exception ex)
                {
                    Log?.LogError(ex, "Falha ao {Action} a tarefa agendada do Windows", enabled ? "criar" : "remover");
                    _error = Describe(ex);
                }
            }
        }
        // Status is read after the lock is released; the lock is not reentrant across this call,
        // so taking it again here is a separate acquisition.
        return GetStatus();
    }

    /// <summary>
    /// Make the task match what the user has: created or re-pointed once there are schedules (and
    /// they haven't declined), left alone otherwise.
    /// </summary>
    /// <param name="removeIfUnneeded">
    /// Remove it when the last schedule goes away.
    /// </param>
    public void Reconcile(bool removeIfUnneeded)
    {
        // Supported is checked before the lock so that unsupported systems never take it.
        if (!Supported) return;
        lock (_gate)
        {
            try
            {
                // The opt-out is checked inside the try and under the lock, so a SetEnabled
                // running at the same time cannot interleave with a reconcile.
                if (DisabledByUser) return; // The user has opted out; respect it.
                var want = HasSchedules();
                var info = Service.Query();
                if (want)
                {
                    // Only a task that is both enabled and stale gets re-pointed, and a missing
                    // one gets created. A task the user has disabled outside the app stays as it
                    // is, even when it points at another executable or other arguments.
                    if (info == null || (info.Enabled && !Matches(info)))
                    {
                        Service.CreateOrUpdate(ExePath, ExpectedArguments);
                        Log?.LogInformation(info == null
                            ? "Tarefa em segundo plano do Windows criada"
                            : "Tarefa em segundo plano do Windows atualizada (apontava para {Old})",
                            info?.Command);
                    }
                }
                else if (removeIfUnneeded && info != null)
                {
                    Service.Delete();
                    Log?.LogInformation("Tarefa em segundo plano do Windows removida (já não há horários)");
                }
                // The error is cleared only after a full pass with no exception, including a pass
                // that changed nothing.
                _error = null;
            }
            catch (Exception ex)
            {
                Log?.LogError(ex, "Falha ao gerir a tarefa agendada do Windows");
                _error = Describe(ex);
            }
        }
    }

    /// <summary>
    /// Whether an existing task already launches what this instance would: the same executable,
    /// with the same arguments.
    /// </summary>
    private bool Matches(ScheduledTaskInfo info) =>
        string.Equals(info.Command.Trim().Trim('"'), ExePath, StringComparison.OrdinalIgnoreCase)
        && string.Equals(info.Arguments.Trim(), ExpectedArguments, StringComparison.OrdinalIgnoreCase);

    private static string Describe(Exception ex) =>
        "Não foi possível configurar a tarefa do Windows: " + ex.Message.Trim();

    /// <summary>Whether a schedule fires on its own: any known kind past the first.</summary>
    internal static bool IsScheduled(string schedule) =>
        Array.IndexOf(Schedule.Kinds, schedule) > 0;
}

/// <summary>
/// HTTP surface for the background task.
/// </summary>
internal static class BackgroundTaskRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/background-task", (AppServices s) => Results.Ok(s.BackgroundTask.GetStatus()));
        app.MapPost("/api/background-task", (AppServices s, BackgroundTaskInput input) =>
            Results.Ok(s.BackgroundTask.SetEnabled(input.Enabled)));

        // A saved schedule needs the task — and removing the last one should take it back off.
        app.Use(async (ctx, next) =>
        {
            var req = ctx.Request;
            var path = req.Path;
            // Any method other than GET, HEAD or OPTIONS counts as a change, so PUT, PATCH and
            // DELETE all trigger a reconcile.
            var mutating = !HttpMethods.IsGet(req.Method) && !HttpMethods.IsHead(req.Method)
                           && !HttpMethods.IsOptions(req.Method);
            // Account edits count as well, because changing or deleting an account can change
            // which rules or targets are still enabled and scheduled.
            if (mutating && (path.StartsWithSegments("/api/rules")
                             || path.StartsWithSegments("/api/backup-targets")
                             || path.StartsWithSegments("/api/accounts")))
            {
                // The reconcile runs as the response is about to start, after the handler has
                // saved its change. It runs only for status codes below 300, so a rejected or
                // failed edit never creates or removes the task.
                ctx.Response.OnStarting(() =>
                {
                    // Reconcile catches its own exceptions and keeps them in _error, so a task
                    // failure never turns a successful save into an error response.
                    if (ctx.Response.StatusCode < 300)
                        ctx.RequestServices.GetRequiredService<AppServices>().BackgroundTask.Reconcile(removeIfUnneeded: true);
                    return Task.CompletedTask;
                });
            }
            await next();
        });
    }
}

/// <summary>The task's state, for the tray and Settings.</summary>
public sealed record BackgroundTaskDto(
    bool Supported,
    bool Enabled,
    bool Exists,
    bool DisabledByUser,
    string? Path,
    DateTimeOffset? LastRunAt,
    DateTimeOffset? NextRunAt,
    bool HasSchedules,
    string? Error);

/// <summary>Turn the background task on or off.</summary>
public sealed record BackgroundTaskInput(bool Enabled);
