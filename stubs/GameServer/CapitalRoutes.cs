// A plain stand-in of the game's server, written for this project.
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Placement;
using Kingdom.Shared.Territory;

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
    /// <summary>When the stores last received their production, and the part of a unit of each resource (Food … Gold) made since.</summary>
    public DateTime StoresSettledUtc { get; set; } = DateTime.UtcNow;
    public double[] StoresCarry { get; } = new double[5];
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

    /// <summary>Fair Share: the active daily allotment by rank (none set gives nothing), a Marshal's pending change and the change log, newest first.</summary>
    public Dictionary<AllianceRank, RankResourceAllotmentDto> Allotments { get; set; } = new();
    public PendingDistributionRuleChangeDto? PendingDistributionChange { get; set; }
    public List<DistributionChangeLogEntryDto> DistributionLog { get; } = new();
    /// <summary>When each player last claimed the daily allotment.</summary>
    public Dictionary<int, DateTime> AllotmentClaimedUtc { get; } = new();

    /// <summary>Crown Levies by type and tier: standing in the garrison and wounded in the House of Mending.</summary>
    public Dictionary<(TroopType Type, int Tier), int> Levies { get; } = new();
    public Dictionary<(TroopType Type, int Tier), int> WoundedLevies { get; } = new();
    /// <summary>The batch of levies in training; it joins the garrison at its end time.</summary>
    public (TroopType Type, int Tier, int Count, DateTime EndsUtc)? LevyTraining { get; set; }
    /// <summary>The King's Waystone auto-reinforce settings.</summary>
    public bool AutoReinforceEnabled { get; set; }
    public int MinGarrisonValue { get; set; }
    public bool MinGarrisonIsPercent { get; set; }
}

