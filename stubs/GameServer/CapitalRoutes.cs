// A plain stand-in of the game's server, written for this project.
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Placement;

namespace Kingdom.GameServer;

/// <summary>An alliance's capital as the server holds it (one per alliance).</summary>
public sealed partial class AllianceCapital
{
    public int Id { get; init; }
    public int NodeId { get; init; }
    public int ZoneId { get; set; }
    public string ZoneName { get; set; } = string.Empty;
    public int WorldX { get; set; }
    public int WorldY { get; set; }
    public int TerrainSeed { get; set; }
    public DateTime FoundedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? NextMoveUtc { get; set; }
    /// <summary>Built levels by building; the castle starts at 1.</summary>
    public Dictionary<CapitalBuildingId, int> Levels { get; } = new() { [CapitalBuildingId.CapitalCastle] = 1 };
    public long Food { get; set; }
    public long Wood { get; set; }
    public long Stone { get; set; }
    public long Iron { get; set; }
    public long Gold { get; set; }
    /// <summary>Projects funding, building and done, oldest first.</summary>
    public List<CapitalProjectDto> Projects { get; } = new();
    /// <summary>The contribution ledger, oldest first.</summary>
    public List<CapitalContributionLedgerEntryDto> Ledger { get; } = new();
    /// <summary>Merit by player: lifetime, spendable and earned on <see cref="MeritDay"/>.</summary>
    public Dictionary<int, long> LifetimeMerit { get; } = new();
    public Dictionary<int, long> SpendableMerit { get; } = new();
    public Dictionary<int, long> DailyMerit { get; } = new();
    public DateTime MeritDay { get; set; } = DateTime.UtcNow.Date;
    /// <summary>Merit earned on the day before <see cref="MeritDay"/>, which the daily tribute tiers rank.</summary>
    public Dictionary<int, long> YesterdayMerit { get; set; } = new();
    /// <summary>The day each player last claimed the daily tribute.</summary>
    public Dictionary<int, DateTime> TributeClaimedDay { get; } = new();

    public int CastleLevel => Levels[CapitalBuildingId.CapitalCastle];
    public int LevelOf(CapitalBuildingId id) => Levels.TryGetValue(id, out int level) ? level : 0;
}

public sealed partial class Alliance
{
    /// <summary>The alliance's capital, or null before it is founded.</summary>
    public AllianceCapital? Capital { get; set; }
    /// <summary>The territory zones the alliance holds, which the capital's founding counts and checks.</summary>
    public HashSet<int> HeldZoneIds { get; } = new();
}

/// <summary>
/// The alliance capital: founding (CapitalRules.EvaluateFoundingRequirements), entering, the build
/// menu and works (CapitalRules costs, queues and merit; projects finish on the server's clock),
/// the ledger, the terrain reroll and the admin castle level.
/// </summary>
public static partial class CapitalRoutes
{
    private static int _nextCapitalId;
    private static long _nextProjectId;
    private static long _nextLedgerId;
    private const float TileSizeWorld = PlacementValidator.TileSizeWorld;

