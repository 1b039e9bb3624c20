namespace Lookback.Core.Mail;

public interface IMailServer : IAsyncDisposable
{
    /// <summary>
    /// O servidor apaga UMA mensagem por vez (UID EXPUNGE)?
    /// </summary>
    bool SupportsSafeDelete { get; }

    /// <summary>
    /// Lists the folders, including ones that cannot be selected. Callers filter on Selectable.
    /// </summary>
    Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(CancellationToken ct);

    /// <summary>
    /// Takes a snapshot of a folder: its UIDVALIDITY and the messages it holds.
    /// </summary>
    Task<FolderSnapshot> SnapshotAsync(string folderPath, CancellationToken ct);

    /// <summary>
    /// UIDs are only meaningful together with this value for the same folder.
    /// </summary>
    Task<uint> GetUidValidityAsync(string folderPath, CancellationToken ct);

    Task<IReadOnlyList<RemoteHeader>> FetchHeadersAsync(
        string folderPath, IReadOnlyList<uint> uids, CancellationToken ct);

    Task<byte[]> FetchRawAsync(string folderPath, uint uid, CancellationToken ct);

    /// <summary>
    /// Deletes the given UIDs. Whether this is safe depends on SupportsSafeDelete.
    /// </summary>
    Task DeleteAsync(string folderPath, IReadOnlyList<uint> uids, CancellationToken ct);

    /// <summary>
    /// Mandar para a Lixeira, ou apagar de uma vez.
    /// </summary>
    Task<TrashOutcome> TrashAsync(
        string folderPath, IReadOnlyList<uint> uids, bool permanent, CancellationToken ct);

    /// <summary>
    /// Garante que a pasta de restauração exista antes do APPEND.
    /// </summary>
    Task EnsureFolderAsync(string folderPath, string delimiter, CancellationToken ct);

    /// <summary>
    /// Grava uma mensagem de volta na pasta.
    /// </summary>
    Task<AppendedMessage> AppendAsync(
        string folderPath, byte[] raw, string flags, DateTimeOffset internalDate, CancellationToken ct);
}

/// <summary>Para onde as mensagens foram de fato.</summary>
public enum TrashOutcome
{
    /// <summary>Há Lixeira: a mensagem passou por ela.</summary>
    MovedToTrash,

    /// <summary>A conta não tem Lixeira: apagada de uma vez.</summary>
    DeletedPermanently,
}
