/*
 * Maps the account routes: adding, editing, testing and removing accounts, starting per-account
 * jobs, searching and reading archived messages, managing an account's archive files, and an
 * online view of the mailbox. Each route first resolves the account through AppServices, checks
 * what must fail at once, and then either answers directly or hands the work to Jobs.Start with a
 * TaskRunners method. Archive access goes through s.OpenArchives inside a using, so the files are
 * released when the request ends. The online routes read headers from an OnlineCache file that
 * exists only after a sync, and fetch message bodies from the server on each request. Archived and
 * online messages share HtmlOf, AttachmentOf, AttachmentName and AttachmentBytes, so both are
 * served the same way.
 */
using Lookback.Core;
using Lookback.Core.Config;
using Lookback.Core.Mail;
using Lookback.Core.Online;
using Lookback.Core.Storage;
using MimeKit;

namespace Lookback.Api;

// Rotas das contas: a ligação ao servidor, as tarefas da conta, os seus arquivos (pesquisa e mensagens)
// e a vista online.
internal static partial class Endpoints
{
    /// <summary>
    /// Case-insensitive, so "M365" also matches; a null kind gives false.
    /// </summary>
    private static bool IsM365(string? kind) => string.Equals(kind, "m365", StringComparison.OrdinalIgnoreCase);

