/*
 * Immutable records carrying archive summaries, reindex counts, and the inputs and results of
 * folder-and-UID deletions and id-based item changes.
 */
namespace Lookback.Api;

/// <summary>
/// The trailing parameters have defaults, so leaving them out gives IndexStale false and zero
/// DeletedMessages and RawBytes.
/// </summary>
public sealed record ArchiveInfoDto(
    string Id, string AccountId, string Name, string Path,
    bool Current, bool Exists, long Bytes, long Messages,
    DateTimeOffset? Oldest, DateTimeOffset? Newest,
    IReadOnlyList<FolderCountDto> Folders,
    bool IndexStale = false,
    long DeletedMessages = 0,
    long RawBytes = 0);

public sealed record ReindexResultDto(int Indexed);

public sealed record OnlineDeleteItem(string Folder, uint Uid);
/// <summary>
/// Permanent is false unless a caller sets it.
/// </summary>
public sealed record OnlineDeleteInput(IReadOnlyList<OnlineDeleteItem> Items, bool Permanent = false);
public sealed record OnlineDeleteResultDto(int Deleted, bool Permanent,
    IReadOnlyList<string> Errors);

public sealed record ArchiveItemsInput(IReadOnlyList<long> Ids);
public sealed record ArchiveItemsResultDto(int Changed);
