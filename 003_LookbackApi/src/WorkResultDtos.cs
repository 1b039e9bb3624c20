/*
 * Immutable records holding the outcome of archive, restore, export, verify and snapshot runs and
 * of a PST capability check, as counts, paths and error lists.
 */
namespace Lookback.Api;

/// <summary>Summary of an archive run.</summary>
public sealed record ArchiveResultDto(
    IReadOnlyList<ArchiveFolderResultDto> Folders,
    int TotalCopied,
    int TotalAlreadyArchived,
    int TotalDeleted,
    int TotalFailed,
    IReadOnlyList<string> Errors,
    bool HasProblems);
/// <summary>
/// RemovedFromArchive and SkippedRemoval default to zero, so a restore result can be built from
/// only the first three values.
/// </summary>
public sealed record RestoreResultDto(
    int Restored, int Failed, IReadOnlyList<string> Errors,
    int RemovedFromArchive = 0, int SkippedRemoval = 0);
public sealed record ExportResultDto(int Count, string OutPath);
public sealed record PstCapabilitiesDto(bool Internal, bool Outlook, string OutlookVersion, string Reason);
public sealed record VerifyResultDto(string Integrity, int Checked, IReadOnlyList<long> Bad, bool Ok);
public sealed record SnapshotResultDto(string OutPath, long Bytes);
