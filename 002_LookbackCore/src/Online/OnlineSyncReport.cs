using System.Collections.Generic;

namespace Lookback.Core.Online;

/// <summary>Итог синхронизации индекса: сколько писем добавлено/удалено, обновлены флаги.</summary>
public sealed class OnlineSyncReport
{
    /// <summary>
    /// Counts folders processed in this sync run.
    /// </summary>
    public int Folders { get; set; }
    public int Added { get; set; }
    public int Removed { get; set; }
    public int FlagsUpdated { get; set; }

    /// <summary>Папки, чей индекс пришлось перестроить с нуля (UIDVALIDITY сменился).</summary>
    public List<string> Reset { get; } = new();

    /// <summary>
    /// Never null: starts empty and cannot be replaced, so callers add entries to it rather than
    /// assigning a new list.
    /// </summary>
    public List<string> Errors { get; } = new();
}
