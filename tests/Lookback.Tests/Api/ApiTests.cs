/*
 * Drives the application end to end over HTTP, each test starting its own server through ApiServer
 * and, where mail is involved, its own user on the test IMAP server. The tests cover settings and
 * sessions, device sign-in through a provider that approves at once, accounts, archiving with
 * search and message views, rules, and a local backup target. Long work is started by a call that
 * returns a jobId and is then followed with WaitJob or Completed. Assertions check the JSON fields
 * the API returns, including its Portuguese error texts.
 */
using System.Text.Json;
using Lookback.Core.Backup;
using Lookback.Core.Mail;
using Xunit;

namespace Lookback.Tests.Api;

/// <summary>Os trabalhos da aplicação pela API HTTP, com o servidor real e o Dovecot dos testes.</summary>
public sealed class ApiTests
{
    /// <summary>
    /// Fixed base for the seeded message dates, so every message is older than the archive cutoff
    /// and the rules' 30 days.
    /// </summary>
    private static readonly DateTimeOffset Old = new(2020, 5, 4, 10, 0, 0, TimeSpan.Zero);

    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;
    private static int Int(JsonElement e, string name) => e.GetProperty(name).GetInt32();

    [Fact]
    public async Task App_info_settings_and_session()
    {
        await using var api = await ApiServer.StartAsync();
        var info = await api.Call("GET", "/api/app");
        Assert.Equal(api.DataDir, Str(info, "dataDir"));
        Assert.False(info.GetProperty("hasShell").GetBoolean());

        await api.Call("PUT", "/api/settings", new
        {
            m365ClientId = "id-m365", googleClientId = "id-google", googleClientSecret = "segredo", syncOnOpen = false, syncEveryMinutes = 15,
        });
        var set = await api.Call("GET", "/api/settings");
        // The secret is not read back; the settings only report googleClientSecretSet as true.
        Assert.Equal(("id-m365", "id-google", true, false, 15), (Str(set, "m365ClientId"), Str(set, "googleClientId"),
            set.GetProperty("googleClientSecretSet").GetBoolean(), set.GetProperty("syncOnOpen").GetBoolean(), Int(set, "syncEveryMinutes")));
        var security = await api.Call("GET", "/api/security");
        // Once stored, the client secret is listed among the secrets with kind "client-secret".
        Assert.Contains(security.GetProperty("secrets").EnumerateArray(), s => Str(s, "kind") == "client-secret");

        // The routes that already existed answer too (no updater and no Windows task on this machine).
        await api.Call("GET", "/api/updates");
        Assert.False((await api.Call("GET", "/api/background-task")).GetProperty("supported").GetBoolean());

        // A negative interval is refused with 400 and a Portuguese message in "error".
        var bad = await api.Call("PUT", "/api/settings", new { syncEveryMinutes = -1 }, expect: 400);
        Assert.Equal("O intervalo de sincronização não pode ser negativo.", Str(bad, "error"));
        // No shell (headless): no folder is picked.
        Assert.Equal(JsonValueKind.Null, (await api.Call("POST", "/api/pick-folder")).GetProperty("path").ValueKind);

        // A client without the session cookie; a token in the query string that does not match is
        // refused with 401.
        using var stranger = new HttpClient { BaseAddress = api.Http.BaseAddress };
        var resp = await stranger.GetAsync("/api/app?t=outro-token");
        Assert.Equal(401, (int)resp.StatusCode);
        Assert.Contains("Sessão inválida", await resp.Content.ReadAsStringAsync());
    }

    /// <summary>Sign-in that approves at once: the code is shown, then the session comes back.</summary>
    private sealed class InstantSignIn : IM365Auth, IGoogleAuth
    {
        /// <summary>
        /// onCode runs before the result returns, so the flow goes from pending to done almost at
        /// once; "M-CODE" is the user code SignIn expects.
        /// </summary>
        public Task<M365SignInResult> SignInAsync(string clientId, Action<DeviceCodeInfo> onCode, CancellationToken ct)
        {
            onCode(new DeviceCodeInfo("M-CODE", "https://microsoft.example/devicelogin", "Abra a página."));
            return Task.FromResult(new M365SignInResult("ana@empresa.example", "cache-m365"));
        }

