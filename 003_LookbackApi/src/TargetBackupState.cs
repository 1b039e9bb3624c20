using System.Collections.Concurrent;
using Lookback.Core;
using Lookback.Core.Config;
using Microsoft.Identity.Client;

namespace Lookback.Api;

/// <summary>
/// The backup engine's per-target state — each key's last fingerprint and file name — kept in the
/// config store under the target's ID.
/// </summary>
internal sealed class TargetBackupState(AppServices s, string targetId) : Lookback.Core.Backup.IBackupState
{
    /// <summary>
    /// Each lookup goes through the config store, so no state is cached between calls.
    /// </summary>
    public Lookback.Core.Backup.BackupStateEntry? Get(string key)
    {
        var row = s.WithConfig(c => c.GetBackupState(targetId, key));
        return row is null ? null : new Lookback.Core.Backup.BackupStateEntry(row.Fingerprint, row.FileName);
    }

    /// <summary>
    /// The write is stamped with the service's clock at the time it is written.
    /// </summary>
    public void Set(string key, string fingerprint, string? fileName) =>
        s.WithConfig(c => c.SetBackupState(targetId, key, fingerprint, fileName, s.Now));
}
