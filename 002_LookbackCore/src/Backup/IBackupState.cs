namespace Lookback.Core.Backup;

/// <summary>
/// Quais arquivos de origem já têm cópia em cada destino, com a
/// impressão digital de quando foram enviados.
/// </summary>
public interface IBackupState
{
    /// <summary>
    /// Returns null when the key has no recorded copy.
    /// </summary>
    BackupStateEntry? Get(string key);

    /// <summary>
    /// Records the fingerprint and file name under the key, as of the upload.
    /// </summary>
    void Set(string key, string fingerprint, string fileName);
}
