using System.Xml.Linq;

namespace Lookback.Api;

/// <summary>
/// A definição (XML do Task Scheduler 2.0) da tarefa agendada do Windows: corre o programa de hora a hora,
/// só com o utilizador com sessão iniciada, e nunca duas vezes ao mesmo tempo.
/// </summary>
internal static class ScheduledTaskXml
{
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    public static string Build(string userId, string exePath, string arguments)
    {
        XElement E(string name, params object[] content) => new(Ns + name, content);
        var task = E("Task", new XAttribute("version", "1.2"),
            E("RegistrationInfo",
                E("Description", "Corre as regras de arquivo e as cópias de segurança agendadas do Lookback.")),
            E("Triggers",
                // Schedules are kept by the hour, so the task wakes every hour (a few minutes past it)
                // and --run-due decides what is due.
                E("TimeTrigger",
                    E("Repetition", E("Interval", "PT1H"), E("StopAtDurationEnd", "false")),
                    E("StartBoundary", "2020-01-01T00:05:00"),
                    E("Enabled", "true"))),
            E("Principals",
                E("Principal", new XAttribute("id", "Author"),
                    E("UserId", userId),
                    E("LogonType", "InteractiveToken"),
                    E("RunLevel", "LeastPrivilege"))),
            E("Settings",
                E("MultipleInstancesPolicy", "IgnoreNew"),
                E("DisallowStartIfOnBatteries", "false"),
                E("StopIfGoingOnBatteries", "false"),
                E("StartWhenAvailable", "true"),
                E("ExecutionTimeLimit", "PT0S"),
                E("Enabled", "true")),
            E("Actions", new XAttribute("Context", "Author"),
                E("Exec", E("Command", exePath), E("Arguments", arguments))));
        return new XDocument(task).ToString();
    }
}
