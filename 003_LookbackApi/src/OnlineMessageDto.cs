/*
 * Immutable records carry message summaries keyed by folder, UID and UID validity, a list of them
 * with a total count, and a reference to an archive entry.
 */
using MailKit;

namespace Lookback.Api;

public sealed record OnlineMessageDto(
  string Folder,
  uint Uid,
  uint UidValidity,
  DateTimeOffset InternalDate,
  string FromName,
  string FromAddress,
  string To,
  string Subject,
  string Preview,
  string Flags,
  long Size,
  bool HasAttachments,
  bool Archived);

public sealed record OnlineListDto(long Total, IReadOnlyList<OnlineMessageDto> Items);

public sealed record ArchivedInDto(string ArchiveId, string ArchiveName, long Id);
