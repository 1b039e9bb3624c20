using System;
using System.Collections.Generic;
using System.Net.Http;
using Lookback.Core.Backup;
using Lookback.Core.Config;
using Lookback.Core.Export;
using Lookback.Core.Mail;

namespace Lookback.Api;

/// <summary>
/// Host integration points: the native folder picker (the desktop app owns a webview).
/// The CLI passes a no-op implementation.
/// </summary>
public interface IShellServices
{
    /// <summary>Shows a native folder picker. Returns the selected path, or null if the user cancelled.</summary>
    Task<string?> PickFolderAsync(string title, CancellationToken ct);

    /// <summary>Called by the API when /shutdown is requested; the host should close itself.</summary>
    void Close() { }
}

/// <summary>
/// Settings the host hands to the API at start-up. Every member is init-only, so a built instance
/// is fixed for the life of the AppServices that holds it.
/// </summary>
public sealed class ApiOptions
{
    /// <summary>Directory holding config.db and credentials.</summary>
    public required string DataDir { get; init; }

    /// <summary>Loopback port to bind; 0 lets Kestrel choose (the desktop app negotiates a free port).</summary>
    public int Port { get; init; }

    /// <summary>When null, a random token is generated (the desktop app passes the one it printed).</summary>
    public string? Token { get; init; }

    /// <summary>Serve the SPA loosely and disable token validation (the Vite dev server proxies /api).</summary>
    public bool Dev { get; init; }

    /// <summary>Directory with the built SPA. When null and not in Dev, only the API + token page are served.</summary>
    public string? WebRoot { get; init; }

    /// <summary>
    /// Reported as the running version when the host supplies none.
    /// </summary>
    public string Version { get; init; } = "0.0.0";

    /// <summary>
    /// Null means no host hooks are available. Members that rely on the shell have to cope with its
    /// absence.
    /// </summary>
    public IShellServices? Shell { get; init; }

    /// <summary>Null → the OS-protected store (DPAPI / libsecret / Keychain) keyed at <see cref="DataDir"/>.</summary>
    public ISecretStore? Secrets { get; init; }

    /// <summary>Connect override (tests); null → IMAP/POP3 servers built from the account (M365 resolved here).</summary>
    public MailConnector? Connector { get; init; }

    /// <summary>Microsoft sign-in (null → the MSAL device code flow). Tests inject a fake.</summary>
    public IM365Auth? M365Auth { get; init; }

    /// <summary>The Outlook installation (null → detect the real one). Tests inject one that answers nothing.</summary>
    public Func<OutlookInfo>? OutlookDetect { get; init; }

    /// <summary>Talks to Outlook now (null → the real COM session). Tests inject a scriptable one.</summary>
    public Func<IOutlookSession>? OutlookSession { get; init; }

    /// <summary>Google sign-in (null → the installed-app OAuth flow). Tests inject a scriptable one.</summary>
    public IGoogleAuth? GoogleAuth { get; init; }

    /// <summary>Microsoft sign-in for OneDrive (null → the MSAL device code flow). Tests inject one.</summary>
    public IOneDriveAuth? OneDriveAuth { get; init; }

    /// <summary>Opens a backup destination from its settings (null → the real providers). Tests substitute one.</summary>
    public Func<string, BackupSettings, string, Action<string>?, CancellationToken, Task<IBackupProvider>>? BackupOpener { get; init; }

    /// <summary>The client id for Exchange Online sign-in, used when the settings hold none.</summary>
    public string? M365ClientId { get; init; }

    /// <summary>The Outlook import clock — only for tests (null → DateTimeOffset.Now).</summary>
    public Func<DateTimeOffset>? Clock { get; init; }

    /// <summary>The OS scheduled task that starts a second, unattended copy of the app (--run-due). Null → no task.</summary>
    public IScheduledTaskService? ScheduledTasks { get; init; }

    /// <summary>The executable the scheduled task runs (null → the running process).</summary>
    public string? BackgroundTaskExe { get; init; }

    /// <summary>The data folder the scheduled task is pinned to (default: <see cref="DataDir"/>).</summary>
    public string? BackgroundTaskHome { get; init; }

    // ---- software updates -------------------------------------------------

    /// <summary>
    /// The background update check is on — the "Atualizar automaticamente" preference.
    /// This is deliberately separate from the first-run question:
    /// if it were the same thing, a user who declined the question could not turn the
    /// check on here.
    /// </summary>
    public bool UpdatesAutomatic { get; init; }

    /// <summary>Applies a downloaded update (null → platform default: Windows MSIX, else manual only).</summary>
    public IUpdateInstaller? UpdateInstaller { get; init; }

    /// <summary>True when this copy was started by the update service for an unattended (silent) install.</summary>
    public bool OpenedByUpdateService { get; init; }

    /// <summary>The HTTP client the update check uses (tests inject a fake that serves from disk).</summary>
    public HttpMessageHandler? UpdatesHttp { get; init; }

    /// <summary>
    /// The update-catalogue keys this build trusts (normally embedded in the binary;
    /// override only for development and for tests).
    /// </summary>
    public IReadOnlyList<string>? UpdateKeys { get; init; }

    /// <summary>The platform to ask the catalogue about (normally this machine's).</summary>
    public string? UpdatesPlatform { get; init; }

    /// <summary>
    /// Run the in-process background sync worker. The desktop app / CLI host turn it on;
    /// tests that build an <see cref="AppServices"/> around an in-memory store leave it off
    /// or dispose the instance immediately — otherwise a scheduler tick could fire an
    /// unwanted sync against the test's in-memory database.
    /// </summary>
    public bool EnableScheduler { get; init; } = true;
}

/// <summary>
/// Carries an HTTP status with a message meant for the user. The message text is written in
/// Portuguese, matching the rest of the user-facing strings.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Examples thrown here are 400 for bad input, 404 for an unknown account or archive, and 409
    /// for a conflicting state.
    /// </summary>
    public int Status { get; }

    /// <summary>What the response carries: the message, as <see cref="ErrorBody"/>.</summary>
    public ErrorBody Body => new(Message);

    public ApiException(int status, string message) : base(message) => Status = status;
}

/// <summary>Error envelope returned with every non-2xx response.</summary>
public sealed record ErrorBody(string Error);
