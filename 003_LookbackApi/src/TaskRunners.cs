/*
 * Runs the long tasks that the web client starts for one mail account: planning and running
 * archive passes, archiving by year, syncing the online cache, restoring, exporting, verifying and
 * snapshotting archives. Each runner writes phases, counts and log lines into the Job it receives
 * and returns a DTO as that job's result. Archive runs go through GuardedAsync, which runs the
 * engine once. When enabled backup targets require it, GuardedAsync instead runs a non-deleting
 * pass, then those backups, then a deleting pass, and merges the two reports. Restore and export
 * share ResolveSources, which turns one of several source descriptions into ArchivedRef values
 * over an opened ArchiveSet; the Check methods validate input before a task starts.
 */
namespace Lookback.Api;

using Lookback.Core;
using Lookback.Core.Archiving;
using Lookback.Core.Backup;
using Lookback.Core.Config;
using Lookback.Core.Export;
using Lookback.Core.Mail;
using Lookback.Core.Online;
using Lookback.Core.Restore;
using Lookback.Core.Search;
using Lookback.Core.Storage;

/// <summary>
/// Executa as tarefas pedidas pelo cliente web (arquivar, restaurar, exportar, verificar,
/// sincronizar). Cada método regista o progresso na tarefa, para a interface o mostrar.
/// </summary>
internal static class TaskRunners
{
    /// <summary>Converte o pedido JSON do arquivo no pedido do motor.</summary>
    internal static ArchiveJob ToArchiveJob(ArchiveRequest req, bool dryRun) => new()
    {
        Folders = req.Folders is { Length: > 0 } ? req.Folders : ["*"],
        ExcludeFolders = req.Exclude ?? [],
        IncludeSubfolders = req.IncludeSubfolders,
        OlderThan = req.OlderThan,
        SkipFlagged = req.SkipFlagged,
        SkipUnread = req.SkipUnread,
        BlockSize = Math.Clamp(req.BlockSize ?? 200, 1, 1000),
        DeleteAfterVerify = req.DeleteAfterVerify ?? true,
        DryRun = dryRun,
        OnlyUids = req.Uids is { Length: > 0 } ? req.Uids : null,
    };

