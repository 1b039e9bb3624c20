/*
 * Keeps the opened archives, each pairing its config with its store, and answers questions across
 * all of them. Add fills the list, Configs and Open return snapshot copies, Lookup and
 * FindArchived search the stores in the order they were added, and Dispose closes every store and
 * empties the list.
 */
using Lookback.Core.Config;
using Lookback.Core.Online;
using Lookback.Core.Storage;

namespace Lookback.Api;

/// <summary>Conjunto de arquivos abertos.</summary>
public sealed class ArchiveSet : IDisposable
{
    private readonly List<(ArchiveConfig Config, ArchiveStore Store)> _items = [];

    internal void Add(ArchiveConfig config, ArchiveStore store) => _items.Add((config, store));

    public IReadOnlyList<ArchiveConfig> Configs => _items.Select(i => i.Config).ToList();

    public IReadOnlyList<OpenArchive> Open => _items.Select(i => new OpenArchive(i.Config.Id, i.Config.Name, i.Store)).ToList();

    /// <summary>
    /// If no config has this id, FirstOrDefault yields a default tuple, so the result is null.
    /// </summary>
    public ArchiveStore Store(string archiveId) => _items.FirstOrDefault(i => i.Config.Id == archiveId).Store;

    /// <summary>Consulta agregada dos UIDs arquivados em todos os arquivos.</summary>
    public ArchivedUidLookup Lookup()
    {
        // The cache belongs to each returned delegate, and its entries are never refreshed, so
        // call Lookup again to see later archiving.
        var cache = new Dictionary<(string Folder, uint Validity), IReadOnlySet<uint>>();
        return (folder, validity) =>
        {
            if (cache.TryGetValue((folder, validity), out var found))
            {
                return found;
            }
            var set = new HashSet<uint>();
            foreach (var (_, store) in _items)
            {
                set.UnionWith(store.GetArchivedUids(folder, validity));
            }
            cache[(folder, validity)] = set;
            return set;
        };
    }

    /// <summary>Em que arquivo está um UID arquivado.</summary>
    public (ArchiveConfig Config, long ArchivedId)? FindArchived(string folder, uint validity, uint uid)
    {
        foreach (var (config, store) in _items)
        {
            // The first store in insertion order that holds the UID wins.
            if (store.FindBySource(folder, validity, uid) is { } r)
            {
                return (config, r.Id);
            }
        }
        return null;
    }

    public void Dispose()
    {
        foreach (var (_, store) in _items)
        {
            // Exceptions are swallowed so that one failing store does not stop the others from
            // closing.
            try { store.Dispose(); }
            catch (Exception) { }
        }
        _items.Clear();
    }
}
