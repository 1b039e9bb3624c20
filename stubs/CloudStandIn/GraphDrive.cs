// STAND-IN (tests only): the Microsoft Graph drive calls of OneDriveBackupProvider, on graph.microsoft.com
// under /v1.0/me/drive/. Each user's drive is a real folder tree under <data>/onedrive/<user>/files, with
// stable item ids kept in <data>/onedrive/<user>/ids.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

namespace CloudStandIn;

public sealed class GraphDrive
{
    public const string Host = "graph.microsoft.com";
    private const string Base = "/v1.0/me/drive/";
    private static readonly ConcurrentDictionary<string, GraphDrive> Drives = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, UploadSession> Sessions = new();

    private readonly string _files, _idsFile;
    private readonly Dictionary<string, string> _ids; // id -> relative path ("" is the root)
    private readonly object _gate = new();

    private sealed class UploadSession
    {
        public required GraphDrive Drive;
        public required string Rel, Temp;
        public long Received;
        public long? Total;
        public DateTimeOffset Expires;
    }

    private GraphDrive(string dir)
    {
        _files = Path.Combine(dir, "files");
        _idsFile = Path.Combine(dir, "ids.json");
        Directory.CreateDirectory(_files);
        _ids = File.Exists(_idsFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_idsFile))!
            : new() { [NewId()] = "" };
        Save();
    }

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) + "!" + RandomNumberGenerator.GetInt32(100, 99999);

    private void Save() => File.WriteAllText(_idsFile, JsonSerializer.Serialize(_ids));

    private string Full(string rel) => rel.Length == 0 ? _files : Path.Combine(_files, rel.Replace('/', Path.DirectorySeparatorChar));

    private bool Exists(string rel) => rel.Length == 0 || File.Exists(Full(rel)) || Directory.Exists(Full(rel));

    /// <summary>The id of the item at that path, given one the first time it is seen.</summary>
    private string IdOf(string rel)
    {
        foreach (var (id, p) in _ids)
            if (p == rel) return id;
        var n = NewId();
        _ids[n] = rel;
        Save();
        return n;
    }

    private string? PathOf(string id) =>
        id == "root" ? "" : _ids.TryGetValue(id, out var p) && Exists(p) ? p : null;

    /// <summary>Moves the ids of an item (and what is under it) to its new path, or drops them when newRel is null.</summary>
    private void Repath(string rel, string? newRel)
    {
        foreach (var (id, p) in _ids.ToList())
        {
            if (p != rel && !p.StartsWith(rel + "/", StringComparison.Ordinal)) continue;
            if (newRel is null) _ids.Remove(id);
            else _ids[id] = newRel + p[rel.Length..];
        }
        Save();
    }

    private JsonObject Item(string rel)
    {
        var full = Full(rel);
        var name = rel.Length == 0 ? "root" : rel[(rel.LastIndexOf('/') + 1)..];
        var parent = rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";
        var o = new JsonObject
        {
            ["id"] = IdOf(rel),
            ["name"] = name,
        };
        if (Directory.Exists(full))
        {
            var d = new DirectoryInfo(full);
            o["size"] = d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            o["createdDateTime"] = d.CreationTimeUtc.ToString("o");
            o["lastModifiedDateTime"] = d.LastWriteTimeUtc.ToString("o");
            o["folder"] = new JsonObject { ["childCount"] = d.EnumerateFileSystemInfos().Count() };
        }
        else
        {
            var f = new FileInfo(full);
            using var s = f.OpenRead();
            o["size"] = f.Length;
            o["createdDateTime"] = f.CreationTimeUtc.ToString("o");
            o["lastModifiedDateTime"] = f.LastWriteTimeUtc.ToString("o");
            // Every file reports application/octet-stream as its MIME type, whereas Graph gives a
            // type detected from the file.
            o["file"] = new JsonObject
            {
                ["mimeType"] = "application/octet-stream",
                ["hashes"] = new JsonObject { ["sha1Hash"] = Convert.ToHexString(SHA1.HashData(s)) },
            };
        }
        if (rel.Length == 0) o["root"] = new JsonObject();
        else o["parentReference"] = new JsonObject { ["id"] = IdOf(parent), ["path"] = "/drive/root:" + (parent.Length == 0 ? "" : "/" + parent) };
        return o;
    }

    private static IResult Err(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    public static void Map(WebApplication app, Options opt, Tokens tokens)
    {
        app.Map(Base + "{**rest}", async (HttpContext ctx) =>
        {
            var who = tokens.Bearer(ctx, "ms-at");
            if (who is null || !who.Scope.Split(' ').Any(s => s.StartsWith("https://graph.microsoft.com/", StringComparison.OrdinalIgnoreCase)))
                return Err(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
            var drive = Drives.GetOrAdd(who.User, u => new GraphDrive(Path.Combine(opt.Data, "onedrive", Safe(u))));
            var raw = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
            var rest = raw.Split('?')[0][Base.Length..];
            var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            lock (drive._gate)
                return drive.Handle(ctx, rest, body.ToArray());
        }).RequireHost(Host);

        // Upload session URLs (as the real ones, they need no Authorization header).
        app.MapMethods("/rup/{sid}", ["PUT", "DELETE"], async (HttpContext ctx, string sid) =>
        {
            if (!Sessions.TryGetValue(sid, out var s) || s.Expires < DateTimeOffset.UtcNow)
                return Err(404, "itemNotFound", "The upload session was not found.");
            if (ctx.Request.Method == "DELETE")
            {
                Sessions.TryRemove(sid, out _);
                File.Delete(s.Temp);
                return Results.NoContent();
            }
            var range = System.Text.RegularExpressions.Regex.Match(ctx.Request.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\d+)$");
            if (!range.Success) return Err(400, "invalidRequest", "Content-Range is missing or malformed.");
            long from = long.Parse(range.Groups[1].Value), to = long.Parse(range.Groups[2].Value), total = long.Parse(range.Groups[3].Value);
            var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            lock (s)
            {
                // Fragments must arrive strictly in order, but their size is not checked here,
                // unlike Graph, which requires each byte range of an upload session to be a
                // multiple of 320 KiB.
                if (from != s.Received || to < from || to - from + 1 != body.Length || (s.Total ?? total) != total || to >= total)
                    return Err(416, "invalidRange", $"Expected a fragment starting at {s.Received}.");
                s.Total = total;
                using (var f = new FileStream(s.Temp, FileMode.Append)) body.WriteTo(f);
                s.Received += body.Length;
                if (s.Received < total)
                    return Results.Json(new { expirationDateTime = s.Expires.ToString("o"), nextExpectedRanges = new[] { $"{s.Received}-" } }, statusCode: 202);
                Sessions.TryRemove(sid, out _);
            }
            lock (s.Drive._gate)
            {
                var created = !s.Drive.Exists(s.Rel);
                var full = s.Drive.Full(s.Rel);
                if (Directory.Exists(full)) return Err(409, "nameAlreadyExists", "A folder has that name.");
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.Move(s.Temp, full, true);
                return Results.Json(s.Drive.Item(s.Rel), statusCode: created ? 201 : 200);
            }
        }).RequireHost(Host);
    }

    public static string Safe(string user) =>
        string.Concat(user.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c is '@' or '.' or '-' or '_' ? c : '_'));

    /// <summary>
    /// One request under /v1.0/me/drive/: "root" or "items/{id}", then optionally ":/a/b:" (a path below it),
    /// then "", "/children", "/content" or "/createUploadSession".
    /// </summary>
    private IResult Handle(HttpContext ctx, string rest, byte[] raw)
    {
        string? baseRel;
        string after;
        if (rest.StartsWith("root", StringComparison.Ordinal))
        {
            baseRel = "";
            after = rest[4..];
        }
        else if (rest.StartsWith("items/", StringComparison.Ordinal))
        {
            var end = rest.IndexOfAny([':', '/'], 6);
            var id = Uri.UnescapeDataString(end < 0 ? rest[6..] : rest[6..end]);
            after = end < 0 ? "" : rest[end..];
            baseRel = PathOf(id);
            if (baseRel is null) return Err(404, "itemNotFound", "The resource could not be found.");
        }
        else return Err(400, "invalidRequest", "Unsupported path.");

        var rel = baseRel;
        if (after.StartsWith(':'))
        {
            var close = after.IndexOf(':', 1);
            var path = close < 0 ? after[1..] : after[1..close];
            after = close < 0 ? "" : after[(close + 1)..];
            foreach (var seg in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var name = Uri.UnescapeDataString(seg);
                if (name is "." or ".." || name.IndexOfAny(['/', '\\']) >= 0)
                    return Err(400, "invalidRequest", "Invalid name.");
                rel = rel.Length == 0 ? name : rel + "/" + name;
            }
        }

        var method = ctx.Request.Method;
        var q = ctx.Request.Query;
        switch (after)
        {
            case "" when method == "GET":
                return Exists(rel) ? Results.Json(Item(rel)) : Err(404, "itemNotFound", "The resource could not be found.");
            case "" when method == "DELETE":
                if (rel.Length == 0) return Err(403, "accessDenied", "The root cannot be deleted.");
                if (!Exists(rel)) return Err(404, "itemNotFound", "The resource could not be found.");
                // The item is removed from disk for good, unlike OneDrive, where a DELETE moves it
                // to the recycle bin.
                if (Directory.Exists(Full(rel))) Directory.Delete(Full(rel), true);
                else File.Delete(Full(rel));
                Repath(rel, null);
                return Results.NoContent();
            case "" when method == "PATCH":
            {
                // Only "name" is read from the body, so a parentReference in the PATCH is ignored
                // and items cannot be moved to another folder, unlike Graph, where a PATCH can
                // move an item and update other properties too.
                if (!Exists(rel) || rel.Length == 0) return Err(404, "itemNotFound", "The resource could not be found.");
                var body = ReadBody(raw);
                var newName = body?["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(newName) || newName != Path.GetFileName(newName) || newName is "." or "..")
                    return Err(400, "invalidRequest", "Invalid name.");
                var parent = rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";
                var target = parent.Length == 0 ? newName : parent + "/" + newName;
                if (target == rel) return Results.Json(Item(rel));
                if (Exists(target)) return Err(409, "nameAlreadyExists", "The specified item name already exists.");
                if (Directory.Exists(Full(rel))) Directory.Move(Full(rel), Full(target));
                else File.Move(Full(rel), Full(target));
                Repath(rel, target);
                return Results.Json(Item(target));
            }
            case "/children" when method == "GET":
            {
                if (!Directory.Exists(Full(rel))) return Err(404, "itemNotFound", "The resource could not be found.");
                var top = int.TryParse(q["$top"], out var t) && t > 0 ? Math.Min(t, 1000) : 200;
                // The skip token is a plain numeric offset into the name-sorted list; a Graph
                // skiptoken is an opaque value that clients pass back unchanged.
                var skip = int.TryParse(q["$skiptoken"], out var k) && k > 0 ? k : 0;
                var all = new DirectoryInfo(Full(rel)).EnumerateFileSystemInfos().Select(i => i.Name)
                    .OrderBy(n => n, StringComparer.Ordinal).ToList();
                var page = all.Skip(skip).Take(top).Select(n => (JsonNode)Item(rel.Length == 0 ? n : rel + "/" + n)).ToArray();
                var o = new JsonObject { ["value"] = new JsonArray(page) };
                if (skip + top < all.Count)
                {
                    var keep = string.Join("&", q.Where(p => p.Key != "$skiptoken").Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value.ToString())));
                    o["@odata.nextLink"] = $"https://{Host}{Base}items/{IdOf(rel)}/children?{keep}&$skiptoken={skip + top}";
                }
                return Results.Json(o);
            }
            case "/children" when method == "POST":
            {
                if (!Directory.Exists(Full(rel))) return Err(404, "itemNotFound", "The resource could not be found.");
                var body = ReadBody(raw);
                var name = body?["name"]?.GetValue<string>();
                if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name is "." or ".." || body?["folder"] is null)
                    return Err(400, "invalidRequest", "Only folders are created here, with a valid name.");
                var target = rel.Length == 0 ? name : rel + "/" + name;
                if (Exists(target))
                {
                    // Any behavior other than "fail" returns the existing folder with 200, so
                    // "rename" makes no new name here, unlike Graph, where it creates a folder
                    // with a unique name.
                    var behavior = body["@microsoft.graph.conflictBehavior"]?.GetValue<string>() ?? "fail";
                    if (behavior == "fail" || !Directory.Exists(Full(target)))
                        return Err(409, "nameAlreadyExists", "The specified item name already exists.");
                    return Results.Json(Item(target), statusCode: 200);
                }
                Directory.CreateDirectory(Full(target));
                return Results.Json(Item(target), statusCode: 201);
            }
            case "/content" when method == "GET":
                if (!File.Exists(Full(rel))) return Err(404, "itemNotFound", "The resource could not be found.");
                return Results.File(Full(rel), "application/octet-stream");
            case "/content" when method == "PUT":
            {
                if (Directory.Exists(Full(rel))) return Err(409, "nameAlreadyExists", "A folder has that name.");
                var existed = File.Exists(Full(rel));
                if (existed && q["@microsoft.graph.conflictBehavior"] == "fail")
                    return Err(409, "nameAlreadyExists", "The specified item name already exists.");
                if (raw.Length > 250L * 1024 * 1024) return Err(413, "requestTooLarge", "Use an upload session.");
                Directory.CreateDirectory(Path.GetDirectoryName(Full(rel))!);
                File.WriteAllBytes(Full(rel), raw);
                return Results.Json(Item(rel), statusCode: existed ? 200 : 201);
            }
            case "/createUploadSession" when method == "POST":
            {
                if (Directory.Exists(Full(rel))) return Err(409, "nameAlreadyExists", "A folder has that name.");
                var behavior = ReadBody(raw)?["item"]?["@microsoft.graph.conflictBehavior"]?.GetValue<string>() ?? "replace";
                if (behavior == "fail" && File.Exists(Full(rel)))
                    return Err(409, "nameAlreadyExists", "The specified item name already exists.");
                var sid = Tokens.B64(RandomNumberGenerator.GetBytes(18));
                var tmp = Path.Combine(Path.GetDirectoryName(_files)!, "sessions");
                Directory.CreateDirectory(tmp);
                var s = new UploadSession { Drive = this, Rel = rel, Temp = Path.Combine(tmp, sid), Expires = DateTimeOffset.UtcNow.AddHours(1) };
                File.WriteAllBytes(s.Temp, []);
                Sessions[sid] = s;
                return Results.Json(new
                {
                    uploadUrl = $"https://{Host}/rup/{sid}",
                    expirationDateTime = s.Expires.ToString("o"),
                    nextExpectedRanges = new[] { "0-" },
                });
            }
            default:
                return Err(405, "invalidRequest", "Unsupported method or path.");
        }
    }

    private static JsonNode? ReadBody(byte[] raw)
    {
        try { return raw.Length == 0 ? null : JsonNode.Parse(raw); }
        catch (JsonException) { return null; }
    }
}
