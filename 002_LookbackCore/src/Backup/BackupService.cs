using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Lookback.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Lookback.Core.Backup;

/// <summary>
/// Cópias de segurança dos arquivos para a cloud.
/// Snapshot consistente por conta → verificação de integridade → cifra → envio
/// → retenção.
/// </summary>
public static class BackupService
{
    // O sufixo identifica o TIPO de ficheiro copiado, para a cloud listar
    // categorias independentes. ".lkb" acrescenta-se sempre por fim e marca
    // ficheiros cifrados; os padrões terminam em "$", logo "…lkb.db" nunca
    // seria apanhado por eles.
    public const string FileSuffix     = ".arquivo.db";
    /// <summary>
    /// The ".lkb" marker for encryption is always appended after these suffixes, and the "$" in the
    /// patterns keeps the suffixes from matching anywhere other than the end of a name.
    /// </summary>
    public const string OnlineSuffix   = ".online.db";
    public const string SettingsPrefix = "lookback-definicoes";
    public const string SettingsSuffix = ".json";

    /// <summary>
    /// Formato atual: "{conta}__{arquivo}__YYYYMMDD-HHMMss.arquivo.db".
    /// </summary>
    private static readonly Regex CurrentPattern = new(
        "^(?<acc>.+?)__(?<arc>.+?)__(?<ts>\\d{8}-\\d{6})" + Regex.Escape(FileSuffix) + "(?<enc>" + Regex.Escape(".lkb") + ")?$",
        RegexOptions.CultureInvariant);
    /// <summary>Formato antigo: "{conta}_YYYYMMDD-HHMMss.arquivo.db".</summary>
    private static readonly Regex LegacyPattern = new(
        "^(?<acc>.+)_(?<ts>\\d{8}-\\d{6})" + Regex.Escape(FileSuffix) + "(?<enc>" + Regex.Escape(".lkb") + ")?$",
        RegexOptions.CultureInvariant);

    /// <summary>Nomes de pasta/ficheiro seguros, preservando o nome (acentos incluídos).</summary>
    public static string SafeName(string name)
    {
        // Spaces also become "_", so legacy names never contain a space. NamePattern rebuilds the
        // same prefix with this function, so the two must stay identical or retention would miss
        // older copies.
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(ch =>
            Array.IndexOf(invalid, ch) >= 0 || ch == ' ' ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "conta" : safe;
    }

    /// <summary>
    /// Parte de um nome de ficheiro: caracteres inválidos passam a "_" e
    /// repetições de "_" colapsam num só.
    /// </summary>
    public static string Part(string name, string fallback = "conta")
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Runs of "_" collapse into one, so "a__b" becomes "a_b". Without this, an account or
        // archive name could contain the "__" separator and CurrentPattern would split it wrongly.
        var safe = Regex.Replace(new string(name.Select(ch =>
            Array.IndexOf(invalid, ch) >= 0 ? '_' : ch).ToArray()), "_{2,}", "_")
            .Trim().Trim('_').TrimEnd('.', ' ');
        return safe.Length == 0 ? fallback : safe;
    }

    /// <summary>
    /// "{conta}_YYYYMMDD-HHMMss.arquivo.db" (.lkb no fim quando cifrado) — o
    /// formato antigo de upload.
    /// </summary>
    public static string FileNameFor(string accountName, DateTimeOffset when, bool encrypted)
        => $"{SafeName(accountName)}_{Stamp(when)}{FileSuffix}{(encrypted ? ".lkb" : "")}";
    /// <summary>
    /// "{conta}__{arquivo}__YYYYMMDD-HHMMss.arquivo.db" na cloud.
    /// </summary>
    public static string FileNameFor(string accountName, string archiveName, DateTimeOffset when, bool encrypted)
        => $"{Part(accountName)}__{Part(archiveName, "arquivo")}__{Stamp(when)}{FileSuffix}{(encrypted ? ".lkb" : "")}";
    /// <summary>
    /// The stamp is in UTC and invariant culture. It is fixed-width, so sorting names ordinally
    /// gives chronological order within one prefix, which PruneAsync relies on.
    /// </summary>
    private static string Stamp(DateTimeOffset when)
        => when.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The optional ".lkb" group lets encrypted and plain copies of the same source share one
    /// retention count.
    /// </summary>
    private static Regex Pattern(string prefix, string suffix)
        => new("^" + Regex.Escape(prefix) + "(\\d{8}-\\d{6})" + Regex.Escape(suffix) + "(" + Regex.Escape(".lkb") + ")?$",
               RegexOptions.CultureInvariant);