    public static WebApplication MapCapitalRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/capital", (HttpContext ctx, PlayerStore store) =>
        {
            var capital = store.AllianceOf(ctx.SessionPlayer().Id)?.Read(a => a.Capital == null ? null : Dto(store, a));
            return capital == null ? NoCapital() : Results.Ok(capital);
        });

        routes.MapPost("/api/capital/preview", (CapitalPreviewRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var (x, y) = req.WorldX > 0 && req.WorldY > 0 ? (req.WorldX, req.WorldY) : FindSite(store, alliance!, me!, req.ZoneId);
            return Results.Ok(ForRelocation(store, alliance!, me!, Preview(store, alliance!, me!, req.ZoneId, x, y, CapitalRules.FoundingCostAllianceFunds)));
        });

        routes.MapPost("/api/capital/found", async (FoundCapitalRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            if (alliance!.Read(a => a.Capital != null))
                return Results.Json(new FoundCapitalResponse(false, "ALREADY_HAS_CAPITAL", "Your alliance already has a capital.", null), statusCode: 400);
            var preview = Preview(store, alliance, me!, req.ZoneId, req.WorldX, req.WorldY, CapitalRules.FoundingCostAllianceFunds);
            if (!preview.CanFound)
                return Results.Json(new FoundCapitalResponse(false, "REQUIREMENTS_NOT_MET", preview.DenyReason, null, preview.FailedReasons), statusCode: 400);
            CapitalDto capital = alliance.Read(a =>
            {
                a.Funds -= CapitalRules.FoundingCostAllianceFunds;
                Establish(a, preview.ZoneId, req.WorldX, req.WorldY);
                a.Log("Capital", "capital.founded", player, null, $"{player.Username} founded the Alliance Capital at ({req.WorldX}, {req.WorldY}).");
                return Dto(store, a);
            });
            await PushCapitalAsync(hub, alliance, capital);
            return Results.Ok(new FoundCapitalResponse(true, "", $"🏰 The Alliance Capital is founded in {preview.ZoneName} at ({req.WorldX}, {req.WorldY}).", capital));
        });

        routes.MapPost("/api/capital/enter", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var alliance = store.AllianceOf(player.Id);
            var capital = alliance?.Read(a => a.Capital == null ? null : Dto(store, a));
            if (capital == null)
                return Results.Json(new EnterCapitalResponse(false, "NO_CAPITAL", "Your alliance has no capital."), statusCode: 400);
            return Results.Ok(new EnterCapitalResponse(true, "", $"Entered the [{capital.AllianceTag}] Capital.", capital,
                player.Read(p => WorldMapGenerator.GetTerritoryAt(p.CityNode.WorldX, p.CityNode.WorldY)?.Id ?? 0),
                alliance!.Read(a => a.HeldZoneIds.Contains(capital.ZoneId))));
        });

        routes.MapGet("/api/capital/build-menu", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            return alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return NoCapital();
                string deny = AlliancePermissions.DenyReason(me!.Rank, me.Roles, AllianceAction.StartCapitalProject, null, me.PermissionFlags) ?? string.Empty;
                var items = CapitalDefinitionLoader.Buildings.Values.OrderBy(d => d.Id).Select(d =>
                {
                    int level = c.LevelOf(d.Id);
                    var next = CapitalRules.CalculateLevelSpec(d, level + 1);
                    bool unlocked = c.CastleLevel >= d.UnlockCastleLevel;
                    var plot = CapitalRules.GetDefaultPlotIndexForBuilding(d.Id, c.TerrainSeed);
                    return new CapitalBuildMenuItemDto(d.Id, d.DisplayName, d.Category, d.Description, d.UnlockCastleLevel,
                        level, Math.Min(level + 1, d.MaxLevel), d.MaxLevel, unlocked, level >= d.MaxLevel,
                        unlocked ? string.Empty : $"Requires Capital Castle Lv.{d.UnlockCastleLevel}",
                        level > 0 ? CapitalRules.FormatBuildingEffect(d, level) : string.Empty, CapitalRules.FormatBuildingEffect(d, level + 1),
                        next.FoodCost, next.WoodCost, next.StoneCost, next.IronCost, next.GoldCost, next.FundsCost, next.BuildDurationSeconds,
                        ActiveProject(c, d.Id)!, plot, CapitalRules.GetPlotRingDisplayName(CapitalRules.GetRingForBuilding(d.Id)));
                }).ToList();
                return Results.Ok(new CapitalBuildMenuResponse(true, "", "", a.Id, c.Id, c.CastleLevel, ActiveQueues(c),
                    CapitalRules.GetMaxBuildQueues(c.CastleLevel), a.Funds, deny.Length == 0, deny, items, Stores(c)));
            });
        });

        routes.MapGet("/api/capital/projects", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var resources = player.Read(p => { p.Settle(); return p.State.Resources; });
            return alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return NoCapital();
                Settle(c);
                return Results.Ok(new GetCapitalProjectsResponse(true, "", "", a.Id, ActiveQueues(c), CapitalRules.GetMaxBuildQueues(c.CastleLevel),
                    c.DailyMerit.GetValueOrDefault(player.Id), CapitalRules.DailyMeritSoftCap,
                    c.LifetimeMerit.GetValueOrDefault(player.Id), c.SpendableMerit.GetValueOrDefault(player.Id),
                    (long)resources.Food, (long)resources.Wood, (long)resources.Stone, (long)resources.Iron, (long)resources.Gold, a.Funds, 0,
                    AlliancePermissions.Can(me!.Rank, me.Roles, AllianceAction.StartCapitalProject, null, me.PermissionFlags),
                    me.Rank >= AllianceRank.Marshal,
                    c.Projects.Where(p => p.Status is CapitalProjectStatus.Funding or CapitalProjectStatus.Building).ToList(),
                    c.Projects.Where(p => p.Status == CapitalProjectStatus.Completed).Reverse().Take(10).ToList()));
            });
        });

        routes.MapPost("/api/capital/projects/start", async (StartCapitalProjectRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.StartCapitalProject);
            if (refusal != null) return refusal;
            string? error = null;
            CapitalProjectDto? project = null;
            CapitalDto? capital = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) { error = "Your alliance has no capital."; return null; }
                Settle(c);
                var def = CapitalRules.GetBuildingDefinition(req.BuildingId);
                int level = c.LevelOf(req.BuildingId);
                if (c.CastleLevel < def.UnlockCastleLevel) error = $"{def.DisplayName} requires Capital Castle Lv.{def.UnlockCastleLevel}.";
                else if (level >= def.MaxLevel) error = $"{def.DisplayName} is already at its maximum level.";
                else if (ActiveProject(c, req.BuildingId) != null) error = $"{def.DisplayName} already has a project under way.";
                else if (ActiveQueues(c) >= CapitalRules.GetMaxBuildQueues(c.CastleLevel))
                    error = $"All {CapitalRules.GetMaxBuildQueues(c.CastleLevel)} Capital build queues are busy.";
                if (error != null) return null;
                var spec = CapitalRules.CalculateLevelSpec(def, level + 1);
                project = new CapitalProjectDto(Interlocked.Increment(ref _nextProjectId), c.Id, def.Id, def.DisplayName, level, level + 1,
                    CapitalProjectStatus.Funding, spec.FoodCost, 0, spec.WoodCost, 0, spec.StoneCost, 0, spec.IronCost, 0, spec.GoldCost, 0, spec.FundsCost, 0,
                    spec.BuildDurationSeconds, 0, CapitalRules.MaxCapitalTimerHelps, player.Id, player.Username, DateTime.UtcNow, null, null, null,
                    new List<CapitalProjectContributorDto>(),
                    PlotIndex: req.PlotIndex >= 0 ? req.PlotIndex : CapitalRules.GetDefaultPlotIndexForBuilding(def.Id, c.TerrainSeed));
                project = StartBuildingIfFunded(project);
                c.Projects.Add(project);
                a.Log("Capital", "capital.project.started", player, null, $"{player.Username} started {def.DisplayName} Lv.{level + 1}.");
                return Dto(store, a);
            });
            if (error != null) return Results.Json(new StartCapitalProjectResponse(false, "CANNOT_START", error), statusCode: 400);
            await PushProjectAsync(hub, alliance, "started", $"🔨 {player.Username} started {project!.BuildingDisplayName} Lv.{project.TargetLevel}.", project, capital!);
            return Results.Ok(new StartCapitalProjectResponse(true, "", $"🔨 {project.BuildingDisplayName} Lv.{project.TargetLevel} is started.", project, capital));
        });

        routes.MapPost("/api/capital/projects/contribute", async (ContributeToProjectRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            long food = Math.Max(0, req.Food), wood = Math.Max(0, req.Wood), stone = Math.Max(0, req.Stone), iron = Math.Max(0, req.Iron),
                gold = Math.Max(0, req.Gold), funds = Math.Max(0, req.AllianceFunds);
            if (food + wood + stone + iron + gold + funds <= 0)
                return Results.Json(new ContributeToProjectResponse(false, "NOTHING_TO_CONTRIBUTE", "Choose an amount to contribute."), statusCode: 400);
            if (funds > 0 && me!.Rank < AllianceRank.Marshal)
                return Results.Json(new ContributeToProjectResponse(false, "NO_PERMISSION", "Only the King and Marshals may contribute Alliance Funds."), statusCode: 400);
            string? error = null;
            ContributeToProjectResponse? done = null;
            alliance!.Update(a =>
            {
                if (a.Capital is not { } c) { error = "Your alliance has no capital."; return; }
                Settle(c);
                int index = c.Projects.FindIndex(p => p.ProjectId == req.ProjectId && p.Status == CapitalProjectStatus.Funding);
                if (index < 0) { error = "That project is not taking contributions."; return; }
                var p = c.Projects[index];
                // What a member gives is capped at what the project still needs.
                food = Math.Min(food, p.FoodRemaining); wood = Math.Min(wood, p.WoodRemaining); stone = Math.Min(stone, p.StoneRemaining);
                iron = Math.Min(iron, p.IronRemaining); gold = Math.Min(gold, p.GoldRemaining); funds = Math.Min(funds, p.FundsRemaining);
                if (funds > a.Funds) { error = $"The alliance holds only {a.Funds:N0} Funds."; return; }
                bool paid = player.Read(pl =>
                {
                    pl.Settle();
                    var r = pl.State.Resources;
                    if (r.Food < food || r.Wood < wood || r.Stone < stone || r.Iron < iron || r.Gold < gold) return false;
                    r.Food -= food; r.Wood -= wood; r.Stone -= stone; r.Iron -= iron; r.Gold -= gold;
                    return true;
                });
                if (!paid) { error = "You do not have enough resources for this contribution."; return; }
                a.Funds -= funds;
                var (merit, _, capped) = CapitalRules.CalculateContributionMerit(food, wood, stone, iron, gold, funds, 0, c.DailyMerit.GetValueOrDefault(player.Id));
                c.DailyMerit[player.Id] = c.DailyMerit.GetValueOrDefault(player.Id) + merit;
                c.LifetimeMerit[player.Id] = c.LifetimeMerit.GetValueOrDefault(player.Id) + merit;
                c.SpendableMerit[player.Id] = c.SpendableMerit.GetValueOrDefault(player.Id) + merit;
                var contributors = p.TopContributors.ToList();
                int at = contributors.FindIndex(x => x.PlayerId == player.Id);
                var mine = at >= 0 ? contributors[at] : new CapitalProjectContributorDto(player.Id, player.Username, 0, 0, 0, 0, 0, 0, 0, 0);
                mine = mine with { Food = mine.Food + food, Wood = mine.Wood + wood, Stone = mine.Stone + stone, Iron = mine.Iron + iron,
                    Gold = mine.Gold + gold, AllianceFunds = mine.AllianceFunds + funds, MeritEarned = mine.MeritEarned + merit };
                if (at >= 0) contributors[at] = mine; else contributors.Add(mine);
                p = StartBuildingIfFunded(p with
                {
                    FoodContributed = p.FoodContributed + food, WoodContributed = p.WoodContributed + wood, StoneContributed = p.StoneContributed + stone,
                    IronContributed = p.IronContributed + iron, GoldContributed = p.GoldContributed + gold, FundsContributed = p.FundsContributed + funds,
                    TopContributors = contributors.OrderByDescending(x => x.MeritEarned).ToList(),
                });
                c.Projects[index] = p;
                c.Ledger.Add(new CapitalContributionLedgerEntryDto(Interlocked.Increment(ref _nextLedgerId), p.ProjectId, p.BuildingId, p.BuildingDisplayName,
                    p.TargetLevel, player.Id, player.Username, food, wood, stone, iron, gold, funds, 0, merit, DateTime.UtcNow, capped));
                done = new ContributeToProjectResponse(true, "", $"Contributed to {p.BuildingDisplayName} Lv.{p.TargetLevel}: +{merit:N0} Merit.",
                    merit, capped, c.DailyMerit[player.Id], c.SpendableMerit[player.Id], p, Dto(store, a));
            });
            if (error != null) return Results.Json(new ContributeToProjectResponse(false, "CANNOT_CONTRIBUTE", error), statusCode: 400);
            await PushProjectAsync(hub, alliance, "contributed", done!.Message, done.Project!, done.Capital!);
            await hub.PushStateAsync(player);
            return Results.Ok(done);
        });

        routes.MapGet("/api/capital/ledger", (long? projectId, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            return alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return NoCapital();
                Settle(c);
                var standings = a.Members.Select(m =>
                {
                    var unlock = m.JoinedAt.AddDays(CapitalRules.NewMemberTributeLockDays);
                    long lifetime = c.LifetimeMerit.GetValueOrDefault(m.PlayerId);
                    return new CapitalMemberMeritDto(m.PlayerId, store.FindPlayer(m.PlayerId)?.Username ?? string.Empty, m.Rank.ToString(),
                        lifetime, lifetime, lifetime, lifetime, c.DailyMerit.GetValueOrDefault(m.PlayerId), c.SpendableMerit.GetValueOrDefault(m.PlayerId),
                        m.JoinedAt, DateTime.UtcNow >= unlock, DateTime.UtcNow >= unlock ? null : unlock);
                }).OrderByDescending(s => s.LifetimeMerit).ToList();
                var entries = c.Ledger.Where(e => projectId == null || e.ProjectId == projectId).Reverse().ToList();
                return Results.Ok(new GetCapitalLedgerResponse(true, "", "", a.Id, standings, entries));
            });
        });

        routes.MapGet("/api/capital/tribute", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            return alliance!.Read(a => a.Capital is { } c ? Results.Ok(Tribute(a, c, me!)) : NoCapital());
        });

        routes.MapPost("/api/capital/claim-daily-tribute", async (HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var claim = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return new ClaimDailyTributeResponse(false, "NO_CAPITAL", "Your alliance has no capital.", 0, 0, 0, 0, 0, 0, 0, "", 0, false);
                var tribute = Tribute(a, c, me!);
                if (!tribute.CanClaimToday)
                    return new ClaimDailyTributeResponse(false, "CANNOT_CLAIM", tribute.ClaimDenyReason ?? "", 0, 0, 0, 0, 0, 0, 0, "", 0, false);
                var r = tribute.RewardPreview;
                int level = c.CastleLevel;
                c.TributeClaimedDay[player.Id] = DateTime.UtcNow.Date;
                return new ClaimDailyTributeResponse(true, "", $"🏆 {r.DisplayName} Tribute Chest claimed.", r.Tier,
                    r.BaseFoodPerCastleLevel * level, r.BaseWoodPerCastleLevel * level, r.BaseStonePerCastleLevel * level,
                    r.BaseIronPerCastleLevel * level, r.BaseGoldPerCastleLevel * level, r.AetherPerCastleLevel * level, r.SpeedupItemId, r.SpeedupQuantity, false);
            });
            if (!claim.Success) return Results.Json(claim, statusCode: 400);
            player.Update(p =>
            {
                p.Settle();
                var r = p.State.Resources;
                r.Food += claim.GrantedFood; r.Wood += claim.GrantedWood; r.Stone += claim.GrantedStone; r.Iron += claim.GrantedIron; r.Gold += claim.GrantedGold;
            });
            await hub.PushStateAsync(player);
            return Results.Ok(claim);
        });

        routes.MapPost("/api/capital/reroll-terrain", async (RerollCapitalTerrainRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            if (!HasPermission(player, "CanRerollTerrain"))
                return Results.Json(new GenericResponse { Success = false, Message = "You may not reroll terrain." }, statusCode: 403);
            var alliance = store.AllianceOf(player.Id);
            int seed = Random.Shared.Next(1, int.MaxValue);
            var capital = alliance?.Read(a =>
            {
                if (a.Capital == null) return null;
                a.Capital.TerrainSeed = seed;
                return Dto(store, a);
            });
            if (capital == null) return Results.Json(new GenericResponse { Success = false, Message = "Your alliance has no capital." }, statusCode: 400);
            await PushCapitalAsync(hub, alliance!, capital);
            return Results.Ok(new { success = true, seed });
        });

        // The admin console's castle level, on its route and its fallback.
        foreach (var path in new[] { "/api/dev/alliance/capital/set-castle-level", "/api/admin/capital/set-level" })
            routes.MapPost(path, async (int castleLevel, HttpContext ctx, PlayerStore store, WsHub hub) =>
            {
                var player = ctx.SessionPlayer();
                if (!HasPermission(player, "Admin"))
                    return Results.Json(new GenericResponse { Success = false, Message = "Only an admin may set the Capital Castle level." }, statusCode: 403);
                var alliance = store.AllianceOf(player.Id);
                var castle = CapitalRules.GetBuildingDefinition(CapitalBuildingId.CapitalCastle);
                int level = Math.Clamp(castleLevel, 1, castle.MaxLevel);
                var capital = alliance?.Read(a =>
                {
                    if (a.Capital == null) return null;
                    a.Capital.Levels[CapitalBuildingId.CapitalCastle] = level;
                    return Dto(store, a);
                });
                if (capital == null) return Results.Json(new GenericResponse { Success = false, Message = "Your alliance has no capital." }, statusCode: 400);
                await PushCapitalAsync(hub, alliance!, capital);
                return Results.Ok(new GenericResponse { Success = true, Message = $"Capital Castle set to Lv.{level}." });
            });

        return app;
    }

    /// <summary>Gives <paramref name="alliance"/> its capital at a site (called under the alliance's lock).</summary>
    public static AllianceCapital Establish(Alliance alliance, int zoneId, int worldX, int worldY)
    {
        int id = Interlocked.Increment(ref _nextCapitalId);
        return alliance.Capital = new AllianceCapital
        {
            Id = id,
            NodeId = 1_000_000 + id,
            ZoneId = zoneId,
            ZoneName = WorldMapGenerator.Territories.FirstOrDefault(t => t.Id == zoneId)?.Name ?? string.Empty,
            WorldX = worldX,
            WorldY = worldY,
            TerrainSeed = CapitalRules.NormalizeTerrainSeed(Random.Shared.Next(1, int.MaxValue), id, alliance.Id),
        };
    }

    /// <summary>The client's own permission test (NetworkClient.HasPermission) on the player's profile.</summary>
    private static bool HasPermission(Player player, string permission) => player.Read(p =>
        p.State.Player.Role == "Admin" || p.State.Player.Permissions.Contains("*") || p.State.Player.Permissions.Contains(permission));

    private static IResult NoCapital() =>
        Results.Json(new GenericResponse { Success = false, Message = "Your alliance has no capital." }, statusCode: 404);

    /// <summary>Projects that ended on the server's clock are completed and raise their building.</summary>
    private static void Settle(AllianceCapital c)
    {
        var now = DateTime.UtcNow;
        if (c.MeritDay != now.Date)
        {
            c.YesterdayMerit = c.MeritDay == now.Date.AddDays(-1) ? new Dictionary<int, long>(c.DailyMerit) : new Dictionary<int, long>();
            c.MeritDay = now.Date;
            c.DailyMerit.Clear();
        }
        for (int i = 0; i < c.Projects.Count; i++)
        {
            var p = c.Projects[i];
            if (p.Status != CapitalProjectStatus.Building || p.BuildEndsUtc > now) continue;
            c.Projects[i] = p with { Status = CapitalProjectStatus.Completed, CompletedUtc = p.BuildEndsUtc };
            c.Levels[p.BuildingId] = Math.Max(c.LevelOf(p.BuildingId), p.TargetLevel);
        }
    }

    /// <summary>
    /// The member's daily tribute: yesterday's merit ranks the contributors, and the member's place
    /// among them (top 10%, 30%, 60% by the rewards catalogue) is the tier. Members of less than
    /// CapitalRules.NewMemberTributeLockDays, those without merit and those who claimed today get none.
    /// </summary>
    private static CapitalTributeOverviewDto Tribute(Alliance a, AllianceCapital c, AllianceMembership me)
    {
        Settle(c);
        var tiers = CapitalDefinitionLoader.GetRewardsConfig().TributeTiers.OrderBy(t => t.Tier).ToList();
        var ranked = c.YesterdayMerit.Where(m => m.Value > 0).OrderByDescending(m => m.Value).Select(m => m.Key).ToList();
        long mine = c.YesterdayMerit.GetValueOrDefault(me.PlayerId);
        int place = ranked.IndexOf(me.PlayerId);
        var tier = place < 0 ? null : tiers.FirstOrDefault(t => place * 100.0 / ranked.Count < t.TopPercentile);
        var better = tier == null ? tiers.LastOrDefault() : tiers.LastOrDefault(t => t.Tier < tier.Tier);
        long needed = better == null ? 0
            : Math.Max(1, (ranked.Count == 0 ? 1 : c.YesterdayMerit[ranked[Math.Clamp((int)Math.Ceiling(better.TopPercentile * ranked.Count / 100.0) - 1, 0, ranked.Count - 1)]] + 1) - mine);
        bool claimed = c.TributeClaimedDay.GetValueOrDefault(me.PlayerId) == DateTime.UtcNow.Date;
        string? deny = claimed ? "You have already claimed today's Tribute."
            : DateTime.UtcNow < me.JoinedAt.AddDays(CapitalRules.NewMemberTributeLockDays) ? $"New members can claim Tribute after {CapitalRules.NewMemberTributeLockDays} days in the alliance."
            : tier == null ? "Earn Merit in Capital Works to qualify for a Tribute tier tomorrow."
            : null;
        return new CapitalTributeOverviewDto(a.Id, c.CastleLevel, DateTime.UtcNow.ToString("yyyy-MM-dd"), mine, tier?.Tier ?? 0,
            tier?.DisplayName ?? "Unranked", needed, deny == null, claimed, deny, tier ?? tiers.Last(), c.DailyMerit.GetValueOrDefault(me.PlayerId));
    }

    /// <summary>A fully funded project starts building: it ends its build time from now.</summary>
    private static CapitalProjectDto StartBuildingIfFunded(CapitalProjectDto p) =>
        p.FoodRemaining + p.WoodRemaining + p.StoneRemaining + p.IronRemaining + p.GoldRemaining + p.FundsRemaining > 0
            ? p
            : p with { Status = CapitalProjectStatus.Building, BuildStartedUtc = DateTime.UtcNow, BuildEndsUtc = DateTime.UtcNow.AddSeconds(p.BuildDurationSeconds) };

    private static int ActiveQueues(AllianceCapital c) =>
        c.Projects.Count(p => p.Status is CapitalProjectStatus.Funding or CapitalProjectStatus.Building);

    private static CapitalProjectDto? ActiveProject(AllianceCapital c, CapitalBuildingId id) =>
        c.Projects.LastOrDefault(p => p.BuildingId == id && p.Status is CapitalProjectStatus.Funding or CapitalProjectStatus.Building);

    /// <summary>
    /// The founding check at a site, with CapitalRules.EvaluateFoundingRequirements: the zone must
    /// be one the alliance holds, the 3x3 footprint free of world nodes, and other cities and
    /// capitals far enough.
    /// </summary>
    private static CapitalPreviewResponse Preview(PlayerStore store, Alliance alliance, AllianceMembership me, int zoneId, int x, int y, long cost)
    {
        var territory = x > 0 && y > 0 ? WorldMapGenerator.GetTerritoryAt(x, y) : null;
        int siteZoneId = territory?.Id ?? zoneId;
        float halfFootprint = CapitalRules.CapitalFootprintSizeTiles * TileSizeWorld / 2f;
        bool free = x > 0 && y > 0 && !store.WildNodes.Any(n => Math.Abs(n.WorldX - x) <= halfFootprint && Math.Abs(n.WorldY - y) <= halfFootprint);
        double nearest = NearestCityTiles(store, alliance.Id, x, y);
        bool kingOrMarshal = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.FoundCapital, null, me.PermissionFlags);
        var (level, held, funds, inHeldZone) = alliance.Read(a => (a.Level, a.HeldZoneIds.Count, a.Funds, a.HeldZoneIds.Contains(siteZoneId)));
        var (canFound, _, message) = CapitalRules.EvaluateFoundingRequirements(level, held, false, funds,
            inHeldZone, free, nearest, kingOrMarshal);
        return new CapitalPreviewResponse(canFound, message, siteZoneId, territory?.Name ?? string.Empty, x, y, cost, level,
            CapitalRules.RequiredAllianceLevel, held, CapitalRules.RequiredOwnedTerritoryZones, false, nearest,
            canFound ? null : new List<string> { message });
    }

    /// <summary>Tiles to the nearest player city or other alliance's capital (9999 when there is none).</summary>
    private static double NearestCityTiles(PlayerStore store, int allianceId, int x, int y)
    {
        var sites = store.Players.Select(p => p.Read(q => (X: q.CityNode.WorldX, Y: q.CityNode.WorldY)))
            .Concat(store.Alliances.Values.Where(a => a.Id != allianceId)
                .Select(a => a.Read(q => q.Capital)).Where(c => c != null).Select(c => (X: c!.WorldX, Y: c.WorldY)));
        return sites.Select(s => Math.Sqrt(Math.Pow(s.X - x, 2) + Math.Pow(s.Y - y, 2)) / TileSizeWorld).DefaultIfEmpty(9999).Min();
    }

    /// <summary>
    /// A site in the zone for Auto-Find: the first point on the placement grid (the tiles the
    /// client's ghost snaps to) over the zone's bounds that lies in the zone and whose site passes
    /// the client's placement check (PlacementValidator) for this alliance.
    /// </summary>
    private static (int X, int Y) FindSite(PlayerStore store, Alliance alliance, AllianceMembership me, int zoneId)
    {
        var zone = WorldMapGenerator.Territories.FirstOrDefault(t => t.Id == zoneId);
        if (zone == null) return (0, 0);
        var placement = CapitalPlacement(store, alliance, me, siteOnly: true);
        float halfFootprint = CapitalRules.CapitalFootprintSizeTiles * TileSizeWorld / 2f;
        for (float y = MathF.Ceiling((zone.MinY + halfFootprint) / TileSizeWorld) * TileSizeWorld; y <= zone.MaxY - halfFootprint; y += TileSizeWorld)
            for (float x = MathF.Ceiling((zone.MinX + halfFootprint) / TileSizeWorld) * TileSizeWorld; x <= zone.MaxX - halfFootprint; x += TileSizeWorld)
            {
                if (WorldMapGenerator.GetTerritoryAt(x, y)?.Id != zoneId) continue;
                if (!placement((int)x, (int)y).IsValid) continue;
                return ((int)x, (int)y);
            }
        return (0, 0);
    }

    private static CapitalStoresDto Stores(AllianceCapital c) =>
        new(c.Food, c.Wood, c.Stone, c.Iron, c.Gold, CapitalRules.BaseProtectedCapPerResource * 5, CapitalRules.BaseProtectedCapPerResource,
            0, 0, 0, 0, 0, DateTime.UtcNow);

    /// <summary>The capital as the client reads it, settled now. Called under the alliance's lock.</summary>
    public static CapitalDto Dto(PlayerStore store, Alliance a)
    {
        var c = a.Capital!;
        Settle(c);
        var tier = CapitalRules.GetVisualTier(c.CastleLevel);
        var buildings = c.Levels.Where(l => l.Value > 0).OrderBy(l => l.Key).Select(l =>
        {
            var def = CapitalRules.GetBuildingDefinition(l.Key);
            return new CapitalBuildingStateDto(l.Key, def.DisplayName, def.Category, l.Value, def.MaxLevel,
                CapitalRules.FormatBuildingEffect(def, l.Value), ActiveProject(c, l.Key), CapitalRules.GetDefaultPlotIndexForBuilding(l.Key, c.TerrainSeed));
        }).ToList();
        int wallLevel = Math.Max(1, c.LevelOf(CapitalBuildingId.CapitalWalls));
        var walls = Enum.GetValues<WallLayer>().Select(layer => new CapitalWallLayerDto(layer, $"{layer} Wall",
            CapitalRules.GetWallMaterialTierName(wallLevel), wallLevel, 1000 * wallLevel, 1000 * wallLevel, 1,
            new List<CapitalWallPostDto>())).Select(w => WithPostsAndTowers(store, c, w)).ToList();
        int otherLevels = c.Levels.Where(l => l.Key != CapitalBuildingId.CapitalCastle).Sum(l => l.Value);
        return new CapitalDto(c.Id, a.Id, a.Tag, a.Name, a.EmblemJson, c.NodeId, c.ZoneId, c.ZoneName, c.WorldX, c.WorldY,
            c.CastleLevel, tier, CapitalRules.GetVisualTierDisplayName(tier),
            CapitalRules.CalculateCapitalPrestige(c.CastleLevel, otherLevels, a.HeldZoneIds.Count, 0, 0, c.LevelOf(CapitalBuildingId.HallOfLegends)),
            SeasonCrownType.None, a.CapitalSkinId, false, null, false, null, 0, c.NextMoveUtc,
            ActiveQueues(c), CapitalRules.GetMaxBuildQueues(c.CastleLevel), Stores(c), buildings, walls, TerrainSeed: c.TerrainSeed);
    }

    private static async Task PushCapitalAsync(WsHub hub, Alliance alliance, CapitalDto capital) =>
        await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.capital.updated", capital);

    private static async Task PushProjectAsync(WsHub hub, Alliance alliance, string eventType, string toast, CapitalProjectDto project, CapitalDto capital) =>
        await AllianceRoutes.PushMembersAsync(hub, alliance, "capital.project",
            new CapitalProjectWsEventDto(alliance.Id, eventType, toast, project, capital));
}
