using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Lookback.Api;
using Lookback.App.Updates;
using Lookback.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Photino.NET;

namespace Lookback.App;

/// <summary>
/// Lookback: a aplicação desktop. Aplicação-servidora: a interface web é servida por um servidor local
/// e aberta numa janela nativa (Photino).
///
/// Argumentos: [--dev] [--headless] [--home &lt;pasta de dados&gt;] [--port &lt;n&gt;]
/// </summary>
internal static class Program
{
    private const string Title = "Northbeam Lookback";

    /// <summary>
    /// On Windows, the native window and its dialogs need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // macOS: o serviço de fundo arranca esta aplicação com "--servico".
        if (OperatingSystem.IsMacOS() && args.FirstOrDefault() == MacService.Argument)
        {
            // The service path returns before any argument parsing or data-folder creation.
            return MacDaemon.Run();
        }

        var dev = args.Contains("--dev");
        var headless = args.Contains("--headless"); // serviço/debug: só o servidor, sem janela
        var requestedPort = ReadInt(args, "--port", 0);
        var home = ReadValue(args, "--home") ?? Lookback.Core.Config.DataDirectory.Default();
        // The folder must exist before the server starts, because ReportCrash writes its log under
        // it.
        Directory.CreateDirectory(home);

        // Atualizações só numa cópia instalada — ou quando se define LOOKBACK_UPDATES=1.
        var simulatedUpdates = Environment.GetEnvironmentVariable("LOOKBACK_UPDATES") == "1";
        // A null installer turns off update checks: InstallingVersion then returns null without
        // asking anything.
        IUpdateInstaller? updateInstaller =
            OperatingSystem.IsWindows() && (InstalledCopy() || simulatedUpdates) ? new WindowsUpdateInstaller()
            : OperatingSystem.IsMacOS() && (MacService.InstalledCopy(Environment.ProcessPath) || simulatedUpdates) ? new MacUpdateInstaller()
            : null;

        var openedByService = args.Contains("--aberta-pelo-servico");
        var version = typeof(Program).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion?.Split('+')[0] ?? "0.0.0";

        // "--run-due" corre como processo efémero (iniciado pelo agendador nativo): sem janela nem hosting de UI.
        if (args.Contains("--run-due"))
        {
            // A scheduled run that starts during an install exits with 0 and does no work.
            if (InstallingVersion(updateInstaller) is not null)
            {
                return 0; // a ser atualizado: não executa tarefas agendadas com a versão antiga
            }
            // Both mutex names are passed so that this short-lived run and the open window can
            // coordinate.
            return RunDue.Run(new ApiOptions { DataDir = home, Version = version }, SingleInstanceMutexName, RunOnceMutexName);
        }

        // Atualização em curso: ninguém abre Lookback até ela acabar.
        if (!headless && !dev && !openedByService && InstallingVersion(updateInstaller) is { } underway)
        {
            NativeMessage.Show(Title, "O Lookback está a ser atualizado para a versão " + underway + ".\n\n"
                + "Abre-se sozinho quando terminar.", error: false);
            return 0;
        }

        // Uma só instância (exceto em --headless e --dev, para depuração): uma segunda cópia sai logo.
        var singleInstance = headless || dev ? null : TryAcquireSingleInstance();