        public Task<GoogleDeviceFlow> StartSignInAsync(string clientId, string clientSecret, CancellationToken ct) =>
            Task.FromResult(new GoogleDeviceFlow(clientId, clientSecret, "device", new DeviceCodeInfo("G-CODE",
                "https://google.example/device", "Abra a página."), TimeSpan.Zero, DateTimeOffset.MaxValue));

        /// <summary>
        /// Completing also returns at once, so the Google flow finishes without any real service.
        /// </summary>
        public Task<GoogleSignInResult> CompleteSignInAsync(GoogleDeviceFlow flow, CancellationToken ct) =>
            Task.FromResult(new GoogleSignInResult("Ana Sousa", "ana@exemplo.example", "token-google"));

        /// <summary>
        /// Token requests throw, since these tests only go through sign-in.
        /// </summary>
        public Task<M365Token> AcquireTokenAsync(string c, string u, string b, CancellationToken ct) => throw new NotSupportedException();
        public Task<GoogleToken> AcquireTokenAsync(string b, CancellationToken ct) => throw new NotSupportedException();
    }

    /// <summary>
    /// Both kinds use the /api/m365 routes with a kind query; the state is polled up to 50 times 50
    /// ms apart, about 2.5 seconds, then must be "done", and the flowId is returned for creating an
    /// account or target.
    /// </summary>
    private static async Task<string> SignIn(ApiServer api, string kind, string code)
    {
        var start = await api.Call("POST", "/api/m365/start?kind=" + kind);
        Assert.Equal(code, Str(start, "userCode"));
        var flow = Str(start, "flowId");
        for (var i = 0; i < 50 && Str(await api.Call("GET", "/api/m365/" + flow), "state") == "pending"; i++) await Task.Delay(50);
        Assert.Equal("done", Str(await api.Call("GET", "/api/m365/" + flow), "state"));
        return flow;
    }

    [Fact]
    public async Task Sign_in_flows_add_a_microsoft_account_and_a_google_drive_target()
    {
        var auth = new InstantSignIn();
        await using var api = await ApiServer.StartAsync(auth, auth);
        // Without a Google client ID, starting a Google sign-in answers 409.
        var none = await api.Call("POST", "/api/m365/start?kind=google", expect: 409);
        Assert.Equal("O Google não está configurado neste computador (falta o ID de cliente).", Str(none, "error"));
        await api.Call("PUT", "/api/settings", new { m365ClientId = "id-m365", googleClientId = "id-google", googleClientSecret = "segredo" });

        var flow = await SignIn(api, "m365", "M-CODE");
        // The flowId takes the place of host and password: the account gets the signed-in user
        // name and the outlook.office365.com host.
        var acc = await api.Call("POST", "/api/accounts", new { kind = "m365", name = "Empresa", flowId = flow }, expect: 201);
        Assert.Equal(("ana@empresa.example", "outlook.office365.com"), (Str(acc, "username"), Str(acc, "host")));
        // A flow is used once.
        Assert.Equal("gone", Str(await api.Call("GET", "/api/m365/" + flow), "state"));

        var drive = await api.Call("POST", "/api/backup-targets", new { name = "Drive", kind = "gdrive", encrypt = false, flowId = await SignIn(api, "google", "G-CODE") });
        // accountLabel is the display name CompleteSignInAsync returned.
        Assert.Equal(("Ana Sousa", true), (Str(drive, "accountLabel"), drive.GetProperty("connected").GetBoolean()));
        var secrets = (await api.Call("GET", "/api/security")).GetProperty("secrets").EnumerateArray().Select(s => (Str(s, "label"), Str(s, "kind")));
        // Order matters: the two sign-in entries, labelled by account and target names, come
        // before the Google client secret.
        Assert.Equal([("Empresa", "oauth"), ("Drive", "oauth"), ("Google", "client-secret")], secrets);
    }

