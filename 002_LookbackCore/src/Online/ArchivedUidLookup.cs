/*
 * Returns the archived UIDs known for one folder under one UIDVALIDITY.
 */
namespace Lookback.Core.Online;

public delegate IReadOnlySet<uint> ArchivedUidLookup(string folder, uint uidValidity);
