using Lookback.Core.Mail;
using Lookback.Core.Storage;

namespace Lookback.Core.Restore;

/// <summary>
/// Grava mensagens arquivadas de volta numa conta (a de origem ou outra). Uma mensagem que
/// falha fica no relatório e as seguintes continuam.
/// </summary>
public sealed class RestoreEngine
{
    private readonly IMailServer _server;

    public RestoreEngine(IMailServer server) => _server = server;

    public async Task<RestoreReport> RestoreAsync(IReadOnlyList<ArchivedRef> items, RestoreOptions options,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var report = new RestoreReport();
        string? delimiter = null;
        var ensured = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = items[i];
            bool appending = false;
            try
            {
                var row = item.Store.GetMessage(item.Id)
                          ?? throw new InvalidOperationException("a mensagem já não está no arquivo");
                var raw = item.Store.ReadEml(item.Id);
                // O separador de pastas é o da conta de destino, que pode não ser a de origem.
                delimiter ??= (await _server.ListFoldersAsync(ct))
                    .Select(f => f.Delimiter).FirstOrDefault(d => !string.IsNullOrEmpty(d)) ?? "/";
                var folder = TargetFolder(row.Folder, row.FolderDelimiter, options, delimiter);
                if (options.CreateFolder && ensured.Add(folder))
                    await _server.EnsureFolderAsync(folder, delimiter, ct);

                appending = true;
                var appended = await _server.AppendAsync(folder, raw, row.Flags, row.InternalDate, ct);
                report.Restored++;
                if (options.RemoveFromArchive)
                {
                    // Só sai do arquivo o que o servidor confirmou com um UID.
                    if (appended.Uid != 0 && item.Store.SoftDelete(new[] { item.Id }) > 0) report.RemovedFromArchive++;
                    else report.SkippedRemoval++;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                report.Failed++;
                report.Errors.Add($"Mensagem {item.Id}: {ex.Message}");
                if (appending && options.RemoveFromArchive) report.SkippedRemoval++;
            }
            progress?.Report(i + 1);
        }
        return report;
    }

    /// <summary>TargetFolder, ou TargetPrefix + pasta de origem, ou a pasta de origem — no separador de destino.</summary>
    internal static string TargetFolder(string source, string? sourceDelimiter, RestoreOptions options, string delimiter)
    {
        if (options.TargetFolder is { } target) return target;
        var path = string.IsNullOrEmpty(sourceDelimiter) || sourceDelimiter == delimiter
            ? source
            : source.Replace(sourceDelimiter, delimiter);
        if (options.TargetPrefix is not { } prefix) return path;
        return prefix.EndsWith(delimiter, StringComparison.Ordinal) ? prefix + path : prefix + delimiter + path;
    }
}
