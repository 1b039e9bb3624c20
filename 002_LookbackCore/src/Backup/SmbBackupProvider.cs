namespace Lookback.Core.Backup;

/// <summary>Backup por SMB (NAS, partilha Windows) via SMB2.</summary>
public sealed class SmbBackupProvider : IBackupProvider, IAsyncDisposable
{
    /// <summary>
    /// Chunk size for upload and download buffers; each Write or Read call moves at most this many
    /// bytes.
    /// </summary>
    internal const int ChunkSize = 64 * 1024;

    private readonly ISmbShareClient _share;
    private readonly string _dir;

    /// <summary>Para testes — backend injetado.</summary>
    internal SmbBackupProvider(ISmbShareClient share, string remotePath)
    {
        _share = share;
        // Example: "/backups/./lookback/" becomes "backups\lookback". An empty or all-separator
        // path becomes "", which means the share root, and no directory is created.
        _dir = NormalizePath(remotePath);
        if (_dir.Length > 0)
            _share.EnsureDirectory(_dir);
    }

    /// <summary>Caminho remoto relativo à partilha — <c>\\</c> como separador, sem raízes nem <c>.</c>.</summary>
    internal static string NormalizePath(string p) => string.Join('\\',
        (p ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
                 .Where(x => x.Length > 0 && x != "."));

    /// <summary>Aceita <c>DOMINIO\utilizador</c>, <c>utilizador@DOMINIO</c> ou só o utilizador.</summary>
    internal static (string Domain, string User) ParseUser(string username)
    {
        var u = username.Trim();
        var i = u.IndexOf('\\');
        // A backslash takes precedence, and i > 0 ignores a leading one. "DOM\a@b" gives ("DOM",
        // "a@b").
        if (i > 0) return (u[..i], u[(i + 1)..]);
        var j = u.LastIndexOf('@');
        if (j > 0) return (u[(j + 1)..], u[..j]);
        return (string.Empty, u);
    }

    /// <summary>Path remoto relativo à partilha, com o separador do SMB.</summary>
    internal string Remote(string name)
    {
        // The GetFileName comparison rejects names with a '/' (and '\' on Windows). The explicit
        // '\\' check covers platforms where GetFileName does not split on backslash. Names
        // therefore never leave _dir.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name.Contains('\\'))
            throw new ArgumentException("Nome inválido.", nameof(name));
        return _dir.Length == 0 ? name : _dir + "\\" + name;
    }

    public static Task<IBackupProvider> ConnectAsync(BackupSettings s, string password, CancellationToken ct)
        => Task.Run(() =>
        {
            var share = SmbLibraryShareClient.Connect(s, password, ct);
            try
            {
                // The constructor can throw while creating the remote folder. The connection is
                // then closed here, because no provider will own it.
                return (IBackupProvider)new SmbBackupProvider(share, s.RemotePath ?? "");
            }
            catch
            {
                share.Dispose();
                throw;
            }
        }, ct);

    // Grava em <nome>.part e renomeia só no fim — como o FTPS/SFTP: um upload interrompido
    // nunca deixa um ficheiro com o nome definitivo, que a retenção tomaria por um backup.
    public Task UploadAsync(string name, Stream data, CancellationToken ct)
        => Task.Run(() =>
        {
            var remote = Remote(name);
            var part = remote + ".part";
            try
            {
                using (var h = _share.OpenWrite(part))
                {
                    var buf = new byte[ChunkSize];
                    long offset = 0;
                    int read;
                    // ReadFull returns a short count only at end of stream, so every chunk before
                    // the last is full.
                    while ((read = ReadFull(data, buf)) > 0)
                    {
                        // Checked between chunks, so a cancelled upload stops with the .part still
                        // open. The catch below then removes it.
                        ct.ThrowIfCancellationRequested();
                        h.Write(offset, buf, read);
                        offset += read;
                    }
                }
                // The using block has closed the handle before the rename, so every write has
                // completed by the time the final name appears.
                _share.Rename(part, remote);
            }
            catch
            {
                // A failed cleanup is swallowed so that the upload's original exception is the one
                // rethrown.
                try { _share.Delete(part); } catch { /* a limpar fica para a próxima ligação */ }
                throw;
            }
        }, ct);

    /// <summary>Lê até encher o buffer — um <c>Read</c> pode devolver menos sem ter chegado ao fim.</summary>
    private static int ReadFull(Stream s, byte[] buf)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = s.Read(buf, total, buf.Length - total);
            // 0 means end of stream. The result is then smaller than the buffer, or 0 if nothing
            // was left.
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    public Task DownloadAsync(string name, Stream destination, CancellationToken ct)
        => Task.Run(async () =>
        {
            using var h = _share.OpenRead(Remote(name));
            var buf = new byte[ChunkSize];
            // The length is taken once, at open. Data appended to the file afterwards is not
            // downloaded.
            long offset = 0, length = h.Length;
            while (offset < length)
            {
                ct.ThrowIfCancellationRequested();
                // The cast cannot overflow, because the value is at most ChunkSize.
                int n = h.Read(offset, buf, (int)Math.Min(buf.Length, length - offset));
                // A read returning nothing before length is reached would otherwise loop forever.
                if (n <= 0)
                    throw new SmbBackupException("O servidor devolveu menos dados do que o esperado.");
                await destination.WriteAsync(buf.AsMemory(0, n), ct);
                offset += n;
            }
        }, ct);

    public Task<IReadOnlyList<RemoteBackupFile>> ListAsync(CancellationToken ct)
        => Task.Run<IReadOnlyList<RemoteBackupFile>>(() =>
            _share.List(_dir)
                  .Where(f => !f.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                  .OrderBy(f => f.Name, StringComparer.Ordinal)
                  .ToList(), ct);

    public Task DeleteAsync(string name, CancellationToken ct)
        => Task.Run(() => _share.Delete(Remote(name)), ct);

    public ValueTask DisposeAsync()
    {
        // Dispose must not throw, even when the connection is already broken.
        try { _share.Dispose(); } catch { /* a ligação já pode ter caído */ }
        return ValueTask.CompletedTask;
    }
}
