// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Territory;

namespace Kingdom.GameServer;

/// <summary>The world map (nodes and zones) and the player's stamina.</summary>
public static class WorldRoutes
{
    public static WebApplication MapWorldRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        // The world's camps and fields, then every player's city.
        routes.MapGet("/api/world/nodes", (PlayerStore store) =>
            Results.Ok(store.WildNodes.Concat(store.Players.Select(p => p.Read(x => x.CityNode))).ToList()));

        // The map's territories; no alliance holds one in the stand-in.
        routes.MapGet("/api/world/zones", () =>
            Results.Ok(WorldMapGenerator.Territories
                .Where(t => !t.IsDarkRealm)
                .Select(t => new WorldZoneDto(t.Id, null, null, string.Empty, null, ViewerRelation.None,
                    ZoneCorruptionState.Clean, null, default))
                .ToList()));

        routes.MapGet("/api/stamina", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p => p.Stamina)));

        return app;
    }
}
