namespace Lookback.Api;

/// <summary>Details of one message in the online inbox (IMAP), displayed like the archive.</summary>
public sealed record OnlineMessageDetailDto(
    OnlineMessageDto Message,
    string BodyText,
    bool HasHtml,
    IReadOnlyList<AttachmentDto> Attachments,
    /// <summary>If the message is already in the local archive: where.</summary>
    ArchivedInDto? ArchivedIn);

/// <summary>Live progress of the running job.</summary>
public sealed record JobProgressDto(
    string Phase,
    string Folder,
    int Done,
    int Total,
    int Copied,
    int Deleted,
    int Failed,
    /// <summary>Short sub-phase step of the Sync phase.</summary>
    string Step,
    int Block,
    int Blocks,
    int BlockMessages,
    IReadOnlyList<JobFolderProgressDto> Folders,
    int? EtaSeconds,
    /// <summary>True while the job is intentionally held (pause). Without this the UI
    /// cannot tell a pausing job from a genuinely hung one.</summary>
    bool Paused,
    /// <summary>Rolling tail of timestamped log lines (the "console").</summary>
    IReadOnlyList<JobLogLineDto> Log);

/// <summary>One line of the job log: time + text.</summary>
public sealed record JobLogLineDto(DateTimeOffset Time, string Text);

/// <summary>Per-folder progress within the current sync pass.</summary>
public sealed record JobFolderProgressDto(string Path, int Done, int Total);

/// <summary>Result of a sync run.</summary>
public sealed record SyncResultDto(
    int Folders,
    int Added,
    int Removed,
    int FlagsUpdated,
    /// <summary>Folders renumbered due to a UIDVALIDITY change (reset); attention needed.</summary>
    IReadOnlyList<string> Reset,
    /// <summary>Folders that failed during the pass; the rest were synced.</summary>
    IReadOnlyList<string> Errors);
