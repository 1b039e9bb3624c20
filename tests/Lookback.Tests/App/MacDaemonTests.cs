/*
 * Runs MacDaemon.Serve against FakeSystem and talks to it over a Unix socket with the real
 * DaemonClient. FakeSystem records what the daemon does (killed processes, installer bytes, the
 * reopened app, a restart request) and reports a version that changes once the install command
 * runs. Serve ends with 0 after an install, and a second Serve on the same folder answers
 * "resultado" with the recorded outcome. Each test gets its own work folder and a token that
 * cancels itself after 30 seconds; Dispose cancels it and deletes the folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Lookback.App.Updates;
using Lookback.Updates;
using Xunit;

namespace Lookback.Tests.App;

/// <summary>MacDaemon's decisions, driven over a Unix socket by the real DaemonClient.</summary>
public sealed class MacDaemonTests : IDisposable
{
    /// <summary>
    /// One key for all tests; Start trusts only its public half.
    /// </summary>
    private static readonly ECDsa Key = ReleaseSignature.NewKey();
    private readonly string _work = Directory.CreateDirectory(Path.Combine(
        Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR") ?? Path.GetTempPath(), "m" + Guid.NewGuid().ToString("N")[..8])).FullName;
    private readonly FakeSystem _system = new();
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(30));

    private string Socket => Path.Combine(_work, "s.sock");
    private string Exe => Path.Combine(_work, "Lookback");
    private DaemonClient Client => new(Socket, () => true);

    public void Dispose()
    {
        _stop.Cancel();
        Directory.Delete(_work, true);
    }

    /// <summary>
    /// The daemon gets the socket, the work folder, the app executable path and the trusted keys.
    /// </summary>
    private Task<int> Start() => MacDaemon.Serve(_system, Socket, _work, Exe, [ReleaseSignature.PublicKey(Key)],
        _ => (4242, 501), _stop.Token);

    /// <summary>A signed entry for the given installer bytes, and the installer written to disk.</summary>
    private (SignedRelease Signed, string Pkg) Release(string version = "2.0.0", string platform = "macos-arm64",
        string channel = "estavel", ECDsa? key = null, byte[]? sent = null)
    {
        var bytes = new byte[100_000];
        RandomNumberGenerator.Fill(bytes);
        // The entry describes 100,000 random bytes by hash and length.
        var entry = new ReleaseEntry(version, platform, channel, "https://x/l.pkg",
            Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length, DateTimeOffset.UtcNow, []);
        var text = JsonSerializer.Serialize(entry, UpdatesJson.Default.ReleaseEntry);
        var pkg = Path.Combine(_work, "sent.pkg");
        // With sent, the file on disk differs from the bytes the entry describes.
        File.WriteAllBytes(pkg, sent ?? bytes);
        return (new SignedRelease(text, ReleaseSignature.Sign(text, key ?? Key)), pkg);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(1, false)]
    public async Task GoodInstall_RunsInstaller_RecordsResult_ReopensApp(int majorAfter, bool installed)
    {
        // Current starts at 1.5, so majorAfter 2 raises the version to 2.0 after the install,
        // while 1 leaves it at 1.5.
        _system.AfterInstall = new Version(majorAfter, majorAfter == 2 ? 0 : 5, 0, 0);
        var served = Start();
        Assert.Null((await Client.AskAsync("estado"))!.Installing);
        var (signed, pkg) = Release();

        var answer = await Client.InstallAsync(signed, "estavel", pkg);

        Assert.True(answer!.Ok);
        Assert.Equal(0, await served.WaitAsync(TimeSpan.FromSeconds(20)));
        // The app process 4242 was killed, the installer ran on the exact file, and the app was
        // reopened for user 501 with a restart request.
        Assert.Equal([4242], _system.Killed);
        Assert.Equal(File.ReadAllBytes(pkg), _system.InstalledBytes);
        Assert.Equal((501, Exe, "--aberta-pelo-servico"), _system.Reopened);
        Assert.True(_system.RestartAsked);

        // The next service (after launchd restarts it) reports what happened.
        var next = Start();
        var last = (await Client.AskAsync("resultado"))!.Last!;
        // Code 0 comes from the script's exit 0; Installed is true only when the version reached
        // 2.0.
        Assert.Equal(("2.0.0", 0, installed), (last.Version, last.Code, last.Installed));
        _stop.Cancel();
        await next;
    }

    /// <summary>
    /// Each row gives a label, the platform, the channel, and whether to sign with an untrusted
    /// key; "not newer" uses 1.5.0, the current version.
    /// </summary>
    public static TheoryData<string, string, string, bool> Refusals => new()
    {
        { "bad signature", "macos-arm64", "estavel", true },
        { "other platform", "windows-x64", "estavel", false },
        { "not newer", "macos-arm64", "estavel", false },
        { "test channel not allowed", "macos-arm64", "teste", false },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task Install_Refused_BeforeUpload(string why, string platform, string channel, bool otherKey)
    {
        using var other = ReleaseSignature.NewKey();
        var (signed, _) = Release(why == "not newer" ? "1.5.0" : "2.0.0", platform, channel, otherKey ? other : null);
        var served = Start();

        // An installer that does not exist: any attempt to upload it would give no answer.
        var answer = await Client.InstallAsync(signed, channel, Path.Combine(_work, "absent.pkg"));

        Assert.False(answer!.Ok, why);
        Assert.NotNull(answer.Reason);
        Assert.Null(_system.InstalledBytes);
        // A refusal leaves the daemon serving.
        Assert.False(served.IsCompleted);
    }

    [Fact]
    public async Task HashMismatch_IsRefused_AndFreesTheService()
    {
        // The bytes on disk differ from the random bytes hashed in the entry.
        var (signed, pkg) = Release(sent: new byte[100_000]);
        var served = Start();

        var answer = await Client.InstallAsync(signed, "estavel", pkg);

        Assert.Equal(InstallerCodes.Reason(InstallerCodes.HashMismatch, "macos-arm64"), answer!.Reason);
        Assert.Null(_system.InstalledBytes);
        // After the mismatch, no install is left marked as running.
        Assert.Null((await Client.AskAsync("estado"))!.Installing);
        Assert.False(served.IsCompleted);
    }

    [Fact]
    public async Task PendingInstall_IsResumedAtStart()
    {
        // A pending request left on disk names installer process 999, which StillRunning treats as
        // alive while InstallerRunning is set.
        File.WriteAllText(Path.Combine(_work, "pendente.json"), JsonSerializer.Serialize(
            new PendingRequest("2.0.0", 501, 999, DateTime.Now, "log", DateTimeOffset.Now), UpdatesJson.Default.PendingRequest));
        _system.InstallerRunning = true;
        _system.Current = new Version(2, 0, 0, 0);
        var served = Start();

        // At start the daemon picks up the pending install and reports it as running.
        Assert.Equal("2.0.0", (await Client.AskAsync("estado"))!.Installing);
        _system.InstallerRunning = false;

        Assert.Equal(0, await served.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal((501, Exe, "--aberta-pelo-servico"), _system.Reopened);
        Assert.False(File.Exists(Path.Combine(_work, "pendente.json")));
        var next = Start();
        var last = (await Client.AskAsync("resultado"))!.Last!;
        // The daemon lost track of the installer, so it records LostTrack; Installed is true
        // because the version is already 2.0.0.
        Assert.Equal(("2.0.0", InstallerCodes.LostTrack, true), (last.Version, last.Code, last.Installed));
    }

    private sealed class FakeSystem : IDaemonSystem
    {
        /// <summary>
        /// The only command treated as the installer; Start recognises it by reference.
        /// </summary>
        private readonly ProcessStartInfo _install = new("/bin/sh", ["-c", "exit 0"]);
        public Version Current = new(1, 5, 0, 0);
        public Version? AfterInstall;
        /// <summary>
        /// Volatile because the test clears it while the daemon reads it from another thread.
        /// </summary>
        public volatile bool InstallerRunning;
        public byte[]? InstalledBytes;
        public List<int> Killed = [];
        public (int, string, string)? Reopened;
        public bool RestartAsked;

        public string Platform => "macos-arm64";
        public DateTimeOffset Now => DateTimeOffset.UtcNow;

        public ProcessStartInfo InstallCommand(string installer, string log)
        {
            InstalledBytes = File.ReadAllBytes(installer);
            return _install;
        }

        public IReadOnlyList<(int Pid, int User)> AppProcesses() => [(4242, 501)];
        public void Kill(int pid) => Killed.Add(pid);

        public Process? Start(ProcessStartInfo start)
        {
            // Any other start is taken as the restart request, noted when an argument contains
            // "kickstart".
            if (start != _install)
            {
                RestartAsked = start.ArgumentList.Any(a => a.Contains("kickstart"));
                return null;
            }
            // The reported version changes just before the installer script runs.
            Current = AfterInstall ?? Current;
            return Process.Start(start);
        }

        public bool StillRunning(int pid, DateTime started) => pid == 999 && InstallerRunning;
        public void StartInSession(int session, string executable, IReadOnlyList<string> arguments) =>
            Reopened = (session, executable, string.Join(" ", arguments));
        public Version? VersionOf(string executable) => Current;
        public bool TestChannelAllowed() => false;
        /// <summary>
        /// Every delay lasts 10 ms, whatever length is asked for, and still honours cancellation.
        /// </summary>
        public Task Delay(TimeSpan time, CancellationToken ct) => Task.Delay(10, ct);
    }
}
