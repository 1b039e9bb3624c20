using System.Net;
using System.Text.Json;
using Lookback.Api;
using Lookback.Core.Backup;
using Lookback.Tests.Api;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Xunit;

namespace Lookback.Tests.Cloud;

/// <summary>
/// Os inícios de sessão Microsoft 365, Google Drive e OneDrive pela API, com as classes reais (MSAL, GoogleAuth,
/// OneDriveAuth) e o stand-in de tests/servers/cloud.start por trás do HTTPS_PROXY.
/// </summary>
public sealed class CloudFlowTests
{
    private const string ClientId = "lookback-testes";

    private static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v
            : throw new InvalidOperationException(
                $"{name} não está definido: corra os testes com tests/run (stand-in de tests/servers/cloud.start).");

    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    /// <summary>Um utilizador novo em cada teste: caixa de correio e ficheiros só dele no stand-in.</summary>
    private static string NewUser() => "u" + Guid.NewGuid().ToString("N")[..10] + "@lookback.test";

    /// <summary>Arranca o início de sessão, abre o endereço de verificação (o stand-in aprova-o) e espera o fim.</summary>
    private static async Task<string> SignIn(ApiServer api, string kind, string user)
    {
        _ = (Env("HTTPS_PROXY"), Env("SSL_CERT_FILE"));
        var start = await api.Call("POST", "/api/m365/start?kind=" + kind);
        var url = Str(start, "verificationUri");
        Assert.StartsWith(Env("LOOKBACK_CLOUD_STANDIN") + "/device?code=", url);
        using (var browser = new HttpClient())
            (await browser.GetAsync(url + "&user=" + Uri.EscapeDataString(user))).EnsureSuccessStatusCode();
        var flow = Str(start, "flowId");
        JsonElement state = default;
        for (var i = 0; i < 100; i++)
        {
            state = await api.Call("GET", "/api/m365/" + flow);
            if (Str(state, "state") != "pending") break;
            await Task.Delay(200);
        }
        Assert.True(Str(state, "state") == "done", state.ToString());
        return flow;
    }

    [Fact]
    public async Task Microsoft_365_account_signs_in_syncs_archives_and_renews_its_token_silently()
    {
        await using var api = await ApiServer.StartAsync();
        await api.Call("PUT", "/api/settings", new { m365ClientId = ClientId });
        var user = NewUser();
        var acc = await api.Call("POST", "/api/accounts", new { kind = "m365", name = "Empresa", flowId = await SignIn(api, "m365", user) }, expect: 201);
        Assert.Equal(user, Str(acc, "username"));
        var id = Str(acc, "id");
        var key = M365Accounts.SecretKey(id);
        var signedIn = api.Services.Secrets.Get(key)!;

        // The mailbox is filled over XOAUTH2 with a token from the saved session (not written back).
        var token = await api.Services.M365Auth.AcquireTokenAsync(ClientId, user, signedIn, default);
        using (var imap = new ImapClient())
        {
            await imap.ConnectAsync("outlook.office365.com", 993, SecureSocketOptions.SslOnConnect);
            await imap.AuthenticateAsync(new SaslMechanismOAuth2(user, token.AccessToken));
            await imap.Inbox.AppendAsync(new AppendRequest(Imap.Mail("Contrato na nuvem", "Assinado ontem.",
                new DateTimeOffset(2021, 3, 2, 9, 0, 0, TimeSpan.Zero)), MessageFlags.Seen));
            await imap.DisconnectAsync(true);
        }

        await api.Completed(await api.Call("POST", $"/api/accounts/{id}/sync"));
        // Access tokens live 240 s (cloud.start), under MSAL's 5-minute margin: the connection renewed the
        // session silently with the refresh token and saved the new cache.
        var renewed = api.Services.Secrets.Get(key);
        Assert.NotEqual(signedIn, renewed);
        var online = await api.Call("GET", $"/api/accounts/{id}/online/messages?folder=INBOX");
        Assert.Contains("Contrato na nuvem", online.ToString());

        var archived = await api.Completed(await api.Call("POST", $"/api/accounts/{id}/archive", new
        {
            folders = new[] { "INBOX" }, olderThan = "2030-01-01T00:00:00Z", deleteAfterVerify = false,
        }));
        Assert.Equal(1, archived.GetProperty("totalCopied").GetInt32());
        Assert.NotEqual(renewed, api.Services.Secrets.Get(key));
        var found = await api.Call("POST", $"/api/accounts/{id}/search", new { text = "assinado" });
        Assert.Equal(1, found.GetProperty("total").GetInt64());
    }

