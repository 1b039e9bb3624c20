using System.Runtime.InteropServices;

namespace Lookback.Updates;

/// <summary>The feed's name for this machine's platform.</summary>
public static class Platforms
{
    /// <summary>
    /// "windows-x64", "windows-arm64", "macos-x64" or "macos-arm64"; null elsewhere (Linux), where
    /// there are no updates.
    /// </summary>
    public static string? Current
    {
        get
        {
            var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : null;
            var arch = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                _ => null,
            };
            return os is null || arch is null ? null : $"{os}-{arch}";
        }
    }
}
