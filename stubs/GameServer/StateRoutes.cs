// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Versioning;

namespace Kingdom.GameServer;

/// <summary>The player's game state and the server's version.</summary>
public static class StateRoutes
{
    public static readonly string ServerVersion = typeof(StateRoutes).Assembly.GetName().Version!.ToString(3);

    public static WebApplication MapStateRoutes(this WebApplication app)
    {
        app.MapAuthorized().MapGet("/api/game/state", (HttpContext ctx) =>
            Results.Text(ctx.SessionPlayer().StateJson(), "application/json"));

        // No client release and no content manifest are published, so their builds and version are 0.
        app.MapGet("/api/health/version", (IWebHostEnvironment env) =>
            Results.Ok(new VersionInfoDto(ServerVersion, string.Empty, string.Empty, string.Empty, 0, 0, 0, env.EnvironmentName)));

        return app;
    }
}
