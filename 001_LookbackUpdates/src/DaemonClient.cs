/*
 * Talks to a privileged local service over a Unix domain socket, and connects only when the socket
 * file exists and the trust check passes. Each call opens its own connection through ConnectAsync,
 * writes one JSON request line, reads one JSON reply line and then disposes the stream. Installing
 * has a second phase on the same connection: the installer bytes are streamed only after the first
 * reply is Ok, and then a final reply is read. I/O errors, socket errors, access errors and
 * timeouts make a call return null rather than throw.
 */
namespace Lookback.Updates;

using System.Net.Sockets;
using System.Text;

public sealed class DaemonClient
{
    /// <summary>
    /// Limits only the connect step; answers have their own, longer deadlines.
    /// </summary>
    private const int ConnectTimeoutMs = 3000;
    /// <summary>
    /// One deadline for the whole install exchange, including the upload of the installer, so a
    /// large file must finish within three minutes.
    /// </summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(3);
    private readonly string _socket;
    private readonly Func<bool> _trusted;

    /// <summary>
    /// By default the trust check requires both the socket and the service folder to be owned by
    /// uid 0.
    /// </summary>
    public DaemonClient() : this(MacService.Socket, static () => OwnedByRoot()) { }

    // Para o teste: o socket e a verificação de confiança podem ser outros.
    internal DaemonClient(string socket, Func<bool> trusted)
    {
        _socket = socket;
        _trusted = trusted;
    }

    /// <summary>
    /// Pede ao serviço que instale uma versão assinada e, se ele aceitar, envia-lhe o
    /// instalador.
    /// </summary>
    public async Task<ServiceResponse?> InstallAsync(
        SignedRelease signed,
        string channel,
        string installer,
        CancellationToken ct = default)
    {
        // Null means the socket is missing, the trust check failed, or the connection failed
        // within the connect timeout.
        var stream = await ConnectAsync(ct).ConfigureAwait(false);
        if (stream is null)
            return null;

        // Disposing the stream also closes the socket, because ConnectAsync creates it with
        // ownsSocket set to true.
        await using var disposal = stream.ConfigureAwait(false);

        try
        {
            // Linked to the caller's token, so either the caller's cancellation or the timeout
            // stops the exchange.
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(AnswerTimeout);

            var request = new ServiceRequest(ServiceProtocol.Install, signed.Entry, signed.Signature, channel);
            await stream.WriteAsync(
                Encoding.UTF8.GetBytes(ServiceProtocol.Line(request, UpdatesJson.Default.ServiceRequest) + "\n"),
                wait.Token).ConfigureAwait(false);

            var first = ServiceProtocol.Read(
                await ServiceProtocol.ReadLineAsync(stream, wait.Token).ConfigureAwait(false),
                UpdatesJson.Default.ServiceResponse);
            // A refusal or an unreadable reply is returned as it is, and the installer is never
            // opened or sent.
            if (first is null || !first.Ok)
                return first;

            var payload = new FileStream(
                installer,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 80 * 1024,
                FileOptions.Asynchronous);

            await using (payload.ConfigureAwait(false))
            {
                await payload.CopyToAsync(stream, wait.Token).ConfigureAwait(false);
            }

            // Flushed before the final read, so the service has all the bytes before it is
            // expected to answer.
            await stream.FlushAsync(wait.Token).ConfigureAwait(false);

            return ServiceProtocol.Read(
                await ServiceProtocol.ReadLineAsync(stream, wait.Token).ConfigureAwait(false),
                UpdatesJson.Default.ServiceResponse);
        }
        catch (Exception fault) when (fault is IOException or OperationCanceledException or UnauthorizedAccessException or SocketException)
        {
            UpdateLog.Write("o serviço não respondeu: " + UpdateLog.Describe(fault));
            return null;
        }
    }

    /// <summary>Faz uma pergunta ao serviço e devolve a resposta.</summary>
    public async Task<ServiceResponse?> AskAsync(string question, CancellationToken ct = default)
    {
        var stream = await ConnectAsync(ct).ConfigureAwait(false);
        if (stream is null)
        {
            return null;
        }

        await using var disposal = stream.ConfigureAwait(false);

        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Questions get ten seconds in total for writing the request and reading the answer.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));

            var line = ServiceProtocol.Line(new ServiceRequest(question, null, null, null), UpdatesJson.Default.ServiceRequest);
            await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), deadline.Token).ConfigureAwait(false);

            return ServiceProtocol.Read(
                await ServiceProtocol.ReadLineAsync(stream, deadline.Token).ConfigureAwait(false),
                UpdatesJson.Default.ServiceResponse);
        }
        catch (Exception fault) when (fault is IOException or OperationCanceledException or UnauthorizedAccessException or SocketException)
        {
            return null;
        }
    }

    /// <summary>Se o serviço está instalado e se o seu socket existe.</summary>
    public static ServicePresence Presence() =>
        new(
            File.Exists(MacService.Plist),
            File.Exists(MacService.Socket));

    /// <summary>O socket e a pasta do serviço pertencem ao administrador.</summary>
    private static bool OwnedByRoot() =>
        MacService.OwnerOf(MacService.Socket) == 0 && MacService.OwnerOf(MacService.Folder) == 0;

    /// <summary>Liga-se ao socket do serviço, só se ele existir e for de confiança.</summary>
    private async Task<Stream?> ConnectAsync(CancellationToken ct)
    {
        // Checked on every call, so a socket that is replaced or changes owner after construction
        // is caught before connecting.
        if (!File.Exists(_socket) || !_trusted())
        {
            return null;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(ConnectTimeoutMs);

            await socket.ConnectAsync(new UnixDomainSocketEndPoint(_socket), deadline.Token)
                .ConfigureAwait(false);

            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (Exception fault) when (fault is SocketException or IOException or OperationCanceledException)
        {
            // The stream was never created, so the socket must be released here.
            socket.Dispose();
            return null;
        }
    }
}
