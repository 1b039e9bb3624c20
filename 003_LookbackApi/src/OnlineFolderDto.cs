/*
 * Immutable records describe mail folders with their message counts and sync time, and group them
 * with a cache size.
 */
namespace Lookback.Api;

public sealed record OnlineFolderDto(
  string Path,
  string Delimiter,
  bool Selectable,
  bool Duplicate,
  long Messages,
  long Unread,
  long Archived,
  DateTimeOffset? SyncedAt);

public sealed record OnlineFoldersDto(
  DateTimeOffset? SyncedAt,
  long CacheBytes,
  IReadOnlyList<OnlineFolderDto> Folders);
