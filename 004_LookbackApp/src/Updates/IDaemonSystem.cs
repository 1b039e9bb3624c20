using System.Diagnostics;

namespace Lookback.App.Updates;

/// <summary>
/// O que o serviço precisa do sistema, e de mais nada: arrancar e matar processos, pôr alguém a
/// correr numa sessão e saber a versão de um executável.
/// </summary>
internal interface IDaemonSystem
{
    string Platform { get; }

    ProcessStartInfo InstallCommand(string installer, string log);

    /// <summary>Processos da aplicação no mesmo caminho, com o dono de cada um.</summary>
    IReadOnlyList<(int Pid, int User)> AppProcesses();

    void Kill(int pid);

    Process? Start(ProcessStartInfo start);

    bool StillRunning(int pid, DateTime started);

    /// <summary>
    /// The session value is used as a user id when the app is relaunched, and the call throws if
    /// the executable has no enclosing bundle or launchctl fails to start.
    /// </summary>
    void StartInSession(int session, string executable, IReadOnlyList<string> arguments);

    /// <summary>A versão do executável assente no disco, lida da dll ao lado; sem ela, nenhuma.</summary>
    Version? VersionOf(string executable);

    /// <summary>O canal de testes só é permitido quando o ficheiro que o autoriza existe na pasta de
    /// dados do serviço.</summary>
    bool TestChannelAllowed();

    DateTimeOffset Now { get; }

    Task Delay(TimeSpan time, CancellationToken ct);
}
