/*
 * Defines the message records the API returns. A core MessageRow is flattened into MessageRowDto,
 * along with the archive it belongs to. A detail record wraps one row with its body text and
 * attachments, and a search result pairs a count with a list of rows.
 */
using Lookback.Core;

namespace Lookback.Api;

public sealed record MessageRowDto(
    long Id, string Folder, string FolderDelimiter, uint SourceUid,
    string? MessageId, string Sha256, long RawSize, long StoredSize,
    DateTimeOffset InternalDate, DateTimeOffset? SentDate,
    string? FromAddress, string? FromName, string? To, string? Cc,
    string? Subject, string Flags, bool HasAttachments, string? Preview,
    string ArchiveId, string? ArchiveName, DateTimeOffset? DeletedAt = null)
{
    /// <summary>
    /// Copies every MessageRow field in declaration order and adds the archive id and name supplied
    /// by the caller; DeletedAt is passed through as-is.
    /// </summary>
    public static MessageRowDto From(MessageRow r, string archiveId, string? archiveName)
        => new(r.Id, r.Folder, r.FolderDelimiter, r.SourceUid, r.MessageId, r.Sha256,
               r.RawSize, r.StoredSize, r.InternalDate, r.SentDate, r.FromAddress, r.FromName,
               r.To, r.Cc, r.Subject, r.Flags, r.HasAttachments, r.Preview,
               archiveId, archiveName, r.DeletedAt);
}

public sealed record MessageDetailDto(MessageRowDto Row, string? BodyText, bool HasHtml,
                                      IReadOnlyList<AttachmentDto> Attachments);

/// <summary>
/// Total is stored separately from Items, so it need not equal Items.Count.
/// </summary>
public sealed record SearchResultDto(long Total, IReadOnlyList<MessageRowDto> Items);
