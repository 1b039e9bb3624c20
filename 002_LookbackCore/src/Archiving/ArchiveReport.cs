/*
 * Holds per-folder counters and warnings plus run-wide errors for one archive run. The report
 * totals are recomputed from the folder list on every read, so they stay in step with any later
 * change to a FolderReport.
 */
namespace Lookback.Core.Archiving;

public sealed class FolderReport(string path, uint uidValidity)
{
    public string Path { get; } = path;
    public uint UidValidity { get; } = uidValidity;
    public int Considered { get; set; }
    public int Copied { get; set; }
    public int AlreadyArchived { get; set; }
    public int Deleted { get; set; }
    public int Failed { get; set; }
    public int WouldCopy { get; set; }
    public int WouldDelete { get; set; }
    public bool Aborted { get; set; }
    public List<string> Warnings { get; } = new();
}

public sealed class ArchiveReport
{
    public bool DryRun { get; init; }
    public bool Cancelled { get; set; }
    public List<FolderReport> Folders { get; } = new();
    public List<string> Errors { get; } = new();

    public int TotalConsidered => Folders.Sum(f => f.Considered);
    public int TotalCopied => Folders.Sum(f => f.Copied);
    public int TotalAlreadyArchived => Folders.Sum(f => f.AlreadyArchived);
    public int TotalDeleted => Folders.Sum(f => f.Deleted);
    public int TotalFailed => Folders.Sum(f => f.Failed);
    public int TotalWouldCopy => Folders.Sum(f => f.WouldCopy);
    public int TotalWouldDelete => Folders.Sum(f => f.WouldDelete);
    /// <summary>
    /// True when there is any run error, any failed message or any aborted folder; warnings,
    /// cancellation or a dry run alone leave it false.
    /// </summary>
    public bool HasProblems => Errors.Count > 0 || TotalFailed > 0 || Folders.Any(f => f.Aborted);
}
