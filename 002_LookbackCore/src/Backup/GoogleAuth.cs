using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Lookback.Core.Mail;

namespace Lookback.Core.Backup;

// Authentication against Google — the OAuth 2.0 "device" flow.
//
// It is the flow Google documents for devices that have no browser of their own: the app opens one URL and waits,
// the user finishes on whatever machine has a browser. Nothing here handles passwords, and nothing handles a
// reply address — Google calls back to itself.
//
// The request still names a "client_secret" parameter because Google's token endpoint expects one.

/// <summary>A sign-in that is waiting for the person at the other end to finish at the verification page.</summary>
public sealed record GoogleDeviceFlow(string ClientId, string ClientSecret, string DeviceCode,
                                       DeviceCodeInfo Info, TimeSpan Interval, DateTimeOffset ExpiresAt);

/// <summary>The result of a finished sign-in: who it was, and the serialized grant behind <paramref name="TokenBlob" />.</summary>
public sealed record GoogleSignInResult(string Name, string? Email, string TokenBlob);

/// <summary>A short-lived Google token and its expiry. <see cref="UpdatedTokenBlob" /> is set when a fresh one was minted.</summary>
public sealed record GoogleToken(string AccessToken, DateTimeOffset ExpiresAt, string? UpdatedTokenBlob);

public sealed class GoogleAuth : IGoogleAuth
{
    /// <summary>Only the files Lookback created, or was given an id to reach. Not the whole Drive.</summary>
    public const string Scope = "https://www.googleapis.com/auth/drive.file";

    private const string DeviceUrl = "https://oauth2.googleapis.com/device/code";
    private const string TokenUrl = "https://oauth2.googleapis.com/token";
    private const string AboutUrl = "https://www.googleapis.com/drive/v3/about?fields=user(displayName,emailAddress)";

    // HttpClient is thread-safe and expensive to create, so the default instance is shared.
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly HttpClient _http;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public GoogleAuth() : this(SharedHttp, null) { }
    /// <summary>
    /// The delay is injectable so tests can run the poll loop without real waits; when none is
    /// given it is Task.Delay, which honours the token.
    /// </summary>
    internal GoogleAuth(HttpClient http, Func<TimeSpan, CancellationToken, Task>? delay) { _http = http; _delay = delay ?? Task.Delay; }

