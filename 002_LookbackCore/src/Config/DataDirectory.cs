namespace Lookback.Core.Config;

/// <summary>
/// A pasta de dados por omissão, por utilizador: %LOCALAPPDATA%\Lookback no Windows,
/// ~/Library/Application Support/Lookback no macOS, $XDG_DATA_HOME/lookback (ou
/// ~/.local/share/lookback) no Linux.
/// </summary>
public static class DataDirectory
{
    public static string Default()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lookback");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            return Path.Combine(home, "Library", "Application Support", "Lookback");
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return Path.Combine(string.IsNullOrEmpty(xdg) ? Path.Combine(home, ".local", "share") : xdg, "lookback");
    }
}
