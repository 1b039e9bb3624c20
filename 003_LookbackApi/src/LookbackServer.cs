using Lookback.Core.Config;
using Lookback.Core.Mail;
using Lookback.Updates;
using Microsoft.Extensions.FileProviders;

namespace Lookback.Api;

/// <summary>Monta e arranca o servidor da interface. <c>Program.cs</c> fica reduzido ao
/// ponto de entrada; as opções de consola vivem em <see cref="ApiOptions"/>.</summary>
public static class LookbackServer
{
    /// <summary>Cookie de sessão da interface Web.</summary>
    public const string SessionCookie = "lb_session";

    /// <summary>Política aplicada às respostas da interface Web. Não há fontes, scripts ou
    /// ligações externas; tudo é do próprio servidor local.</summary>
    public const string AppCsp = "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; " +
        "img-src 'self' data:; font-src 'self' data:; connect-src 'self'; frame-src 'self'; " +
        "object-src 'none'; base-uri 'none'; form-action 'self'; frame-ancestors 'self'";

    /// <summary>Cria (sem arrancar) o servidor Kestrel com os endpoints do protocolo.</summary>
    public static WebApplication Build(ApiOptions options)
    {
        // Outside dev mode the session middleware needs a non-empty token. Without one, any token
        // check would fail, or the protection would have nothing to compare against.
        if (!options.Dev && string.IsNullOrEmpty(options.Token))
            throw new ArgumentException("É obrigatório um token fora do modo de desenvolvimento.", nameof(options));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
        });
        // The server binds to the IPv4 loopback only, so other machines cannot reach it.
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        builder.WebHost.ConfigureKestrel(k => k.AddServerHeader = false);

        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new FileLoggerProvider(Path.Combine(options.DataDir, "logs")));
        if (options.Dev) builder.Logging.AddConsole();

        var services = new AppServices(options);
        builder.Services.AddSingleton(services);

        var app = builder.Build();
        // Shared services are disposed only after the host has fully stopped, once no request can
        // still be using them.
        app.Lifetime.ApplicationStopped.Register(services.Dispose);

        // Order matters. The error handler wraps everything after it, headers are added before any
        // short-circuit in session protection, and session protection runs before static files so
        // those files are also protected.
        UseErrorHandling(app);
        UseSecurityHeaders(app);
        if (!options.Dev) UseSessionProtection(app, options.Token!);
        UseWebRoot(app, options);
        Endpoints.Map(app);

        // Automação criada antes deste processo existir: implanta o que o estado pede e
        // limpa o que ele não pede. Em segundo plano para não atrasar o arranque.
        services.BackgroundTask.Log
            = services.Scheduler.Log
            = services.Updates.Log
            = app.Logger;
        app.Lifetime.ApplicationStarted.Register(services.Updates.Start);
        if (options.ScheduledTasks != null)
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                // Reconciling runs on the thread pool so that the ApplicationStarted callbacks and
                // startup return without waiting for it.
                Task.Run(() => services.BackgroundTask.Reconcile(false));
            });
        if (options.EnableScheduler)
            app.Lifetime.ApplicationStarted.Register(services.Scheduler.Start);
        return app;
    }

    /// <summary>Desliga pelo tempo indicado. O MailKit pode bloquear em rede, por isso
    /// chama-se <see cref="JobManager.CancelAllAndWait"/>, que respeita o prazo.</summary>
    public static void Shutdown(WebApplication app, TimeSpan wait)
    {
        var services = app.Services.GetRequiredService<AppServices>();
        // The scheduler stops first so that it cannot start new jobs while the running ones are
        // being cancelled.
        services.Scheduler.Dispose();
        services.Jobs.CancelAllAndWait(wait);
        // The host stops only after jobs are cancelled or the wait has expired, which keeps a
        // blocked job from holding shutdown past the deadline.
        app.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>Converte exceções de aplicação em respostas JSON.</summary>
    private static void UseErrorHandling(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            try
            {
                await next();
            }
            catch (ApiException ex)
            {
                // ApiException carries its own status and body. Everything else gets the status
                // ErrorMessages.StatusFor picks (502 server/TLS, 504 timeout, else 500) with a
                // friendly message.
                ctx.Response.StatusCode = ex.Status;
                await ctx.Response.WriteAsJsonAsync(ex.Body);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = ErrorMessages.StatusFor(ex);
                await ctx.Response.WriteAsJsonAsync(new ErrorBody(ErrorMessages.Friendly(ex)));
            }
        });
    }

    /// <summary>Cabeçalhos de segurança em todas as respostas. O CSP protege a interface
    /// Web: os dados vêm de ligações de utilizadores e nunca podem executar scripts.</summary>
    private static void UseSecurityHeaders(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            var headers = ctx.Response.Headers;
            headers["X-Content-Type-Options"] = "nosniff";
            headers["Referrer-Policy"] = "no-referrer";
            headers["X-Frame-Options"] = "SAMEORIGIN";
            // API responses are never cached. Other paths get the CSP, and their caching is set
            // per file in UseWebRoot.
            if (ctx.Request.Path.StartsWithSegments("/api"))
                headers["Cache-Control"] = "no-store";   // o da interface é tratado em UseWebRoot
            else
            {
                headers["Content-Security-Policy"] = AppCsp;
            }
            await next();
        });
    }

    /// <summary>Comparação de tokens em tempo constante, para que o tempo de resposta não
    /// revele caracteres do token.</summary>
    private static bool TokenMatches(string? candidate, byte[] token)
    {
        if (string.IsNullOrEmpty(candidate)) return false;
        // FixedTimeEquals returns false at once when the lengths differ, so only the length can
        // show through timing, never the matching prefix.
        byte[] a = System.Text.Encoding.UTF8.GetBytes(candidate);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, token);
    }

    /// <summary>Protege a interface Web: tráfego local, pedidos de outra origem recusados
    /// e uma sessão em cookie de uso exclusivo. Não proteger deixaria os dados legíveis por
    /// qualquer página aberta no navegador (CORS).</summary>
    private static void UseSessionProtection(WebApplication app, string token)
    {
        // The expected bytes are encoded once, when the server is built, rather than on every
        // request.
        byte[] tokenBytes = System.Text.Encoding.UTF8.GetBytes(token);

        app.Use(async (ctx, next) =>
        {
            var request = ctx.Request;

            // Protege todas as respostas, incluindo ficheiros estáticos.
            string host = request.Host.Host;
            bool localName = host == "127.0.0.1" || host == "localhost";
            // A request is served only when its Host header names the loopback address and the
            // same port the connection arrived on. A Host without a port counts as 80, so on any
            // other port it must carry the port explicitly. A page reached through another host
            // name that resolves to this machine gets 400 before any token check.
            if (!localName || (request.Host.Port ?? 80) != ctx.Connection.LocalPort)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("Pedido recusado.");
                return;
            }

            if (HttpMethods.IsPost(request.Method) || HttpMethods.IsPut(request.Method)
                || HttpMethods.IsDelete(request.Method) || HttpMethods.IsPatch(request.Method))
            {
                string origin = request.Headers.Origin.ToString();
                if (origin.Length > 0 && !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri)
                    && string.Equals(originUri.Authority, request.Host.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    ctx.Response.StatusCode = 403;
                    await ctx.Response.WriteAsync("Origem recusada.");
                    return;
                }
            }

            // The cookie is checked first. The query token "t" is only consulted when the cookie
            // is missing or wrong.
            bool authorized = TokenMatches(request.Cookies[SessionCookie], tokenBytes);
            if (!authorized && request.Query.TryGetValue("t", out var presented)
                && TokenMatches(presented.ToString(), tokenBytes))
            {
                // SameSite=Strict além do token: mesmo que este endereço seja partilhado,
                // uma página de outro site não consegue fazer o pedido arrastar o cookie.
                ctx.Response.Cookies.Append(SessionCookie, token, new CookieOptions
                {
                    HttpOnly = true,
                    SameSite = SameSiteMode.Strict,
                    Path = "/",
                    IsEssential = true,
                });
                // Entrada na interface: remove o token da barra de endereços.
                if (!request.Path.StartsWithSegments("/api"))
                {
                    // Redirecting to the bare path drops the whole query string, not just "t", so
                    // the browser shows the address without the token. The cookie set above rides
                    // on the redirect response.
                    ctx.Response.Redirect(request.Path.HasValue ? request.Path.Value! : "/");
                    return;
                }
                // For /api requests a valid query token authorizes this request directly, and the
                // cookie also takes effect for later calls.
                authorized = true;
            }
            if (!authorized)
            {
                ctx.Response.StatusCode = 401;
                if (request.Path.StartsWithSegments("/api"))
                    await ctx.Response.WriteAsJsonAsync(new ErrorBody("Sessão inválida. Abra o Lookback pela aplicação."));
                else
                    await ctx.Response.WriteAsync("Sessão inválida. Abra o Lookback pela aplicação.");
                return;
            }

            await next();
        });
    }

    /// <summary>Serve a interface compilada a partir da pasta indicada; sem ela, a raiz
    /// mostra uma página a explicar como a compilar.</summary>
    private static void UseWebRoot(WebApplication app, ApiOptions options)
    {
        string? web = options.WebRoot;
        if (!string.IsNullOrEmpty(web) && File.Exists(Path.Combine(web, "index.html")))
        {
            var files = new PhysicalFileProvider(web);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files,
                OnPrepareResponse = ctx =>
                {
                    // Only index.html is revalidated every time. The other built files keep the
                    // default caching.
                    if (ctx.File.Name.Equals("index.html", StringComparison.OrdinalIgnoreCase))
                        ctx.Context.Response.Headers["Cache-Control"] = "no-cache";   // a shell, sempre fresca
                },
            });
        }
        else
        {
            // Without a built interface only "/" answers, with instructions. Other non-API paths
            // fall through.
            app.MapGet("/", () => Results.Content(
                "<!doctype html><meta charset=\"utf-8\"><title>Lookback</title><body style=\"font-family:system-ui;margin:3rem\">"
              + "<h1>Interface não encontrada</h1>"
              + "<p>A pasta <code>wwwroot</code> com a interface compilada não está ao lado da aplicação. "
              + "Compile-a com <code>scripts/build-ui</code> e volte a compilar a aplicação.</p></body>",
                "text/html; charset=utf-8"));
        }
    }
}

