using Lookback.Api;
using Microsoft.Extensions.Logging;

namespace Lookback.App;

/// <summary>
/// Uma passagem do "--run-due", iniciada pelo agendador do sistema: arranca as regras e as cópias
/// vencidas, espera que acabem e sai. Não corre com a janela aberta (ela tem o seu agendador) nem
/// ao lado de outra passagem.
/// </summary>
internal static class RunDue
{
    public static int Run(ApiOptions options, string singleInstanceMutex, string runOnceMutex)
    {
        if (Mutex.TryOpenExisting(singleInstanceMutex, out var window))
        {
            window.Dispose();
            return 0;
        }

        using var once = new Mutex(false, runOnceMutex);
        try
        {
            if (!once.WaitOne(0)) return 0;
        }
        catch (AbandonedMutexException)
        {
            // A passagem anterior morreu com o mutex: fica nosso.
        }

        using var logs = new FileLoggerProvider(Path.Combine(options.DataDir, "logs"));
        var log = logs.CreateLogger("Lookback.RunDue");
        try
        {
            using var services = new AppServices(options);
            services.Scheduler.Log = log;
            var started = services.Scheduler.Tick(services.Now);
            log.LogInformation("Passagem agendada: {Count} tarefa(s) iniciada(s)", started.Count);
            // Espera por tudo o que corre, não só pelo que o Tick abriu: as regras abrem as cópias
            // "depois de arquivar" por si.
            while (services.Jobs.RunningSummary() != null) Thread.Sleep(TimeSpan.FromSeconds(1));
            return 0;
        }
        catch (Exception e)
        {
            log.LogError(e, "Falha na passagem agendada");
            return 1;
        }
        finally
        {
            once.ReleaseMutex();
        }
    }
}
