// STAND-IN (tests only): Microsoft identity platform (as MSAL's public client uses it: instance discovery,
// device code, token with refresh, id_token and client_info), Google OAuth device flow, the device sign-in
// page, and the token check Dovecot's oauth2 passdb asks for Exchange Online IMAP logins.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudStandIn;

public static class Identity
{
    public const string Login = "login.microsoftonline.com";
    public const string GoogleOAuth = "oauth2.googleapis.com";
    /// <summary>The one tenant of the stand-in (work/school accounts).</summary>
    public const string TenantId = "7a3f9c1e-5b2d-4e8a-9c61-0d4b8e2f7a10";
    private static readonly string[] OidcScopes = ["openid", "profile", "offline_access", "email"];

    /// <summary>
    /// error_codes is always empty here, whereas Microsoft's errors list the numeric AADSTS codes.
    /// </summary>
    private static IResult Error(int status, string error, string description) =>
        Results.Json(new { error, error_description = description, error_codes = Array.Empty<int>(), timestamp = DateTime.UtcNow.ToString("u") },
            statusCode: status);

    /// <summary>Stable object id of a user name, so a later sign-in finds the same account.</summary>
    public static string UserId(string user) =>
        new Guid(MD5.HashData(Encoding.UTF8.GetBytes(user.ToLowerInvariant()))).ToString();

