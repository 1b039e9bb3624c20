using Lookback.Core.Mail;
using Lookback.Core.Storage;

namespace Lookback.Core.Archiving;

/// <summary>Um passo do plano, por pasta.</summary>
public sealed record PlanFolder(
    string Path,
    int Considered,
    int AlreadyArchived,
    int ToCopy,
    long Bytes,
    int ToDelete = 0);

/// <summary>
/// O que o arquivamento FARIA, coletado sem gravar nada —
/// nem no arquivo, nem no servidor. Uma pasta inteira falhar vira aviso,
/// não aborta o plano.
/// </summary>
public sealed class ArchivePlan
{
    public List<PlanFolder> Folders { get; } = new();
    public List<string> Warnings { get; } = new();

    /// <summary>Se o servidor apaga mensagens uma a uma.</summary>
    public bool SupportsSafeDelete { get; init; }

    public int TotalConsidered => Folders.Sum(f => f.Considered);
    public int TotalAlreadyArchived => Folders.Sum(f => f.AlreadyArchived);
    public int TotalToCopy => Folders.Sum(f => f.ToCopy);
    public int TotalToDelete => Folders.Sum(f => f.ToDelete);
    public long TotalBytes => Folders.Sum(f => f.Bytes);
}

/// <summary>
/// Builds the plan from read-only calls. Nothing here writes to the store or to the server.
/// </summary>
public static class ArchivePlanner
{
    /// <summary>
    /// Lista o que está elegível, sem arquivar nem apagar.
    /// </summary>
    public static async Task<ArchivePlan> PlanAsync(
        IMailServer server, IArchiveStore store, ArchiveJob job,
        IProgress<ArchiveProgress>? progress = null, CancellationToken ct = default)
    {
        // The safe-delete capability is copied into the plan so callers can tell whether the
        // planned deletes are possible at all.
        var plan = new ArchivePlan { SupportsSafeDelete = server.SupportsSafeDelete };
        // Only selectable folders that the job selects are kept. Sorting by path, ignoring case,
        // gives a stable order for the plan and for progress reporting.
        var folders = (await server.ListFoldersAsync(ct))
            .Where(f => f.Selectable && ArchiveEngine.IsSelected(job, f))
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        for (var i = 0; i < folders.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var folder = folders[i];
            try
            {
                // A folder whose snapshot or lookup throws is recorded as a warning by the catch
                // below, and the other folders are still planned.
                var snap = await server.SnapshotAsync(folder.Path, ct);
                var known = store.GetFolderUidValidity(folder.Path);
                // The check needs a stored UIDVALIDITY. A folder never recorded before produces no
                // warning.
                if (known is not null && known != snap.UidValidity)
                    plan.Warnings.Add(
                        $"{folder.Path}: o UIDVALIDITY mudou ({known.Value} → {snap.UidValidity}). " +
                        "As mensagens serão tratadas como novas; podem existir duplicados de execuções anteriores.");

                // Counts cover eligible messages only. Ineligible ones are neither considered nor
                // sized.
                int considered = 0, already = 0;
                long bytes = 0;
                foreach (var m in snap.Messages)
                {
                    if (!ArchiveEngine.IsEligible(job, m)) continue;
                    considered++;
                    // Lookup uses the current snapshot's UIDVALIDITY. After that value changes,
                    // earlier copies are not found, so those messages count as new. Bytes add up
                    // only the messages still to be copied. For example, three eligible messages
                    // of 10, 20 and 30 bytes, with the 20-byte one already archived, give
                    // considered 3, already 1, to copy 2 and 40 bytes.
                    if (store.FindBySource(folder.Path, snap.UidValidity, m.Uid) is not null)
                        already++;
                    else
                        bytes += m.Size;
                }

                // Folders with no eligible messages are left out of the plan. ToDelete equals the
                // number already archived, because only messages that have a copy are counted as
                // deletable, and is 0 when the job does not delete.
                if (considered > 0)
                    plan.Folders.Add(new PlanFolder(
                        folder.Path, considered, already, considered - already, bytes,
                        ToDelete: job.DeleteAfterVerify ? already : 0));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { plan.Warnings.Add($"{folder.Path}: {ex.Message}"); }

            // Progress is reported even for a folder that failed, so the block index runs 1..N
            // over all selected folders.
            progress?.Report(new ArchiveProgress(folder.Path, i + 1, folders.Count, 0, 0, 0, 0, 0));
        }

        // This warning is added once, after all folders, whatever their results.
        if (!server.SupportsSafeDelete)
            plan.Warnings.Add(
                "O servidor não consegue apagar mensagens individuais (sem UID EXPUNGE): " +
                "só será possível copiar para o arquivo.");
        return plan;
    }

    /// <summary>
    /// Os anos cobertos pelas mensagens elegíveis, em ordem crescente.
    /// </summary>
    public static async Task<IReadOnlyList<int>> EligibleYearsAsync(
        IMailServer server, ArchiveJob job, CancellationToken ct = default)
    {
        // A SortedSet removes duplicate years and keeps them ascending, so the list needs no
        // further sorting.
        var years = new SortedSet<int>();
        // Unlike PlanAsync, this method has no per-folder catch. One failing folder makes the
        // whole call throw.
        var folders = (await server.ListFoldersAsync(ct))
            .Where(f => f.Selectable && ArchiveEngine.IsSelected(job, f))
            .ToList();
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            var snap = await server.SnapshotAsync(folder.Path, ct);
            foreach (var m in snap.Messages)
                if (ArchiveEngine.IsEligible(job, m))
                    years.Add(m.InternalDate.UtcDateTime.Year);
        }
        return years.ToList();
    }
}
