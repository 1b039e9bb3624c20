/*
 * Immutable records with value equality: one holds a message's raw bytes with its folder and UID
 * data, the other holds header and body fields.
 */
namespace Lookback.Core;

/// <summary>
/// Sha256 is supplied by the caller, not computed from Raw, so the caller must keep the two
/// consistent.
/// </summary>
public sealed record NewMessage(
    string FolderPath,
    string? FolderDelimiter,
    uint SourceUidValidity,
    uint SourceUid,
    byte[] Raw,
    string Sha256,
    DateTimeOffset InternalDate,
    string? Flags);

public sealed record ParsedMessage(
    string? MessageId,
    string? Subject,
    string? FromAddress,
    string? FromName,
    string? To,
    string? Cc,
    DateTimeOffset? SentDate,
    string? BodyText,
    bool HasAttachments,
    string? AttachmentNames,
    string? Preview);
