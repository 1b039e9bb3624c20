namespace Lookback.Core.Backup;

/// <summary>Arquivo aberto no compartilhamento.</summary>
internal interface ISmbFileHandle : IDisposable
{
    /// <summary>
    /// Size of the open file in bytes.
    /// </summary>
    long Length { get; }

    /// <summary>Lê até <paramref name="count"/> bytes: o servidor pode devolver menos que o pedido.</summary>
    int Read(long offset, byte[] buffer, int count);

    /// <summary>
    /// Writes count bytes from buffer at the given offset.
    /// </summary>
    void Write(long offset, byte[] buffer, int count);
}
