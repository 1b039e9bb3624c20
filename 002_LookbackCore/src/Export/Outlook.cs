using System.Runtime.Versioning;
using System.Text;
using Lookback.Core.Storage;
using MimeKit;

namespace Lookback.Core.Export;

/// <summary>Situação da instalação do Outlook clássico neste computador.</summary>
public sealed record OutlookInfo(bool Available, string? Version, string? Reason);

/// <summary>
/// Deteta o Outlook clássico pelo registo do Windows (a classe <c>Outlook.Application</c>), sem
/// se ligar ao Outlook. O novo Outlook para Windows nem está no COM, pelo que não é alternativa.
/// </summary>
public static class OutlookDetector
{
    public const string ProgId = "Outlook.Application";

    /// <summary>Deteção sobre o registo de verdade. Noutras plataformas diz não.</summary>
    public static OutlookInfo Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Detect(NoProbe.Instance);
        }
        return Detect(new RegistryOutlookProbe());
    }

    /// <summary>Decisão testável em cima do que o registo diz.</summary>
    public static OutlookInfo Detect(IOutlookProbe probe)
    {
        // The OS check is repeated here so a probe passed in directly is never consulted off
        // Windows; callers on other platforms always get the same refusal.
        if (!OperatingSystem.IsWindows())
        {
            return new OutlookInfo(false, null, "A exportação via Outlook só existe no Windows.");
        }

        // Any registry or file-system failure becomes an unavailable result with the exception
        // text, so detection never throws to the caller.
        try
        {
            // The new Outlook check only chooses the wording of the refusal; it never makes
            // Outlook count as available.
            if (!probe.IsProgIdRegistered())
            {
                return new OutlookInfo(false, null,
                    probe.NewOutlookInstalled()
                        ? "Só está instalado o novo Outlook para Windows, que não suporta automação (COM). Instale ou ative o Outlook clássico."
                        : "O Outlook clássico não está instalado neste computador.");
            }

            var server = probe.ServerPath();
            if (string.IsNullOrWhiteSpace(server) || !probe.FileExists(server))
            {
                return new OutlookInfo(false, null, "O registo do Outlook clássico está incompleto ou aponta para um ficheiro que já não existe.");
            }

            // A ProgId whose server is some other executable is refused, because automation would
            // not reach classic Outlook.
            if (!string.Equals(Path.GetFileName(server), "OUTLOOK.EXE", StringComparison.OrdinalIgnoreCase))
            {
                return new OutlookInfo(false, null, "O Outlook registado para automação não é o Outlook clássico.");
            }

            return new OutlookInfo(true, probe.FileVersion(server), null);
        }
        catch (Exception ex)
        {
            return new OutlookInfo(false, null, "Não foi possível verificar o Outlook: " + ex.Message);
        }
    }
}

