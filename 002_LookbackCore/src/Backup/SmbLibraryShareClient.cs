/*
 * Wraps the SMBLibrary SMB2 client so the backup provider can create folders, list, read, write,
 * rename and delete files on one connected share. Connect resolves the host, logs in and connects
 * to the share, and returns an instance that owns both the client and the file store. Each file
 * operation calls CreateFile through Open and turns any non-success NT status into an
 * SmbBackupException through Check and Describe. File content moves through the nested Handle,
 * which reads and writes at explicit offsets. Dispose closes the share, then the session, then the
 * connection.
 */
using System.Net;
using SMBLibrary;
using SMBLibrary.Client;

namespace Lookback.Core.Backup;

/// <summary>Cliente SMB baseado na SMBLibrary (pura .NET, sem dependências nativas).</summary>
internal sealed class SmbLibraryShareClient : ISmbShareClient
{
    /// <summary>
    /// Holds the connection and login session; it is used only in Dispose, for logoff and
    /// disconnect.
    /// </summary>
    private readonly SMB2Client _client;
    /// <summary>
    /// Tree connection to a single share; every path handed to it is relative to that share's root.
    /// </summary>
    private readonly ISMBFileStore _store;

    /// <summary>Leitura completa — <c>GENERIC_READ</c>, o que <c>FileAccess.Read</c> pede ao Windows.</summary>
    private const AccessMask ReadMask = AccessMask.GENERIC_READ | AccessMask.SYNCHRONIZE;

    /// <summary>
    /// Private, so instances come only from Connect, after login and the share connection have both
    /// succeeded.
    /// </summary>
    private SmbLibraryShareClient(SMB2Client client, ISMBFileStore store)
    {
        _client = client;
        _store = store;
    }

    /// <summary>Estado NT → mensagem que diz o que fazer. <c>NTStatus</c> é um <c>enum</c> do C#, não uma exceção.</summary>
    internal static string Describe(NTStatus status, string what = "") => status switch
    {
        NTStatus.STATUS_LOGON_FAILURE or NTStatus.STATUS_WRONG_PASSWORD
            => "Autenticação recusada: o utilizador ou a palavra-passe estão errados.",
        NTStatus.STATUS_ACCOUNT_DISABLED or NTStatus.STATUS_ACCOUNT_LOCKED_OUT
            or NTStatus.STATUS_ACCOUNT_RESTRICTION
            => "A conta está desativada, bloqueada ou restringida no servidor.",
        NTStatus.STATUS_BAD_NETWORK_NAME
            => "A partilha indicada não existe no servidor.",
        NTStatus.STATUS_ACCESS_DENIED
            => $"Sem permissões para aceder a esta partilha ou pasta{Suffix(what)}.",
        NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND
            or NTStatus.STATUS_NO_SUCH_FILE
            => $"Não foi encontrado{Suffix(what)} na partilha.",
        NTStatus.STATUS_DISK_FULL
            => "A partilha não tem espaço livre.",
        NTStatus.STATUS_SHARING_VIOLATION
            => "O ficheiro está em uso por outro processo no servidor.",
        _ => $"O servidor SMB devolveu um erro ({status}).",
    };

    /// <summary>
    /// An empty what yields an empty string, so messages never end in "()"; "backups\a.zip" yields
    /// " (backups\a.zip)".
    /// </summary>
    private static string Suffix(string what) => what.Length == 0 ? "" : $" ({what})";

    /// <summary>
    /// Any status other than success throws, including informational ones such as
    /// STATUS_NO_MORE_FILES, which is why List screens that one out first.
    /// </summary>
    private static void Check(NTStatus status, string what = "")
    {
        if (status != NTStatus.STATUS_SUCCESS)
            throw new SmbBackupException(Describe(status, what));
    }

