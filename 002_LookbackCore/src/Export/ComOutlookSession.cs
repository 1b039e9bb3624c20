/*
 * Creates a PST data file through a late-bound Outlook COM session and fills it with messages.
 * CreateStore must run first: it starts Outlook, adds the store, finds its root folder by matching
 * the file path, and only then can AddMessage run. AddMessage resolves the folder path through a
 * cache keyed by the joined names, builds a mail item, and sets extra properties through the
 * item's property accessor. CloseStore detaches the store and forces collection so Outlook lets go
 * of the file, and Dispose also removes the temporary attachment files.
 */
namespace Lookback.Core.Export;

using System.Runtime.InteropServices;
using Lookback.Core.Restore;

/// <summary>Conversa com o Outlook clássico ligado ao seu perfil.</summary>
/// <remarks>
/// A automação do Outlook dispensa Interop: é um objeto COM apanhado o tempo
/// que interessa e soltado depois. Os nomes dos membros são palavras da API,
/// por isso saem de chamadas dinâmicas resolvidas na altura, e não é compilado
/// nada que o computador não tenha.
/// </remarks>
internal sealed class ComOutlookSession : IOutlookSession, IDisposable
{
    /// <summary>
    /// Each tag passed to Set is appended to this prefix to form the property's schema name.
    /// </summary>
    private const string PropTagPrefix = "http://schemas.microsoft.com/mapi/proptag/0x";
    private const int OlStoreUnicode = 3;
    private const int OlMailItem = 0;
    private const int OlByValue = 1;

    /// <summary>
    /// Caches folders by joined path key; case-insensitive to match how Folder compares existing
    /// folder names.
    /// </summary>
    private readonly Dictionary<string, object> _folders =
        new(StringComparer.OrdinalIgnoreCase);

    private dynamic? _app;
    private dynamic? _ns;
    private dynamic? _root;
    /// <summary>
    /// Full path of the PST, kept so stores can be matched against it whatever form the caller
    /// used.
    /// </summary>
    private string? _path;
    private string? _tempDir;

