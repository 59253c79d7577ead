// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;

namespace Kingdom.GameServer;

public sealed partial class PlayerStore
{
    /// <summary>The accounts named admins at the server's start; they are created with the Admin role.</summary>
    public IReadOnlySet<string> Admins { get; init; } = new HashSet<string>();
}

/// <summary>
/// The admin console's player routes: they act at once on the state fields the
/// client reads (building levels and upgrade timers, troop counts and training timers, stores,
/// defenses). They need the Admin role or an "Admin" / "*" permission, as the console does;
/// instant upgrade and instant train also serve the console's instant toggles.
/// </summary>
public static class AdminRoutes
{
    public static WebApplication MapAdminRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapPost("/api/game/admin/instant-upgrade", (UpgradeBuildingRequest req, HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                var building = FindBuilding(state, req.BuildingId, req.BuildingType);
                if (building == null) return Refused("Building not found.");
                if (building.Level >= GameConstants.MaxLevel)
                    return Refused($"{building.Type} is already at maximum level (Level {GameConstants.MaxLevel}).");
                SetLevel(building, building.Level + 1);
                return Done($"{building.Type} upgraded to Level {building.Level}.");
            }));

        routes.MapPost("/api/game/admin/set-building-level", (AdminSetBuildingLevelRequest req, HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                var building = FindBuilding(state, req.BuildingId, req.BuildingType);
                if (building == null) return Refused("Building not found.");
                SetLevel(building, req.Level);
                return Done($"{building.Type} set to Level {building.Level}.");
            }));

        routes.MapPost("/api/game/admin/max-all-buildings", (HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                foreach (var building in state.Buildings) SetLevel(building, GameConstants.MaxLevel);
                return Done($"All {state.Buildings.Count} buildings set to Level {GameConstants.MaxLevel}.");
            }));

        routes.MapPost("/api/game/admin/reset-city", (HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                foreach (var building in state.Buildings)
                {
                    SetLevel(building, 1);
                    building.IsTraining = false;
                    building.TrainingUnits = 0;
                    building.TrainingSecondsLeft = 0;
                    building.TrainingTroopType = null;
                }
                return Done($"City reset: all {state.Buildings.Count} buildings at Level 1.");
            }));

        // Every built wall layer and segment to the top wall level (Iron Citadel) at full health,
        // the gates' and castle's health full, the defensive mechanics at the level where their
        // shares reach their caps.
        routes.MapPost("/api/game/admin/max-defenses", (HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                var defenses = state.Defenses;
                foreach (var layer in defenses.WallLayers)
                {
                    layer.Level = WallRules.MaxWallLevel;
                    layer.CurrentHealth = layer.MaxHealth;
                    layer.IsBreached = false;
                }
                foreach (var segment in defenses.WallSegments)
                {
                    segment.Tier = WallRules.GetWallTier(WallRules.MaxWallLevel);
                    segment.CurrentHealth = segment.MaxHealth;
                    segment.IsBreached = false;
                }
                defenses.WallHealth = defenses.MaxWallHealth;
                defenses.CastleWallHealth = defenses.CastleMaxWallHealth;
                defenses.IsRuined = false;
                defenses.RuinRepairEnd = null;
                const int CappedMechanicLevel = 50;
                defenses.MagicShieldLevel = defenses.WallArchersLevel = defenses.BoilingOilLevel = defenses.MoatLevel = CappedMechanicLevel;
                return Done("Defenses maxed: Iron Citadel walls at full health.");
            }));

        routes.MapPost("/api/game/admin/give-resources", (AdminGiveResourcesRequest req, HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                var stores = state.Resources;
                stores.Food += req.Food;
                stores.Wood += req.Wood;
                stores.Stone += req.Stone;
                stores.Iron += req.Iron;
                stores.Diamonds += req.Diamonds;
                return Done($"Granted {req.Food:N0} Food, {req.Wood:N0} Wood, {req.Stone:N0} Stone, {req.Iron:N0} Iron, {req.Diamonds:N0} Diamonds.");
            }));

        routes.MapPost("/api/game/admin/add-troops", (AdminAddTroopsRequest req, HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                if (req.Troops <= 0) return Refused("Troop count must be positive.");
                WorldRoutes.AddTroops(state, req.TroopType, req.Troops);
                return Done($"Added {req.Troops:N0} {GameConstants.GetTroopDisplayName(req.TroopType)}.");
            }));

        // A training building that is training finishes its batch now; an idle one trains the
        // requested batch at once, without its food cost or time.
        routes.MapPost("/api/game/admin/instant-train", (TrainTroopsRequest req, HttpContext ctx, WsHub hub) =>
            Act(ctx, hub, state =>
            {
                var building = FindBuilding(state, req.BuildingId, req.BuildingType);
                if (building == null || !GameConstants.IsTrainingBuilding(building.Type) || building.Level <= 0)
                    return Refused($"No {GameConstants.GetBuildingDisplayName(req.BuildingType)} to train in.");
                var type = building.IsTraining
                    ? building.TrainingTroopType ?? GameConstants.GetTroopTypeForBuilding(building.Type)
                    : req.TroopType ?? GameConstants.GetTroopTypeForBuilding(building.Type);
                int units = building.IsTraining ? building.TrainingUnits : req.UnitCount;
                if (units <= 0) return Refused("Unit count must be positive.");
                building.IsTraining = false;
                building.TrainingUnits = 0;
                building.TrainingSecondsLeft = 0;
                building.TrainingTroopType = null;
                WorldRoutes.AddTroops(state, type, units);
                return Done($"Trained {units:N0} {GameConstants.GetTroopDisplayName(type)} instantly.");
            }));

        return app;
    }

    /// <summary>
    /// Settles the player's timers, applies the change under the player's lock and pushes the new
    /// state when it succeeded. Refusals answer 200 with Success false, whose message the console
    /// shows; a player without admin rights gets 403.
    /// </summary>
    private static async Task<IResult> Act(HttpContext ctx, WsHub hub, Func<GameStateDto, GenericResponse> change)
    {
        var player = ctx.SessionPlayer();
        if (!player.Read(p => IsAdmin(p.State.Player))) return Results.StatusCode(StatusCodes.Status403Forbidden);
        var response = player.Read(p =>
        {
            p.Settle();
            return change(p.State);
        });
        if (response.Success) await hub.PushStateAsync(player);
        return Results.Ok(response);
    }

    /// <summary>The console's rule: the Admin role, or an "Admin" or "*" permission.</summary>
    internal static bool IsAdmin(PlayerDto profile) => HasPermission(profile, "Admin");

    /// <summary>The client's own permission test (NetworkClient.HasPermission): the Admin role, "*" or the permission.</summary>
    internal static bool HasPermission(PlayerDto profile, string permission) =>
        profile.Role == "Admin" || profile.Permissions.Contains("*") || profile.Permissions.Contains(permission);

    private static BuildingDto? FindBuilding(GameStateDto state, int id, BuildingType type) =>
        state.Buildings.FirstOrDefault(b => b.Id == id && id != 0)
        ?? state.Buildings.Where(b => b.Type == type).OrderByDescending(b => b.Level).FirstOrDefault();

    /// <summary>Sets the level (kept in 1..MaxLevel, as the client's InstantSetLevel does) and ends any upgrade.</summary>
    private static void SetLevel(BuildingDto building, int level)
    {
        building.Level = Math.Clamp(level, 1, GameConstants.MaxLevel);
        building.IsUpgrading = false;
        building.UpgradeSecondsLeft = 0;
    }

    private static GenericResponse Done(string message) => new() { Success = true, Message = message };

    private static GenericResponse Refused(string message) => new() { Success = false, Message = message };
}
