// STAND-IN (tests only): tokens and device sign-ins of the cloud stand-in.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudStandIn;

public sealed record TokenInfo(string Kind, string User, string ClientId, string Scope, long Expires);

/// <summary>
/// Issues and checks the stand-in's tokens: base64url JSON claims plus an HMAC-SHA256 over them, with the key
/// kept in the data folder, so tokens stay valid across restarts of the stand-in and nothing else can forge them.
/// Kinds: ms-at / ms-rt (Microsoft access / refresh) and g-at / g-rt (Google access / refresh).
/// </summary>
public sealed class Tokens
{
    private readonly byte[] _key;

    public Tokens(string keyFile)
    {
        if (File.Exists(keyFile)) _key = File.ReadAllBytes(keyFile);
        else
        {
            _key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(keyFile, _key);
        }
    }

    public static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] UnB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    public string Issue(string kind, string user, string clientId, string scope, TimeSpan life)
    {
        var claims = new TokenInfo(kind, user, clientId, scope, DateTimeOffset.UtcNow.Add(life).ToUnixTimeSeconds());
        var payload = B64(JsonSerializer.SerializeToUtf8Bytes(new { claims.Kind, claims.User, claims.ClientId, claims.Scope, claims.Expires, N = B64(RandomNumberGenerator.GetBytes(9)) }));
        return payload + "." + B64(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(payload)));
    }

    /// <summary>The claims of a token of that kind with a good signature that has not expired; else null.</summary>
    public TokenInfo? Check(string? token, string kind)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var dot = token.IndexOf('.');
        if (dot <= 0) return null;
        try
        {
            var sig = UnB64(token[(dot + 1)..]);
            if (!CryptographicOperations.FixedTimeEquals(sig, HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(token[..dot]))))
                return null;
            var info = JsonSerializer.Deserialize<TokenInfo>(UnB64(token[..dot]));
            return info is not null && info.Kind == kind && info.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? info : null;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return null; }
    }

    /// <summary>The claims of the request's "Authorization: Bearer" token of that kind, or null.</summary>
    public TokenInfo? Bearer(HttpContext ctx, string kind)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Check(h[7..].Trim(), kind) : null;
    }
}

public sealed class DeviceFlow
{
    public required string DeviceCode, UserCode, ClientId, Scope, Kind;
    public required DateTimeOffset Expires;
    /// <summary>Set when the verification page was opened for this code.</summary>
    public string? ApprovedUser;
}

/// <summary>Pending device sign-ins (Microsoft and Google), kept in memory until redeemed or expired.</summary>
public sealed class DeviceFlows
{
    private readonly ConcurrentDictionary<string, DeviceFlow> _flows = new();

    public DeviceFlow Start(string kind, string clientId, string scope)
    {
        foreach (var old in _flows.Values.Where(f => f.Expires < DateTimeOffset.UtcNow))
            _flows.TryRemove(old.DeviceCode, out _);
        var f = new DeviceFlow
        {
            Kind = kind, ClientId = clientId, Scope = scope,
            DeviceCode = Tokens.B64(RandomNumberGenerator.GetBytes(24)),
            UserCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8),
            Expires = DateTimeOffset.UtcNow.AddMinutes(15),
        };
        _flows[f.DeviceCode] = f;
        return f;
    }

    public DeviceFlow? ByUserCode(string code)
    {
        code = code.Replace("-", "").Trim();
        return _flows.Values.FirstOrDefault(f => string.Equals(f.UserCode, code, StringComparison.OrdinalIgnoreCase)
                                                 && f.Expires > DateTimeOffset.UtcNow);
    }

    public DeviceFlow? Get(string? deviceCode) =>
        deviceCode is not null && _flows.TryGetValue(deviceCode, out var f) ? f : null;

    public void Remove(DeviceFlow f) => _flows.TryRemove(f.DeviceCode, out _);
}
