namespace Lookback.Core.Export;

/// <summary>
/// Hands out the COM-based Outlook session as the interface.
/// </summary>
public static class OutlookSessions
{
    /// <summary>A sessão COM do Outlook.</summary>
    public static IOutlookSession Create() => new ComOutlookSession();
}
