// A plain stand-in of the game's server, written for this project.
namespace Kingdom.GameServer;

/// <summary>Builds the stand-in server; each route group lives in its own Map...Routes file.</summary>
public static class GameServerApp
{
    /// <summary>
    /// Builds the app with every route mapped; the address comes from --urls and the admin accounts
    /// from --admins alice,bob (or the Admins environment variable). The players' state
    /// (<see cref="PlayerStore"/>) and their sockets (<see cref="WsHub"/>) are in app.Services.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var admins = builder.Configuration["Admins"]?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];
        builder.Services.AddSingleton(_ => new PlayerStore { Admins = admins.ToHashSet(StringComparer.OrdinalIgnoreCase) });
        builder.Services.AddSingleton<WsHub>();
        var app = builder.Build();
        app.MapLauncherRoutes();
        app.MapContentRoutes();
        app.MapAuthRoutes();
        app.MapStateRoutes();
        app.MapWorldRoutes();
        app.MapCampRoutes();
        app.MapHeroRoutes();
        app.MapAllianceRoutes();
        app.MapAllianceTreasuryRoutes();
        app.MapAllianceTechRoutes();
        app.MapAllianceSettingsRoutes();
        app.MapAllianceRewardsRoutes();
        app.MapAllianceNoticeRoutes();
        app.MapAllianceShopRoutes();
        app.MapAllianceDisciplineRoutes();
        app.MapDarkRealmRoutes();
        app.MapAllianceCoalitionRoutes();
        app.MapReportRoutes();
        app.MapCityRoutes();
        app.MapAdminRoutes();
        app.MapChatRoutes();
        app.MapPlayRoutes();
        app.MapCapitalRoutes();
        app.MapCapitalRewardsRoutes();
        app.MapWebSocket();
        return app;
    }

    /// <summary>
    /// Starts the server in-process on <paramref name="url"/> (port 0 picks a free port; the bound
    /// address is then in app.Urls) and returns it running. <paramref name="configure"/> may add
    /// middleware before it starts, e.g. a test's request log; <paramref name="admins"/> names the
    /// admin accounts as --admins does.
    /// </summary>
    public static WebApplication Start(string url, Action<WebApplication>? configure = null, string? admins = null)
    {
        var app = Create(new[] { "--urls", url, "--Logging:LogLevel:Default=Warning", "--admins", admins ?? string.Empty });
        configure?.Invoke(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