    internal static ISmbShareClient Connect(BackupSettings s, string password, CancellationToken ct)
    {
        var host = s.Host.Trim();
        // Port 0 counts as unset and becomes 445; any other explicit port is refused.
        int port = s.Port == 0 ? 445 : s.Port;
        if (port != 445)
            throw new SmbBackupException("O SMB só é suportado na porta 445.");

        IPAddress address;
        try
        {
            // An IP literal is used as given. Otherwise DNS results are sorted with IPv4 first,
            // because false sorts before true, and IPv6 is used only when no IPv4 address exists.
            // An empty result makes First throw, and the catch below reports that as server not
            // found.
            address = IPAddress.TryParse(host, out var literal)
                ? literal
                : Dns.GetHostAddresses(host) // IPv4 primeiro: o Windows resolve "localhost" a ::1,
                      .OrderBy(a => a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                      .First();
        }
        catch (Exception ex)
        {
            throw new SmbBackupException($"Não foi possível encontrar o servidor «{host}».", ex);
        }

        var client = new SMB2Client();
        try
        {
            bool connected;
            // The client can either throw or return false; both cases produce the same unreachable
            // message.
            try { connected = client.Connect(address, SMBTransportType.DirectTCPTransport); }
            catch (Exception ex) { throw new SmbBackupException($"O servidor está inacessível ({host}:{port}).", ex); }
            if (!connected)
                throw new SmbBackupException($"O servidor está inacessível ({host}:{port}).");

            // Cancellation is checked only between the connect and login steps; the blocking calls
            // themselves do not observe the token.
            ct.ThrowIfCancellationRequested();
            var (domain, user) = SmbBackupProvider.ParseUser(s.Username ?? "");
            Check(client.Login(domain, user, password ?? string.Empty));

            // Surrounding spaces and slashes are stripped, so " /backups/ " becomes "backups".
            var store = client.TreeConnect(s.Share.Trim().Trim('\\', '/'), out var treeStatus);
            Check(treeStatus);

            return new SmbLibraryShareClient(client, store);
        }
        catch
        {
            // Any failure after the client is created disconnects it before rethrowing, so callers
            // get either a connected instance or an exception.
            try { client.Disconnect(); } catch { /* a ligação já caiu */ }
            throw;
        }
    }

    // ---------- Ficheiros ----------

    private object Open(string path, AccessMask access, CreateDisposition disposition,
                        CreateOptions options, SMBLibrary.FileAttributes attributes, out FileStatus fileStatus, out NTStatus status)
    {
        object h;
        // The returned handle is meaningful only when status is success; each caller checks status
        // before using it.
        status = _store.CreateFile(out h, out fileStatus, path,
            access, attributes,
            ShareAccess.Read | ShareAccess.Write | ShareAccess.Delete, // partilha livre: outra máquina pode ver o ficheiro
            disposition, options, null);
        return h;
    }

    public void EnsureDirectory(string path)
    {
        // Creates one level at a time: for "a\b" it opens or creates "a", then "a\b", and closes
        // each handle straight away.
        var soFar = "";
        foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            soFar = soFar.Length == 0 ? part : soFar + "\\" + part;
            var h = Open(soFar, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN_IF,
                         CreateOptions.FILE_DIRECTORY_FILE, SMBLibrary.FileAttributes.Directory, out _, out var status);
            Check(status, soFar);
            _store.CloseFile(h);
        }
    }

    public ISmbFileHandle OpenWrite(string path)
    {
        // FILE_OVERWRITE_IF truncates a leftover file of the same name or creates a new one. The
        // handle length is 0 because writers never read it.
        var h = Open(path, AccessMask.GENERIC_WRITE | AccessMask.DELETE | AccessMask.SYNCHRONIZE,
            CreateDisposition.FILE_OVERWRITE_IF, CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT,
            SMBLibrary.FileAttributes.Normal, out _, out var status);
        Check(status, path);
        return new Handle(_store, h, 0);
    }

    public ISmbFileHandle OpenRead(string path)
    {
        var h = Open(path, ReadMask, CreateDisposition.FILE_OPEN,
                     CreateOptions.FILE_NON_DIRECTORY_FILE | CreateOptions.FILE_SYNCHRONOUS_IO_ALERT,
                     SMBLibrary.FileAttributes.Normal, out _, out var status);
        Check(status, path);
        // The length comes from EndOfFile at open time, and DownloadAsync reads exactly that many
        // bytes.
        Check(_store.GetFileInformation(out var info, h, FileInformationClass.FileStandardInformation), path);
        var length = ((FileStandardInformation)info).EndOfFile;
        return new Handle(_store, h, length);
    }

