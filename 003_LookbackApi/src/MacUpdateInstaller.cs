/*
 * Implements the update installer contract by forwarding installs and questions to a daemon client
 * this instance owns, while presence comes from a static check on DaemonClient.
 */
using Lookback.Updates;

namespace Lookback.Api;

/// <summary>
/// Hands the verified package to the root daemon.
/// </summary>
public sealed class MacUpdateInstaller : IUpdateInstaller
{
    /// <summary>
    /// Created once per installer, so install and ask calls share this client.
    /// </summary>
    private readonly DaemonClient _client = new();

    public Task<ServiceResponse?> InstallAsync(
        SignedRelease signed, string channel, string installer, CancellationToken ct)
        => _client.InstallAsync(signed, channel, installer, ct);

    public Task<ServiceResponse?> AskAsync(string question, CancellationToken ct)
        => _client.AskAsync(question, ct);

    public ServicePresence? Presence() => DaemonClient.Presence();
}
