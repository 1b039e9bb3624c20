/*
 * Reads, creates or replaces, and deletes one task in the root folder of the Windows Task
 * Scheduler, keyed by the name given at construction or a fixed default. Each public method opens
 * its own late-bound COM connection and releases it in a finally block. Off Windows, reading and
 * deleting do nothing while creating throws.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml.Linq;

namespace Lookback.Api;

/// <summary>Tarefa agendada do Windows via Task Scheduler 2.0 (COM ITaskService), sem depender de schtasks.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsScheduledTaskService : IScheduledTaskService
{
    public const string ProductTaskName = "Make It Simple Lookback - tarefas agendadas";
    /// <summary>
    /// HRESULT for "file not found", which the scheduler returns when no task has this name; it
    /// lets a missing task count as absent instead of an error.
    /// </summary>
    private const int ErrorFileNotFound = unchecked((int)0x80070002);
    /// <summary>
    /// Task Scheduler flag values: 6 creates the task or replaces one with the same name, so
    /// repeated calls do not fail.
    /// </summary>
    private const int TaskCreateOrUpdate = 6;
    /// <summary>
    /// Logon type 3 runs the task only while the user is logged on, using their interactive token,
    /// so no password is passed.
    /// </summary>
    private const int LogonInteractiveToken = 3;

    private readonly string _name;

    public WindowsScheduledTaskService(string? taskName = null)
        => _name = string.IsNullOrWhiteSpace(taskName) ? ProductTaskName : taskName;

    public bool IsSupported => OperatingSystem.IsWindows();

    private static dynamic Connect()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("O Agendador de Tarefas do Windows não está disponível.");
        dynamic service = Activator.CreateInstance(type)!;
        service.Connect();
        return service;
    }

    public ScheduledTaskInfo? Query()
    {
        if (!IsSupported) return null;
        dynamic service = Connect();
        try
        {
            dynamic task;
            // Only a missing task yields null; any other failure propagates after the service is
            // released.
            try { task = service.GetFolder("\\").GetTask(_name); }
            catch (Exception ex) when (ex.HResult == ErrorFileNotFound) { return null; }

            string xml = task.Xml;
            XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
            // Only the first Exec action is read; with none, command and arguments both come back
            // empty.
            var exec = XDocument.Parse(xml).Descendants(ns + "Exec").FirstOrDefault();
            string cmd = (exec?.Element(ns + "Command")?.Value ?? string.Empty).Trim().Trim('"');
            string args = (exec?.Element(ns + "Arguments")?.Value ?? string.Empty).Trim();

            return new ScheduledTaskInfo(
                (bool)task.Enabled,
                cmd,
                args,
                RealTime((DateTime)task.LastRunTime),
                RealTime((DateTime)task.NextRunTime));
        }
        finally { Release(service); }
    }

    // Datas que o Task Scheduler não conhece como real vêm como 0 (1899-12-30).
    private static DateTimeOffset? RealTime(DateTime t)
        => t.Year < 2001 ? null : new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Local));

    public void CreateOrUpdate(string exePath, string arguments)
    {
        if (!IsSupported) throw new PlatformNotSupportedException();
        string xml = ScheduledTaskXml.Build(WindowsIdentity.GetCurrent().Name, exePath, arguments);
        dynamic service = Connect();
        try
        {
            service.GetFolder("\\").RegisterTask(_name, xml, TaskCreateOrUpdate, null, null, LogonInteractiveToken, null);
        }
        finally { Release(service); }
    }

    public void Delete()
    {
        if (!IsSupported) return;
        dynamic service = Connect();
        try
        {
            service.GetFolder("\\").DeleteTask(_name, 0);
        }
        catch (Exception ex) when (ex.HResult == ErrorFileNotFound)
        { /* já não existe */ }
        finally { Release(service); }
    }

    private static void Release(object com)
    {
        // Errors are swallowed so a failed release never hides an exception thrown in the try
        // body.
        try { Marshal.FinalReleaseComObject(com); }
        catch (Exception) { }
    }
}
