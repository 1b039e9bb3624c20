using System.Text.Json;
using System.Text.Json.Nodes;
using Lookback.Updates;

namespace Lookback.Api;

/// <summary>
/// The update state kept in the data folder, in <c>atualizacoes.json</c>.
///
/// It carries the channel, the feed to look at, and the version handed to the
/// installer that has not yet been confirmed. Each value is checked before use;
/// nothing in it is trusted on its own.
///
/// A damaged file reads as empty and a lost write is only logged: the state is
/// recomputed, never something that must hold for the app to work.
/// </summary>
internal sealed class UpdateStateFile
{
    private readonly string _path;
    /// <summary>
    /// Every access to the file goes through this lock, so the setter's read, change and write form
    /// one step against other setters.
    /// </summary>
    private readonly object _gate = new();

    public UpdateStateFile(string path) => _path = path;

    /// <summary>The channel the installer is to watch; any other value reads as stable.</summary>
    public string Channel => Text("canal") == "teste"
                                 ? "teste"
                                 : "estavel";

    /// <summary>
    /// Where the application is looking for announcements — <c>null</c> where no
    /// valid address is set, or where it is neither HTTPS nor loopback.
    /// </summary>
    public Uri? Feed
    {
        get
        {
            // A missing key, a non-string value or a relative address all fail TryCreate and read
            // as null; http is let through only for loopback hosts.
            if (!Uri.TryCreate(Text("feed"), UriKind.Absolute, out var result)
                || (result.Scheme != Uri.UriSchemeHttps && !result.IsLoopback))
            {
                return null;
            }
            return result;
        }
    }

    /// <summary>
    /// The version the installer handed over and has not yet confirmed. Writing
    /// <c>null</c> removes it; every field is checked again when it is read back.
    /// </summary>
    public PendingUpdate? Pending
    {
        get
        {
            try
            {
                // Any GetValue of the wrong kind below throws, and the catch turns that into null
                // rather than a half-filled record.
                if (Read()["pendente"] is not JsonObject item)
                {
                    return null;
                }
                // A record without "versao" throws NullReferenceException here and so reads as
                // null; the other fields fall back to empty text, an empty list or MinValue.
                return new PendingUpdate(
                    item["versao"]!.GetValue<string>(),
                    item["de"]?.GetValue<string>() ?? "",
                    item["novidades"]?.AsArray().Select(n => n!.GetValue<string>()).ToList()
                        ?? [],
                    item["quando"]?.GetValue<DateTimeOffset>() ?? DateTimeOffset.MinValue);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException
                                            or NullReferenceException)
            {
                return null; // a value of the wrong kind is not what was asked about
            }
        }
        set
        {
            // Read takes the same lock again; Monitor is re-entrant, so this does not deadlock and
            // keeps read-modify-write whole.
            lock (_gate)
            {
                var state = Read();
                if (value is null)
                {
                    state.Remove("pendente");
                }
                else
                {
                    state["pendente"] = new JsonObject
                    {
                        ["versao"] = value.Version,
                        ["de"] = value.From,
                        ["novidades"] = new JsonArray(value.Notes.Select(n =>
                            (JsonNode?)JsonValue.Create(n)).ToArray()),
                        ["quando"] = value.When,
                    };
                }
                // The whole object is written back, so other keys such as "canal" and "feed"
                // survive a change to "pendente".
                Save(state);
            }
        }
    }

    /// <summary>A text value of the state; missing, or any other kind of value, reads as null.</summary>
    private string? Text(string key) =>
        Read()[key] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

    private JsonObject Read()
    {
        lock (_gate)
        {
            try
            {
                // Anything other than a JSON object at the top, including "null" or an array,
                // reads as an empty state.
                if (File.Exists(_path)
                    && JsonNode.Parse(File.ReadAllText(_path)) is JsonObject obj)
                {
                    // The keys are read only when first used: counting them here brings a repeated
                    // key out now, as an ArgumentException caught below, instead of at a later read.
                    _ = obj.Count;
                    return obj;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or JsonException or ArgumentException)
            {
                // unreadable: the write after this replaces it
            }
            return new JsonObject();
        }
    }

    private void Save(JsonObject state)
    {
        try
        {
            // The data folder may not exist yet on a first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, state.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A write that fails is only logged; the next value works.
            UpdateLog.Write($"atualizacoes.json: não foi possível gravar ({UpdateLog.Describe(ex)})");
        }
    }
}
