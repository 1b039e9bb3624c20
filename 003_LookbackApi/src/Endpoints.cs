using System.Globalization;
using Lookback.Core;
using Lookback.Core.Backup;
using Lookback.Core.Config;
using Lookback.Core.Mail;

namespace Lookback.Api;

/// <summary>
/// As rotas HTTP da interface. Cada rota só traduz o pedido para os serviços (<see cref="AppServices"/>,
/// <see cref="TaskRunners"/>, <see cref="Backups"/>, <see cref="Rules"/>, a configuração e as tarefas); os erros
/// saem como <see cref="ApiException"/>, que o servidor converte na resposta. As rotas das contas e dos arquivos
/// estão em Handlers.Accounts.cs, as das cópias em Handlers.Backup.cs.
/// </summary>
internal static partial class Endpoints
{
    public static void Map(WebApplication app)
    {
        MapApp(app);
        MapSignIn(app);
        MapAccounts(app);
        MapArchives(app);
        MapOnline(app);
        MapJobs(app);
        MapRules(app);
        MapBackups(app);
        UpdateRoutes.Map(app);
        BackgroundTaskRoutes.Map(app);
    }

    // ------------------------------------------------------------------ aplicação e definições

    private static void MapApp(WebApplication app)
    {
        app.MapGet("/api/app", (AppServices s) => new AppInfoDto(
            s.Options.Version,
            OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
            s.DataDir, s.Options.Shell is not null, s.WithConfig(c => c.ListAccounts()).Count,
            s.M365ClientId is not null));

        // Without a shell (headless) there is no picker, and no folder is chosen.
        app.MapPost("/api/pick-folder", async (AppServices s, string? title, CancellationToken ct) =>
            new PickFolderResult(s.Options.Shell is { } shell
                ? await shell.PickFolderAsync(title ?? "Escolha uma pasta", ct)
                : null));

        app.MapPost("/api/shutdown", (AppServices s, IHostApplicationLifetime life) =>
        {
            if (s.Options.Shell is { } shell) shell.Close();
            else life.StopApplication();
            return Results.Accepted();
        });

        app.MapGet("/api/settings", (AppServices s) => Settings(s));

        app.MapPut("/api/settings", (AppServices s, SettingsInput i) =>
        {
            if (i.SyncEveryMinutes is < 0)
                throw new ApiException(400, "O intervalo de sincronização não pode ser negativo.");
            // A null field keeps what is stored; a blank one clears it.
            s.WithConfig(c =>
            {
                if (i.M365ClientId is not null) c.SetSetting(M365Accounts.ClientIdSetting, i.M365ClientId);
                if (i.GoogleClientId is not null) c.SetSetting(AppServices.GoogleClientIdSetting, i.GoogleClientId);
                if (i.SyncOnOpen is { } open) c.SetSetting(AppServices.SyncOnOpenSetting, open ? "1" : "0");
                if (i.SyncEveryMinutes is { } every)
                    c.SetSetting(AppServices.SyncEveryMinutesSetting, every.ToString(CultureInfo.InvariantCulture));
            });
            if (i.GoogleClientSecret is not null)
            {
                if (string.IsNullOrWhiteSpace(i.GoogleClientSecret)) s.Secrets.Delete(AppServices.GoogleSecretKey);
                else s.Secrets.Set(AppServices.GoogleSecretKey, i.GoogleClientSecret.Trim());
            }
            return Settings(s);
        });

        app.MapGet("/api/security", (AppServices s) => Security(s));

        app.MapGet("/api/export/pst", (AppServices s) =>
        {
            var info = s.DetectOutlook();
            return new PstCapabilitiesDto(true, info.Available, info.Version ?? string.Empty, info.Reason ?? string.Empty);
        });
    }

    private static SettingsDto Settings(AppServices s) => new(
        s.M365ClientId ?? string.Empty, s.GoogleClientId ?? string.Empty, s.GoogleClientSecret is not null,
        s.SyncOnOpen, s.SyncEveryMinutes);

    /// <summary>
    /// Os segredos guardados neste computador. O cofre não se deixa listar, por isso as chaves refazem-se a
    /// partir da configuração e pergunta-se por cada uma.
    /// </summary>
    private static SecurityDto Security(AppServices s)
    {
        var list = new List<SecretInfoDto>();
        void Probe(string key, string label, string kind)
        {
            if (s.Secrets.Get(key) is not null) list.Add(new SecretInfoDto(label, kind));
        }
        foreach (var a in s.WithConfig(c => c.ListAccounts()))
        {
            if (string.Equals(a.Kind, "m365", StringComparison.OrdinalIgnoreCase))
                Probe(M365Accounts.SecretKey(a.Id), a.Name, "oauth");
            else
                Probe(AppServices.SecretKey(a), a.Name, "password");
        }
        foreach (var t in s.WithConfig(c => c.ListBackupTargets()))
        {
            Probe(Backups.PasswordKey(t.Id), t.Name, "password");
            Probe(Backups.PassphraseKey(t.Id), t.Name, "passphrase");
            Probe(Backups.OAuthKey(t.Id), t.Name, "oauth");
        }
        Probe(AppServices.GoogleSecretKey, "Google", "client-secret");
        return new SecurityDto(VaultName(s.Secrets), list);
    }

