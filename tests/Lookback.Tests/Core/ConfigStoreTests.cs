/*
 * Tests ConfigStore, the settings database, against a fresh file in a nested folder for each test.
 * It covers schema versioning, accounts with their archives, archive rules, backup targets with
 * their per-archive state, and string settings. Many assertions check which operations refuse a
 * conflicting change and which ones cascade when a parent row is removed.
 */
using Lookback.Core.Config;
using Lookback.Core.Storage;
using Xunit;

namespace Lookback.Tests.Core;

public sealed class ConfigStoreTests : IDisposable
{
    private readonly TempDir _tmp = new();
    private readonly ConfigStore _cfg;

    /// <summary>
    /// The dados folder does not exist beforehand, so Open must create it.
    /// </summary>
    public ConfigStoreTests() => _cfg = ConfigStore.Open(_tmp["dados/config.db"]);

    public void Dispose()
    {
        _cfg.Dispose();
        _tmp.Dispose();
    }

    private AccountConfig Account(string name = "Gmail") =>
        _cfg.AddAccount(name, "imap", "imap.exemplo.example", 993, "ssl", "ana", _tmp[name + ".lookback"]);

    [Fact]
    public void Schema_is_created_from_empty_and_a_newer_file_is_refused()
    {
        // The using block closes the raw connection before Open runs again, and bumping
        // user_version simulates a file written by a newer schema.
        using (var db = new Db(_tmp["dados/config.db"], false))
        {
            Assert.Equal(ConfigStore.SchemaVersion, db.UserVersion);
            db.UserVersion = ConfigStore.SchemaVersion + 1;
        }
        Assert.Throws<InvalidDataException>(() => ConfigStore.Open(_tmp["dados/config.db"]));
    }

    [Fact]
    public void Accounts_and_their_archives()
    {
        var acc = Account();
        Assert.Equal(acc.Id, _cfg.GetAccount("gmail")!.Id); // nome sem maiúsculas
        Assert.True(_cfg.UpdateAccount(acc.Id, "Correio", "h", 143, "starttls", "bia"));
        _cfg.RecordAccountStatus(acc.Id, "ok", syncedAt: DateTimeOffset.FromUnixTimeSeconds(1000));
        // A status recorded without syncedAt keeps the earlier LastSyncAt of 1000.
        _cfg.RecordAccountStatus(acc.Id, "erro", "falhou");
        var got = _cfg.ListAccounts().Single();
        Assert.Equal(("Correio", 143, "bia", "erro", "falhou", 1000L),
            (got.Name, got.Port, got.Username, got.Status, got.StatusText, got.LastSyncAt));

        // Creating an account also made its current archive, named "Arquivo principal", at the
        // account's path.
        var main = _cfg.GetCurrentArchive(acc.Id)!;
        Assert.Equal(("Arquivo principal", acc.ArchivePath), (main.Name, main.Path));
        var second = _cfg.AddArchive(acc.Id, "2023", _tmp["2023.lookback"], makeCurrent: true);
        // Within one account, neither an archive path nor an archive name may be used twice.
        Assert.Throws<InvalidOperationException>(() => _cfg.AddArchive(acc.Id, "outro", _tmp["2023.lookback"]));
        Assert.Throws<InvalidOperationException>(() => _cfg.AddArchive(acc.Id, "2023", _tmp["x.lookback"]));
        // makeCurrent also switches the account's ArchivePath to the new archive.
        Assert.Equal(second.Path, _cfg.GetAccount(acc.Id)!.ArchivePath);
        Assert.Equal(["2023", "Arquivo principal"], _cfg.ListArchives(acc.Id).Select(a => a.Name));

        Assert.True(_cfg.RenameArchive(main.Id, "Antigo"));
        // Renaming an archive to a name already used by a sibling is refused.
        Assert.Throws<InvalidOperationException>(() => _cfg.RenameArchive(main.Id, "2023"));
        Assert.Throws<InvalidOperationException>(() => _cfg.RemoveArchive(second.Id)); // o atual fica
        Assert.True(_cfg.SetCurrentArchive(main.Id));
        Assert.True(_cfg.RemoveArchive(second.Id));
        Assert.Equal(["Antigo"], _cfg.ListArchives(acc.Id).Select(a => a.Name));

        _cfg.AddRule(acc.Id, "r", "INBOX", 30);
        // Removing the account removes its archives and rules with it.
        Assert.True(_cfg.RemoveAccount(acc.Id));
        Assert.Empty(_cfg.ListAllArchives());
        Assert.Empty(_cfg.ListAllRules());
    }

