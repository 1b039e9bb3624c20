/*
 * Shared fixtures for the Core tests. TempDir gives each test class its own folder, builds file
 * paths under it and deletes it on dispose. Mime builds real MIME messages with MimeKit and wraps
 * them as NewMessage rows with a SHA-256 hash, the "/" delimiter and the \Seen flag.
 */
using System.Text;
using Lookback.Core;
using MimeKit;

namespace Lookback.Tests.Core;

/// <summary>Pasta temporária (em $LOOKBACK_TEST_DIR quando definido), apagada no fim.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// An eight-character random suffix keeps folders of parallel test classes apart.
    /// </summary>
    public string Root { get; } = Path.Combine(
        Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR") is { Length: > 0 } d ? d : Path.GetTempPath(),
        "core-" + Guid.NewGuid().ToString("N")[..8]);

    public TempDir() => Directory.CreateDirectory(Root);

    public string this[string name] => Path.Combine(Root, name);

    public void Dispose()
    {
        // Only an IOException during cleanup is ignored, so a locked file does not fail a test
        // that passed.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Mensagens MIME reais, feitas com MimeKit.</summary>
internal static class Mime
{
    public static NewMessage Message(string folder, uint uid, string from, string subject, string body,
        DateTimeOffset date, string? attachment = null, uint uidValidity = 7)
    {
        var m = new MimeMessage();
        m.From.Add(MailboxAddress.Parse(from));
        m.To.Add(MailboxAddress.Parse("Equipa <equipa@exemplo.example>"));
        m.Subject = subject;
        m.Date = date;
        m.MessageId = $"{uid}.{uidValidity}@exemplo.example";
        var b = new BodyBuilder { TextBody = body };
        if (attachment != null) b.Attachments.Add(attachment, Encoding.UTF8.GetBytes("conteúdo"));
        m.Body = b.ToMessageBody();
        using var ms = new MemoryStream();
        m.WriteTo(ms);
        var raw = ms.ToArray();
        return new NewMessage(folder, "/", uidValidity, uid, raw, Hashing.Sha256Hex(raw), date, "\\Seen");
    }
}
