using System.Runtime.Versioning;
using Lookback.Updates;

namespace Lookback.Api;

/// <summary>
/// Hands the verified package to the Windows installer service.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsUpdateInstaller : IUpdateInstaller
{
    /// <summary>
    /// Install goes straight to the service with no presence check, unlike AskAsync; any answer or
    /// failure comes from ServiceClient.
    /// </summary>
    public Task<ServiceResponse?> InstallAsync(
        SignedRelease signed, string channel, string installer, CancellationToken ct)
        => ServiceClient.InstallAsync(signed, channel, installer, ct);

    // Only asks when the service is there and running; otherwise there is no answer.
    public Task<ServiceResponse?> AskAsync(string question, CancellationToken ct)
    {
        // Presence is read fresh on every ask, so a service stopped since the last call yields
        // null rather than a request.
        var presence = Presence();
        if (presence is null || !presence.Running)
            return Task.FromResult<ServiceResponse?>(null);
        return ServiceClient.AskAsync(question, ct);
    }

    public ServicePresence? Presence()
    {
        var state = ServiceClient.ServiceState();
        // A null state means presence is unknown, which callers see as null, not as "not
        // installed".
        if (state is null)
            return null;
        var (installed, running) = state.Value;
        return new ServicePresence(installed, running);
    }
}
