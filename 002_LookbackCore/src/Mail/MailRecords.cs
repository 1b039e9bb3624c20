/*
 * Immutable records carry IMAP folder, message-listing, header and append results, while a mutable
 * options class holds server connection settings and credentials.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace Lookback.Core.Mail;

public sealed record MailFolderInfo(string Path, string Delimiter, bool Selectable, bool Duplicate = false);

public sealed record RemoteMessage(uint Uid, DateTimeOffset InternalDate, string Flags, long Size);

/// <summary>
/// Under IMAP, message UIDs are only valid for the folder's UidValidity, so the value travels with
/// the list.
/// </summary>
public sealed record FolderSnapshot(uint UidValidity, IReadOnlyList<RemoteMessage> Messages);

public sealed record RemoteHeader(
    uint Uid,
    DateTimeOffset InternalDate,
    string Flags,
    long Size,
    string FromName,
    string FromAddress,
    string To,
    string Subject,
    string Preview,
    bool HasAttachments);

public sealed record AppendedMessage(uint Uid);

public sealed class ImapOptions
{
    public string Host { get; set; } = "";
    /// <summary>
    /// 993 is the standard implicit-TLS IMAP port; Auto lets MailKit choose the security mode.
    /// </summary>
    public int Port { get; set; } = 993;
    public SecureSocketOptions Security { get; set; } = SecureSocketOptions.Auto;
    public string Username { get; set; } = "";
    public string? Password { get; set; }
    public string? OAuthToken { get; set; }
    public bool GmailMode { get; set; }
}
