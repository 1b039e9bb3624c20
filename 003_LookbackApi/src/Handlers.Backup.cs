using System.Collections.Concurrent;
using Lookback.Core;
using Lookback.Core.Backup;
using Lookback.Core.Config;
using Microsoft.AspNetCore.Http;
using Microsoft.Identity.Client;

namespace Lookback.Api;

/// <summary>
/// A completed OAuth sign-in, waiting to be saved with a backup target, keyed by a one-use <c>flowId</c>.
/// </summary>
internal sealed record OAuthGrant(string FlowId, string Label, string Blob, string ClientId);

/// <summary>
/// Everything one concluded backup run amounts to: the engine's report, the result handed back
/// to the caller, the number of sources and a one-line summary.
/// </summary>
///
/// <param name="Report">
/// The engine's <i>own</i> result.
/// </param>
internal sealed record BackupOutcome(
    BackupReport Report,
    BackupResultDto Dto,
    int Sources,
    string Summary);

// Rotas dos destinos de cópia de segurança.
internal static partial class Endpoints
{
    private static void MapBackups(WebApplication app)
    {
        app.MapGet("/api/backup-targets", (AppServices s) =>
            s.WithConfig(c => c.ListBackupTargets()).Select(t => Backups.ToDto(s, t, s.Now)).ToList());

        app.MapPost("/api/backup-targets", (AppServices s, BackupTargetInput i) =>
        {
            var grant = Backups.ResolveGrant(s, Backups.NormalizeKind(i.Kind), i.FlowId);
            var cfg = Backups.FromInput(i, null, false, grant);
            CheckTargetName(s, cfg.Name, null);
            var t = s.WithConfig(c => c.AddBackupTarget(cfg.Name, cfg.Kind, cfg.SettingsJson, cfg.Encrypt, cfg.Keep,
                cfg.Schedule, cfg.RunHour, cfg.RunDay, cfg.Enabled, cfg.IncludeSettings, cfg.IncludeOnlineCache,
                cfg.RequireBeforeDelete));
            SaveTargetSecrets(s, t.Id, i, grant);
            return Backups.ToDto(s, t, s.Now);
        });

        app.MapPut("/api/backup-targets/{id}", (AppServices s, string id, BackupTargetInput i) =>
        {
            var existing = GetTarget(s, id);
            var grant = Backups.ResolveGrant(s, Backups.NormalizeKind(i.Kind), i.FlowId);
            var cfg = Backups.FromInput(i, existing, s.Secrets.Get(Backups.PassphraseKey(id)) is not null, grant);
            CheckTargetName(s, cfg.Name, id);
            s.WithConfig(c => c.UpdateBackupTarget(cfg));
            // Another kind of destination, or copies now (un)encrypted: what was copied before no longer
            // counts as already there.
            if (cfg.Kind != existing.Kind || cfg.Encrypt != existing.Encrypt)
                s.WithConfig(c => c.ClearBackupState(id));
            SaveTargetSecrets(s, id, i, grant);
            return Backups.ToDto(s, GetTarget(s, id), s.Now);
        });

        app.MapDelete("/api/backup-targets/{id}", (AppServices s, string id) =>
        {
            var t = GetTarget(s, id);
            if (s.Jobs.HasRunning(Backups.JobKey(t.Id)))
                throw new ApiException(409, "Há uma cópia em curso neste destino. Aguarde ou cancele-a.");
            s.WithConfig(c => c.RemoveBackupTarget(t.Id));
            s.Secrets.Delete(Backups.PasswordKey(t.Id));
            s.Secrets.Delete(Backups.PassphraseKey(t.Id));
            s.Secrets.Delete(Backups.OAuthKey(t.Id));
            return Results.NoContent();
        });

        // Connects and lists, without saving anything. TargetId lets an edit reuse the stored secret.
        // An unknown server key comes back with its fingerprint for the user to confirm.
        app.MapPost("/api/backup-targets/test", async (AppServices s, BackupTargetInput i, CancellationToken ct) =>
        {
            try
            {
                var kind = Backups.NormalizeKind(i.Kind);
                var existing = Clean(i.TargetId) is { } tid ? s.WithConfig(c => c.GetBackupTarget(tid)) : null;
                var grant = Backups.ResolveGrant(s, kind, i.FlowId);
                var settings = Backups.BuildSettings(i, kind, existing, grant);
                if (BackupProviders.Validate(kind, settings) is { } problem)
                    return new BackupTestResultDto(false, problem, false, string.Empty);
                var secret = Clean(i.Password) is null ? null : i.Password;
                secret ??= grant?.Blob ?? (existing is null ? null : Backups.SecretFor(s, kind, existing.Id));
                await using var provider = await Backups.OpenAsync(s, kind, settings, secret, null, ct);
                await provider.ListAsync(ct);
                return new BackupTestResultDto(true, string.Empty, false, string.Empty);
            }
            catch (BackupFingerprintException ex)
            {
                return new BackupTestResultDto(false, ex.Message, true, ex.Fingerprint);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new BackupTestResultDto(false, ErrorMessages.Friendly(ex), false, string.Empty);
            }
        });

        app.MapPost("/api/backup-targets/{id}/run", (AppServices s, string id) =>
        {
            var t = GetTarget(s, id);
            return Started(s.Jobs.Start(Backups.JobKey(t.Id), "backup", (j, ct) => Backups.RunAsync(s, t, j, ct), t.Name));
        });

        app.MapGet("/api/backup-targets/{id}/plan", (AppServices s, string id) => Backups.Plan(s, GetTarget(s, id)));

        app.MapGet("/api/backup-targets/{id}/backups", async (AppServices s, string id, CancellationToken ct) =>
        {
            await using var provider = await Backups.OpenAsync(s, GetTarget(s, id), ct);
            return BackupService.Interpret(await provider.ListAsync(ct))
                .Select(e => new BackupEntryDto(e.FileName, e.Account, e.CreatedAt, e.Encrypted, e.Size, e.Archive)).ToList();
        });

        // A blank passphrase uses the one stored for the target.
        app.MapPost("/api/backup-targets/{id}/restore", (AppServices s, string id, BackupRestoreRequest req) =>
        {
            var t = GetTarget(s, id);
            var fileName = Clean(req.FileName) ?? throw new ApiException(400, "Indique a cópia a restaurar.");
            var outPath = FullPath(req.OutPath);
            var passphrase = Clean(req.Passphrase) is null ? s.Secrets.Get(Backups.PassphraseKey(t.Id)) : req.Passphrase;
            return Started(s.Jobs.Start(Backups.JobKey(t.Id), "backup-restore",
                (j, ct) => Backups.RestoreAsync(s, t, fileName, outPath, passphrase, j, ct), t.Name));
        });
    }

