using System.Globalization;

namespace Lookback.Updates;

/// <summary>
/// The updates log (<c>atualizacoes.log</c>): timestamped lines appended by the app, the
/// <c>--run-due</c> pass and the update service. It never throws: without a path, or before its
/// folder exists, a line is simply not written. It keeps to about a megabyte by moving the full
/// file aside once.
/// </summary>
public static class UpdateLog
{
    private const long MaximumSize = 1024 * 1024;
    private static readonly object Gate = new();

    public static string? FilePath { get; set; }

    public static void Write(string text)
    {
        try
        {
            var path = FilePath;
            if (path is null || !Directory.Exists(Path.GetDirectoryName(path)))
                return;

            var line = string.Create(CultureInfo.InvariantCulture,
                $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{Environment.ProcessId}] {text}{Environment.NewLine}");
            lock (Gate)
            {
                if (File.Exists(path) && new FileInfo(path).Length > MaximumSize)
                    File.Move(path, path + ".1", overwrite: true);
                // Other processes may write the same file; sharing lets each one append in turn.
                using var file = new FileStream(path, FileMode.Append, FileAccess.Write,
                                                FileShare.ReadWrite | FileShare.Delete);
                var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                file.Write(bytes);
            }
        }
        catch (Exception)
        {
            // A line that cannot be written is lost; logging never stops an update.
        }
    }

    /// <summary>"Type: message", for one log line.</summary>
    public static string Describe(Exception fault) => $"{fault.GetType().Name}: {fault.Message}";
}
