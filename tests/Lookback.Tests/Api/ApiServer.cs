/*
 * Starts the real Lookback web server in-process on a loopback port with its own data folder, and
 * pairs it with an HttpClient that already carries the session cookie, so tests call the API as a
 * signed-in user. Call sends one JSON request and asserts its status. WaitJob and Completed poll
 * the jobs routes until a background job stops running. DisposeAsync stops the server and removes
 * the folder. Imap reads the test IMAP server's host, port and shared password from environment
 * variables, builds the request bodies the API expects, and appends messages built by Mail to a
 * user's inbox.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lookback.Api;
using Lookback.Core.Backup;
using Lookback.Core.Mail;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Microsoft.AspNetCore.Builder;
using MimeKit;
using Xunit;

namespace Lookback.Tests.Api;

/// <summary>O servidor real (LookbackServer.Build) numa porta de loopback, com uma pasta de dados temporária.</summary>
internal sealed class ApiServer : IAsyncDisposable
{
    /// <summary>
    /// One value is given to the server as its session token and sent back as the session cookie,
    /// which is what gets Http past the API's session check.
    /// </summary>
    public const string Token = "token-de-teste";
    public string DataDir { get; } = Temp("api");
    public WebApplication App { get; private set; } = null!;
    public HttpClient Http { get; private set; } = null!;
    public AppServices Services => (AppServices)App.Services.GetService(typeof(AppServices))!;

    /// <summary>
    /// The root is LOOKBACK_TEST_DIR when it is set and non-empty, else the system temp folder; the
    /// name is the prefix, a dash and the first 8 hex digits of a new GUID, e.g. "api-3f9a0c1b".
    /// Only the path is built; nothing is created here.
    /// </summary>
    public static string Temp(string prefix) => Path.Combine(
        Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR") is { Length: > 0 } d ? d : Path.GetTempPath(),
        prefix + "-" + Guid.NewGuid().ToString("N")[..8]);

    public static async Task<ApiServer> StartAsync(IM365Auth? m365 = null, IGoogleAuth? google = null)
    {
        var api = new ApiServer();
        // Port 0 lets the OS pick a free port, and with the scheduler off no job starts unless a
        // test calls Scheduler.Tick itself.
        api.App = LookbackServer.Build(new ApiOptions
        {
            DataDir = api.DataDir, Port = 0, Token = Token, EnableScheduler = false, M365Auth = m365, GoogleAuth = google,
        });
        await api.App.StartAsync();
        // The bound address is only known after StartAsync, so the first URL is read afterwards.
        var url = new Uri(api.App.Urls.First());
        var cookies = new CookieContainer();
        cookies.Add(url, new Cookie(LookbackServer.SessionCookie, Token));
        // The cookie container sends the session cookie on every request to this URL, and relative
        // paths passed to Call resolve against BaseAddress.
        api.Http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = url };
        return api;
    }

    /// <summary>Um pedido JSON; falha com o corpo da resposta quando o estado não é o esperado.</summary>
    public async Task<JsonElement> Call(string method, string path, object? body = null, int expect = 200)
    {
        using var req = new HttpRequestMessage(new HttpMethod(method), path)
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        using var resp = await Http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        Assert.True((int)resp.StatusCode == expect, $"{method} {path}: {(int)resp.StatusCode} {text}");
        // An empty body, as from a 204, yields a default JsonElement; Clone keeps the element
        // usable apart from its JsonDocument.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Segue uma tarefa pelas rotas das tarefas até acabar.</summary>
    public async Task<JsonElement> WaitJob(JsonElement started)
    {
        var id = started.GetProperty("jobId").GetString();
        // 600 polls 100 ms apart allow about a minute; any state other than "running", failed as
        // well as completed, ends the loop.
        for (var i = 0; i < 600; i++)
        {
            var job = await Call("GET", "/api/jobs/" + id);
            if (job.GetProperty("state").GetString() != "running") return job;
            await Task.Delay(100);
        }
        throw new TimeoutException("A tarefa " + id + " não acabou.");
    }

    public async Task<JsonElement> Completed(JsonElement started)
    {
        var job = await WaitJob(started);
        // Unlike WaitJob, a failed job fails the test here, with the whole job JSON as the
        // message.
        Assert.True(job.GetProperty("state").GetString() == "completed", job.ToString());
        return job.GetProperty("result");
    }

    public async ValueTask DisposeAsync()
    {
        Http?.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        // The folder is removed only after the server has stopped; an IOException leaves it behind
        // instead of failing the test.
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}

/// <summary>O Dovecot de tests/servers/imap.start: cada teste usa um utilizador novo, com a caixa vazia.</summary>
internal static class Imap
{
    /// <summary>
    /// A missing or empty variable throws with a hint, so a test needing IMAP fails with that
    /// message rather than a connection error.
    /// </summary>
    private static string Env(string name) =>
        Environment.GetEnvironmentVariable("LOOKBACK_TEST_IMAP_" + name) is { Length: > 0 } v ? v
            : throw new InvalidOperationException(
                $"LOOKBACK_TEST_IMAP_{name} não está definido: corra os testes com tests/run (Dovecot de tests/servers/imap.start).");

    public static string Host => Env("HOST");
    public static int Port => int.Parse(Env("PORT"));
    public static string Password => Env("ANYPASS");
    public static string NewUser() => "api" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Property names are lowercase so they serialise to the JSON fields the API reads; a
    /// non-default password lets a test check a refused login.
    /// </summary>
    public static object Connection(string user, string? password = null) => new
    {
        kind = "imap", host = Host, port = Port, security = "none", username = user, password = password ?? Password,
    };

    public static object Account(string name, string user) => new
    {
        kind = "imap", host = Host, port = Port, security = "none", username = user, password = Password,
        name, archivePath = "",
    };

    /// <summary>Põe mensagens na caixa de entrada, com a data de chegada dada.</summary>
    public static async Task Seed(string user, params MimeMessage[] messages)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(Host, Port, SecureSocketOptions.None);
        await client.AuthenticateAsync(user, Password);
        foreach (var m in messages)
            await client.Inbox.AppendAsync(new AppendRequest(m, MessageFlags.Seen) { InternalDate = m.Date });
        await client.DisconnectAsync(true);
    }

    public static MimeMessage Mail(string subject, string text, DateTimeOffset date, string? html = null, string? attachment = null)
    {
        var m = new MimeMessage { Subject = subject, Date = date };
        m.From.Add(MailboxAddress.Parse("Ana Sousa <ana@exemplo.example>"));
        m.To.Add(MailboxAddress.Parse("equipa@exemplo.example"));
        // With html null the body is text only; the attachment bytes are fixed, so a test can
        // compare a download against the same literal.
        var b = new BodyBuilder { TextBody = text, HtmlBody = html };
        if (attachment is not null) b.Attachments.Add(attachment, "conteúdo do anexo"u8.ToArray());
        m.Body = b.ToMessageBody();
        return m;
    }
}