    public void CreateStore(string pstPath, string displayName)
    {
        if (!OperatingSystem.IsWindows())
            throw new PstExportException(
                "A exportação via Outlook só existe no Windows.");

        try
        {
            Type program = Type.GetTypeFromProgID(OutlookDetector.ProgId)
                ?? throw new PstExportException(
                    "O Outlook clássico não está instalado neste computador.");
            // The PstExportException thrown here is not a COMException, so the catch below lets it
            // pass unchanged.
            _app = Activator.CreateInstance(program)
                ?? throw new PstExportException(
                    "Não foi possível ligar ao Outlook.");

            _ns = _app.GetNamespace("MAPI");

            _path = Path.GetFullPath(pstPath);
            _ns.AddStoreEx(_path, OlStoreUnicode);

            // AddStoreEx returns nothing usable, so the new store is found again by comparing each
            // store's full file path, ignoring case, with _path.
            foreach (dynamic store in _ns.Stores)
            {
                string? file = null;
                try
                {
                    file = store.FilePath;
                }
                catch (COMException)
                {
                    // arquivos sem caminho local não têm FilePath
                }

                if (file is not null &&
                    string.Equals(Path.GetFullPath(file), _path,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _root = store.GetRootFolder();
                    break;
                }
            }

            if (_root == null)
                throw new PstExportException(
                    "O Outlook criou o ficheiro mas não o devolveu na lista de ficheiros de dados.");

            // o rótulo da conta aparece na navegação das pastas
            try
            {
                _root.Name = displayName;
            }
            catch (COMException)
            {
                // a pasta de topo pode ter nome reservado e o Outlook não o troca por outro
            }
        }
        catch (COMException ex)
        {
            throw Wrap(ex);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException until CreateStore has found the root folder.
    /// </summary>
    public void AddMessage(IReadOnlyList<string> folderPath, OutlookMail mail)
    {
        if (_root == null)
            throw new InvalidOperationException(
                "O ficheiro de dados ainda não foi criado.");

        try
        {
            dynamic folder = Folder(folderPath);
            dynamic item = folder.Items.Add(OlMailItem);

            item.Subject = mail.Subject;
            // HTML wins when present; otherwise the plain text is used, with null becoming an
            // empty body.
            if (!string.IsNullOrEmpty(mail.Html))
            {
                item.BodyFormat = 2;
                item.HTMLBody = mail.Html;
            }
            else
            {
                item.Body = mail.Text ?? string.Empty;
            }

            // To, Cc and Bcc addresses get recipient types 1, 2 and 3 respectively.
            AddRecipients(item, mail.To, 1);
            AddRecipients(item, mail.Cc, 2);
            AddRecipients(item, mail.Bcc, 3);

            // Every Set call is best effort, so one rejected property leaves the rest of the
            // message intact.
            Set(item, "0E070003", 1);
            Set(item, "00390040", mail.Received.UtcDateTime);
            Set(item, "0E060040", mail.Received.UtcDateTime);

            if (mail.From is not null)
            {
                // With no display name the sender's address is used as the name as well.
                string fromName = mail.From.Name ?? mail.From.Address;
                Set(item, "0C1A001F", fromName);
                Set(item, "0C1E001F", "SMTP");
                Set(item, "0C1F001F", mail.From.Address);
                Set(item, "0042001F", fromName);
                Set(item, "0064001F", "SMTP");
                Set(item, "0065001F", mail.From.Address);
            }

            if (mail.Headers.Length > 0)
                Set(item, "007D001F", mail.Headers);

            foreach (OutlookAttachment a in mail.Attachments)
                AddAttachment(item, a);

            // Save comes last so the properties, recipients and attachments above are stored
            // together.
            item.Save();
        }
        catch (COMException ex)
        {
            throw Wrap(ex);
        }
    }

    private static void AddRecipients(dynamic item, IReadOnlyList<OutlookAddress> list, int type)
    {
        foreach (OutlookAddress r in list)
        {
            dynamic rcpt = item.Recipients.Add(r.Address);
            rcpt.Type = type;
        }
    }

    /// <summary>
    /// Swallows COMException, so a tag Outlook refuses is simply skipped.
    /// </summary>
    private static void Set(dynamic item, string tag, object value)
    {
        try
        {
            item.PropertyAccessor.SetProperty(PropTagPrefix + tag, value);
        }
        catch (COMException)
        {
            // propriedade recusada pelo Outlook: a mensagem segue sem ela
        }
    }

    private void AddAttachment(dynamic item, OutlookAttachment a)
    {
        // The temporary root is created once per session and reused; it is only deleted in
        // Dispose.
        if (_tempDir is null)
            _tempDir = Directory.CreateDirectory(Path.Combine(
                Path.GetTempPath(), $"lookback-pst-{Guid.NewGuid():N}")).FullName;
        // um diretório por anexo para que nomes iguais não colidam
        string dir = Directory.CreateDirectory(Path.Combine(
            _tempDir, Guid.NewGuid().ToString("N"))).FullName;
        // Attachments.Add takes a file path, so the bytes are written to disk first under a name
        // sanitized to at most 120 characters.
        string file = Path.Combine(dir, EmlExporter.Sanitize(a.FileName, 120));
        File.WriteAllBytes(file, a.Content);

        dynamic att = item.Attachments.Add(file, OlByValue);
        // The inline reference is only set when a content id exists, and a refusal leaves a normal
        // attachment.
        if (!string.IsNullOrEmpty(a.ContentId))
        {
            try
            {
                att.PropertyAccessor.SetProperty(PropTagPrefix + "3712001F", a.ContentId);
                att.PropertyAccessor.SetProperty(PropTagPrefix + "7FFE000B", true);
            }
            catch (COMException)
            {
                // o Outlook pode recusar a referência inline
            }
        }
    }

    private dynamic Folder(IReadOnlyList<string> path)
    {
        dynamic current = _root!;
        string key = string.Empty;
        foreach (string name in path)
        {
            key += '\u001f' + name;
            if (_folders.TryGetValue(key, out object? cached))
            {
                current = cached;
                continue;
            }

            object? found = null;
            foreach (dynamic f in current.Folders)
            {
                if (string.Equals((string)f.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    found = f;
                    break;
                }
            }

            if (found == null)
                found = current.Folders.Add(name);
            _folders[key] = found!;
            current = found!;
        }
        return current;
    }

    public void CloseStore()
    {
        // Returns early when nothing was opened or the store was already closed, so repeated calls
        // are harmless.
        if (_ns == null || _root == null) return;
        try
        {
            _ns.RemoveStore(_root);
        }
        catch (COMException)
        {
            // o ficheiro já pode ter sido retirado do perfil
        }

        _root = null;
        // Cached folders belong to the removed store, so they are dropped with it.
        _folders.Clear();
        ReleaseAll();
    }

    // o Outlook mantém o ficheiro em uso até os objetos COM serem libertados
    private void ReleaseAll()
    {
        // Collecting and then waiting for finalizers lets the released COM wrappers actually let
        // go of the file.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    public void Dispose()
    {
        CloseStore();
        _ns = null;
        _app = null;
        // Deleting the temporary directory is best effort; any failure is ignored.
        if (_tempDir is not null)
            try { Directory.Delete(_tempDir, true); } catch (Exception) { }
    }

    /// <summary>
    /// The trimmed COM message is kept in the text, and the original exception is kept as the inner
    /// one.
    /// </summary>
    private static PstExportException Wrap(COMException ex)
        => new($"O Outlook recusou a operação: {ex.Message.Trim()}", ex);
}
