namespace Lookback.Api;

// Inputs for the account and rule endpoints.

/// <summary>Account update input.</summary>
/// <param name="Name">Display name.</param>
/// <param name="Host">Server host name.</param>
/// <param name="Port">Server port.</param>
/// <param name="Security">Connection security.</param>
/// <param name="Username">Login user name.</param>
public sealed record UpdateAccountInput(string? Name, string? Host,
    int? Port, string? Security, string? Username);

/// <summary>The password for an account.</summary>
public sealed record PasswordInput(string Password, string? FlowId);

/// <summary>Request to save a snapshot to a path.</summary>
public sealed record SnapshotRequest(string OutPath);

/// <summary>Rule input.</summary>
/// <param name="AccountId">Owning account.</param>
/// <param name="Name">Display name.</param>
/// <param name="Folders">Mailboxes to archive from.</param>
/// <param name="OlderThanDays">Age threshold in days.</param>
public sealed record RuleInput(string AccountId, string Name, string[] Folders,
    int OlderThanDays, int? BlockSize = null, bool DeleteAfterVerify = true,
    bool SkipFlagged = false, bool Enabled = true, string? Schedule = null,
    int RunHour = 2, int RunDay = 1, bool IncludeSubfolders = true,
    string? ArchiveMode = null, bool ConfirmBeforeDelete = true);
