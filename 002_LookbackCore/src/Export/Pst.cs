using Lookback.Core.Storage;
using PstBuilder.Eml;
using PstBuilder.Messaging;

namespace Lookback.Core.Export;

/// <summary>Porque a exportação não chegou a gerar o PST.</summary>
public sealed class PstExportException : Exception
{
    public PstExportException(string message) : base(message) { }

    public PstExportException(string message, Exception? inner) : base(message, inner) { }
}

/// <summary>
/// Exporta mensagens arquivadas para um ficheiro <c>.pst</c> do Outlook.
///
/// O PST pode ser escrito diretamente pela biblioteca <b>PSTBuilder</b> ou através da
/// automação do Outlook por COM (ver <see cref="IOutlookSession"/>).
/// </summary>
public static class PstExporter
{
    /// <summary>
    /// Escreve o PST diretamente, sem o Outlook, com a biblioteca PSTBuilder. Cada
    /// mensagem vai para a pasta correspondente à da origem
    /// (<c>Caixa de entrada/Faturas/2024</c>).
    ///
    /// Em caso de erro a meio apaga o que entretanto tiver sido escrito — nunca fica um
    /// ficheiro a meio a parecer bom.
    /// </summary>
    public static int ExportInternal(IEnumerable<ArchivedRef> messages, string pstPath, IProgress<int>? progress = null)
    {
        PrepareTarget(pstPath);
        // The files already present are noted before writing, so cleanup on failure can tell them
        // apart from what this export created.
        var existing = Siblings(pstPath);

        var count = 0;
        try
        {
            using var session = PstExportSession.Create(pstPath);
            foreach (var item in messages)
            {
                var row = item.Store.GetMessage(item.Id);
                if (row is null) continue;

                // Per-message failures are wrapped with the subject for a readable message;
                // cancellation passes through unchanged.
                try
                {
                    session.AddEml(FolderPath(row), item.Store.ReadEml(item.Id), internalDate: row.InternalDate.UtcDateTime);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new PstExportException($"Não foi possível escrever a mensagem \"{row.Subject}\" no PST: {ex.Message}", ex);
                }

                count++;
                progress?.Report(count);
            }

            // Complete runs only after every message succeeded; any earlier failure skips it and
            // falls into the cleanup below.
            session.Complete();
        }
        catch (Exception)
        {
            // Tira só o que este pedido criou: ficheiros que já existissem na pasta ficam como
            // estavam.
            foreach (var leftover in Siblings(pstPath).Except(existing, StringComparer.OrdinalIgnoreCase))
            {
                TryDelete(leftover);
            }
            throw;
        }

        return count;
    }

    /// <summary>
    /// Exporta pela automação do Outlook. Em caso de erro remove o PST meio escrito que lá
    /// tiver ficado — o Outlook mantém o ficheiro aberto uns instantes depois de fechar o
    /// armazenamento, daí as repetições.
    /// </summary>
    public static int ExportViaOutlook(IEnumerable<ArchivedRef> messages, string pstPath, IOutlookSession session, IProgress<int>? progress = null)
    {
        PrepareTarget(pstPath);

        var count = 0;
        var created = false;
        try
        {
            // The flag is set before CreateStore, so a store that failed halfway through creation
            // is still deleted.
            created = true;
            session.CreateStore(Path.GetFullPath(pstPath), Path.GetFileNameWithoutExtension(pstPath));

            foreach (var item in messages)
            {
                var row = item.Store.GetMessage(item.Id);
                if (row is null) continue;

                session.AddMessage(FolderParts(row), OutlookMail.FromEml(item.Store.ReadEml(item.Id), row.InternalDate));
                count++;
                progress?.Report(count);
            }

            session.CloseStore();
        }
        catch (Exception)
        {
            // Failures while closing are swallowed so the original exception is what the caller
            // sees.
            try { session.CloseStore(); } catch (Exception) { } // fecha o que estiver aberto antes de limpar

            if (created)
            {
                DeleteWithRetry(pstPath);
            }
            throw;
        }

        return count;
    }

    private static void PrepareTarget(string pstPath)
    {
        // An existing file is refused rather than overwritten, which also keeps cleanup from
        // deleting data that was there before.
        if (File.Exists(pstPath))
        {
            throw new IOException("O ficheiro de destino já existe: " + pstPath);
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(pstPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>O PST e os ficheiros com o mesmo nome — o que existe agora nessa pasta.</summary>
    private static string[] Siblings(string pstPath)
    {
        var full = Path.GetFullPath(pstPath);
        var directory = Path.GetDirectoryName(full)!;
        var name = Path.GetFileNameWithoutExtension(full);
        return Directory.Exists(directory)
            ? Directory.GetFiles(directory, name + "*" + Path.GetExtension(full))
            : [];
    }

    private static void DeleteWithRetry(string path)
    {
        // O Outlook pode continuar a apanhar o PST uns segundos depois de o ter fechado.
        for (var attempt = 0; attempt < 10 && File.Exists(path); attempt++)
        {
            if (TryDelete(path)) return;
            Thread.Sleep(300);
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception) { return false; }
    }

    /// <summary>O caminho da pasta no Outlook: os níveis da pasta de origem viram subpastas.</summary>
    internal static IReadOnlyList<string> FolderParts(MessageRow row)
    {
        // A missing delimiter falls back to "/".
        var delim = string.IsNullOrEmpty(row.FolderDelimiter) ? "/" : row.FolderDelimiter;
        // Slashes inside a level become "_" so a name cannot open extra levels when the parts are
        // later joined with "/".
        var parts = row.Folder.Split(delim, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Replace('/', '_').Replace('\\', '_').Trim())
            .Where(part => part.Length > 0)
            .ToList();
        // A folder that yields no usable level goes under "Sem pasta", so a message is never left
        // without a folder.
        if (parts.Count == 0) parts.Add("Sem pasta");
        return parts;
    }

    internal static string FolderPath(MessageRow row) => string.Join("/", FolderParts(row));
}
