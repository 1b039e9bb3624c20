/*
 * Shows a native message: on Windows through user32's MessageBoxW, on macOS by launching osascript
 * with a dialog script. On macOS the command is built by MacDialogCommand, which passes the text,
 * title and bundle icon path as script arguments. If starting osascript throws, the text goes to
 * standard error instead.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Lookback.Updates;

namespace Lookback.App;

/// <summary>Mensagem nativa: MessageBox no Windows, diálogo do osascript no macOS.</summary>
internal static class NativeMessage
{
    private const uint MB_OK = 0x0;
    private const uint MB_ICONERROR = 0x10;
    private const uint MB_ICONINFORMATION = 0x40;

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    public static void Show(string title, string text, bool error = true)
    {
        if (OperatingSystem.IsMacOS())
        {
            ShowOnMac(title, text, error);
            return;
        }
        // MB_OK is zero, so the style is just the icon flag: 0x10 for errors and 0x40 otherwise.
        MessageBox(IntPtr.Zero, text, title, MB_OK | (error ? MB_ICONERROR : MB_ICONINFORMATION));
    }

    private static void ShowOnMac(string title, string text, bool error)
    {
        try
        {
            // The dialog process is not awaited, so Show returns while the dialog may still be
            // open.
            using var process = Process.Start(MacDialogCommand(title, text, error, MacIcon()));
        }
        catch (Exception)
        {
            Console.Error.WriteLine(text);
        }
    }

    /// <summary>Comando do osascript; texto, título e ícone seguem como argumentos, fora do script.</summary>
    internal static ProcessStartInfo MacDialogCommand(string title, string text, bool error, string icon)
    {
        var info = new ProcessStartInfo("/usr/bin/osascript") { UseShellExecute = false };
        // Non-error dialogs close themselves after 20 seconds; error dialogs wait for OK.
        var dialog = "display dialog (item 1 of argv) with title (item 2 of argv) buttons {\"OK\"} default button \"OK\""
            + (error ? "" : " giving up after 20") + " with icon ";
        // If displaying with the file icon fails, the try block retries the dialog with the
        // built-in stop or note icon.
        string[] script =
        {
            "on run argv",
            "activate",
            "try",
            dialog + "(POSIX file (item 3 of argv))",
            "on error",
            dialog + (error ? "stop" : "note"),
            "end try",
            "end run",
        };
        foreach (var line in script)
        {
            info.ArgumentList.Add("-e");
            info.ArgumentList.Add(line);
        }
        // The order must match argv in the script: text is item 1, title item 2, icon path item 3.
        info.ArgumentList.Add(text);
        info.ArgumentList.Add(title);
        info.ArgumentList.Add(icon);
        return info;
    }

    private static string MacIcon()
    {
        var bundle = MacService.BundleOf(Environment.ProcessPath);
        return bundle is null ? "" : Path.Combine(bundle, "Contents", "Resources", "lookback.icns");
    }
}