    public IReadOnlyList<RemoteBackupFile> List(string dir)
    {
        var h = Open(dir, AccessMask.GENERIC_READ, CreateDisposition.FILE_OPEN,
                     CreateOptions.FILE_DIRECTORY_FILE, SMBLibrary.FileAttributes.Directory, out _, out var status);
        Check(status, dir);
        try
        {
            var listed = _store.QueryDirectory(out var entries, h, "*", FileInformationClass.FileDirectoryInformation);
            // SMBLibrary reads until the server says there is nothing more, so a complete listing
            // ends with STATUS_NO_MORE_FILES.
            if (listed != NTStatus.STATUS_NO_MORE_FILES) Check(listed, dir);
            // Directory entries, including "." and "..", are dropped, and the last write time is
            // converted to UTC.
            return entries.OfType<FileDirectoryInformation>()
                .Where(e => (e.FileAttributes & SMBLibrary.FileAttributes.Directory) == 0) // ignora "." e ".."
                .Select(e => new RemoteBackupFile(e.FileName, e.EndOfFile,
                    new DateTimeOffset(e.LastWriteTime.ToUniversalTime())))
                .ToList();
        }
        finally { _store.CloseFile(h); }
    }

    public bool Exists(string path)
    {
        // Create options of 0 match both files and directories. Any failure, access denied
        // included, is reported as false.
        var h = Open(path, ReadMask, CreateDisposition.FILE_OPEN, 0,
                     SMBLibrary.FileAttributes.Normal, out _, out var status);
        if (status != NTStatus.STATUS_SUCCESS) return false;
        _store.CloseFile(h);
        return true;
    }

    public void Rename(string from, string to)
    {
        // The source is opened with DELETE access. ReplaceIfExists overwrites an existing target,
        // and the handle is closed even if the rename fails.
        var h = Open(from, AccessMask.DELETE | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OPEN,
                     CreateOptions.FILE_NON_DIRECTORY_FILE, SMBLibrary.FileAttributes.Normal, out _, out var status);
        Check(status, from);
        try
        {
            Check(_store.SetFileInformation(h,
                new FileRenameInformationType2 { FileName = to, ReplaceIfExists = true }), to);
        }
        finally { _store.CloseFile(h); }
    }

    public void Delete(string path)
    {
        var h = Open(path, AccessMask.DELETE | AccessMask.SYNCHRONIZE, CreateDisposition.FILE_OPEN,
                     CreateOptions.FILE_NON_DIRECTORY_FILE, SMBLibrary.FileAttributes.Normal, out _, out var status);
        // A missing file or path counts as success, so UploadAsync's cleanup and repeated deletes
        // do not throw.
        if (status is NTStatus.STATUS_OBJECT_NAME_NOT_FOUND or NTStatus.STATUS_OBJECT_PATH_NOT_FOUND)
            return; // já não existe — o resultado que queríamos
        Check(status, path);
        try
        {
            // This only marks the file for deletion; the server removes it when the handle is
            // closed in the finally block.
            Check(_store.SetFileInformation(h,
                new FileDispositionInformation { DeletePending = true }), path);
        }
        finally { _store.CloseFile(h); }
    }

    public void Dispose()
    {
        // Each step is guarded separately, so a dropped connection cannot stop the later steps
        // from running.
        try { _store.Disconnect(); } catch { /* a ligação já caiu */ }
        try { _client.Logoff(); } catch { }
        try { _client.Disconnect(); } catch { }
    }

    private sealed class Handle : ISmbFileHandle
    {
        private readonly ISMBFileStore _store;
        private readonly object _h;

        public long Length { get; }

        public Handle(ISMBFileStore store, object h, long length)
        {
            _store = store;
            _h = h;
            Length = length;
        }

        /// <summary>
        /// The server can return fewer bytes than count. They are copied to the start of buffer,
        /// and the actual number is returned for the caller to advance its offset.
        /// </summary>
        public int Read(long offset, byte[] buffer, int count)
        {
            Check(_store.ReadFile(out var data, _h, offset, count));
            Array.Copy(data, buffer, data.Length);
            return data.Length;
        }

        public void Write(long offset, byte[] buffer, int count)
        {
            // WriteFile sends whole arrays, so a partial chunk is copied out first; a final 10,000
            // bytes in a 65,536-byte buffer becomes a 10,000-byte array.
            var data = count == buffer.Length ? buffer : buffer.AsSpan(0, count).ToArray();
            Check(_store.WriteFile(out int written, _h, offset, data));
            // A short write is treated as a failure and is not retried.
            if (written != count)
                throw new SmbBackupException("O servidor não aceitou todos os dados enviados.");
        }

        /// <summary>
        /// Closes only this file id; the share and the connection stay open for other operations.
        /// </summary>
        public void Dispose() => _store.CloseFile(_h);
    }
}
