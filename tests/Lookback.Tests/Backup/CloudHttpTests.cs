/*
 * Tests CloudHttp's retry loop against a scripted in-memory handler instead of a network. Replies
 * answers each request with the next status in a fixed list and records the token each request
 * carried. Make connects it to a token source that labels forced refreshes and to a delay callback
 * that records each wait instead of sleeping. The tests check three things: a 401 brings one
 * forced refresh, a 429's Retry-After is honoured, and constant 503s end in CloudBackupException
 * after MaxAttempts requests.
 */
using System.Net;
using Lookback.Core.Backup;
using Xunit;

namespace Lookback.Tests.Backup;

public class CloudHttpTests
{
    private sealed class Replies(params HttpStatusCode[] codes) : HttpMessageHandler
    {
        private int _next;
        public List<string?> Auth { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Auth.Add(request.Headers.Authorization?.Parameter);
            // Past the end of the list the last code repeats, so a single 503 answers every
            // attempt.
            var r = new HttpResponseMessage(codes[Math.Min(_next++, codes.Length - 1)]);
            if (r.StatusCode == HttpStatusCode.TooManyRequests) r.Headers.RetryAfter = new(TimeSpan.FromSeconds(7));
            return Task.FromResult(r);
        }
    }

    private static (CloudHttp Http, Replies Server, List<TimeSpan> Waits) Make(params HttpStatusCode[] codes)
    {
        var server = new Replies(codes);
        var waits = new List<TimeSpan>();
        var tokens = 0;
        // The counter makes every token distinct, so the sequence old1, new2, old3 shows which
        // calls forced a refresh.
        var http = new CloudHttp(new HttpClient(server), (force, _) => Task.FromResult((force ? "new" : "old") + ++tokens),
                                 "o teste", (d, _) => { waits.Add(d); return Task.CompletedTask; });
        return (http, server, waits);
    }

    [Fact]
    public async Task RefreshesOnceOn401AndWaitsRetryAfter()
    {
        var (http, server, waits) = Make(HttpStatusCode.Unauthorized, HttpStatusCode.TooManyRequests, HttpStatusCode.OK);
        using var r = await http.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "https://x.test/a"), default);

        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal(["old1", "new2", "old3"], server.Auth);
        Assert.Equal([TimeSpan.FromSeconds(7)], waits);
    }

    [Fact]
    public async Task GivesUpAfterMaxAttempts()
    {
        var (http, server, waits) = Make(HttpStatusCode.ServiceUnavailable);
        var ex = await Assert.ThrowsAsync<CloudBackupException>(
            () => http.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "https://x.test/a"), default));

        Assert.Equal(HttpStatusCode.ServiceUnavailable, ex.Status);
        Assert.Contains("indisponível", ex.Message);
        Assert.Equal(CloudHttp.MaxAttempts, server.Auth.Count);
        // The recorded waits double each time, 1, 2, 4 and 8 seconds, and none are real delays.
        Assert.Equal(new[] { 1, 2, 4, 8 }.Select(s => TimeSpan.FromSeconds(s)), waits);
    }
}
