// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

/// <summary>The player's alliance and alliance invites. No player of the stand-in is in an alliance.</summary>
public static class AllianceRoutes
{
    public static WebApplication MapAllianceRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/alliance", () =>
            Results.Ok(new AllianceOpResponse(false, "NOT_IN_ALLIANCE", "You are not in an alliance.")));

        routes.MapGet("/api/alliance/my-invites", () => Results.Ok(new List<AllianceInviteDto>()));

        return app;
    }
}