// ----------------------------------------------------------------------
// Início de sessão Microsoft em direto
// ----------------------------------------------------------------------

/// <summary>
/// Um início de sessão em curso.
///
/// <para>O início de sessão por código espera até o utilizador aceitar o código. Este
/// objeto corre esse pedido numa tarefa de fundo e expõe o estado em que está, para a
/// interface o mostrar e cancelar.</para>
/// </summary>
sealed class M365Flow
{
    private readonly object _lock = new();

    /// <summary>Identifica o fluxo na interface (obter e cancelar).</summary>
    public string Id { get; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>Tipo do fluxo; por omissão "m365".</summary>
    public string Kind { get; init; } = "m365";

    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;

    /// <summary>Cancela o fluxo e fecha o pedido ao Microsoft em curso.</summary>
    public CancellationTokenSource Cts { get; } = new();

    /// <summary>
    /// This is "pending" until the background task calls Complete ("done") or Fail ("failed").
    /// Changes happen under _lock.
    /// </summary>
    public string State { get; private set; } = "pending";
    public string? Error { get; private set; }
    public M365SignInResult? Result { get; private set; }

    public void Complete(M365SignInResult result)
    {
        lock (_lock)
        {
            State = "done";
            Result = result;
        }
    }

    public void Fail(string error)
    {
        lock (_lock)
        {
            State = "failed";
            Error = error;
        }
    }
}

/// <summary>Fluxos de início de sessão em curso, pelo seu identificador.</summary>
sealed class M365Flows
{
    /// <summary>Um fluxo abandonado expira, para não ficar a ocupar este processo.</summary>
    private static readonly TimeSpan Keep = TimeSpan.FromMinutes(30);