    private static BackupTargetConfig GetTarget(AppServices s, string id) =>
        s.WithConfig(c => c.GetBackupTarget(id)) ?? throw new ApiException(404, "O destino não existe.");

    /// <summary>Names are unique without regard to case; checked here so the clash is a 409, not a constraint failure.</summary>
    private static void CheckTargetName(AppServices s, string name, string? ownId)
    {
        if (s.WithConfig(c => c.ListBackupTargets()).Any(t => t.Id != ownId
                && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(409, $"Já existe um destino chamado '{name}'.");
    }

    /// <summary>Guarda os segredos que o pedido traz; um campo vazio mantém o que já estava. A sessão de um
    /// início de sessão só se usa uma vez.</summary>
    private static void SaveTargetSecrets(AppServices s, string id, BackupTargetInput i, OAuthGrant? grant)
    {
        if (!string.IsNullOrEmpty(i.Password)) s.Secrets.Set(Backups.PasswordKey(id), i.Password);
        if (!string.IsNullOrEmpty(i.Passphrase)) s.Secrets.Set(Backups.PassphraseKey(id), i.Passphrase);
        if (grant is not null)
        {
            s.Secrets.Set(Backups.OAuthKey(id), grant.Blob);
            s.Flows.Remove(grant.FlowId);
        }
    }
}
