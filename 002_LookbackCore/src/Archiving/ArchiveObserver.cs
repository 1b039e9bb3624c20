/*
 * Base class for archive-run listeners: each hook is a no-op by default, and BeforeBlockAsync
 * returns an already completed task.
 */
namespace Lookback.Core.Archiving;

public abstract class ArchiveObserver
{
    public virtual void FolderStarted(string folder, int total, int blocks, int blockMessages) { }

    public virtual void Step(string folder, string step, int block, int blocks, int blockMessages) { }

    public virtual void Log(string text) { }

    public virtual Task BeforeBlockAsync(CancellationToken ct) => Task.CompletedTask;
}
