/*
 * Async callback that returns an access token, optionally forcing a refresh.
 */
namespace Lookback.Core.Backup;

internal delegate Task<string> AccessTokenSource(bool forceRefresh, CancellationToken ct);
