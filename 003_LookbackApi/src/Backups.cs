using System.Text.Json;
using System.Text.Json.Serialization;
using Lookback.Core.Backup;
using Lookback.Core.Config;
using Lookback.Core.Storage;

namespace Lookback.Api;

/// <summary>
/// Destinos de cópia: saber se um deles mudou, preparar uma cópia e fazê-la num destino.
/// </summary>
internal static class Backups
{
    /// <summary>A frase-passe da cifra de uma cópia mede pelo menos isto.</summary>
    public const int MinPassphraseLength = 8;

    // Onde cada um dos segredos de um destino está guardado.
    public static string JobKey(string targetId) => "backup:" + targetId;
    public static string PasswordKey(string id) => "backup:" + id + ":password";
    public static string PassphraseKey(string id) => "backup:" + id + ":passphrase";
    public static string OAuthKey(string id) => "backup:" + id + ":oauth";

    // ------------------------------------------------------------------ montagem de um destino

    public static bool IsCloud(string kind) => kind is "gdrive" or "onedrive";

    /// <summary>Como se mostra um destino — com o estado calculado a partir do que se guardou.</summary>
    public static BackupTargetDto ToDto(AppServices s, BackupTargetConfig t, DateTimeOffset now)
    {
        var set = BackupSettings.FromJson(t.SettingsJson);
        var status = StatusOf(t, set);
        // A disabled target has no next run, so due is null.
        var due = t.Enabled ? Schedule.NextOccurrence(t.Schedule, t.RunHour, t.RunDay, now) : null;
        return new BackupTargetDto(
            t.Id, t.Name, t.Kind,
            set.Path, set.Host, set.Port, set.Username, set.RemotePath, set.Fingerprint,
            HasPassword: s.Secrets.Get(PasswordKey(t.Id)) is not null,
            t.Encrypt, HasPassphrase: s.Secrets.Get(PassphraseKey(t.Id)) is not null,
            t.Keep, t.Schedule, t.RunHour, t.RunDay, t.Enabled,
            t.LastRunAt is { } r ? DateTimeOffset.FromUnixTimeSeconds(r) : null,
            t.LastStatus, t.LastSummary, due,
            set.Share, set.AccountLabel, Connected: IsCloud(t.Kind) && s.Secrets.Get(OAuthKey(t.Id)) is not null,
            t.IncludeSettings, t.IncludeOnlineCache, t.RequireBeforeDelete, status.Status, status.StatusNote);
    }

    /// <summary>
    /// Estado dos destinos. Não tenta ligar-se — faz-se de imediato ao listar os destinos. O que há é o que se
    /// sabe de mão: a pasta de um destino <c>local</c> existe? e o último resultado da cópia.
    /// </summary>
    private static (string Status, string? StatusNote) StatusOf(BackupTargetConfig t, BackupSettings set)
    {
        if (t.Kind == "local" && !string.IsNullOrWhiteSpace(set.Path))
        {
            // Checking the folder can throw for malformed or unreadable paths. Those are shown as
            // a warning instead of failing the listing.
            try
            {
                var path = set.Path.Trim();
                if (!Directory.Exists(path))
                {
                    // When the root of the path is also missing, the whole drive is treated as
                    // absent and not just the folder. Relative paths have an empty root and always
                    // report the folder.
                    var root = Path.GetPathRoot(path);
                    return ("warning",
                        !string.IsNullOrEmpty(root) && !Directory.Exists(root) ? "Disco não encontrado" : "Pasta não encontrada");
                }
            }
            catch (Exception)
            {
                return ("warning", "Pasta não acessível");
            }
        }

        // Any LastStatus not listed here, including "cancelled" and null, shows as "unknown".
        return t.LastStatus switch
        {
            "failed" => ("warning", "Última cópia falhou"),
            "warnings" => ("warning", "Última cópia com avisos"),
            "completed" => ("ok", null),
            _ => ("unknown", null),
        };
    }

