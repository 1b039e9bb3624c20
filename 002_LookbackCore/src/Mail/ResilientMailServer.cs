using System.Net.Sockets;
using MailKit.Net.Imap;

namespace Lookback.Core.Mail;

/// <summary>
/// Cobre o servidor real com reconexão e nova tentativa em qualquer operação. A clonagem
/// e a eliminação de uma caixa podem durar minutos; o servidor pode cortar a ligação a
/// meio de uma página, e nesse caso o worker volta a ligar, repete o passo e segue. (Sem
/// isto, uma ligação caída no meio de uma varredura deixava a caixa por contar para sempre.)
/// </summary>
public sealed class ResilientMailServer : IMailServer
{
    private readonly Func<CancellationToken, Task<IMailServer>> _connect;
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseDelay;
    private IMailServer _inner;
    private bool _disposed;

    private ResilientMailServer(IMailServer inner, Func<CancellationToken, Task<IMailServer>> connect,
        int maxAttempts, TimeSpan baseDelay)
    {
        _inner = inner;
        _connect = connect;
        // At least one attempt even if 0 or a negative count is passed.
        _maxAttempts = Math.Max(1, maxAttempts);
        _baseDelay = baseDelay;
    }

    /// <summary>Quantas vezes teve de voltar a ligar (para o log do trabalho).</summary>
    public int Reconnects { get; private set; }

    public static async Task<ResilientMailServer> ConnectAsync(
        Func<CancellationToken, Task<IMailServer>> connect, int maxAttempts = 4,
        TimeSpan? baseDelay = null, CancellationToken ct = default)
        => new(await connect(ct), connect, maxAttempts, baseDelay ?? TimeSpan.FromSeconds(2));

    /// <summary>
    /// Read from whichever connection is current, so it follows reconnects.
    /// </summary>
    public bool SupportsSafeDelete => _inner.SupportsSafeDelete;

    public Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(CancellationToken ct)
        => WithRetryAsync(s => s.ListFoldersAsync(ct), ct);

    public Task<FolderSnapshot> SnapshotAsync(string folderPath, CancellationToken ct)
        => WithRetryAsync(s => s.SnapshotAsync(folderPath, ct), ct);

    public Task<uint> GetUidValidityAsync(string folderPath, CancellationToken ct)
        => WithRetryAsync(s => s.GetUidValidityAsync(folderPath, ct), ct);

    public Task<IReadOnlyList<RemoteHeader>> FetchHeadersAsync(string folderPath, IReadOnlyList<uint> uids, CancellationToken ct)
        => WithRetryAsync(s => s.FetchHeadersAsync(folderPath, uids, ct), ct);

    public Task<byte[]> FetchRawAsync(string folderPath, uint uid, CancellationToken ct)
        => WithRetryAsync(s => s.FetchRawAsync(folderPath, uid, ct), ct);

    public Task EnsureFolderAsync(string folderPath, string? delimiter, CancellationToken ct)
        => WithRetryAsync(async s => { await s.EnsureFolderAsync(folderPath, delimiter, ct); return 0; }, ct);

    public async Task DeleteAsync(string folderPath, IReadOnlyList<uint> uids, CancellationToken ct)
    {
        // A eliminação NUNCA se repete de forma cega: um corte a meio pode já ter
        // apagado parte do lote (ou nem ter chegado). Por isso: voltar a ligar, não
        // repetir e NUNCA dar o lote por confirmado. As cópias ficam no arquivo.
        try
        {
            // No retry here: a repeat could act on a batch already partly removed.
            await _inner.DeleteAsync(folderPath, uids, ct);
        }
        catch (Exception ex) when (IsConnectionLoss(ex) && !ct.IsCancellationRequested)
        {
            // Reconnect first so later calls on this wrapper get a live connection, then still
            // report the delete as unconfirmed.
            await ReconnectAsync(ct, ex);
            throw new IOException(
                "A ligação ao servidor caiu ao apagar; não se sabe se o pedido chegou a ser executado. " +
                "As cópias ficam no arquivo e nada mais foi apagado. Volte a arquivar para continuar.",
                ex);
        }
    }

