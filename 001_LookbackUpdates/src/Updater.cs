using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lookback.Updates;

/// <summary>
/// Looks at the feed for this platform and channel, downloads the announced installer and reads
/// the release history. Everything it takes from the feed is checked against the publisher's
/// signature first. The HttpClient it is given has no timeout of its own, so every request here
/// has one.
/// </summary>
public sealed class Updater
{
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);
    /// <summary>A download fails when no byte arrives for this long.</summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly string _platform;
    private readonly string _channel;
    private readonly Version _installed;
    private readonly string _downloads;
    private readonly IReadOnlyList<string> _keys;

    /// <param name="keys">The trusted public keys; null for the built-in <see cref="UpdateFeed.TrustedKeys"/>.</param>
    public Updater(HttpClient http, Uri feedBase, string platform, string channel, Version installed,
                   string downloadFolder, IReadOnlyList<string>? keys)
    {
        _http = http;
        // Relative paths join under the base only when it ends with a slash.
        _base = feedBase.AbsoluteUri.EndsWith('/') ? feedBase : new Uri(feedBase.AbsoluteUri + "/");
        _platform = platform;
        _channel = channel;
        _installed = installed;
        _downloads = downloadFolder;
        _keys = keys ?? UpdateFeed.TrustedKeys;
    }

    /// <summary>The newer release the last check found, if any.</summary>
    public ReleaseEntry? Available { get; private set; }

    /// <summary>The signed text of <see cref="Available"/>, for the update service.</summary>
    public SignedRelease? Signed { get; private set; }

    private Uri Announcement => new(_base, $"{Uri.EscapeDataString(_channel)}/{Uri.EscapeDataString(_platform)}.json");

    private Uri HistoryFile => new(_base, $"{Uri.EscapeDataString(_channel)}/{Uri.EscapeDataString(_platform)}-history.json");

    /// <summary>
    /// One look at the feed. Throws only OperationCanceledException, for the caller's token; every
    /// other failure is a result. An unreachable feed leaves the last offer as it was.
    /// </summary>
    public async Task<CheckResult> CheckAsync(CancellationToken ct)
    {
        SignedRelease? signed;
        try
        {
            signed = await FetchAsync(Announcement, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new CheckResult(CheckStatus.Unreachable, Reason: UpdateLog.Describe(ex));
        }

        var check = signed is { Entry: not null, Signature: not null }
            ? ReleaseCheck.Validate(signed.Entry, signed.Signature, _keys, _platform, _channel, _installed)
            : new ReleaseValidation(ReleaseStatus.Malformed, Reason: "O anúncio da versão é ilegível.");

        Available = check.Status == ReleaseStatus.Valid ? check.Entry : null;
        Signed = check.Status == ReleaseStatus.Valid ? signed : null;
        switch (check.Status)
        {
            case ReleaseStatus.Valid:
                return new CheckResult(CheckStatus.Available, check.Entry);
            case ReleaseStatus.NotNewer:
                return new CheckResult(CheckStatus.LatestAnnounced, check.Entry);
            default:
                UpdateLog.Write($"anúncio rejeitado ({check.Status}): {check.Reason}");
                return new CheckResult(CheckStatus.Rejected, check.Entry, check.Reason);
        }
    }

    /// <summary>
    /// Checks the feed again, downloads the announced installer into the download folder and
    /// returns its path once its size and SHA-256 match the signed entry. Progress goes from 0 to 1.
    /// Expected failures throw <see cref="UpdateException"/>; no partial or unverified file is left.
    /// </summary>
    public async Task<string> DownloadAsync(IProgress<double> progress, CancellationToken ct)
    {
        var check = await CheckAsync(ct).ConfigureAwait(false);
        if (check.Status != CheckStatus.Available || Available is not { } entry)
        {
            throw new UpdateException(check.Status switch
            {
                CheckStatus.Unreachable => "Sem ligação ao servidor de atualizações.",
                CheckStatus.LatestAnnounced => "Não há nenhuma versão nova para descarregar.",
                _ => "A versão publicada não passou na verificação.",
            });
        }

        var source = new Uri(_base, entry.Url);
        var target = Path.Combine(_downloads, $"Lookback-{entry.Version}{Path.GetExtension(source.AbsolutePath)}");
        var partial = target + ".partial";
        Directory.CreateDirectory(_downloads);
        // Earlier downloads and leftovers go first; only the installer being fetched stays.
        foreach (var old in Directory.EnumerateFiles(_downloads))
        {
            try { File.Delete(old); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        try
        {
            progress.Report(0);
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(AnswerTimeout);
            using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, stall.Token)
                                            .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new UpdateException(string.Create(CultureInfo.InvariantCulture,
                    $"O servidor de atualizações respondeu {(int)response.StatusCode} ao pedir a versão {entry.Version}."));
            }

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            var shown = 0;
            await using (var body = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false))
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None,
                                                   81920, FileOptions.Asynchronous))
            {
                var buffer = new byte[81920];
                int read;
                // One byte past the announced size is enough to know it does not match.
                while (received <= entry.Size)
                {
                    stall.CancelAfter(StallTimeout);
                    read = await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                    if (read == 0)
                        break;
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), stall.Token).ConfigureAwait(false);
                    received += read;
                    var percent = (int)(Math.Min(received, entry.Size) * 100 / entry.Size);
                    if (percent > shown)
                    {
                        shown = percent;
                        progress.Report(percent / 100.0);
                    }
                }
            }

            if (received != entry.Size)
                throw new UpdateException("O instalador descarregado não tem o tamanho anunciado.");
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("O instalador descarregado não corresponde à versão assinada (SHA-256).");

            File.Move(partial, target, overwrite: true);
            return target;
        }
        catch (Exception ex)
        {
            try { File.Delete(partial); } catch (Exception fault) when (fault is IOException or UnauthorizedAccessException) { }
            UpdateLog.Write($"a {entry.Version} não foi descarregada: {UpdateLog.Describe(ex)}");
            throw ex switch
            {
                UpdateException => ex,
                OperationCanceledException when !ct.IsCancellationRequested =>
                    new UpdateException("A transferência parou: o servidor de atualizações deixou de responder."),
                HttpRequestException or IOException =>
                    new UpdateException($"Não foi possível descarregar a versão nova ({ex.Message})."),
                _ => ex,
            };
        }
    }

    /// <summary>
    /// The signed release history; null when the feed does not answer or the history is not
    /// signed by a trusted key. Throws OperationCanceledException for the caller's token.
    /// </summary>
    public async Task<ReleaseHistory?> HistoryAsync(CancellationToken ct)
    {
        try
        {
            var signed = await FetchAsync(HistoryFile, ct).ConfigureAwait(false);
            if (signed is not { Entry: not null, Signature: not null }
                || !ReleaseSignature.IsValid(signed.Entry, signed.Signature, _keys))
            {
                UpdateLog.Write("histórico sem assinatura válida");
                return null;
            }
            return JsonSerializer.Deserialize(signed.Entry, UpdatesJson.Default.ReleaseHistory) is { Releases: not null } history
                ? history
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            UpdateLog.Write($"histórico: {UpdateLog.Describe(ex)}");
            return null;
        }
    }

    /// <summary>
    /// A signed document of the feed; throws on no answer, timeout, an HTTP error, or JSON that
    /// does not read.
    /// </summary>
    private async Task<SignedRelease?> FetchAsync(Uri address, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(AnswerTimeout);
        using var response = await _http.GetAsync(address, deadline.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(deadline.Token).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize(text, UpdatesJson.Default.SignedRelease);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
