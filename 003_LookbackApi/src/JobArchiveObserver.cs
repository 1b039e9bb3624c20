using Lookback.Core.Archiving;

namespace Lookback.Api;

/// <summary>
/// Leva os acontecimentos do motor de arquivo para a tarefa: as pastas, o passo do bloco em curso, o registo e
/// as pausas (entre blocos, onde parar não deixa nada a meio).
/// </summary>
internal sealed class JobArchiveObserver(Job job) : ArchiveObserver
{
    public override void FolderStarted(string folder, int total, int blocks, int blockMessages)
    {
        job.SetFolderProgress(folder, 0, total);
        job.SetStep(null, 0, blocks, blockMessages);
    }

    public override void Step(string folder, string step, int block, int blocks, int blockMessages) =>
        job.SetStep(step, block, blocks, blockMessages);

    public override void Log(string text) => job.Log(text);

    public override Task BeforeBlockAsync(CancellationToken ct) => job.WaitWhilePausedAsync(ct);
}