    /// <summary>As configurações específicas do fornecedor a partir dos campos do destino.</summary>
    public static BackupSettings SettingsFrom(BackupTargetInput i) => new()
    {
        Path = Clean(i.Path),
        Host = Clean(i.Host),
        Port = i.Port,
        Username = Clean(i.Username),
        RemotePath = Clean(i.RemotePath),
        Fingerprint = Clean(i.Fingerprint),
        Share = Clean(i.Share),
    };

    /// <summary>
    /// Blank input is stored as null so that empty fields are dropped from the settings.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>O tipo do destino, em minúsculas. Falta ou é inválido ⇒ <see cref="ApiException"/> 400.</summary>
    public static string NormalizeKind(string? kind)
    {
        // A null or blank kind becomes the empty string, which is not in Kinds, so it gives 400.
        var k = (kind ?? string.Empty).Trim().ToLowerInvariant();
        if (!BackupProviders.Kinds.Contains(k))
            throw new ApiException(400, "O tipo de destino tem de ser local, sftp, ftps, smb, gdrive ou onedrive.");
        return k;
    }

    /// <summary>
    /// O fluxo de início de sessão de uma nuvem (Google Drive ou OneDrive), se o pedido traz um. Sem fluxo ⇒ <c>null</c>
    /// (o destino guarda o que tinha). Um fluxo que não é deste fornecedor, ou que não chegou a terminar, é
    /// <see cref="ApiException"/> 400/409 — o destino não guarda sessão nenhuma, e o utilizador tem de voltar a iniciar sessão.
    /// </summary>
    public static OAuthGrant? ResolveGrant(AppServices s, string kind, string? flowId)
    {
        if (!IsCloud(kind) || string.IsNullOrWhiteSpace(flowId))
            return null;

        var flow = s.Flows.Get(flowId.Trim());
        // Flows are labelled "google" for gdrive and "onedrive" for onedrive. Any other flow kind
        // is rejected.
        var want = kind == "gdrive" ? "google" : "onedrive";
        if (flow.Kind != want)
            throw new ApiException(400, kind == "gdrive"
                ? "Este início de sessão não é do Google Drive." : "Este início de sessão não é do OneDrive.");
        if (flow.State == "failed")
            throw new ApiException(409, flow.Error ?? "O início de sessão falhou.");
        // A flow that is neither failed nor done, or is done without a result, is still pending
        // and gives 409.
        if (flow.State != "done" || flow.Result is null)
            throw new ApiException(409, "O início de sessão ainda não terminou. Conclua-o no browser.");

        var clientId = kind == "gdrive" ? s.GoogleClientId : s.M365ClientId;
        if (clientId is null)
            throw new ApiException(409, kind == "gdrive"
                ? "O Google não está configurado neste computador (falta o ID de cliente)."
                : "O Microsoft 365 não está configurado neste computador (falta o ID da aplicação).");

        // The grant keeps the flow's cache blob and the client id that was configured at this
        // moment.
        return new OAuthGrant(flow.Id, flow.Result.Username, flow.Result.CacheBlob, clientId);
    }

    /// <summary>
    /// As configurações deste destino: as do formulário e, numa nuvem, a sessão — um fluxo acabado de fazer, ou,
    /// faltando, a do destino que estava aqui (um pedido que renomeia nem por isso pede para entrar outra vez).
    /// </summary>
    public static BackupSettings BuildSettings(BackupTargetInput i, string kind, BackupTargetConfig? existing, OAuthGrant? grant)
    {
        var set = SettingsFrom(i);
        if (!IsCloud(kind))
            return set;

        if (grant is not null)
        {
            set.ClientId = grant.ClientId;
            set.AccountLabel = grant.Label;
        }
        else if (existing is not null && existing.Kind == kind)
        {
            // Sem fluxo neste pedido: a sessão que o destino já tinha.
            var prev = BackupSettings.FromJson(existing.SettingsJson);
            set.ClientId = prev.ClientId;
            set.AccountLabel = prev.AccountLabel;
        }

        return set;
    }

