namespace Lookback.Core.Restore;

/// <summary>Para onde e como as mensagens arquivadas voltam ao servidor.</summary>
public sealed record RestoreOptions
{
    /// <summary>Uma pasta só para todas as mensagens; <c>null</c> para usar a pasta de origem de cada uma.</summary>
    public string? TargetFolder { get; init; }
    /// <summary>Pasta-mãe posta antes da pasta de origem (quando não há TargetFolder).</summary>
    public string? TargetPrefix { get; init; }
    /// <summary>Cria a pasta de destino (e as de cima) quando não existe.</summary>
    public bool CreateFolder { get; init; } = true;
    /// <summary>Tira do arquivo (para o lixo do arquivo) cada mensagem cuja gravação o servidor confirmou.</summary>
    public bool RemoveFromArchive { get; init; }
}
