using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Lookback.Core.Mail;

/// <summary>
/// O servidor real: uma ligação IMAP (MailKit) já autenticada. As exceções do MailKit passam
/// sem embrulho — ErrorMessages e ResilientMailServer decidem pelo tipo delas.
/// </summary>
public sealed class ImapMailServer : IMailServer
{
    private readonly ImapClient _client;
    private readonly bool _gmailMode;

    private ImapMailServer(ImapClient client, bool gmailMode)
    {
        _client = client;
        _gmailMode = gmailMode;
    }

    /// <summary>Liga e autentica: XOAUTH2 quando há OAuthToken, senão a palavra-passe.</summary>
    public static async Task<ImapMailServer> ConnectAsync(ImapOptions options, CancellationToken ct)
    {
        var client = new ImapClient();
        try
        {
            await client.ConnectAsync(options.Host, options.Port, options.Security, ct);
            if (!string.IsNullOrEmpty(options.OAuthToken))
                await client.AuthenticateAsync(new SaslMechanismOAuth2(options.Username, options.OAuthToken), ct);
            else
                await client.AuthenticateAsync(options.Username, options.Password ?? "", ct);
            return new ImapMailServer(client, options.GmailMode);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public bool SupportsSafeDelete => _client.Capabilities.HasFlag(ImapCapabilities.UidPlus);

    public async Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(CancellationToken ct)
    {
        var result = new List<MailFolderInfo>();
        foreach (var ns in _client.PersonalNamespaces)
            foreach (var f in await _client.GetFoldersAsync(ns, StatusItems.None, false, ct))
            {
                // No Gmail as pastas \All, \Important e \Flagged só repetem mensagens de outras pastas.
                bool duplicate = _gmailMode &&
                    (f.Attributes & (FolderAttributes.All | FolderAttributes.Important | FolderAttributes.Flagged)) != 0;
                result.Add(new MailFolderInfo(f.FullName,
                    f.DirectorySeparator == '\0' ? "" : f.DirectorySeparator.ToString(),
                    // Um nível intermédio que não existe (LIST-EXTENDED \NonExistent) também não se seleciona.
                    (f.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0, duplicate));
            }
        return result;
    }

    public async Task<FolderSnapshot> SnapshotAsync(string folderPath, CancellationToken ct)
    {
        var folder = await OpenAsync(folderPath, FolderAccess.ReadOnly, fresh: true, ct);
        var messages = new List<RemoteMessage>(folder.Count);
        // Skipped for an empty folder; 0 to -1 means "to the end".
        if (folder.Count > 0)
            foreach (var m in await folder.FetchAsync(0, -1,
                         MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate |
                         MessageSummaryItems.Flags | MessageSummaryItems.Size, ct))
                messages.Add(new RemoteMessage(m.UniqueId.Id, m.InternalDate ?? DateTimeOffset.MinValue,
                    FlagsText(m), m.Size ?? 0));
        return new FolderSnapshot(folder.UidValidity, messages);
    }

    public async Task<uint> GetUidValidityAsync(string folderPath, CancellationToken ct)
        => (await OpenAsync(folderPath, FolderAccess.ReadOnly, fresh: true, ct)).UidValidity;

    public async Task<IReadOnlyList<RemoteHeader>> FetchHeadersAsync(
        string folderPath, IReadOnlyList<uint> uids, CancellationToken ct)
    {
        var folder = await OpenAsync(folderPath, FolderAccess.ReadOnly, fresh: false, ct);
        var result = new List<RemoteHeader>(uids.Count);
        // Returns before fetching, since an IMAP UID set cannot be empty.
        if (uids.Count == 0) return result;
        foreach (var m in await folder.FetchAsync(Ids(uids),
                     MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate | MessageSummaryItems.Flags |
                     MessageSummaryItems.Size | MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure |
                     MessageSummaryItems.PreviewText, ct))
        {
            // Only the first From mailbox is kept.
            var from = m.Envelope?.From.Mailboxes.FirstOrDefault();
            result.Add(new RemoteHeader(m.UniqueId.Id, m.InternalDate ?? DateTimeOffset.MinValue, FlagsText(m),
                m.Size ?? 0, from?.Name ?? "", from?.Address ?? "", m.Envelope?.To.ToString() ?? "",
                m.Envelope?.Subject ?? "", (m.PreviewText ?? "").Trim(), m.Attachments.Any()));
        }
        return result;
    }

    public async Task<byte[]> FetchRawAsync(string folderPath, uint uid, CancellationToken ct)
    {
        var folder = await OpenAsync(folderPath, FolderAccess.ReadOnly, fresh: false, ct);
        // BODY.PEEK[]: ler não marca a mensagem como lida.
        using var stream = await folder.GetStreamAsync(new UniqueId(uid), string.Empty, ct);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct);
        return buffer.ToArray();
    }

    public async Task DeleteAsync(string folderPath, IReadOnlyList<uint> uids, CancellationToken ct)
    {
        if (uids.Count == 0) return;
        // Sem UIDPLUS os \Deleted ficariam marcados à espera de um EXPUNGE de outro cliente.
        if (!SupportsSafeDelete) throw new NotSupportedException("O servidor não apaga UIDs concretos (sem UID EXPUNGE); nada foi apagado.");
        var folder = await OpenAsync(folderPath, FolderAccess.ReadWrite, fresh: false, ct);
        var ids = Ids(uids);
        await folder.AddFlagsAsync(ids, MessageFlags.Deleted, true, ct);
        // UID EXPUNGE só destes UIDs (o MailKit recusa sem UIDPLUS); nunca um EXPUNGE da pasta toda.
        await folder.ExpungeAsync(ids, ct);
    }

    public async Task<TrashOutcome> TrashAsync(
        string folderPath, IReadOnlyList<uint> uids, bool permanent, CancellationToken ct)
    {
        // No Gmail apagar numa pasta só tira a etiqueta: para apagar de vez passa-se pela Lixeira.
        var trash = (!permanent || _gmailMode) && (_client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0
            ? _client.GetFolder(SpecialFolder.Trash) : null;
        // With no trash folder, or when deleting inside the trash itself, the messages are removed
        // in place for good.
        if (trash is null || string.Equals(trash.FullName, folderPath, StringComparison.Ordinal))
        {
            await DeleteAsync(folderPath, uids, ct);
            return TrashOutcome.DeletedPermanently;
        }
        var folder = await OpenAsync(folderPath, FolderAccess.ReadWrite, fresh: false, ct);
        var moved = await folder.MoveToAsync(Ids(uids), trash, ct);
        // Without destination UIDs from the move (no COPYUID), the copies in the trash cannot be
        // addressed, so a permanent request stops there and reports MovedToTrash.
        if (!permanent || moved.Destination.Count == 0) return TrashOutcome.MovedToTrash;
        // The copies are expunged by their new UIDs in the trash, not the old ones.
        await DeleteAsync(trash.FullName, moved.Destination.Select(u => u.Id).ToList(), ct);
        return TrashOutcome.DeletedPermanently;
    }

    public async Task EnsureFolderAsync(string folderPath, string delimiter, CancellationToken ct)
    {
        try
        {
            await _client.GetFolderAsync(folderPath, ct);
            return;
        }
        catch (FolderNotFoundException) { }

        // Desce a partir da raiz e cria cada nível que faltar.
        var parent = _client.GetFolder(_client.PersonalNamespaces[0]);
        var parts = string.IsNullOrEmpty(delimiter)
            ? new[] { folderPath }
            : folderPath.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
        foreach (var name in parts)
        {
            IMailFolder next;
            try { next = await parent.GetSubfolderAsync(name, ct); }
            catch (FolderNotFoundException) { next = await parent.CreateAsync(name, true, ct); }
            parent = next;
        }
    }

    public async Task<AppendedMessage> AppendAsync(
        string folderPath, byte[] raw, string flags, DateTimeOffset internalDate, CancellationToken ct)
    {
        var folder = await _client.GetFolderAsync(folderPath, ct);
        using var stream = new MemoryStream(raw, false);
        var message = await MimeMessage.LoadAsync(stream, ct);
        var (system, keywords) = ParseFlags(flags);
        // O UID vem do APPENDUID (UIDPLUS); sem ele fica 0 — a gravação não fica confirmada.
        var uid = await folder.AppendAsync(new AppendRequest(message, system, keywords, internalDate), ct);
        return new AppendedMessage(uid?.Id ?? 0);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_client.IsConnected) await _client.DisconnectAsync(true);
        }
        catch (Exception) { /* a ligação pode já estar morta; fechar não interessa */ }
        finally
        {
            _client.Dispose();
        }
    }

    private async Task<IMailFolder> OpenAsync(string path, FolderAccess access, bool fresh, CancellationToken ct)
    {
        var folder = await _client.GetFolderAsync(path, ct);
        // fresh volta a selecionar a pasta, para o UIDVALIDITY e a contagem virem do servidor agora.
        if (fresh || !folder.IsOpen || folder.Access < access)
            await folder.OpenAsync(access, ct);
        return folder;
    }

    private static IList<UniqueId> Ids(IReadOnlyList<uint> uids) => uids.Select(u => new UniqueId(u)).ToList();

    private static readonly (MessageFlags Flag, string Name)[] SystemFlags =
    {
        (MessageFlags.Seen, "\\Seen"), (MessageFlags.Answered, "\\Answered"), (MessageFlags.Flagged, "\\Flagged"),
        (MessageFlags.Deleted, "\\Deleted"), (MessageFlags.Draft, "\\Draft"),
    };

    /// <summary>Os flags com os nomes IMAP, separados por espaço (<c>\Seen \Flagged</c>), mais as keywords.</summary>
    private static string FlagsText(IMessageSummary m)
    {
        var flags = m.Flags ?? MessageFlags.None;
        // Output follows the SystemFlags order, so Flagged plus Seen gives "\Seen \Flagged".
        var names = SystemFlags.Where(s => flags.HasFlag(s.Flag)).Select(s => s.Name);
        return string.Join(" ", names.Concat(m.Keywords ?? Enumerable.Empty<string>()));
    }

    private static (MessageFlags System, List<string> Keywords) ParseFlags(string? flags)
    {
        var system = MessageFlags.None;
        var keywords = new List<string>();
        foreach (var word in (flags ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var known = SystemFlags.FirstOrDefault(s => string.Equals(s.Name, word, StringComparison.OrdinalIgnoreCase));
            // Names match case-insensitively and keywords are kept as written; other backslash
            // flags are dropped. For example "\seen Work \Recent" gives Seen and ["Work"].
            if (known.Name is not null) system |= known.Flag;
            else if (!word.StartsWith('\\')) keywords.Add(word);
        }
        return (system, keywords);
    }
}
