using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Lookback.Updates;

/// <summary>The Windows calls the service client needs: service state and process, pipe server.</summary>
[SupportedOSPlatform("windows")]
internal static partial class Win32Service
{
    /// <summary>
    /// The least access that reads a service's state; nothing here starts, stops or changes a
    /// service.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;
    private const uint ServiceRunning = 4;
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>
    /// Field order and widths must match SERVICE_STATUS_PROCESS, because QueryServiceStatusEx fills
    /// the struct by layout and is given its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode,
                    CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    /// <summary>Whether the service exists and runs; null when the service manager cannot be read.</summary>
    public static (bool Exists, bool Running)? ServiceState(string name) =>
        Query(name) is { } status ? (status.Exists, status.State == ServiceRunning) : null;

    /// <summary>The process id of the running service, else null.</summary>
    public static int? ServiceProcess(string name) =>
        Query(name) is { Exists: true, State: ServiceRunning, Pid: > 0 } status ? (int)status.Pid : null;

    /// <summary>The session of the pipe's server process.</summary>
    public static int ServerSession(SafePipeHandle pipe) =>
        GetNamedPipeServerSessionId(pipe, out var session) ? (int)session
            : throw new Win32Exception(Marshal.GetLastPInvokeError());

    /// <summary>The process id of the pipe's server.</summary>
    public static int ServerProcess(SafePipeHandle pipe) =>
        GetNamedPipeServerProcessId(pipe, out var pid) ? (int)pid
            : throw new Win32Exception(Marshal.GetLastPInvokeError());

    private static (bool Exists, uint State, uint Pid)? Query(string name)
    {
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
            return null;
        try
        {
            var service = OpenService(manager, name, ServiceQueryStatus);
            if (service == IntPtr.Zero)
                return Marshal.GetLastPInvokeError() == ErrorServiceDoesNotExist ? (false, 0u, 0u) : null;
            try
            {
                // Level 0 is the one that returns the process id as well as the state.
                return QueryServiceStatusEx(service, ScStatusProcessInfo, out var status,
                                            Marshal.SizeOf<ServiceStatusProcess>(), out _)
                    ? (true, status.CurrentState, status.ProcessId)
                    : null;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    [LibraryImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial IntPtr OpenSCManager(string? machine, string? database, uint access);

    [LibraryImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial IntPtr OpenService(IntPtr manager, string name, uint access);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatusProcess status,
                                                     int size, out int needed);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseServiceHandle(IntPtr handle);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerSessionId(SafePipeHandle pipe, out uint session);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
}
