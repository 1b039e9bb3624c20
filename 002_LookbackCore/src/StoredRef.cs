/*
 * Immutable record with value equality pairing a numeric Id with a Sha256 string.
 */
namespace Lookback.Core;

public sealed record StoredRef(long Id, string Sha256);
