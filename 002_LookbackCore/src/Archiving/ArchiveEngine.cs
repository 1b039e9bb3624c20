using Lookback.Core.Mail;
using Lookback.Core.Storage;

namespace Lookback.Core.Archiving;

/// <summary>
/// Copies mail messages from a mail server into the archive and, when asked, removes them from the
/// mail server again.
/// </summary>
/// <remarks>
/// <para>
/// Run folder by folder: for each folder a snapshot is taken (<see cref="IMailServer.SnapshotAsync"/>),
/// the messages to archive are split into blocks (see <see cref="ArchiveJob.BlockSize"/>
/// and <see cref="ArchiveJob.MaxBlockBytes"/>). Within a block
/// the messages are read, checksummed and added to the archive, and only the ones verified on disk
/// are deleted from the server. A message that fails is reported and left on the server; the
/// next block is still processed, so a crash re-processes at most one block.
/// </para>
/// <para>
/// Before any server-side deletion, the folder's current UIDVALIDITY is checked to make sure the
/// folder was not renamed or recreated mid-run, and messages are only deleted when the server can
/// remove specific UIDs (UID EXPUNGE), so a message that was not archived is never removed by mistake.
/// </para>
/// </remarks>
public sealed class ArchiveEngine
{
    private readonly IMailServer _server;
    private readonly IArchiveStore _store;

    /// <summary>Builds an engine over an already-connected mail server and an open archive.</summary>
    public ArchiveEngine(IMailServer server, IArchiveStore store)
    {
        _server = server;
        _store = store;
    }

