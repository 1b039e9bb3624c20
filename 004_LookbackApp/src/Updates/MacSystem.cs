using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Lookback.Updates;

namespace Lookback.App.Updates;

/// <summary>O <see cref="IDaemonSystem"/> do macOS.</summary>
internal sealed class MacSystem : IDaemonSystem
{
    /// <summary>
    /// These values are passed straight to getsockopt as the socket level and the option that
    /// returns the peer's pid.
    /// </summary>
    private const int SolLocal = 0;
    private const int LocalPeerPid = 2;

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int option, ref int value, ref int size);

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    public string Platform => Platforms.Current ?? "macos-arm64";

    public ProcessStartInfo InstallCommand(string installer, string log) => Installer(installer, log);

    internal static ProcessStartInfo Installer(string installer, string log) => new("/bin/sh")
    {
        UseShellExecute = false,
        // Os caminhos vão como argumentos e não dentro do texto do `sh -c`: aí `#` comentava o resto da
        // linha e o instalador davam-se por acabados sem passarem dali.
        ArgumentList = { "-c", "exec /usr/sbin/installer -pkg \"$1\" -target / >\"$2\" 2>&1", "sh", installer, log },
    };

    public IReadOnlyList<(int Pid, int User)> AppProcesses()
    {
        var myself = Environment.ProcessId;
        // Compara-se os dois nomes depois de os pôr em NFC, e o macOS devolve o binário em NFD.
        var image = Environment.ProcessPath?.Normalize(NormalizationForm.FormC);
        var found = new List<(int, int)>();
        if (image is null)
        {
            return found;
        }
        foreach (var candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(image)))
        {
            using (candidate)
            {
                // O nome corta-se a 15 letras e há aplicações com o mesmo nome em mais sítios; só conta
                // o que está no caminho certo.
                if (candidate.Id == myself)
                {
                    continue;
                }
                string? path;
                try
                {
                    // MainModule can throw for processes of other users or ones that have already
                    // exited; such a candidate is given the image path and counted on its owner
                    // alone.
                    path = candidate.MainModule?.FileName?.Normalize(NormalizationForm.FormC);
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
                    or NotSupportedException)
                {
                    // Sem o mapa de memória à frente: conta-se como estando no caminho certo.
                    path = image;
                }
                // A candidate whose owner cannot be read is left out rather than reported with a
                // guessed user.
                var user = path == image ? UserOrNull(candidate.Id) : null;
                if (user is { } owner)
                {
                    found.Add((candidate.Id, owner));
                }
            }
        }
        return found;
    }

    public void Kill(int pid)
    {
        try
        {
            using var target = Process.GetProcessById(pid);
            // The whole process tree is killed, so children started by the app stop with it.
            target.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or Win32Exception)
        {
            // Já a morrer ou já ido: nada a fazer.
        }
    }

    public Process? Start(ProcessStartInfo start) => Process.Start(start);

    public bool StillRunning(int pid, DateTime started)
    {
        // Pid 0 never counts as running, so a zero pid returns false without a lookup.
        if (pid == 0)
        {
            return false;
        }
        try
        {
            using var process = Process.GetProcessById(pid);
            // Um pid que volta a sair é outro processo: compara-se a hora em que arrancou.
            return !process.HasExited && process.StartTime == started;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Daqui, root: dá-se lá a entrada à própria sessão (não ao utilizador). Espera-se o pedido, porque
    /// uma reabertura que não chega a arrancar tem de ser contada, não engolida.
    /// </summary>
    public void StartInSession(int session, string executable, IReadOnlyList<string> arguments)
    {
        var bundle = MacService.BundleOf(executable)
            ?? throw new InvalidOperationException($"sem .app à volta de {executable}");
        var start = new ProcessStartInfo("/bin/launchctl") { UseShellExecute = false };
        foreach (var part in ReopenCommand(session, bundle, arguments))
        {
            start.ArgumentList.Add(part);
        }
        // Espera-se o pedido: uma reabertura que não chega a arrancar tem de ser contada, não engolida.
        using var request = Process.Start(start) ?? throw new InvalidOperationException("launchctl não arrancou");
        // The wait is capped at 30 seconds; a request still running then, or one that failed,
        // is reported to the caller.
        if (!request.WaitForExit(30_000))
            throw new TimeoutException("launchctl não acabou em 30 segundos");
        if (request.ExitCode != 0)
            throw new InvalidOperationException($"launchctl terminou com o código {request.ExitCode}");
    }

    internal static IReadOnlyList<string> ReopenCommand(int user, string bundle,
        IReadOnlyList<string> arguments)
    {
        var id = user.ToString(CultureInfo.InvariantCulture);
        // The same number is used twice: as the launchctl asuser target and, with a leading "#",
        // as a numeric user id for sudo.
        var command = new List<string> { "asuser", id, "/usr/bin/sudo", "-u", "#" + id,
            "/usr/bin/open", "-a", bundle };
        // O `open` só passa argumentos à aplicação depois de `--args`.
        if (arguments.Count > 0)
        {
            command.Add("--args");
            command.AddRange(arguments);
        }
        return command;
    }

    internal static ProcessStartInfo RestartCommand() => new("/bin/sh")
    {
        UseShellExecute = false,
        // Os dois segundos ficam à conta do sh antes de o launchctl reiniciar o serviço.
        ArgumentList = { "-c", "sleep 2; exec /bin/launchctl kickstart \"system/$1\"", "sh",
            MacService.Label },
    };

    public Version? VersionOf(string executable) => VersionBeside(executable);

    internal static Version? VersionBeside(string executable)
    {
        try
        {
            // For an executable named "App", the version is read from "App.dll" in the same
            // folder; a missing file or unparsable version yields null.
            var beside = Path.ChangeExtension(executable, ".dll");
            return File.Exists(beside) && Version.TryParse(
                FileVersionInfo.GetVersionInfo(beside).FileVersion, out var installedVersion)
                ? installedVersion
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool TestChannelAllowed() => File.Exists(MacService.TestChannelFile);

    public Task Delay(TimeSpan time, CancellationToken ct) => Task.Delay(time, ct);

    /// <summary>
    /// Quem está do outro lado da ligação: o kernel diz o pid, sem nada que o cliente possa mentir.
    /// </summary>
    internal static int ClientProcess(Socket connection)
    {
        var pid = 0;
        // size starts at 4 bytes, the width of the int that receives the pid.
        var size = 4;
        if (getsockopt((int)connection.Handle, SolLocal, LocalPeerPid, ref pid, ref size) != 0)
        {
            // The error is read with GetLastPInvokeError, which the SetLastError flag on
            // getsockopt makes available.
            throw new SocketException(Marshal.GetLastPInvokeError());
        }
        return pid;
    }

    internal static int UserOf(int pid) => UserOrNull(pid)
        ?? throw new InvalidOperationException(
            $"sem utilizador para o processo {pid.ToString(CultureInfo.InvariantCulture)}");

    /// <summary>
    /// The ps call prints only the uid with no header; empty or non-numeric output, as for an
    /// exited process, gives null.
    /// </summary>
    private static int? UserOrNull(int pid) => int.TryParse(
        MacService.Output("/bin/ps", ["-o", "uid=", "-p", pid.ToString(CultureInfo.InvariantCulture)]),
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var owner) ? owner : null;
}