    public async Task<TrashOutcome> TrashAsync(string folderPath, IReadOnlyList<uint> uids, bool permanent, CancellationToken ct)
    {
        // Como no DeleteAsync: o lote pode já estar no caixote (ou só em parte, num corte
        // a meio), por isso não se repete.
        try
        {
            return await _inner.TrashAsync(folderPath, uids, permanent, ct);
        }
        catch (Exception ex) when (IsConnectionLoss(ex) && !ct.IsCancellationRequested)
        {
            await ReconnectAsync(ct, ex);
            throw new IOException(
                "A ligação ao servidor caiu ao apagar; não se sabe se o pedido chegou a ser executado. " +
                "Atualize a lista e confirme.", ex);
        }
    }

    public async Task<AppendedMessage> AppendAsync(string folderPath, byte[] raw, string? flags, DateTimeOffset internalDate, CancellationToken ct)
    {
        // IMAP não tem "idempotency key": um corte depois de o servidor gravar mas antes
        // da resposta criaria um duplicado se a mensagem se repetisse.
        try
        {
            return await _inner.AppendAsync(folderPath, raw, flags, internalDate, ct);
        }
        catch (Exception ex) when (IsConnectionLoss(ex) && !ct.IsCancellationRequested)
        {
            await ReconnectAsync(ct, ex);
            throw new IOException(
                "A ligação ao servidor caiu ao restaurar; esta mensagem pode ou não ter sido restaurada.",
                ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Set before disposing so a reconnect racing with disposal refuses to open a new
        // connection.
        _disposed = true;
        await _inner.DisposeAsync();
    }

    private async Task<T> WithRetryAsync<T>(Func<IMailServer, Task<T>> op, CancellationToken ct)
    {
        // With maxAttempts 4, attempts 1 to 3 reconnect on connection loss; the 4th failure,
        // cancellation or any other error propagates unchanged.
        for (var attempt = 1; ; attempt++)
        {
            // Checked before each attempt so cancellation during a reconnect wait isn't followed
            // by another server call.
            ct.ThrowIfCancellationRequested();
            try { return await op(_inner); }
            catch (Exception ex) when (IsConnectionLoss(ex) && !ct.IsCancellationRequested && attempt < _maxAttempts)
            {
                await ReconnectAsync(ct, ex, attempt);
            }
        }
    }

    private async Task ReconnectAsync(CancellationToken ct, Exception cause, int attempt = 1)
    {
        if (_disposed)
            throw cause is OperationCanceledException
                ? cause : new ObjectDisposedException(nameof(ResilientMailServer));
        // Disposal errors from the dead connection are ignored; the connect below replaces it
        // anyway.
        try { await _inner.DisposeAsync(); } catch { /* a ligação já está morta; fechar não interessa */ }

        // Exponential backoff capped at 30 s: with a 2 s base, attempts 1, 2, 3 wait 2, 4, 8 s.
        var delay = TimeSpan.FromMilliseconds(Math.Min(30_000, _baseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1)));
        // O próprio restabelecimento pode falhar (rede a meio  /  servidor a reiniciar).
        for (var tries = 0; ; tries++)
        {
            // A zero base delay skips waiting entirely.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, ct);
            try
            {
                _inner = await _connect(ct);
                Reconnects++;
                return;
            }
            catch (Exception ex) when (IsConnectionLoss(ex) && !ct.IsCancellationRequested && tries < _maxAttempts - 1)
            {
                delay = TimeSpan.FromMilliseconds(Math.Min(30_000, Math.Max(1, delay.TotalMilliseconds) * 2));
            }
        }
    }

    /// <summary>Reconhece uma queda da ligação (e não, por exemplo, um comando rejeitado pelo servidor).</summary>
    internal static bool IsConnectionLoss(Exception ex) => ex switch
    {
        OperationCanceledException => false,
        AggregateException agg => agg.InnerException is { } inner && IsConnectionLoss(inner),
        IOException => true,
        SocketException => true,
        TimeoutException => true,
        ObjectDisposedException => true,
        // Um cliente que perdeu a ligação sem erro de socket também conta como queda.
        ImapProtocolException => true,
        MailKit.ServiceNotConnectedException => true,
        MailKit.ServiceNotAuthenticatedException => true,
        _ => false,
    };
}