    private static void MapAccounts(WebApplication app)
    {
        app.MapGet("/api/accounts", (AppServices s) =>
            s.WithConfig(c => c.ListAccounts()).Select(s.ToDto).ToList());

        app.MapGet("/api/accounts/{id}", (AppServices s, string id) => s.ToDto(s.GetAccount(id)));

        // Tests the sign-in details of an account that is not saved yet; nothing is recorded.
        app.MapPost("/api/accounts/test", async (AppServices s, ConnectionInput i, CancellationToken ct) =>
        {
            // The try wraps both connection paths and the folder listing, so every failure except
            // cancellation, including an ApiException from M365Result, comes back as a
            // TestResultDto with success false instead of an error response.
            try
            {
                IMailServer server;
                // An m365 kind without a FlowId does not fail here: it falls through to the
                // password branch below and is tried as a plain server connection.
                if (IsM365(i.Kind) && !string.IsNullOrWhiteSpace(i.FlowId))
                {
                    var r = M365Result(s, i.FlowId);
                    // A missing client id is passed on as an empty string, leaving the failure to
                    // the token call, which the catch below reports.
                    var token = await s.M365Auth.AcquireTokenAsync(s.M365ClientId ?? string.Empty, r.Username, r.CacheBlob, ct);
                    // The options factory ignores its argument and always returns options built
                    // from the single token acquired above.
                    server = await AccountConnection.ConnectResilientAsync(
                        _ => Task.FromResult(M365Accounts.ToImapOptions(r.Username, token.AccessToken)), ct);
                }
                else
                {
                    // Builds an unsaved AccountConfig from the input alone; a blank kind becomes
                    // "imap", a blank security mode "auto", and a blank host or username an empty
                    // string.
                    var acc = new AccountConfig(string.Empty, string.Empty, Clean(i.Kind) ?? "imap", Clean(i.Host) ?? string.Empty,
                        i.Port, Clean(i.Security) ?? "auto", Clean(i.Username) ?? string.Empty, string.Empty, string.Empty, string.Empty);
                    server = await s.ConnectCoreAsync(acc, i.Password ?? string.Empty, ct);
                }
                // The server is disposed as soon as the selectable folders are counted.
                await using (server)
                    return new TestResultDto(true, (await server.ListFoldersAsync(ct)).Count(f => f.Selectable), null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new TestResultDto(false, null, ErrorMessages.Friendly(ex));
            }
        });

        app.MapPost("/api/accounts", (AppServices s, CreateAccountInput i) =>
        {
            // A null or whitespace-only name is rejected with 400, and the name is trimmed before
            // the checks below.
            var name = Clean(i.Name) ?? throw new ApiException(400, "Indique um nome para a conta.");
            // The name is unique without regard to case; checked here so the clash is a 409, not a
            // constraint failure.
            if (s.WithConfig(c => c.GetAccount(name)) is not null)
                throw new ApiException(409, $"Já existe uma conta chamada '{name}'.");
            // With no ArchivePath the file goes to the default place under DataDir; a given path
            // must be rooted, or FullPath rejects it with 400.
            var path = Clean(i.ArchivePath) is null
                ? AppServices.DefaultArchivePath(s.DataDir, name, "Arquivo principal")
                : FullPath(i.ArchivePath);
            // Both clash checks run before anything is written, so a 409 here leaves no account,
            // secret or file behind.
            if (s.WithConfig(c => c.FindArchiveByPath(path)) is not null)
                throw new ApiException(409, "Esse ficheiro de arquivo já está registado.");

            var kind = Clean(i.Kind)?.ToLowerInvariant() ?? "imap";
            // The sign-in is checked before the account is added, so an unfinished or failed flow
            // fails the request without creating an account.
            M365SignInResult? m365 = IsM365(kind) ? M365Result(s, i.FlowId) : null;
            // Microsoft accounts get the fixed IMAP host and port, ssl, and the username returned
            // by the sign-in; the input's host, port and username are not used for them.
            var acc = m365 is not null
                ? s.WithConfig(c => c.AddAccount(name, kind, MsalM365Auth.ImapHost, MsalM365Auth.ImapPort, "ssl", m365.Username, path))
                : s.WithConfig(c => c.AddAccount(name, kind, Clean(i.Host) ?? string.Empty, i.Port,
                    Clean(i.Security) ?? "auto", Clean(i.Username) ?? string.Empty, path));

            // Recorded before the file can be made, so the rollback deletes only a file this
            // request created and never an existing one.
            var existedBefore = File.Exists(path);
            try
            {
                // For Microsoft the token cache blob is stored; otherwise the password, or an
                // empty string when none was given.
                if (m365 is not null) s.Secrets.Set(M365Accounts.SecretKey(acc.Id), m365.CacheBlob);
                else s.Secrets.Set(AppServices.SecretKey(acc), i.Password ?? string.Empty);
                // The archive file is made now, so a path that cannot be used fails while the user can
                // still change it (as CreateArchive does).
                using var store = ArchiveStore.Open(path, create: true, zstdLevel: 9, accountName: name);
            }
            catch
            {
                // Roll back so a failed add leaves nothing behind.
                try
                {
                    // Both secret keys are deleted whatever the kind, since only one of them was
                    // set; a failure during cleanup is swallowed so that the original exception is
                    // what gets rethrown.
                    s.WithConfig(c => c.RemoveAccount(acc.Id));
                    s.Secrets.Delete(AppServices.SecretKey(acc));
                    s.Secrets.Delete(M365Accounts.SecretKey(acc.Id));
                }
                catch { /* nothing more we can do about it */ }
                if (!existedBefore) { try { File.Delete(path); } catch { /* ignore */ } }
                throw;
            }
            // The flow is removed only after success, so a failed add can be retried with the same
            // sign-in; FlowId is non-null here because M365Result rejected a blank one.
            if (m365 is not null) s.Flows.Remove(i.FlowId!.Trim());
            return Results.Created($"/api/accounts/{acc.Id}", s.ToDto(acc));
        });

        app.MapPut("/api/accounts/{id}", (AppServices s, string id, UpdateAccountInput i) =>
        {
            var acc = s.GetAccount(id);
            // A null name keeps the current one, but a blank name is a 400 rather than a way to
            // clear it.
            var name = i.Name is null ? acc.Name : Clean(i.Name) ?? throw new ApiException(400, "Indique um nome para a conta.");
            // A match with the account's own id is allowed, so the same account can be renamed,
            // for example to change only the letter case.
            if (s.WithConfig(c => c.GetAccount(name)) is { } other && other.Id != acc.Id)
                throw new ApiException(409, $"Já existe uma conta chamada '{name}'.");
            // Blank fields keep the stored values; kind and archive path are not changed by this
            // route.
            s.WithConfig(c => c.UpdateAccount(acc.Id, name, Clean(i.Host) ?? acc.Host, i.Port ?? acc.Port,
                Clean(i.Security) ?? acc.Security, Clean(i.Username) ?? acc.Username));
            return s.ToDto(s.GetAccount(acc.Id));
        });

        // The archive files stay on disk; the account's rules and archive list go with it.
        app.MapDelete("/api/accounts/{id}", (AppServices s, string id) =>
        {
            var acc = s.GetAccount(id);
            // Refused while a job for this account is running, because the job would still be
            // using the account, its secrets and its cache.
            if (s.Jobs.HasRunning(acc.Id))
                throw new ApiException(409, "Há uma tarefa em curso nesta conta. Aguarde ou cancele-a.");
            s.WithConfig(c => c.RemoveAccount(acc.Id));
            s.Secrets.Delete(AppServices.SecretKey(acc));
            s.Secrets.Delete(M365Accounts.SecretKey(acc.Id));
            // The header cache belongs to the account alone, so its files are deleted along with
            // it, unlike the archive files.
            OnlineCache.DeleteFiles(s.OnlineCachePath(acc));
            return Results.NoContent();
        });

        // A new password is tried before it is saved; a new Microsoft session is saved and then tried.
        // Either way a successful connection clears the "auth" status.
        app.MapPut("/api/accounts/{id}/password", async (AppServices s, string id, PasswordInput i, CancellationToken ct) =>
        {
            var acc = s.GetAccount(id);
            if (IsM365(acc.Kind))
            {
                var r = M365Result(s, i.FlowId);
                s.Secrets.Set(M365Accounts.SecretKey(acc.Id), r.CacheBlob);
                s.Flows.Remove(i.FlowId!.Trim());
                // This connection only proves the new session works and is disposed straight away;
                // if it throws, the new session is already stored.
                await using var server = await s.ConnectAsync(acc, ct);
            }
            else
            {
                if (string.IsNullOrEmpty(i.Password)) throw new ApiException(400, "Indique a palavra-passe.");
                // Connecting with the candidate password comes first; if it throws, the stored
                // password is left unchanged.
                await using (await s.ConnectAsync(acc, i.Password, ct)) { }
                s.Secrets.Set(AppServices.SecretKey(acc), i.Password);
            }
            // Returns the DTO of the account as it was loaded before the secret changed.
            return s.ToDto(acc);
        });

        app.MapPost("/api/accounts/{id}/test", async (AppServices s, string id, PasswordInput? i, CancellationToken ct) =>
        {
            var acc = s.GetAccount(id);
            try
            {
                // A blank or whitespace-only password is passed as null instead of the blank text;
                // a non-blank one is passed untrimmed.
                await using var server = await s.ConnectAsync(acc, Clean(i?.Password) is null ? null : i!.Password, ct);
                return new TestResultDto(true, (await server.ListFoldersAsync(ct)).Count(f => f.Selectable), null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new TestResultDto(false, null, ErrorMessages.Friendly(ex));
            }
        });

        app.MapGet("/api/accounts/{id}/folders", async (AppServices s, string id, CancellationToken ct) =>
        {
            await using var server = await s.ConnectAsync(s.GetAccount(id), ct);
            return (await server.ListFoldersAsync(ct))
                .Select(f => new ServerFolderDto(f.Path, f.Delimiter, f.Selectable, f.Duplicate)).ToList();
        });

        // ---- tarefas da conta: o que tem de falhar logo é validado antes de a tarefa arrancar

        app.MapPost("/api/accounts/{id}/sync", (AppServices s, string id) =>
        {
            var acc = s.GetAccount(id);
            return Started(s.Jobs.Start(acc.Id, "sync", (j, ct) => TaskRunners.SyncAsync(s, acc, j, ct), acc.Name));
        });

        app.MapPost("/api/accounts/{id}/plan", (AppServices s, string id, ArchiveRequest req) =>
        {
            var acc = s.GetAccount(id);
            // The destination is resolved before the job starts, so a bad ArchiveId or new name
            // fails this request instead of the job.
            var dest = TaskRunners.ResolveDest(s, acc, req);
            return Started(s.Jobs.Start(acc.Id, "plan", (j, ct) => TaskRunners.PlanAsync(s, acc, req, dest, j, ct),
                acc.Name, dest.Name));
        });

        app.MapPost("/api/accounts/{id}/archive", (AppServices s, string id, ArchiveRequest req) =>
        {
            var acc = s.GetAccount(id);
            var dest = TaskRunners.ResolveDest(s, acc, req);
            return Started(s.Jobs.Start(acc.Id, "archive", (j, ct) => TaskRunners.ArchiveAsync(s, acc, req, j, ct, dest),
                acc.Name, dest.Name));
        });

        // One archive per year ("Arquivo AAAA"); ArchiveId and NewArchiveName are not used here.
        app.MapPost("/api/accounts/{id}/archive-yearly", (AppServices s, string id, ArchiveRequest req) =>
        {
            var acc = s.GetAccount(id);
            return Started(s.Jobs.Start(acc.Id, "archive", (j, ct) => TaskRunners.ArchiveYearlyAsync(s, acc, req, j, ct),
                acc.Name, "Um arquivo por ano"));
        });

        app.MapPost("/api/accounts/{id}/restore", (AppServices s, string id, RestoreRequest req) =>
        {
            var acc = s.GetAccount(id);
            TaskRunners.CheckSource(req.Ids, req.Items, req.Criteria, req.Folder);
            TaskRunners.CheckFolderSource(s, acc, req.Folder);
            // A blank DestAccountId restores into the same account; otherwise into the named
            // account, which must exist.
            var dest = Clean(req.DestAccountId) is { } destId ? s.GetAccount(destId) : acc;
            return Started(s.Jobs.Start(acc.Id, "restore", (j, ct) => TaskRunners.RestoreAsync(s, acc, dest, req, j, ct),
                acc.Name));
        });

        app.MapPost("/api/accounts/{id}/export", (AppServices s, string id, ExportRequest req) =>
        {
            var acc = s.GetAccount(id);
            // Normalised, so " EML " is accepted as eml; a missing format becomes empty and is
            // rejected with 400.
            var format = (req.Format ?? string.Empty).Trim().ToLowerInvariant();
            if (format is not ("eml" or "mbox" or "pst"))
                throw new ApiException(400, "O formato tem de ser eml, mbox ou pst.");
            var outPath = FullPath(req.OutPath);
            TaskRunners.CheckSource(req.Ids, req.Items, req.Criteria, req.Folder);
            TaskRunners.CheckFolderSource(s, acc, req.Folder);
            if (format == "pst") TaskRunners.CheckPstMethod(s, req.Method);
            // Only an mbox export of all folders gets this extra check of the output location
            // before the job starts.
            if (format == "mbox" && TaskRunners.IsAllFolders(req.Folder))
                TaskRunners.CheckMboxFolderTarget(s, acc, req.Folder, outPath);
            return Started(s.Jobs.Start(acc.Id, "export",
                (j, ct) => TaskRunners.ExportAsync(s, acc, req, format, outPath, j, ct), acc.Name));
        });

        // ---- pesquisa e mensagens de todos os arquivos da conta (ou de um só, com ArchiveId)

        // deleted: "only" is the trash, "any" everything; otherwise the trash is left out.
        app.MapPost("/api/accounts/{id}/search", (AppServices s, string id, CriteriaInput c, int? skip, int? take, string? deleted) =>
        {
            var acc = s.GetAccount(id);
            // Negative skip becomes 0, and take is clamped to 1..1000, so take 0 gives 1 and take
            // 5000 gives 1000.
            var from = Math.Max(0, skip ?? 0);
            var count = Math.Clamp(take ?? 100, 1, 1000);
            // Any deleted value other than "only" or "any", including null, leaves the trash out.
            var crit = ToCriteria(c) with
            {
                Deleted = deleted switch { "only" => DeletedFilter.Only, "any" => DeletedFilter.Any, _ => DeletedFilter.Exclude },
                Skip = 0,
                Take = from + count,
            };
            // A blank ArchiveId becomes null, which opens every archive of the account.
            using var set = s.OpenArchives(acc, Clean(c.ArchiveId));
            long total = 0;
            var rows = new List<MessageRowDto>();
            foreach (var a in set.Open)
            {
                // The total is the sum of each archive's full match count, not the number of rows
                // fetched.
                total += a.Store.Count(crit);
                rows.AddRange(a.Store.Search(crit).Select(r => MessageRowDto.From(r, a.Id, a.Name)));
            }
            // Each archive gave its first skip+take rows, newest first; the page is taken from their merge.
            return new SearchResultDto(total, rows.OrderByDescending(r => r.InternalDate).ThenByDescending(r => r.Id)
                .Skip(from).Take(count).ToList());
        });

        app.MapGet("/api/accounts/{id}/messages/{mid:long}", (AppServices s, string id, long mid, string? archiveId) =>
        {
            var (cfg, row, msg) = LoadMessage(s, id, mid, archiveId);
            // Each attachment's size is the length of its fully decoded bytes, and n is the index
            // that the attachment route takes.
            var attachments = msg.Attachments.Select((a, n) => new AttachmentDto(n, AttachmentName(a, n),
                a.ContentType.MimeType, AttachmentBytes(a).LongLength)).ToList();
            return new MessageDetailDto(MessageRowDto.From(row, cfg.Id, cfg.Name), msg.TextBody,
                msg.HtmlBody is not null, attachments);
        });

        app.MapGet("/api/accounts/{id}/messages/{mid:long}/html", (HttpContext ctx, AppServices s, string id, long mid, string? archiveId) =>
            HtmlOf(ctx, LoadMessage(s, id, mid, archiveId).Message));

        app.MapGet("/api/accounts/{id}/messages/{mid:long}/attachments/{index:int}", (AppServices s, string id, long mid, int index, string? archiveId) =>
            AttachmentOf(LoadMessage(s, id, mid, archiveId).Message, index));
    }

    /// <summary>
    /// The mail's own HTML, served from this origin for the viewer's frame. Its own policy lets it
    /// show inline images and styles but never run anything or reach out.
    /// </summary>
    private static IResult HtmlOf(HttpContext ctx, MimeMessage msg)
    {
        // The header is set on the response before the body is returned; a message with no HTML
        // body is served as an empty page.
        ctx.Response.Headers.ContentSecurityPolicy =
            "default-src 'none'; img-src data: cid:; style-src 'unsafe-inline'; frame-ancestors 'self'; sandbox";
        return Results.Content(msg.HtmlBody ?? string.Empty, "text/html; charset=utf-8");
    }

    private static IResult AttachmentOf(MimeMessage msg, int index)
    {
        // ElementAtOrDefault returns null for any index out of range, negative ones included, so a
        // bad index is a 404 and not an exception.
        var a = msg.Attachments.ElementAtOrDefault(index) ?? throw new ApiException(404, "O anexo não existe.");
        return Results.File(AttachmentBytes(a), a.ContentType.MimeType, AttachmentName(a, index));
    }

    /// <summary>Uma mensagem do arquivo indicado (sem ele, o atual), já lida do ficheiro.</summary>
    private static (ArchiveConfig Config, MessageRow Row, MimeMessage Message) LoadMessage(
        AppServices s, string accountId, long id, string? archiveId)
    {
        var acc = s.GetAccount(accountId);
        // A null archiveId resolves to the account's current archive, and cfg.Id is then used to
        // open just that one file.
        var cfg = s.GetArchive(acc, archiveId);
        using var set = s.OpenArchives(acc, cfg.Id);
        var store = set.Store(cfg.Id);
        var row = store.GetMessage(id) ?? throw new ApiException(404, "A mensagem não existe neste arquivo.");
        // The EML is read into memory and parsed there, so the returned message does not depend on
        // the store that is disposed when this method returns.
        return (cfg, row, MimeMessage.Load(new MemoryStream(store.ReadEml(id))));
    }

    /// <summary>
    /// Fallback order: the disposition file name, then the content-type name, then a numbered name
    /// from index+1, so index 0 gives "anexo-1", or "mensagem-1.eml" for an attached message.
    /// </summary>
    private static string AttachmentName(MimeEntity a, int index) =>
        a.ContentDisposition?.FileName ?? a.ContentType.Name ?? (a is MessagePart ? $"mensagem-{index + 1}.eml" : $"anexo-{index + 1}");

    private static byte[] AttachmentBytes(MimeEntity a)
    {
        using var ms = new MemoryStream();
        // A MimePart is decoded, so its transfer encoding is removed; an attached message is
        // written out whole; any other kind of entity yields an empty array.
        if (a is MimePart part) part.Content?.DecodeTo(ms);
        else if (a is MessagePart m) m.Message?.WriteTo(ms);
        return ms.ToArray();
    }

    // ------------------------------------------------------------------ arquivos da conta

    private static void MapArchives(WebApplication app)
    {
        app.MapGet("/api/accounts/{id}/archives", (AppServices s, string id) =>
        {
            var acc = s.GetAccount(id);
            return s.GetArchives(acc).Select(a => s.BuildArchiveInfo(acc, a)).ToList();
        });

        app.MapPost("/api/accounts/{id}/archives", (AppServices s, string id, CreateArchiveInput i) =>
        {
            var acc = s.GetAccount(id);
            return s.BuildArchiveInfo(acc, s.CreateArchive(acc, i.Name, i.Path, i.MakeCurrent));
        });

        app.MapPut("/api/accounts/{id}/archives/{aid}", (AppServices s, string id, string aid, UpdateArchiveInput i) =>
        {
            var acc = s.GetAccount(id);
            var a = s.GetArchive(acc, aid);
            // A null name leaves the name as it is; a given one is trimmed and must have 1 to 80
            // characters.
            if (i.Name is not null)
            {
                var name = i.Name.Trim();
                if (name.Length == 0) throw new ApiException(400, "Indique um nome para o arquivo.");
                if (name.Length > 80) throw new ApiException(400, "O nome do arquivo é demasiado longo (máximo 80 caracteres).");
                // A refusal from the configuration, raised as InvalidOperationException, becomes a
                // 409 carrying its message.
                try { s.WithConfig(c => c.RenameArchive(a.Id, name)); }
                catch (InvalidOperationException ex) { throw new ApiException(409, ex.Message); }
            }
            // Only true acts on this; false or null does not unset the current archive.
            if (i.Current == true) s.WithConfig(c => c.SetCurrentArchive(a.Id));
            return s.BuildArchiveInfo(acc, s.GetArchive(acc, a.Id));
        });

        // Only the entry goes; the file stays on disk.
        app.MapDelete("/api/accounts/{id}/archives/{aid}", (AppServices s, string id, string aid) =>
        {
            var a = s.GetArchive(s.GetAccount(id), aid);
            // A removal the configuration refuses, raised as InvalidOperationException, becomes a
            // 409.
            try { s.WithConfig(c => c.RemoveArchive(a.Id)); }
            catch (InvalidOperationException ex) { throw new ApiException(409, ex.Message); }
            return Results.NoContent();
        });

        app.MapPost("/api/accounts/{id}/archives/{aid}/verify", (AppServices s, string id, string aid) =>
        {
            var acc = s.GetAccount(id);
            // The file is checked before the job starts, so a missing file fails the request with
            // 404 instead of the job.
            var a = ExistingArchive(s, acc, aid);
            return Started(s.Jobs.Start(acc.Id, "verify", (j, ct) => TaskRunners.VerifyAsync(s, acc, a, j, ct), acc.Name, a.Name));
        });

        app.MapPost("/api/accounts/{id}/archives/{aid}/snapshot", (AppServices s, string id, string aid, SnapshotRequest req) =>
        {
            var acc = s.GetAccount(id);
            var a = ExistingArchive(s, acc, aid);
            var outPath = FullPath(req.OutPath);
            return Started(s.Jobs.Start(acc.Id, "snapshot", (j, ct) => TaskRunners.SnapshotAsync(s, acc, a, outPath, j, ct),
                acc.Name, a.Name));
        });

        app.MapPost("/api/accounts/{id}/archives/{aid}/reindex", (AppServices s, string id, string aid) =>
            WithStore(s, id, aid, store => new ReindexResultDto(store.RebuildIndex())));

        // Null Ids is treated as an empty list, and the time of deletion comes from s.Now.
        app.MapPost("/api/accounts/{id}/archives/{aid}/trash", (AppServices s, string id, string aid, ArchiveItemsInput i) =>
            WithStore(s, id, aid, store => new ArchiveItemsResultDto(store.SoftDelete(i.Ids ?? [], s.Now))));

        app.MapPost("/api/accounts/{id}/archives/{aid}/untrash", (AppServices s, string id, string aid, ArchiveItemsInput i) =>
            WithStore(s, id, aid, store => new ArchiveItemsResultDto(store.Undelete(i.Ids ?? []))));

        // Without ids the whole trash is emptied.
        app.MapPost("/api/accounts/{id}/archives/{aid}/purge", (AppServices s, string id, string aid, ArchiveItemsInput? i) =>
            WithStore(s, id, aid, store => new ArchiveItemsResultDto(store.PurgeDeleted(i?.Ids is { Count: > 0 } ids ? ids : null))));
    }

    /// <summary>Um arquivo da conta cujo ficheiro existe; sem ele, 404.</summary>
    private static ArchiveConfig ExistingArchive(AppServices s, AccountConfig acc, string aid)
    {
        var a = s.GetArchive(acc, aid);
        if (!File.Exists(a.Path)) throw new ApiException(404, "O ficheiro do arquivo não existe: " + a.Path);
        return a;
    }

    private static T WithStore<T>(AppServices s, string accountId, string archiveId, Func<ArchiveStore, T> action)
    {
        var acc = s.GetAccount(accountId);
        // The set is disposed when the action returns, so the store must not be kept or returned
        // past it.
        using var set = s.OpenArchives(acc, archiveId);
        // The id is passed through GetArchive so that an archive id not belonging to the account
        // fails there.
        return action(set.Store(s.GetArchive(acc, archiveId).Id));
    }

    // ------------------------------------------------------------------ caixa online (cache de cabeçalhos)

    private static void MapOnline(WebApplication app)
    {
        app.MapGet("/api/accounts/{id}/online/folders", (AppServices s, string id) =>
        {
            var acc = s.GetAccount(id);
            var path = s.OnlineCachePath(acc);
            // Never synced: no cache yet, and none is made just to list nothing.
            if (!File.Exists(path)) return new OnlineFoldersDto(null, 0, []);
            // Every archive of the account is opened so that the archived counts can be looked up
            // against all of them.
            using var set = s.OpenArchives(acc);
            using var cache = OnlineCache.Open(path);
            // A null delimiter is sent as an empty string.
            var folders = cache.ListFolders(set.Lookup()).Select(f => new OnlineFolderDto(
                f.Path, f.Delimiter ?? string.Empty, f.Selectable, f.Duplicate, f.Messages, f.Unread, f.Archived, f.SyncedAt)).ToList();
            return new OnlineFoldersDto(cache.SyncedAt(), OnlineCache.BytesOnDisk(path), folders);
        });

        app.MapGet("/api/accounts/{id}/online/messages", (AppServices s, string id, string? folder, bool? unread, string? q, int? skip, int? take) =>
        {
            var acc = s.GetAccount(id);
            var path = s.OnlineCachePath(acc);
            if (!File.Exists(path)) return new OnlineListDto(0, []);
            using var set = s.OpenArchives(acc);
            using var cache = OnlineCache.Open(path);
            // Skip and take go to the cache unchecked, unlike the archive search, which clamps
            // them; the defaults are 0 and 100.
            var (total, rows) = cache.Search(folder, unread ?? false, q, skip ?? 0, take ?? 100, set.Lookup());
            return new OnlineListDto(total, rows.Select(ToDto).ToList());
        });

        // The header comes from the cache, the body from the server.
        app.MapGet("/api/accounts/{id}/online/messages/{uid}", async (AppServices s, string id, uint uid, string folder, CancellationToken ct) =>
        {
            var acc = s.GetAccount(id);
            var path = s.OnlineCachePath(acc);
            const string Gone = "A mensagem já não está na cache. Sincronize a conta.";
            if (!File.Exists(path)) throw new ApiException(404, Gone);
            using var set = s.OpenArchives(acc);
            OnlineMessageRow row;
            // The cache is closed before the network fetch below, so it is not held open during
            // the server call.
            using (var cache = OnlineCache.Open(path))
                row = cache.GetMessage(folder, uid, set.Lookup()) ?? throw new ApiException(404, Gone);
            // The body always comes from the server; if the message is gone from the server, that
            // failure is what the request reports, even though the cache still had its header.
            var msg = await FetchOnline(s, acc, folder, uid, ct);
            var attachments = msg.Attachments.Select((a, n) => new AttachmentDto(n, AttachmentName(a, n),
                a.ContentType.MimeType, AttachmentBytes(a).LongLength)).ToList();
            // The archived lookup uses the cached UidValidity together with folder and uid, so a
            // message is matched only against the same folder validity.
            var archived = set.FindArchived(folder, row.UidValidity, uid) is { } hit
                ? new ArchivedInDto(hit.Config.Id, hit.Config.Name, hit.ArchivedId) : null;
            return new OnlineMessageDetailDto(ToDto(row), msg.TextBody ?? string.Empty, msg.HtmlBody is not null,
                attachments, archived);
        });

        // The HTML and attachment routes fetch the full message from the server again and do not
        // check the cache first.
        app.MapGet("/api/accounts/{id}/online/messages/{uid}/html", async (HttpContext ctx, AppServices s, string id, uint uid, string folder, CancellationToken ct) =>
            HtmlOf(ctx, await FetchOnline(s, s.GetAccount(id), folder, uid, ct)));

        app.MapGet("/api/accounts/{id}/online/messages/{uid}/attachments/{index:int}", async (AppServices s, string id, uint uid, int index, string folder, CancellationToken ct) =>
            AttachmentOf(await FetchOnline(s, s.GetAccount(id), folder, uid, ct), index));

        app.MapPost("/api/accounts/{id}/online/delete", async (AppServices s, string id, OnlineDeleteInput i, CancellationToken ct) =>
        {
            var acc = s.GetAccount(id);
            // Refused while a job for this account is running, since the job may be working on the
            // same folders.
            if (s.Jobs.HasRunning(acc.Id))
                throw new ApiException(409, "Há uma tarefa em curso nesta conta. Aguarde ou cancele-a.");
            var deleted = 0;
            // Starts as what was asked for and becomes true if any folder reports that its
            // messages were deleted permanently.
            var permanent = i.Permanent;
            var errors = new List<string>();
            // The connection is made before any folder is touched; if it fails, the request fails
            // with nothing deleted.
            await using var server = await s.ConnectAsync(acc, ct);
            var path = s.OnlineCachePath(acc);
            // The cache is optional: with no cache file, deletion still happens on the server and
            // only the cache update is skipped.
            using var cache = File.Exists(path) ? OnlineCache.Open(path) : null;
            // Items are grouped by exact folder name, and duplicate uids are dropped; for example
            // (INBOX,5), (INBOX,5), (Sent,7) gives two calls and a count of 2 if both succeed.
            // Null Items deletes nothing.
            foreach (var group in (i.Items ?? []).GroupBy(x => x.Folder, StringComparer.Ordinal))
            {
                var uids = group.Select(x => x.Uid).Distinct().ToList();
                try
                {
                    var outcome = await server.TrashAsync(group.Key, uids, i.Permanent, ct);
                    permanent |= outcome == TrashOutcome.DeletedPermanently;
                    deleted += uids.Count;
                    // Cache rows are removed only for folders whose server call succeeded; a
                    // failing folder is recorded and the loop moves on.
                    cache?.Remove(group.Key, uids);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors.Add(group.Key + ": " + ErrorMessages.Friendly(ex));
                }
            }
            return new OnlineDeleteResultDto(deleted, permanent, errors);
        });
    }

    /// <summary>Uma mensagem da caixa online, trazida do servidor.</summary>
    private static async Task<MimeMessage> FetchOnline(AppServices s, AccountConfig acc, string folder, uint uid, CancellationToken ct)
    {
        // Each call opens its own connection and disposes it once the raw bytes are read; the
        // message is parsed from memory.
        await using var server = await s.ConnectAsync(acc, ct);
        return MimeMessage.Load(new MemoryStream(await server.FetchRawAsync(folder, uid, ct)));
    }

    private static OnlineMessageDto ToDto(OnlineMessageRow r) => new(r.Folder, r.Uid, r.UidValidity, r.InternalDate,
        r.FromName, r.FromAddress, r.To, r.Subject, r.Preview, r.Flags, r.Size, r.HasAttachments, r.Archived);
}