    [Fact]
    public void Archive_paths_differ_by_case_only_on_case_sensitive_systems()
    {
        var acc = Account();
        var upper = _tmp["Gmail.lookback"].ToUpperInvariant();
        // Path lookup ignores case everywhere except on Linux, where the upper-cased path finds
        // nothing.
        Assert.Equal(!OperatingSystem.IsLinux(), _cfg.FindArchiveByPath(upper) is not null);
        // A path with a "." segment still matches the stored path.
        Assert.NotNull(_cfg.FindArchiveByPath(Path.Combine(_tmp.Root, ".", "Gmail.lookback")));
    }

    [Fact]
    public void Rules()
    {
        var acc = Account();
        var rule = _cfg.AddRule(acc.Id, "Antigos", "INBOX;Enviados", 365, schedule: "semanal", runDay: 3);
        Assert.Equal(rule, _cfg.GetRule(rule.Id));
        // The record copy updates several fields at once, and ArchiveMode is stored as given.
        Assert.True(_cfg.UpdateRule(rule with { Name = "Velhos", SkipFlagged = true, ArchiveMode = "abc" }));
        _cfg.RecordRuleRun(rule.Id, DateTimeOffset.FromUnixTimeSeconds(50), "ok", "10 arquivadas");
        var got = _cfg.ListRules(acc.Id).Single();
        Assert.Equal(("Velhos", true, "abc", "semanal", 3, 50L, "10 arquivadas"),
            (got.Name, got.SkipFlagged, got.ArchiveMode, got.Schedule, got.RunDay, got.LastRunAt, got.LastSummary));
        Assert.Equal(rule.CreatedAt, got.CreatedAt); // o agendamento não mudou
        Assert.True(_cfg.RemoveRule(rule.Id));
        // Removing a rule that is already gone returns false instead of throwing.
        Assert.False(_cfg.RemoveRule(rule.Id));
    }

    [Fact]
    public void Backup_targets_state_and_settings()
    {
        var acc = Account();
        var archive = _cfg.GetCurrentArchive(acc.Id)!;
        var t = _cfg.AddBackupTarget("Disco", "folder", "{\"path\":\"/b\"}", encrypt: true, keep: 3);
        Assert.True(_cfg.UpdateBackupTarget(t with { Keep = 5, RequireBeforeDelete = true }));
        _cfg.RecordBackupRun(t.Id, DateTimeOffset.FromUnixTimeSeconds(70), "ok", "1 ficheiro");
        var got = _cfg.ListBackupTargets().Single();
        Assert.Equal((5, true, 70L, "ok"), (got.Keep, got.RequireBeforeDelete, got.LastRunAt, got.LastStatus));

        _cfg.SetBackupState(t.Id, archive.Id, "3:3:10", "a.zst", DateTimeOffset.FromUnixTimeSeconds(1));
        // State is kept per target and archive pair, so the second call replaces the first row
        // instead of adding one.
        _cfg.SetBackupState(t.Id, archive.Id, "4:4:12", "b.zst", DateTimeOffset.FromUnixTimeSeconds(2));
        Assert.Equal(new BackupStateRow(archive.Id, "4:4:12", "b.zst", 2), _cfg.GetBackupState(t.Id, archive.Id));
        _cfg.ClearBackupState(t.Id);
        Assert.Empty(_cfg.ListBackupState(t.Id));
        _cfg.SetBackupState(t.Id, archive.Id, "4:4:12", "b.zst", DateTimeOffset.FromUnixTimeSeconds(2));
        Assert.True(_cfg.RemoveBackupTarget(t.Id));
        // Removing the target also removed the state row written just before.
        Assert.Null(_cfg.GetBackupState(t.Id, archive.Id));

        // Values are trimmed, and a value that is only whitespace clears the setting, so it reads
        // back as null.
        _cfg.SetSetting("sync.everyMinutes", " 30 ");
        Assert.Equal("30", _cfg.GetSetting("sync.everyMinutes"));
        _cfg.SetSetting("sync.everyMinutes", "  ");
        Assert.Null(_cfg.GetSetting("sync.everyMinutes"));
    }
}
