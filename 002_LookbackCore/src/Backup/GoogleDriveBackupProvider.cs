/*
 * Keeps backup files in one Google Drive folder, which it can list, download, upload and delete.
 * ConnectAsync builds a token callback that caches the access token and reports refreshed token
 * blobs. It then resolves the configured folder path to an id, and every later query and upload is
 * scoped to that id. Every request goes through CloudHttp as a factory that builds a fresh
 * HttpRequestMessage, since one message cannot be sent twice.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lookback.Core.Backup;

/// <summary>
/// Backup to Google Drive using the Drive v3 REST API over HTTPS. The folder
/// path is created in “My Drive”, uploads are resumable and uploaded as a
/// hidden temporary name with the MD5 Drive echoed back compared locally,
/// then renamed. The access token is refreshed transparently.
/// </summary>
public sealed class GoogleDriveBackupProvider : IBackupProvider, IAsyncDisposable
{
    /// <summary>
    /// Used by EnsureFolderAsync when the configured remote path is null, empty or whitespace.
    /// </summary>
    public const string DefaultFolder = "Lookback/Backups";
    // 8 MiB is a multiple of 256 KiB as the Drive API requires.
    internal const int ChunkSize = 8 * 1024 * 1024;

    private const string Api = "https://www.googleapis.com/drive/v3/";
    private const string Upload = "https://www.googleapis.com/upload/drive/v3/files";
    /// <summary>
    /// Every Drive request in this class goes through this wrapper, which is built with the token
    /// callback and the optional delay function.
    /// </summary>
    private readonly CloudHttp _cloud;
    private readonly int _chunk;
    private const string FolderMime = "application/vnd.google-apps.folder";
    /// <summary>
    /// Static and shared by every provider made through the public ConnectAsync, so DisposeAsync
    /// has nothing to release.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Stays empty until EnsureFolderAsync runs, and QueryAsync and StartSession place it straight
    /// into queries and parents.
    /// </summary>
    private string _folderId = "";

    internal GoogleDriveBackupProvider(HttpClient http, AccessTokenSource token,
        Func<TimeSpan, CancellationToken, Task>? delay = null, int chunkSize = ChunkSize)
    {
        _cloud = new CloudHttp(http, token, "o Google Drive", delay);
        // Chunk size is used as the read buffer size, so every chunk but the last is exactly this
        // long.
        _chunk = chunkSize;
    }

    public static async Task<IBackupProvider> ConnectAsync(
        BackupSettings s, string tokenBlob, Action<string>? onSecretUpdated, CancellationToken ct, IGoogleAuth? auth = null)
        => await ConnectAsync(s, tokenBlob, onSecretUpdated, auth ?? new GoogleAuth(), SharedHttp, null, ct, ChunkSize);

    internal static async Task<IBackupProvider> ConnectAsync(
        BackupSettings s, string tokenBlob, Action<string>? onSecretUpdated, IGoogleAuth auth,
        HttpClient http, Func<TimeSpan, CancellationToken, Task>? delay, CancellationToken ct,
        int chunkSize = ChunkSize)
    {
        if (string.IsNullOrEmpty(tokenBlob))
            throw new CloudBackupException("Falta a sessão do Google Drive. Inicie sessão de novo.");

        string blob = tokenBlob;
        string? access = null;
        DateTimeOffset expires = DateTimeOffset.MinValue;
        // Serializes token refreshes so concurrent requests do not acquire at once and overwrite
        // the shared blob, access or expiry values.
        var gate = new SemaphoreSlim(1, 1);
        var p = new GoogleDriveBackupProvider(http, async (force, c) =>
        {
            await gate.WaitAsync(c);
            try
            {
                // The cached token is reused unless a refresh is forced or it is within a minute
                // of expiry; with expiry at 12:00, a call at 11:59:30 acquires a new one.
                if (!force && access is not null && DateTimeOffset.UtcNow < expires - TimeSpan.FromMinutes(1))
                    return access;
                var tok = await auth.AcquireTokenAsync(blob, c);
                access = tok.AccessToken;
                expires = tok.ExpiresAt;
                // When the auth layer returns a rotated blob, later refreshes use it, and the
                // caller is told so it can persist the new secret.
                if (tok.UpdatedTokenBlob is not null)
                {
                    blob = tok.UpdatedTokenBlob;
                    onSecretUpdated?.Invoke(blob);
                }
                return access;
            }
            finally { gate.Release(); }
        }, delay, chunkSize);
        // The folder is resolved before the provider is returned, so callers never see an empty
        // _folderId.
        await p.EnsureFolderAsync(s.RemotePath, ct);
        return p;
    }

    // ---- Paths -----------------------------------------------------------

    /// <summary>Escape a value for the Drive query language (backslash, then the quote).</summary>
    private static string Q(string v) => v.Replace("\\", "\\\\").Replace("'", "\\'");

    private static HttpRequestMessage Json(HttpMethod m, string url, object body) =>
        new(m, url) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    private async Task<JsonDocument> ReadJson(HttpResponseMessage r, CancellationToken ct)
    {
        using (r)
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Resolve (creating when absent) each folder, starting at the root.</summary>
    internal async Task EnsureFolderAsync(string? path, CancellationToken ct)
    {
        // Walks the path one segment at a time from My Drive's root, so "Lookback/Backups" looks
        // up or creates Lookback under root, then Backups under it.
        string parent = "root";
        // Empty and blank segments are dropped, so "a//b/" gives two folders; a path made only of
        // separators leaves the folder id as root.
        foreach (var name in (string.IsNullOrWhiteSpace(path) ? DefaultFolder : path!)
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string q = $"name = '{Q(name)}' and '{parent}' in parents and mimeType = '{FolderMime}' and trashed = false";
            // If several folders share the name, the first returned is taken.
            var url = Api + "files?spaces=drive&pageSize=10&fields=files(id)&q=" + Uri.EscapeDataString(q);
            using (var found = await ReadJson(await _cloud.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct), ct))
            {
                var files = found.RootElement.GetProperty("files");
                if (files.GetArrayLength() > 0)
                {
                    parent = files[0].GetProperty("id").GetString()!;
                    continue;
                }
            }
            // Reached only when no matching folder exists, and the created folder's id becomes the
            // parent of the next segment.
            using var resp = await ReadJson(await _cloud.SendAsync(
                () => Json(HttpMethod.Post, Api + "files?fields=id", new { name, mimeType = FolderMime, parents = new[] { parent } }), ct), ct);
            parent = resp.RootElement.GetProperty("id").GetString()!;
        }
        _folderId = parent;
    }

    private static void CheckName(string name)
    {
        // Rejects names carrying a directory part, since Path.GetFileName("a/b") returns "b",
        // which differs from the input.
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name))
            throw new ArgumentException("Nome inválido.", nameof(name));
    }

    // ---- Contract --------------------------------------------------------

    /// <summary>Non-trashed files under the configured folder; optionally one name.</summary>
    private async Task<List<(string Id, string Name, long Size, DateTimeOffset Modified, string? Md5)>> QueryAsync(
        string? name, CancellationToken ct)
    {
        var found = new List<(string, string, long, DateTimeOffset, string?)>();
        // Folders are excluded so subfolders never appear as backups.
        string q = $"'{_folderId}' in parents and trashed = false and mimeType != '{FolderMime}'";
        if (name is not null) q += $" and name = '{Q(name)}'";
        string? token = null;
        // Follows nextPageToken until Drive omits it, collecting every page into one list.
        do
        {
            var url = Api + "files?spaces=drive&pageSize=1000&fields=nextPageToken,files(id,name,size,modifiedTime,md5Checksum)"
                   + "&q=" + Uri.EscapeDataString(q) + (token is null ? "" : "&pageToken=" + Uri.EscapeDataString(token));
            using var resp = await ReadJson(await _cloud.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct), ct);
            var root = resp.RootElement;
            foreach (var f in root.GetProperty("files").EnumerateArray())
            {
                // Drive sends size as a JSON string; a missing or unparsable size becomes 0, a
                // missing time becomes the Unix epoch, and a missing MD5 becomes null.
                long size = f.TryGetProperty("size", out var sv) && long.TryParse(sv.GetString(), out var n) ? n : 0;
                var modified = f.TryGetProperty("modifiedTime", out var mv) && DateTimeOffset.TryParse(mv.GetString(), out var d)
                    ? d : DateTimeOffset.UnixEpoch;
                found.Add((f.GetProperty("id").GetString()!, f.GetProperty("name").GetString()!, size, modified,
                    f.TryGetProperty("md5Checksum", out var mdv) ? mdv.GetString() : null));
            }
            token = root.TryGetProperty("nextPageToken", out var nt) ? nt.GetString() : null;
        } while (token is not null);
        return found;
    }

    /// <summary>
    /// Temporary .part files from uploads are hidden, and names are sorted ordinally.
    /// </summary>
    public async Task<IReadOnlyList<RemoteBackupFile>> ListAsync(CancellationToken ct) =>
        (await QueryAsync(null, ct))
            .Where(f => !f.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .Select(f => new RemoteBackupFile(f.Name, f.Size, f.Modified)).ToList();

    public async Task DeleteAsync(string name, CancellationToken ct)
    {
        CheckName(name);
        // Drive allows duplicate names, so every file with that name is deleted; no match is a
        // no-op.
        foreach (var (id, _, _, _, _) in await QueryAsync(name, ct))
            using (await _cloud.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Delete, Api + "files/" + id), ct))
            { }
    }

    public async Task DownloadAsync(string name, Stream destination, CancellationToken ct)
    {
        CheckName(name);
        var existing = (await QueryAsync(name, ct)).FirstOrDefault();
        // The default tuple from FirstOrDefault has a null Id, which signals that no file matched.
        if (existing.Id is null)
            throw new FileNotFoundException($"O ficheiro «{name}» não existe no Google Drive.");
        var url = Api + "files/" + existing.Id + "?alt=media";
        using var resp = await _cloud.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url), ct, true, HttpCompletionOption.ResponseHeadersRead);
        using var s = await resp.Content.ReadAsStreamAsync(ct);
        await s.CopyToAsync(destination, 81_920, ct);
    }

    public async Task UploadAsync(string name, Stream data, CancellationToken ct)
    {
        CheckName(name);
        // Upload into a temporary name first, then rename: a connection
        // dropped mid-upload must not replace an existing working backup
        // with part of a file that can never decrypt. MD5 (lowercase hex)
        // is what Drive echoes back — computed while uploading,
        // so nothing is buffered or re-read.
        var partName = name + ".part";
        string? id = null;
        try
        {
            // A previous attempt cut off before its cleanup may have left
            // its temporary file behind; remove it first.
            foreach (var (oldId, _, _, _, _) in await QueryAsync(partName, ct))
                using (await _cloud.SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, Api + "files/" + oldId), ct)) { }

            // Remaining bytes from the current position; null for unseekable streams, in which
            // case SendChunks finds the end by a short read.
            long? total = data.CanSeek ? data.Length - data.Position : null;
            var sessionUrl = await StartSession(partName, ct);
            (id, _, _) = await SendChunks(sessionUrl, data, total, ct);

            // Fixed copy for the request lambda, because id is cleared below.
            string fid = id;
            using (var rn = await ReadJson(await _cloud.SendAsync(
                () => Json(HttpMethod.Patch, Api + "files/" + fid + "?fields=id,name,size,md5Checksum",
                    new { name }), ct), ct))
            {
                // Cleared once the rename response arrives, so the catch no longer deletes the
                // renamed file.
                id = null;
                if (rn.RootElement.TryGetProperty("name", out var rv) && rv.GetString() != name)
                    throw new CloudBackupException("O Google Drive não aceitou o nome final do ficheiro.");
            }
            // The previous complete file is removed only after the replacement passed verification
            // and took the name (Drive allows duplicate names), so a failed rename leaves it in place.
            foreach (var (oldId, _, _, _, _) in await QueryAsync(name, ct))
                if (oldId != fid)
                    using (await _cloud.SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, Api + "files/" + oldId), ct)) { }
        }
        catch
        {
            // A failed or cancelled upload must not leave a temporary file; the cleanup itself is independent of the cancelled token.
            if (id is not null)
            {
                string cleanup = id;
                try { using (await _cloud.SendAsync(
                    () => new HttpRequestMessage(HttpMethod.Delete, Api + "files/" + cleanup), CancellationToken.None)) { } }
                catch (Exception) { }
            }
            throw;
        }
    }

    private async Task<Uri> StartSession(string partName, CancellationToken ct)
    {
        using var resp = await _cloud.SendAsync(() => Json(HttpMethod.Post,
            Upload + "?uploadType=resumable&fields=id,size,md5Checksum",
            new { name = partName, parents = new[] { _folderId } }), ct);
        return resp.Headers.Location
            ?? throw new CloudBackupException("O Google Drive não iniciou o envio (falta o endereço da sessão).");
    }

    private async Task<(string Id, string Md5, long Size)> SendChunks(Uri location, Stream data, long? total, CancellationToken ct)
    {
        // Only the current chunk is held in memory.
        var buf = new byte[_chunk];
        // Hashed incrementally as chunks are read, outside the request factory, so a request
        // rebuilt for another send does not hash the same bytes twice.
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        long offset = 0;
        for (; ; )
        {
            int n = await ReadFull(data, buf, ct);
            // With a known total, that is the end; otherwise the end is known only when a read
            // comes back short.
            long? thisEnd = total is null
                ? (n < buf.Length ? offset + n : null)
                : total;
            bool final = thisEnd is not null && offset + n >= thisEnd;
            md5.AppendData(buf, 0, n);

            long start = offset;
            int count = n;
            string range = n == 0
                ? $"bytes */{(thisEnd?.ToString() ?? offset.ToString())}"
                : $"bytes {start}-{start + count - 1}/{(thisEnd?.ToString() ?? "*")}";
            using var resp = await _cloud.SendAsync(() =>
            {
                var m = new HttpRequestMessage(HttpMethod.Put, location)
                { Content = new ByteArrayContent(buf, 0, count) };
                // The header is written as raw text so exactly the range string built above is
                // sent.
                m.Content.Headers.ContentRange = null;
                m.Content.Headers.TryAddWithoutValidation("Content-Range", range);
                return m;
            }, ct, true, HttpCompletionOption.ResponseContentRead, HttpStatusCode.PermanentRedirect);
            offset += n;

            if (resp.StatusCode == HttpStatusCode.PermanentRedirect)
            {   // 308 Resume Incomplete: o Drive recebeu até aqui—confirmamos antes do salto seguinte.
                if (final) throw new CloudBackupException("O Google Drive não confirmou o fim do envio.");
                continue;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            string id = doc.RootElement.GetProperty("id").GetString()!;
            string localMd5 = Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant();
            // A missing size falls back to the local byte count, and the MD5 is compared only when
            // Drive returns one.
            long remoteSize = doc.RootElement.TryGetProperty("size", out var sv) && long.TryParse(sv.GetString(), out var sz) ? sz : offset;
            string? remoteMd5 = doc.RootElement.TryGetProperty("md5Checksum", out var mv) ? mv.GetString() : null;
            if (remoteSize != offset || (remoteMd5 is not null && !string.Equals(remoteMd5, localMd5, StringComparison.OrdinalIgnoreCase)))
            {
                // First delete this exact file: cancellation does not apply to this cleanup DELETE.
                try { using (await _cloud.SendAsync(
                    () => new HttpRequestMessage(HttpMethod.Delete, Api + "files/" + id), CancellationToken.None)) { } }
                catch (Exception) { }
                throw new CloudBackupException("A verificação do ficheiro enviado para o Google Drive falhou (tamanho ou soma de controlo diferentes).");
            }
            return (id, localMd5, offset);
        }
    }

    private static async Task<int> ReadFull(Stream s, byte[] buf, CancellationToken ct)
    {
        // Fill exactly one chunk (fewer only at the end of the input).
        int total = 0;
        // ReadAsync may return fewer bytes than asked, so reading loops until the chunk is full or
        // the stream ends; a short chunk before the end would break the byte ranges.
        while (total < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(total), ct);
            if (n == 0) break;
            total += n;
        }
        return total;
    }
    /// <summary>
    /// No instance resources are held, because the HttpClient is shared or owned by the caller.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