    [Fact]
    public async Task Account_is_tested_added_listed_edited_and_deleted()
    {
        await using var api = await ApiServer.StartAsync();
        var user = Imap.NewUser();
        // The test route answers 200 either way; success or refusal is in "ok", with the server's
        // refusal text in "error".
        var ok = await api.Call("POST", "/api/accounts/test", Imap.Connection(user));
        Assert.True(ok.GetProperty("ok").GetBoolean(), ok.ToString());
        var refused = await api.Call("POST", "/api/accounts/test", Imap.Connection(user, "errada"));
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.StartsWith("O servidor recusou", Str(refused, "error"));

        var acc = await api.Call("POST", "/api/accounts", Imap.Account("Trabalho", user), expect: 201);
        var id = Str(acc, "id");
        Assert.True(acc.GetProperty("archiveExists").GetBoolean());
        // The name check ignores case, so "trabalho" clashes with "Trabalho" and gets 409.
        var dup = await api.Call("POST", "/api/accounts", Imap.Account("trabalho", user), expect: 409);
        Assert.Equal("Já existe uma conta chamada 'trabalho'.", Str(dup, "error"));

        Assert.Single((await api.Call("GET", "/api/accounts")).EnumerateArray());
        // A PUT with only a name renames the account and returns it.
        Assert.Equal("Pessoal", Str(await api.Call("PUT", "/api/accounts/" + id, new { name = "Pessoal" }), "name"));
        var folders = await api.Call("GET", $"/api/accounts/{id}/folders");
        Assert.Contains(folders.EnumerateArray(), f => Str(f, "path") == "INBOX");

        // A refused password is not saved: the server's refusal comes back as 502 with the Portuguese text.
        var wrong = await api.Call("PUT", $"/api/accounts/{id}/password", new { password = "errada" }, expect: 502);
        Assert.StartsWith("O servidor recusou", Str(wrong, "error"));
        Assert.Equal("auth", Str(await api.Call("GET", "/api/accounts/" + id), "status"));
        // The saved account still connects, which shows the earlier password was kept.
        Assert.True((await api.Call("POST", $"/api/accounts/{id}/test")).GetProperty("ok").GetBoolean());

        // After DELETE answers 204, the same id gives 404.
        await api.Call("DELETE", "/api/accounts/" + id, expect: 204);
        Assert.Equal("Conta não encontrada.", Str(await api.Call("GET", "/api/accounts/" + id, expect: 404), "error"));
    }