    /// <summary>
    /// Resolve o arquivo de destino: um novo (criado só quando a tarefa corre) ou um
    /// existente. Criar um arquivo com o nome de outro que já exista na conta é recusado.
    /// </summary>
    internal static ArchiveDest ResolveDest(AppServices s, AccountConfig acc, ArchiveRequest req)
    {
        // A non-null Uids means the request targets specific messages. An explicit empty array is
        // rejected here, although ToArchiveJob would turn it into null, which means no UID filter.
        if (req.Uids is not null)
        {
            if (req.Uids.Length == 0) throw new ApiException(400, "Indique pelo menos uma mensagem (uids).");
            // Specific UIDs only make sense inside one folder, so the folder list must hold
            // exactly one entry and that entry must not be the "*" wildcard, which ToArchiveJob
            // also uses when no folders are given.
            if (req.Folders is not { Length: 1 } || req.Folders[0] == "*")
                throw new ApiException(400, "Para arquivar mensagens concretas indique exatamente uma pasta.");
        }
        // A non-blank new name takes precedence over ArchiveId. Only the name is recorded here;
        // the archive itself is created by Materialise when a run starts, and a plan never creates
        // it.
        if (!string.IsNullOrWhiteSpace(req.NewArchiveName))
        {
            var name = req.NewArchiveName.Trim();
            // The check uses the trimmed name and ignores case, so a request for " old " collides
            // with an existing archive named "Old".
            if (s.GetArchives(acc).Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(409, $"Já existe um arquivo chamado '{name}' nesta conta.");
            return new ArchiveDest(name, null);
        }
        // Without a new name, the existing archive is looked up by ArchiveId and its config is
        // kept in the destination. A non-null Config is how PlanAsync and Materialise tell an
        // existing archive from a new one.
        var cfg = s.GetArchive(acc, req.ArchiveId);
        return new ArchiveDest(cfg.Name, cfg);
    }

    /// <summary>
    /// Creates the archive only when the destination has no config yet. ArchiveAsync calls this
    /// after ConnectAsync, so a connection attempt that throws leaves no new archive behind.
    /// </summary>
    private static ArchiveConfig Materialise(AppServices s, AccountConfig acc, ArchiveDest dest)
        => dest.Config ?? s.CreateArchive(acc, dest.Name);

    /// <summary>Planeia sem alterar nada: analisa cada pasta e reporta o que seria feito.</summary>
    public static async Task<object> PlanAsync(AppServices s, AccountConfig acc,
        ArchiveRequest req, ArchiveDest dest, Job job, CancellationToken ct)
    {
        job.SetPhase("A ligar ao servidor…");
        await using var server = await s.ConnectAsync(acc, ct);
        // A destination that does not exist yet has no store to open. The two false arguments are
        // the create and checkpointOnDispose flags, which RunEngineAsync passes by name.
        var store = dest.Config is null ? null : s.OpenStore(acc, dest.Config, false, false);
        try
        {
            // Planning still runs for a new archive: the planner gets a NullArchiveStore in place
            // of a real store.
            IArchiveStore dryStore = store is null ? new NullArchiveStore() : store;
            // During planning, progress is reported per block: the block index out of the folder's
            // total number of blocks.
            var progress = new InlineProgress<ArchiveProgress>(p =>
                job.SetPhase($"A analisar {p.Folder}", p.Folder, p.BlockIndex, p.BlocksTotal));
            var plan = await ArchivePlanner.PlanAsync(server, dryStore,
                ToArchiveJob(req, dryRun: true), progress, ct);
            // The plan is flattened into the response together with dest.Name, so the client sees
            // the target name even when that archive has not been created yet.
            return new PlanResultDto(
                [.. plan.Folders.Select(f => new PlanFolderDto(
                    f.Path, f.Considered, f.AlreadyArchived, f.ToCopy, f.Bytes, f.ToDelete))],
                plan.TotalConsidered, plan.TotalAlreadyArchived, plan.TotalToCopy, plan.TotalBytes,
                plan.SupportsSafeDelete, [.. plan.Warnings], dest.Name, plan.TotalToDelete);
        }
        finally { store?.Dispose(); }
    }

    /// <summary>Arquiva no arquivo de destino, com as cópias de segurança exigidas antes de apagar.</summary>
    public static async Task<object> ArchiveAsync(AppServices s, AccountConfig acc,
        ArchiveRequest req, Job job, CancellationToken ct, ArchiveDest? dest = null)
    {
        // A caller that has already validated the destination can pass it in; otherwise it is
        // resolved here, and a validation error surfaces as the task's failure.
        dest ??= ResolveDest(s, acc, req);
        job.ArchiveName = dest.Name;
        job.SetPhase("A ligar ao servidor…");
        job.Log("A ligar ao servidor…");
        await using var server = await s.ConnectAsync(acc, ct);
        var target = Materialise(s, acc, dest);
        // The lambda uses r, the request that GuardedAsync passes to each pass, rather than req.
        // Under guards, the first pass therefore runs with DeleteAfterVerify false and the second
        // with the original value. The target is resolved once, so both passes write to the same
        // archive.
        return await GuardedAsync(s, acc, req, job, ct,
            (r, report) => RunEngineAsync(s, acc, target, server, ToArchiveJob(r, dryRun: false), job, report, ct));
    }

    /// <summary>
    /// Arquiva cada ano num arquivo seu («Arquivo AAAA»), criado se ainda não existir.
    /// Os anos a arquivar são escolhidos pelo planeador.
    /// </summary>
    public static async Task<object> ArchiveYearlyAsync(AppServices s, AccountConfig acc,
        ArchiveRequest req, Job job, CancellationToken ct)
    {
        job.SetPhase("A ligar ao servidor…");
        job.Log("A ligar ao servidor…");
        await using var server = await s.ConnectAsync(acc, ct);
        // RunYearly is the pass handed to GuardedAsync and shares this connection. Under guards it
        // runs twice, so eligible years are computed again for the deleting pass.
        return await GuardedAsync(s, acc, req, job, ct, RunYearly);

        async Task RunYearly(ArchiveRequest r, ArchiveReport report)
        {
            job.SetPhase("A analisar as mensagens…");
            // The planner chooses the years once per pass, from the same job settings; each year
            // then gets its own engine run.
            var years = await ArchivePlanner.EligibleYearsAsync(server, ToArchiveJob(r, dryRun: false), ct);
            foreach (var year in years)
            {
                ct.ThrowIfCancellationRequested();
                // The invariant culture keeps the name locale-independent, for example "Arquivo
                // 2019".
                var name = "Arquivo " + year.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The lookup ignores case and creates an archive only when none matches. The
                // second guarded pass, or a later run, therefore reuses the archive made earlier.
                var cfg = s.GetArchives(acc).FirstOrDefault(a =>
                             string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                          ?? s.CreateArchive(acc, name);
                job.ArchiveName = name;
                job.Log($"{name}: mensagens de {year}");
                // Each year starts at 1 January 00:00 UTC.
                var from = new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero);
                // The upper bound is the start of the next year unless the request's OlderThan is
                // earlier. For example, for year 2019 with OlderThan 2019-06-30, the bounds are
                // 2019-01-01 and 2019-06-30; without that cap the upper bound is 2020-01-01.
                var ejob = ToArchiveJob(r, dryRun: false) with
                {
                    NotBefore = from,
                    OlderThan = r.OlderThan is { } cap && cap < from.AddYears(1)
                        ? r.OlderThan.Value : from.AddYears(1),
                };
                // Every year writes into the same report, so a folder can show up once per year.
                // ToDto groups these entries by path and sums them.
                await RunEngineAsync(s, acc, cfg, server, ejob, job, report, ct);
            }
            // With one year the job shows that year's archive name; with several it shows a
            // general label. With no years the name is left as it was.
            if (years.Count > 0)
                job.ArchiveName = years.Count == 1
                    ? "Arquivo " + years[0].ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "Um arquivo por ano";
        }
    }

    /// <summary>
    /// Só apaga no servidor depois de confirmadas as cópias de segurança exigidas: arquiva
    /// sem apagar, copia, e só então apaga o que está arquivado e verificado. Se a cópia
    /// falhar, nada é apagado no servidor.
    /// </summary>
    private static async Task<ArchiveResultDto> GuardedAsync(AppServices s, AccountConfig acc,
        ArchiveRequest req, Job job, CancellationToken ct,
        Func<ArchiveRequest, ArchiveReport, Task> pass)
    {
        // Deleting defaults to true, the same default ToArchiveJob uses. When nothing is deleted
        // there is nothing to guard, and no backup targets are read.
        var wantDelete = req.DeleteAfterVerify ?? true;
        // Guards are backup targets that are both enabled and marked as required before delete.
        var guards = wantDelete
            ? s.WithConfig(c => c.ListBackupTargets()).Where(t => t.Enabled && t.RequireBeforeDelete).ToList()
            : [];
        var report = new ArchiveReport();
        // Collects the IDs of the targets run as guards. The set is handed to
        // Backups.RunAfterArchive at the end.
        var ran = new HashSet<string>(StringComparer.Ordinal);
        // The deleting pass of a guarded run, once it starts; its deletions belong in a partial result.
        ArchiveReport? second = null;
        ArchiveResultDto result;
        try
        {
            // With no guards, a single pass runs with the request unchanged, deleting or not as
            // requested.
            if (guards.Count == 0)
            {
                await pass(req, report);
                result = ToDto(report);
            }
            else
            {
                job.Log("Há cópias de segurança que têm de estar feitas antes de apagar: primeiro arquiva-se, depois copia-se, e só então se apaga no servidor.");
                // The first pass copies but never deletes. Its DTO is taken at once, because the
                // report object is not touched again unless the run is cancelled.
                await pass(req with { DeleteAfterVerify = false }, report);
                var first = ToDto(report);
                // Backups run only after all archiving is done, and deletion waits for their
                // outcome.
                var failures = await RunGuardBackupsAsync(s, acc, guards, job, ct, ran);
                // If any target failed, no deleting pass runs. The failure text is added to the
                // first pass's errors and the result is marked as having problems.
                if (failures.Count > 0)
                {
                    var msg = "A cópia de segurança falhou (" + string.Join("; ", failures)
                        + "). Nada foi apagado no servidor: as mensagens ficaram arquivadas e podem ser apagadas depois de a cópia estar feita.";
                    job.Log(msg);
                    result = first with
                    {
                        Errors = [.. first.Errors, msg],
                        HasProblems = true,
                    };
                }
                else
                {
                    job.Log("Cópias de segurança confirmadas. A apagar no servidor o que está arquivado e verificado…");
                    job.SetPhase("A apagar no servidor…");
                    second = new ArchiveReport();
                    // The second pass uses the original request, so it deletes. It writes into a
                    // fresh report, so its counts stay apart from the first pass and can be
                    // merged.
                    await pass(req, second);
                    result = MergeResults(first, ToDto(second));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation in the first pass or during backups publishes only the first report.
            // Once the deleting pass has started, the two are merged so its deletions appear. The
            // exception is rethrown, so the job still ends as cancelled.
            report.Cancelled = true;
            job.SetPartialResult(second is null ? ToDto(report) : MergeResults(ToDto(report), ToDto(second)));
            throw;
        }
        // Reached only on the non-cancelled path.
        LogSummary(job, result);
        // After-archive backups are triggered only when at least one message was copied.
        if (result.TotalCopied > 0) Backups.RunAfterArchive(s, job, ran);
        return result;
    }

    /// <summary>
    /// Corre, um a um, os destinos de cópia exigidos antes de apagar e devolve as falhas
    /// de cada um.
    /// </summary>
    private static async Task<List<string>> RunGuardBackupsAsync(AppServices s, AccountConfig acc,
        IReadOnlyList<BackupTargetConfig> guards, Job job, CancellationToken ct, ISet<string> ran)
    {
        var failures = new List<string>();
        foreach (var t in guards)
        {
            ct.ThrowIfCancellationRequested();
            // A target that already has a backup running is not waited for. It counts as a
            // failure, so nothing is deleted in this run.
            if (s.Jobs.HasRunning(Backups.JobKey(t.Id)))
            {
                failures.Add($"«{t.Name}»: já há uma cópia em curso neste destino");
                continue;
            }
            job.SetPhase($"A copiar para «{t.Name}» antes de apagar…");
            job.Log($"A copiar para «{t.Name}» antes de apagar…");
            // The ID is added before the run starts, so a target that then fails is still in the
            // set.
            ran.Add(t.Id);
            try
            {
                var outcome = await Backups.RunCoreAsync(s, t, job, ct, acc.Id);
                // A backup that reports it was cancelled is turned into a cancellation exception,
                // so it stops the whole run like the token would, instead of counting as a
                // failure.
                if (outcome.Report.Cancelled) throw new OperationCanceledException(ct);
                if (outcome.Report.Failed > 0)
                {
                    // Only the first account marked not ok supplies the message; "falha
                    // desconhecida" is used when that account has no error text.
                    var err = outcome.Report.Accounts.First(a => !a.Ok).Error ?? "falha desconhecida";
                    failures.Add($"«{t.Name}»: {err}");
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { failures.Add($"«{t.Name}»: {ErrorMessages.Friendly(e)}"); }
        }
        // Any other exception becomes a friendly message and the loop moves on. Every guard is
        // therefore attempted, and all failures are listed together.
        return failures;
    }

    /// <summary>Junta o resultado da passagem antes da cópia com o da passagem que apaga.</summary>
    private static ArchiveResultDto MergeResults(ArchiveResultDto first, ArchiveResultDto second)
    {
        // Folder paths in a DTO built by ToDto are unique because ToDto groups by path, so
        // ToDictionary does not meet duplicate keys here.
        var rest = second.Folders.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var folders = new List<ArchiveFolderResultDto>();
        foreach (var f in first.Folders)
        {
            // Removing the matched entry leaves only the folders that appear solely in the second
            // pass; these are appended at the end. For example, INBOX with 10 copied and 1 failed
            // in the first pass, and 10 deleted and 0 failed in the second, merges to 10 copied,
            // 10 deleted and 1 failed.
            if (rest.Remove(f.Path, out var d))
                folders.Add(f with
                {
                    Deleted = d.Deleted,
                    Failed = f.Failed + d.Failed,
                    Aborted = f.Aborted || d.Aborted,
                    Warnings = [.. f.Warnings.Concat(d.Warnings).Distinct()],
                });
            else folders.Add(f);
        }
        folders.AddRange(rest.Values);
        // The copied and already-archived totals come from the first pass, the deleted total from
        // the second, and the failure totals are summed.
        return new ArchiveResultDto(folders, first.TotalCopied, first.TotalAlreadyArchived,
            second.TotalDeleted, first.TotalFailed + second.TotalFailed,
            [.. first.Errors.Concat(second.Errors)],
            first.HasProblems || second.HasProblems);
    }

    /// <summary>Uma passagem do motor de arquivo, com o progresso e as contagens na tarefa.</summary>
    private static async Task RunEngineAsync(AppServices s, AccountConfig acc, ArchiveConfig target,
        IMailServer server, ArchiveJob ajob, Job job, ArchiveReport report, CancellationToken ct)
    {
        // Archive runs checkpoint the store when it closes, unlike the opens used for planning,
        // verifying and exporting.
        var store = s.OpenStore(acc, target, create: false, checkpointOnDispose: true);
        try
        {
            // The counts come from the shared report. When several runs share one report, as in
            // yearly archiving, the counts are cumulative.
            var progress = new InlineProgress<ArchiveProgress>(p =>
            {
                job.SetPhase($"A arquivar {p.Folder}", p.Folder, p.ProcessedInFolder, p.TotalInFolder);
                job.SetFolderProgress(p.Folder, p.ProcessedInFolder, p.TotalInFolder);
                job.SetCounts(report.TotalCopied, report.TotalDeleted, report.TotalFailed);
            });
            job.SetPhase("A copiar mensagens…");
            await new ArchiveEngine(server, store).RunAsync(ajob, progress, ct, report,
                new JobArchiveObserver(job));
            // Counts are set once more after the engine returns, because the last progress
            // callback can come before the final tallies.
            job.SetCounts(report.TotalCopied, report.TotalDeleted, report.TotalFailed);
        }
        finally { store.Dispose(); }
    }

    private static void LogSummary(Job job, ArchiveResultDto result) => job.Log(
        $"Concluído: {result.TotalCopied} copiadas, {result.TotalAlreadyArchived} já arquivadas, " +
        $"{result.TotalDeleted} apagadas no servidor, {result.TotalFailed} falhas");

    /// <summary>Transfere o relatório do motor para a forma enviável (e estável) da resposta.</summary>
    internal static ArchiveResultDto ToDto(ArchiveReport report) => new(
        [.. report.Folders.GroupBy(f => f.Path, StringComparer.Ordinal).Select(g => new ArchiveFolderResultDto(
            g.Key,
            g.Sum(f => f.Considered),
            g.Sum(f => f.Copied),
            g.Sum(f => f.AlreadyArchived),
            g.Sum(f => f.Deleted),
            g.Sum(f => f.Failed),
            g.Any(f => f.Aborted),
            [.. g.SelectMany(f => f.Warnings).Distinct()]))],
        report.TotalCopied, report.TotalAlreadyArchived, report.TotalDeleted, report.TotalFailed,
        [.. report.Errors], report.HasProblems);

    /// <summary>
    /// Syncs the account's online cache from the server. An unreadable cache is deleted and rebuilt
    /// once. Any other failure is recorded against the account and rethrown. On success the account
    /// status becomes ok or error, depending on folder errors.
    /// </summary>
    public static async Task<object> SyncAsync(AppServices s, AccountConfig acc, Job job, CancellationToken ct)
    {
        job.SetPhase("A ligar ao servidor…");
        job.Log("A ligar ao servidor…");
        OnlineSyncReport report;
        try
        {
            // The connection is disposed when this try block ends, before the account status is
            // written.
            await using var server = await s.ConnectAsync(acc, ct);
            var path = s.OnlineCachePath(acc);
            try { report = await SyncIntoAsync(path, server, job, ct); }
            catch (InvalidDataException)
            {
                // Cache ilegível: apaga-se e volta a sincronizar-se de raiz.
                OnlineCache.DeleteFiles(path);
                // The retry is not protected: if it also fails, the outer catch records that
                // failure on the account.
                report = await SyncIntoAsync(path, server, job, ct);
            }
        }
        catch (OperationCanceledException) { throw; }
        // A falha fica registada no estado da conta.
        catch (Exception e)
        {
            // Cancellation is caught and rethrown just above, so a cancelled sync is never
            // recorded as an account failure.
            s.NoteFailure(acc, e);
            throw;
        }
        // For example, three folder errors produce the status "error" with the note "3 pastas com
        // erro: " followed by the first error.
        var status = report.Errors.Count == 0 ? "ok" : "error";
        var note = report.Errors.Count == 0 ? null
            : $"{report.Errors.Count} pastas com erro: {report.Errors[0]}";
        s.WithConfig(c => c.RecordAccountStatus(acc.Id, status, note, s.Now));
        job.Log($"Sincronizado: {report.Added} novas, {report.Removed} removidas, " +
                $"{report.FlagsUpdated} com flags alteradas");
        return new SyncResultDto(report.Folders, report.Added, report.Removed, report.FlagsUpdated,
            [.. report.Reset], [.. report.Errors]);
    }

    /// <summary>Sincroniza a cache pedida; o chamador sai do bloco antes de a apagar.</summary>
    private static async Task<OnlineSyncReport> SyncIntoAsync(string path, IMailServer server,
        Job job, CancellationToken ct)
    {
        // The using disposes the cache whenever this method exits, including by an exception, so
        // SyncAsync deletes files that are no longer held open.
        using var cache = OnlineCache.Open(path, true);
        var progress = new InlineProgress<OnlineSyncProgress>(p =>
        {
            // A progress report with an empty folder name means the whole sync is done. Named
            // folders update the phase and also add a log line.
            if (p.Folder.Length == 0)
                job.SetPhase("Sincronizado", done: p.FoldersDone, total: p.FoldersTotal);
            else
            {
                job.SetPhase($"A sincronizar {p.Folder}", p.Folder, p.FoldersDone, p.FoldersTotal);
                job.Log($"A sincronizar {p.Folder}");
            }
        });
        return await cache.SyncAsync(server, progress, ct);
    }

    /// <summary>
    /// Resolve as mensagens de origem a partir de <paramref name="items"/>,
    /// <paramref name="ids"/>, <paramref name="folder"/> ou <paramref name="criteria"/>,
    /// por esta ordem; a primeira origem indicada é a usada.
    /// </summary>
    internal static IReadOnlyList<ArchivedRef> ResolveSources(ArchiveSet set, AccountConfig acc,
        long[] ids, string? archiveId, SourceItemInput[]? items, CriteriaInput? criteria,
        SourceFolderInput? folder)
    {
        // Items may point at different archives, because each item carries its own archive ID.
        if (items is { Length: > 0 })
            return [.. items.Select(i => new ArchivedRef(StoreOf(set, i.ArchiveId), i.Id))];
        if (ids is { Length: > 0 })
        {
            // Bare IDs belong to one archive: the given ID, otherwise the archive flagged as
            // current, otherwise the first one configured. With none configured, StoreOf reports a
            // 404.
            var aid = !string.IsNullOrWhiteSpace(archiveId)
                      ? archiveId
                      : set.Configs.FirstOrDefault(c => c.Current)?.Id
                        ?? set.Configs.FirstOrDefault()?.Id;
            var store = StoreOf(set, aid);
            return [.. ids.Select(id => new ArchivedRef(store, id))];
        }
        if (folder is not null)
        {
            var store = StoreOf(set, folder.ArchiveId);
            // A blank path means the whole archive, so no folder filter is set. Take is
            // int.MaxValue so a single call returns every ID.
            var folderCriteria = new SearchCriteria
            {
                Folder = IsAllFolders(folder) ? null : folder.Path.Trim(),
                Skip = 0,
                Take = int.MaxValue,
            };
            return [.. store.FindIds(folderCriteria).Select(id => new ArchivedRef(store, id))];
        }
        if (criteria is not null)
        {
            var crit = Endpoints.ToCriteria(criteria);
            // With no archive ID, every open archive is searched, and an empty set of open
            // archives simply yields no sources. A given ID is trimmed and must match an open
            // archive, otherwise the result is 404.
            var targets = string.IsNullOrWhiteSpace(criteria.ArchiveId)
                ? set.Open
                : [.. set.Open.Where(a => a.Id == criteria.ArchiveId.Trim())];
            if (targets.Count == 0 && !string.IsNullOrWhiteSpace(criteria.ArchiveId))
                throw new ApiException(404, "O arquivo de origem não existe ou o ficheiro falta.");
            return [.. MultiArchiveSearch.FindAll(targets, crit).Select(h => new ArchivedRef(h.Archive.Store, h.Id))];
        }
        throw new ApiException(400, "Indique as mensagens de origem (items, criteria ou folder).");
    }

    /// <summary>
    /// A null ID is looked up as the empty string; any lookup that returns no store becomes a 404.
    /// </summary>
    private static ArchiveStore StoreOf(ArchiveSet set, string? aid)
        => set.Store(aid ?? string.Empty) ?? throw new ApiException(404, "O arquivo de origem não existe ou o ficheiro falta.");

    /// <summary>Pasta de origem que pede o arquivo inteiro, sem nome de pasta.</summary>
    internal static bool IsAllFolders(SourceFolderInput? folder)
        => folder is not null && string.IsNullOrWhiteSpace(folder.Path);

    /// <summary>
    /// Valida a origem por pasta antes de a tarefa começar: o arquivo tem de existir e o
    /// seu ficheiro tem de estar no disco. Sem origem por pasta o resultado é nulo.
    /// </summary>
    internal static ArchiveConfig? CheckFolderSource(AppServices s, AccountConfig acc, SourceFolderInput? folder)
    {
        // A folder source with no archive ID is treated the same as a missing archive.
        if (folder is null) return null;
        if (string.IsNullOrWhiteSpace(folder.ArchiveId))
            throw new ApiException(404, "O arquivo de origem não existe ou o ficheiro falta.");
        ArchiveConfig cfg;
        // Any ApiException from the lookup is replaced by the same 404 message used for a missing
        // file, so the client gets one uniform answer.
        try { cfg = s.GetArchive(acc, folder.ArchiveId); }
        catch (ApiException) { throw new ApiException(404, "O arquivo de origem não existe ou o ficheiro falta."); }
        // The archive must exist both in the config and as a file on disk.
        if (!File.Exists(cfg.Path))
            throw new ApiException(404, "O arquivo de origem não existe ou o ficheiro falta.");
        return cfg;
    }

    /// <summary>
    /// Only folders that hold messages get a file name. The map comes from MboxExporter.FileNames,
    /// built from each folder's path and delimiter, and is the same map the per-folder export uses.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MboxNames(AppServices s, AccountConfig acc,
        ArchiveConfig archive)
    {
        using var store = s.OpenStore(acc, archive, false, false);
        return MboxExporter.FileNames(store.ListFolders()
            .Where(f => f.MessageCount > 0)
            .Select(f => (f.Path, f.Delimiter)));
    }

    /// <summary>Valida o destino do MBOX por pasta antes de correr o trabalho.</summary>
    public static void CheckMboxFolderTarget(AppServices s, AccountConfig acc,
        SourceFolderInput? folder, string outDir)
    {
        // The target must be a directory or not exist yet.
        if (File.Exists(outDir))
            throw new ApiException(409, "O destino tem de ser uma pasta, mas já existe um ficheiro com esse nome: " + outDir);
        // Callers pass a non-null folder here; CheckFolderSource returns null only when the folder
        // is null.
        var archive = CheckFolderSource(s, acc, folder)!;
        // Refuses to run if any file that the export would write already exists in the target
        // directory.
        foreach (var file in MboxNames(s, acc, archive).Values)
            if (File.Exists(Path.Combine(outDir, file)))
                throw new ApiException(409, $"Já existe um ficheiro com o nome «{file}» na pasta de destino: {outDir}");
    }

    /// <summary>Exige uma origem de mensagens; sem ids, só uma de items, criteria ou folder.</summary>
    internal static void CheckSource(long[]? ids, SourceItemInput[]? items, CriteriaInput? criteria,
        SourceFolderInput? folder)
    {
        // Non-empty IDs skip the single-source rule. For example, ids [5] together with criteria
        // passes here, and ResolveSources then uses the IDs because items are empty. If items are
        // also given, the items win.
        var hasIds = ids is { Length: > 0 };
        var otherSources = (items is { Length: > 0 } ? 1 : 0) + (criteria is not null ? 1 : 0) + (folder is not null ? 1 : 0);
        if (!hasIds && otherSources == 0)
            throw new ApiException(400, "Indique as mensagens de origem: items, criteria ou folder.");
        if (!hasIds && otherSources > 1)
            throw new ApiException(400, "Indique só uma origem: items, criteria ou folder.");
    }

    /// <summary>Restaura as mensagens pedidas na conta de destino escolhida pelo utilizador.</summary>
    public static async Task<object> RestoreAsync(AppServices s, AccountConfig acc, AccountConfig dest,
        RestoreRequest req, Job job, CancellationToken ct)
    {
        // The ArchivedRef values hold stores from this set, so they are used only before the set
        // is disposed at the end of the method.
        using var set = s.OpenArchives(acc);
        var sources = ResolveSources(set, acc, req.Ids, req.ArchiveId, req.Items, req.Criteria, req.Folder);
        // Nothing to restore means no server connection is made.
        if (sources.Count == 0)
            return new RestoreResultDto(0, 0, [], 0, 0);
        job.SetPhase("A ligar ao servidor…", total: sources.Count);
        // The connection goes to the destination account, which can differ from the account that
        // owns the archives.
        await using var server = await s.ConnectAsync(dest, ct);
        // Blank folder or prefix values become null after trimming; CreateFolder defaults to true.
        var options = new RestoreOptions
        {
            TargetFolder = string.IsNullOrWhiteSpace(req.TargetFolder) ? null : req.TargetFolder.Trim(),
            TargetPrefix = string.IsNullOrWhiteSpace(req.Prefix) ? null : req.Prefix.Trim(),
            CreateFolder = req.CreateFolder ?? true,
            RemoveFromArchive = req.RemoveFromArchive,
        };
        var progress = new InlineProgress<int>(n => job.SetPhase("A restaurar mensagens…",
            done: n, total: sources.Count));
        var report = await new RestoreEngine(server).RestoreAsync(sources, options, progress, ct);
        return new RestoreResultDto(report.Restored, report.Failed, [.. report.Errors],
            report.RemovedFromArchive, report.SkippedRemoval);
    }

    /// <summary>Exporta as mensagens pedidas para EML, MBOX ou PST.</summary>
    public static Task<object> ExportAsync(AppServices s, AccountConfig acc, ExportRequest req,
        string format, string outPath, Job job, CancellationToken ct)
    {
        // The export runs synchronously and returns a completed Task. The archive set stays open
        // until the result is built.
        using var set = s.OpenArchives(acc);
        var sources = ResolveSources(set, acc, req.Ids, req.ArchiveId, req.Items, req.Criteria, req.Folder);
        job.SetPhase("A exportar mensagens…", total: sources.Count);
        var progress = new InlineProgress<int>(n => job.SetPhase("A exportar mensagens…", done: n, total: sources.Count));
        // O cancelamento é verificado a cada mensagem.
        var messages = sources.Select(r => { ct.ThrowIfCancellationRequested(); return r; });
        var wholeArchive = IsAllFolders(req.Folder);
        // A whole-archive export always keeps the folder structure, even when KeepStructure is
        // false.
        var structured = (req.KeepStructure ?? true) || wholeArchive;
        int n;
        // Anything other than "eml" or "pst" falls through to the two MBOX branches.
        if (format == "eml" && req.Zip)
            n = EmlExporter.ExportZip(messages, outPath, structured, progress);
        else if (format == "eml")
            n = EmlExporter.Export(messages, outPath, structured, progress);
        else if (format == "pst")
            n = (req.Method ?? "internal").Trim().ToLowerInvariant() == "outlook"
                ? ExportViaOutlook(s, messages, outPath, progress)
                : PstExporter.ExportInternal(messages, outPath, progress);
        else if (wholeArchive)
        {
            // Arquivo inteiro: um ficheiro MBOX por pasta.
            var archive = CheckFolderSource(s, acc, req.Folder)!;
            // File names come from the same MboxNames map that CheckMboxFolderTarget checked for
            // clashes.
            n = MboxExporter.ExportPerFolder(messages, outPath, MboxNames(s, acc, archive), progress);
        }
        else
        {
            // Um só ficheiro MBOX; se a exportação falhar, não fica um ficheiro a meio.
            var dir = Path.GetDirectoryName(outPath);
            // Creates the parent directory when the path has one.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            try
            {
                // The stream is disposed when the try block exits, before the catch runs, so the
                // delete is not blocked by an open handle.
                using var stream = File.Create(outPath);
                n = MboxExporter.Export(messages, stream, progress);
            }
            catch
            {
                // A failed delete is ignored, so the original export exception is the one
                // rethrown.
                try { File.Delete(outPath); } catch { /* sem o ficheiro a meio se for possível */ }
                throw;
            }
        }
        return Task.FromResult<object>(new ExportResultDto(n, outPath));
    }

    /// <summary>Valida o método de exportação PST; pedido o Outlook, este tem de estar disponível.</summary>
    public static void CheckPstMethod(AppServices s, string? method)
    {
        // Null means "internal"; the value is trimmed and lowercased, so " Outlook " selects the
        // Outlook path.
        switch ((method ?? "internal").Trim().ToLowerInvariant())
        {
            case "internal":
                return;
            case "outlook":
                // A 409 carries the detector's reason, or a default text when it gives none.
                var info = s.DetectOutlook();
                if (!info.Available)
                    throw new ApiException(409, "O Outlook não está disponível: "
                        + (info.Reason ?? "não foi detetado o Outlook clássico."));
                return;
            default:
                throw new ApiException(400, "O método do PST tem de ser internal ou outlook.");
        }
    }

    /// <summary>Exporta para PST através de uma sessão do Outlook.</summary>
    private static int ExportViaOutlook(AppServices s, IEnumerable<ArchivedRef> messages, string outPath,
        IProgress<int> progress)
    {
        // The Outlook session is disposed once the export returns or throws.
        using var session = s.NewOutlookSession();
        return PstExporter.ExportViaOutlook(messages, outPath, session, progress);
    }

    /// <summary>Verifica a integridade do ficheiro do arquivo e a de cada mensagem.</summary>
    public static Task<object> VerifyAsync(AppServices s, AccountConfig acc, ArchiveConfig archive,
        Job job, CancellationToken ct)
    {
        using var store = s.OpenStore(acc, archive, false, false);
        job.SetPhase("A verificar a integridade do ficheiro…");
        // The file-level integrity check runs before the per-message pass.
        var integrity = store.IntegrityCheck();
        // The long message count is clamped so it fits the int total that the job progress uses.
        var total = (int)Math.Min(int.MaxValue, store.GetStats().Messages);
        job.SetPhase("A verificar mensagens…", total: total);
        var progress = new InlineProgress<int>(n => job.SetPhase("A verificar mensagens…", done: n, total: total));
        var bad = store.VerifyAll(progress, ct);
        // The archive counts as ok only when the integrity check returned "ok" and no message
        // failed verification.
        return Task.FromResult<object>(new VerifyResultDto(integrity, total, [.. bad], bad.Count == 0 && integrity == "ok"));
    }

    /// <summary>Copia o ficheiro do arquivo para o caminho escolhido.</summary>
    public static Task<object> SnapshotAsync(AppServices s, AccountConfig acc, ArchiveConfig archive,
        string outPath, Job job, CancellationToken ct)
    {
        using var store = s.OpenStore(acc, archive, false, false);
        job.SetPhase("A criar a cópia de segurança…");
        store.SnapshotTo(outPath);
        // The size is read back from the written snapshot file.
        return Task.FromResult<object>(new SnapshotResultDto(outPath, new FileInfo(outPath).Length));
    }
}