    /// <summary>Valida o pedido e constrói o registo de um destino. Razões para falhar ⇒ <see cref="ApiException"/>.</summary>
    public static BackupTargetConfig FromInput(
        BackupTargetInput i, BackupTargetConfig? existing, bool hasStoredPassphrase, OAuthGrant? grant = null)
    {
        var name = (i.Name ?? string.Empty).Trim();
        if (name.Length == 0)
            throw new ApiException(400, "Indique um nome para o destino.");

        var kind = NormalizeKind(i.Kind);
        var set = BuildSettings(i, kind, existing, grant);
        // This check runs after BuildSettings, so a cloud target passes with either a fresh grant
        // or the session it already had.
        if (IsCloud(kind) && string.IsNullOrWhiteSpace(set.AccountLabel))
            throw new ApiException(400, "Inicie sessão na conta antes de continuar.");

        var problem = BackupProviders.Validate(kind, set);
        if (problem is not null)
            throw new ApiException(400, problem);

        // A stored passphrase lets the target be edited with encryption on without typing it
        // again. The length rule applies only to a passphrase sent in this request.
        if (i.Encrypt && string.IsNullOrEmpty(i.Passphrase) && !hasStoredPassphrase)
            throw new ApiException(400, "Escolha uma frase-passe para cifrar as cópias.");
        if (!string.IsNullOrEmpty(i.Passphrase) && i.Passphrase.Length < MinPassphraseLength)
            throw new ApiException(400, $"A frase-passe tem de ter pelo menos {MinPassphraseLength} caracteres.");

        var schedule = (i.Schedule ?? "manual").Trim();
        // "afterArchive" keeps its mixed case because RunAfterArchive compares it exactly. Every
        // other schedule is lowercased.
        schedule = string.Equals(schedule, "afterArchive", StringComparison.OrdinalIgnoreCase)
            ? "afterArchive" : schedule.ToLowerInvariant();
        var scheduleProblem = Schedule.Validate(schedule, i.RunHour, i.RunDay, allowNone: true);
        if (scheduleProblem is not null)
            throw new ApiException(400, scheduleProblem);

        return new BackupTargetConfig(
            existing?.Id ?? string.Empty,
            name, kind,
            set.ToJson(),
            i.Encrypt,
            Math.Clamp(i.Keep ?? 5, 1, 100),
            schedule, i.RunHour, i.RunDay, i.Enabled,
            existing?.CreatedAt ?? 0,
            existing?.LastRunAt, existing?.LastStatus, existing?.LastSummary,
            i.IncludeSettings ?? existing?.IncludeSettings ?? true,
            i.IncludeOnlineCache ?? existing?.IncludeOnlineCache ?? false,
            i.RequireBeforeDelete ?? existing?.RequireBeforeDelete ?? false);
    }

    // ------------------------------------------------------------------ o que se copia

    /// <summary>O segredo de um destino, conforme o fornecedor: uma palavra-passe ou uma sessão OAuth.</summary>
    public static string? SecretFor(AppServices s, string kind, string targetId) =>
        s.Secrets.Get(IsCloud(kind) ? OAuthKey(targetId) : PasswordKey(targetId));

    /// <summary>
    /// Abre o fornecedor de um destino: primeiro o abridor injetado, se houver e devolver um, e senão o fornecedor real.
    /// <paramref name="onSecretUpdated"/> recebe o segredo quando ele se renova.
    /// </summary>
    public static async Task<IBackupProvider> OpenAsync(
        AppServices s, string kind, BackupSettings settings, string? secret,
        Action<string>? onSecretUpdated, CancellationToken ct)
    {
        if (s.Options.BackupOpener is { } opener)
        {
            // The injected opener may return null to decline a kind. The real provider is then
            // used.
            var provider = await opener(kind, settings, secret, onSecretUpdated, ct);
            if (provider is not null)
                return provider;
        }

        return await BackupProviders.OpenAsync(kind, settings, secret, ct, onSecretUpdated, s.GoogleAuth, s.OneDriveAuth);
    }

    /// <summary>O fornecedor de um destino guardado; numa nuvem, a sessão renovada volta a guardar-se.</summary>
    public static Task<IBackupProvider> OpenAsync(AppServices s, BackupTargetConfig t, CancellationToken ct)
    {
        var settings = BackupSettings.FromJson(t.SettingsJson);
        // Only cloud targets get a callback, so a renewed OAuth session replaces the stored one.
        // Password-based kinds never write their secret back.
        var save = IsCloud(t.Kind)
            ? (Action<string>?)(blob => s.Secrets.Set(OAuthKey(t.Id), blob))
            : null;
        return OpenAsync(s, t.Kind, settings, SecretFor(s, t.Kind, t.Id), save, ct);
    }