    public static void Map(WebApplication app, Options opt, Tokens tokens, DeviceFlows flows)
    {
        // ---- Microsoft identity (login.microsoftonline.com) ----
        app.MapGet("/{tenant}/discovery/instance", (string tenant) => Results.Json(new Dictionary<string, object>
        {
            ["tenant_discovery_endpoint"] = $"https://{Login}/{tenant}/v2.0/.well-known/openid-configuration",
            ["api-version"] = "1.1",
            ["metadata"] = new[]
            {
                new Dictionary<string, object>
                {
                    ["preferred_network"] = Login,
                    ["preferred_cache"] = "login.windows.net",
                    ["aliases"] = new[] { Login, "login.windows.net", "login.microsoft.com", "sts.windows.net" },
                },
            },
        })).RequireHost(Login);

        app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = $"https://{Login}/{TenantId}/v2.0",
            ["authorization_endpoint"] = $"https://{Login}/{tenant}/oauth2/v2.0/authorize",
            ["token_endpoint"] = $"https://{Login}/{tenant}/oauth2/v2.0/token",
            ["device_authorization_endpoint"] = $"https://{Login}/{tenant}/oauth2/v2.0/devicecode",
            ["jwks_uri"] = $"https://{Login}/{tenant}/discovery/v2.0/keys",
            ["response_types_supported"] = new[] { "code", "id_token", "code id_token", "id_token token" },
            ["scopes_supported"] = new[] { "openid", "profile", "email", "offline_access" },
            ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "private_key_jwt", "client_secret_basic" },
            ["tenant_region_scope"] = "EU",
            ["cloud_instance_name"] = "microsoftonline.com",
        })).RequireHost(Login);

        app.MapPost("/{tenant}/oauth2/v2.0/devicecode", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            // Any non-empty client_id is accepted without a registration check, and the Google
            // device endpoint below does the same.
            if (clientId.Length == 0) return Error(400, "invalid_request", "AADSTS900144: The request body must contain the following parameter: 'client_id'.");
            var f = flows.Start("ms", clientId, form["scope"].ToString());
            var url = opt.DevicePage + "?code=" + f.UserCode;
            // The poll interval is 1 s here, whereas Microsoft's device-code endpoint gives 5 s.
            return Results.Json(new
            {
                user_code = f.UserCode,
                device_code = f.DeviceCode,
                verification_uri = url,
                expires_in = 900,
                interval = 1,
                message = $"To sign in, use a web browser to open the page {url} and enter the code {f.UserCode} to authenticate.",
            });
        }).RequireHost(Login);

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            var grant = form["grant_type"].ToString();
            var scopes = form["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string user;
            if (grant is "device_code" or "urn:ietf:params:oauth:grant-type:device_code")
            {
                var f = flows.Get(form["device_code"]);
                if (f is null || f.Kind != "ms" || f.ClientId != clientId)
                    return Error(400, "invalid_grant", "AADSTS70000: The provided value for the 'device_code' is not valid.");
                if (f.Expires < DateTimeOffset.UtcNow)
                {
                    flows.Remove(f);
                    return Error(400, "expired_token", "AADSTS70020: The provided value for the input parameter 'device_code' is not valid. This device code has expired.");
                }
                if (f.ApprovedUser is null)
                    return Error(400, "authorization_pending", "AADSTS70016: OAuth 2.0 device flow error. Authorization is pending. Continue polling.");
                flows.Remove(f);
                user = f.ApprovedUser;
                if (scopes.Length == 0) scopes = f.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
            else if (grant == "refresh_token")
            {
                var rt = tokens.Check(form["refresh_token"], "ms-rt");
                if (rt is null || rt.ClientId != clientId)
                    return Error(400, "invalid_grant", "AADSTS700082: The refresh token has expired or is invalid.");
                user = rt.User;
                if (scopes.Length == 0) scopes = rt.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
            else return Error(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");

            var resource = scopes.Where(s => !OidcScopes.Contains(s)).ToArray();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var oid = UserId(user);
            var idClaims = new Dictionary<string, object>
            {
                ["aud"] = clientId, ["iss"] = $"https://{Login}/{TenantId}/v2.0",
                ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
                ["name"] = user.Split('@')[0], ["oid"] = oid, ["sub"] = oid, ["tid"] = TenantId,
                ["preferred_username"] = user, ["ver"] = "2.0",
            };
            // Unsigned id_token: MSAL reads its claims, it does not check a signature.
            var idToken = Tokens.B64("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8.ToArray()) + "." +
                          Tokens.B64(JsonSerializer.SerializeToUtf8Bytes(idClaims)) + ".";
            var clientInfo = Tokens.B64(JsonSerializer.SerializeToUtf8Bytes(new { uid = oid, utid = TenantId }));
            return Results.Json(new
            {
                token_type = "Bearer",
                scope = string.Join(' ', resource),
                expires_in = opt.TokenSeconds,
                ext_expires_in = opt.TokenSeconds,
                access_token = tokens.Issue("ms-at", user, clientId, string.Join(' ', resource), TimeSpan.FromSeconds(opt.TokenSeconds)),
                refresh_token = tokens.Issue("ms-rt", user, clientId, string.Join(' ', scopes), TimeSpan.FromDays(90)),
                id_token = idToken,
                client_info = clientInfo,
            });
        }).RequireHost(Login);

        // ---- Google OAuth (oauth2.googleapis.com) ----
        app.MapPost("/device/code", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            if (clientId.Length == 0) return Results.Json(new { error = "invalid_client", error_description = "The OAuth client was not found." }, statusCode: 401);
            var f = flows.Start("google", clientId, form["scope"].ToString());
            return Results.Json(new
            {
                device_code = f.DeviceCode,
                user_code = f.UserCode,
                verification_url = opt.DevicePage + "?code=" + f.UserCode,
                expires_in = 900,
                interval = 1,
            });
        }).RequireHost(GoogleOAuth);

        app.MapPost("/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            var clientId = form["client_id"].ToString();
            // The client_secret only has to be non-empty and is never compared with anything,
            // whereas Google rejects a secret that does not match the client.
            if (clientId.Length == 0 || form["client_secret"].ToString().Length == 0)
                return Results.Json(new { error = "invalid_client", error_description = "Unauthorized" }, statusCode: 401);
            var grant = form["grant_type"].ToString();
            if (grant == "urn:ietf:params:oauth:grant-type:device_code")
            {
                var f = flows.Get(form["device_code"]);
                if (f is null || f.Kind != "google" || f.ClientId != clientId)
                    return Results.Json(new { error = "invalid_grant", error_description = "Malformed auth code." }, statusCode: 400);
                if (f.Expires < DateTimeOffset.UtcNow)
                {
                    flows.Remove(f);
                    return Results.Json(new { error = "expired_token", error_description = "Expired." }, statusCode: 403);
                }
                if (f.ApprovedUser is null)
                    return Results.Json(new { error = "authorization_pending", error_description = "Precondition Required" }, statusCode: 428);
                flows.Remove(f);
                return Results.Json(new
                {
                    access_token = tokens.Issue("g-at", f.ApprovedUser, clientId, f.Scope, TimeSpan.FromSeconds(opt.TokenSeconds)),
                    expires_in = opt.TokenSeconds,
                    refresh_token = tokens.Issue("g-rt", f.ApprovedUser, clientId, f.Scope, TimeSpan.FromDays(180)),
                    scope = f.Scope,
                    token_type = "Bearer",
                });
            }
            if (grant == "refresh_token")
            {
                var rt = tokens.Check(form["refresh_token"], "g-rt");
                if (rt is null || rt.ClientId != clientId)
                    return Results.Json(new { error = "invalid_grant", error_description = "Token has been expired or revoked." }, statusCode: 400);
                return Results.Json(new
                {
                    access_token = tokens.Issue("g-at", rt.User, clientId, rt.Scope, TimeSpan.FromSeconds(opt.TokenSeconds)),
                    expires_in = opt.TokenSeconds,
                    scope = rt.Scope,
                    token_type = "Bearer",
                });
            }
            return Results.Json(new { error = "unsupported_grant_type", error_description = "Invalid grant_type: " + grant }, statusCode: 400);
        }).RequireHost(GoogleOAuth);

        // ---- Device sign-in page (any host, and the plain http port) ----
        app.MapGet("/device", (string? code, string? user) =>
        {
            if (string.IsNullOrWhiteSpace(code))
                return Page(200, "<form method=get>Code: <input name=code> User: <input name=user value=\"" +
                                 WebUtility.HtmlEncode(opt.User) + "\"> <button>Sign in</button></form>");
            var f = flows.ByUserCode(code);
            if (f is null) return Page(404, "Unknown or expired code.");
            // Opening the page with a known code approves it at once for the given or default
            // user, with no password or consent step as on the real sign-in pages.
            f.ApprovedUser = string.IsNullOrWhiteSpace(user) ? opt.User : user.Trim();
            return Page(200, "Signed in as " + WebUtility.HtmlEncode(f.ApprovedUser) + ". You can close this page.");
        });

        // ---- Token check for Dovecot's oauth2 passdb (post: token=..., get: ?token=..., auth: Bearer) ----
        app.MapMethods("/oauth2/introspect", ["GET", "POST"], async (HttpRequest req) =>
        {
            string? token = req.Query["token"].FirstOrDefault() ?? req.Query["access_token"].FirstOrDefault();
            if (token is null && req.HasFormContentType) token = (await req.ReadFormAsync())["token"].FirstOrDefault();
            var h = req.Headers.Authorization.ToString();
            if (token is null && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = h[7..].Trim();
            var t = tokens.Check(token, "ms-at");
            if (t is null || !t.Scope.Split(' ').Any(s => s.EndsWith("/IMAP.AccessAsUser.All", StringComparison.OrdinalIgnoreCase)))
                return Results.Json(new { active = false });
            return Results.Json(new { active = true, username = t.User.ToLowerInvariant(), scope = t.Scope, client_id = t.ClientId, exp = t.Expires });
        });
    }

    private static IResult Page(int status, string body) =>
        Results.Content("<!doctype html><title>Sign-in stand-in</title><p>" + body, "text/html; charset=utf-8", Encoding.UTF8, status);
}
