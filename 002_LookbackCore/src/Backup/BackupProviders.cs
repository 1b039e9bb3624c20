using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Lookback.Core.Backup;

/// <summary>Provider local — pasta à escolha do utilizador (rede, disco externo).</summary>
public sealed class LocalBackupProvider : IBackupProvider
{
    private readonly string _dir;

    public LocalBackupProvider(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
    }

    private string PathOf(string name)
    {
        // Rejects any name with a directory part, such as "x/y" or "..\\y", so every file stays
        // inside _dir.
        if (name != Path.GetFileName(name)) throw new ArgumentException("Nome inválido.", nameof(name));
        return Path.Combine(_dir, name);
    }

    public async Task UploadAsync(string name, Stream data, CancellationToken ct)
    {
        var final = PathOf(name);
        var part = final + ".part";
        try
        {
            await using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None,
                                                 81920, useAsync: true))
            {
                await data.CopyToAsync(fs, ct);
                await fs.FlushAsync(ct);
                // Forces the bytes to disk before the rename makes the file visible under its
                // final name.
                fs.Flush(flushToDisk: true);
            }
            File.Move(part, final, overwrite: true);   // o ficheiro só passa a existir completo
        }
        catch
        {
            // Best-effort cleanup. A failure here must not hide the original error.
            try { File.Delete(part); } catch { }
            throw;
        }
    }

    public async Task DownloadAsync(string name, Stream destination, CancellationToken ct)
    {
        await using var fs = new FileStream(PathOf(name), FileMode.Open, FileAccess.Read, FileShare.Read,
                                            81920, useAsync: true);
        await fs.CopyToAsync(destination, ct);
    }

    /// <summary>
    /// .part files are unfinished uploads and are never listed.
    /// </summary>
    public Task<IReadOnlyList<RemoteBackupFile>> ListAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<RemoteBackupFile>>(
            new DirectoryInfo(_dir).GetFiles()
                .Where(f => !f.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                .Select(f => new RemoteBackupFile(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
                .ToList());

    public Task DeleteAsync(string name, CancellationToken ct)
    {
        File.Delete(PathOf(name));
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>
/// SFTP (SSH) com pasta remota. Biblioteca SSH.NET — síncrona — corrida em tarefas de fundo.
/// </summary>
public sealed class SftpBackupProvider : IBackupProvider
{
    private readonly SftpClient _client;
    private readonly string _dir;

    private SftpBackupProvider(SftpClient client, string dir) { _client = client; _dir = dir; }

    /// <summary>Liga e, primeiro, entrega a impressão digital vista.</summary>
    public static Task<IBackupProvider> ConnectAsync(BackupSettings s, string? password, CancellationToken ct) =>
        Task.Run<IBackupProvider>(() =>
        {
            // Port 0 means the SSH default, 22.
            var client = new SftpClient(new ConnectionInfo(
                    s.Host.Trim(), s.Port == 0 ? 22 : s.Port, s.Username.Trim(),
                    new PasswordAuthenticationMethod(s.Username.Trim(), password ?? string.Empty))
                { Timeout = TimeSpan.FromSeconds(30) });

            string? seen = null;
            client.HostKeyReceived += (_, e) =>
            {
                seen = BackupProviders.Hex(SHA256.HashData(e.HostKey));
                // Trust is granted only when the key hash matches the stored fingerprint, so an
                // unknown or changed key makes Connect throw and reaches the catch below with seen
                // set.
                e.CanTrust = BackupProviders.SameFingerprint(seen, s.Fingerprint);   // só confiável se bater com a guardada
            };

            try
            {
                client.Connect();
            }
            catch (SshConnectionException) when (seen is not null
                                                 && !BackupProviders.SameFingerprint(seen, s.Fingerprint))
            {
                client.Dispose();
                // An empty stored fingerprint means a first connection, not a changed server, so
                // the wording differs.
                throw new BackupFingerprintException(string.IsNullOrEmpty(s.Fingerprint)
                        ? "Confirme a identidade do servidor antes de continuar."
                        : "A identidade do servidor mudou. Se não esperava isto, não continue.", seen);
            }
            catch { client.Dispose(); throw; }

            // "/backups/" becomes "/backups". An empty or blank path becomes "." (the login
            // folder). "/" trims to "", which is stored as "/" below.
            var dir = string.IsNullOrWhiteSpace(s.RemotePath) ? "." : s.RemotePath.Trim().TrimEnd('/');
            EnsureDirectory(client, dir);
            return new SftpBackupProvider(client, dir == "" ? "/" : dir);
        }, ct);

    /// <summary>Cria a pasta de destino, e as intermédias que faltarem.</summary>
    private static void EnsureDirectory(SftpClient client, string dir)
    {
        if (dir is "." or "" or "/") return;
        // Builds each prefix in turn, e.g. "/a/b" checks "/a" then "/a/b", and "a/b" checks "a"
        // then "a/b".
        var acc = dir.StartsWith('/') ? "/" : "";
        foreach (var part in dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            acc = acc.Length == 0 || acc == "/" ? acc + part : acc + "/" + part;
            if (!client.Exists(acc)) client.CreateDirectory(acc);
        }
    }

    /// <summary>
    /// With "." names stay relative to the login folder. With "/" the trim gives "/name".
    /// </summary>
    private string Remote(string name) => _dir == "." ? name : _dir.TrimEnd('/') + "/" + name;

    /// <summary>Envia primeiro como .part e só depois toma o nome final.</summary>
    public Task UploadAsync(string name, Stream data, CancellationToken ct) => Task.Run(() =>
    {
        var final = Remote(name);
        var part = final + ".part";
        var previousGone = false;
        try
        {
            _client.UploadFile(data, part, canOverride: true);
            // The existing final file is removed first so the rename does not run into it.
            if (_client.Exists(final)) { _client.DeleteFile(final); previousGone = true; }
            _client.RenameFile(part, final);
        }
        catch
        {
            // Once the previous file is gone the verified .part is the only copy left, so it stays.
            try { if (!previousGone && _client.Exists(part)) _client.DeleteFile(part); } catch { }
            throw;
        }
    }, ct);

    public Task DownloadAsync(string name, Stream destination, CancellationToken ct) =>
        Task.Run(() => _client.DownloadFile(Remote(name), destination), ct);

    public Task<IReadOnlyList<RemoteBackupFile>> ListAsync(CancellationToken ct) => Task.Run<IReadOnlyList<RemoteBackupFile>>(() =>
        _client.ListDirectory(_dir)
            .Where(f => f.IsRegularFile && !f.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
            .Select(f => new RemoteBackupFile(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
            .ToList(), ct);

    public Task DeleteAsync(string name, CancellationToken ct) =>
        Task.Run(() => _client.DeleteFile(Remote(name)), ct);

    public ValueTask DisposeAsync()
    {
        // Disconnect errors are ignored so Dispose always runs.
        try { if (_client.IsConnected) _client.Disconnect(); } catch { }
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// FTP protegido (FTPS, TLS explícito). FluentFTP assíncrona.
/// </summary>
public sealed class FtpsBackupProvider : IBackupProvider
{
    private readonly AsyncFtpClient _client;
    private readonly string _dir;

    private FtpsBackupProvider(AsyncFtpClient client, string dir) { _client = client; _dir = dir; }

    private static AsyncFtpClient NewClient(BackupSettings s, string? password, Action<string>? seenCertificate)
    {
        // Port 0 means the FTP default, 21.
        var client = new AsyncFtpClient(s.Host.Trim(), s.Username.Trim(), password ?? string.Empty,
                                        s.Port == 0 ? 21 : s.Port);
        client.Config.EncryptionMode = FtpEncryptionMode.Explicit;     // começa claro e passa a TLS — o FTPS comum
        client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        client.Config.ConnectTimeout = 30000;
        client.Config.ValidateAnyCertificate = false;   // a cadeia continua a ser validada
        client.ValidateCertificate += (_, e) =>
        {
            var cert = e.Certificate;
            if (cert is null) { e.Accept = false; return; }             // sem certificado, sem ligação
            var pin = BackupProviders.Hex(cert.GetCertHash(HashAlgorithmName.SHA256));
            // A chain that validates with no policy errors is enough. Otherwise, such as with a
            // self-signed certificate, only the stored pin lets it through.
            e.Accept = e.PolicyErrors == System.Net.Security.SslPolicyErrors.None   // certificado confiável → basta
                       || BackupProviders.SameFingerprint(pin, s.Fingerprint);       // autoassinado → só se bater com a guardada
            // Only a refused certificate reaches the receiver, so a later login failure is not
            // reported as an unknown certificate.
            if (!e.Accept) seenCertificate?.Invoke(pin);
        };
        return client;
    }

    /// <summary>Liga; um certificado não reconhecido é devolvido ao utilizador para confirmação.</summary>
    public static async Task<IBackupProvider> ConnectAsync(BackupSettings s, string? password, CancellationToken ct)
    {
        string? seen = null;
        var client = NewClient(s, password, p => seen = p);
        try { await client.Connect(ct); }
        catch when (seen is not null && !BackupProviders.SameFingerprint(seen, s.Fingerprint))
        {
            client.Dispose();
            throw new BackupFingerprintException(string.IsNullOrEmpty(s.Fingerprint)
                    ? "O certificado do servidor não é reconhecido pelo sistema. Confirme a identidade do servidor antes de continuar."
                    : "O certificado do servidor mudou. Se não esperava isto, não continue.", seen);
        }
        catch { client.Dispose(); throw; }

        // "/x/" becomes "/x". A blank path or "/" ends up as "/", which is never created.
        var dir = string.IsNullOrWhiteSpace(s.RemotePath) ? "/" : s.RemotePath.Trim().TrimEnd('/');
        if (dir == "") dir = "/";
        if (dir != "/" && !await client.DirectoryExists(dir, ct))
            await client.CreateDirectory(dir, true, ct);
        return new FtpsBackupProvider(client, dir);
    }

    /// <summary>
    /// Avoids "//name" when the folder is the root.
    /// </summary>
    private string Remote(string name) => _dir == "/" ? "/" + name : _dir + "/" + name;

    public async Task UploadAsync(string name, Stream data, CancellationToken ct)
    {
        var final = Remote(name);
        var part = final + ".part";
        var previousGone = false;
        try
        {
            // Overwrite replaces a .part left behind by an earlier failed attempt.
            var status = await _client.UploadStream(data, part, FtpRemoteExists.Overwrite, false, null, ct);
            // A Failed status is turned into an exception so the catch removes the partial file.
            if (status == FtpStatus.Failed) throw new IOException("O servidor recusou o envio.");
            if (await _client.FileExists(final, ct)) { await _client.DeleteFile(final, ct); previousGone = true; }
            await _client.Rename(part, final, ct);
        }
        catch
        {
            // CancellationToken.None lets the cleanup run even when ct is what cancelled the
            // upload. Cleanup errors are swallowed so the original exception is the one rethrown.
            // Once the previous file is gone the verified .part is the only copy left, so it stays.
            try { if (!previousGone && await _client.FileExists(part, CancellationToken.None)) await _client.DeleteFile(part, CancellationToken.None); }
            catch { }
            throw;
        }
    }

    public async Task DownloadAsync(string name, Stream destination, CancellationToken ct)
    {
        // DownloadStream reports failure by returning false, so it is raised here as an exception.
        if (!await _client.DownloadStream(destination, Remote(name), 0, null, ct))
            throw new IOException("Não foi possível transferir o ficheiro.");
    }

    public async Task<IReadOnlyList<RemoteBackupFile>> ListAsync(CancellationToken ct)
    {
        var items = await _client.GetListing(_dir, ct);
        return items.Where(i => i.Type == FtpObjectType.File && !i.Name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    .Select(i => new RemoteBackupFile(i.Name, i.Size, new DateTimeOffset(i.Modified.ToUniversalTime(), TimeSpan.Zero)))
                    .ToList();
    }

    public Task DeleteAsync(string name, CancellationToken ct) => _client.DeleteFile(Remote(name), ct);

    public ValueTask DisposeAsync()
    {
        try { _client.Dispose(); } catch (Exception) { }
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Os tipos de destino e o que é comum aos fornecedores: validar as configurações, abrir o
/// fornecedor certo e comparar impressões digitais.
/// </summary>
public static class BackupProviders
{
    /// <summary>Os tipos de destino aceites.</summary>
    public static readonly IReadOnlyList<string> Kinds = ["local", "sftp", "ftps", "smb", "gdrive", "onedrive"];

    /// <summary>
    /// Lower-case hex, the same form as <see cref="Hashing.Sha256Hex"/>.
    /// </summary>
    public static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Case, ":" and spaces are ignored, so "AB:CD" matches "abcd". Nothing stored never matches.
    /// </summary>
    public static bool SameFingerprint(string seen, string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return false;
        static string Norm(string f) => new(f.Where(ch => ch != ':' && !char.IsWhiteSpace(ch)).ToArray());
        return string.Equals(Norm(seen), Norm(stored), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>O que falta ou está errado nas configurações de um destino; <c>null</c> se estão completas.</summary>
    public static string? Validate(string kind, BackupSettings s)
    {
        if (s.Port is < 0 or > 65535)
            return "A porta tem de estar entre 1 e 65535.";
        static bool Blank(string? v) => string.IsNullOrWhiteSpace(v);
        switch (kind)
        {
            case "local":
                return Blank(s.Path) ? "Indique a pasta onde guardar as cópias." : null;
            case "sftp":
            case "ftps":
                if (Blank(s.Host)) return "Indique o servidor.";
                return Blank(s.Username) ? "Indique o utilizador." : null;
            case "smb":
                if (Blank(s.Host)) return "Indique o servidor.";
                if (Blank(s.Share)) return "Indique a partilha.";
                return s.Port is 0 or 445 ? null : "O SMB só é suportado na porta 445.";
            case "gdrive":
                return null;
            case "onedrive":
                return Blank(s.ClientId)
                    ? "O Microsoft 365 não está configurado neste computador (falta o ID da aplicação)."
                    : null;
            default:
                return "Tipo de destino desconhecido: " + kind + ".";
        }
    }

    /// <summary>
    /// Abre o fornecedor do tipo indicado. <paramref name="secret"/> é a palavra-passe ou, numa
    /// nuvem, a sessão guardada; quando a nuvem a renova, o novo valor vai para
    /// <paramref name="onSecretUpdated"/>.
    /// </summary>
    public static async Task<IBackupProvider> OpenAsync(
        string kind, BackupSettings s, string? secret, CancellationToken ct,
        Action<string>? onSecretUpdated, IGoogleAuth google, IOneDriveAuth oneDrive) => kind switch
    {
        "local" => new LocalBackupProvider(s.Path!),
        "sftp" => await SftpBackupProvider.ConnectAsync(s, secret, ct),
        "ftps" => await FtpsBackupProvider.ConnectAsync(s, secret, ct),
        "smb" => await SmbBackupProvider.ConnectAsync(s, secret ?? "", ct),
        "gdrive" => await GoogleDriveBackupProvider.ConnectAsync(s, secret ?? "", onSecretUpdated, ct, google),
        "onedrive" => await OneDriveBackupProvider.ConnectAsync(s, secret ?? "", onSecretUpdated, ct, oneDrive),
        _ => throw new ArgumentException("Tipo de destino desconhecido: " + kind + ".", nameof(kind)),
    };
}
