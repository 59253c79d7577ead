// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Versioning;

namespace Kingdom.GameServer;

/// <summary>The player's game state and the server's version.</summary>
public static class StateRoutes
{
    public static readonly string ServerVersion = typeof(StateRoutes).Assembly.GetName().Version!.ToString(3);

    public static WebApplication MapStateRoutes(this WebApplication app)
    {
        // The state read carries the realm channel's history as it stands when the state is read.
        app.MapAuthorized().MapGet("/api/game/state", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var recent = store.RecentWorldChat();
            player.Update(p => p.State.RecentChatMessages = recent);
            return Results.Text(player.StateJson(), "application/json");
        });

        // No client release and no content manifest are published, so their builds and version are 0.
        app.MapGet("/api/health/version", (IWebHostEnvironment env) =>
            Results.Ok(new VersionInfoDto(ServerVersion, string.Empty, string.Empty, string.Empty, 0, 0, 0, env.EnvironmentName)));

        return app;
    }
}
