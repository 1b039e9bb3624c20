/*
 * Holds the options for one archive request as an immutable record, and every field after Exclude
 * has a default.
 */
namespace Lookback.Api;

/// <summary>
/// A null in any nullable option, such as DeleteAfterVerify or BlockSize, means the caller did not
/// supply it.
/// </summary>
public sealed record ArchiveRequest(
    string[] Folders,
    string[] Exclude,
    bool IncludeSubfolders = true,
    DateTimeOffset? OlderThan = null,
    bool SkipFlagged = false,
    bool? DeleteAfterVerify = null,
    int? BlockSize = null,
    string? ArchiveId = null,
    string? NewArchiveName = null,
    uint[]? Uids = null,
    bool SkipUnread = false);
