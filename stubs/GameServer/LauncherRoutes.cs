// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Versioning;

namespace Kingdom.GameServer;

/// <summary>
/// The two routes the launcher calls. The stand-in holds no signing key, so it publishes no
/// keyring and no client release; the launcher's signature checks stay in force.
/// </summary>
public static class LauncherRoutes
{
    public static WebApplication MapLauncherRoutes(this WebApplication app)
    {
        app.MapGet("/api/content/keyring", () => Results.NotFound());

        app.MapGet("/api/client/manifest", () =>
            Results.Ok(new ClientUpdateCheckResponse(
                HasRelease: false,
                LatestBuild: 0,
                MinBuild: 0,
                UpdateAvailable: false,
                UpdateRequired: false,
                EnvelopeJson: string.Empty)));

        return app;
    }
}
