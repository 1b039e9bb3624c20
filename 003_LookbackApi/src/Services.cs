using Lookback.Updates;

namespace Lookback.Api;

/// <summary>
/// Opens a connection to an account's mail server.
/// </summary>
public delegate Task<Lookback.Core.Mail.IMailServer> MailConnector(
    Lookback.Core.Config.AccountConfig account,
    string password,
    CancellationToken ct);

/// <summary>
/// Creates, reads and removes the operating system's scheduled task for the app.
/// </summary>
public interface IScheduledTaskService
{
    bool IsSupported { get; }
    ScheduledTaskInfo Query();
    /// <summary>
    /// Called again with new values, it replaces the existing task.
    /// </summary>
    void CreateOrUpdate(string exePath, string arguments);
    void Delete();
}

/// <summary>
/// The update service that installs a verified version on the application's behalf.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// Hands the verified installer to the service and waits for the service
    /// to answer; <c>null</c> when it is not there to answer.
    /// </summary>
    Task<ServiceResponse?> InstallAsync(
        SignedRelease signed, string channel, string installer, CancellationToken ct);

    /// <summary>Asks the service one question; <c>null</c> when it is not there to answer.</summary>
    Task<ServiceResponse?> AskAsync(string question, CancellationToken ct);

    /// <summary>
    /// Lets the coordinator tell a service that did not answer from one that is not installed.
    /// </summary>
    ServicePresence Presence();
}
