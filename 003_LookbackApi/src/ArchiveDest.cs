using Lookback.Core.Config;

namespace Lookback.Api;

/// <summary>O arquivo de destino de uma tarefa de arquivar; sem <paramref name="Config"/>, é criado quando a tarefa corre.</summary>
internal sealed record ArchiveDest(string Name, ArchiveConfig? Config);