public sealed partial class Alliance
{
    /// <summary>The alliance's capital, or null before it is founded.</summary>
    public AllianceCapital? Capital { get; set; }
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
            return Results.Ok(ForRelocation(store, alliance!, me!, Preview(store, alliance!, me!, req.ZoneId, x, y)));
        });

        routes.MapPost("/api/capital/found", async (FoundCapitalRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            if (alliance!.Read(a => a.Capital != null))
                return Results.Json(new FoundCapitalResponse(false, "ALREADY_HAS_CAPITAL", "Your alliance already has a capital.", null), statusCode: 400);
            var preview = Preview(store, alliance, me!, req.ZoneId, req.WorldX, req.WorldY);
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
                HeldZones(store, alliance!).Contains(capital.ZoneId)));
        });

        routes.MapGet("/api/capital/build-menu", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            return alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return NoCapital();
                Settle(c);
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
            Grant(player, claim.GrantedFood, claim.GrantedWood, claim.GrantedStone, claim.GrantedIron, claim.GrantedGold);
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

        // The admin's capital prep (the ghost-placement check's first step): what the founding check
        // (Preview) reads of the admin's alliance and finds short is set, and the answer names it.
        routes.MapPost("/api/dev/alliance/capital/prep-founding", async (HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            if (!HasPermission(player, "Admin")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var alliance = store.AllianceOf(player.Id);
            if (alliance == null) return Results.Ok(new GenericResponse { Success = false, Message = "You are in no alliance." });
            var set = new List<string>();
            alliance.Update(a =>
            {
                var me = a.Member(player.Id)!;
                if (!AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.FoundCapital, null, me.PermissionFlags))
                    set.Add($"your rank {me.Rank = AllianceRank.Marshal}");
                if (a.Level < CapitalRules.RequiredAllianceLevel)
                {
                    a.AddXp(AllianceLevelTable.GetLevel(CapitalRules.RequiredAllianceLevel).CumulativeXpRequired - a.Xp);
                    set.Add($"Alliance Level {a.Level}");
                }
                if (a.Funds < CapitalRules.FoundingCostAllianceFunds)
                    set.Add($"{a.Funds = CapitalRules.FoundingCostAllianceFunds:N0} Funds");
                lock (store.Banners)
                {
                    // Free zones next to those held, claimed as a banner claims them (ZoneRules.HasAdjacency).
                    var held = store.Banners.Where(b => b.AllianceId == a.Id).Select(b => b.ZoneId).ToList();
                    while (held.Count < CapitalRules.RequiredOwnedTerritoryZones
                        && WorldMapGenerator.Territories.FirstOrDefault(t => !t.IsDarkRealm && store.Banners.All(b => b.ZoneId != t.Id) && ZoneRules.HasAdjacency(t.Id, held)) is { } zone)
                    {
                        store.Banners.Add(new AllianceBanner { Id = store.NextBannerId(), AllianceId = a.Id, ZoneId = zone.Id, WorldX = (int)zone.CenterX, WorldY = (int)zone.CenterY, PlacedByPlayerId = player.Id });
                        held.Add(zone.Id);
                        set.Add($"zone {zone.Name} held");
                    }
                }
            });
            if (set.Count > 0) await AllianceTerritoryRoutes.ZoneChangedAsync(hub, alliance);
            return Results.Ok(new GenericResponse { Success = true, Message = set.Count == 0 ? "Nothing was missing to found a capital." : $"Set to found a capital: {string.Join(", ", set)}." });
        });

        MapFairShareRoutes(routes);
        MapGarrisonRoutes(routes);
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
    private static bool HasPermission(Player player, string permission) => player.Read(p => AdminRoutes.HasPermission(p.State.Player, permission));

    private static IResult NoCapital() =>
        Results.Json(new GenericResponse { Success = false, Message = "Your alliance has no capital." }, statusCode: 404);

    /// <summary>
    /// Projects that ended on the server's clock are completed and raise their building, and the
    /// stores receive what the resource buildings made meanwhile at the levels they stood at.
    /// </summary>
    private static void Settle(AllianceCapital c)
    {
        var now = DateTime.UtcNow;
        if (c.MeritDay != now.Date)
        {
            c.YesterdayMerit = c.MeritDay == now.Date.AddDays(-1) ? new Dictionary<int, long>(c.DailyMerit) : new Dictionary<int, long>();
            c.MeritDay = now.Date;
            c.DailyMerit.Clear();
        }
        foreach (var p in c.Projects.Where(p => p.Status == CapitalProjectStatus.Building && p.BuildEndsUtc <= now).OrderBy(p => p.BuildEndsUtc).ToList())
        {
            AccrueStores(c, p.BuildEndsUtc!.Value);
            c.Projects[c.Projects.IndexOf(p)] = p with { Status = CapitalProjectStatus.Completed, CompletedUtc = p.BuildEndsUtc };
            c.Levels[p.BuildingId] = Math.Max(c.LevelOf(p.BuildingId), p.TargetLevel);
        }
        AccrueStores(c, now);
        SettleLevyTraining(c, now);
        SettlePendingDistributionChange(c, now);
    }

    /// <summary>
    /// The stores receive each resource's hourly production (<see cref="Stores"/>) over the time
    /// since their last settle, up to their capacity, as the city's resources accrue; the part of
    /// a unit not yet made waits in the carry.
    /// </summary>
    private static void AccrueStores(AllianceCapital c, DateTime until)
    {
        double hours = (until - c.StoresSettledUtc).TotalHours;
        if (hours <= 0) return;
        c.StoresSettledUtc = until;
        var stores = Stores(c);
        long Add(int i, long held, long hourly)
        {
            double made = c.StoresCarry[i] + hourly * hours;
            c.StoresCarry[i] = made - Math.Floor(made);
            return held >= stores.MaxCapacityPerResource ? held : Math.Min(stores.MaxCapacityPerResource, held + (long)made);
        }
        c.Food = Add(0, c.Food, stores.HourlyFoodProduction);
        c.Wood = Add(1, c.Wood, stores.HourlyWoodProduction);
        c.Stone = Add(2, c.Stone, stores.HourlyStoneProduction);
        c.Iron = Add(3, c.Iron, stores.HourlyIronProduction);
        c.Gold = Add(4, c.Gold, stores.HourlyGoldProduction);
    }

    /// <summary>
    /// The capital's project of this id while it builds, settled now, after <paramref name="change"/>
    /// when one is given (alliance help on its timer); null when none builds. Called under the alliance's lock.
    /// </summary>
    public static CapitalProjectDto? BuildingProject(Alliance a, long projectId, Func<CapitalProjectDto, CapitalProjectDto>? change = null)
    {
        if (a.Capital is not { } c) return null;
        Settle(c);
        int i = c.Projects.FindIndex(p => p.ProjectId == projectId && p.Status == CapitalProjectStatus.Building);
        if (i < 0) return null;
        return change == null ? c.Projects[i] : c.Projects[i] = change(c.Projects[i]);
    }

    /// <summary>The Embassy's level in the alliance's capital, its finished works settled first (0 without a capital). Called under the alliance's lock.</summary>
    public static int EmbassyLevel(Alliance a)
    {
        if (a.Capital is not { } c) return 0;
        Settle(c);
        return c.LevelOf(CapitalBuildingId.Embassy);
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
    private static CapitalPreviewResponse Preview(PlayerStore store, Alliance alliance, AllianceMembership me, int zoneId, int x, int y)
    {
        var territory = x > 0 && y > 0 ? WorldMapGenerator.GetTerritoryAt(x, y) : null;
        int siteZoneId = territory?.Id ?? zoneId;
        float halfFootprint = CapitalRules.CapitalFootprintSizeTiles * TileSizeWorld / 2f;
        bool free = x > 0 && y > 0 && !store.WildNodes.Any(n => Math.Abs(n.WorldX - x) <= halfFootprint && Math.Abs(n.WorldY - y) <= halfFootprint);
        double nearest = NearestCityTiles(store, alliance.Id, x, y);
        bool kingOrMarshal = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.FoundCapital, null, me.PermissionFlags);
        var heldZones = HeldZones(store, alliance);
        var (level, funds) = alliance.Read(a => (a.Level, a.Funds));
        int held = heldZones.Count;
        bool inHeldZone = heldZones.Contains(siteZoneId);
        var (canFound, _, message) = CapitalRules.EvaluateFoundingRequirements(level, held, false, funds,
            inHeldZone, free, nearest, kingOrMarshal);
        return new CapitalPreviewResponse(canFound, message, siteZoneId, territory?.Name ?? string.Empty, x, y, CapitalRules.FoundingCostAllianceFunds, level,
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
            Hourly(c, "Food"), Hourly(c, "Wood"), Hourly(c, "Stone"), Hourly(c, "Iron"), Hourly(c, "Gold"), c.StoresSettledUtc);

    /// <summary>The capital's hourly yield of a resource: CapitalRules.GetHourlyResourceProduction of each built building that makes it.</summary>
    private static long Hourly(AllianceCapital c, string resource) =>
        c.Levels.Select(l => (Def: CapitalRules.GetBuildingDefinition(l.Key), Level: l.Value)).Where(b => b.Def.ResourceProduced == resource)
            .Sum(b => CapitalRules.GetHourlyResourceProduction(b.Def, b.Level));

    /// <summary>The capital as the client reads it, settled now. Called under the alliance's lock.</summary>
    private static CapitalDto Dto(PlayerStore store, Alliance a)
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
        int wallLevel = CapitalWallLevel(c);
        var walls = Enum.GetValues<WallLayer>().Select(layer => new CapitalWallLayerDto(layer, $"{layer} Wall",
            CapitalRules.GetWallMaterialTierName(wallLevel), wallLevel, 1000 * wallLevel, 1000 * wallLevel, 1,
            new List<CapitalWallPostDto>())).Select(w => WithPostsAndTowers(store, c, w)).ToList();
        int otherLevels = c.Levels.Where(l => l.Key != CapitalBuildingId.CapitalCastle).Sum(l => l.Value);
        return new CapitalDto(c.Id, a.Id, a.Tag, a.Name, a.EmblemJson, c.NodeId, c.ZoneId, c.ZoneName, c.WorldX, c.WorldY,
            c.CastleLevel, tier, CapitalRules.GetVisualTierDisplayName(tier),
            CapitalRules.CalculateCapitalPrestige(c.CastleLevel, otherLevels, HeldZones(store, a).Count, 0, 0, c.LevelOf(CapitalBuildingId.HallOfLegends)),
            SeasonCrownType.None, a.CapitalSkinId, false, null, false, null, 0, c.NextMoveUtc,
            ActiveQueues(c), CapitalRules.GetMaxBuildQueues(c.CastleLevel), Stores(c), buildings, walls, TerrainSeed: c.TerrainSeed);
    }

    /// <summary>Adds a claim's resources to the player's settled balances.</summary>
    private static void Grant(Player player, long food, long wood, long stone, long iron, long gold) => player.Update(p =>
    {
        p.Settle();
        var r = p.State.Resources;
        r.Food += food; r.Wood += wood; r.Stone += stone; r.Iron += iron; r.Gold += gold;
    });

    private static async Task PushCapitalAsync(WsHub hub, Alliance alliance, CapitalDto capital) =>
        await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.capital.updated", capital);

    private static async Task PushProjectAsync(WsHub hub, Alliance alliance, string eventType, string toast, CapitalProjectDto project, CapitalDto capital) =>
        await AllianceRoutes.PushMembersAsync(hub, alliance, "capital.project",
            new CapitalProjectWsEventDto(alliance.Id, eventType, toast, project, capital));
}