    [Fact]
    public async Task Archive_job_is_followed_paused_and_its_mail_searched_and_opened()
    {
        await using var api = await ApiServer.StartAsync();
        var user = Imap.NewUser();
        // 30 notices one day apart after Old, plus one report dated Old with HTML and an
        // attachment: 31 messages in all.
        var mails = Enumerable.Range(1, 30).Select(n => Imap.Mail($"Aviso {n}", "Texto simples.", Old.AddDays(n))).ToList();
        mails.Add(Imap.Mail("Relatório mensal", "A fatura segue em anexo.", Old, "<p>A <b>fatura</b></p>", "fatura.pdf"));
        await Imap.Seed(user, [.. mails]);
        var id = Str(await api.Call("POST", "/api/accounts", Imap.Account("Arquivo", user), expect: 201), "id");

        // A cutoff in the future makes every message due, deleteAfterVerify false keeps them on
        // the server, and blockSize 1 brings the first block boundary, where the pause takes
        // effect, as early as possible.
        var started = await api.Call("POST", $"/api/accounts/{id}/archive", new
        {
            folders = new[] { "INBOX" }, olderThan = "2030-01-01T00:00:00Z", deleteAfterVerify = false, blockSize = 1,
        });
        // Paused between blocks: the job parks until resumed.
        var paused = await api.Call("POST", $"/api/jobs/{Str(started, "jobId")}/pause");
        // The pause response already reports the paused flag.
        Assert.True(paused.GetProperty("progress").GetProperty("paused").GetBoolean());
        // It parks at the first block boundary, which a slow connection may take a while to reach.
        JsonElement still = default;
        // still starts as default, whose text is empty, so the loop polls at least once, up to 100
        // times 100 ms apart.
        for (var i = 0; i < 100 && !still.ToString().Contains("Em pausa"); i++)
        {
            await Task.Delay(100);
            still = await api.Call("GET", $"/api/jobs/{Str(started, "jobId")}");
        }
        // A paused job still reports "running".
        Assert.Equal("running", Str(still, "state"));
        Assert.Contains(still.GetProperty("progress").GetProperty("log").EnumerateArray(), l => Str(l, "text") == "Em pausa");
        await api.Call("POST", $"/api/jobs/{Str(started, "jobId")}/resume");
        var result = await api.Completed(started);
        // All 31 seeded messages were copied.
        Assert.Equal(31, Int(result, "totalCopied"));

        // Only the report's body contains "fatura", so one match.
        var found = await api.Call("POST", $"/api/accounts/{id}/search?take=5", new { text = "fatura" });
        Assert.Equal(1, found.GetProperty("total").GetInt64());
        var row = found.GetProperty("items")[0];
        // Every seeded date is after the since date, so total is 31; skipping 28 leaves 3 items,
        // below take=5.
        var page = await api.Call("POST", $"/api/accounts/{id}/search?skip=28&take=5", new { since = "2020-05-01" });
        Assert.Equal((31, 3), ((int)page.GetProperty("total").GetInt64(), page.GetProperty("items").GetArrayLength()));

        var msg = $"/api/accounts/{id}/messages/{row.GetProperty("id").GetInt64()}";
        var detail = await api.Call("GET", msg);
        Assert.Contains("fatura segue", Str(detail, "bodyText"));
        Assert.True(detail.GetProperty("hasHtml").GetBoolean());
        Assert.Equal("fatura.pdf", Str(detail.GetProperty("attachments")[0], "name"));
        // Attachment 0 comes back as the raw bytes seeded by Imap.Mail.
        var file = await api.Http.GetByteArrayAsync(msg + "/attachments/0");
        Assert.Equal("conteúdo do anexo"u8.ToArray(), file);
        using var html = await api.Http.GetAsync(msg + "/html");
        // The HTML view is served with a Content-Security-Policy that includes sandbox.
        Assert.Contains("sandbox", html.Headers.GetValues("Content-Security-Policy").Single());

        // Trashed messages leave the search, and come back in the trash view.
        var archiveId = Str(row, "archiveId");
        // Trashing needs the archive id from the search row plus the message ids.
        await api.Call("POST", $"/api/accounts/{id}/archives/{archiveId}/trash", new { ids = new[] { row.GetProperty("id").GetInt64() } });
        Assert.Equal(0, (await api.Call("POST", $"/api/accounts/{id}/search", new { text = "fatura" })).GetProperty("total").GetInt64());
        // deleted=only with an empty filter finds just the trashed message.
        Assert.Equal(1, (await api.Call("POST", $"/api/accounts/{id}/search?deleted=only", new { })).GetProperty("total").GetInt64());
    }