    /// <summary>Padrão dos ficheiros da própria origem, para a retenção não
    /// apagar os ficheiros de outra conta/arquivo.</summary>
    private static Regex NamePattern(BackupSource src)
        => src.ArchiveName != null
            ? Pattern(Part(src.AccountName) + "__" + Part(src.ArchiveName, "arquivo") + "__", FileSuffix)
            : Pattern(SafeName(src.AccountName) + "_", FileSuffix);

    /// <summary>Reconhece um nome de ficheiro de cópia (os dois formatos) e extrai conta, data e cifra.</summary>
    public static IReadOnlyList<BackupEntry> Interpret(IEnumerable<RemoteBackupFile> files)
    {
        var list = new List<BackupEntry>();
        foreach (var f in files)
        {
            // CurrentPattern is tried first because a current-format name would also match
            // LegacyPattern, whose greedy account group would swallow "conta__arquivo_".
            var m = CurrentPattern.Match(f.Name);
            string archive = "";
            if (m.Success)
            {
                archive = m.Groups["arc"].Value;
            }
            else
            {
                m = LegacyPattern.Match(f.Name);
                // Names in neither format, such as settings or online copies, are silently left
                // out of the listing.
                if (!m.Success) continue;
            }
            // Eight and six digits can still form an impossible date, such as month 13. Such names
            // are skipped instead of throwing.
            if (!DateTime.TryParseExact(
                    m.Groups["ts"].Value, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ts)) continue;
            list.Add(new BackupEntry(f.Name, m.Groups["acc"].Value, new DateTimeOffset(ts, TimeSpan.Zero),
                                     m.Groups["enc"].Success, f.Size, archive));
        }
        // Listing order is newest first, then account, then archive, compared case-insensitively.
        return list.OrderByDescending(e => e.CreatedAt).ThenBy(e => e.Account, StringComparer.OrdinalIgnoreCase)
                   .ThenBy(e => e.Archive, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static async Task<BackupReport> RunAsync(
        IReadOnlyList<BackupSource> sources, IBackupProvider provider,
        string? passphrase, int keep, DateTimeOffset now, string tempDir,
        IProgress<BackupProgress>? progress = null, CancellationToken ct = default,
        IBackupState? state = null, BackupExtras? extras = null)
    {
        Directory.CreateDirectory(tempDir);
        var report = new BackupReport();
        var onlineCaches = extras?.OnlineCaches ?? Array.Empty<BackupOnlineSource>();
        // total counts every item shown in progress: one per source, one for the settings if
        // present, and one per online cache. For example, 3 sources, settings and 2 caches gives
        // 6.
        var total = sources.Count + (extras?.SettingsJson != null ? 1 : 0) + onlineCaches.Count;
        // Um só listing por execução, mantido pelos uploads. Melhor esforço:
        // se a listagem falhar, fica vazio (e volta-se a enviar).
        Dictionary<string, long>? existing = null;
        // The listing is fetched lazily and at most once. It is only needed when a source can be
        // skipped as unchanged, which requires both state and a key.
        async Task<Dictionary<string, long>?> Existing()
        {
            if (existing != null) return existing;
            try
            {
                existing = (await provider.ListAsync(ct)).ToDictionary(f => f.Name, f => f.Size, StringComparer.Ordinal);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // If listing fails, the result is an empty map, so the skip check never matches
                // and every source is uploaded again rather than the run failing.
                existing = new Dictionary<string, long>();
            }
            return existing;
        }

        for (var i = 0; i < sources.Count; i++)
        {
            var src = sources[i];
            // Cancellation is checked between items, so the report keeps whatever finished before
            // it.
            if (ct.IsCancellationRequested)
            {
                report.Cancelled = true;
                return report;
            }
            try
            {
                report.Accounts.Add(await BackupOneAsync(
                    src, provider, passphrase, keep, now, tempDir, i, total, progress, state,
                    state != null && src.Key != null ? await Existing() : null, ct));
            }
            catch (OperationCanceledException)
            {
                report.Cancelled = true;
                return report;
            }
            catch (Exception ex)
            {
                // A failure in one source is recorded as a failed result and the loop goes on to
                // the next source.
                report.Accounts.Add(new BackupAccountResult(src.AccountName, null, 0, false, ex.Message, 0, passphrase != null,
                    src.ArchiveName ?? ""));
            }
        }

        // Ficheiros do tipo próprio (definições, sem snapshot), depois das contas.
        var next = sources.Count;
        if (extras?.SettingsJson != null)
        {
            if (ct.IsCancellationRequested)
            {
                report.Cancelled = true;
                return report;
            }
            try
            {
                report.Extras.Add(await BackupSettingsAsync(
                    extras.SettingsJson, provider, passphrase, keep, now,
                    tempDir, next, total, progress, ct));
            }
            catch (OperationCanceledException)
            {
                report.Cancelled = true;
                return report;
            }
            catch (Exception ex)
            {
                report.Extras.Add(new BackupAccountResult("Definições", null, 0, false, ex.Message, 0, passphrase != null, SettingsPrefix));
            }
            // next advances whether the item succeeded or failed, so progress indices stay aligned
            // with total.
            next++;
        }
        foreach (var online in onlineCaches)
        {
            if (ct.IsCancellationRequested)
            {
                report.Cancelled = true;
                return report;
            }
            try
            {
                report.Extras.Add(await BackupOnlineAsync(
                    online, provider, passphrase, keep, now, tempDir,
                    next, total, progress, ct));
            }
            catch (OperationCanceledException)
            {
                report.Cancelled = true;
                return report;
            }
            catch (Exception ex)
            {
                // Nome da conta como "conta" do resultado.
                report.Extras.Add(new BackupAccountResult(online.AccountName, null, 0, false, ex.Message, 0, passphrase != null, "online.db"));
            }
            next++;
        }
        return report;
    }

    /// <summary>Rótulo para progresso/histórico de um ficheiro de uma conta.</summary>
    private static string Label(string account, string? archive)
        => string.IsNullOrEmpty(archive) ? account : account + " · " + archive;

    private static async Task<BackupAccountResult> BackupOneAsync(
        BackupSource src, IBackupProvider provider, string? passphrase,
        int keep, DateTimeOffset now, string tempDir,
        int index, int total, IProgress<BackupProgress>? progress, IBackupState? state,
        Dictionary<string, long>? existing, CancellationToken ct)
    {
        var encrypted = passphrase != null;
        var snapshot  = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".db");
        var cipher = snapshot + ".lkb";

        var label = Label(src.AccountName, src.ArchiveName);
        var archiveName = src.ArchiveName ?? "";
        try
        {
            if (!File.Exists(src.ArchivePath))
            {
                throw new FileNotFoundException("O ficheiro de arquivo não existe: " + src.ArchivePath);
            }

            // 1) Snapshot consistente — nunca copiar a .db viva (está em WAL,
            // a copiar pode sair corrompida).
            string? fingerprint = null;
            progress?.Report(new BackupProgress(label, "A criar a cópia consistente", index, total));
            // The live database is opened only to read the fingerprint and take the snapshot. The
            // using block closes it before the copy is checked and sent.
            using (var store = ArchiveStore.Open(src.ArchivePath, false, 9, src.AccountName, true))
            {
                if (state != null && src.Key != null)
                {
                    fingerprint = store.Fingerprint();
                    var prev = state.Get(src.Key);
                    // A skip needs four things: the same fingerprint, the same encryption choice
                    // as the previous upload, that file still present in the cloud, and a listing
                    // available. Otherwise it uploads again.
                    if (prev != null && prev.Fingerprint == fingerprint && existing != null
                        && prev.FileName.EndsWith(".lkb", StringComparison.OrdinalIgnoreCase) == encrypted
                        && existing.TryGetValue(prev.FileName, out var prevSize))
                    {
                        progress?.Report(new BackupProgress(label, "Sem alterações", index, total));
                        // An unchanged source returns before retention, so nothing is pruned on
                        // this run.
                        return new BackupAccountResult(src.AccountName, prev.FileName, prevSize, true, null, 0, encrypted, archiveName, Skipped: true);
                    }
                }
                // The snapshot is written under a random name in tempDir, so concurrent or failed
                // runs never collide.
                store.SnapshotTo(snapshot);
            }

            // 2) Verificar a integridade da cópia antes de a enviar.
            using (var copy = ArchiveStore.Open(snapshot, false, 9, null, true))
            {
                // Anything other than exactly "ok" aborts the copy before upload, so a damaged
                // snapshot never replaces older good copies.
                var integrity = copy.IntegrityCheck();
                if (integrity != "ok")
                {
                    throw new InvalidDataException("O arquivo falhou a verificação de integridade: " + integrity);
                }
            }

            // 3) Cifrar (opcional).
            var toSend = snapshot;
            if (encrypted)
            {
                progress?.Report(new BackupProgress(label, "A cifrar", index, total));
                using (var input = File.OpenRead(snapshot))
                using (var output = File.Create(cipher))
                {
                    await BackupCrypto.EncryptAsync(input, output, passphrase!, ct);
                }
                toSend = cipher;
            }

            // 4) Enviar — primeiro o ficheiro, só depois mais velhas a sair.
            var name = src.ArchiveName == null
                ? FileNameFor(src.AccountName, now, encrypted)
                : FileNameFor(src.AccountName, src.ArchiveName!, now, encrypted);
            // The size is taken from the file actually sent, which is the encrypted one when
            // encrypting.
            var size = new FileInfo(toSend).Length;
            progress?.Report(new BackupProgress(label, "A enviar", index, total));
            using (var upload = File.OpenRead(toSend))
            {
                // The upload comes before pruning, so a failed upload leaves the existing copies
                // untouched.
                await provider.UploadAsync(name, upload, ct);
            }
            if (state != null && src.Key != null && fingerprint != null)
            {
                // State is recorded only after a successful upload. existing is updated too, so a
                // later source in the same run sees this file.
                state.Set(src.Key, fingerprint, name);
                if (existing != null) existing[name] = size;
            }

            // 5) Retenção — só os ficheiros desta conta/arquivo.
            var (pruned, pruneError) = await TryPruneAsync(provider, NamePattern(src), keep, name, ct);
            return new BackupAccountResult(src.AccountName, name, size, true, pruneError, pruned, encrypted, archiveName);
        }
        finally
        {
            // The temporary files are removed on every path, including the unchanged early return
            // and exceptions.
            TryDelete(snapshot);
            TryDelete(cipher);
        }
    }

    /// <summary>O ficheiro de definições: o JSON vai para um ficheiro
    /// temporário e daí pela mesma via (cifra + retenção) das cópias.</summary>
    private static async Task<BackupAccountResult> BackupSettingsAsync(
        byte[] json, IBackupProvider provider, string? passphrase,
        int keep, DateTimeOffset now, string tempDir,
        int index, int total, IProgress<BackupProgress>? progress,
        CancellationToken ct)
    {
        var encrypted = passphrase != null;
        var plain = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + SettingsSuffix);
        var cipher = plain + ".lkb";
        try
        {
            await File.WriteAllBytesAsync(plain, json, ct);
            // Settings use their own prefix and suffix, so they never match the archive patterns
            // in Interpret or retention.
            var name = $"{SettingsPrefix}__{Stamp(now)}{SettingsSuffix}" +
                       (encrypted ? ".lkb" : "");
            var size = await SendAsync(provider, plain, cipher, name, passphrase,
                "Definições", index, total, progress, ct);
            var (pruned, pruneError) = await TryPruneAsync(provider,
                Pattern(SettingsPrefix + "__", SettingsSuffix),
                keep, name, ct);
            return new BackupAccountResult("Definições", name, size, true, pruneError, pruned, encrypted, SettingsPrefix);
        }
        finally
        {
            TryDelete(plain);
            TryDelete(cipher);
        }
    }