    private readonly object _gate = new();
    private readonly Dictionary<string, M365Flow> _flows = new();

    /// <summary>Arranca o pedido ao Microsoft numa tarefa de fundo e espera até haver o
    /// código para apresentar. O fluxo tem o seu próprio
    /// <see cref="CancellationTokenSource"/>, separado do token do pedido.</summary>
    public Task<(M365Flow Flow, DeviceCodeInfo Code)> StartAsync(
        IM365Auth auth, string clientId, CancellationToken ct)
        => StartAsync("m365", (onCode, c) => auth.SignInAsync(clientId, onCode, c), ct);

    public async Task<(M365Flow Flow, DeviceCodeInfo Code)> StartAsync(
        string kind, Func<Action<DeviceCodeInfo>, CancellationToken, Task<M365SignInResult>> signIn,
        CancellationToken ct)
    {
        var flow = new M365Flow { Kind = kind };
        // Continuations run asynchronously, so the waiting caller never resumes inline on the
        // sign-in task when the code is set.
        var code = new TaskCompletionSource<DeviceCodeInfo>(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_gate)
        {
            // Expired flows are pruned only here, when a new flow starts. They are cancelled as
            // well as dropped, so their background tasks end.
            foreach (var old in _flows.Values.Where(f => DateTimeOffset.UtcNow - f.Started > Keep).ToList())
            {
                old.Cts.Cancel();
                _flows.Remove(old.Id);
            }
            _flows[flow.Id] = flow;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The sign-in runs on the flow's own token, so cancelling the HTTP request that
                // started it does not stop a sign-in whose code was already shown.
                var result = await signIn(info => code.TrySetResult(info), flow.Cts.Token);
                flow.Complete(result);
            }
            catch (OperationCanceledException)
            {
                flow.Fail("O início de sessão foi cancelado ou expirou.");
                // The code is cancelled too, so the waiting StartAsync stops at once instead of
                // timing out. When the code had already arrived, this has no effect.
                code.TrySetCanceled();
            }
            catch (Exception ex)
            {
                flow.Fail(ErrorMessages.Friendly(ex));
                code.TrySetException(ex);   // sem efeito se o código já chegou
            }
        });

