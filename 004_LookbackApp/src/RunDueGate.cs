namespace Lookback.App;

/// <summary>
/// Espera que nenhuma passagem do "--run-due" esteja a correr, para a janela não arrancar o seu
/// agendador ao lado dela.
/// </summary>
internal static class RunDueGate
{
    /// <summary>Volta quando o mutex está livre; lança <see cref="TimeoutException"/> se continuar
    /// ocupado ao fim de <paramref name="max"/>.</summary>
    public static void WaitUntilFree(string mutexName, TimeSpan max, CancellationToken ct)
    {
        using var mutex = new Mutex(false, mutexName);
        var deadline = DateTime.UtcNow + max;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            bool free;
            try
            {
                free = mutex.WaitOne(TimeSpan.FromMilliseconds(500));
            }
            catch (AbandonedMutexException)
            {
                free = true; // o dono morreu: está livre
            }
            if (free)
            {
                mutex.ReleaseMutex();
                return;
            }
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException("Uma passagem agendada continua a correr ao fim de " + max + ".");
        }
    }
}
