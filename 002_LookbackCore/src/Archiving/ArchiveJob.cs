namespace Lookback.Core.Archiving;

/// <summary>
/// What to archive and how. Every field has a working default so a job can be created with only
/// the folders it cares about.
/// </summary>
public sealed record ArchiveJob
{
    /// <summary>Folders to pick. Each pattern is a folder path (case-insensitive match) or <c>*</c> for every folder; duplicates are skipped for <c>*</c>.</summary>
    public IReadOnlyList<string> Folders { get; init; } = new[] { "*" };
    /// <summary>Folders never picked, same pattern rules as <see cref="Folders"/> but always including subfolders; matching a pattern drops a folder even when it was picked.</summary>
    public IReadOnlyList<string> ExcludeFolders { get; init; } = Array.Empty<string>();
    /// <summary>Whether a pattern also matches every folder below it.</summary>
    public bool IncludeSubfolders { get; init; } = true;
    /// <summary>Messages received on or after this instant are left untouched.</summary>
    public DateTimeOffset? OlderThan { get; init; }
    /// <summary>Messages received before this instant are left untouched.</summary>
    public DateTimeOffset? NotBefore { get; init; }
    /// <summary>Restrict the run to these server UIDs in the selected folders; <c>null</c> for no restriction.</summary>
    public IReadOnlyList<uint>? OnlyUids { get; init; }
    /// <summary>Skip messages the server flags as important.</summary>
    public bool SkipFlagged { get; init; }
    /// <summary>Skip messages not marked as read.</summary>
    public bool SkipUnread { get; init; }
    /// <summary>Maximum number of messages per block.</summary>
    public int BlockSize { get; init; } = 200;
    /// <summary>Rough upper bound of one block's size in bytes, counted over the messages' sizes as the server reports them.
    /// One message larger than the budget still gets a block of its own.</summary>
    public long MaxBlockBytes { get; init; } = 256 * 1024 * 1024;
    /// <summary>Scan and report what a real run would do, but write nothing, delete nothing and leave the server's mail as it is.</summary>
    public bool DryRun { get; init; }
    /// <summary>Removes the messages from the mail server once they are archived and byte-verified.
    /// When the server cannot bind a deletion to a UID nothing is deleted and a warning is reported. A dry run lists the would-be deletions in the report without deleting.</summary>
    public bool DeleteAfterVerify { get; init; } = true;
}