    /// <summary>Cópia da cache online de uma conta: o ficheiro <c>{id}.online.db</c> inteiro, num prefixo por conta.
    /// Por snapshot (VACUUM INTO) — a cache pode estar em WAL a escrever, o mesmo cuidado dos arquivos.</summary>
    private static async Task<BackupAccountResult> BackupOnlineAsync(
        BackupOnlineSource src, IBackupProvider provider, string? passphrase,
        int keep, DateTimeOffset now, string tempDir,
        int index, int total, IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        var encrypted = passphrase != null;
        var snapshot  = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ".db");
        var cipher = snapshot + ".lkb";
        var label = Label(src.AccountName, "online.db");
        try
        {
            if (!File.Exists(src.Path))
            {
                throw new FileNotFoundException("A cache online não existe: " + src.Path);
            }
            progress?.Report(new BackupProgress(label, "A criar a cópia consistente", index, total));
            SnapshotSqlite(src.Path, snapshot);

            // Um prefixo por conta, no mesmo padrão de FileNameFor.
            var prefix = Part(src.AccountName) + "__online__";
            var name = prefix + Stamp(now) + OnlineSuffix + (encrypted ? ".lkb" : "");
            var size = await SendAsync(provider, snapshot, cipher, name, passphrase, label, index, total, progress, ct);
            var (pruned, pruneError) = await TryPruneAsync(provider, Pattern(prefix, OnlineSuffix), keep, name, ct);
            return new BackupAccountResult(src.AccountName, name, size, true, pruneError, pruned, encrypted, "online.db");
        }
        finally
        {
            TryDelete(snapshot);
            TryDelete(cipher);
        }
    }

    /// <summary>Ligação direta, fora do pool, a VACUUM INTO, nunca <c>File.Copy</c>.</summary>
    private static void SnapshotSqlite(string source, string destination)
    {
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = source,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString();

        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // VACUUM INTO takes a string literal, so single quotes in the path are doubled to keep the
        // statement valid.
        command.CommandText = "VACUUM INTO '" + Path.GetFullPath(destination).Replace("'", "''") + "'";
        command.ExecuteNonQuery();
    }

    /// <summary>Cifra (se tem frase-passe) e envia um ficheiro suplementar, já completo.
    /// Devolve o tamanho do que foi enviado (o ficheiro cifrado, se cifrado).</summary>
    private static async Task<long> SendAsync(
        IBackupProvider provider, string plainPath, string cipherPath, string name,
        string? passphrase, string label, int index, int total,
        IProgress<BackupProgress>? progress, CancellationToken ct)
    {
        var toSend = plainPath;
        if (passphrase != null)
        {
            progress?.Report(new BackupProgress(label, "A cifrar", index, total));
            using (var input = File.OpenRead(plainPath))
            using (var output = File.Create(cipherPath))
            {
                await BackupCrypto.EncryptAsync(input, output, passphrase, ct);
            }
            toSend = cipherPath;
        }

        var size = new FileInfo(toSend).Length;
        progress?.Report(new BackupProgress(label, "A enviar", index, total));
        using (var upload = File.OpenRead(toSend))
        {
            await provider.UploadAsync(name, upload, ct);
        }
        return size;
    }

    /// <summary>Retenção sem fazer falhar a cópia: um erro ao apagar as mais
    /// antigas fica no resultado da própria conta.</summary>
    private static async Task<(int Pruned, string? PruneError)> TryPruneAsync(
        IBackupProvider provider, Regex pattern, int keep, string justUploaded, CancellationToken ct)
    {
        try
        {
            // keep is raised to at least 1, so a zero or negative setting never prunes everything.
            return (await PruneAsync(provider, pattern, Math.Max(1, keep), justUploaded, ct), null);
        }
        catch (OperationCanceledException) { throw; }   // o cancelamento de verdade segue o seu caminho
        catch (Exception pruneEx)
        {
            return (0, "Cópia criada, mas não foi possível apagar as mais antigas: " + pruneEx.Message);
        }
    }

    private static async Task<int> PruneAsync(
        IBackupProvider provider, Regex pattern, int keep, string justUploaded, CancellationToken ct)
    {
        var candidates = (await provider.ListAsync(ct))
            .Where(f => pattern.IsMatch(f.Name))
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .ToList();

        var pruned = 0;
        foreach (var old in candidates.Skip(keep))
        {
            // The copy just uploaded is skipped even if it sorts after keep, for example when the
            // clock is behind older stamps.
            if (old.Name == justUploaded) continue; // nunca o que acabou de entrar
            await provider.DeleteAsync(old.Name, ct);
            pruned++;
        }
        return pruned;
    }

    /// <summary>Restaura uma cópia da cloud para <paramref name="destinationPath"/>.</summary>
    public static async Task RestoreAsync(
        IBackupProvider provider, string remoteName, string? passphrase,
        string destinationPath, CancellationToken ct = default)
    {
        var dest = Path.GetFullPath(destinationPath);
        // An existing destination is refused outright rather than overwritten.
        if (File.Exists(dest))
        {
            throw new IOException("O destino já existe: " + dest);
        }
        var dir = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var encrypted = remoteName.EndsWith(".lkb", StringComparison.OrdinalIgnoreCase);
        // Encryption is inferred only from the ".lkb" ending of the remote name.
        if (encrypted && string.IsNullOrEmpty(passphrase))
        {
            throw new BackupDecryptionException("Esta cópia está cifrada: indique a frase-passe.");
        }

        // The download and the decrypted result go to sibling temp files, and only a copy that
        // passes the integrity check is moved onto dest. A failed restore leaves no dest behind.
        var download = dest + ".download";
        var plain = dest + ".part";
        try
        {
            using (var fs = File.Create(download))
                await provider.DownloadAsync(remoteName, fs, ct);

            using (var fs = File.OpenRead(download))
            using (var output = File.Create(plain))
            {
                if (encrypted)
                    await BackupCrypto.DecryptAsync(fs, output, passphrase!, ct);
                else
                    await fs.CopyToAsync(output, ct);
            }

            var integrity = IntegrityOf(plain, encrypted ? remoteName[..^".lkb".Length] : remoteName);
            if (integrity != "ok")
            {
                throw new InvalidDataException("A cópia restaurada falhou a verificação: " + integrity);
            }
            // File.Move without overwrite also fails if dest appeared since the earlier check.
            File.Move(plain, dest);
        }
        finally
        {
            TryDelete(download);
            TryDelete(plain);
        }
    }

    /// <summary>
    /// Verifica um ficheiro restaurado conforme o seu tipo: as definições têm de ser JSON legível,
    /// a cache online uma base SQLite íntegra e o resto um arquivo íntegro. Devolve "ok" ou o problema.
    /// </summary>
    private static string IntegrityOf(string path, string name)
    {
        if (name.EndsWith(SettingsSuffix, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var fs = File.OpenRead(path);
                using var doc = System.Text.Json.JsonDocument.Parse(fs);
                return "ok";
            }
            catch (System.Text.Json.JsonException ex)
            {
                return ex.Message;
            }
        }
        if (name.EndsWith(OnlineSuffix, StringComparison.OrdinalIgnoreCase))
        {
            // The cache is not an archive, so it is checked on a plain connection that never
            // migrates it, outside the pool so the file can be moved afterwards.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "desconhecido";
        }
        using var check = ArchiveStore.Open(path, false, 9, null, true);
        return check.IntegrityCheck();
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Cleanup failures are swallowed so they never hide the real result or exception.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception)
        {
        }
    }
}
