// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;

namespace Kingdom.GameServer;

/// <summary>
/// The player's battle reports and their counts. The stand-in has fought no battles, so the
/// inbox is empty.
/// </summary>
public static class ReportRoutes
{
    public static WebApplication MapReportRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/reports/battles", () => Results.Ok(Array.Empty<object>()));

        routes.MapGet("/api/reports/battles/counts", () => Results.Ok(new BattleReportUnreadCountsDto()));

        return app;
    }
}
