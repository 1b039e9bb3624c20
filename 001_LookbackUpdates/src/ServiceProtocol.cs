using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace Lookback.Updates;

/// <summary>The exchange between the installation service and the program
/// over a named pipe. Each message is one line of JSON, built with this
/// assembly's source-generated serialization. For an installation, the
/// installer follows the request line.</summary>
public static class ServiceProtocol
{
  /// <summary>The pipe name.</summary>
  public const string Pipe = "Lookback.Atualizacoes";

  /// <summary>The largest line accepted. Any longer input is not treated as a
  /// line.</summary>
  public const int MaximumRequest = 64 * 1024;

  /// <summary>The operations: instalar starts an installation, resultado asks
  /// for the latest result, and estado asks for the state.</summary>
  public const string Install = "instalar";
  public const string Result = "resultado";
  public const string State = "estado";

  public static string Line<T>(T value, JsonTypeInfo<T> type) => JsonSerializer.Serialize(value, type);

  /// <summary>The line read from the stream. Returns null if the stream ends
  /// before a line ends, or if the line exceeds MaximumRequest.</summary>
  public static async Task<string> ReadLineAsync(Stream connection, CancellationToken ct)
  {
    var bytes = new List<byte>();
    var one = new byte[1];
    // With 64 KiB already read and no newline, the result is null, as if the line never ended.
    while (bytes.Count < MaximumRequest)
    {
      // Reading one byte at a time never consumes bytes past the newline, so the installer that
      // follows a request line stays in the stream.
      if (await connection.ReadAsync(one, ct).ConfigureAwait(false) == 0) return null;
      // The newline itself is dropped. A carriage return before it would stay in the line; JSON
      // parsing treats it as whitespace.
      if (one[0] == '\n') return Encoding.UTF8.GetString([.. bytes]);
      bytes.Add(one[0]);
    }
    return null;
  }

  public static T Read<T>(string line, JsonTypeInfo<T> type) where T : class
  {
    // Empty or whitespace input, including the null from ReadLineAsync, returns null without
    // reaching the serializer.
    if (string.IsNullOrWhiteSpace(line)) return null;
    // Malformed JSON returns null. A literal null in the JSON also deserializes to null, so both
    // read as no answer.
    try { return JsonSerializer.Deserialize(line, type); }
    catch (JsonException) { return null; }
  }
}

/// <summary>The request. Entry is the signed release entry, and Signature is
/// its Base64 signature. Channel is the release channel. For an installation,
/// the installer file follows this line on the pipe.</summary>
public sealed record ServiceRequest(
    string Request, string Entry = null, string Signature = null, string Channel = null);

/// <summary>The service's answer: whether the request was accepted, the
/// reason if it was not, the last installation, and the installation in
/// progress.</summary>
public sealed record ServiceResponse(
    bool Ok, string Reason = null, InstallResult Last = null, string Installing = null);

/// <summary>The service's record of its completed installation.</summary>
public sealed record InstallResult(
    string Version, int Code, bool Installed, DateTimeOffset When);

/// <summary>An installation in progress: the version, the requesting session,
/// the installer's process id and start time, the log, and when the
/// installation began.</summary>
public sealed record PendingRequest(
    string Version, int Session, int InstallerPid, DateTime InstallerStarted, string Log,
    DateTimeOffset When);

/// <summary>Whether the service is installed and whether it is running.</summary>
public sealed record ServicePresence(bool Exists, bool Running);