    private static BackupAccountResultDto Item(BackupAccountResult a) => new(
        a.Account, a.Archive, a.FileName, a.Bytes, a.Ok, a.Error, a.Pruned, a.Encrypted, a.Skipped);

    public static BackupResultDto ToDto(BackupReport r) => new(
        r.Accounts.Select(Item).ToList(), r.Succeeded, r.Failed, r.TotalBytes, r.Cancelled,
        r.Extras.Select(Item).ToList());

    /// <summary>Os arquivos de base disponíveis de todas as contas (ou só de uma delas), para copiar.</summary>
    public static List<(AccountConfig Account, ArchiveConfig Archive)> ArchivesToCopy(AppServices s, string? onlyAccountId = null)
    {
        var files = new List<(AccountConfig, ArchiveConfig)>();
        foreach (var a in s.WithConfig(c => c.ListAccounts()))
        {
            if (onlyAccountId is not null && a.Id != onlyAccountId) continue;
            foreach (var arc in s.GetArchives(a))
            {
                // Archives whose file no longer exists on disk are left out of both the copy and
                // the plan.
                if (File.Exists(arc.Path))
                    files.Add((a, arc));
            }
        }
        return files;
    }

    private static readonly JsonSerializerOptions ExportJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A cópia das configurações da aplicação: contas e arquivos, regras de limpeza, destinos e preferências — sem as
    /// credenciais.
    /// </summary>
    public static byte[] BuildSettingsExport(AppServices s)
    {
        var accounts = s.WithConfig(c => c.ListAccounts());
        var rules = s.WithConfig(c => c.ListAllRules());
        var targets = s.WithConfig(c => c.ListBackupTargets());
        var document = new
        {
            format = "Lookback",
            app = s.Options.Version,
            exportedAt = s.Now,
            accounts = accounts.Select(a => new
            {
                name = a.Name,
                kind = a.Kind,
                host = a.Host,
                port = a.Port,
                security = a.Security,
                username = a.Username,
                archives = s.GetArchives(a).Select(x => new { name = x.Name, path = x.Path, current = x.Current }).ToList(),
            }).ToList(),
            rules = rules.Select(r => new
            {
                account = accounts.FirstOrDefault(a => a.Id == r.AccountId)?.Name,
                name = r.Name,
                folders = r.Folders,
                olderThanDays = r.OlderThanDays,
                blockSize = r.BlockSize,
                deleteAfterVerify = r.DeleteAfterVerify,
                skipFlagged = r.SkipFlagged,
                enabled = r.Enabled,
                schedule = r.Schedule,
                runHour = r.RunHour,
                runDay = r.RunDay,
                includeSubfolders = r.IncludeSubfolders,
                archiveMode = r.ArchiveMode,
                confirmBeforeDelete = r.ConfirmBeforeDelete,
            }).ToList(),
            backupTargets = targets.Select(t =>
            {
                // The host fingerprint and the cloud client id are not exported, and neither are
                // passwords, passphrases or OAuth sessions.
                var set = BackupSettings.FromJson(t.SettingsJson);
                return new
                {
                    name = t.Name,
                    kind = t.Kind,
                    path = set.Path,
                    host = set.Host,
                    port = set.Port,
                    username = set.Username,
                    remotePath = set.RemotePath,
                    share = set.Share,
                    accountLabel = set.AccountLabel,
                    encrypt = t.Encrypt,
                    keep = t.Keep,
                    schedule = t.Schedule,
                    runHour = t.RunHour,
                    runDay = t.RunDay,
                    enabled = t.Enabled,
                    includeSettings = t.IncludeSettings,
                    includeOnlineCache = t.IncludeOnlineCache,
                    requireBeforeDelete = t.RequireBeforeDelete,
                };
            }).ToList(),
        };
        return JsonSerializer.SerializeToUtf8Bytes(document, ExportJson);
    }

