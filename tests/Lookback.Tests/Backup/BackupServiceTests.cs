/*
 * Runs full backup jobs through BackupService against a local folder and against sftp, ftps and
 * smb test servers, then lists and restores what was sent. CycleAsync keeps one in-memory state
 * across runs, so an unchanged archive is skipped and the file name depends on the simulated run
 * time. WithTemp gives each test a scratch folder and deletes it afterwards. The settings test
 * sends only the extras JSON with no accounts.
 */
using System.Text;
using Lookback.Core.Backup;
using Lookback.Core.Storage;
using Xunit;
using static Lookback.Tests.Backup.BackupKit;

namespace Lookback.Tests.Backup;

/// <summary>A full backup job through BackupService against each real destination.</summary>
public class BackupServiceTests
{
    [Fact]
    public Task LocalFolder() => WithTemp(async tmp =>
    {
        await using var p = await OpenAsync("local", new BackupSettings { Path = Path.Combine(tmp, "dest") }, null);
        await CycleAsync(p, tmp);
    });

    [Theory]
    [InlineData("sftp")]
    [InlineData("ftps")]
    [InlineData("smb")]
    public Task Server(string kind) => WithTemp(async tmp =>
    {
        // The server settings come from the test environment; OpenTrustedAsync stores the
        // fingerprint shown on the first connection.
        var (s, pw) = BackupKit.Server(kind);
        await using var p = await OpenTrustedAsync(kind, s, pw);
        await CycleAsync(p, tmp);
    });

    /// <summary>
    /// Backs up one archive four times (keep 2, encrypted): sent, skipped while unchanged, sent
    /// twice more with the oldest pruned; then lists and restores.
    /// </summary>
    private static async Task CycleAsync(IBackupProvider p, string tmp)
    {
        var archive = Path.Combine(tmp, "ana.db");
        AddMessage(archive, 1);
        var src = new BackupSource("Ana", archive, "Principal", "arc1");
        var state = new MemoryState();
        // File names come from the run time, so 10:00 UTC gives 20260105-100000.
        var t0 = new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
        // Each run keeps 2 copies, encrypts with the passphrase and shares state, offset by the
        // given hours from t0.
        Task<BackupReport> Run(int hours) => BackupService.RunAsync([src], p, Passphrase, 2, t0.AddHours(hours),
                                                                  Path.Combine(tmp, "work"), state: state);

        var first = (await Run(0)).Accounts.Single();
        Assert.True(first.Ok, first.Error);
        Assert.Equal("Ana__Principal__20260105-100000.arquivo.db.lkb", first.FileName);

        // An hour later the archive is unchanged, so the run is skipped and reports the earlier
        // file.
        var again = (await Run(1)).Accounts.Single();
        Assert.True(again.Skipped);
        Assert.Equal(first.FileName, again.FileName);

        AddMessage(archive, 2);
        Assert.False((await Run(2)).Accounts.Single().Skipped);
        AddMessage(archive, 3);
        var last = (await Run(3)).Accounts.Single();
        Assert.True(last.Ok, last.Error);
        // The runs at 10:00, 12:00 and 13:00 left three copies; keeping 2 prunes the 10:00 one.
        Assert.Equal(1, last.Pruned);

        var listed = BackupService.Interpret(await p.ListAsync(default));
        // The listing is newest first and holds only the two kept copies.
        Assert.Equal(["Ana__Principal__20260105-130000.arquivo.db.lkb", "Ana__Principal__20260105-120000.arquivo.db.lkb"],
                     listed.Select(e => e.FileName));
        Assert.All(listed, e => Assert.True(e is { Account: "Ana", Archive: "Principal", Encrypted: true }));
        // The newest entry's size equals the bytes the last run sent.
        Assert.Equal(last.Bytes, listed[0].Size);

        var dest = Path.Combine(tmp, "restored", "ana.db");
        await BackupService.RestoreAsync(p, listed[0].FileName, Passphrase, dest);
        string want, got;
        using (var a = ArchiveStore.Open(archive, false)) want = a.Fingerprint();
        using (var b = ArchiveStore.Open(dest, false)) got = b.Fingerprint();
        Assert.Equal(want, got);

        // Restoring onto an existing file throws IOException.
        await Assert.ThrowsAsync<IOException>(() => BackupService.RestoreAsync(p, listed[0].FileName, Passphrase, dest));
        var other = Path.Combine(tmp, "restored", "other.db");
        await Assert.ThrowsAsync<BackupDecryptionException>(
            () => BackupService.RestoreAsync(p, listed[1].FileName, "outra-frase-passe", other));
        // A failed restore leaves no file at all that starts with the target name.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(other)!, "other.db*"));
    }

    [Fact]
    public Task SettingsCopyIsRestored() => WithTemp(async tmp =>
    {
        await using var p = await OpenAsync("local", new BackupSettings { Path = Path.Combine(tmp, "dest") }, null);
        var json = Encoding.UTF8.GetBytes("{\"format\":\"Lookback\",\"accounts\":[]}");
        var r = await BackupService.RunAsync([], p, Passphrase, 3, DateTimeOffset.UtcNow, Path.Combine(tmp, "work"),
                                             extras: new BackupExtras(json));
        var sent = r.Extras.Single();
        Assert.True(sent.Ok, sent.Error);

        var dest = Path.Combine(tmp, "definicoes.json");
        await BackupService.RestoreAsync(p, sent.FileName, Passphrase, dest);
        Assert.Equal(json, await File.ReadAllBytesAsync(dest));
    });

    private static async Task WithTemp(Func<string, Task> body)
    {
        var tmp = TempDir();
        // Cleanup errors are ignored so they don't hide the test's own result.
        try { await body(tmp); }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }
}
