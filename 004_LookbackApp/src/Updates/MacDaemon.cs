using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lookback.Updates;

namespace Lookback.App.Updates;

/// <summary>
/// O serviço de atualizações do macOS: corre como root, arrancado pelo launchd com "--servico".
/// Ouve no socket do serviço, responde a "estado" e "resultado" e, para "instalar", confere a versão
/// assinada contra as chaves embutidas, recebe o instalador, instala-o e reabre a aplicação.
/// </summary>
internal static class MacDaemon
{
    private const string PendingFile = "pendente.json";
    private const string ResultFile = "resultado.json";
    private const string PackageFile = "atualizacao.pkg";
    private const string InstallerLog = "instalador.log";

    /// <summary>Margem para a aplicação se fechar sozinha (fecha 2 s depois do OK) antes de ser morta.</summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(5);

    /// <summary>O cliente dá 3 minutos ao pedido inteiro; uma ligação não prende o serviço mais do que isso.</summary>
    private static readonly TimeSpan ConnectionTime = TimeSpan.FromMinutes(3);

    /// <summary>Serve até uma instalação acabar; 1 se não conseguir arrancar.</summary>
    public static int Run()
    {
        try
        {
            var work = MacFolders.Prepare();
            UpdateLog.FilePath = Path.Combine(work, "atualizacoes.log");
            return Serve(new MacSystem(), MacService.Socket, work, Environment.ProcessPath!, UpdateFeed.TrustedKeys,
                static connection =>
                {
                    var pid = MacSystem.ClientProcess(connection);
                    return (pid, MacSystem.UserOf(pid));
                }, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception fault)
        {
            UpdateLog.Write("serviço: não arrancou: " + UpdateLog.Describe(fault));
            return 1;
        }
    }

    /// <summary>
    /// Liga o socket e serve cada ligação; retoma primeiro uma instalação guardada. Volta depois de
    /// uma instalação acabar (o serviço é reiniciado para o binário novo) ou quando <paramref name="ct"/>
    /// é cancelado. <paramref name="peer"/> dá o pid e o utilizador de quem está do outro lado.
    /// </summary>
    internal static async Task<int> Serve(IDaemonSystem system, string socket, string work, string executable,
        IReadOnlyList<string> keys, Func<Socket, (int Pid, int User)> peer, CancellationToken ct)
    {
        File.Delete(socket);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(socket));
        // A aplicação corre como o utilizador: sem 0666 não se liga.
        File.SetUnixFileMode(socket, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead
            | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
        listener.Listen();

        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var daemon = new State(system, work, executable, keys, stop);
        if (Load(Path.Combine(work, PendingFile), UpdatesJson.Default.PendingRequest) is { } pending)
        {
            daemon.Installing = pending.Version;
            _ = daemon.ResumeAsync(pending);
        }
        try
        {
            while (true)
            {
                var connection = await listener.AcceptAsync(stop.Token).ConfigureAwait(false);
                _ = Task.Run(() => daemon.HandleAsync(connection, peer));
            }
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
    }

    private sealed class State(IDaemonSystem system, string work, string executable, IReadOnlyList<string> keys,
        CancellationTokenSource stop)
    {
        private readonly object _gate = new();
        private string? _installing;

        /// <summary>A versão a ser recebida ou instalada; null quando não há nenhuma.</summary>
        public string? Installing
        {
            get { lock (_gate) return _installing; }
            set { lock (_gate) _installing = value; }
        }

        private string Pending => Path.Combine(work, PendingFile);
        private string Package => Path.Combine(work, PackageFile);

        public async Task HandleAsync(Socket connection, Func<Socket, (int Pid, int User)> peer)
        {
            PreparedInstallation? prepared = null;
            using (connection)
            {
                try
                {
                    using var time = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    time.CancelAfter(ConnectionTime);
                    await using var stream = new NetworkStream(connection);
                    var (pid, user) = peer(connection);
                    var request = ServiceProtocol.Read(await ServiceProtocol.ReadLineAsync(stream, time.Token)
                        .ConfigureAwait(false), UpdatesJson.Default.ServiceRequest);
                    if (request?.Request == ServiceProtocol.Install)
                    {
                        prepared = await ReceiveAsync(request, stream, pid, user, time.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        await SendAsync(stream, request?.Request switch
                        {
                            ServiceProtocol.State => new(true, Installing: Installing),
                            ServiceProtocol.Result => new(true, Last: Load(Path.Combine(work, ResultFile),
                                UpdatesJson.Default.InstallResult)),
                            _ => new(false, "Pedido desconhecido."),
                        }, time.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception fault) when (fault is IOException or SocketException or OperationCanceledException
                    or InvalidOperationException)
                {
                    UpdateLog.Write("serviço: ligação perdida: " + UpdateLog.Describe(fault));
                }
            }
            if (prepared is not null)
            {
                await InstallAsync(prepared).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Recusa antes de qualquer envio o que não pode ser instalado; senão recebe exatamente
        /// <c>Size</c> bytes e confere o SHA-256. Devolve a instalação quando tudo bate certo.
        /// </summary>
        private async Task<PreparedInstallation?> ReceiveAsync(ServiceRequest request, Stream stream, int pid,
            int user, CancellationToken ct)
        {
            var check = ReleaseCheck.Validate(request.Entry, request.Signature, keys, system.Platform,
                request.Channel, system.VersionOf(executable) ?? new Version(0, 0, 0));
            var reason = check.Status != ReleaseStatus.Valid ? check.Reason
                : request.Channel == "teste" && !system.TestChannelAllowed()
                    ? "O canal de testes não está autorizado neste computador." : null;
            lock (_gate)
            {
                if (_installing is { } other)
                {
                    reason = $"Já está a ser instalada a versão {other}.";
                }
                else if (reason is null)
                {
                    _installing = check.Entry!.Version;
                }
            }
            if (reason is not null)
            {
                UpdateLog.Write("serviço: pedido recusado: " + reason);
                await SendAsync(stream, new ServiceResponse(false, reason), ct).ConfigureAwait(false);
                return null;
            }

            var entry = check.Entry!;
            var held = true;
            // Um envio que falhou deixa o serviço livre para o próximo pedido.
            void Free()
            {
                if (held)
                {
                    held = false;
                    File.Delete(Package);
                    Installing = null;
                }
            }
            try
            {
                await SendAsync(stream, new ServiceResponse(true), ct).ConfigureAwait(false);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var file = new FileStream(Package, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[80 * 1024];
                    for (var left = entry.Size; left > 0;)
                    {
                        var read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct)
                            .ConfigureAwait(false);
                        if (read == 0)
                        {
                            throw new IOException("o instalador chegou incompleto");
                        }
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        left -= read;
                    }
                }
                if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(entry.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    Free();
                    var mismatch = InstallerCodes.Reason(InstallerCodes.HashMismatch, system.Platform);
                    UpdateLog.Write("serviço: " + mismatch);
                    await SendAsync(stream, new ServiceResponse(false, mismatch), ct).ConfigureAwait(false);
                    return null;
                }
                UpdateLog.Write($"serviço: a {entry.Version} chegou; a instalar");
                await SendAsync(stream, new ServiceResponse(true, Installing: entry.Version), ct).ConfigureAwait(false);
            }
            catch
            {
                Free();
                throw;
            }
            return new PreparedInstallation(entry, Package, user, pid);
        }

        private async Task InstallAsync(PreparedInstallation install)
        {
            var log = Path.Combine(work, InstallerLog);
            var code = InstallerCodes.NotStarted;
            try
            {
                await system.Delay(Grace, stop.Token).ConfigureAwait(false);
                foreach (var (pid, _) in system.AppProcesses())
                {
                    system.Kill(pid);
                }
                using var installer = system.Start(system.InstallCommand(install.Installer, log));
                if (installer is not null)
                {
                    try
                    {
                        Save(Pending, new PendingRequest(install.Entry.Version, install.Session, installer.Id,
                            installer.StartTime, log, system.Now), UpdatesJson.Default.PendingRequest);
                    }
                    catch (Exception fault) when (fault is InvalidOperationException or Win32Exception)
                    {
                        // Já acabou (sem hora de arranque): não há nada a retomar.
                    }
                    await installer.WaitForExitAsync(stop.Token).ConfigureAwait(false);
                    code = installer.ExitCode;
                }
            }
            catch (OperationCanceledException)
            {
                return; // o serviço para: o registo guardado retoma-a no próximo arranque
            }
            catch (Exception fault)
            {
                UpdateLog.Write("serviço: o instalador não arrancou: " + UpdateLog.Describe(fault));
            }
            Finish(install.Entry.Version, install.Session, code);
        }

        /// <summary>
        /// Uma instalação guardada: o pkg pode ter reiniciado o serviço a meio. Espera pelo instalador
        /// se ainda corre; o código de saída de um processo que não é filho perde-se.
        /// </summary>
        public async Task ResumeAsync(PendingRequest pending)
        {
            try
            {
                while (system.StillRunning(pending.InstallerPid, pending.InstallerStarted))
                {
                    await system.Delay(TimeSpan.FromSeconds(2), stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            Finish(pending.Version, pending.Session, InstallerCodes.LostTrack);
        }

        /// <summary>Guarda o resultado, arruma, reabre a aplicação e pede ao launchd um serviço novo.</summary>
        private void Finish(string version, int session, int code)
        {
            var installed = system.VersionOf(executable) is { } now && ReleaseCheck.Text(now) == version;
            Save(Path.Combine(work, ResultFile), new InstallResult(version, code, installed, system.Now),
                UpdatesJson.Default.InstallResult);
            File.Delete(Pending);
            File.Delete(Package);
            UpdateLog.Write($"serviço: a {version} {(installed ? "ficou instalada" : "não ficou instalada")} (código {code})");
            try
            {
                system.StartInSession(session, executable, ["--aberta-pelo-servico"]);
            }
            catch (Exception fault)
            {
                UpdateLog.Write("serviço: não reabriu a aplicação: " + UpdateLog.Describe(fault));
            }
            try
            {
                system.Start(MacSystem.RestartCommand())?.Dispose();
            }
            catch (Exception fault)
            {
                UpdateLog.Write("serviço: não pediu o reinício: " + UpdateLog.Describe(fault));
            }
            // "estado" continua a dizer a versão até este serviço sair.
            stop.Cancel();
        }
    }

    private static Task SendAsync(Stream stream, ServiceResponse answer, CancellationToken ct) =>
        stream.WriteAsync(Encoding.UTF8.GetBytes(
            ServiceProtocol.Line(answer, UpdatesJson.Default.ServiceResponse) + "\n"), ct).AsTask();

    /// <summary>Um registo guardado; um que falta ou não se lê é nenhum.</summary>
    private static T? Load<T>(string path, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
        where T : class
    {
        try
        {
            return File.Exists(path) ? ServiceProtocol.Read(File.ReadAllText(path), type) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static void Save<T>(string path, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type) =>
        File.WriteAllText(path, JsonSerializer.Serialize(value, type));
}
