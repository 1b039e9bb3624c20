using System.Globalization;
using System.Text;
using Lookback.Core.Storage;

namespace Lookback.Core.Export;

/// <summary>
/// Exporta mensagens arquivadas em formato MBOX (variante mboxrd): cada mensagem começa por uma
/// linha <c>From </c>, as linhas do corpo que já começam por <c>From </c> (com ou sem <c>&gt;</c>
/// à frente) levam mais um <c>&gt;</c>, e uma linha em branco separa as mensagens. As quebras
/// de linha ficam LF.
/// </summary>
public static class MboxExporter
{
    private const int MaxNameLength = 120;
    private const string Extension = ".mbox";

    /// <summary>
    /// O nome do ficheiro MBOX de cada pasta (caminho da pasta → nome dentro da pasta de
    /// destino). Os nomes são válidos no Windows e diferentes entre si sem distinguir maiúsculas.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FileNames(IEnumerable<(string Path, string Delimiter)> folders)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, delimiter) in folders)
        {
            if (names.ContainsKey(path)) continue;
            var baseName = EmlExporter.Sanitize(string.Join("_", Parts(path, delimiter)), MaxNameLength - Extension.Length - 5);
            var name = baseName + Extension;
            for (var n = 2; used.Contains(name); n++)
            {
                name = $"{baseName} ({n}){Extension}";
            }
            used.Add(name);
            names[path] = name;
        }
        return names;
    }

    /// <summary>
    /// Um ficheiro MBOX por pasta em <paramref name="outDir"/>, com os nomes de
    /// <paramref name="names"/>. Nunca substitui um ficheiro; em caso de erro apaga os ficheiros
    /// que criou.
    /// </summary>
    public static int ExportPerFolder(IEnumerable<ArchivedRef> messages, string outDir, IReadOnlyDictionary<string, string> names, IProgress<int>? progress = null)
    {
        Directory.CreateDirectory(outDir);
        var created = new List<string>();
        FileStream? current = null;
        string? currentFolder = null;
        var count = 0;
        try
        {
            foreach (var item in messages)
            {
                var row = item.Store.GetMessage(item.Id);
                if (row is null) continue;

                // As mensagens chegam ordenadas por pasta; uma pasta que volte é continuada.
                if (current is null || !string.Equals(currentFolder, row.Folder, StringComparison.Ordinal))
                {
                    current?.Dispose();
                    current = null;
                    if (!names.TryGetValue(row.Folder, out var name))
                    {
                        throw new InvalidOperationException($"A pasta \"{row.Folder}\" não tem ficheiro MBOX atribuído.");
                    }
                    var path = Path.Combine(outDir, name);
                    if (created.Contains(path))
                    {
                        current = new FileStream(path, FileMode.Append, FileAccess.Write);
                    }
                    else
                    {
                        current = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                        created.Add(path);
                    }
                    currentFolder = row.Folder;
                }

                WriteMessage(current, row, item.Store.ReadEml(item.Id));
                count++;
                progress?.Report(count);
            }
            current?.Dispose();
        }
        catch (Exception)
        {
            current?.Dispose();
            foreach (var path in created)
            {
                try { File.Delete(path); } catch (Exception) { }
            }
            throw;
        }
        return count;
    }

    /// <summary>Todas as mensagens num só MBOX, escrito em <paramref name="output"/>.</summary>
    public static int Export(IEnumerable<ArchivedRef> messages, Stream output, IProgress<int>? progress = null)
    {
        var count = 0;
        foreach (var item in messages)
        {
            var row = item.Store.GetMessage(item.Id);
            if (row is null) continue;

            WriteMessage(output, row, item.Store.ReadEml(item.Id));
            count++;
            progress?.Report(count);
        }
        output.Flush();
        return count;
    }

    /// <summary>A linha <c>From </c>, a mensagem com as linhas citadas e a linha em branco.</summary>
    private static void WriteMessage(Stream output, MessageRow row, byte[] eml)
    {
        var buffer = new MemoryStream(eml.Length + eml.Length / 50 + 128);
        var sender = string.IsNullOrWhiteSpace(row.FromAddress)
            ? "MAILER-DAEMON"
            : string.Concat(row.FromAddress.Where(c => !char.IsWhiteSpace(c)));
        // Data no formato de asctime, em UTC: "Mon Jan  1 10:00:00 2024".
        var date = row.InternalDate.UtcDateTime;
        var line = string.Create(CultureInfo.InvariantCulture,
            $"From {sender} {date:ddd MMM} {date.Day,2} {date:HH:mm:ss yyyy}\n");
        buffer.Write(Encoding.ASCII.GetBytes(line));

        var start = 0;
        while (start < eml.Length)
        {
            var end = Array.IndexOf(eml, (byte)'\n', start);
            var next = end < 0 ? eml.Length : end + 1;
            var length = (end < 0 ? eml.Length : end) - start;
            if (length > 0 && eml[start + length - 1] == (byte)'\r') length--;

            if (IsFromLine(eml, start, length)) buffer.WriteByte((byte)'>');
            buffer.Write(eml, start, length);
            buffer.WriteByte((byte)'\n');
            start = next;
        }
        buffer.WriteByte((byte)'\n');
        buffer.Position = 0;
        buffer.CopyTo(output);
    }

    /// <summary>A linha é <c>From </c> precedido de zero ou mais <c>&gt;</c>?</summary>
    private static bool IsFromLine(byte[] data, int start, int length)
    {
        var i = start;
        var end = start + length;
        while (i < end && data[i] == (byte)'>') i++;
        return end - i >= 5
            && data[i] == (byte)'F' && data[i + 1] == (byte)'r' && data[i + 2] == (byte)'o'
            && data[i + 3] == (byte)'m' && data[i + 4] == (byte)' ';
    }

    /// <summary>Os níveis da pasta, separados como em <see cref="PstExporter.FolderParts"/>.</summary>
    private static List<string> Parts(string path, string? delimiter)
    {
        var delim = string.IsNullOrEmpty(delimiter) ? "/" : delimiter;
        var parts = (path ?? string.Empty).Split(delim, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .ToList();
        if (parts.Count == 0) parts.Add("Sem pasta");
        return parts;
    }
}
