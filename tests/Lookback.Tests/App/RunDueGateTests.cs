/*
 * Checks RunDueGate.WaitUntilFree against a named mutex that is unique to each test instance. The
 * wait returns at once when the mutex is free, throws TimeoutException when another thread holds
 * it past the limit, and ends with a cancellation exception when the token fires first.
 */
using Lookback.App;
using Xunit;

namespace Lookback.Tests.App;

public sealed class RunDueGateTests
{
    private readonly string _name = "Local\\LookbackTest." + Guid.NewGuid().ToString("N");

    [Fact]
    public void Free_Returns() => RunDueGate.WaitUntilFree(_name, TimeSpan.FromSeconds(5), default);

    [Fact]
    public void HeldByAnotherThread_ThrowsWhenTheWaitRunsOut() => WhileHeld(() =>
        Assert.Throws<TimeoutException>(() => RunDueGate.WaitUntilFree(_name, TimeSpan.FromSeconds(1), default)));

    [Fact]
    public void Cancelled_StopsTheWait() => WhileHeld(() =>
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // The token fires after 300 ms, well within the 5-minute limit, so only cancellation can
        // end the wait.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            RunDueGate.WaitUntilFree(_name, TimeSpan.FromMinutes(5), cancel.Token));
    });

    /// <summary>Runs the check while another thread (as a --run-due pass would) holds the mutex.</summary>
    private void WhileHeld(Action check)
    {
        using var held = new ManualResetEventSlim();
        using var done = new ManualResetEventSlim();
        var holder = new Thread(() =>
        {
            // Created already owned, and released by the same thread, since a mutex can only be
            // released by the thread that owns it.
            using var mutex = new Mutex(true, _name);
            held.Set();
            done.Wait();
            mutex.ReleaseMutex();
        });
        holder.Start();
        held.Wait();
        try
        {
            check();
        }
        finally
        {
            // Runs even when the check fails, so the holder releases the mutex and Join returns.
            done.Set();
            holder.Join();
        }
    }
}
