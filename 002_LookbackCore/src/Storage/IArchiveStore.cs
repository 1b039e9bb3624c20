namespace Lookback.Core.Storage;

/// <summary>
/// O que o <see cref="Lookback.Core.Archiving.ArchiveEngine"/> grava, como interface para
/// poder testar com dublê em memória.
/// </summary>
public interface IArchiveStore
{
    /// <summary>
    /// A message is identified by folder, UIDVALIDITY and UID together. Returns null if it is not
    /// archived.
    /// </summary>
    StoredRef? FindBySource(string folderPath, uint uidValidity, uint uid);

    /// <summary>
    /// Returns null when the folder has never been recorded.
    /// </summary>
    uint? GetFolderUidValidity(string folderPath);

    /// <summary>
    /// Records the folder's delimiter and current UIDVALIDITY.
    /// </summary>
    void RecordFolderState(string folderPath, string? delimiter, uint uidValidity);

    /// <summary>
    /// Stores a batch of messages and returns one id per stored message.
    /// </summary>
    IReadOnlyList<long> AddBatch(IReadOnlyList<NewMessage> messages);

    /// <summary>
    /// O hash confere com o gravado?
    /// </summary>
    bool VerifyStored(long id, string expectedSha256);
}
