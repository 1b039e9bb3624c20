using System.Collections.Generic;

namespace Lookback.Core.Online;

/// <summary>Resultado da sincronização do índice: quantas mensagens foram acrescentadas/removidas, flags atualizadas.</summary>
public sealed class OnlineSyncReport
{
    /// <summary>
    /// Counts folders processed in this sync run.
    /// </summary>
    public int Folders { get; set; }
    public int Added { get; set; }
    public int Removed { get; set; }
    public int FlagsUpdated { get; set; }

    /// <summary>Pastas cujo índice teve de ser refeito de raiz (a UIDVALIDITY mudou).</summary>
    public List<string> Reset { get; } = new();

    /// <summary>
    /// Never null: starts empty and cannot be replaced, so callers add entries to it rather than
    /// assigning a new list.
    /// </summary>
    public List<string> Errors { get; } = new();
}
