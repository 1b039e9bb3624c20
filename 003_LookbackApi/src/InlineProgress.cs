namespace Lookback.Api;

/// <summary>
/// An <see cref="IProgress{T}"/> that calls its handler synchronously on the reporting thread.
/// <see cref="Progress{T}"/> posts to the captured SynchronizationContext instead, and a background
/// Task with no context rethrows any exception from the callback on the thread-pool SynchronizationContext —
/// crashing the whole process. Job progress handlers only write a couple of fields, run on the job's
/// own background task, and are guarded against throwing, so inline execution is both safe and required.
/// </summary>
internal sealed class InlineProgress<T>(Action<T> handler) : IProgress<T>
{
    /// <summary>
    /// Report runs the handler on the caller's thread before it returns, so anything the handler
    /// throws propagates straight into the reporting code.
    /// </summary>
    public void Report(T value) => handler(value);
}
