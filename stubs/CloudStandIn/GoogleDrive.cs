// STAND-IN (tests only): the Google Drive v3 calls of GoogleAuth and GoogleDriveBackupProvider, on
// www.googleapis.com (about, files list with the query forms the code sends, create, get/alt=media, rename,
// delete, resumable upload). Each user's drive is <data>/google/<user>/index.json (the file records, with
// parents, as Drive keeps them: names may repeat) plus the contents under blobs/<id>.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

/// <summary>
/// Imitates the Google Drive v3 file endpoints on one host, keeping each bearer user's files in an
/// index plus blob files and serving list, create, metadata and download, rename, delete and
/// resumable upload against them. Each request takes the user's lock while reading or changing the
/// index. Only part of Drive is served: there is no trash, no sharing and no revisions, and several
/// calls take fewer options than Drive does.
/// </summary>
public sealed class GoogleDrive
{
    public const string Host = "www.googleapis.com";
    private const string FolderMime = "application/vnd.google-apps.folder";
    private static readonly ConcurrentDictionary<string, GoogleDrive> Drives = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, Upload> Uploads = new();

    public sealed class GFile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string MimeType { get; set; } = "";
        public List<string> Parents { get; set; } = [];
        public DateTimeOffset CreatedTime { get; set; }
        public DateTimeOffset ModifiedTime { get; set; }
        public long Size { get; set; }
        public string? Md5 { get; set; }
    }

    private sealed class Index
    {
        public string RootId { get; set; } = "";
        public List<GFile> Files { get; set; } = [];
    }

    private sealed class Upload
    {
        public required GoogleDrive Drive;
        public required string Name, Mime, Temp;
        public required List<string> Parents;
        public long Received;
        public long? Total;
    }

    private readonly string _dir;
    private readonly Index _index;
    private readonly object _gate = new();

    private GoogleDrive(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(Path.Combine(dir, "blobs"));
        var f = Path.Combine(dir, "index.json");
        _index = File.Exists(f) ? JsonSerializer.Deserialize<Index>(File.ReadAllText(f))! : new Index { RootId = "0A" + NewId()[..17] };
        Save();
    }

    private static string NewId() => "1" + RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_", 32);

    private void Save() => File.WriteAllText(Path.Combine(_dir, "index.json"), JsonSerializer.Serialize(_index));

    private string Blob(string id) => Path.Combine(_dir, "blobs", id);

    private string Resolve(string id) => id == "root" ? _index.RootId : id;

    private GFile? Find(string id) => _index.Files.FirstOrDefault(f => f.Id == id);

    private bool IsFolder(string id) => id == _index.RootId || Find(id)?.MimeType == FolderMime;

    /// <summary>
    /// Every call that returns a file gives all of these properties, whatever "fields" asks for.
    /// Drive itself returns only the fields requested, or a short default set when none are named.
    /// </summary>
    private static JsonObject Json(GFile f)
    {
        var o = new JsonObject
        {
            ["kind"] = "drive#file", ["id"] = f.Id, ["name"] = f.Name, ["mimeType"] = f.MimeType,
            ["parents"] = new JsonArray(f.Parents.Select(p => (JsonNode)p).ToArray()),
            ["createdTime"] = f.CreatedTime.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ["modifiedTime"] = f.ModifiedTime.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        };
        if (f.MimeType != FolderMime)
        {
            o["size"] = f.Size.ToString();
            o["md5Checksum"] = f.Md5;
        }
        return o;
    }

    private static IResult Err(int status, string reason, string message) =>
        Results.Json(new { error = new { code = status, message, errors = new[] { new { domain = "global", reason, message } } } }, statusCode: status);

    private static async Task<JsonNode?> ReadJson(HttpRequest req)
    {
        using var r = new StreamReader(req.Body, Encoding.UTF8);
        var text = await r.ReadToEndAsync();
        try { return text.Length == 0 ? null : JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    private GFile Add(string name, string mime, List<string> parents, string? temp)
    {
        var now = DateTimeOffset.UtcNow;
        var f = new GFile { Id = NewId(), Name = name, MimeType = mime, Parents = parents, CreatedTime = now, ModifiedTime = now };
        if (mime != FolderMime)
        {
            if (temp is null) File.WriteAllBytes(Blob(f.Id), []);
            else File.Move(temp, Blob(f.Id));
            using var s = File.OpenRead(Blob(f.Id));
            f.Size = s.Length;
            f.Md5 = Convert.ToHexString(MD5.HashData(s)).ToLowerInvariant();
        }
        _index.Files.Add(f);
        Save();
        return f;
    }

    private void Delete(GFile f)
    {
        foreach (var child in _index.Files.Where(c => c.Parents.Contains(f.Id)).ToList()) Delete(child);
        _index.Files.Remove(f);
        File.Delete(Blob(f.Id));
    }

    /// <summary>Parents from a request body: "root" becomes the root id; every parent must be a folder.</summary>
    private List<string>? Parents(JsonNode? body)
    {
        var list = body?["parents"] is JsonArray a ? a.Select(p => Resolve(p!.GetValue<string>())).ToList() : [_index.RootId];
        return list.All(IsFolder) ? list : null;
    }

    public static void Map(WebApplication app, Options opt, Tokens tokens, DeviceFlows flows)
    {
        GoogleDrive? DriveOf(HttpContext ctx)
        {
            var who = tokens.Bearer(ctx, "g-at");
            return who is null ? null : Drives.GetOrAdd(who.User, u => new GoogleDrive(Path.Combine(opt.Data, "google", GraphDrive.Safe(u))));
        }
        var unauth = Results.Json(new
        {
            error = new { code = 401, message = "Request had invalid authentication credentials.", errors = new[] { new { domain = "global", reason = "authError", message = "Invalid Credentials" } }, status = "UNAUTHENTICATED" },
        }, statusCode: 401);

        app.MapGet("/drive/v3/about", (HttpContext ctx) =>
        {
            var who = tokens.Bearer(ctx, "g-at");
            if (who is null) return unauth;
            return Results.Json(new { user = new { kind = "drive#user", displayName = who.User.Split('@')[0], emailAddress = who.User } });
        }).RequireHost(Host);

        app.MapGet("/drive/v3/files", (HttpContext ctx, string? q, int? pageSize, string? pageToken) =>
        {
            var d = DriveOf(ctx);
            if (d is null) return unauth;
            lock (d._gate)
            {
                Func<GFile, bool> match;
                try { match = d.ParseQuery(q ?? ""); }
                catch (FormatException e) { return Err(400, "invalid", "Invalid Value: " + e.Message); }
                var all = d._index.Files.Where(match).OrderBy(f => f.Name, StringComparer.Ordinal).ThenBy(f => f.CreatedTime).ToList();
                var size = pageSize is > 0 ? Math.Min(pageSize.Value, 1000) : 100;
                var skip = pageToken is not null && int.TryParse(Encoding.ASCII.GetString(Tokens.UnB64(pageToken)), out var k) ? k : 0;
                var o = new JsonObject
                {
                    ["kind"] = "drive#fileList",
                    ["files"] = new JsonArray(all.Skip(skip).Take(size).Select(f => (JsonNode)Json(f)).ToArray()),
                };
                if (skip + size < all.Count) o["nextPageToken"] = Tokens.B64(Encoding.ASCII.GetBytes((skip + size).ToString()));
                return Results.Json(o);
            }
        }).RequireHost(Host);

        app.MapPost("/drive/v3/files", async (HttpContext ctx) =>
        {
            var d = DriveOf(ctx);
            if (d is null) return unauth;
            var body = await ReadJson(ctx.Request);
            var name = body?["name"]?.GetValue<string>() ?? "Untitled";
            var mime = body?["mimeType"]?.GetValue<string>() ?? "application/octet-stream";
            lock (d._gate)
            {
                var parents = d.Parents(body);
                if (parents is null) return Err(404, "notFound", "File not found: parent.");
                return Results.Json(Json(d.Add(name, mime, parents, null)));
            }
        }).RequireHost(Host);

        app.MapGet("/drive/v3/files/{id}", (HttpContext ctx, string id, string? alt) =>
        {
            var d = DriveOf(ctx);
            if (d is null) return unauth;
            lock (d._gate)
            {
                var f = d.Find(d.Resolve(id));
                if (f is null) return Err(404, "notFound", "File not found: " + id + ".");
                if (alt != "media") return Results.Json(Json(f));
                if (f.MimeType == FolderMime) return Err(403, "fileNotDownloadable", "Only files with binary content can be downloaded.");
                return Results.File(d.Blob(f.Id), "application/octet-stream");
            }
        }).RequireHost(Host);

        // Only "name" is applied from the body, and an empty name is ignored. Other properties,
        // and moves through addParents or removeParents, are left unchanged here, while Drive
        // applies them.
        app.MapMethods("/drive/v3/files/{id}", ["PATCH"], async (HttpContext ctx, string id) =>
        {
            var d = DriveOf(ctx);
            if (d is null) return unauth;
            var body = await ReadJson(ctx.Request);
            lock (d._gate)
            {
                var f = d.Find(d.Resolve(id));
                if (f is null) return Err(404, "notFound", "File not found: " + id + ".");
                if (body?["name"]?.GetValue<string>() is { Length: > 0 } n) f.Name = n;
                f.ModifiedTime = DateTimeOffset.UtcNow;
                d.Save();
                return Results.Json(Json(f));
            }
        }).RequireHost(Host);

        app.MapDelete("/drive/v3/files/{id}", (HttpContext ctx, string id) =>
        {
            var d = DriveOf(ctx);
            if (d is null) return unauth;
            lock (d._gate)
            {
                var f = d.Find(d.Resolve(id));
                if (f is null) return Err(404, "notFound", "File not found: " + id + ".");
                d.Delete(f);
                d.Save();
                return Results.NoContent();
            }
        }).RequireHost(Host);

        // Resumable upload: POST starts a session (its URL in Location), PUTs carry the bytes with Content-Range.
        app.MapPost("/upload/drive/v3/files", async (HttpContext ctx, string? uploadType) =>
        {
            var d = DriveOf(ctx);
            if (d is null) return unauth;
            // Only resumable uploads are served. Drive also accepts media and multipart uploads;
            // here those get 400.
            if (uploadType != "resumable") return Err(400, "badRequest", "Only uploadType=resumable is served here.");
            var body = await ReadJson(ctx.Request);
            List<string>? parents;
            lock (d._gate) parents = d.Parents(body);
            if (parents is null) return Err(404, "notFound", "File not found: parent.");
            var id = Tokens.B64(RandomNumberGenerator.GetBytes(24));
            Directory.CreateDirectory(Path.Combine(d._dir, "uploads"));
            var u = new Upload
            {
                Drive = d, Parents = parents, Temp = Path.Combine(d._dir, "uploads", id),
                Name = body?["name"]?.GetValue<string>() ?? "Untitled",
                Mime = body?["mimeType"]?.GetValue<string>() ?? "application/octet-stream",
            };
            if (long.TryParse(ctx.Request.Headers["X-Upload-Content-Length"], out var len)) u.Total = len;
            File.WriteAllBytes(u.Temp, []);
            Uploads[id] = u;
            var fields = ctx.Request.Query["fields"].ToString();
            ctx.Response.Headers.Location = $"https://{Host}/upload/drive/v3/files?uploadType=resumable" +
                                            (fields.Length > 0 ? "&fields=" + Uri.EscapeDataString(fields) : "") + "&upload_id=" + id;
            return Results.Ok();
        }).RequireHost(Host);

        app.MapPut("/upload/drive/v3/files", async (HttpContext ctx, string? upload_id) =>
        {
            if (upload_id is null || !Uploads.TryGetValue(upload_id, out var u))
                return Err(404, "notFound", "No such upload session.");
            var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            var cr = ctx.Request.Headers.ContentRange.ToString();
            lock (u)
            {
                long? total;
                if (cr.Length == 0) total = u.Received + body.Length;
                else
                {
                    var m = System.Text.RegularExpressions.Regex.Match(cr, @"^bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)$");
                    if (!m.Success) return Err(400, "badContent", "Invalid Content-Range.");
                    total = m.Groups[3].Value == "*" ? null : long.Parse(m.Groups[3].Value);
                    if (m.Groups[1].Success)
                    {
                        long from = long.Parse(m.Groups[1].Value), to = long.Parse(m.Groups[2].Value);
                        if (from != u.Received || to - from + 1 != body.Length)
                            return Err(400, "badContent", $"Expected bytes from {u.Received}.");
                    }
                    else if (body.Length != 0) return Err(400, "badContent", "A body needs a byte range.");
                }
                if (total is not null && (u.Total ?? total) != total) return Err(400, "badContent", "The total size changed.");
                u.Total ??= total;
                using (var f = new FileStream(u.Temp, FileMode.Append)) body.WriteTo(f);
                u.Received += body.Length;
                if (u.Total is null || u.Received < u.Total)
                {
                    if (u.Received > 0) ctx.Response.Headers["Range"] = $"bytes=0-{u.Received - 1}";
                    return Results.StatusCode(308);
                }
                if (u.Received > u.Total) return Err(400, "badContent", "More bytes than declared.");
                Uploads.TryRemove(upload_id, out _);
            }
            lock (u.Drive._gate)
            {
                if (!u.Parents.All(u.Drive.IsFolder)) return Err(404, "notFound", "File not found: parent.");
                return Results.Json(Json(u.Drive.Add(u.Name, u.Mime, u.Parents, u.Temp)));
            }
        }).RequireHost(Host);
    }

    // ---- the query language, as far as the client uses it ----
    // clause (and clause)*, clause: name = 'v' | name != 'v' | name contains 'v' | mimeType = 'v' | mimeType != 'v'
    //                               | 'id' in parents | trashed = true|false

    private Func<GFile, bool> ParseQuery(string q)
    {
        var tokens = Tokenize(q);
        var clauses = new List<Func<GFile, bool>>();
        var i = 0;
        while (i < tokens.Count)
        {
            if (clauses.Count > 0)
            {
                if (!tokens[i].Equals("and", StringComparison.OrdinalIgnoreCase)) throw new FormatException(q);
                i++;
            }
            if (i + 2 >= tokens.Count) throw new FormatException(q);
            var (a, op, b) = (tokens[i], tokens[i + 1], tokens[i + 2]);
            i += 3;
            // Unlike Drive, where trash exists, no file here is ever trashed: "trashed = false"
            // matches every file and "trashed = true" matches none. A clause outside the forms
            // listed above gives 400, even where Drive would accept it.
            if (a.StartsWith('\'') && op == "in" && b == "parents")
            {
                var p = Resolve(a[1..]);
                clauses.Add(f => f.Parents.Contains(p));
            }
            else if (a == "trashed" && op == "=" && b is "false" or "true")
                clauses.Add(_ => b == "false");
            else if (a is "name" or "mimeType" && b.StartsWith('\'') && op is "=" or "!=" or "contains")
            {
                var v = b[1..];
                Func<GFile, string> get = a == "name" ? f => f.Name : f => f.MimeType;
                clauses.Add(op switch
                {
                    "=" => f => get(f) == v,
                    "!=" => f => get(f) != v,
                    _ => f => get(f).Contains(v, StringComparison.OrdinalIgnoreCase),
                });
            }
            else throw new FormatException(q);
        }
        return f => clauses.All(c => c(f));
    }

    /// <summary>Words and operators; a quoted string becomes "'" + its unescaped value.</summary>
    private static List<string> Tokenize(string q)
    {
        var list = new List<string>();
        var i = 0;
        while (i < q.Length)
        {
            var c = q[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '\'')
            {
                var sb = new StringBuilder("'");
                i++;
                while (true)
                {
                    if (i >= q.Length) throw new FormatException(q);
                    if (q[i] == '\\' && i + 1 < q.Length) { sb.Append(q[i + 1]); i += 2; continue; }
                    if (q[i] == '\'') { i++; break; }
                    sb.Append(q[i++]);
                }
                list.Add(sb.ToString());
            }
            else if (c == '!' && i + 1 < q.Length && q[i + 1] == '=') { list.Add("!="); i += 2; }
            else if (c == '=') { list.Add("="); i++; }
            else
            {
                var start = i;
                while (i < q.Length && (char.IsLetterOrDigit(q[i]) || q[i] is '_' or '.')) i++;
                if (i == start) throw new FormatException(q);
                list.Add(q[start..i]);
            }
        }
        return list;
    }
}
