/*
 * Immutable positional records grouping account settings, sync status and archive totals, server
 * folder flags, and attachment metadata; records compare by value.
 */
namespace Lookback.Api;

/// <summary>
/// LastSyncAt is nullable, so an account can exist without any recorded sync time.
/// </summary>
public sealed record AccountDto(
    string Id,
    string Name,
    string Kind,
    string Host,
    int Port,
    string Security,
    string Username,
    string ArchivePath,
    bool ArchiveExists,
    StatsDto Stats,
    string Status,
    string StatusText,
    DateTimeOffset? LastSyncAt,
    long OnlineBytes,
    IReadOnlyList<ArchiveInfoDto> Archives,
    long ArchivesBytes);

public sealed record ServerFolderDto(string Path, string Delimiter, bool Selectable, bool Duplicate);

public sealed record AttachmentDto(int Index, string Name, string ContentType, long Size);
