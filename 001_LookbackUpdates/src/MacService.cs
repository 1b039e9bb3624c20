namespace Lookback.Updates;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

/// <summary>Constantes e dono do serviço macOS de Lookback.</summary>
/// <remarks>O caminho do socket é o contrato com o serviço privilegiado.</remarks>
public static class MacService
{
    public const string Label = "pt.evlato.lookback.atualizacoes";
    public const string Argument = "--servico";

    /// <summary>Da cópia instalada.</summary>
    public const string BundleName = "Make It Simple Lookback.app";

    public const string Folder = "/Library/Application Support/Lookback";
    /// <summary>
    /// The service and this client must agree on this path; changing it breaks the connection
    /// between them.
    /// </summary>
    public const string Socket = Folder + "/atualizacoes.sock";

    /// <summary>Ficheiro do canal de teste, na pasta do serviço, junto do socket.</summary>
    public const string TestChannelFile = Folder + "/canal-teste";

    public const string Plist = "/Library/LaunchDaemons/" + Label + ".plist";

    /// <summary>
    /// O bundle <c>.app</c> de um executável que está em <c>Contents/MacOS</c>, ou
    /// <c>null</c> se não estiver.
    /// </summary>
    public static string? BundleOf(string executable)
    {
        // For an executable inside X.app/Contents/MacOS, three parent steps lead back to X.app; a
        // path that is too short yields null at some step and the checks below fail.
        var macos = Path.GetDirectoryName(executable);
        var contents = Path.GetDirectoryName(macos);
        var bundle = Path.GetDirectoryName(contents);

        if (Path.GetFileName(macos) != "MacOS" ||
            Path.GetFileName(contents) != "Contents" ||
            bundle is null ||
            !bundle.EndsWith(".app", StringComparison.Ordinal))
        {
            return null;
        }

        return bundle;
    }

    /// <summary>Se o executável corre de um bundle em Applications.</summary>
    public static bool InstalledCopy(string executable)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        var bundle = BundleOf(executable);

        // Only a bundle directly or indirectly under /Applications counts; a bundle run from the
        // home folder or a disk image does not.
        return bundle is not null && bundle.StartsWith("/Applications/", StringComparison.Ordinal);
    }


    /// <summary>O dono de um ficheiro ou pasta.</summary>
    public static int? OwnerOf(string path) =>
        int.TryParse(
            Output("/usr/bin/stat", "-f", "%u", path),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var owner)
            ? owner
            : null;

    /// <summary>A saída de um programa, sem prompt.</summary>
    public static string Output(string program, params string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(program)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }

            // Arguments go through ArgumentList without a shell, so paths containing spaces are
            // passed whole.
            using var sub = Process.Start(start);

            if (sub is null)
                return string.Empty;

            // Standard output is read to the end before waiting, so a full pipe cannot block the
            // child; the wait is at most ten seconds.
            var output = sub.StandardOutput.ReadToEnd();
            sub.WaitForExit(10000);
            return output.Trim();
        }
        catch (Exception fault) when (fault is Win32Exception or InvalidOperationException)
        {
            // A program that cannot be started gives an empty string, not an exception.
            return string.Empty;
        }
    }
}
