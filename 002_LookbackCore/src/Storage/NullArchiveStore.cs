namespace Lookback.Core.Storage;

/// <summary>
/// Arquivo vazio, para planear antes de o arquivo existir: nada está arquivado e nada se grava.
/// </summary>
public sealed class NullArchiveStore : IArchiveStore
{
    public StoredRef? FindBySource(string folderPath, uint uidValidity, uint uid) => null;

    public uint? GetFolderUidValidity(string folderPath) => null;

    public void RecordFolderState(string folderPath, string? delimiter, uint uidValidity) { }

    public IReadOnlyList<long> AddBatch(IReadOnlyList<NewMessage> messages) =>
        throw new InvalidOperationException("Este arquivo ainda não existe: só serve para planear.");

    public bool VerifyStored(long id, string expectedSha256) => false;
}