    /// <summary>
    /// Runs the job. With <see cref="ArchiveJob.DryRun"/> the
    /// archive and the mail server are only read, never written — the report still shows what
    /// a real run would copy and delete.
    /// </summary>
    /// <param name="progress">Optional progress callback, invoked for each message and once per block.</param>
    /// <param name="ct">Cancels the run. A cancellation still leaves a consistent archive: everything already verified
    /// stays, a partially-copied block leaves its messages unverified and therefore not deleted.</param>
    /// <param name="report">An existing report to add the results to (used as that run's checkpoint);
    /// when <c>null</c> a fresh one is created and returned.</param>
    /// <param name="observer">Optional structured event stream: one event per folder, block and step;
    /// when <c>null</c> no events are raised.</param>
    /// <remarks>
    /// Cancelling is cooperative; <see cref="ArchiveObserver.BeforeBlockAsync"/> is called at each
    /// block boundary, where everything of the finished blocks is already stored.
    /// </remarks>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> was cancelled.</exception>
    public async Task<ArchiveReport> RunAsync(ArchiveJob job, IProgress<ArchiveProgress>? progress = null,
        CancellationToken ct = default, ArchiveReport? report = null, ArchiveObserver? observer = null)
    {
        // A BlockSize of zero or less is rejected here. MakeBlocks alone would still put one
        // message in each block.
        if (job.BlockSize < 1) throw new ArgumentOutOfRangeException(nameof(job), "BlockSize tem de ser pelo menos 1.");
        report ??= new ArchiveReport { DryRun = job.DryRun };

        var folders = (await _server.ListFoldersAsync(ct))
            .Where(f => f.Selectable && IsSelected(job, f))
            .OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await ArchiveFolderAsync(job, folder, report, progress, observer, ct);
            }
            catch (OperationCanceledException)
            {
                throw; // a cancelled run stops cleanly; everything already archived stays
            }
            catch (Exception ex)
            {
                // a failed folder does not abort the whole run
                report.Errors.Add($"{folder.Path}: {ex.Message}");
                observer?.Log($"{folder.Path}: erro — {ex.Message}");
            }
        }
        return report;
    }

    private async Task ArchiveFolderAsync(ArchiveJob job, MailFolderInfo folder, ArchiveReport report,
        IProgress<ArchiveProgress>? progress, ArchiveObserver? observer, CancellationToken ct)
    {
        var snap = await _server.SnapshotAsync(folder.Path, ct);
        var fr = new FolderReport(folder.Path, snap.UidValidity);
        report.Folders.Add(fr);

        // a folder renamed or recreated between runs keeps its name but gets a new UIDVALIDITY —
        // the old UIDs mean nothing any more, so its messages are treated as new
        var knownValidity = _store.GetFolderUidValidity(folder.Path);
        // A missing stored value means the folder was never recorded, and it raises no warning.
        if (knownValidity is { } kv && kv != snap.UidValidity)
            fr.Warnings.Add($"O UIDVALIDITY da pasta mudou ({kv} → {snap.UidValidity}). " +
                            "As mensagens são tratadas como novas; podem existir duplicados de execuções anteriores.");

        // Oldest first, with UID as the tie-break, so the block order is deterministic for the
        // same snapshot.
        var candidates = snap.Messages
            .Where(m => IsEligible(job, m))
            .OrderBy(m => m.InternalDate)
            .ThenBy(m => m.Uid)
            .ToList();
        fr.Considered = candidates.Count;
        if (candidates.Count == 0) return;

        // The folder state is recorded only when there is something to archive and the run is not
        // dry. A folder with no candidates keeps its previously stored UIDVALIDITY.
        if (!job.DryRun) _store.RecordFolderState(folder.Path, folder.Delimiter, snap.UidValidity);

        var blocks = MakeBlocks(candidates, job.BlockSize, job.MaxBlockBytes);
        int processed = 0;
        observer?.FolderStarted(folder.Path, candidates.Count, blocks.Count, job.BlockSize);
        observer?.Log($"{folder.Path}: {candidates.Count} mensagens em {blocks.Count} blocos");
        for (int bi = 0; bi < blocks.Count; bi++)
        {
            ct.ThrowIfCancellationRequested();
            // The block boundary is the only point at which nothing is in flight:
            // everything before it is fully stored and (for a verified block) deleted on the server,
            // everything after it has not been touched. The observer can flush its durable state
            // here.
            if (observer is not null) await observer.BeforeBlockAsync(ct);
            // Cancellation is checked again because BeforeBlockAsync may take time. A cancel that
            // arrives during the flush still stops before the block is touched.
            ct.ThrowIfCancellationRequested();
            var block = blocks[bi];
            // Errors are indexed from this count after the block, so only the block's own errors
            // are logged. This relies on report.Errors only growing.
            int errorsBefore = report.Errors.Count;
            bool abandonFolder = await ProcessBlockAsync(job, folder, snap.UidValidity, block, fr, report, ct, progress, observer,
                blockIndex: bi, blocksTotal: blocks.Count, processedBefore: processed, totalInFolder: candidates.Count);
            // Failed messages count as processed too, so processed always ends at candidates.Count
            // unless the loop breaks or is cancelled.
            processed += block.Count;
            if (observer is not null)
                for (int ei = errorsBefore; ei < report.Errors.Count; ei++) observer.Log("Erro: " + report.Errors[ei]);
            progress?.Report(new ArchiveProgress(folder.Path, bi + 1, blocks.Count, processed, candidates.Count,
                fr.Copied, fr.Deleted, fr.Failed, Working: false));
            observer?.Step(folder.Path, "next", bi + 1, blocks.Count, block.Count);
            if (abandonFolder)
            {
                fr.Aborted = true;
                observer?.Log($"{folder.Path}: pasta abandonada");
                break;
            }
        }
    }

    private async Task<bool> ProcessBlockAsync(ArchiveJob job, MailFolderInfo folder, uint uidValidity,
        IReadOnlyList<RemoteMessage> block, FolderReport fr, ArchiveReport report, CancellationToken ct,
        IProgress<ArchiveProgress>? progress, ArchiveObserver? observer, int blockIndex, int blocksTotal,
        int processedBefore, int totalInFolder)
    {
        var toStore = new List<NewMessage>();      // messages that still need to reach the archive
        var deletable = new List<uint>();          // UIDs safe to remove from the server once we are done

        int fetched = 0;
        observer?.Step(folder.Path, "copy", blockIndex + 1, blocksTotal, block.Count);
        observer?.Log($"{folder.Path}: bloco {blockIndex + 1}/{blocksTotal} — a copiar {block.Count} mensagens");
        foreach (var msg in block)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new ArchiveProgress(folder.Path, blockIndex, blocksTotal,
                processedBefore + fetched, totalInFolder, fr.Copied, fr.Deleted, fr.Failed, Working: true));

            byte[] bytes;
            // The counter is incremented before the fetch, so failed and skipped messages still
            // advance progress.
            fetched++;
            try
            {
                bytes = await _server.FetchRawAsync(folder.Path, msg.Uid, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                fr.Failed++;
                report.Errors.Add($"{folder.Path} UID {msg.Uid}: falha ao obter a mensagem ({ex.Message})");
                continue;
            }

            // An empty body is treated as a failure; it is not hashed and stored.
            if (bytes.Length == 0)
            {
                fr.Failed++;
                report.Errors.Add($"{folder.Path} UID {msg.Uid}: o servidor devolveu uma mensagem vazia");
                continue;
            }

            string sha = Hashing.Sha256Hex(bytes);
            var existing = _store.FindBySource(folder.Path, uidValidity, msg.Uid);
            if (existing is not null)
            {
                // A record with the same folder, UIDVALIDITY and UID but a different checksum is
                // never made deletable.
                if (!string.Equals(existing.Sha256, sha, StringComparison.OrdinalIgnoreCase))
                {
                    // same place in the mail server, different content — never delete in this case
                    fr.Failed++;
                    report.Errors.Add($"{folder.Path} UID {msg.Uid}: já existe no arquivo com conteúdo diferente; não será apagada");
                    continue;
                }
                fr.AlreadyArchived++;
                if (job.DryRun)
                {
                    if (job.DeleteAfterVerify) fr.WouldDelete++;
                    continue;
                }
                // A message already in the archive is re-verified against the bytes just fetched
                // before its UID becomes deletable. Matching checksums alone do not prove the
                // stored copy is intact.
                if (_store.VerifyStored(existing.Id, sha)) deletable.Add(msg.Uid);
                else
                {
                    fr.Failed++;
                    report.Errors.Add($"{folder.Path} UID {msg.Uid}: a cópia arquivada não passou na verificação");
                }
            }
            else
            {
                toStore.Add(new NewMessage(folder.Path, folder.Delimiter, uidValidity, msg.Uid, bytes, sha,
                    msg.InternalDate, msg.Flags));
            }
        }

        if (job.DryRun)
        {
            fr.WouldCopy += toStore.Count;
            // The dry run counts every new message as a future deletion. A real run would only
            // delete the ones that pass verification, so this figure is an upper bound.
            if (job.DeleteAfterVerify) fr.WouldDelete += toStore.Count; // in a real run these become deletable after verification
            return false;
        }

        if (toStore.Count > 0)
        {
            observer?.Step(folder.Path, "verify", blockIndex + 1, blocksTotal, block.Count);
            IReadOnlyList<long> ids;
            try
            {
                ids = _store.AddBatch(toStore);
            }
            catch (Exception ex)
            {
                fr.Failed += toStore.Count;
                report.Errors.Add($"{folder.Path}: falha ao gravar o bloco no arquivo ({ex.Message}); nada foi apagado");
                // The whole block is counted as failed and none of it is deleted. UIDs already in
                // deletable from the already-archived path may still be deleted.
                toStore.Clear();
                ids = Array.Empty<long>();
            }
            // When AddBatch throws, toStore has been cleared, so this loop is skipped and the
            // empty ids array is never indexed. Otherwise ids[i] is assumed to line up with
            // toStore[i] in order.
            for (int i = 0; i < toStore.Count; i++)
            {
                if (_store.VerifyStored(ids[i], toStore[i].Sha256)) { fr.Copied++; deletable.Add(toStore[i].SourceUid); }
                else
                {
                    fr.Failed++;
                    report.Errors.Add($"{folder.Path} UID {toStore[i].SourceUid}: verificação falhou depois de gravar; não será apagada");
                }
            }
        }
        if (toStore.Count > 0 || deletable.Count > 0)
            observer?.Log($"{folder.Path}: {deletable.Count} mensagens verificadas no arquivo");

        if (!job.DeleteAfterVerify || deletable.Count == 0) return false;
        observer?.Step(folder.Path, "delete", blockIndex + 1, blocksTotal, block.Count);

        // Without UID EXPUNGE, nothing is deleted. The warning is added only once per folder,
        // although every block reaches this point.
        if (!_server.SupportsSafeDelete)
        {
            if (!fr.Warnings.Contains("O servidor não consegue apagar UIDs concretos (sem UID EXPUNGE); " +
                                       "as mensagens foram copiadas mas não apagadas."))
                fr.Warnings.Add("O servidor não consegue apagar UIDs concretos (sem UID EXPUNGE); " +
                                "as mensagens foram copiadas mas não apagadas.");
            return false;
        }

        uint currentValidity;
        try
        {
            // UIDVALIDITY is read again right before deleting, not taken from the snapshot. If the
            // folder was recreated mid-run, the UIDs in deletable could now name other messages.
            currentValidity = await _server.GetUidValidityAsync(folder.Path, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            report.Errors.Add($"{folder.Path}: não foi possível confirmar o UIDVALIDITY ({ex.Message}); nada foi apagado");
            // Returning true makes the caller mark the folder aborted and stop processing its
            // remaining blocks. A folder whose UIDVALIDITY cannot be confirmed gets no further
            // deletions in this run.
            return true;
        }
        if (currentValidity != uidValidity)
        {
            report.Errors.Add(
                $"{folder.Path}: o UIDVALIDITY mudou durante a execução ({uidValidity} → {currentValidity}); " +
                "nada foi apagado e a pasta foi abandonada");
            return true;
        }

        try
        {
            await _server.DeleteAsync(folder.Path, deletable, ct);
            // Deleted is only counted after the server call succeeds. A failed delete leaves the
            // archived copies and just reports the error.
            fr.Deleted += deletable.Count;
            observer?.Log($"{folder.Path}: {deletable.Count} mensagens apagadas no servidor");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            report.Errors.Add($"{folder.Path}: falha ao apagar no servidor ({ex.Message}); as cópias ficam no arquivo");
        }
        return false;
    }

    /// <summary>True when the folder matches at least one include pattern and none of the exclude ones.</summary>
    internal static bool IsSelected(ArchiveJob job, MailFolderInfo f)
    {
        // The "*" pattern skips folders marked Duplicate. A named pattern still matches a
        // duplicate folder.
        bool included = job.Folders.Any(p => p == "*" ? !f.Duplicate : Matches(p, f, job.IncludeSubfolders));
        if (!included) return false;
        // Exclude patterns always cover subfolders, whatever IncludeSubfolders says.
        return !job.ExcludeFolders.Any(p => Matches(p, f, includeSub: true));
    }

    private static bool Matches(string pattern, MailFolderInfo f, bool includeSub)
    {
        if (pattern == "*") return true;
        if (string.Equals(f.Path, pattern, StringComparison.OrdinalIgnoreCase)) return true;
        // Without a server delimiter, "/" is assumed. With "/", pattern "Archive" matches
        // "Archive/2020" but not "Archives".
        string delim = string.IsNullOrEmpty(f.Delimiter) ? "/" : f.Delimiter;
        return includeSub && f.Path.StartsWith(pattern + delim, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the message passes the age and flag filters of the job.</summary>
    internal static bool IsEligible(ArchiveJob job, RemoteMessage m)
    {
        // The OlderThan cutoff is exclusive: a message dated exactly at the cutoff is kept.
        // NotBefore is inclusive.
        if (job.OlderThan is { } cutoff && m.InternalDate >= cutoff) return false;
        if (job.NotBefore is { } from && m.InternalDate < from) return false;
        if (job.SkipFlagged && m.Flags.Contains("\\Flagged", StringComparison.OrdinalIgnoreCase)) return false;
        // With SkipUnread, a message whose flags lack \Seen is treated as unread.
        if (job.SkipUnread && !m.Flags.Contains("\\Seen", StringComparison.OrdinalIgnoreCase)) return false;
        if (job.OnlyUids is not null && !job.OnlyUids.Contains(m.Uid)) return false;
        return true;
    }

    /// <summary>
    /// Splits the (already ordered) messages into blocks. A block holds at most <paramref name="blockSize"/>
    /// messages and at most <paramref name="maxBytes"/> bytes; a single message larger than the
    /// byte budget still gets a block of its own.
    /// </summary>
    internal static List<List<RemoteMessage>> MakeBlocks(IReadOnlyList<RemoteMessage> messages, int blockSize, long maxBytes)
    {
        var blocks = new List<List<RemoteMessage>>();
        var current = new List<RemoteMessage>();
        long currentBytes = 0;
        foreach (var m in messages)
        {
            // A block is closed only once it already holds something. An empty block therefore
            // always takes the next message, however large. For example, with maxBytes 100 and
            // sizes 60, 60, 150, the blocks are [60], [60] and [150].
            bool wouldOverflow = current.Count > 0 && (current.Count >= blockSize || currentBytes + m.Size > maxBytes);
            if (wouldOverflow)
            {
                blocks.Add(current);
                current = new List<RemoteMessage>();
                currentBytes = 0;
            }
            current.Add(m);
            currentBytes += m.Size;
        }
        if (current.Count > 0) blocks.Add(current);
        return blocks;
    }
}