/// <summary>Lê o registo de facto. Windows sem Outlook não tem nada — e isso não é um erro.</summary>
[SupportedOSPlatform("windows")]
internal sealed class RegistryOutlookProbe : IOutlookProbe
{
    // Lê nas duas vistas: uma aplicação de 64 bits não vê o que o Outlook de 32 bits registou.
    private static IEnumerable<Microsoft.Win32.RegistryKey> Roots()
    {
        // The 64-bit view is read first, so when both views register the class the 64-bit entry
        // wins.
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
        {
            Microsoft.Win32.RegistryKey? root = null;
            // A view that fails to open is skipped rather than ending the search, so the other
            // view still gets a chance.
            try { root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot, view); }
            catch (Exception) { // uma vista ilegível não deve derrubar a outra nem a deteção
            }
            if (root is not null)
            {
                yield return root;
            }
        }
    }

    private static string? Clsid(Microsoft.Win32.RegistryKey root)
    {
        using var progId = root.OpenSubKey(OutlookDetector.ProgId + "\\CLSID");
        return progId?.GetValue(null) as string;
    }

    public bool IsProgIdRegistered()
    {
        foreach (var root in Roots())
        {
            // Each root key is disposed as soon as it has been checked, including the one that
            // returns true.
            using (root)
            {
                if (!string.IsNullOrEmpty(Clsid(root)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public string? ServerPath()
    {
        foreach (var root in Roots())
        {
            using (root)
            {
                var clsid = Clsid(root);
                if (string.IsNullOrEmpty(clsid))
                {
                    continue;
                }
                // The server command lives under the class id found in the same view, so the two
                // lookups are never mixed across views.
                using var local = root.OpenSubKey($"CLSID\\{clsid}\\LocalServer32");
                var command = local?.GetValue(null) as string;
                if (!string.IsNullOrWhiteSpace(command))
                {
                    return ExecutableOf(command);
                }
            }
        }
        return null;
    }

    /// <summary>O executável que fica no início do comando, com ou sem aspas.</summary>
    internal static string? ExecutableOf(string command)
    {
        command = command.Trim();
        // A quoted command is cut at the closing quote, so a path with spaces keeps them; with no
        // closing quote, only the quote marks are removed.
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            return end > 0 ? command.Substring(1, end - 1) : command.Trim('"');
        }
        // An unquoted command is cut just after the first ".exe", dropping any arguments:
        // "C:\Office\OUTLOOK.EXE /automation" gives "C:\Office\OUTLOOK.EXE". Without ".exe" the
        // whole trimmed command is returned.
        var exeAt = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeAt > 0 ? command.Substring(0, exeAt + 4) : command;
    }

    public bool FileExists(string path) => File.Exists(path);

    public string? FileVersion(string path) => System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;

    public bool NewOutlookInstalled()
    {
        // O atalho que o Windows cria para o Outlook para Windows (instalação só para o
        // utilizador). Serve apenas para orientar a mensagem — não decide nada.
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        return !string.IsNullOrEmpty(local)
            && File.Exists(Path.Combine(local, "Microsoft", "WindowsApps", "olk.exe"));
    }
}

/// <summary>Onde o Outlook clássico não pode estar: devolve que não.</summary>
internal sealed class NoProbe : IOutlookProbe
{
    public static readonly NoProbe Instance = new();

    public bool IsProgIdRegistered() => false;
    public string? ServerPath() => null;
    public bool FileExists(string path) => false;
    public string? FileVersion(string path) => null;
    public bool NewOutlookInstalled() => false;
}

/// <summary>Um endereço de correio tal como é entregue ao Outlook.</summary>
public sealed record OutlookAddress(string? Name, string Address);

/// <summary>Um anexo já descodificado, pronto a juntar à mensagem no Outlook.</summary>
public sealed record OutlookAttachment(string FileName, byte[] Content, string? ContentId);

/// <summary>Uma mensagem nos termos em que a automação do Outlook a cria.</summary>
public sealed class OutlookMail
{
    public string Subject { get; init; } = string.Empty;
    public OutlookAddress? From { get; init; }
    public IReadOnlyList<OutlookAddress> To { get; init; } = Array.Empty<OutlookAddress>();
    public IReadOnlyList<OutlookAddress> Cc { get; init; } = Array.Empty<OutlookAddress>();
    public IReadOnlyList<OutlookAddress> Bcc { get; init; } = Array.Empty<OutlookAddress>();
    public DateTimeOffset Received { get; init; }
    public string? Html { get; init; }
    public string? Text { get; init; }
    public string Headers { get; init; } = string.Empty;
    public IReadOnlyList<OutlookAttachment> Attachments { get; init; } = Array.Empty<OutlookAttachment>();

    /// <summary>Lê o EML arquivado: anexos descodificados, mensagens anexadas como <c>.eml</c>.</summary>
    public static OutlookMail FromEml(byte[] eml, DateTimeOffset received)
    {
        // The stream is read-only over the archived bytes, so loading never changes the caller's
        // array.
        using var stream = new MemoryStream(eml, false);
        var message = MimeMessage.Load(stream);

        var attachments = new List<OutlookAttachment>();
        var index = 0;
        // Inline parts referenced by content id (embedded images) are not attachments to MimeKit,
        // but Outlook needs them beside the HTML body.
        foreach (var entity in message.BodyParts.Where(p => p.IsAttachment || p is MimePart { ContentId: not null } and not TextPart))
        {
            // The index counts every attachment entity, including skipped ones, so fallback names
            // follow the position in the message.
            index++;
            using var content = new MemoryStream();
            string fileName;
            string? contentId = null;
            if (entity is MimePart part)
            {
                part.Content?.DecodeTo(content);
                fileName = part.FileName ?? "anexo-" + index;
                contentId = part.ContentId;
            }
            else if (entity is MessagePart attached)
            {
                // An attached message is re-serialised whole and given the ".eml" suffix so
                // Outlook treats it as a message file.
                attached.Message?.WriteTo(content);
                fileName = (attached.ContentDisposition?.FileName
                    ?? attached.Message?.Subject
                    ?? "mensagem-" + index) + ".eml";
            }
            else
            {
                continue;
            }
            attachments.Add(new OutlookAttachment(fileName, content.ToArray(), contentId));
        }

        var headers = new StringBuilder();
        foreach (var header in message.Headers)
        {
            // Headers are rebuilt one per line with CRLF endings, in the order the message holds
            // them.
            headers.Append(header.Field).Append(": ").Append(header.Value).Append("\r\n");
        }

        return new OutlookMail
        {
            Subject = message.Subject ?? string.Empty,
            From = message.From.Mailboxes.Select(Map).FirstOrDefault(),
            To = message.To.Mailboxes.Select(Map).ToList(),
            Cc = message.Cc.Mailboxes.Select(Map).ToList(),
            Bcc = message.Bcc.Mailboxes.Select(Map).ToList(),
            Received = received,
            Html = message.HtmlBody,
            Text = message.TextBody,
            Headers = headers.ToString(),
            Attachments = attachments,
        };
    }

    /// <summary>
    /// A blank display name becomes null so only the bare address reaches Outlook.
    /// </summary>
    private static OutlookAddress Map(MailboxAddress mailbox)
        => new(string.IsNullOrWhiteSpace(mailbox.Name) ? null : mailbox.Name, mailbox.Address);
}
