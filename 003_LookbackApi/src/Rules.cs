using Lookback.Core.Config;

namespace Lookback.Api;

/// <summary>
/// Regras de arquivo: validar o que a interface envia, mostrá-las e corrê-las (agora, ou pelo agendador).
/// As pastas de uma regra guardam-se numa só coluna, uma por linha.
/// </summary>
internal static class Rules
{
    private static string[] FoldersOf(RuleConfig r) =>
        r.Folders.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static RuleDto ToDto(AppServices s, RuleConfig r) => new(
        r.Id, r.AccountId, r.Name, FoldersOf(r), r.OlderThanDays, r.BlockSize, r.DeleteAfterVerify,
        r.SkipFlagged, r.Enabled, r.Schedule, r.RunHour, r.RunDay,
        r.LastRunAt is { } t ? DateTimeOffset.FromUnixTimeSeconds(t) : null,
        r.LastStatus, r.LastSummary,
        // A disabled rule has no next run, as with backup targets.
        r.Enabled ? Schedule.NextOccurrence(r.Schedule, r.RunHour, r.RunDay, s.Now) : null,
        r.IncludeSubfolders, r.ArchiveMode, r.ConfirmBeforeDelete);

    /// <summary>Valida o pedido e constrói a regra (nova, ou a alteração de <paramref name="existing"/>).</summary>
    public static RuleConfig FromInput(AppServices s, AccountConfig acc, RuleInput i, RuleConfig? existing)
    {
        var name = (i.Name ?? string.Empty).Trim();
        if (name.Length == 0) throw new ApiException(400, "Indique um nome para a regra.");
        var schedule = (i.Schedule ?? "manual").Trim().ToLowerInvariant();
        if (Schedule.Validate(schedule, i.RunHour, i.RunDay, allowNone: false) is { } problem)
            throw new ApiException(400, problem);
        // "current" follows the account's current archive; anything else must be one of its archives
        // (GetArchive answers 404 otherwise).
        var mode = string.IsNullOrWhiteSpace(i.ArchiveMode) ? "current" : i.ArchiveMode.Trim();
        if (mode != "current") s.GetArchive(acc, mode);
        var folders = string.Join("\n", (i.Folders ?? []).Select(f => f.Trim()).Where(f => f.Length > 0));
        return new RuleConfig(existing?.Id ?? string.Empty, acc.Id, name, folders, i.OlderThanDays,
            Math.Clamp(i.BlockSize ?? 200, 1, 1000), i.DeleteAfterVerify, i.Enabled, schedule, i.RunHour, i.RunDay,
            i.SkipFlagged, existing?.CreatedAt ?? 0, existing?.LastRunAt, existing?.LastStatus, existing?.LastSummary,
            i.IncludeSubfolders, mode, i.ConfirmBeforeDelete);
    }

    /// <summary>
    /// Corre a regra como uma tarefa de arquivar e regista como correu. <paramref name="confirmed"/> diz se o
    /// utilizador está presente (correr agora): sem ele, uma regra que pede confirmação arquiva sem apagar no servidor.
    /// </summary>
    public static async Task<object?> RunAsync(AppServices s, AccountConfig acc, RuleConfig rule, Job job,
        CancellationToken ct, bool confirmed)
    {
        var held = rule.DeleteAfterVerify && rule.ConfirmBeforeDelete && !confirmed;
        var req = new ArchiveRequest(FoldersOf(rule), [], rule.IncludeSubfolders,
            OlderThan: s.Now.AddDays(-rule.OlderThanDays), SkipFlagged: rule.SkipFlagged,
            DeleteAfterVerify: rule.DeleteAfterVerify && !held, BlockSize: rule.BlockSize,
            ArchiveId: rule.ArchiveMode == "current" ? null : rule.ArchiveMode);
        job.Log($"Regra «{rule.Name}»");
        if (held) job.Log("Esta regra pede confirmação antes de apagar: arquiva-se sem apagar no servidor.");
        try
        {
            var result = (ArchiveResultDto)await TaskRunners.ArchiveAsync(s, acc, req, job, ct);
            var summary = $"{result.TotalCopied} arquivadas, {result.TotalDeleted} apagadas no servidor"
                + (result.TotalFailed > 0 ? $", {result.TotalFailed} falhas" : "")
                + (held && result.TotalCopied > 0 ? "; a limpeza no servidor espera confirmação" : "");
            var status = result.HasProblems || (held && result.TotalCopied > 0) ? "needs_review" : "ok";
            s.WithConfig(c => c.RecordRuleRun(rule.Id, s.Now, status, summary));
            return result;
        }
        catch (Exception ex)
        {
            // A cancelled or failed run is recorded too, so a scheduled rule is not started again every minute.
            var text = ex is OperationCanceledException ? "Cancelada." : ErrorMessages.Friendly(ex);
            s.WithConfig(c => c.RecordRuleRun(rule.Id, s.Now, "failed", text));
            throw;
        }
    }
}