        try
        {
            // The second copy exits quietly with 0.
            if (!headless && !dev && singleInstance is null)
            {
                return 0;
            }

            var shell = new PhotinoShell();
            var token = NewToken();
            var app = LookbackServer.Build(new ApiOptions
            {
                DataDir = home,
                Port = requestedPort,
                Token = dev ? null : token,
                Dev = dev,
                EnableScheduler = headless || dev,
                // Windows: execução das tarefas agendadas pelo "Windows Task Scheduler" nativo.
                ScheduledTasks = OperatingSystem.IsWindows() && !headless && !dev
                    ? new WindowsScheduledTaskService() : null,
                // Tarefas automáticas: reinvoca esta aplicação como "--run-due" (efémero).
                BackgroundTaskExe = Environment.ProcessPath,
                BackgroundTaskHome = ReadValue(args, "--home"),
                WebRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
                Shell = headless ? null : shell,
                Version = version,
                UpdateInstaller = updateInstaller,
                // Atualizações automáticas só com um instalador e com janela.
                UpdatesAutomatic = updateInstaller is not null && !headless && !dev,
                OpenedByUpdateService = openedByService,
            });

            // Urls is read only after the server has started, when the bound address is known.
            app.StartAsync().GetAwaiter().GetResult();
            var url = app.Urls.First().TrimEnd('/');
            var openUrl = dev ? url + "/" : url + "/?t=" + token; // dev: sem token

            if (headless)
            {
                Console.WriteLine("Lookback a correr em " + openUrl);
                Console.WriteLine("Prima Ctrl+C para terminar.");
                // Blocks until the host is asked to stop, for example with Ctrl+C; then, as when the
                // window closes, the running jobs are cancelled before the host stops.
                app.Lifetime.ApplicationStopping.WaitHandle.WaitOne();
                LookbackServer.Shutdown(app, TimeSpan.FromSeconds(10));
                return 0;
            }

            PhotinoWindow? window = null;
            // This is cancelled when the window closes, so a late-freed gate cannot start the
            // scheduler during shutdown.
            using var gateCts = new CancellationTokenSource();
            if (!headless && !dev)
            {
                // Arranque do agendador fora da thread da janela. Espera o fim de uma passagem do "--run-due"
                // em curso — até 30 min — para as duas nunca correrem em paralelo.
                var services = app.Services.GetRequiredService<AppServices>();
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Any failure leaves the scheduler unstarted without stopping the app.
                        RunDueGate.WaitUntilFree(RunOnceMutexName, TimeSpan.FromMinutes(30), gateCts.Token);
                        // The window may have closed while the wait was in progress.
                        if (!gateCts.IsCancellationRequested)
                        {
                            services.Scheduler.Start();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }

            window = new PhotinoWindow()
                .SetTitle(Title)
                .SetUseOsDefaultSize(false)
                .SetSize(new System.Drawing.Size(1360, 860))
                .SetMinSize(1000, 680)
                .Center()
                .SetResizable(true)
                .SetDevToolsEnabled(dev);

            // Ícone do Windows.
            var icon = Path.Combine(AppContext.BaseDirectory, "lookback.ico");
            if (OperatingSystem.IsWindows() && File.Exists(icon))
            {
                window.SetIconFile(icon);
            }

            if (OperatingSystem.IsWindows())
            {
                // The colour is applied on creation because the native handle only exists from
                // then on.
                window.RegisterWindowCreatedHandler((_, _) => NativeWindow.PaintTitleBar(window.WindowHandle, 0x0F, 0x6C, 0xBD));
            }

            // This must be set before Load, so folder requests from the page find the window.
            shell.Window = window;
            window.Load(openUrl);
            window.WaitForClose();
            // Cancel comes before Shutdown, so the gate task cannot start the scheduler on a
            // server that is stopping.
            gateCts.Cancel();
            LookbackServer.Shutdown(app, TimeSpan.FromSeconds(10));
            return 0;
        }
        catch (Exception ex)
        {
            ReportCrash(home, ex);
            return 1;
        }
        finally
        {
            // Disposing releases the name, so a later copy can create the mutex again.
            singleInstance?.Dispose();
        }
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters ending in one "="; after the URL-safe swaps and
    /// the trim, the token has 43 characters.
    /// </summary>
    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>Nome do mutex de instância única (Local, sem requisito de admin).</summary>
    private const string SingleInstanceMutexName = "Local\\Lookback.App.SingleInstance";
    /// <summary>Nome do mutex de uma passagem do "--run-due" em curso.</summary>
    private const string RunOnceMutexName = "Local\\Lookback.RunDue";

    /// <summary>Cria o mutex da aplicação ou devolve null se já existir outra. Em caso de erro, devolve um mutex sem dono, para a aplicação abrir na mesma.</summary>
    private static Mutex? TryAcquireSingleInstance()
    {
        try
        {
            var mutex = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
            if (createdNew)
            {
                return mutex;
            }
            mutex.Dispose();
            return null;
        }
        catch
        {
            // An unnamed, unowned mutex keeps the result non-null, so the app still opens without
            // single-instance protection.
            return new Mutex(initiallyOwned: false);
        }
    }

    /// <summary>
    /// True se esta cópia é a <b>instalada</b>: o "LookbackAtualizacoes.exe" está na mesma pasta.
    /// </summary>
    private static bool InstalledCopy()
        => File.Exists(Path.Combine(AppContext.BaseDirectory, "LookbackAtualizacoes.exe"));

    /// <summary>Versão que o serviço de atualizações está a instalar agora, se a houver (null se não responder em 10 s).</summary>
    private static string? InstallingVersion(IUpdateInstaller? installer)
    {
        if (installer is null)
        {
            return null;
        }
        try
        {
            // A service that hangs longer than 10 s is treated as "no install underway".
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var reply = installer.AskAsync(ServiceProtocol.State, cancel.Token).GetAwaiter().GetResult();
            return reply?.Installing;
        }
        catch
        {
            return null; // o serviço não responde — não há nada a bloquear
        }
    }

    private static string? ReadValue(string[] args, string name)
    {
        // The loop stops one short of the end: a name in last position has no value and is
        // ignored. Matching ignores case, and the first match wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    /// <summary>
    /// A missing or non-numeric value gives the fallback.
    /// </summary>
    private static int ReadInt(string[] args, string name, int fallback)
        => int.TryParse(ReadValue(args, name), out var value) ? value : fallback;

    private static void ReportCrash(string home, Exception ex)
    {
        try
        {
            var log = Path.Combine(home, "logs");
            Directory.CreateDirectory(log);
            // Appends to one file per local day, for example lookback-20240131.log.
            File.AppendAllText(Path.Combine(log, $"lookback-{DateTime.Now:yyyyMMdd}.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [Critical] Falha ao iniciar: {ex}{Environment.NewLine}");
        }
        catch
        {
            // sem disco: seguimos para a mensagem
        }

        var text = "Não foi possível abrir o Lookback.\n\n" + ex.Message
            + "\n\nSe usa Windows, confirme que o Microsoft Edge WebView2 Runtime está instalado"
            + " (https://developer.microsoft.com/microsoft-edge/webview2/)."
            + "\nDetalhes em: " + Path.Combine(home, "logs");
        // Other systems have no native box here, so the text goes to stderr.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
        {
            NativeMessage.Show(Title, text);
        }
        else
        {
            Console.Error.WriteLine(text);
        }
    }
}
