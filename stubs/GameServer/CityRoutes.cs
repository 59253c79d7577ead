// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;

namespace Kingdom.GameServer;

public sealed partial class Player
{
    /// <summary>
    /// The server time up to which the city's production and timers are settled, in whole seconds;
    /// null until the city is first settled.
    /// </summary>
    public DateTime? CitySettledAt { get; set; }
}

/// <summary>
/// The player's city: resource production, building upgrades and construction, moves, troop and
/// scout training, the terrain seed and the walls. Every timer lives in the GameStateDto fields the
/// client reads (seconds left) and is counted down when the state is settled.
/// </summary>
public static class CityRoutes
{
    static CityRoutes() => Player.Settlers.Add(SettleCity);

    /// <summary>
    /// Counts the city's timers down by the whole seconds passed since the last settle, finishing
    /// those that ran out, and adds each production building's output at its hourly rate (the
    /// client's Building.GetResourceRate: GameConstants' rate cast to int) over the seconds it
    /// stood at each level.
    /// </summary>
    public static void SettleCity(Player player, DateTime now)
    {
        if (player.CitySettledAt is not DateTime since)
        {
            player.CitySettledAt = now;
            return;
        }
        int elapsed = (int)(now - since).TotalSeconds;
        if (elapsed <= 0) return;
        player.CitySettledAt = since.AddSeconds(elapsed);

        var state = player.State;
        foreach (var b in state.Buildings)
        {
            int secondsAtLevel = b.IsUpgrading ? Math.Clamp(b.UpgradeSecondsLeft, 0, elapsed) : elapsed;
            Produce(state.Resources, b.Type, b.Level, secondsAtLevel);
            if (b.IsUpgrading && (b.UpgradeSecondsLeft -= elapsed) <= 0)
            {
                b.IsUpgrading = false;
                b.UpgradeSecondsLeft = 0;
                b.Level++;
                Produce(state.Resources, b.Type, b.Level, elapsed - secondsAtLevel);
            }
            if (b.IsTraining && (b.TrainingSecondsLeft -= elapsed) <= 0)
            {
                AddTroops(state, b.TrainingTroopType ?? GameConstants.GetTroopTypeForBuilding(b.Type), b.TrainingUnits);
                b.IsTraining = false;
                b.TrainingSecondsLeft = 0;
                b.TrainingUnits = 0;
                b.TrainingTroopType = null;
            }
        }
        if (state.IsScoutUpgrading && (state.ScoutUpgradeSecondsLeft -= elapsed) <= 0)
        {
            state.IsScoutUpgrading = false;
            state.ScoutUpgradeSecondsLeft = 0;
            state.ScoutLevel = Math.Min(GameConstants.MaxScoutLevel, state.ScoutLevel + 1);
        }
    }

    private static void Produce(ResourcesDto resources, BuildingType type, int level, int seconds)
    {
        double amount = (int)GameConstants.GetHourlyResourceRate(type, level) * seconds / 3600.0;
        switch (type)
        {
            case BuildingType.Farm: resources.Food += amount; break;
            case BuildingType.LumberMill: resources.Wood += amount; break;
            case BuildingType.Quarry: resources.Stone += amount; break;
            case BuildingType.IronMine: resources.Iron += amount; break;
            case BuildingType.Mint: resources.Gold += amount; break;
        }
    }

    /// <summary>Trained troops join the city: scouts on their own count, the rest also as available troops.</summary>
    private static void AddTroops(GameStateDto state, TroopType type, int count)
    {
        state.TroopCounts[(int)type] = state.TroopCounts.GetValueOrDefault((int)type) + count;
        switch (type)
        {
            case TroopType.Scout: state.ScoutsCount += count; return;
            case TroopType.Knights: state.KnightsCount += count; break;
            case TroopType.Spearmen: state.SpearmenCount += count; break;
            case TroopType.Cavalry: state.CavalryCount += count; break;
            case TroopType.Bowmen: state.BowmenCount += count; break;
            case TroopType.Mages: state.MagesCount += count; break;
        }
        state.AvailableTroops += count;
    }

    public static WebApplication MapCityRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapPost("/api/game/upgrade", (UpgradeBuildingRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => Upgrade(state, req)));

        routes.MapPost("/api/game/construct-building", (ConstructBuildingRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => Construct(state, req)));

        routes.MapPost("/api/game/move-building", (MoveBuildingRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => Move(state, req)));

        routes.MapPost("/api/game/train", (TrainTroopsRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => Train(state, req)));

        routes.MapPost("/api/game/upgrade-scout", (HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, UpgradeScouts));

        // A new seed for the city's terrain, kept with the city; only for players allowed to reroll.
        routes.MapPost("/api/city/reroll-terrain", async (HttpContext ctx, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            int? seed = player.Read(p =>
            {
                if (!p.State.Player.Permissions.Contains("CanRerollTerrain")) return (int?)null;
                return p.State.City.TerrainSeed = Random.Shared.Next(1, int.MaxValue);
            });
            if (seed == null)
                return Results.Json(new GenericResponse { Message = "You may not reroll the terrain." }, statusCode: 403);
            await hub.PushStateAsync(player);
            return Results.Ok(new { seed });
        });

