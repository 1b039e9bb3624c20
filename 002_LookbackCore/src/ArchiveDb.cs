using System;
using Microsoft.Data.Sqlite;

namespace Lookback.Core;

/// <summary>Lightweight read model for an archived message list row.</summary>
public sealed record MessageRow(
    long Id,
    string Folder,
    string FolderDelimiter,   // hierarchy separator IMAP had for this folder, for delimiter-faithful export
    uint SourceUid,           // IMAP UID within the folder, for resumable sync
    string? MessageId,
    string Sha256,
    long RawSize,
    long StoredSize,
    DateTimeOffset InternalDate,
    DateTimeOffset? SentDate,
    string? FromAddress,
    string? FromName,
    string To,
    string Cc,
    string? Subject,
    string Flags,
    bool HasAttachments,
    string Preview,
    DateTimeOffset? DeletedAt = null);

/// <summary>
/// UidValidity is null when no value is recorded for the folder.
/// </summary>
public sealed record FolderRow(string Path, string Delimiter, long MessageCount, uint? UidValidity);

/// <summary>Whole-archive totals for the stats view.</summary>
public sealed record ArchiveStats(
    long Messages,
    long RawBytes,
    long StoredBytes,
    DateTimeOffset? Oldest,
    DateTimeOffset? Newest,
    long Folders,
    long Deleted = 0)
{
    /// <summary>
    /// Stored size over raw size, so smaller means better compression: 400 stored of 1000 raw gives
    /// 0.4. An empty archive reports 1 rather than dividing by zero.
    /// </summary>
    public double CompressionRatio => RawBytes == 0 ? 1 : (double)StoredBytes / RawBytes;
}