    public static BackupPlanDto Plan(AppServices s, BackupTargetConfig target)
    {
        var files = new List<BackupPlanFileDto>();
        foreach (var (account, archive) in ArchivesToCopy(s))
        {
            string fp;
            long bytes;
            try
            {
                // The store is opened without creating a missing one. Any failure to open it or
                // read its fingerprint lists the archive as "changed" with 0 bytes, so a file that
                // can't be checked is never shown as safe to skip.
                using var store = s.OpenStore(account, archive, create: false, checkpointOnDispose: false);
                fp = store.Fingerprint();
                bytes = new FileInfo(archive.Path).Length;
            }
            catch (Exception)
            {
                files.Add(new BackupPlanFileDto(account.Name, archive.Name, 0, "changed"));
                continue;
            }

            var row = s.WithConfig(c => c.GetBackupState(target.Id, archive.Id));
            var status = row is null ? "new"
                : row.Fingerprint == fp ? "unchanged" : "changed";
            files.Add(new BackupPlanFileDto(account.Name, archive.Name, bytes, status));
        }
        return new BackupPlanDto(files);
    }

    /// <summary>
    /// A cópia de um destino, sem guardar nada no Trabalho. O chamador decide o que fazer com o resultado (por exemplo,
    /// chamar <c>SetPartialResult</c> se foi a meio). O fim da cópia e como correu ficam registados no destino.
    /// </summary>
    public static async Task<BackupOutcome> RunCoreAsync(AppServices s, BackupTargetConfig target, Job job, CancellationToken ct, string? onlyAccountId = null)
    {
        // Regista o fim da cópia e como correu.
        void Record(string status, string summary) =>
            s.WithConfig(c => c.RecordBackupRun(target.Id, s.Now, status, summary));

        try
        {
            var raw = ArchivesToCopy(s, onlyAccountId);
            // An empty list is an error only for a full backup. When one account was chosen and
            // has no archive files, the run goes ahead with nothing to copy.
            if (raw.Count == 0 && onlyAccountId is null)
                throw new ApiException(409, "Ainda não há nenhum arquivo para copiar.");

            // A frase-passe da cifra, se o destino cifra as cópias.
            string? passphrase = null;
            if (target.Encrypt)
                passphrase = s.Secrets.Get(PassphraseKey(target.Id))
                    ?? throw new ApiException(409, "A frase-passe deste destino não está guardada neste computador. Edite o destino e defina-a outra vez.");

            var sources = raw.Select(p => new BackupSource(p.Account.Name, p.Archive.Path, p.Archive.Name, p.Archive.Id)).ToList();

            // As configurações e a cache local — só nas cópias completas, onde não se escolheu uma só conta.
            BackupExtras? extras = null;
            // Settings and the online cache are left out whenever a single account is chosen, so a
            // per-account run never writes them.
            if (onlyAccountId is null && (target.IncludeSettings || target.IncludeOnlineCache))
            {
                // Only accounts whose online cache file exists on disk are included. With
                // IncludeOnlineCache off this stays null rather than an empty list.
                var online = target.IncludeOnlineCache
                    ? s.WithConfig(c => c.ListAccounts())
                        .Where(a => File.Exists(s.OnlineCachePath(a)))
                        .Select(a => new BackupOnlineSource(a.Name, s.OnlineCachePath(a))).ToList()
                    : null;
                extras = new BackupExtras(
                    target.IncludeSettings ? BuildSettingsExport(s) : null,
                    online);
            }

            job.SetPhase("A ligar ao destino…", null, 0, 0);
            job.Log("A ligar ao destino «" + target.Name + "»…");
            // The provider is disposed when the run ends, whether it succeeds, is cancelled or
            // fails.
            await using var provider = await OpenAsync(s, target, ct);

            var progress = new InlineProgress<BackupProgress>(p =>
                job.SetPhase(p.Phase + ": " + p.Account, p.Account, p.AccountIndex, p.AccountsTotal));

            // Timestamps are passed in UTC. Temporary files go under the data directory's tmp
            // folder.
            var result = await BackupService.RunAsync(sources, provider, passphrase, target.Keep,
                s.Now.ToUniversalTime(), Path.Combine(s.DataDir, "tmp"), progress, ct,
                new TargetBackupState(s, target.Id), extras);

            var dto = ToDto(result);
            // Succeeded also counts archives skipped as unchanged, so this is what was actually
            // copied. For example, 5 succeeded with 2 skipped gives 3 copied.
            var okFiles = result.Succeeded - result.Skipped;
            var failed = result.Failed + result.ExtrasFailed;
            var summary = $"{okFiles} copiados, {result.Skipped} sem alterações" + (failed > 0 ? $", {failed} com falha" : "");
            if (result.Cancelled)
                Record("cancelled", $"Cancelada ({okFiles} copiados antes de parar).");
            else
            {
                // Os extras que falharam também contam como falha.
                var status = failed == 0 ? "completed"
                    : result.Succeeded == 0 && result.Extras.All(e => !e.Ok) ? "failed"
                    : "warnings";
                Record(status, summary);
                job.Log("«" + target.Name + "»: " + summary);
            }
            return new BackupOutcome(result, dto, sources.Count, summary);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any other error is recorded on the target as "failed" with a readable message, and
            // then passed on to the caller unchanged.
            Record("failed", ErrorMessages.Friendly(ex));
            throw;
        }
    }