    /// <summary>
    /// Step one: ask Google for a device code. Returns immediately and no browser is involved; the long part
    /// (<see cref="CompleteSignInAsync" />) is a separate call.
    /// </summary>
    public async Task<GoogleDeviceFlow> StartSignInAsync(string clientId, string clientSecret, CancellationToken ct)
    {
        using var resp = await PostForm(DeviceUrl, new()
        {
            ["client_id"] = clientId,
            ["scope"] = Scope,
        }, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new CloudBackupException(
                "A Google recusou o pedido de início de sessão. Confirme o client_id (tem de ser do tipo «TVs e dispositivos de entrada limitada»).",
                resp.StatusCode);

        var device = JsonSerializer.Deserialize<DeviceResponse>(body);
        if (device?.DeviceCode is null || device.UserCode is null || device.VerificationUrl is null)
            throw new CloudBackupException("Resposta inesperada da Google ao iniciar a sessão.");

        var message = $"Abra {device.VerificationUrl} e introduza o código {device.UserCode}.";
        return new GoogleDeviceFlow(clientId, clientSecret, device.DeviceCode,
            new DeviceCodeInfo(device.UserCode, device.VerificationUrl, message),
            TimeSpan.FromSeconds(device.Interval > 0 ? device.Interval : 5),
            DateTimeOffset.UtcNow.AddSeconds(device.ExpiresIn > 0 ? device.ExpiresIn : 1800));
    }

    /// <summary>
    /// Step two: poll Google's token endpoint at the server's own pace until the person has authorised, and
    /// return who it is together with the serialized grant. Loops until authorised, until Google says to stop,
    /// or until the code expires; the wait between attempts is the interval Google returned, and is lengthened
    /// if Google asks for it.
    /// </summary>
    public async Task<GoogleSignInResult> CompleteSignInAsync(GoogleDeviceFlow flow, CancellationToken ct)
    {
        var interval = flow.Interval;
        while (true)
        {
            // Checked before the wait as well as on every loop, so a flow that already expired
            // fails at once instead of after one more interval.
            if (DateTimeOffset.UtcNow >= flow.ExpiresAt)
                throw new CloudBackupException("O código expirou antes de concluir o início de sessão. Tente de novo.");
            await _delay(interval, ct);

            using var resp = await PostForm(TokenUrl, new()
            {
                ["client_id"] = flow.ClientId,
                ["client_secret"] = flow.ClientSecret,
                ["device_code"] = flow.DeviceCode,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            }, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // A body with no JSON object still yields an empty response, so an unknown reply falls
            // to the default case instead of a null dereference; a body that is not JSON at all
            // throws JsonException out of the poll.
            var token = JsonSerializer.Deserialize<TokenResponse>(body) ?? new TokenResponse();

            if (resp.IsSuccessStatusCode && token.AccessToken is not null)
            {
                // The refresh token is what gets stored; without one the grant could not mint
                // access tokens later, so success without it is treated as failure rather than
                // saved.
                if (string.IsNullOrEmpty(token.RefreshToken))
                    throw new CloudBackupException(
                        "A Google não devolveu autorização duradoura. Tente iniciar a sessão de novo.");
                var (name, email) = await WhoAmI(token.AccessToken, ct);
                // Display name wins over email, and a fixed label is used when WhoAmI got neither;
                // the blob holds the client id and secret as well so AcquireTokenAsync needs
                // nothing else.
                return new GoogleSignInResult(name ?? email ?? "Google Drive", email, Pack(flow.ClientId, flow.ClientSecret, token.RefreshToken));
            }

            switch (token.Error)
            {
                case "slow_down":                       // asked to back off — honour it rather than hammering on
                    // The lengthening accumulates: an interval of 5 seconds becomes 10, then 15,
                    // and never shrinks back for the rest of this flow.
                    interval += TimeSpan.FromSeconds(5);
                    continue;
                case "access_denied":
                    throw new CloudBackupException("O acesso foi recusado na página da Google.");
                case "expired_token":
                    throw new CloudBackupException("O código expirou antes de concluir o início de sessão. Tente de novo.");
                case "invalid_client":
                    throw new CloudBackupException("O client_id ou o client_secret estão errados.");
                case "authorization_pending":
                    // Pending is the normal answer until the person finishes, so it loops with the
                    // interval unchanged.
                    continue;
                default:
                    // Falls back to the numeric status when the body carried no error field, for
                    // example "(502)".
                    throw new CloudBackupException("A Google recusou o início de sessão (" + (token.Error ?? ((int)resp.StatusCode).ToString()) + ").");
            }
        }
    }

    /// <summary>Mints an access token from the refresh one inside <paramref name="tokenBlob" />, returning it and its expiry.</summary>
    /// <remarks>
    /// <see cref="GoogleToken.UpdatedTokenBlob" /> is set only when Google handed back a different refresh token, in
    /// which case the caller must write the new blob back.
    /// </remarks>
    public async Task<GoogleToken> AcquireTokenAsync(string tokenBlob, CancellationToken ct)
    {
        var creds = Unpack(tokenBlob);
        using var resp = await PostForm(TokenUrl, new()
        {
            ["client_id"] = creds.ClientId,
            ["client_secret"] = creds.ClientSecret,
            ["refresh_token"] = creds.RefreshToken,
            ["grant_type"] = "refresh_token",
        }, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        var token = JsonSerializer.Deserialize<TokenResponse>(body) ?? new TokenResponse();
        if (!resp.IsSuccessStatusCode || token.AccessToken is null)
        {
            // invalid_grant means the stored grant itself is no longer usable, so only signing in
            // again recovers; other failures may be transient.
            if (token.Error == "invalid_grant")
                throw new CloudBackupException("A sessão no Google Drive expirou ou foi revogada. Inicie sessão de novo.", resp.StatusCode);
            if (token.Error == "invalid_client")
                throw new CloudBackupException("O client_id ou o client_secret do Google já não são válidos.", resp.StatusCode);
            throw new CloudBackupException("Não foi possível renovar a sessão no Google Drive (" + (int)resp.StatusCode + ").", resp.StatusCode);
        }
        // A refresh reply usually omits refresh_token; only a non-empty, different one produces a
        // new blob, so null means the stored blob is still current.
        var updated = !string.IsNullOrEmpty(token.RefreshToken) && token.RefreshToken != creds.RefreshToken
            ? Pack(creds.ClientId, creds.ClientSecret, token.RefreshToken)
            : null;
        // Expiry is floored at 60 seconds, so a missing or zero expires_in (read as 0) does not
        // produce a token that counts as already expired.
        return new GoogleToken(token.AccessToken, DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, token.ExpiresIn)), updated);
    }

    // Best-effort identification. A token that cannot answer this is still good for backing up — it just has no
    // name to display. Any failure falls back to "Google Drive" rather than failing the whole sign-in over a cosmetic.
    private async Task<(string? Name, string? Email)> WhoAmI(string accessToken, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, AboutUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return (null, null);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("user", out var user)) return (null, null);
            return (user.TryGetProperty("displayName", out var n) ? n.GetString() : null,
                    user.TryGetProperty("emailAddress", out var m) ? m.GetString() : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException) { return (null, null); }
    }

