/*
 * Runs the UpdateCoordinator that AppServices builds over an in-memory HTTP handler whose requests
 * can be parked, so that a feed check finishes while an install is downloading. HeldFeed releases
 * Arrived once for each parked request, and the test completes a TaskCompletionSource to let that
 * request go on. NoService refuses every install, so a finished download ends with the refusal as
 * the coordinator's error. The test checks that the late check reports the install's state instead
 * of replacing it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Lookback.Api;
using Lookback.Updates;
using Xunit;

namespace Lookback.Tests.Api;

/// <summary>The program's UpdateCoordinator (made by AppServices) over a feed served from memory.</summary>
public sealed class UpdateCoordinatorTests
{
    /// <summary>
    /// The entry names its package as pkg/Lookback.pkg; Package is the path the test expects that
    /// name to request.
    /// </summary>
    private const string Feed = "/lookback/estavel/macos-arm64.json", Package = "/lookback/pkg/Lookback.pkg";

    /// <summary>Serves files by path; a request for a held path waits until its hold is released.</summary>
    private sealed class HeldFeed : HttpMessageHandler
    {
        /// <summary>
        /// Files not listed here make the dictionary indexer throw, so every path the coordinator
        /// asks for must be served.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = [];
        public readonly Dictionary<string, TaskCompletionSource> Holds = [];
        /// <summary>
        /// Released before each parked request waits, so the test can tell when a request has
        /// reached the handler.
        /// </summary>
        public readonly SemaphoreSlim Arrived = new(0);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            TaskCompletionSource? hold;
            // Read under the lock because requests arrive on other threads.
            lock (Holds) Holds.TryGetValue(path, out hold);
            if (hold is not null)
            {
                Arrived.Release();
                await hold.Task.WaitAsync(ct);
            }
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Files[path]) };
        }
    }

    /// <summary>
    /// Answers every install with "recusada" and not ok, and reports no service present.
    /// </summary>
    private sealed class NoService : IUpdateInstaller
    {
        public Task<ServiceResponse?> InstallAsync(SignedRelease signed, string channel, string installer, CancellationToken ct) =>
            Task.FromResult<ServiceResponse?>(new ServiceResponse(false, "recusada"));
        public Task<ServiceResponse?> AskAsync(string question, CancellationToken ct) => Task.FromResult<ServiceResponse?>(null);
        public ServicePresence Presence() => new(false, false);
    }

    [Fact]
    public async Task Check_that_ends_during_an_install_leaves_the_install_alone()
    {
        var key = ReleaseSignature.NewKey();
        var installer = RandomNumberGenerator.GetBytes(1000);
        // Version 2.0.0 with the SHA-256 and length of the random installer, signed below with the
        // only trusted key, so the download checks out.
        var entry = JsonSerializer.Serialize(new ReleaseEntry("2.0.0", "macos-arm64", "estavel", "pkg/Lookback.pkg",
            Convert.ToHexString(SHA256.HashData(installer)), installer.Length, DateTimeOffset.UtcNow, ["Novidade"]),
            UpdatesJson.Default.ReleaseEntry);
        var feed = new HeldFeed();
        feed.Files[Feed] = JsonSerializer.SerializeToUtf8Bytes(new SignedRelease(entry, ReleaseSignature.Sign(entry, key)),
            UpdatesJson.Default.SignedRelease);
        feed.Files[Package] = installer;
        var dir = ApiServer.Temp("updates");
        using var s = new AppServices(new ApiOptions
        {
            DataDir = dir, Port = 0, UpdatesPlatform = "macos-arm64", UpdatesHttp = feed,
            UpdateKeys = [ReleaseSignature.PublicKey(key)], UpdateInstaller = new NoService(),
        });
        // The first check runs before any hold is set and finds the newer release.
        Assert.Equal("available", (await s.Updates.CheckAsync()).State);

        // A second check waits on the feed while the user starts the install, whose download waits too.
        var feedHold = feed.Holds[Feed] = new TaskCompletionSource();
        var check = s.Updates.CheckAsync();
        // The check's feed request is now parked.
        await feed.Arrived.WaitAsync();
        Assert.Equal("downloading", s.Updates.Install().State);
        // The second parked request is the install's, which also reads the feed, since the feed is
        // the only held path at this point.
        await feed.Arrived.WaitAsync();
        var packageHold = feed.Holds[Package] = new TaskCompletionSource();
        // Releasing the feed lets both the check and the install go on; the install then parks on
        // the package.
        feedHold.SetResult();
        // The check that ends during the download reports "downloading" and not "available".
        Assert.Equal("downloading", (await check).State);
        await feed.Arrived.WaitAsync();
        // Asking to install again while downloading reports the same state.
        Assert.Equal("downloading", s.Updates.Install().State);

        packageHold.SetResult();
        // Polls at most 100 times, 50 ms apart (about 5 seconds), for the download to end.
        for (var i = 0; i < 100 && s.Updates.Snapshot().State == "downloading"; i++) await Task.Delay(50);
        Assert.Equal("recusada", s.Updates.Snapshot().Error);
    }
}
