using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lookback.Updates;

/// <summary>The client side of the installation service. The program hands
/// the signed release and its installer to the service.<para/>
/// After connecting, the client checks the server. The pipe's server must be
/// in session 0, and its process must be the service's process. This defeats
/// a squatter on the pipe name. The client only connects and does not start
/// the service.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ServiceClient
{
  const int ConnectTimeoutMs = 3000;

  /// <summary>Asks the service to install the signed release and then sends
  /// the installer. Returns null if there is no service, if the service is not
  /// attested, or if it does not answer.</summary>
  public static async Task<ServiceResponse> InstallAsync(
      SignedRelease signed, string channel, string installer, CancellationToken ct = default)
  {
    using var pipe = await ConnectAsync(ct).ConfigureAwait(false);
    if (pipe is null) return null;

    // The wait for the service's answer is bounded by AnswerTimeout.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // The three-minute limit covers the request, the installer copy and both answers together, not
    // each step separately.
    timeout.CancelAfter(AnswerTimeout);
    try
    {
      // The request is a single line.
      var request = new ServiceRequest(ServiceProtocol.Install, signed.Entry, signed.Signature, channel);
      // The newline ends the request line; ReadLineAsync on the other end needs it. The serialized
      // JSON must not contain a raw newline itself.
      await pipe.WriteAsync(Encoding.UTF8.GetBytes(ServiceProtocol.Line(request, UpdatesJson.Default.ServiceRequest) + "\n"), timeout.Token).ConfigureAwait(false);
      var first = ServiceProtocol.Read(await ServiceProtocol.ReadLineAsync(pipe, timeout.Token).ConfigureAwait(false), UpdatesJson.Default.ServiceResponse);
      if (first is null) return null; // no answer, or an unreadable one
      // A declined request returns before any installer bytes are sent, so the service never reads
      // a file it refused.
      if (!first.Ok) return first; // declined, final

      // The installer goes next, and then the service's answer, on the same pipe.
      var file = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
      await using (file.ConfigureAwait(false))
        await file.CopyToAsync(pipe, timeout.Token).ConfigureAwait(false);
      // The flush ensures the whole installer has been written before waiting for the final
      // answer.
      await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);

      // A null here means the installer was sent but no readable answer came back.
      return ServiceProtocol.Read(await ServiceProtocol.ReadLineAsync(pipe, timeout.Token).ConfigureAwait(false), UpdatesJson.Default.ServiceResponse);
    }
    catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException)
    {
      // Cancellation by the caller's token also lands here and returns null instead of throwing.
      return null; // the service fell silent or misbehaved
    }
  }

  /// <summary>Sends a question to the service, such as the result or the
  /// state. Returns null if there is no service, if the service is not
  /// attested, or if it stays silent.</summary>
  public static async Task<ServiceResponse> AskAsync(string question, CancellationToken ct = default)
  {
    using var pipe = await ConnectAsync(ct).ConfigureAwait(false);
    if (pipe is null) return null;
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // Questions get ten seconds, far less than an installation, since the service answers them
    // without running an installer.
    timeout.CancelAfter(TimeSpan.FromSeconds(10));
    try
    {
      var request = new ServiceRequest(question, null, null, null);
      await pipe.WriteAsync(Encoding.UTF8.GetBytes(ServiceProtocol.Line(request, UpdatesJson.Default.ServiceRequest) + "\n"), timeout.Token).ConfigureAwait(false);
      return ServiceProtocol.Read(await ServiceProtocol.ReadLineAsync(pipe, timeout.Token).ConfigureAwait(false), UpdatesJson.Default.ServiceResponse);
    }
    catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException)
    { return null; } // the service fell silent or misbehaved
  }

  /// <summary>Whether the installation service is installed on the machine
  /// and whether it is running.</summary>
  public static (bool Exists, bool Running)? ServiceState() => Win32Service.ServiceState("LookbackAtualizacoes");

  private static async Task<Stream> ConnectAsync(CancellationToken ct)
  {
    // Identification lets the server learn who the client is but not act as the client.
    var pipe = new NamedPipeClientStream(".", ServiceProtocol.Pipe,
                                         PipeDirection.InOut, PipeOptions.Asynchronous,
                                         TokenImpersonationLevel.Identification);
    try
    {
      // ConnectAsync throws TimeoutException after three seconds if no server is listening; that
      // case is caught below and becomes null.
      await pipe.ConnectAsync(ConnectTimeoutMs, ct).ConfigureAwait(false);
      // The server must be in session 0 and must be the service's own process.
      if (Win32Service.ServerSession(pipe.SafePipeHandle) == 0
          && Win32Service.ServiceProcess("LookbackAtualizacoes") is { } pid
          && Win32Service.ServerProcess(pipe.SafePipeHandle) == pid)
        return pipe;
      // The pipe is disposed here because the caller only receives streams that passed the check.
      await pipe.DisposeAsync().ConfigureAwait(false); return null; // a squatter, or a server in another session
    }
    catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or OperationCanceledException)
    {
      await pipe.DisposeAsync().ConfigureAwait(false); return null; // no service, an unattested service, or a service that is too slow
    }
  }

  /// <summary>How long to wait for the service's answer to an installation.</summary>
  static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(3);
}