    private async Task<HttpResponseMessage> PostForm(string url, Dictionary<string, string> form, CancellationToken ct)
    {
        // A non-success status is returned, not thrown, because callers read Google's error body;
        // only transport failures become a CloudBackupException here.
        try { return await _http.PostAsync(url, new FormUrlEncodedContent(form), ct); }
        catch (HttpRequestException ex)
        {
            throw new CloudBackupException("Não foi possível contactar a Google. Verifique a ligação à Internet.", inner: ex);
        }
    }

    /// <summary>
    /// Base64 of UTF-8 JSON; Unpack must read exactly this shape, so changing the Creds fields
    /// breaks every blob already stored.
    /// </summary>
    internal static string Pack(string clientId, string clientSecret, string refreshToken)
        => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Creds(clientId, clientSecret, refreshToken)));

    private static Creds Unpack(string blob)
    {
        // A JSON literal null deserializes to null and is turned into FormatException so it
        // reports as damaged credentials like any other bad blob.
        try { return JsonSerializer.Deserialize<Creds>(Convert.FromBase64String(blob)) ?? throw new FormatException(); }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new CloudBackupException("As credenciais do Google Drive guardadas estão danificadas. Inicie sessão de novo.", inner: ex);
        }
    }

    private sealed record Creds(string ClientId, string ClientSecret, string RefreshToken);

    private sealed class DeviceResponse
    {
        // Google's device-code response. Kept private: callers only see the public DeviceCodeInfo, never the
        // device code itself.
        [JsonPropertyName("device_code")] public string? DeviceCode { get; set; }
        [JsonPropertyName("user_code")] public string? UserCode { get; set; }
        [JsonPropertyName("verification_url")] public string? VerificationUrl { get; set; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("interval")] public int Interval { get; set; }
    }

    private sealed class TokenResponse
    {
        // Also the error shape: Google returns 400 with {"error":"authorization_pending"} until the person at the
        // verification page finishes, which is why the poll treats a non-success status as an answer rather
        // than a failure — slow_down is the interval asking to be lengthened.
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        // Unused in the branching above, but part of the shape Google documents for every token-endpoint reply.
        [JsonPropertyName("error_description")] public string? ErrorDescription { get; set; }
    }
}
