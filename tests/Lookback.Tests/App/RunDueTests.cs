/*
 * Runs RunDue.Run on a fresh data folder that has one daily local target last run two days ago.
 * The target runs when the window mutex is free, and nothing runs while the test holds that mutex.
 * Each helper opens and disposes its own AppServices on the same folder, and the result is read
 * from the target's recorded last run.
 */
using System.Text.Json;
using Lookback.Api;
using Lookback.App;
using Xunit;

namespace Lookback.Tests.App;

/// <summary>The --run-due pass on a data folder with a local backup target that is due.</summary>
public sealed class RunDueTests : IDisposable
{
    private readonly string _home = Directory.CreateDirectory(Path.Combine(
        Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR") ?? Path.GetTempPath(), "r" + Guid.NewGuid().ToString("N")[..8])).FullName;
    /// <summary>
    /// Run receives both mutex names; unique names keep parallel tests apart.
    /// </summary>
    private readonly string _window = "Local\\LookbackTest.W" + Guid.NewGuid().ToString("N");
    private readonly string _once = "Local\\LookbackTest.R" + Guid.NewGuid().ToString("N");
    private readonly DateTimeOffset _before = DateTimeOffset.Now.AddDays(-2);

    public void Dispose() => Directory.Delete(_home, true);

    private ApiOptions Options => new() { DataDir = _home };

    /// <summary>A daily target last run two days ago, so it is due now.</summary>
    private string DueTarget()
    {
        using var s = new AppServices(Options);
        var copies = Directory.CreateDirectory(Path.Combine(_home, "copias")).FullName;
        // Daily at hour 0, writing to a "copias" folder inside the data folder.
        var t = s.WithConfig(c => c.AddBackupTarget("Disco", "local", JsonSerializer.Serialize(new { path = copies }),
            false, 3, "diario", 0));
        // A recorded run two days back makes the daily rule due now.
        s.WithConfig(c => c.RecordBackupRun(t.Id, _before, "ok", ""));
        return t.Id;
    }

    private long? LastRun(string id)
    {
        using var s = new AppServices(Options);
        return s.WithConfig(c => c.GetBackupTarget(id))!.LastRunAt;
    }

    [Fact]
    public void DueTarget_IsRun()
    {
        var id = DueTarget();
        Assert.Equal(0, RunDue.Run(Options, _window, _once));
        Assert.True(LastRun(id) > _before.ToUnixTimeSeconds());
    }

    [Fact]
    public void WindowOpen_RunsNothing()
    {
        var id = DueTarget();
        // While the window mutex is held, Run still returns 0 but leaves the last run unchanged.
        using var window = new Mutex(true, _window);
        Assert.Equal(0, RunDue.Run(Options, _window, _once));
        Assert.Equal(_before.ToUnixTimeSeconds(), LastRun(id));
    }
}