    [Fact]
    public async Task Rules_are_added_listed_and_run_by_hand_and_by_the_scheduler()
    {
        await using var api = await ApiServer.StartAsync();
        var user = Imap.NewUser();
        await Imap.Seed(user, Imap.Mail("Antiga", "Do ano passado.", Old));
        var id = Str(await api.Call("POST", "/api/accounts", Imap.Account("Regras", user), expect: 201), "id");

        // The English "weekly" is refused; the accepted values are the Portuguese names in the
        // message.
        var weekly = await api.Call("POST", "/api/rules", new { accountId = id, name = "Semanal", folders = new[] { "INBOX" }, olderThanDays = 30, schedule = "weekly" }, expect: 400);
        Assert.Equal("O horário tem de ser manual, diario, semanal ou mensal.", Str(weekly, "error"));
        // A daily rule at hour 3 for mail over 30 days old that asks for confirmation before
        // deleting.
        var rule = await api.Call("POST", "/api/rules", new
        {
            accountId = id, name = "Antigas", folders = new[] { "INBOX" }, olderThanDays = 30, schedule = "diario", runHour = 3,
            confirmBeforeDelete = true,
        });
        var listed = (await api.Call("GET", "/api/rules?accountId=" + id))[0];
        Assert.Equal(["INBOX"], listed.GetProperty("folders").EnumerateArray().Select(f => f.GetString()));
        // A scheduled rule already has its next run time.
        Assert.NotEqual(JsonValueKind.Null, listed.GetProperty("nextRunAt").ValueKind);

        // Scheduled, a rule that asks for confirmation archives without deleting on the server.
        var jobs = api.Services.Scheduler.Tick(DateTimeOffset.Now.AddDays(1));
        var scheduled = await api.Completed(JsonSerializer.SerializeToElement(new { jobId = Assert.Single(jobs) }));
        // One message copied and none deleted, and the rule's last status becomes needs_review.
        Assert.Equal((1, 0), (Int(scheduled, "totalCopied"), Int(scheduled, "totalDeleted")));
        Assert.Equal("needs_review", Str((await api.Call("GET", "/api/rules"))[0], "lastStatus"));

        // Run by hand, the user is there to confirm: the archived message is deleted on the server.
        var byHand = await api.Completed(await api.Call("POST", $"/api/rules/{Str(rule, "id")}/run"));
        // The manual run deletes the one message and sets lastStatus to ok.
        Assert.Equal(1, Int(byHand, "totalDeleted"));
        Assert.Equal("ok", Str((await api.Call("GET", "/api/rules"))[0], "lastStatus"));
    }

    [Fact]
    public async Task Local_backup_target_is_tested_run_listed_and_restored()
    {
        await using var api = await ApiServer.StartAsync();
        // Adding an account makes its (empty) archive file; no connection is needed for that.
        await api.Call("POST", "/api/accounts", new { kind = "imap", host = "127.0.0.1", port = 1, security = "none",
            username = "ana", password = "x", name = "Cópias", archivePath = "" }, expect: 201);
        var dir = ApiServer.Temp("copias");
        // An encrypted target with a passphrase, reused below both to test and to add.
        var target = new { name = "Disco", kind = "local", path = dir, encrypt = true, passphrase = "frase-muito-secreta", schedule = "afterArchive" };

        // The test route checks the target without saving it.
        Assert.True((await api.Call("POST", "/api/backup-targets/test", target)).GetProperty("ok").GetBoolean());
        var t = await api.Call("POST", "/api/backup-targets", target);
        Assert.True(t.GetProperty("hasPassphrase").GetBoolean());
        // Adding the same target again gets 409 on its name.
        Assert.Equal("Já existe um destino chamado 'Disco'.", Str(await api.Call("POST", "/api/backup-targets", target, expect: 409), "error"));
        var tid = Str(t, "id");

        var run = await api.Completed(await api.Call("POST", $"/api/backup-targets/{tid}/run"));
        // The one archive file was copied and none failed; the plan then marks that file
        // unchanged.
        Assert.Equal((1, 0), (Int(run, "succeeded"), Int(run, "failed")));
        Assert.Equal("unchanged", Str((await api.Call("GET", $"/api/backup-targets/{tid}/plan")).GetProperty("files")[0], "state"));
        // Exactly one backup is listed, and it is marked encrypted.
        var entry = Assert.Single((await api.Call("GET", $"/api/backup-targets/{tid}/backups")).EnumerateArray());
        Assert.True(entry.GetProperty("encrypted").GetBoolean());

        var outPath = Path.Combine(dir, "restaurado.arquivo.db");
        // The passphrase field is sent empty; the test expects the restore to complete and write a
        // non-empty file.
        var restored = await api.Completed(await api.Call("POST", $"/api/backup-targets/{tid}/restore",
            new { fileName = Str(entry, "fileName"), outPath, passphrase = "" }));
        Assert.True(File.Exists(outPath) && restored.GetProperty("bytes").GetInt64() > 0);
        // This folder lies outside DataDir, so DisposeAsync does not remove it.
        Directory.Delete(dir, true);
    }
}