        try
        {
            // This waits only for the code, not for the sign-in. If no code arrives within 30
            // seconds or the caller cancels, the flow is removed, which also cancels its
            // background sign-in.
            return (flow, await code.Task.WaitAsync(TimeSpan.FromSeconds(30), ct));
        }
        catch
        {
            Remove(flow.Id);
            throw;
        }
    }

    /// <summary>O fluxo, se ainda existir; caso contrário, erro 404.</summary>
    public M365Flow Get(string id)
    {
        lock (_gate)
            return _flows.TryGetValue(id, out var flow)
                ? flow
                : throw new ApiException(404, "O início de sessão já não existe. Comece outra vez.");
    }

    /// <summary>O fluxo, ou null se já não existir.</summary>
    public M365Flow? Peek(string id)
    {
        lock (_gate)
            return _flows.TryGetValue(id, out var flow) ? flow : null;
    }

    public void Remove(string id)
    {
        lock (_gate)
        {
            // The flow is cancelled only if it was still registered, so removing an unknown id
            // does nothing.
            if (_flows.Remove(id, out var flow)) flow.Cts.Cancel();
        }
    }

    /// <summary>Cancela e remove todos os fluxos.</summary>
    public void CancelAll()
    {
        lock (_gate)
        {
            // Every flow is cancelled before the map is cleared, so no background sign-in outlives
            // the registry.
            foreach (var flow in _flows.Values) flow.Cts.Cancel();
            _flows.Clear();
        }
    }
}
