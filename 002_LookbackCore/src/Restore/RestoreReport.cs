namespace Lookback.Core.Restore;

/// <summary>Resultado de uma restauração.</summary>
public sealed class RestoreReport
{
    public int Restored { get; set; }
    public int Failed { get; set; }
    /// <summary>Mensagens tiradas do arquivo depois de uma gravação confirmada.</summary>
    public int RemovedFromArchive { get; set; }
    /// <summary>Mensagens que ficaram no arquivo porque a gravação não foi confirmada (sem UID, ou falhou).</summary>
    public int SkippedRemoval { get; set; }
    public List<string> Errors { get; } = new();
}
