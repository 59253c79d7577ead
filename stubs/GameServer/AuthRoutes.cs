// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;

namespace Kingdom.GameServer;

/// <summary>
/// Login and logout, and the bearer check the other routes sit behind. A login with a user name
/// the server has not seen creates that player; a known name needs its password.
/// </summary>
public static class AuthRoutes
{
    public static WebApplication MapAuthRoutes(this WebApplication app)
    {
        app.MapPost("/api/auth/login", (LoginRequest req, PlayerStore store) =>
        {
            var username = req.Username?.Trim() ?? string.Empty;
            if (username.Length == 0 || string.IsNullOrEmpty(req.Password))
                return Results.Json(new AuthResponse { Success = false, Message = "Username and password are required." }, statusCode: 400);

            if (req.ClientBuild < store.MinClientBuild)
                return Results.Ok(new AuthResponse
                {
                    Success = false,
                    Message = $"Client build {req.ClientBuild} is no longer supported; build {store.MinClientBuild} is required.",
                    UpdateRequired = true,
                    MinClientBuild = store.MinClientBuild,
                    ServerVersion = StateRoutes.ServerVersion,
                });

            var player = store.GetOrCreate(username, req.Password);
            if (player.Password != req.Password)
                return Results.Json(new AuthResponse { Success = false, Message = "Invalid username or password." }, statusCode: 401);

            // The lord is in: the city's gates stand open until logout or the last socket closes (WsRoutes).
            player.Update(p => p.State.Defenses.IsGatesClosed = false);
            var profile = player.Read(p => p.State.Player);
            return Results.Ok(new AuthResponse
            {
                Success = true,
                Message = "Login successful.",
                Token = store.IssueToken(player),
                PlayerId = player.Id,
                DisplayName = profile.DisplayName,
                Role = profile.Role,
                Permissions = profile.Permissions,
                MinClientBuild = store.MinClientBuild,
                ServerVersion = StateRoutes.ServerVersion,
            });
        });

        app.MapAuthorized().MapPost("/api/auth/logout", (HttpContext ctx, PlayerStore store) =>
        {
            store.RevokeToken(BearerToken(ctx)!);
            ctx.SessionPlayer().Update(p => p.State.Defenses.IsGatesClosed = true);
            return Results.Ok(new GenericResponse { Success = true, Message = "Logged out." });
        });

        return app;
    }

    /// <summary>
    /// A route group whose requests need a session token (Authorization: Bearer); others get 401.
    /// The handlers read the session's player with <see cref="SessionPlayer"/>.
    /// </summary>
    public static RouteGroupBuilder MapAuthorized(this WebApplication app) =>
        app.MapGroup(string.Empty).AddEndpointFilter(async (ctx, next) =>
        {
            var player = ctx.HttpContext.RequestServices.GetRequiredService<PlayerStore>().FromToken(BearerToken(ctx.HttpContext));
            if (player == null) return Results.Unauthorized();
            ctx.HttpContext.Items[typeof(Player)] = player;
            return await next(ctx);
        });

    public static Player SessionPlayer(this HttpContext ctx) => (Player)ctx.Items[typeof(Player)]!;

    public static string? BearerToken(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
    }
}
