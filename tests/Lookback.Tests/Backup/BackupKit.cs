using System.Text;
using Lookback.Core;
using Lookback.Core.Backup;
using Lookback.Core.Mail;
using Lookback.Core.Storage;
using Xunit;

namespace Lookback.Tests.Backup;

/// <summary>Shared pieces of the backup tests: archives, settings of the test servers, the state.</summary>
internal static class BackupKit
{
    public const string Passphrase = "frase-passe-de-teste";

    /// <summary>A folder under LOOKBACK_TEST_DIR (or the temp folder), removed by the caller.</summary>
    public static string TempDir()
    {
        var root = Environment.GetEnvironmentVariable("LOOKBACK_TEST_DIR") is { Length: > 0 } d ? d : Path.GetTempPath();
        var dir = Path.Combine(root, "backup-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Adds one message to the archive at <paramref name="path"/> (created when missing).</summary>
    public static void AddMessage(string path, uint uid)
    {
        var raw = Encoding.UTF8.GetBytes(
            $"From: Ana <ana@example.org>\r\nTo: rui@example.org\r\nSubject: Fatura {uid}\r\n" +
            $"Message-ID: <{uid}@example.org>\r\nDate: Mon, 1 Dec 2025 10:00:00 +0000\r\n\r\nCorpo {uid}\r\n");
        using var store = ArchiveStore.Open(path, accountName: "Ana");
        store.AddBatch([new NewMessage("INBOX", "/", 1, uid, raw, Hashing.Sha256Hex(raw), DateTimeOffset.UtcNow, "\\Seen")]);
    }

    public static string Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v
            ? v
            : throw new InvalidOperationException($"{name} is not set: the test servers are started by tests/run.");

    /// <summary>Settings and password of a test server, in a fresh remote folder.</summary>
    public static (BackupSettings Settings, string Password) Server(string kind)
    {
        var sub = "t" + Guid.NewGuid().ToString("N")[..8];
        return kind switch
        {
            "sftp" or "ftps" => (new BackupSettings
            {
                Host = Env($"LOOKBACK_TEST_{kind.ToUpperInvariant()}_HOST"),
                Port = int.Parse(Env($"LOOKBACK_TEST_{kind.ToUpperInvariant()}_PORT")),
                Username = Env($"LOOKBACK_TEST_{kind.ToUpperInvariant()}_USER"),
                RemotePath = Env($"LOOKBACK_TEST_{kind.ToUpperInvariant()}_DIR") + "/" + sub,
            }, Env($"LOOKBACK_TEST_{kind.ToUpperInvariant()}_PASS")),
            "smb" => (new BackupSettings
            {
                Host = Env("LOOKBACK_TEST_SMB_HOST"),
                Share = Env("LOOKBACK_TEST_SMB_SHARE"),
                Username = Env("LOOKBACK_TEST_SMB_USER"),
                RemotePath = sub,
            }, Env("LOOKBACK_TEST_SMB_PASS")),
            _ => throw new ArgumentException(kind),
        };
    }

    public static Task<IBackupProvider> OpenAsync(string kind, BackupSettings s, string? secret) =>
        BackupProviders.OpenAsync(kind, s, secret, CancellationToken.None, null, new GoogleAuth(), new OneDriveAuth());

    /// <summary>
    /// Opens a server target the way a user does: the first connection shows the fingerprint,
    /// which is then stored.
    /// </summary>
    public static async Task<IBackupProvider> OpenTrustedAsync(string kind, BackupSettings s, string password)
    {
        if (kind is "sftp" or "ftps")
            s.Fingerprint = (await Assert.ThrowsAsync<BackupFingerprintException>(() => OpenAsync(kind, s, password))).Fingerprint;
        return await OpenAsync(kind, s, password);
    }

    public sealed class MemoryState : IBackupState
    {
        private readonly Dictionary<string, BackupStateEntry> _rows = new();
        public BackupStateEntry? Get(string key) => _rows.GetValueOrDefault(key);
        public void Set(string key, string fingerprint, string fileName) => _rows[key] = new(fingerprint, fileName);
    }
}
