using Lookback.Core.Storage;

namespace Lookback.Core.Search;

/// <summary>Pesquisa com os mesmos critérios em vários arquivos, um a seguir ao outro.</summary>
public static class MultiArchiveSearch
{
    public static IEnumerable<(OpenArchive Archive, long Id)> FindAll(IReadOnlyList<OpenArchive> archives, SearchCriteria criteria)
    {
        foreach (var archive in archives)
            foreach (var id in archive.Store.FindIds(criteria))
                yield return (archive, id);
    }
}