/// <summary>
/// The capital's Fair Share (daily allotments by rank, checked with DistributionRules; a Marshal's
/// change waits for the King or DistributionRules.MarshalChangeAutoApproveHours), its garrison
/// (Crown Levies trained and healed at CapitalRules' costs from the Capital Stores, the King's
/// auto-reinforce settings with AutoReinforceRules' worked examples, each player's opt-out, which
/// the game state carries), and the zones the alliance holds.
/// </summary>
public static partial class CapitalRoutes
{
    private static long _nextDistributionId;
    private static readonly AllianceRank[] RanksInOrder = { AllianceRank.King, AllianceRank.Marshal, AllianceRank.Banneret, AllianceRank.Sworn, AllianceRank.Squire };

    private static void MapFairShareRoutes(RouteGroupBuilder routes)
    {
        routes.MapGet("/api/capital/distribution", (HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, me, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer());
            if (refusal != null) return refusal;
            return alliance!.Read(a => a.Capital is { } c ? Results.Ok(Distribution(a, c, me!)) : NoCapital());
        });

        routes.MapPost("/api/capital/distribution/claim", async (ClaimDailyAllotmentRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            CapitalDto? capital = null;
            var claim = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return new ClaimDailyAllotmentResponse(false, "NO_CAPITAL", "Your alliance has no capital.", false, 0, 0, 0, 0, 0, 0);
                var overview = Distribution(a, c, me!);
                if (!overview.CanClaimToday) return new ClaimDailyAllotmentResponse(false, "CANNOT_CLAIM", overview.ClaimDenyReason ?? "", false, 0, 0, 0, 0, 0, 0);
                var mine = overview.MyDailyAllotment!;
                var planned = overview.CurrentFairShareStatus;
                var paid = new[]
                {
                    DistributionRules.ComputeProRataResourcePayout(mine.Food, planned.PlannedTotalDailyFood, c.Food),
                    DistributionRules.ComputeProRataResourcePayout(mine.Wood, planned.PlannedTotalDailyWood, c.Wood),
                    DistributionRules.ComputeProRataResourcePayout(mine.Stone, planned.PlannedTotalDailyStone, c.Stone),
                    DistributionRules.ComputeProRataResourcePayout(mine.Iron, planned.PlannedTotalDailyIron, c.Iron),
                    DistributionRules.ComputeProRataResourcePayout(mine.Gold, planned.PlannedTotalDailyGold, c.Gold),
                };
                c.Food -= paid[0].PayoutAmount; c.Wood -= paid[1].PayoutAmount; c.Stone -= paid[2].PayoutAmount;
                c.Iron -= paid[3].PayoutAmount; c.Gold -= paid[4].PayoutAmount;
                c.AllotmentClaimedUtc[player.Id] = DateTime.UtcNow;
                capital = Dto(store, a);
                bool proRata = paid.Any(p => p.IsProRata);
                return new ClaimDailyAllotmentResponse(true, "", $"🎁 {mine.RankDisplayName} allotment claimed" + (proRata ? " (pro-rata: the Capital Stores run low)." : "."),
                    proRata, paid.Where(p => p.IsProRata).Select(p => p.ProRataRatio).DefaultIfEmpty(1d).Min(),
                    paid[0].PayoutAmount, paid[1].PayoutAmount, paid[2].PayoutAmount, paid[3].PayoutAmount, paid[4].PayoutAmount);
            });
            if (!claim.Success) return Results.Json(claim, statusCode: 400);
            Grant(player, claim.GrantedFood, claim.GrantedWood, claim.GrantedStone, claim.GrantedIron, claim.GrantedGold);
            await hub.PushStateAsync(player);
            await PushCapitalAsync(hub, alliance, capital!);
            return Results.Ok(claim);
        });

        routes.MapPost("/api/capital/distribution/rules", (UpdateDistributionRulesRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var result = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return new UpdateDistributionRulesResponse(false, "NO_CAPITAL", "Your alliance has no capital.", false, null, null);
                if (me!.Rank < AllianceRank.Marshal)
                    return new UpdateDistributionRulesResponse(false, "NO_PERMISSION", "Only the King and Marshals may set the Fair Share rules.", false, null, null);
                Settle(c);
                // Every rank gets a row; one the request leaves out gives nothing.
                var rules = RanksInOrder.ToDictionary(rank => rank, rank => Allotment(req.Allotments.LastOrDefault(x => x.Rank == rank), rank));
                var validation = FairShare(a, c, rules);
                if (!validation.IsValid)
                    return new UpdateDistributionRulesResponse(false, "FAIR_SHARE_VIOLATION", string.Join(" ", validation.Errors), false, validation, null);
                bool proposal = me.Rank != AllianceRank.King;
                if (proposal)
                {
                    var now = DateTime.UtcNow;
                    c.PendingDistributionChange = new PendingDistributionRuleChangeDto(Interlocked.Increment(ref _nextDistributionId), player.Id, player.Username,
                        now, now.AddHours(DistributionRules.MarshalChangeAutoApproveHours), rules.Values.ToList());
                    LogDistribution(c, player.Id, player.Username, "Proposed", $"{player.Username} proposed {Summary(rules.Values)}.");
                }
                else
                {
                    c.Allotments = rules;
                    LogDistribution(c, player.Id, player.Username, "Saved", $"{player.Username} set {Summary(rules.Values)}.");
                }
                return new UpdateDistributionRulesResponse(true, "", proposal
                    ? $"📤 Fair Share rules proposed: they take effect in {DistributionRules.MarshalChangeAutoApproveHours}h unless the King vetoes them."
                    : "💾 Fair Share rules saved and active.", proposal, validation, Distribution(a, c, me));
            });
            return result.Success ? Results.Ok(result) : Results.Json(result, statusCode: 400);
        });

        routes.MapPost("/api/capital/distribution/review", (ReviewDistributionChangeRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var result = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return new ReviewDistributionChangeResponse(false, "NO_CAPITAL", "Your alliance has no capital.", null!);
                if (me!.Rank != AllianceRank.King)
                    return new ReviewDistributionChangeResponse(false, "NO_PERMISSION", "Only the King may approve or veto a Marshal's change.", null!);
                Settle(c);
                if (c.PendingDistributionChange is not { } change || change.ChangeId != req.ChangeId)
                    return new ReviewDistributionChangeResponse(false, "NOT_PENDING", "That change is no longer pending.", null!);
                if (req.Approve)
                    ApplyDistributionChange(c, change, player.Id, player.Username, "Approved", $"{player.Username} approved {change.ProposedByDisplayName}'s change.");
                else
                {
                    c.PendingDistributionChange = null;
                    LogDistribution(c, player.Id, player.Username, "Vetoed", $"{player.Username} vetoed {change.ProposedByDisplayName}'s change.");
                }
                return new ReviewDistributionChangeResponse(true, "", req.Approve ? "✅ The Marshal's Fair Share rules are active." : "🛑 The Marshal's change is vetoed.",
                    Distribution(a, c, me));
            });
            return result.Success ? Results.Ok(result) : Results.Json(result, statusCode: 400);
        });
    }

    private static void MapGarrisonRoutes(RouteGroupBuilder routes)
    {
        routes.MapGet("/api/alliance/capital/garrison", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            bool optOut = player.Read(p => p.State.Player.AutoReinforceOptOut);
            return alliance!.Read(a => a.Capital is { } c ? Results.Ok(Garrison(a, c, me!, optOut)) : NoCapital());
        });

        routes.MapPost("/api/alliance/capital/garrison/train", (TrainCrownLeviesRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            LevyOrderAsync(ctx, store, hub, "CANNOT_TRAIN", (c, me) =>
            {
                int barracks = c.LevelOf(CapitalBuildingId.Barracks), maxTier = CapitalRules.GetMaxCrownLevyTier(barracks);
                int room = CapitalRules.GetBarracksGarrisonCap(barracks) - c.Levies.Values.Sum() - c.WoundedLevies.Values.Sum();
                long cost = CapitalRules.GetCrownLevyTrainingCost(req.TroopType, req.Tier, req.Count);
                string? error = me.Rank < AllianceRank.Marshal ? "Only the King and Marshals may train Crown Levies."
                    : barracks <= 0 ? "Build the Capital Barracks to train Crown Levies."
                    : req.TroopType is < TroopType.CrownLevy or > TroopType.CrownMounted ? "Only Crown Levies train in the Capital Barracks."
                    : req.Tier < 1 || req.Tier > maxTier ? $"Capital Barracks Lv.{barracks} trains Tier 1–{maxTier} Crown Levies."
                    : c.LevyTraining != null ? "A batch of Crown Levies is already training."
                    : req.Count <= 0 || req.Count > room ? $"The garrison has room for {Math.Max(0, room):N0} more Crown Levies."
                    : c.Food < cost ? $"Training needs {cost:N0} Food; the Capital Stores hold {c.Food:N0}."
                    : null;
                if (error != null) return (error, "");
                c.Food -= cost;
                c.LevyTraining = (req.TroopType, req.Tier, req.Count,
                    DateTime.UtcNow.AddSeconds(CapitalRules.GetCrownLevyTrainingTimeSeconds(req.Count, req.Tier, barracks)));
                return (null, $"⚔️ Training {req.Count:N0} Tier {req.Tier} {req.TroopType} for {cost:N0} Capital Food.");
            }, (ok, code, message, overview) => new TrainCrownLeviesResponse(ok, code, message, overview!)));

        routes.MapPost("/api/alliance/capital/garrison/heal", (HealCrownLeviesRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            LevyOrderAsync(ctx, store, hub, "CANNOT_HEAL", (c, me) =>
            {
                var group = (req.TroopType, req.Tier);
                int wounded = c.WoundedLevies.GetValueOrDefault(group);
                var (food, wood, iron) = CapitalRules.GetCrownLevyHealCost(req.Count, req.Tier,
                    CapitalRules.GetHouseOfMendingHealDiscountPercent(c.LevelOf(CapitalBuildingId.HouseOfMending)));
                string? error = me.Rank < AllianceRank.Marshal ? "Only the King and Marshals may heal Crown Levies."
                    : req.Count <= 0 || req.Count > wounded ? $"Only {wounded:N0} Tier {req.Tier} {req.TroopType} are wounded."
                    : c.Food < food || c.Wood < wood || c.Iron < iron ? $"Healing needs {food:N0} Food, {wood:N0} Wood and {iron:N0} Iron from the Capital Stores."
                    : null;
                if (error != null) return (error, "");
                c.Food -= food; c.Wood -= wood; c.Iron -= iron;
                if (wounded == req.Count) c.WoundedLevies.Remove(group); else c.WoundedLevies[group] = wounded - req.Count;
                c.Levies[group] = c.Levies.GetValueOrDefault(group) + req.Count;
                return (null, $"💚 Healed {req.Count:N0} Tier {req.Tier} {req.TroopType}.");
            }, (ok, code, message, overview) => new HealCrownLeviesResponse(ok, code, message, overview!)));

        routes.MapPost("/api/alliance/capital/garrison-settings", (UpdateGarrisonSettingsRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, me, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer());
            if (refusal != null) return refusal;
            var result = alliance!.Read(a =>
            {
                if (a.Capital is not { } c) return new UpdateGarrisonSettingsResponse(false, "NO_CAPITAL", "Your alliance has no capital.", null!);
                if (me!.Rank != AllianceRank.King)
                    return new UpdateGarrisonSettingsResponse(false, "NO_PERMISSION", "Only the King may change the Capital's auto-reinforce settings.", null!);
                Settle(c);
                c.AutoReinforceEnabled = req.AutoReinforceEnabled;
                c.MinGarrisonIsPercent = req.MinGarrisonIsPercent;
                c.MinGarrisonValue = req.MinGarrisonIsPercent ? Math.Clamp(req.MinGarrisonValue, 0, 100) : Math.Max(0, req.MinGarrisonValue);
                return new UpdateGarrisonSettingsResponse(true, "", "💾 Garrison settings saved.",
                    GarrisonSettings(c, c.AutoReinforceEnabled, c.MinGarrisonValue, c.MinGarrisonIsPercent));
            });
            return result.Success ? Results.Ok(result) : Results.Json(result, statusCode: 400);
        });

        routes.MapPost("/api/alliance/capital/garrison-settings/preview", (PreviewGarrisonSettingsRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, _, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer());
            if (refusal != null) return refusal;
            return alliance!.Read(a => a.Capital is { } c
                ? Results.Ok(new PreviewGarrisonSettingsResponse(true, "", "", GarrisonSettings(c, req.AutoReinforceEnabled, req.MinGarrisonValue, req.MinGarrisonIsPercent)))
                : NoCapital());
        });

        // The opt-out is the player's own: the game state carries it back to every client of theirs.
        routes.MapPost("/api/alliance/capital/auto-reinforce-opt-out", async (UpdatePlayerAutoReinforceOptOutRequest req, HttpContext ctx, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            player.Update(p => p.State.Player.AutoReinforceOptOut = req.OptOut);
            await hub.PushStateAsync(player);
            return Results.Ok(new UpdatePlayerAutoReinforceOptOutResponse(true, "", req.OptOut
                ? "🚫 The Capital will not send Crown Levies to your city."
                : "⚡ The Capital may send Crown Levies to your city again.", req.OptOut));
        });
    }

    /// <summary>
    /// A levy order on the garrison of the player's alliance: <paramref name="order"/> checks it and
    /// carries it out under the alliance's lock, giving its refusal or its message; the reply holds
    /// the garrison after it, and the capital, whose stores paid, is pushed to the members.
    /// </summary>
    private static async Task<IResult> LevyOrderAsync<TResponse>(HttpContext ctx, PlayerStore store, WsHub hub, string refusalCode,
        Func<AllianceCapital, AllianceMembership, (string? Error, string Message)> order,
        Func<bool, string, string, CapitalGarrisonOverviewDto?, TResponse> reply)
    {
        var player = ctx.SessionPlayer();
        var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
        if (refusal != null) return refusal;
        bool optOut = player.Read(p => p.State.Player.AutoReinforceOptOut);
        CapitalDto? capital = null;
        var (error, message, overview) = alliance!.Read(a =>
        {
            if (a.Capital is not { } c) return ("Your alliance has no capital.", "", null);
            Settle(c);
            var (error, message) = order(c, me!);
            if (error != null) return (error, "", (CapitalGarrisonOverviewDto?)null);
            capital = Dto(store, a);
            return (null, message, Garrison(a, c, me!, optOut));
        });
        if (error != null) return Results.Json(reply(false, refusalCode, error, null), statusCode: 400);
        await PushCapitalAsync(hub, alliance, capital!);
        return Results.Ok(reply(true, "", message, overview));
    }

    /// <summary>The Fair Share overview as <paramref name="me"/> sees it. Called under the alliance's lock.</summary>
    private static CapitalDistributionOverviewDto Distribution(Alliance a, AllianceCapital c, AllianceMembership me)
    {
        Settle(c);
        var now = DateTime.UtcNow;
        var mine = Allotment(c.Allotments.GetValueOrDefault(me.Rank), me.Rank);
        DateTime? lastClaimed = c.AllotmentClaimedUtc.TryGetValue(me.PlayerId, out var claimed) ? claimed : null;
        var (eligible, denial) = DistributionRules.CheckMemberClaimEligibility(me.JoinedAt, now, false);
        string? deny = lastClaimed?.Date == now.Date ? "You have already claimed today's allotment."
            : !eligible ? denial
            : mine.Food + mine.Wood + mine.Stone + mine.Iron + mine.Gold <= 0 ? $"The Fair Share rules give the {mine.RankDisplayName} rank no daily allotment."
            : null;
        return new CapitalDistributionOverviewDto(a.Id, me.Rank >= AllianceRank.Marshal, me.Rank == AllianceRank.King, Stores(c),
            RanksInOrder.Select(rank => Allotment(c.Allotments.GetValueOrDefault(rank), rank)).ToList(), FairShare(a, c, c.Allotments),
            c.PendingDistributionChange, mine, deny == null, deny, lastClaimed, c.DistributionLog.ToList());
    }

    /// <summary>The allotment under its rank's display name; none gives nothing.</summary>
    private static RankResourceAllotmentDto Allotment(RankResourceAllotmentDto? allotment, AllianceRank rank) =>
        (allotment ?? new RankResourceAllotmentDto(rank, "", 0, 0, 0, 0, 0)) with { Rank = rank, RankDisplayName = AllianceDisplayNames.GetRankName(rank) };

    /// <summary>
    /// DistributionRules.ValidateFairShare on these allotments, with the members of at least
    /// DistributionRules.MinMemberDaysForDistribution days counted by rank, as the client counts them.
    /// </summary>
    private static FairShareValidationResult FairShare(Alliance a, AllianceCapital c, IReadOnlyDictionary<AllianceRank, RankResourceAllotmentDto> allotments)
    {
        var now = DateTime.UtcNow;
        var eligible = RanksInOrder.ToDictionary(rank => rank,
            rank => a.Members.Count(m => m.Rank == rank && (now - m.JoinedAt).TotalDays >= DistributionRules.MinMemberDaysForDistribution));
        var stores = Stores(c);
        return DistributionRules.ValidateFairShare(allotments, eligible, stores, stores.HourlyFoodProduction * 24, stores.HourlyWoodProduction * 24,
            stores.HourlyStoneProduction * 24, stores.HourlyIronProduction * 24, stores.HourlyGoldProduction * 24);
    }

    private static string Summary(IEnumerable<RankResourceAllotmentDto> allotments) =>
        string.Join(", ", allotments.Select(x => $"{x.RankDisplayName} {x.Food:N0}F/{x.Wood:N0}W/{x.Stone:N0}S/{x.Iron:N0}I/{x.Gold:N0}G"));

    private static void LogDistribution(AllianceCapital c, int actorId, string actorName, string action, string summary) =>
        c.DistributionLog.Insert(0, new DistributionChangeLogEntryDto(Interlocked.Increment(ref _nextDistributionId), actorId, actorName, action, summary, DateTime.UtcNow));

    private static void ApplyDistributionChange(AllianceCapital c, PendingDistributionRuleChangeDto change, int actorId, string actorName, string action, string summary)
    {
        c.Allotments = change.ProposedAllotments.ToDictionary(x => x.Rank);
        c.PendingDistributionChange = null;
        LogDistribution(c, actorId, actorName, action, summary);
    }

    /// <summary>A Marshal's change the King has not vetoed takes effect at its time.</summary>
    private static void SettlePendingDistributionChange(AllianceCapital c, DateTime now)
    {
        if (c.PendingDistributionChange is { } change && change.AutoApprovesUtc <= now)
            ApplyDistributionChange(c, change, change.ProposedByPlayerId, change.ProposedByDisplayName, "AutoApproved",
                $"{change.ProposedByDisplayName}'s change took effect after {DistributionRules.MarshalChangeAutoApproveHours}h.");
    }

    /// <summary>A batch of levies whose training ended joins the garrison.</summary>
    private static void SettleLevyTraining(AllianceCapital c, DateTime now)
    {
        if (c.LevyTraining is not { } batch || batch.EndsUtc > now) return;
        c.Levies[(batch.Type, batch.Tier)] = c.Levies.GetValueOrDefault((batch.Type, batch.Tier)) + batch.Count;
        c.LevyTraining = null;
    }

    /// <summary>The garrison as <paramref name="me"/> sees it. Called under the alliance's lock.</summary>
    private static CapitalGarrisonOverviewDto Garrison(Alliance a, AllianceCapital c, AllianceMembership me, bool optOut)
    {
        Settle(c);
        int barracks = c.LevelOf(CapitalBuildingId.Barracks), mending = c.LevelOf(CapitalBuildingId.HouseOfMending);
        var groups = c.Levies.Keys.Union(c.WoundedLevies.Keys).OrderBy(g => g.Type).ThenBy(g => g.Tier)
            .Select(g => new CapitalLevyGroupDto(g.Type, $"Tier {g.Tier} {g.Type}", g.Tier, c.Levies.GetValueOrDefault(g), c.WoundedLevies.GetValueOrDefault(g), 0))
            .ToList();
        var training = c.LevyTraining;
        return new CapitalGarrisonOverviewDto(a.Id, barracks, mending, c.LevelOf(CapitalBuildingId.WarRoom), c.LevelOf(CapitalBuildingId.Blacksmith),
            c.Levies.Values.Sum(), CapitalRules.GetBarracksGarrisonCap(barracks), c.WoundedLevies.Values.Sum(), CapitalRules.GetHouseOfMendingHospitalCap(mending),
            training != null, training?.Type, training?.Count ?? 0, training?.EndsUtc, optOut, me.Rank == AllianceRank.King,
            GarrisonSettings(c, c.AutoReinforceEnabled, c.MinGarrisonValue, c.MinGarrisonIsPercent), groups, new List<CapitalAutoReinforceLogEntryDto>(),
            CapitalRules.GetMaxCrownLevyTier(barracks), training?.Tier ?? 1, me.Rank >= AllianceRank.Marshal, 0, AutoReinforceRules.MaxDispatchesPerCapitalPerHour);
    }

    /// <summary>Auto-reinforce settings with their floor and worked examples on the garrison as it stands.</summary>
    private static CapitalGarrisonSettingsDto GarrisonSettings(AllianceCapital c, bool enabled, int minValue, bool isPercent)
    {
        int current = c.Levies.Values.Sum(), cap = CapitalRules.GetBarracksGarrisonCap(c.LevelOf(CapitalBuildingId.Barracks));
        return new CapitalGarrisonSettingsDto(enabled, minValue, isPercent, AutoReinforceRules.ComputeMinGarrisonCount(cap, minValue, isPercent),
            AutoReinforceRules.ComputeWorkedExample(current, cap, minValue, isPercent, 1), AutoReinforceRules.ComputeWorkedExample(current, cap, minValue, isPercent, 2));
    }

    /// <summary>The zones the alliance holds: those its territory banners claim.</summary>
    private static HashSet<int> HeldZones(PlayerStore store, Alliance a)
    {
        lock (store.Banners) return store.Banners.Where(b => b.AllianceId == a.Id).Select(b => b.ZoneId).ToHashSet();
    }
}
