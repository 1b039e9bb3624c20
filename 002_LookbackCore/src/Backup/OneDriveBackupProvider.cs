/*
 * Stores backup files in one OneDrive folder through Microsoft Graph REST calls sent via a
 * CloudHttp wrapper, which gets its tokens from an AccessTokenSource built in ConnectAsync.
 * ConnectAsync must run first: EnsureFolderAsync finds or creates each path segment and records
 * the last folder's id in _folderId. Every later list, download, delete and upload URL is built
 * from that id. An upload goes to a "name.part" item, by one PUT below SmallLimit or by a chunked
 * upload session otherwise. Verify checks it against size and SHA-1, and only then is the previous
 * copy deleted and the part renamed to the final name.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lookback.Core.Backup;

/// <summary>
/// OneDrive pessoal sobre a Microsoft Graph API.
///
/// Cobre o necessário para cópias: autenticação com guarda contra corrida na renovação;
/// assegurar a hierarquia da pasta (conflictBehavior=fail); listagem paginada excluindo
/// <c>.part</c>; download em streaming; eliminação com não encontrado tratado; envio pequeno por
/// PUT simples e grande por sessão de upload em fragmentos. A verificação pós-envio confere o
/// tamanho e, quando o Graph publica <c>hashes.sha1Hash</c>, confronta-o com o SHA-1 calculado
/// localmente.
/// </summary>
public sealed class OneDriveBackupProvider : IBackupProvider, IAsyncDisposable
{
    public const string DefaultFolder = "Lookback/Backups";
    /// <summary>
    /// Bodies shorter than 4,000,000 bytes go through UploadSmall's single PUT; a body of that size
    /// or larger uses an upload session.
    /// </summary>
    internal const int SmallLimit = 4000000;
    /// <summary>
    /// 5,242,880 bytes per session fragment, sixteen times 320 KiB; the internal ConnectAsync and
    /// the constructor accept a different size.
    /// </summary>
    internal const int ChunkSize = 320 * 16 * 1024;
    private const string Graph = "https://graph.microsoft.com/v1.0/me/drive/";
    /// <summary>
    /// One client is shared by every provider made through the public ConnectAsync; the five-minute
    /// timeout applies to each request sent on it.
    /// </summary>
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly CloudHttp _cloud;
    private readonly int _chunk;
    /// <summary>
    /// Stays empty until EnsureFolderAsync succeeds, and every item URL is built from it.
    /// </summary>
    private string _folderId = "";

    /// <summary>Inicia sessão silenciosamente e assegura a pasta do destino. O
    /// <paramref name="cacheBlob"/> fica no segredo do destino; quando o MSAL o renova, o novo
    /// valor é entregue a <paramref name="onSecretUpdated"/>.</summary>
    public static Task<IBackupProvider> ConnectAsync(BackupSettings s, string cacheBlob,
        Action<string>? onSecretUpdated, CancellationToken ct, IOneDriveAuth? auth = null)
        => ConnectAsync(s, cacheBlob, onSecretUpdated, auth ?? new OneDriveAuth(), SharedHttp,
            null, ct, ChunkSize);

    internal static async Task<IBackupProvider> ConnectAsync(BackupSettings s, string cacheBlob,
        Action<string>? onSecretUpdated, IOneDriveAuth auth, HttpClient http,
        Func<TimeSpan, CancellationToken, Task>? delay, CancellationToken ct, int chunkSize = ChunkSize)
    {
        if (string.IsNullOrEmpty(cacheBlob))
            throw new CloudBackupException("Falta a sessão do OneDrive. Inicie sessão de novo.");
        // The latest cache blob lives in this captured local, shared by every token request of
        // this provider, so a renewed blob replaces the one from settings for the next request.
        var blob = cacheBlob;
        // Lets only one token request run at a time, so two concurrent refreshes cannot both start
        // from the same old blob and report competing updates.
        var gate = new SemaphoreSlim(1, 1);
        var p = new OneDriveBackupProvider(http, new AccessTokenSource(async (force, c) =>
        {
            await gate.WaitAsync(c);
            try
            {
                // With OneDriveAuth, a null AccountLabel becomes an empty name that matches no
                // username, so the first cached account is used.
                var r = await auth.AcquireTokenAsync(s.ClientId.Trim(), s.AccountLabel ?? "", blob, force, c);
                if (r.UpdatedCacheBlob is { } u)
                {
                    blob = u;
                    // The caller receives each renewed blob so it can store it as the destination
                    // secret.
                    onSecretUpdated?.Invoke(blob);
                }
                return r.AccessToken;
            }
            finally
            {
                gate.Release();
            }
        }), delay, chunkSize);
        // The folder is resolved before the provider is returned, so callers never receive one
        // whose _folderId is still empty.
        await p.EnsureFolderAsync(s.RemotePath, ct);
        return p;
    }

    internal OneDriveBackupProvider(HttpClient http, AccessTokenSource token,
        Func<TimeSpan, CancellationToken, Task>? delay = null, int chunkSize = ChunkSize)
    {
        _cloud = new CloudHttp(http, token, "o OneDrive", delay);
        _chunk = chunkSize;
    }

    private static string Esc(string v) => Uri.EscapeDataString(v);

    private static HttpRequestMessage Json(HttpMethod m, string url, object body) =>
        new(m, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(body),
                Encoding.UTF8, "application/json")
        };

    private static async Task<JsonDocument> ReadJson(HttpResponseMessage r, CancellationToken ct)
    {
        using (r)
            return JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Accepts only a bare file name: "a.zip" passes, while "" or "x/a.zip" throws, because
    /// GetFileName strips any directory part.
    /// </summary>
    private static void CheckName(string name)
    {
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name))
            throw new ArgumentException("Nome inválido.", nameof(name));
    }

    /// <summary>
    /// Addresses a child of the backup folder by its name, relative to the folder id, as
    /// items/{id}:/a.zip: with a trailing colon so that "/content" or nothing can follow.
    /// </summary>
    private string ItemPath(string name) =>
        Graph + "items/" + _folderId + ":/" + Esc(name) + ":";

    /// <summary>
    /// Garante a pasta: itera os segmentos; <c>GET .../root:/{caminho}</c> é o lookup — 404 cria
    /// (com «fail» em caso de conflito), 200 confere que o item é uma pasta.
    /// </summary>
    internal async Task EnsureFolderAsync(string path, CancellationToken ct)
    {
        // A blank path falls back to DefaultFolder. Either separator splits it, and empty or
        // whitespace-only pieces are dropped, so " /A//B " gives A and B.
        var segments = (string.IsNullOrWhiteSpace(path) ? DefaultFolder : path)
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var parentRef = "root";
        string? current = null;
        var cumulative = "";
        foreach (var name in segments)
        {
            // Each segment is escaped on its own and appended, so the lookup path grows from /A to
            // /A/B while the slashes between segments stay literal.
            cumulative += "/" + Esc(name);
            var url = Graph + "root:" + cumulative + "?$select=id,folder";
            // 404 is passed to SendAsync as an expected status and is then tested below, so a
            // missing segment leads to creating it rather than to an error.
            using (var get = await _cloud.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Get, url), ct, true,
                HttpCompletionOption.ResponseContentRead, HttpStatusCode.NotFound))
            {
                if (get.StatusCode == HttpStatusCode.NotFound)
                {
                    // Copies parentRef for the request lambda, because the loop reassigns
                    // parentRef before the next segment.
                    var pr = parentRef;
                    using var create = await ReadJson(await _cloud.SendAsync(
                        () => Json(HttpMethod.Post, Graph + pr + "/children", new Dictionary<string, object>
                        {
                            ["name"] = name,
                            ["folder"] = new { },
                            // falhar em vez de substituir uma pasta criada entretanto
                            ["@microsoft.graph.conflictBehavior"] = "fail"
                        }), ct), ct);
                    current = create.RootElement.GetProperty("id").GetString();
                }
                else
                {
                    using var item = JsonDocument.Parse(await get.Content.ReadAsStringAsync(ct));
                    if (!item.RootElement.TryGetProperty("folder", out _))
                        throw new CloudBackupException(
                            "«" + name + "» existe no OneDrive mas não é uma pasta.");
                    current = item.RootElement.GetProperty("id").GetString();
                }
                // The next segment is created under this one: the first POST goes to
                // root/children, later ones to items/{id}/children.
                parentRef = "items/" + current;
            }
        }
        // current is still null only when the path had no usable segment, as with "/ /", which is
        // not blank and so does not fall back to DefaultFolder.
        _folderId = current ?? throw new CloudBackupException("Indique uma pasta do OneDrive.");
    }

    public async Task<IReadOnlyList<RemoteBackupFile>> ListAsync(CancellationToken ct)
    {
        var files = new List<RemoteBackupFile>();
        // $top=200 limits one page; further pages come from @odata.nextLink until a response has
        // none.
        string? url = Graph + "items/" + _folderId +
                      "/children?$select=id,name,size,lastModifiedDateTime,file&$top=200";
        while (url is not null)
        {
            var u = url;
            using (var r = await _cloud.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Get, u), ct))
            using (var doc = await ReadJson(r, ct))
            {
                foreach (var it in doc.RootElement.GetProperty("value").EnumerateArray())
                {
                    if (!it.TryGetProperty("file", out _)) continue; // ignorar sub-pastas
                    var n = it.GetProperty("name").GetString()!;
                    // Names ending in .part are uploads not yet renamed by UploadAsync, so they
                    // are left out of the listing.
                    if (n.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
                    // A missing size counts as 0 and an unreadable modification time as the Unix
                    // epoch, so one odd item does not stop the listing.
                    var size = it.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0;
                    var mod = it.TryGetProperty("lastModifiedDateTime", out var lm)
                              && DateTimeOffset.TryParse(lm.GetString(), out var t)
                        ? t
                        : DateTimeOffset.UnixEpoch;
                    files.Add(new RemoteBackupFile(n, size, mod));
                }
                url = doc.RootElement.TryGetProperty("@odata.nextLink", out var nx)
                    ? nx.GetString()
                    : null;
            }
        }
        // Sorting by ordinal name makes the result independent of the order of pages and items.
        return files.OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
    }

    public async Task DownloadAsync(string name, Stream destination, CancellationToken ct)
    {
        CheckName(name);
        var url = ItemPath(name) + "/content"; // 302 para o download direto (HttpClient segue)
        // ResponseHeadersRead lets the body be copied to destination as it arrives instead of
        // being buffered first.
        using var resp = await _cloud.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, url), ct, true,
            HttpCompletionOption.ResponseHeadersRead);
        await using var s = await resp.Content.ReadAsStreamAsync(ct);
        await s.CopyToAsync(destination, 81920, ct);
    }

    public async Task DeleteAsync(string name, CancellationToken ct)
    {
        CheckName(name);
        var url = ItemPath(name);
        // 404 is accepted, so deleting a name that is not there completes without error;
        // UploadAsync depends on this when no previous copy exists.
        using var resp = await _cloud.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Delete, url), ct, true,
            HttpCompletionOption.ResponseContentRead, HttpStatusCode.NotFound);
    }

    public async Task UploadAsync(string name, Stream data, CancellationToken ct)
    {
        CheckName(name);
        // The .part name keeps the new upload out of ListAsync until it is renamed to the final
        // name.
        var partName = name + ".part";
        // o envio precisa do comprimento do corpo: uma stream sem pesquisa vai primeiro para um
        // spool temporário em disco
        FileStream? spool = null;
        try
        {
            Stream src = data;
            if (!data.CanSeek)
            {
                spool = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                    FileShare.None, 81920, FileOptions.DeleteOnClose | FileOptions.Asynchronous);
                await data.CopyToAsync(spool, ct);
                spool.Position = 0;
                src = spool;
            }
            // Counts from the current position, so a seekable stream that was already partly read
            // uploads only what remains.
            var total = src.Length - src.Position;
            using var doc = total < SmallLimit
                ? await UploadSmall(partName, src, total, ct)
                : await UploadSession(partName, src, total, ct);
            var id = doc.RootElement.GetProperty("id").GetString()!;
            var previousGone = false;
            try
            {
                // a cópia anterior sai só depois de o novo ficheiro estar enviado e verificado
                await DeleteAsync(name, ct);
                previousGone = true;
                // A PATCH carrying only name renames the verified part to the final name inside
                // the same folder.
                using (await ReadJson(await _cloud.SendAsync(
                    () => Json(HttpMethod.Patch, Graph + "items/" + id, new { name }), ct), ct))
                {
                }
            }
            catch
            {
                // Once the previous copy is gone the verified .part may be the only one left: it stays.
                if (!previousGone) await TryDeletePart(id);
                throw;
            }
        }
        finally
        {
            // Disposing the spool deletes its temporary file because it was opened with
            // DeleteOnClose.
            if (spool is not null) await spool.DisposeAsync();
        }
    }

    /// <summary>Limpeza não vigiada: CancellationToken.None faz o DELETE mesmo com o ct cancelado;
    /// o 404 é aceite e qualquer erro é ignorado.</summary>
    private async Task TryDeletePart(string id)
    {
        try
        {
            using (await _cloud.SendAsync(
                       () => new HttpRequestMessage(HttpMethod.Delete, Graph + "items/" + id),
                       CancellationToken.None, true, HttpCompletionOption.ResponseContentRead,
                       HttpStatusCode.NotFound)) { }
        }
        catch { }
    }

    private async Task<JsonDocument> UploadSmall(string partName, Stream src, long total, CancellationToken ct)
    {
        // total is below SmallLimit here, so the whole body fits in one array and is hashed in a
        // single pass.
        var bytes = new byte[total];
        await src.ReadExactlyAsync(bytes, ct);
        // replace overwrites a .part left by an earlier attempt instead of failing on the name
        // conflict.
        var url = ItemPath(partName) + "/content?@microsoft.graph.conflictBehavior=replace";
        var doc = await ReadJson(await _cloud.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(bytes) },
            ct), ct);
        await Verify(doc, total, SHA1.HashData(bytes), ct);
        return doc;
    }

    private async Task<JsonDocument> UploadSession(string partName, Stream src, long total,
        CancellationToken ct)
    {
        var url = ItemPath(partName) + "/createUploadSession";
        using var sess = await ReadJson(await _cloud.SendAsync(
            () => Json(HttpMethod.Post, url, new Dictionary<string, object>
            {
                ["item"] = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = "replace" }
            }), ct), ct);
        var uploadUrl = sess.RootElement.GetProperty("uploadUrl").GetString()!;
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        // The buffer is reused for every fragment; each fragment is sent before the next read
        // overwrites it.
        var buf = new byte[_chunk];
        long offset = 0;
        while (offset < total)
        {
            // With the 5,242,880-byte chunk and a 12,000,000-byte body, the fragments are bytes
            // 0-5242879, 5242880-10485759 and 10485760-11999999, the last one 1,514,240 bytes
            // long.
            var want = (int)Math.Min(buf.Length, total - offset);
            await src.ReadExactlyAsync(buf.AsMemory(0, want), ct);
            // The hash is fed in upload order, so after the last fragment it covers the whole body
            // for Verify.
            sha1.AppendData(buf, 0, want);
            // from holds this fragment's start, so the request factory builds its Content-Range
            // from this fragment even after offset has moved on.
            var from = offset;
            using var resp = await _cloud.SendAsync(
                () =>
                {
                    var req = new HttpRequestMessage(HttpMethod.Put, uploadUrl)
                    {
                        Content = new ByteArrayContent(buf, 0, want)
                    };
                    req.Content.Headers.TryAddWithoutValidation("Content-Range",
                        $"bytes {from}-{from + want - 1}/{total}");
                    return req;
                },
                ct, false, HttpCompletionOption.ResponseContentRead, HttpStatusCode.Accepted);
            offset += want;
            // 202 means more bytes are expected; any other success response carries the created
            // item and ends the loop.
            if (resp.StatusCode == HttpStatusCode.Accepted)
            {
                if (offset >= total) // 202 no último fragmento: o item não foi criado
                    throw new CloudBackupException("O OneDrive não confirmou o fim do envio.");
                continue;
            }
            var body = await resp.Content.ReadAsStringAsync(ct);
            var doc = JsonDocument.Parse(body);
            await Verify(doc, total, sha1.GetHashAndReset(), ct);
            return doc;
        }
        throw new CloudBackupException("O OneDrive não confirmou o fim do envio.");
    }

    /// <summary>
    /// Valida o envio: o tamanho tem de coincidir e, quando o Graph publica o SHA-1, tem de ser
    /// igual à soma calculada localmente. Em caso de falha o item enviado é eliminado.
    /// </summary>
    private async Task Verify(JsonDocument doc, long total, byte[] sha1, CancellationToken ct)
    {
        var root = doc.RootElement;
        var id = root.GetProperty("id").GetString()!;
        // A missing size counts as matching, so only the hash, when present, can reject the item.
        var size = root.TryGetProperty("size", out var szEl) ? szEl.GetInt64() : total;
        string? hash = null;
        if (root.TryGetProperty("file", out var file)
            && file.TryGetProperty("hashes", out var hashes)
            && hashes.TryGetProperty("sha1Hash", out var h))
            hash = h.GetString();
        // Convert.ToHexString gives uppercase hex, and the comparison ignores case, so a lowercase
        // sha1Hash still matches.
        if (size != total || (hash is not null &&
                              !string.Equals(hash, Convert.ToHexString(sha1),
                                  StringComparison.OrdinalIgnoreCase)))
        {
            // The rejected item is removed before the exception, so a bad .part does not stay in
            // the folder.
            await TryDeletePart(id);
            throw new CloudBackupException(
                "A verificação do ficheiro enviado para o OneDrive falhou (tamanho ou soma de controlo diferentes).");
        }
    }

    /// <summary>
    /// There is nothing to release: the HttpClient is either the shared one or supplied by the
    /// caller.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
