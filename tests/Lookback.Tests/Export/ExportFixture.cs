/*
 * Builds a real ArchiveStore in a fresh folder for the export tests and fills it with real MIME
 * messages. The messages share the sender, recipient and date, so exported names and mbox
 * separators are predictable. FailAfter wraps any sequence of refs so that an exporter is
 * interrupted partway through, and Dispose closes the store before it removes the folder.
 */
using Lookback.Core;
using Lookback.Core.Storage;
using MimeKit;

namespace Lookback.Tests.Export;

/// <summary>Um arquivo verdadeiro (ArchiveStore) com mensagens MIME verdadeiras, numa pasta temporária.</summary>
public sealed class ExportFixture : IDisposable
{
    public string Dir { get; }
    public ArchiveStore Store { get; }

    public ExportFixture()
    {
        // LOOKBACK_TEST_DIR, when set and not empty, puts the scratch folders under a chosen root
        // instead of the system temp folder.
        var root = Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR");
        Dir = Path.Combine(string.IsNullOrEmpty(root) ? Path.GetTempPath() : root, "export-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Dir);
        Store = ArchiveStore.Open(Path.Combine(Dir, "arquivo.db"));
    }

    public static readonly DateTimeOffset Date = new(2024, 3, 1, 10, 30, 0, TimeSpan.Zero);

    /// <summary>Guarda as mensagens (pasta, assunto, corpo) e devolve-as pela ordem de FindIds.</summary>
    public IReadOnlyList<ArchivedRef> Add(params (string Folder, string Subject, string Body)[] messages)
    {
        // Each message gets the next source uid, starting at 1 for every call.
        uint uid = 0;
        var batch = messages.Select(m =>
        {
            var msg = new MimeMessage();
            msg.From.Add(new MailboxAddress("Ana", "ana@exemplo.pt"));
            msg.To.Add(new MailboxAddress("Rui", "rui@exemplo.pt"));
            msg.Subject = m.Subject;
            msg.Date = Date;
            msg.Body = new TextPart("plain") { Text = m.Body };
            using var ms = new MemoryStream();
            msg.WriteTo(ms);
            var raw = ms.ToArray();
            return new NewMessage(m.Folder, "/", 1, ++uid, raw, Hashing.Sha256Hex(raw), Date, "");
        }).ToList();
        Store.AddBatch(batch);
        // Take = int.MaxValue lifts the result limit so that every stored id comes back, wrapped
        // as refs.
        return [.. Store.FindIds(new SearchCriteria { Take = int.MaxValue }).Select(id => new ArchivedRef(Store, id))];
    }

    /// <summary>Entrega as mensagens e falha depois da n-ésima, como um cancelamento a meio.</summary>
    public static IEnumerable<ArchivedRef> FailAfter(IEnumerable<ArchivedRef> refs, int n)
    {
        // The iterator is lazy, so the exception is only raised when the consumer asks for item
        // n+1. With n = 2 and three refs, two messages are handed out and the third request
        // throws.
        foreach (var r in refs.Take(n)) yield return r;
        throw new OperationCanceledException();
    }

    public void Dispose()
    {
        Store.Dispose();
        // An IOException while removing the folder is ignored so that cleanup cannot fail the
        // test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
