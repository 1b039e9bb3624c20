using System.Collections.Concurrent;
using Lookback.Core;
using Lookback.Core.Backup;
using Lookback.Core.Config;
using Microsoft.AspNetCore.Http;
using Microsoft.Identity.Client;

namespace Lookback.Api;

/// <summary>
/// A completed OAuth sign-in, waiting to be saved as a profile, keyed by a one-use <c>flowId</c>.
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