        MapWallRoutes(routes);
        return app;
    }

    /// <summary>
    /// Runs one city action on the settled state under the player's lock. The action answers the
    /// message shown to the player and whether it was done; a done action pushes the new state.
    /// </summary>
    private static async Task<IResult> ActAsync(HttpContext ctx, WsHub hub, Func<GameStateDto, (bool Done, string Message)> act)
    {
        var player = ctx.SessionPlayer();
        var (done, message) = player.Read(p =>
        {
            p.Settle();
            return act(p.State);
        });
        if (!done) return Results.Json(new GenericResponse { Message = message }, statusCode: 400);
        await hub.PushStateAsync(player);
        return Results.Ok(new GenericResponse { Success = true, Message = message });
    }

    public static int CastleLevel(GameStateDto state) =>
        Math.Max(1, state.Buildings.Where(b => b.Type == BuildingType.Castle).Select(b => b.Level).DefaultIfEmpty(1).Max());

    private static int HighestLevel(GameStateDto state, BuildingType type) =>
        state.Buildings.Where(b => b.Type == type).Select(b => b.Level).DefaultIfEmpty(0).Max();

    /// <summary>The builders are all busy when as many buildings are upgrading or under construction as the castle allows.</summary>
    private static bool BuildersBusy(GameStateDto state, int castleLevel) =>
        state.Buildings.Count(b => b.IsUpgrading) >= CityBuildingRules.GetBuilderQueueCount(castleLevel);

    private static bool CanPay(ResourcesDto r, int food, int wood, int stone, int iron, int gold) =>
        r.Food >= food && r.Wood >= wood && r.Stone >= stone && r.Iron >= iron && r.Gold >= gold;

    private static void Pay(ResourcesDto r, int food, int wood, int stone, int iron, int gold)
    {
        r.Food -= food;
        r.Wood -= wood;
        r.Stone -= stone;
        r.Iron -= iron;
        r.Gold -= gold;
    }

    /// <summary>The same limits the UpgradePanel shows: max level, castle level, castle prerequisites, builders, cost.</summary>
    private static (bool, string) Upgrade(GameStateDto state, UpgradeBuildingRequest req)
    {
        var b = state.Buildings.FirstOrDefault(x => x.Id == req.BuildingId);
        if (b == null) return (false, "Building not found.");
        string name = GameConstants.GetBuildingDisplayName(b.Type);
        if (b.IsUpgrading) return (false, $"{name} is already upgrading.");
        if (b.Level >= GameConstants.MaxLevel) return (false, $"{name} is already at maximum level (Level {GameConstants.MaxLevel}).");

        int nextLevel = b.Level + 1;
        int castleLevel = CastleLevel(state);
        if (b.Type == BuildingType.Castle)
        {
            foreach (var (prereqType, prereqLevel) in CityBuildingRules.GetCastlePrerequisites(nextLevel))
            {
                if (HighestLevel(state, prereqType) < prereqLevel)
                    return (false, $"Castle Lv. {nextLevel} requires {GameConstants.GetBuildingDisplayName(prereqType)} Lv. {prereqLevel}.");
            }
        }
        else if (b.Level >= castleLevel)
        {
            return (false, $"Requires Castle Lv. {nextLevel}. Upgrade your Castle first.");
        }
        if (BuildersBusy(state, b.Type == BuildingType.Castle ? b.Level : castleLevel)) return (false, "All builders are busy.");

        var (food, wood, stone, iron, gold, seconds) = GameConstants.GetUpgradeCost(b.Type, nextLevel);
        if (!CanPay(state.Resources, food, wood, stone, iron, gold)) return (false, "Not enough resources to upgrade building!");
        Pay(state.Resources, food, wood, stone, iron, gold);
        b.IsUpgrading = true;
        b.UpgradeSecondsLeft = seconds;
        return (true, $"{name} is upgrading to Level {nextLevel}.");
    }

    /// <summary>
    /// A new building starts at level 0 under construction and reaches level 1 when its timer ends;
    /// the copy must be unlocked by the castle level and its footprint clear of the others.
    /// </summary>
    private static (bool, string) Construct(GameStateDto state, ConstructBuildingRequest req)
    {
        string name = GameConstants.GetBuildingDisplayName(req.BuildingType);
        int built = state.Buildings.Count(b => b.Type == req.BuildingType);
        int castleLevel = CastleLevel(state);
        if (built >= CityBuildingRules.GetMaxCopies(req.BuildingType)) return (false, $"No more {name} can be built.");
        int unlock = CityBuildingRules.GetUnlockCastleLevel(req.BuildingType, built);
        if (castleLevel < unlock) return (false, $"{name} #{built + 1} requires Castle Lv. {unlock}.");
        if (Overlaps(state, req.BuildingType, req.PosX, req.PosY, 0)) return (false, "Too close to another building.");
        if (BuildersBusy(state, castleLevel)) return (false, "All builders are busy.");

        var (food, wood, stone, iron, gold, seconds) = GameConstants.GetConstructionCost(req.BuildingType);
        if (!CanPay(state.Resources, food, wood, stone, iron, gold)) return (false, $"Not enough resources to build {name}.");
        Pay(state.Resources, food, wood, stone, iron, gold);
        state.Buildings.Add(new BuildingDto
        {
            Id = state.Buildings.Select(b => b.Id).DefaultIfEmpty(0).Max() + 1,
            Type = req.BuildingType,
            Level = 0,
            // The layer the client's Building gives a new building (a castle is never built): training buildings 2, others 1.
            WallLayer = GameConstants.IsTrainingBuilding(req.BuildingType) ? 2 : 1,
            PosX = req.PosX,
            PosY = req.PosY,
            IsUpgrading = true,
            UpgradeSecondsLeft = seconds,
        });
        return (true, $"Construction of {name} has begun.");
    }

    private static bool Overlaps(GameStateDto state, BuildingType type, float x, float y, int excludeId) =>
        CityBuildingLayout.FindOverlap(type, x, y,
            state.Buildings.Select(b => new BuildingFootprintEntry(b.Id, b.Type, b.PosX, b.PosY)), excludeId).HasValue;

    /// <summary>A move costs wood and stone by the distance (GameConstants.GetMoveCost); the castle stays where it is.</summary>
    private static (bool, string) Move(GameStateDto state, MoveBuildingRequest req)
    {
        var b = state.Buildings.FirstOrDefault(x => x.Id == req.BuildingId);
        if (b == null) return (false, "Building not found.");
        if (b.Type == BuildingType.Castle) return (false, "The Castle cannot be moved.");
        if (Overlaps(state, b.Type, req.NewX, req.NewY, b.Id)) return (false, "Too close to another building.");
        var (wood, stone) = GameConstants.GetMoveCost(b.PosX, b.PosY, req.NewX, req.NewY);
        if (!CanPay(state.Resources, 0, wood, stone, 0, 0)) return (false, $"Not enough resources to move: {wood} Wood, {stone} Stone.");
        Pay(state.Resources, 0, wood, stone, 0, 0);
        b.PosX = req.NewX;
        b.PosY = req.NewY;
        return (true, $"{GameConstants.GetBuildingDisplayName(b.Type)} moved.");
    }

    /// <summary>One batch at a time per building, up to its capacity, paid in food (GameConstants).</summary>
    private static (bool, string) Train(GameStateDto state, TrainTroopsRequest req)
    {
        var b = state.Buildings.FirstOrDefault(x => x.Id == req.BuildingId);
        if (b == null || !GameConstants.IsTrainingBuilding(b.Type)) return (false, "That building cannot train troops.");
        if (b.Level <= 0) return (false, "The building is still under construction.");
        var troop = req.TroopType ?? GameConstants.GetTroopTypeForBuilding(b.Type);
        string troopName = GameConstants.GetTroopDisplayName(troop);
        if (GameConstants.GetBuildingTypeForTroop(troop) != b.Type) return (false, $"{troopName} are not trained here.");
        if (b.IsTraining) return (false, "This building is already training troops.");
        int capacity = GameConstants.GetTrainingCapacity(b.Level);
        if (req.UnitCount <= 0 || req.UnitCount > capacity) return (false, $"Train between 1 and {capacity} {troopName}.");

        int food = GameConstants.GetTrainingFoodCost(b.Level, req.UnitCount, troop);
        if (state.Resources.Food < food) return (false, $"Not enough food to train {troopName}!");
        state.Resources.Food -= food;
        b.IsTraining = true;
        b.TrainingUnits = req.UnitCount;
        b.TrainingTroopType = troop;
        b.TrainingSecondsLeft = GameConstants.GetTrainingDurationSeconds(b.Level, req.UnitCount, troop);
        return (true, $"Training {req.UnitCount} {troopName}.");
    }

    /// <summary>One scout level at a time, up to GameConstants.MaxScoutLevel.</summary>
    private static (bool, string) UpgradeScouts(GameStateDto state)
    {
        if (state.ScoutLevel >= GameConstants.MaxScoutLevel) return (false, $"Scouts are already at maximum level ({GameConstants.MaxScoutLevel}).");
        if (state.IsScoutUpgrading) return (false, "Scout level upgrade is already in progress.");
        var (food, wood, stone, gold, seconds) = GameConstants.GetScoutUpgradeCost(state.ScoutLevel);
        if (!CanPay(state.Resources, food, wood, stone, 0, gold)) return (false, "Not enough resources to upgrade Scout level!");
        Pay(state.Resources, food, wood, stone, 0, gold);
        state.IsScoutUpgrading = true;
        state.ScoutUpgradeSecondsLeft = seconds;
        return (true, $"Scouts are training for Level {state.ScoutLevel + 1}.");
    }

    private static void MapWallRoutes(RouteGroupBuilder routes)
    {
    }
}