    private static string VaultName(ISecretStore store) =>
        store is not SystemSecretStore ? store.GetType().Name
        : OperatingSystem.IsWindows() ? "Windows (DPAPI)"
        : OperatingSystem.IsMacOS() ? "Porta-chaves do macOS"
        : "Chaveiro do sistema (libsecret) ou, sem ele, ficheiros só legíveis pelo utilizador";

    // ------------------------------------------------------------------ início de sessão (Microsoft, Google)

    private static void MapSignIn(WebApplication app)
    {
        app.MapPost("/api/m365/start", async (AppServices s, string? kind, CancellationToken ct) =>
        {
            var (flow, code) = await StartFlowAsync(s, kind, ct);
            return new M365StartDto(flow.Id, code.UserCode, code.VerificationUrl, code.Message);
        });

        // A flow that is gone (expired, removed or never existed) answers "gone" rather than 404, so the
        // interface polling it can stop.
        app.MapGet("/api/m365/{flowId}", (AppServices s, string flowId) =>
            s.Flows.Peek(flowId) is { } f
                ? new SignInStatusDto(f.State, f.Error, f.Result?.Username)
                : new SignInStatusDto("gone", null, null));

        app.MapDelete("/api/m365/{flowId}", (AppServices s, string flowId) =>
        {
            s.Flows.Remove(flowId);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// Arranca um início de sessão por código: <c>m365</c> (a conta de correio), <c>onedrive</c> ou
    /// <c>google</c> (destinos de cópia). O Google tem dois passos; aqui juntam-se num só, como os outros.
    /// </summary>
    private static Task<(M365Flow Flow, DeviceCodeInfo Code)> StartFlowAsync(AppServices s, string? kind, CancellationToken ct)
    {
        const string NoMicrosoft = "O Microsoft 365 não está configurado neste computador (falta o ID da aplicação).";
        switch ((kind ?? "m365").Trim().ToLowerInvariant())
        {
            case "m365":
                return s.Flows.StartAsync(s.M365Auth, s.M365ClientId ?? throw new ApiException(409, NoMicrosoft), ct);
            case "onedrive":
                var oneDriveId = s.M365ClientId ?? throw new ApiException(409, NoMicrosoft);
                return s.Flows.StartAsync("onedrive", (onCode, c) => s.OneDriveAuth.SignInAsync(oneDriveId, onCode, c), ct);
            case "google":
                var clientId = s.GoogleClientId
                    ?? throw new ApiException(409, "O Google não está configurado neste computador (falta o ID de cliente).");
                var secret = s.GoogleClientSecret
                    ?? throw new ApiException(409, "O Google não está configurado neste computador (falta o segredo de cliente).");
                return s.Flows.StartAsync("google", async (onCode, c) =>
                {
                    var flow = await s.GoogleAuth.StartSignInAsync(clientId, secret, c);
                    onCode(flow.Info);
                    var r = await s.GoogleAuth.CompleteSignInAsync(flow, c);
                    return new M365SignInResult(r.Name, r.TokenBlob);
                }, ct);
            default:
                throw new ApiException(400, "O início de sessão tem de ser m365, google ou onedrive.");
        }
    }

    /// <summary>O resultado de um início de sessão Microsoft 365 terminado (para uma conta de correio).</summary>
    private static M365SignInResult M365Result(AppServices s, string? flowId)
    {
        if (string.IsNullOrWhiteSpace(flowId))
            throw new ApiException(400, "Inicie sessão na conta Microsoft antes de continuar.");
        var flow = s.Flows.Get(flowId.Trim());
        if (flow.Kind != "m365")
            throw new ApiException(400, "Este início de sessão não é do Microsoft 365.");
        if (flow.State == "failed")
            throw new ApiException(409, flow.Error ?? "O início de sessão falhou.");
        if (flow.State != "done" || flow.Result is null)
            throw new ApiException(409, "O início de sessão ainda não terminou. Conclua-o no browser.");
        return flow.Result;
    }

    // ------------------------------------------------------------------ tarefas

    private static void MapJobs(WebApplication app)
    {
        app.MapGet("/api/jobs", (AppServices s) => s.Jobs.List());
        app.MapGet("/api/jobs/{id}", (AppServices s, string id) => GetJob(s, id).Snapshot());

        app.MapPost("/api/jobs/{id}/cancel", (AppServices s, string id) =>
        {
            var job = GetJob(s, id);
            if (!job.IsRunning) throw new ApiException(409, "A tarefa já terminou.");
            job.Cancel();
            return job.Snapshot();
        });
        app.MapPost("/api/jobs/{id}/pause", (AppServices s, string id) =>
        {
            var job = GetJob(s, id);
            return job.Pause() ? job.Snapshot() : throw new ApiException(409, "A tarefa já terminou.");
        });
        app.MapPost("/api/jobs/{id}/resume", (AppServices s, string id) =>
        {
            var job = GetJob(s, id);
            return job.Resume() ? job.Snapshot() : throw new ApiException(409, "A tarefa já terminou.");
        });
    }

    private static Job GetJob(AppServices s, string id) =>
        s.Jobs.Get(id) ?? throw new ApiException(404, "A tarefa não existe (ou já foi esquecida).");

    private static JobStartedDto Started(Job job) => new(job.Id);

    // ------------------------------------------------------------------ regras

    private static void MapRules(WebApplication app)
    {
        app.MapGet("/api/rules", (AppServices s, string? accountId) =>
            s.WithConfig(c => string.IsNullOrWhiteSpace(accountId) ? c.ListAllRules() : c.ListRules(accountId.Trim()))
                .Select(r => Rules.ToDto(s, r)).ToList());

        app.MapPost("/api/rules", (AppServices s, RuleInput i) =>
        {
            var acc = s.GetAccount(i.AccountId ?? string.Empty);
            var r = Rules.FromInput(s, acc, i, null);
            var created = s.WithConfig(c => c.AddRule(r.AccountId, r.Name, r.Folders, r.OlderThanDays, r.BlockSize,
                r.DeleteAfterVerify, r.Enabled, r.Schedule, r.RunHour, r.RunDay, r.SkipFlagged,
                r.IncludeSubfolders, r.ArchiveMode, r.ConfirmBeforeDelete));
            return Rules.ToDto(s, created);
        });

        // A rule stays with its account; the AccountId of the input is not used to move it.
        app.MapPut("/api/rules/{id}", (AppServices s, string id, RuleInput i) =>
        {
            var existing = GetRule(s, id);
            var r = Rules.FromInput(s, s.GetAccount(existing.AccountId), i, existing);
            s.WithConfig(c => c.UpdateRule(r));
            return Rules.ToDto(s, GetRule(s, id));
        });

        app.MapDelete("/api/rules/{id}", (AppServices s, string id) =>
            s.WithConfig(c => c.RemoveRule(id)) ? Results.NoContent() : throw new ApiException(404, "A regra não existe."));

        app.MapPost("/api/rules/{id}/run", (AppServices s, string id) =>
        {
            var rule = GetRule(s, id);
            var acc = s.GetAccount(rule.AccountId);
            return Started(s.Jobs.Start(acc.Id, "archive", (j, ct) => Rules.RunAsync(s, acc, rule, j, ct, true), acc.Name));
        });
    }

    private static RuleConfig GetRule(AppServices s, string id) =>
        s.WithConfig(c => c.GetRule(id)) ?? throw new ApiException(404, "A regra não existe.");

    // ------------------------------------------------------------------ auxiliares

    /// <summary>Os critérios de pesquisa do arquivo a partir do pedido. Datas ISO (aaaa-mm-dd ou com hora).</summary>
    internal static SearchCriteria ToCriteria(CriteriaInput c) => new()
    {
        Text = Clean(c.Text),
        From = Clean(c.From),
        Subject = Clean(c.Subject),
        Folder = Clean(c.Folder),
        Since = ParseDate(c.Since, endOfDay: false),
        // The archive compares Until inclusively, so a bare date takes in that whole day.
        Until = ParseDate(c.Until, endOfDay: true),
        HasAttachments = c.Attachments,
    };

    private static DateTimeOffset? ParseDate(string? text, bool endOfDay)
    {
        var t = Clean(text);
        if (t is null) return null;
        if (DateOnly.TryParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            var local = d.ToDateTime(TimeOnly.MinValue);
            if (endOfDay) local = local.AddDays(1).AddSeconds(-1);
            return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
        }
        if (DateTimeOffset.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at)) return at;
        throw new ApiException(400, "Data inválida: " + t + " (use aaaa-mm-dd).");
    }

    /// <summary>Um nome seguro para ficheiro — o mesmo saneamento dos nomes das cópias de segurança.</summary>
    internal static string SafeFileName(string name) => BackupService.Part(name);

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Um caminho completo escolhido pelo utilizador; um relativo dependeria da pasta do processo.</summary>
    private static string FullPath(string? path)
    {
        var p = Clean(path);
        if (p is null || !Path.IsPathRooted(p))
            throw new ApiException(400, "Indique um caminho completo (por exemplo C:\\Pasta\\ficheiro ou /Users/nome/ficheiro).");
        return Path.GetFullPath(p);
    }
}

/// <summary>Alterações às definições; um campo null fica como está, um texto vazio apaga o valor.</summary>
public sealed record SettingsInput(
    string? M365ClientId = null,
    string? GoogleClientId = null,
    string? GoogleClientSecret = null,
    bool? SyncOnOpen = null,
    int? SyncEveryMinutes = null);

/// <summary>Estado de um início de sessão: pending | done | failed | gone; Username quando terminou.</summary>
public sealed record SignInStatusDto(string State, string? Error, string? Username);
