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
        RefreshWalls(player.State);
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
                WorldRoutes.AddTroops(state, b.TrainingTroopType ?? GameConstants.GetTroopTypeForBuilding(b.Type), b.TrainingUnits);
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
                if (!AdminRoutes.HasPermission(p.State.Player, "CanRerollTerrain")) return (int?)null;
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

    public static int HighestLevel(GameStateDto state, BuildingType type) =>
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

    private static readonly string[] WallLayerNames = { "Outer Wall", "Middle Wall", "Inner Wall" };
    private static readonly string[] GatePositions = { "North", "South", "East", "West" };
    private static int _nextWallSegmentId;

    /// <summary>
    /// Walls: three layers (1 outer .. 3 inner) drawn as segments with the wall builder. A layer is
    /// built once it holds a segment; its health is its segments' health, its level sets the
    /// material (WallRules) and the watch-tower slots (WatchTowerConfig).
    /// </summary>
    private static void MapWallRoutes(RouteGroupBuilder routes)
    {
        routes.MapPost("/api/game/walls/build-line", (BuildWallLineRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => BuildWallLine(state, req)));

        routes.MapPost("/api/game/walls/place-gate", (PlaceGateOnSegmentRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => PlaceGate(state, req)));

        routes.MapPost("/api/game/walls/demolish", (DemolishWallSegmentRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state =>
            {
                var defenses = state.Defenses;
                if (defenses.WallSegments.RemoveAll(x => x.Id == req.SegmentId) == 0) return (false, "Wall segment not found.");
                RefreshWalls(state);
                return (true, $"Wall segment #{req.SegmentId} demolished.");
            }));

        routes.MapPost("/api/game/upgrade-wall", (UpgradeWallRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => UpgradeWall(state, req.Layer)));

        routes.MapPost("/api/game/repair-wall", (RepairWallRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => RepairWall(state, req.Layer)));

        routes.MapPost("/api/game/set-gate-position", (SetGatePositionRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state =>
            {
                var layer = BuiltLayer(state, req.Layer);
                if (layer == null) return (false, "Build this wall layer first.");
                if (!GatePositions.Contains(req.Position)) return (false, $"Unknown gate position '{req.Position}'.");
                layer.GatePosition = req.Position;
                return (true, $"{layer.Name} gate moved to the {req.Position}.");
            }));

        routes.MapPost("/api/game/walls/upgrade-tower", (BuildOrUpgradeTowerRequest req, HttpContext ctx, WsHub hub) =>
            ActAsync(ctx, hub, state => UpgradeTower(state, req)));
    }

    private static WallLayerDto? BuiltLayer(GameStateDto state, int layer) =>
        state.Defenses.WallLayers.FirstOrDefault(l => l.Layer == layer && l.IsBuilt);

    /// <summary>
    /// Brings the layers in line with their segments: the three layers exist, a layer with segments
    /// is at least level 1, its health sums its segments', its next level's cost and the buildings
    /// it encloses are filled in, and the towers' finished upgrades are counted.
    /// </summary>
    public static void RefreshWalls(GameStateDto state)
    {
        var defenses = state.Defenses;
        for (int layer = 1; layer <= WallLayerNames.Length; layer++)
        {
            if (defenses.WallLayers.All(l => l.Layer != layer))
                defenses.WallLayers.Insert(layer - 1, new WallLayerDto { Layer = layer, Name = WallLayerNames[layer - 1] });
        }
        foreach (var layer in defenses.WallLayers)
        {
            var segments = defenses.WallSegments.Where(x => x.Layer == layer.Layer).ToList();
            if (segments.Count == 0) layer.Level = 0;
            else if (layer.Level == 0) layer.Level = 1;
            layer.MaxHealth = segments.Sum(x => x.MaxHealth);
            layer.CurrentHealth = segments.Sum(x => x.CurrentHealth);
            layer.IsBreached = segments.Any(x => x.IsBreached);
            var (wood, stone, iron, _) = WallRules.GetWallUpgradeStats(layer.Layer, layer.Level + 1);
            (layer.CostWood, layer.CostStone, layer.CostIron) = (wood, stone, iron);
            layer.NextMaxHealth = layer.MaxHealth;
            layer.Buildings = state.Buildings.Where(b => b.WallLayer == layer.Layer).Select(b => b.Type).ToList();
        }
        foreach (var tower in defenses.WallTowers.Where(t => t.UpgradeEndUtc <= DateTime.UtcNow))
        {
            tower.Level++;
            tower.UpgradeEndUtc = null;
        }
        defenses.TotalTowerCapacity = defenses.WallTowers.Sum(t => t.Capacity);
    }

    internal static (bool, string) PayWalls(GameStateDto state, int wood, int stone, int iron, int diamonds, string what)
    {
        var r = state.Resources;
        if (!CanPay(r, 0, wood, stone, iron, 0) || r.Diamonds < diamonds)
            return (false, $"Insufficient resources! Need {wood} Wood, {stone} Stone, {iron} Iron{(diamonds > 0 ? $", {diamonds} Diamonds" : "")} for {what}.");
        Pay(r, 0, wood, stone, iron, 0);
        r.Diamonds -= diamonds;
        return (true, string.Empty);
    }

    /// <summary>
    /// A straight line of whole wall tiles (WallRules.WallTileStep), priced per tile and tier as the
    /// wall builder's preview prices it (CityWallsManager.CalculateCost); a segment of tier t holds
    /// 500 × t health.
    /// </summary>
    private static (bool, string) BuildWallLine(GameStateDto state, BuildWallLineRequest req)
    {
        if (req.Layer < 1 || req.Layer > WallLayerNames.Length) return (false, "Choose a wall layer from 1 to 3.");
        int tier = Math.Clamp(req.Tier, 1, 3);
        double length = Math.Sqrt(Math.Pow(req.EndX - req.StartX, 2) + Math.Pow(req.EndY - req.StartY, 2));
        int tiles = (int)Math.Round(length / WallRules.WallTileStep);
        if (tiles < 1) return (false, "A wall needs at least one tile.");
        if (state.Defenses.WallSegments.Count >= WallRules.MaxCityWallSegments) return (false, $"A city holds at most {WallRules.MaxCityWallSegments} wall segments.");

        var (wood, stone, iron) = tier switch
        {
            2 => (tiles * 15, tiles * 40, tiles * 5),
            3 => (tiles * 10, tiles * 40, tiles * 60),
            _ => (tiles * 20, tiles * 5, 0),
        };
        var paid = PayWalls(state, wood, stone, iron, 0, "this wall");
        if (!paid.Item1) return paid;
        state.Defenses.WallSegments.Add(new WallSegmentDto
        {
            Id = Interlocked.Increment(ref _nextWallSegmentId),
            PlayerId = state.Player.Id,
            Layer = req.Layer,
            Tier = tier,
            StartX = req.StartX,
            StartY = req.StartY,
            EndX = req.EndX,
            EndY = req.EndY,
            MaxHealth = 500 * tier,
            CurrentHealth = 500 * tier,
            CreatedAt = DateTime.UtcNow,
        });
        RefreshWalls(state);
        return (true, $"{WallRules.GetWallMaterialName(tier * 10)} built: {tiles} tiles on the {WallLayerNames[req.Layer - 1]}.");
    }

    /// <summary>The gate goes where WallRules.TryPlanGatePlacement puts it, replacing the segments it splits.</summary>
    private static (bool, string) PlaceGate(GameStateDto state, PlaceGateOnSegmentRequest req)
    {
        var segments = state.Defenses.WallSegments;
        var clicked = segments.FirstOrDefault(x => x.Id == req.SegmentId);
        if (clicked == null) return (false, "Wall segment not found.");
        var layerSegments = segments.Where(x => x.Layer == clicked.Layer)
            .Select(x => new GateWallSegmentInput(x.Id, x.Tier, x.StartX, x.StartY, x.EndX, x.EndY, x.HasGate, x.CurrentHealth, x.MaxHealth, x.IsBreached))
            .ToList();
        var plan = WallRules.TryPlanGatePlacement(layerSegments, clicked.Id, req.ClickX, req.ClickY, segments.Count);
        if (!plan.IsValid) return (false, plan.ErrorMessage);
        var (wood, stone, iron) = WallRules.GetGatePlacementCost(clicked.Tier);
        var paid = PayWalls(state, wood, stone, iron, 0, "this gate");
        if (!paid.Item1) return paid;

        segments.RemoveAll(x => plan.ReplacedSegmentIds.Contains(x.Id));
        foreach (var part in plan.ResultingSegments)
        {
            segments.Add(new WallSegmentDto
            {
                Id = Interlocked.Increment(ref _nextWallSegmentId),
                PlayerId = state.Player.Id,
                Layer = clicked.Layer,
                Tier = plan.Tier,
                StartX = part.StartX,
                StartY = part.StartY,
                EndX = part.EndX,
                EndY = part.EndY,
                HasGate = part.HasGate,
                GateType = part.GateType,
                CurrentHealth = part.CurrentHealth,
                MaxHealth = part.MaxHealth,
                IsBreached = part.IsBreached,
                CreatedAt = DateTime.UtcNow,
            });
        }
        RefreshWalls(state);
        return (true, $"{WallRules.GetGateTypeName(plan.Tier)} gate placed.");
    }

    /// <summary>A built layer rises one level at a time up to WallRules.MaxWallLevel, at WallRules' price.</summary>
    private static (bool, string) UpgradeWall(GameStateDto state, int layerNumber)
    {
        var layer = BuiltLayer(state, layerNumber);
        if (layer == null) return (false, "Build this wall layer first.");
        if (layer.Level >= WallRules.MaxWallLevel) return (false, $"{layer.Name} is already at maximum level ({WallRules.MaxWallLevel}).");
        var (wood, stone, iron, _) = WallRules.GetWallUpgradeStats(layer.Layer, layer.Level + 1);
        var paid = PayWalls(state, wood, stone, iron, 0, $"{layer.Name} Lv. {layer.Level + 1}");
        if (!paid.Item1) return paid;
        layer.Level++;
        RefreshWalls(state);
        return (true, $"{layer.Name} upgraded to Lv. {layer.Level} ({layer.MaterialName}).");
    }

    /// <summary>A repair restores up to 2,000 health, to the castle wall (layer 0) or, for 80 wood and 80 stone, to a layer's damaged segments.</summary>
    private static (bool, string) RepairWall(GameStateDto state, int layerNumber)
    {
        const int RepairHealth = 2000;
        var defenses = state.Defenses;
        if (layerNumber == 0)
        {
            if (defenses.CastleWallHealth >= defenses.CastleMaxWallHealth) return (false, "The Castle Wall is already at full health.");
            defenses.CastleWallHealth = Math.Min(defenses.CastleMaxWallHealth, defenses.CastleWallHealth + RepairHealth);
            defenses.IsRuined = false;
            return (true, $"Castle Wall repaired to {defenses.CastleWallHealth:N0} HP.");
        }
        var layer = BuiltLayer(state, layerNumber);
        if (layer == null) return (false, "Build this wall layer first.");
        if (layer.CurrentHealth >= layer.MaxHealth) return (false, $"{layer.Name} is already at full health.");
        // The price the wall dialog's repair button names.
        var paid = PayWalls(state, 80, 80, 0, 0, "the repair");
        if (!paid.Item1) return paid;
        int left = RepairHealth;
        foreach (var segment in defenses.WallSegments.Where(x => x.Layer == layerNumber && x.CurrentHealth < x.MaxHealth))
        {
            int add = Math.Min(left, segment.MaxHealth - segment.CurrentHealth);
            segment.CurrentHealth += add;
            segment.IsBreached = false;
            left -= add;
        }
        RefreshWalls(state);
        return (true, $"{layer.Name} repaired to {layer.CurrentHealth:N0} HP.");
    }

    /// <summary>A watch tower on one of the layer's unlocked slots (WatchTowerConfig), built or raised a level on its timer.</summary>
    private static (bool, string) UpgradeTower(GameStateDto state, BuildOrUpgradeTowerRequest req)
    {
        var layer = BuiltLayer(state, req.Layer);
        if (layer == null) return (false, "Build this wall layer first.");
        int slots = WatchTowerConfig.GetSlotsForWallLevel(layer.Level);
        if (req.Slot < 0 || req.Slot >= slots) return (false, $"{layer.Name} Lv. {layer.Level} has {slots} tower slot(s).");
        var towers = state.Defenses.WallTowers;
        var tower = towers.FirstOrDefault(t => t.WallLayer == req.Layer && t.Slot == req.Slot);
        if (tower?.IsUpgrading == true) return (false, "This tower is already being built.");
        int level = tower?.Level ?? 0;
        if (level >= WatchTowerConfig.MaxTowerLevel) return (false, $"This tower is already at maximum level ({WatchTowerConfig.MaxTowerLevel}).");
        var cost = WatchTowerConfig.GetUpgradeCost(level);
        var paid = PayWalls(state, cost.Wood, cost.Stone, cost.Iron, cost.Diamonds, $"tower Lv. {level + 1}");
        if (!paid.Item1) return paid;
        if (tower == null)
        {
            tower = new CityWallTowerDto { CityId = state.City.Id, WallLayer = req.Layer, Slot = req.Slot };
            towers.Add(tower);
        }
        tower.UpgradeEndUtc = DateTime.UtcNow.AddSeconds(cost.DurationSeconds);
        return (true, $"Watch tower Lv. {level + 1} under construction ({cost.DurationSeconds}s).");
    }
}
