namespace Lookback.Api;

/// <summary>
/// Aggregate result of a multi-account backup run, safe to serialize to the browser.
/// </summary>
public sealed record BackupResultDto(
    IReadOnlyList<BackupAccountResultDto> Accounts,
    int Succeeded,
    int Failed,
    long TotalBytes,
    bool Cancelled,
    IReadOnlyList<BackupAccountResultDto> Extras);

/// <summary>Aggregate result of a backup-restore run.</summary>
public sealed record BackupRestoreResultDto(string OutPath, long Bytes);

/// <summary>
/// JSON-safe plan for a folder — counts only, no file paths.
/// </summary>
public sealed record PlanFolderDto(
    string Path,
    int Considered,
    int AlreadyArchived,
    int ToCopy,
    long Bytes,
    int ToDelete);

/// <summary>
/// Aggregate plan for a whole archive: per-folder plans, totals and warnings.
/// </summary>
public sealed record PlanResultDto(
    IReadOnlyList<PlanFolderDto> Folders,
    int TotalConsidered,
    int TotalAlreadyArchived,
    int TotalToCopy,
    long TotalBytes,
    bool SupportsSafeDelete,
    IReadOnlyList<string> Warnings,
    string? ArchiveName,
    int TotalToDelete);

/// <summary>Result of archiving a folder.</summary>
public sealed record ArchiveFolderResultDto(
    string Path, int Considered, int Copied, int AlreadyArchived, int Deleted, int Failed, bool Aborted,
    IReadOnlyList<string> Warnings);
