namespace Lookback.Api;

/// <summary>
/// Updates: the client side only — see <see cref="UpdateCoordinator"/> for
/// what it does and, above all, what it does not do (replace the
/// application's files).
/// </summary>
internal static class UpdateRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/updates", (AppServices s) => Results.Ok(s.Updates.Snapshot()));

        app.MapPost("/api/updates/check", async (AppServices s) =>
            Results.Ok(await s.Updates.CheckAsync()));

        // Returns at once; progress is followed with GET /api/updates.
        app.MapPost("/api/updates/install", (AppServices s) =>
            Results.Ok(s.Updates.Install()));

        app.MapPost("/api/updates/cancel", (AppServices s) =>
            Results.Ok(s.Updates.Cancel()));

        app.MapPost("/api/updates/later", (AppServices s) =>
            Results.Ok(s.Updates.Later()));

        app.MapPost("/api/updates/updated-seen", (AppServices s) =>
            Results.Ok(s.Updates.UpdatedSeen()));

        // Unsupported platforms get an empty list; an unreadable history becomes a 502 from the
        // coordinator.
        app.MapGet("/api/updates/history", async (AppServices s) =>
            Results.Ok(await s.Updates.HistoryAsync()));
    }
}
