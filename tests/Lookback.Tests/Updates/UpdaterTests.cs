/*
 * Runs the real Updater over an HttpClient whose handler is the in-memory Feed, so each request
 * path is looked up in Feed.Files. One static ECDsa key signs what is announced, and its public
 * key is the only one the Updater is given. Tests that sign with a freshly made key show how a
 * signature that does not match is handled. Announce puts the signed entry at the channel and
 * platform JSON path and the installer bytes at the path the entry names under the feed base. Each
 * instance downloads into its own folder, which Dispose removes if it was created.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Lookback.Updates;
using Xunit;

namespace Lookback.Tests.Updates;

/// <summary>The real Updater against a feed served from memory, signed with a key made here.</summary>
public sealed class UpdaterTests : IDisposable
{
    private const string Platform = "macos-arm64";
    /// <summary>
    /// The key and the installer bytes are static, so every test in the class shares them.
    /// </summary>
    private static readonly ECDsa Key = ReleaseSignature.NewKey();
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(300_000);

    private readonly Feed _feed = new();
    /// <summary>
    /// The folder is not created here, which lets the download tests check what the Updater leaves
    /// in it.
    /// </summary>
    private readonly string _downloads = Path.Combine(
        Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR") ?? Path.GetTempPath(), "upd-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_downloads)) Directory.Delete(_downloads, true); }

    /// <summary>
    /// The Updater sees itself as version 1.5.0 on channel "estavel", and only the class key's
    /// public half can verify a release.
    /// </summary>
    private Updater NewUpdater() => new(new HttpClient(_feed), new Uri("https://feed.test/lookback"), Platform,
        "estavel", new Version(1, 5, 0), _downloads, [ReleaseSignature.PublicKey(Key)]);

    /// <summary>
    /// The hash and size come from Installer, so an unchanged entry matches the bytes served.
    /// </summary>
    private static ReleaseEntry Entry(string version = "2.0.0") => new(version, Platform, "estavel",
        "pkg/Lookback.pkg", Convert.ToHexString(SHA256.HashData(Installer)), Installer.Length,
        DateTimeOffset.Parse("2026-12-01T10:00:00Z"), ["Novidade"]);

    /// <summary>
    /// The signature covers the exact text, which is carried next to it inside a SignedRelease.
    /// </summary>
    private static byte[] Signed(string text, ECDsa? key = null) => JsonSerializer.SerializeToUtf8Bytes(
        new SignedRelease(text, ReleaseSignature.Sign(text, key ?? Key)), UpdatesJson.Default.SignedRelease);

    private void Announce(ReleaseEntry entry, ECDsa? key = null)
    {
        // The feed base path "/lookback" plus channel and platform gives this key; the installer
        // key joins the same base to the entry's relative path.
        _feed.Files["/lookback/estavel/macos-arm64.json"] =
            Signed(JsonSerializer.Serialize(entry, UpdatesJson.Default.ReleaseEntry), key);
        _feed.Files["/lookback/pkg/Lookback.pkg"] = Installer;
    }

    [Fact]
    public async Task NewerSignedRelease_IsAvailable()
    {
        Announce(Entry());
        var updater = NewUpdater();
        var result = await updater.CheckAsync(default);
        Assert.Equal(CheckStatus.Available, result.Status);
        Assert.Equal("2.0.0", result.Entry!.Version);
        Assert.Equal(result.Entry, updater.Available);
        // Signed keeps the text and signature as fetched, and they still verify against the public
        // key.
        Assert.True(ReleaseSignature.IsValid(updater.Signed!.Entry, updater.Signed.Signature, [ReleaseSignature.PublicKey(Key)]));
    }

    [Fact]
    public async Task SameVersion_IsLatestAnnounced()
    {
        // 1.5.0 equals the current version, so nothing becomes Available.
        Announce(Entry("1.5.0"));
        var updater = NewUpdater();
        Assert.Equal(CheckStatus.LatestAnnounced, (await updater.CheckAsync(default)).Status);
        Assert.Null(updater.Available);
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("platform")]
    [InlineData("channel")]
    [InlineData("version")]
    public async Task UnverifiableRelease_IsRejected(string fault)
    {
        using var other = ReleaseSignature.NewKey();
        // Each case changes one thing: the signing key, the platform, the channel, or a two-part
        // version text "2.0"; every case must end Rejected with Signed left null.
        Announce(fault switch
        {
            "platform" => Entry() with { Platform = "windows-x64" },
            "channel" => Entry() with { Channel = "teste" },
            "version" => Entry("2.0"),
            _ => Entry(),
        }, fault == "signature" ? other : null);
        var updater = NewUpdater();
        Assert.Equal(CheckStatus.Rejected, (await updater.CheckAsync(default)).Status);
        Assert.Null(updater.Signed);
    }

    [Fact]
    public async Task NoAnswer_IsUnreachable()
    {
        // Down makes SendAsync throw, as with no network, and the result must still carry a
        // reason.
        _feed.Down = true;
        var result = await NewUpdater().CheckAsync(default);
        Assert.Equal(CheckStatus.Unreachable, result.Status);
        Assert.NotNull(result.Reason);
    }

    [Fact]
    public async Task Download_ReturnsVerifiedInstaller_WithProgress()
    {
        Announce(Entry());
        var seen = new List<double>();
        // The download runs on a fresh Updater with no earlier CheckAsync call.
        var path = await NewUpdater().DownloadAsync(new Collect(seen), default);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Assert.Equal([path], Directory.GetFiles(_downloads));
        Assert.Equal(0, seen[0]);
        Assert.Equal(1, seen[^1]);
        // Progress starts at 0, ends at 1 and never goes down.
        Assert.Equal(seen.Order(), seen);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Download_Mismatch_FailsAndLeavesNoFile(bool wrongSize)
    {
        // A size one byte short or the hash of other bytes must both throw and leave the download
        // folder empty.
        Announce(wrongSize ? Entry() with { Size = Installer.Length - 1 }
                           : Entry() with { Sha256 = Convert.ToHexString(SHA256.HashData([1, 2, 3])) });
        var updater = NewUpdater();
        var error = await Assert.ThrowsAsync<UpdateException>(() => updater.DownloadAsync(new Collect([]), default));
        Assert.Contains("descarregado", error.Message);
        Assert.Empty(Directory.GetFiles(_downloads));
    }

    [Fact]
    public async Task History_Signed_IsRead()
    {
        _feed.Files["/lookback/estavel/macos-arm64-history.json"] = Signed(JsonSerializer.Serialize(
            new ReleaseHistory([Entry(), Entry("1.5.0") with { Mandatory = true }]), UpdatesJson.Default.ReleaseHistory));
        var history = await NewUpdater().HistoryAsync(default);
        Assert.Equal(["2.0.0", "1.5.0"], history!.Releases.Select(r => r.Version));
        Assert.True(history.Releases[1].Mandatory);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task History_UnsignedOrUnreachable_IsNull(bool down)
    {
        using var other = ReleaseSignature.NewKey();
        // With down false the history fails on its signature, and with down true on the network;
        // both give null.
        _feed.Files["/lookback/estavel/macos-arm64-history.json"] = Signed("{\"releases\":[]}", other);
        _feed.Down = down;
        Assert.Null(await NewUpdater().HistoryAsync(default));
    }

    [Fact]
    public void Versions_AreThreePartText()
    {
        // Pre-release and build suffixes are dropped, text that is not a version gives null, and
        // Text pads 1.2 to "1.2.0".
        Assert.Equal(new Version(1, 2, 3), ReleaseCheck.ParseVersion("1.2.3-beta.1+abc"));
        Assert.Null(ReleaseCheck.ParseVersion("run-due"));
        Assert.Equal("1.2.0", ReleaseCheck.Text(new Version(1, 2)));
        var entry = Entry() with { Minimum = "1.6.0" };
        Assert.True(entry.IsMandatoryFor(new Version(1, 5, 9, 0)));
        Assert.False(entry.IsMandatoryFor(new Version(1, 6, 0, 0)));
    }

    private sealed class Collect(List<double> seen) : IProgress<double>
    {
        public void Report(double value) => seen.Add(value);
    }

    /// <summary>Serves files by path; Down makes every request fail as with no network.</summary>
    private sealed class Feed : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Files = [];
        public bool Down;

        /// <summary>
        /// Lookup uses only the absolute path, so a query string is ignored; an unknown path
        /// answers 404 rather than throwing.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (Down)
                throw new HttpRequestException("sem rede");
            return Task.FromResult(Files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
