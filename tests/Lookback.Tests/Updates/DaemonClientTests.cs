/*
 * Tests DaemonClient by binding a Unix domain socket in a folder made for each test and running
 * the service side of one connection on a background task. Each test calls Serve before the
 * client, so the socket is already bound and listening when the client connects. The test then
 * awaits the served task, so an assertion that fails inside the service lambda also fails the
 * test. Both sides exchange newline-ended JSON lines through ServiceProtocol, and Dispose deletes
 * the folder.
 */
using System.Net.Sockets;
using System.Text;
using Lookback.Updates;
using Xunit;

namespace Lookback.Tests.Updates;

/// <summary>DaemonClient against a Unix socket served here in place of the root service.</summary>
public sealed class DaemonClientTests : IDisposable
{
    /// <summary>
    /// LOOKBACK_TEST_DIR, when set, replaces the temp root; the eight-character GUID prefix gives
    /// each test instance its own folder and so its own socket file.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(
        Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR") ?? Path.GetTempPath(), "d" + Guid.NewGuid().ToString("N")[..8])).FullName;

    private string Socket => Path.Combine(_folder, "s.sock");

    /// <summary>
    /// The recursive delete also removes the socket file that Bind leaves behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>Accepts one connection and runs the service side of it.</summary>
    private Task Serve(Func<Stream, Task> service)
    {
        // Bind and Listen run before Task.Run returns, so a client that connects right after Serve
        // finds a listener ready.
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(Socket));
        listener.Listen();
        return Task.Run(async () =>
        {
            // Disposal runs stream, then connection, then listener, which closes the client's end
            // once the service lambda returns.
            using (listener)
            using (var connection = await listener.AcceptAsync())
            await using (var stream = new NetworkStream(connection))
                await service(stream);
        });
    }

    /// <summary>
    /// The trailing newline ends the line that the client reads as one response.
    /// </summary>
    private static Task Answer(Stream stream, ServiceResponse response) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(ServiceProtocol.Line(response, UpdatesJson.Default.ServiceResponse) + "\n")).AsTask();

    private static async Task<ServiceRequest> Request(Stream stream) =>
        ServiceProtocol.Read(await ServiceProtocol.ReadLineAsync(stream, default), UpdatesJson.Default.ServiceRequest);

    [Fact]
    public async Task Ask_ReturnsTheServiceAnswer()
    {
        var served = Serve(async s =>
        {
            Assert.Equal("estado", (await Request(s)).Request);
            await Answer(s, new ServiceResponse(true, Installing: "2.0.0"));
        });
        var answer = await new DaemonClient(Socket, () => true).AskAsync("estado");
        await served;
        Assert.Equal("2.0.0", answer!.Installing);
    }

    [Fact]
    public async Task Install_SendsRequestThenInstaller()
    {
        var installer = Path.Combine(_folder, "x.pkg");
        File.WriteAllBytes(installer, new byte[200_000]);
        byte[]? received = null;
        var served = Serve(async s =>
        {
            var request = await Request(s);
            // The tuple compares all four request fields in one assertion.
            Assert.Equal(("instalar", "{\"version\":\"2.0.0\"}", "c2ln", "estavel"),
                         (request.Request, request.Entry, request.Signature, request.Channel));
            // The order is request, acceptance, raw installer bytes, then a final answer;
            // ReadExactlyAsync throws if the stream ends before all 200,000 bytes arrive.
            await Answer(s, new ServiceResponse(true));
            received = new byte[200_000];
            await s.ReadExactlyAsync(received);
            await Answer(s, new ServiceResponse(true, Installing: "2.0.0"));
        });
        var answer = await new DaemonClient(Socket, () => true)
            .InstallAsync(new SignedRelease("{\"version\":\"2.0.0\"}", "c2ln"), "estavel", installer);
        await served;
        Assert.Equal("2.0.0", answer!.Installing);
        Assert.Equal(new byte[200_000], received);
    }

    [Fact]
    public async Task Install_Refused_SendsNoInstaller()
    {
        // Starting at -1 separates a read that was never reached from a read that hit end of
        // stream.
        var extra = -1;
        var served = Serve(async s =>
        {
            await Request(s);
            await Answer(s, new ServiceResponse(false, "versão antiga"));
            // ReadAsync returns 0 only at end of stream, so 0 means the client closed the
            // connection after the refusal without sending a byte.
            extra = await s.ReadAsync(new byte[1]);
        });
        var answer = await new DaemonClient(Socket, () => true)
            .InstallAsync(new SignedRelease("{}", "c2ln"), "estavel", Path.Combine(_folder, "absent.pkg"));
        await served;
        Assert.Equal("versão antiga", answer!.Reason);
        Assert.Equal(0, extra);
    }

    [Fact]
    public async Task UntrustedSocket_IsNeverAsked()
    {
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        using (listener)
        {
            listener.Bind(new UnixDomainSocketEndPoint(Socket));
            listener.Listen();
            // The listener never accepts; with the predicate returning false, AskAsync yields
            // null.
            Assert.Null(await new DaemonClient(Socket, () => false).AskAsync("estado"));
        }
    }
}
