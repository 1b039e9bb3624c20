// STAND-IN, for tests and for trying Lookback on a machine without the real services.
// It plays Microsoft sign-in (login.microsoftonline.com), the Microsoft Graph drive (graph.microsoft.com),
// Google OAuth (oauth2.googleapis.com) and Google Drive (www.googleapis.com) on 127.0.0.1, and answers
// Dovecot's oauth2 token check for Exchange Online IMAP (outlook.office365.com). It is not those services.
//
// Ports (all on 127.0.0.1):
//   --proxy-port (18080)  HTTP CONNECT proxy: with HTTPS_PROXY=http://127.0.0.1:18080 every https call to one of
//                         the hosts above is tunnelled to the TLS port below; a CONNECT to any other host is
//                         passed straight through to that host (so package restore etc. keep working).
//   --tls-port   (18443)  HTTPS for all those hosts (routed by the Host header), certificate --cert/--key.
//   --http-port  (18081)  plain HTTP: the device sign-in page (/device) and the token check (/oauth2/introspect).
// Sign-ins use the device-code flow: a device code is approved when its verification URL
// (http://127.0.0.1:18081/device?code=USERCODE, optional &user=NAME) is opened. Files go under --data.
// --crl serves the test CA's CRL at /crl/NAME.crl (the certificate names it), for clients that check revocation.
// --token-seconds sets the access tokens' lifetime (default 3599).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using CloudStandIn;

var opt = Options.Parse(args);
Directory.CreateDirectory(opt.Data);
var tokens = new Tokens(Path.Combine(opt.Data, "token.key"));
var flows = new DeviceFlows();

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var cert = X509Certificate2.CreateFromPemFile(opt.Cert, opt.Key);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    k.Listen(IPAddress.Loopback, opt.TlsPort, l => l.UseHttps(cert));
    k.Listen(IPAddress.Loopback, opt.HttpPort);
});
var app = builder.Build();

Identity.Map(app, opt, tokens, flows);
GraphDrive.Map(app, opt, tokens);
GoogleDrive.Map(app, opt, tokens, flows);
app.MapGet("/crl/{name}", () => opt.Crl is null ? Results.NotFound() : Results.File(Path.GetFullPath(opt.Crl), "application/pkix-crl"));

var proxy = new ConnectProxy(opt.ProxyPort, opt.TlsPort);
_ = proxy.RunAsync(app.Lifetime.ApplicationStopping);
Console.WriteLine($"cloud stand-in: proxy 127.0.0.1:{opt.ProxyPort}, tls 127.0.0.1:{opt.TlsPort}, http 127.0.0.1:{opt.HttpPort}, data {opt.Data}");
app.Run();

namespace CloudStandIn
{
    public sealed class Options
    {
        public int ProxyPort = 18080, TlsPort = 18443, HttpPort = 18081;
        public string Data = Path.Combine(Path.GetTempPath(), "cloud-standin");
        public string Cert = "server.crt", Key = "server.key";
        /// <summary>Who signs in when the device page is opened without &amp;user=.</summary>
        public string User = "utilizador@lookback.test";
        /// <summary>The test CA's CRL (DER), served at /crl/NAME.crl for clients that check revocation.</summary>
        public string? Crl;
        /// <summary>
        /// Lifetime of access tokens. Under 300 s MSAL counts a token as expiring at once, so every silent
        /// call renews it with the refresh token (cloud.start uses 240 so tests see real silent refreshes).
        /// </summary>
        public int TokenSeconds = 3599;

        public string DevicePage => $"http://127.0.0.1:{HttpPort}/device";

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1];
                switch (args[i])
                {
                    case "--proxy-port": o.ProxyPort = int.Parse(v); break;
                    case "--tls-port": o.TlsPort = int.Parse(v); break;
                    case "--http-port": o.HttpPort = int.Parse(v); break;
                    case "--data": o.Data = Path.GetFullPath(v); break;
                    case "--cert": o.Cert = v; break;
                    case "--key": o.Key = v; break;
                    case "--user": o.User = v; break;
                    case "--crl": o.Crl = v; break;
                    case "--token-seconds": o.TokenSeconds = int.Parse(v); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return o;
        }
    }

    /// <summary>
    /// HTTP CONNECT proxy: tunnels CONNECT host:443 for the known hosts to the stand-in's own TLS port, and
    /// CONNECT to any other host:port straight to it. Plain (non-CONNECT) proxy requests get 403.
    /// </summary>
    public sealed class ConnectProxy(int port, int tlsPort)
    {
        public static readonly string[] Hosts =
        [
            "login.microsoftonline.com", "graph.microsoft.com", "oauth2.googleapis.com", "www.googleapis.com",
        ];

        public async Task RunAsync(CancellationToken ct)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            ct.Register(listener.Stop);
            while (!ct.IsCancellationRequested)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(ct); }
                catch { break; }
                _ = Task.Run(() => Serve(c));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using var _ = client;
            var s = client.GetStream();
            var head = await ReadHead(s);
            if (head is null) return;
            var first = head.Split("\r\n")[0].Split(' ');
            var target = first.Length >= 2 ? first[1] : "";
            var colon = target.LastIndexOf(':');
            var host = colon > 0 ? target[..colon] : target;
            if (first[0] != "CONNECT" || colon <= 0 || !int.TryParse(target[(colon + 1)..], out var p))
            {
                await Write(s, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            using var upstream = new TcpClient();
            try
            {
                if (Hosts.Contains(host.ToLowerInvariant()) && p == 443) await upstream.ConnectAsync(IPAddress.Loopback, tlsPort);
                else await upstream.ConnectAsync(host.Trim('[', ']'), p);
            }
            catch (SocketException)
            {
                await Write(s, "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            await Write(s, "HTTP/1.1 200 Connection Established\r\n\r\n");
            var u = upstream.GetStream();
            var a = s.CopyToAsync(u).ContinueWith(_ => upstream.Client.Shutdown(SocketShutdown.Send));
            var b = u.CopyToAsync(s).ContinueWith(_ => client.Client.Shutdown(SocketShutdown.Send));
            await Task.WhenAll(a, b).ContinueWith(_ => { });
        }

        private static Task Write(Stream s, string text) => s.WriteAsync(System.Text.Encoding.ASCII.GetBytes(text)).AsTask();

        /// <summary>Reads byte by byte up to the blank line, so no tunnel byte is swallowed.</summary>
        private static async Task<string?> ReadHead(Stream s)
        {
            var buf = new List<byte>();
            var one = new byte[1];
            while (buf.Count < 16384)
            {
                if (await s.ReadAsync(one) == 0) return null;
                buf.Add(one[0]);
                var n = buf.Count;
                if (n >= 4 && buf[n - 4] == '\r' && buf[n - 3] == '\n' && buf[n - 2] == '\r' && buf[n - 1] == '\n')
                    return System.Text.Encoding.ASCII.GetString(buf.ToArray());
            }
            return null;
        }
    }
}