    [Theory]
    [InlineData("gdrive", "google")]
    [InlineData("onedrive", "onedrive")]
    public async Task Cloud_target_signs_in_backs_up_lists_and_restores(string kind, string store)
    {
        await using var api = await ApiServer.StartAsync();
        await api.Call("PUT", "/api/settings", new { m365ClientId = ClientId, googleClientId = ClientId, googleClientSecret = "segredo" });
        // Adding an account makes its (empty) archive file: that is what gets backed up.
        await api.Call("POST", "/api/accounts", new { kind = "imap", host = "127.0.0.1", port = 1, security = "none",
            username = "ana", password = "x", name = "Nuvem", archivePath = "" }, expect: 201);
        var user = NewUser();
        var t = await api.Call("POST", "/api/backup-targets", new
        {
            name = "Nuvem", kind, encrypt = true, passphrase = "frase-muito-secreta", flowId = await SignIn(api, store, user),
        });
        Assert.True(t.GetProperty("connected").GetBoolean(), t.ToString());
        var tid = Str(t, "id");

        var run = await api.Completed(await api.Call("POST", $"/api/backup-targets/{tid}/run"));
        Assert.Equal((1, 0), (run.GetProperty("succeeded").GetInt32(), run.GetProperty("failed").GetInt32()));
        Assert.True(Directory.Exists(Path.Combine(Env("LOOKBACK_CLOUD_DATA"), store, user)));
        var entry = Assert.Single((await api.Call("GET", $"/api/backup-targets/{tid}/backups")).EnumerateArray());
        Assert.Equal("Nuvem", Str(entry, "account"));

        var outPath = Path.Combine(api.DataDir, "restaurado.arquivo.db");
        await api.Completed(await api.Call("POST", $"/api/backup-targets/{tid}/restore",
            new { fileName = Str(entry, "fileName"), outPath, passphrase = "" }));
        // Decrypted on the way back: a SQLite file again (the copy is a VACUUM INTO snapshot, not the same bytes).
        Assert.Equal("SQLite format 3\0"u8.ToArray(), File.ReadAllBytes(outPath)[..16]);
    }

    /// <summary>Refuses every rename (PATCH) once Refuse is set; everything else reaches the stand-in.</summary>
    private sealed class RenameRefused() : DelegatingHandler(new HttpClientHandler())
    {
        public bool Refuse;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Refuse && request.Method == HttpMethod.Patch
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("{}") })
                : base.SendAsync(request, ct);
    }

    /// <summary>
    /// Uploading a name again when the rename fails keeps a complete copy: Drive the previous one under the
    /// name, OneDrive (which frees the name first) the new one as ".part".
    /// </summary>
    [Theory]
    [InlineData("gdrive", "google")]
    [InlineData("onedrive", "onedrive")]
    public async Task Failed_rename_keeps_a_complete_backup(string kind, string store)
    {
        await using var api = await ApiServer.StartAsync();
        await api.Call("PUT", "/api/settings", new { m365ClientId = ClientId, googleClientId = ClientId, googleClientSecret = "segredo" });
        var t = await api.Call("POST", "/api/backup-targets", new
        {
            name = "Nuvem", kind, encrypt = false, flowId = await SignIn(api, store, NewUser()),
        });
        var target = api.Services.WithConfig(c => c.GetBackupTarget(Str(t, "id")))!;
        var settings = BackupSettings.FromJson(target.SettingsJson);
        var secret = Backups.SecretFor(api.Services, kind, target.Id)!;
        var http = new RenameRefused();
        using var client = new HttpClient(http);
        await using var drive = kind == "gdrive"
            ? await GoogleDriveBackupProvider.ConnectAsync(settings, secret, null, api.Services.GoogleAuth, client, null, default)
            : await OneDriveBackupProvider.ConnectAsync(settings, secret, null, api.Services.OneDriveAuth, client, null, default);
        byte[] before = [1, 2, 3], after = [4, 5, 6, 7];
        await drive.UploadAsync("copia.lkb", new MemoryStream(before), default);

        http.Refuse = true;
        await Assert.ThrowsAnyAsync<Exception>(() => drive.UploadAsync("copia.lkb", new MemoryStream(after), default));
        var kept = new MemoryStream();
        await drive.DownloadAsync(kind == "gdrive" ? "copia.lkb" : "copia.lkb.part", kept, default);
        Assert.Equal(kind == "gdrive" ? before : after, kept.ToArray());
    }
}
