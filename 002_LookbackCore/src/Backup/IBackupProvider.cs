namespace Lookback.Core.Backup;

/// <summary>
/// Um destino de backup. A decisão do que enviar fica no motor;
/// o provedor só move arquivos.
/// </summary>
public interface IBackupProvider : IAsyncDisposable
{
    /// <summary>Envia <paramref name="name"/> ao destino.</summary>
    Task UploadAsync(string name, Stream data, CancellationToken ct);

    /// <summary>Baixa <paramref name="name"/> para <paramref name="destination"/>.</summary>
    Task DownloadAsync(string name, Stream destination, CancellationToken ct);

    /// <summary>
    /// Lists the backup files currently held at the destination.
    /// </summary>
    Task<IReadOnlyList<RemoteBackupFile>> ListAsync(CancellationToken ct);

    /// <summary>Apaga o arquivo que está no destino.</summary>
    Task DeleteAsync(string name, CancellationToken ct);
}