    /// <summary>A cópia de um destino, como trabalho em segundo plano. Se foi mandada parar a meio, guarda o que
    /// já se copiou (<c>job</c> mantém o resultado parcial) e acaba cancelada.</summary>
    public static async Task<object> RunAsync(AppServices s, BackupTargetConfig target, Job job, CancellationToken ct)
    {
        var outcome = await RunCoreAsync(s, target, job, ct);
        if (outcome.Report.Cancelled)
        {
            // The partial result is stored on the job before the cancel exception. Otherwise the
            // archives already copied would not be reported.
            job.SetPartialResult(outcome.Dto);
            throw new OperationCanceledException(ct);
        }
        return outcome.Dto;
    }

    /// <summary>Job de restauro: traz um ficheiro de cópia de um destino para um ficheiro local, em segundo plano.</summary>
    public static async Task<object> RestoreAsync(AppServices s, BackupTargetConfig target, string fileName, string outPath, string? passphrase,
        Job job, CancellationToken ct)
    {
        job.SetPhase("A ligar ao destino…", null, 0, 0);
        await using var provider = await OpenAsync(s, target, ct);
        job.SetPhase("A trazer e verificar a cópia…", null, 0, 0);
        await BackupService.RestoreAsync(provider, fileName, passphrase, outPath, ct);
        // The restored file's size is read only after RestoreAsync has written it to outPath.
        return new BackupRestoreResultDto(outPath, new FileInfo(outPath).Length);
    }

    /// <summary>
    /// Arranca em segundo plano a cópia de cada destino ativo agendado para <em>depois de arquivar</em>, no fim de uma
    /// operação de arquivar (<c>archiveJob</c>). Cada uma fica registada no job de arquivar.
    /// <paramref name="alreadyRanTargetIds"/> são os destinos já tratados; saltam-se, para a mesma cópia não correr duas vezes.
    /// </summary>
    public static void RunAfterArchive(AppServices s, Job archiveJob, ISet<string> alreadyRanTargetIds)
    {
        var targets = s.WithConfig(c => c.ListBackupTargets());
        foreach (var t in targets)
        {
            // Only enabled targets scheduled exactly as "afterArchive" start here.
            if (!t.Enabled || t.Schedule != "afterArchive")
                continue;
            if (alreadyRanTargetIds.Contains(t.Id))
                continue;

            try
            {
                // Each lambda gets its own copy of the target captured for the background job.
                var captured = t;
                // The job key is per target, so a second run for the same target is refused while
                // the first is still going.
                s.Jobs.Start(Backups.JobKey(t.Id), "backup", (job, ct) => RunAsync(s, captured, job, ct));
                archiveJob.Log("A copiar para «" + t.Name + "» (depois de arquivar).");
            }
            catch (ApiException)
            {
                archiveJob.Log("«" + t.Name + "»: já há uma cópia em curso; não foi iniciada outra.");
            }
        }
    }
}
