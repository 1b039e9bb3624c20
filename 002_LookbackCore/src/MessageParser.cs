using System.Text.RegularExpressions;
using MimeKit;

namespace Lookback.Core;

/// <summary>
/// Lê uma mensagem MIME para as colunas e o índice do arquivo. Os campos de texto vêm como ""
/// (nunca null), porque vão para colunas NOT NULL.
/// </summary>
public static class MessageParser
{
    private const int PreviewChars = 200;

    public static ParsedMessage Parse(byte[] raw, int maxBodyChars)
    {
        using var stream = new MemoryStream(raw, false);
        var message = MimeMessage.Load(stream);

        var from = message.From.Mailboxes.FirstOrDefault();
        var body = message.TextBody ?? HtmlToText(message.HtmlBody) ?? "";
        if (body.Length > maxBodyChars) body = body[..maxBodyChars];

        var names = new List<string>();
        foreach (var entity in message.Attachments)
            names.Add(entity switch
            {
                MimePart part => part.FileName ?? "",
                MessagePart attached => attached.ContentDisposition?.FileName ?? attached.Message?.Subject ?? "",
                _ => "",
            });

        return new ParsedMessage(
            MessageId: message.MessageId,
            Subject: message.Subject ?? "",
            FromAddress: from?.Address ?? "",
            FromName: from?.Name ?? "",
            To: message.To.ToString(),
            Cc: message.Cc.ToString(),
            // Sem Date, ou com um Date ilegível, o MimeKit dá MinValue: fica sem data de envio.
            SentDate: message.Date != DateTimeOffset.MinValue ? message.Date : null,
            BodyText: body,
            HasAttachments: names.Count > 0,
            AttachmentNames: string.Join(" ", names.Where(n => n.Length > 0)),
            Preview: Preview(body));
    }

    private static string Preview(string body)
    {
        var line = Regex.Replace(body, @"\s+", " ").Trim();
        return line.Length > PreviewChars ? line[..PreviewChars] : line;
    }

    private static string? HtmlToText(string? html)
    {
        if (html == null) return null;
        var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<br\s*/?>|</p>|</div>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", " ");
        return System.Net.WebUtility.HtmlDecode(text);
    }
}
