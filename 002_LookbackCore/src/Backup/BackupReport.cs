/*
 * Keeps per-account and extras backup results in two lists and recomputes every count and byte
 * total from them on each read.
 */
namespace Lookback.Core.Backup;

/// <summary>Aggregate outcome of a backup run over N accounts.</summary>
public sealed class BackupReport
{
    public List<BackupAccountResult> Accounts { get; } = new();
    public List<BackupAccountResult> Extras   { get; } = new();

    public int  ExtrasFailed  => Extras.Count(a => !a.Ok);
    public bool Cancelled     { get; set; }
    public int  Succeeded => Accounts.Count(a => a.Ok);
    public int  Failed    => Accounts.Count(a => !a.Ok);
    /// <summary>
    /// A skipped result also counts toward Succeeded or Failed, because Skipped is checked apart
    /// from Ok.
    /// </summary>
    public int  Skipped   => Accounts.Count(a => a.Skipped);
    /// <summary>
    /// Skipped or failed results add no bytes, even if their Bytes value is set.
    /// </summary>
    public long TotalBytes => Accounts.Where(a => a.Ok && !a.Skipped).Sum(a => a.Bytes);
}
