namespace Lookback.Core.Backup;

/// <summary>
/// O compartilhamento, na forma que o <see cref="IBackupProvider"/> precisa.
/// </summary>
internal interface ISmbShareClient : IDisposable
{
    /// <summary>
    /// Creates the directory when it is missing.
    /// </summary>
    void EnsureDirectory(string path);

    ISmbFileHandle OpenWrite(string path);

    ISmbFileHandle OpenRead(string path);

    IReadOnlyList<RemoteBackupFile> List(string dir);

    bool Exists(string path);

    /// <summary>Troca o nome de <paramref name="from"/> para <paramref name="to"/>.</summary>
    void Rename(string from, string to);

    void Delete(string path);
}
