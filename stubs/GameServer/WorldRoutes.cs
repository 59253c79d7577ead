// A plain stand-in of the game's server, written for this project.
using System.Text.Json;
using System.Text.Json.Nodes;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Territory;
using BattleReportDto = Kingdom.Shared.Camps.BattleReportDto;

namespace Kingdom.GameServer;

/// <summary>What a march carries besides its <see cref="MarchDto"/>: the battle seed and the loot it brings home.</summary>
public sealed class MarchCargo
{
    /// <summary>The camp battle's seed, taken from the attack's request id so that a retried request fights the same battle.</summary>
    public long BattleSeed { get; init; }
    public ResourcesDto Loot { get; } = new();
}

public sealed partial class Player
{
    /// <summary>Pushes the world's timers made while settling, sent by the world clock after the settle.</summary>
    public List<(string Action, string PayloadJson)> WorldPushes { get; } = new();
    /// <summary>Camp battle reports written while settling, with what each adds in the client's layout, recorded by the world clock after the settle.</summary>
    public List<(BattleReportDto Report, JsonObject Extra)> PendingCampReports { get; } = new();
    /// <summary>Cargo of the player's marches by march id; the marches themselves are State.ActiveMarches.</summary>
    public Dictionary<int, MarchCargo> MarchCargo { get; } = new();
    public int RationPacks { get; set; }
    public int StaminaRefillsToday { get; set; }
    public DateTime StaminaRefillDay { get; set; }
    /// <summary>The player's PvP scout reports, newest first.</summary>
    public List<PvpScoutReportDto> PvpScoutReports { get; } = new();
}

/// <summary>
/// The world map (nodes and zones), the player's stamina, and marches: they move at the client's
/// march speed (GameConstants.BaseMarchSpeed along WorldMapGenerator.FindMarchPath), end on the
/// server's clock and act on arrival (gather, camp battle, scouting), then come home.
/// </summary>
public static class WorldRoutes
{
    /// <summary>One stamina point comes back every 6 minutes, as the refill dialog tells.</summary>
    public static readonly TimeSpan StaminaRegenInterval = TimeSpan.FromMinutes(6);
    public const int StaminaRefillAmount = 50;
    public const int StaminaRefillGemCost = 50;
    public const int StaminaRefillsPerDay = 3;
    /// <summary>What one troop carries home from a resource node, and how much it gathers a second: a full load in three minutes.</summary>
    public const int GatherLoadPerTroop = 10;
    public const double GatherPerTroopPerSecond = GatherLoadPerTroop / 180.0;

    private static int _nextMarchId;
    private static int _nextScoutReportId;

    static WorldRoutes()
    {
        Player.Settlers.Add(SettleStamina);
        Player.Settlers.Add((player, now) => SettleMarches(player, now, null));
    }

    public static WebApplication MapWorldRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();
        var store = app.Services.GetRequiredService<PlayerStore>();
        var hub = app.Services.GetRequiredService<WsHub>();
        store.Open(hub);
        var clock = new Timer(_ => _ = TickAsync(store, hub), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            clock.Dispose();
            store.Close();
        });

        // The world's camps and fields still standing, every player's city and the alliances' banners,
        // cities and banners as the viewer's alliance sees their alliance.
        routes.MapGet("/api/world/nodes", (HttpContext ctx) =>
        {
            int? viewer = store.AllianceOf(ctx.SessionPlayer().Id)?.Id;
            return Results.Ok(store.StandingWildNodes().Concat(store.Players.Select(p => CityNodeSeenBy(store, p, viewer)))
                .Concat(AllianceTerritoryRoutes.BannerNodes(store, viewer)).ToList());
        });

        // The map's territories with the alliances holding them.
        routes.MapGet("/api/world/zones", (HttpContext ctx) =>
            Results.Ok(AllianceTerritoryRoutes.Zones(store, store.AllianceOf(ctx.SessionPlayer().Id)?.Id)));

        // The emblems of the map's alliances for the hashes its nodes carry.
        routes.MapGet("/api/alliance/emblems", (string? hashes) =>
        {
            var wanted = (hashes ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var emblems = store.Alliances.Values.Select(a => a.Read(x => (x.Id, x.Tag, Hash: AllianceTerritoryRoutes.EmblemHash(x), x.EmblemJson)))
                .Where(a => a.Hash != null && wanted.Contains(a.Hash))
                .Select(a => new AllianceEmblemLookupItemDto(a.Id, a.Tag, a.Hash!, a.EmblemJson)).ToList();
            return Results.Ok(new GetAllianceEmblemsResponse(emblems));
        });

        routes.MapGet("/api/stamina", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
        {
            p.Settle();
            return p.Stamina;
        })));

        // +50 stamina for a Ration Pack or 50 gems, three times a day.
        routes.MapPost("/api/stamina/refill", (HttpContext ctx, bool useGems) =>
        {
            var (code, message) = ctx.SessionPlayer().Read(p =>
            {
                p.Settle();
                var today = DateTime.UtcNow.Date;
                if (p.StaminaRefillDay != today) (p.StaminaRefillDay, p.StaminaRefillsToday) = (today, 0);
                if (p.StaminaRefillsToday >= StaminaRefillsPerDay) return ("DAILY_CAP", "You have reached the daily limit of 3 Stamina refills today.");
                if (useGems && p.State.Resources.Diamonds < StaminaRefillGemCost) return ("NO_GEMS", "You do not have enough Gems (50 required) to refill Stamina.");
                if (!useGems && p.RationPacks <= 0) return ("NO_ITEM", "You have no Ration Packs in your inventory. You can refill using 50 Gems instead.");
                if (useGems) p.State.Resources.Diamonds -= StaminaRefillGemCost;
                else p.RationPacks--;
                p.StaminaRefillsToday++;
                ChangeStamina(p, StaminaRefillAmount, DateTime.UtcNow);
                return ("", "Stamina refilled (+50)!");
            });
            int current = ctx.SessionPlayer().Read(p => p.Stamina.Current);
            return code.Length == 0
                ? Results.Ok(new { success = true, errorCode = code, message, current })
                : Results.Json(new { success = false, errorCode = code, message, current }, statusCode: 400);
        });

        routes.MapPost("/api/world/march", (HttpContext ctx, LaunchMarchRequest req) =>
        {
            var player = ctx.SessionPlayer();
            var node = FindNode(store, req.TargetNodeId);
            var troops = req.TroopBreakdown is { Count: > 0 } ? req.TroopBreakdown : new() { [req.TroopType] = req.UnitCount };
            var error = node == null ? "That target is no longer on the map."
                : req.MarchType == MarchType.Reinforce && node.NodeType == WorldNodeType.AllianceBanner ? ReinforceRefusal(store, player, node)
                : node.OwnerPlayerId == player.Id ? "You cannot march against your own city!"
                : CampRoutes.IsCamp(node) ? "Camp targets must be attacked using the Camp Attack screen."
                : node.NodeType == WorldNodeType.ResourceNode && req.MarchType is not (MarchType.Gather or MarchType.Attack) ? "Only gathering and attack marches can go to a resource field."
                : req.MarchType == MarchType.Gather && node.NodeType != WorldNodeType.ResourceNode ? "Only resource fields can be gathered."
                : null;
            var march = error == null ? Launch(player, node!, req.MarchType, troops, req.HeroIds, 0, out error) : null;
            if (march == null) return Refuse(error!);
            _ = PushMarchesAsync(hub, player);
            return Results.Ok(new GenericResponse { Success = true, Message = $"March dispatched to {node!.Name} ({march.UnitCount:N0} troops, {march.TotalDurationSeconds:N0}s)." });
        });

        // Scouts march to the city; the report is written when they arrive (PvpScoutReport push).
        routes.MapPost("/api/world/scout-city", (HttpContext ctx, ScoutCityRequest req) =>
        {
            var player = ctx.SessionPlayer();
            var node = store.FindNode(req.TargetNodeId);
            if (node == null || node.NodeType != WorldNodeType.PlayerCity) return Refuse("Invalid target city.");
            if (node.OwnerPlayerId == player.Id) return Refuse("You cannot scout your own city!");
            var march = Launch(player, node, MarchType.Scout, new() { [TroopType.Scout] = req.ScoutCount }, null, 0, out var error);
            if (march == null) return Refuse(error!);
            _ = PushMarchesAsync(hub, player);
            return Results.Ok(new GenericResponse { Success = true, Message = $"{req.ScoutCount:N0} Scouts dispatched to {node.Name}." });
        });

        routes.MapGet("/api/world/scout-reports", (HttpContext ctx) =>
            Results.Ok(ctx.SessionPlayer().Read(p => p.PvpScoutReports.ToList())));

        // A rally gathers for its preparation time, then marches as one army.
        routes.MapPost("/api/world/rally/create", (HttpContext ctx, CreateRallyRequest req) =>
        {
            var player = ctx.SessionPlayer();
            var node = store.FindNode(req.TargetNodeId);
            if (node == null) return Refuse("That target is no longer on the map.");
            if (node.OwnerPlayerId == player.Id) return Refuse("You cannot launch a rally against your own city!");
            var troops = req.TroopBreakdown is { Count: > 0 } ? req.TroopBreakdown : new() { [req.TroopType] = req.UnitCount };
            var march = Launch(player, node, MarchType.Rally, troops, null, Math.Max(0, req.PreparationSeconds), out var error);
            if (march == null) return Refuse(error!);
            _ = PushMarchesAsync(hub, player);
            return Results.Ok(new GenericResponse { Success = true, Message = $"Rally on {node.Name} gathering: it marches in {req.PreparationSeconds}s." });
        });

        routes.MapGet("/api/world/rallies", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().Read(p =>
        {
            p.Settle();
            return p.State.ActiveRallies.ToList();
        })));

        // The admin console's "complete marches": every march of the player ends now, home included.
        routes.MapPost("/api/game/admin/complete-marches", async (HttpContext ctx) =>
        {
            var player = ctx.SessionPlayer();
            if (!player.Read(p => AdminRoutes.IsAdmin(p.State.Player))) return Results.StatusCode(StatusCodes.Status403Forbidden);
            int ended = player.Read(p => p.State.ActiveMarches.Count);
            player.Update(p =>
            {
                var now = DateTime.UtcNow;
                for (int step = 0; step < 4 && p.State.ActiveMarches.Count > 0; step++)
                    SettleMarches(p, now, now);
            });
            await DeliverAsync(hub, player);
            await hub.PushStateAsync(player);
            return Results.Ok(new GenericResponse { Success = true, Message = $"{ended} march(es) completed." });
        });

        return app;
    }

    private static IResult Refuse(string message) =>
        Results.Json(new GenericResponse { Success = false, Message = message }, statusCode: 400);

    /// <summary>A standing camp or field, a player's city or an alliance banner, by node id.</summary>
    private static WorldNodeDto? FindNode(PlayerStore store, int nodeId) =>
        store.FindNode(nodeId) ?? AllianceTerritoryRoutes.BannerNodes(store, null).FirstOrDefault(n => n.Id == nodeId);

    /// <summary>Why the player may not reinforce this banner (another alliance's, or its garrison full), or null.</summary>
    private static string? ReinforceRefusal(PlayerStore store, Player player, WorldNodeDto banner) =>
        banner.OccupyingAllianceId != store.AllianceOf(player.Id)?.Id ? "Only your own alliance's banners can be reinforced."
        : banner.BannerGarrisonMarches >= banner.BannerMaxMarches ? $"This banner's garrison is full ({banner.BannerGarrisonMarches}/{banner.BannerMaxMarches} marches)."
        : null;

    /// <summary>The player's city as the viewer's alliance sees it: with its alliance's tag and emblem hash and their standing.</summary>
    private static WorldNodeDto CityNodeSeenBy(PlayerStore store, Player owner, int? viewerAllianceId)
    {
        var node = JsonSerializer.Deserialize<WorldNodeDto>(owner.Read(p => JsonSerializer.Serialize(p.CityNode)))!;
        var alliance = store.AllianceOf(owner.Id);
        if (alliance == null) return node;
        node.OccupyingAllianceId = alliance.Id;
        node.OccupyingAllianceTag = alliance.Tag;
        node.OccupyingAllianceName = alliance.Name;
        node.EmblemHash = AllianceTerritoryRoutes.EmblemHash(alliance);
        node.ViewerRelation = AllianceDiplomacyRoutes.RelationSeenBy(store, viewerAllianceId, alliance.Id);
        return node;
    }

    /// <summary>
    /// Checks and sends a march from the player's city to the node: troops held, the castle's
    /// march capacity (plus the chosen heroes' bonus), a reachable destination. A rally waits
    /// <paramref name="prepSeconds"/> before it sets out. Returns null with the reason otherwise.
    /// </summary>
    public static MarchDto? Launch(Player player, WorldNodeDto node, MarchType type, Dictionary<TroopType, int> troops,
        List<string>? heroIds, int prepSeconds, out string? error, long battleSeed = 0)
    {
        var sent = troops.Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value);
        int total = sent.Values.Sum();
        MarchDto? launched = null;
        string? refusal = null;
        player.Update(p =>
        {
            p.Settle();
            var state = p.State;
            int castleLevel = AllianceRoutes.CastleLevel(p);
            int capacity = GameConstants.GetMaxMarchCapacity(castleLevel) + HeroStatCalculator.CalculateMarchCapacityBonus(HeroStatsOf(p, heroIds));
            var short_ = sent.FirstOrDefault(kv => TroopsOf(state, kv.Key) < kv.Value);
            if (total <= 0) refusal = "A march needs at least one troop.";
            else if (short_.Value > 0) refusal = $"Not enough {GameConstants.GetTroopDisplayName(short_.Key)} available in city!";
            else if (type != MarchType.Scout && total > capacity) refusal = $"Your Castle (Level {castleLevel}) can only deploy up to {capacity:N0} troops per march.";
            else if (WorldMapGenerator.IsMarchDestinationBlocked(node.WorldX, node.WorldY, out var blocked)) refusal = blocked;
            if (refusal != null) return;

            foreach (var (troop, count) in sent) AddTroops(state, troop, -count);
            var (path, length, bridge) = WorldMapGenerator.FindMarchPath(state.City.WorldX, state.City.WorldY, node.WorldX, node.WorldY);
            var now = DateTime.UtcNow;
            float seconds = length / GameConstants.BaseMarchSpeed;
            var march = new MarchDto
            {
                Id = Interlocked.Increment(ref _nextMarchId),
                PlayerId = p.Id,
                PlayerName = p.Username,
                TargetId = node.Id,
                TargetType = node.NodeType.ToString(),
                TargetName = node.CampDisplayName ?? node.Name,
                StartX = state.City.WorldX,
                StartY = state.City.WorldY,
                TargetX = node.WorldX,
                TargetY = node.WorldY,
                CurrentX = state.City.WorldX,
                CurrentY = state.City.WorldY,
                CommanderName = state.Commander.Name,
                TroopType = sent.OrderByDescending(kv => kv.Value).First().Key,
                UnitCount = total,
                TroopBreakdown = sent,
                MarchType = type,
                State = prepSeconds > 0 ? MarchState.RallyPrep : MarchState.MarchingToTarget,
                TotalDurationSeconds = seconds,
                ArrivesUtc = now.AddSeconds(prepSeconds + seconds),
                IsPlayerMarch = true,
                Heroes = (heroIds ?? new()).Select(id => new MarchHeroSnapshot { HeroDefId = id }).ToList(),
                Waypoints = path,
                CrossingBridgeName = bridge,
            };
            if (prepSeconds > 0)
            {
                march.RallyId = march.Id;
                state.ActiveRallies.Add(new RallyDto
                {
                    Id = march.Id,
                    CreatorId = p.Id,
                    CreatorName = p.Username,
                    TargetNodeId = node.Id,
                    TargetName = march.TargetName,
                    TargetX = node.WorldX,
                    TargetY = node.WorldY,
                    DepartureTime = now.AddSeconds(prepSeconds),
                    TotalTroops = total,
                    State = RallyState.Preparing,
                    Members = { new RallyMemberDto { PlayerId = p.Id, PlayerName = p.Username, CommanderName = march.CommanderName, TroopType = march.TroopType, UnitCount = total } },
                });
            }
            state.ActiveMarches.Add(march);
            p.MarchCargo[march.Id] = new MarchCargo { BattleSeed = battleSeed };
            launched = march;
        });
        error = refusal;
        return launched;
    }

    /// <summary>
    /// Moves every march of the player to <paramref name="now"/>: a rally sets out, a march that
    /// reached its target acts there and turns home, a march home unloads, a garrison whose banner
    /// is gone turns home. With <paramref name="endNow"/> each march's present leg ends at that
    /// time (the admin console).
    /// </summary>
    public static void SettleMarches(Player player, DateTime now, DateTime? endNow)
    {
        var state = player.State;
        bool changed = false;
        foreach (var march in state.ActiveMarches.ToList())
        {
            if (AllianceTerritoryRoutes.IsStationed(march) && AllianceTerritoryRoutes.BannerAtNode(PlayerStore.Of(player)!, march.TargetId) == null)
            {
                TurnHome(player, march, now);
                changed = true;
            }
            if (endNow.HasValue) march.ArrivesUtc = endNow;
            while (state.ActiveMarches.Contains(march) && march.ArrivesUtc <= now)
            {
                var at = march.ArrivesUtc!.Value;
                changed = true;
                switch (march.State)
                {
                    case MarchState.RallyPrep:
                        march.State = MarchState.MarchingToTarget;
                        march.ArrivesUtc = at.AddSeconds(march.TotalDurationSeconds);
                        var rally = state.ActiveRallies.FirstOrDefault(r => r.Id == march.RallyId);
                        if (rally != null) rally.State = RallyState.Marching;
                        break;
                    case MarchState.MarchingToTarget:
                        Arrive(player, march, at);
                        break;
                    case MarchState.Gathering:
                        EndGathering(player, march, at);
                        break;
                    default:
                        ComeHome(player, march);
                        break;
                }
                if (endNow.HasValue && state.ActiveMarches.Contains(march)) march.ArrivesUtc = endNow;
            }
            if (!state.ActiveMarches.Contains(march) || march.ArrivesUtc == null) continue;
            float left = (float)Math.Max(0, (march.ArrivesUtc!.Value - now).TotalSeconds);
            march.SecondsRemaining = left;
            float done = march.TotalDurationSeconds > 0 ? Math.Clamp(1f - left / march.TotalDurationSeconds, 0f, 1f) : 1f;
            (float fromX, float fromY, float toX, float toY) = march.State == MarchState.ReturningHome
                ? (march.TargetX, march.TargetY, march.StartX, march.StartY)
                : (march.StartX, march.StartY, march.TargetX, march.TargetY);
            if (march.State == MarchState.MarchingToTarget || march.State == MarchState.ReturningHome)
                (march.CurrentX, march.CurrentY) = (fromX + (toX - fromX) * done, fromY + (toY - fromY) * done);
        }
        if (changed) player.WorldPushes.Add(("WorldMarchesUpdate", JsonSerializer.Serialize(state.ActiveMarches, JsonSerializerOptions.Web)));
    }

    /// <summary>The march acts at its target: gathers a field, fights a field's farmers, fights a camp, scouts a city, joins its alliance banner's garrison; anything else turns home.</summary>
    private static void Arrive(Player player, MarchDto march, DateTime at)
    {
        var store = PlayerStore.Of(player);
        var node = store?.FindNode(march.TargetId);
        if (store != null && march.MarchType == MarchType.Reinforce && AllianceTerritoryRoutes.BannerAtNode(store, march.TargetId) != null)
        {
            march.State = MarchState.Completed;
            march.ArrivesUtc = null;
            (march.CurrentX, march.CurrentY) = (march.TargetX, march.TargetY);
            _ = store!.Hub.SendToAllAsync("WorldMapUpdated", "{}");
            return;
        }
        if (node != null && march.MarchType == MarchType.Gather && node.NodeType == WorldNodeType.ResourceNode)
        {
            Gather(store!, player, march, node, at);
            return;
        }
        if (node?.NodeType == WorldNodeType.ResourceNode && march.MarchType is MarchType.Attack or MarchType.Rally && FightFarmers(store!, player, march, node, at))
            return;
        if (node != null && (march.MarchType == MarchType.Attack || march.MarchType == MarchType.Rally) && CampRoutes.IsCamp(node))
            CampRoutes.FightCamp(store!, player, march, node, at);
        else if (march.MarchType == MarchType.Scout && node?.OwnerPlayerId is int defenderId && store!.FindPlayer(defenderId) is Player defender)
            ScoutCity(player, defender, march, at);
        else if (march.MarchType is MarchType.Attack or MarchType.Rally && node?.OwnerPlayerId is int ownerId && store!.FindPlayer(ownerId) is Player owner)
            AttackCity(player, owner, march, at);
        TurnHome(player, march, at);
    }

    /// <summary>The march gathers the field: as much as its troops carry, at their pace.</summary>
    private static void Gather(PlayerStore store, Player player, MarchDto march, WorldNodeDto node, DateTime at)
    {
        double load = Math.Min(node.CurrentResources, march.UnitCount * GatherLoadPerTroop);
        march.State = MarchState.Gathering;
        march.GatheredResources = load;
        march.ArrivesUtc = at.AddSeconds(load / (march.UnitCount * GatherPerTroopPerSecond));
        lock (node)
        {
            node.OccupyingPlayerIds.Add(player.Id);
            node.OccupyingPlayerNames.Add(player.Username);
            node.DefendingArmyCount += march.UnitCount;
        }
        _ = store.Hub.SendToAllAsync("WorldMapUpdated", "{}");
    }

    /// <summary>
    /// An attack on a field that another player's march is gathering fights that march
    /// (CombatEngine.ResolveBattle); both lose what the battle took and hear of it as after a city
    /// battle. A win sends the gatherers' survivors home with what they gathered so far and the
    /// attacker gathers in their place, a gathering march from then on. False when no one else
    /// gathers there or the attack lost.
    /// </summary>
    private static bool FightFarmers(PlayerStore store, Player player, MarchDto march, WorldNodeDto node, DateTime at)
    {
        int holderId;
        lock (node) holderId = node.OccupyingPlayerIds.FirstOrDefault(id => id != player.Id);
        if (store.FindPlayer(holderId) is not Player holder) return false;
        CombatResult? result = null;
        holder.Update(h =>
        {
            var farmers = h.State.ActiveMarches.FirstOrDefault(m => m.TargetId == node.Id && m.State == MarchState.Gathering && m.ArrivesUtc > at);
            if (farmers == null) return;
            double gathered = Math.Max(0, farmers.GatheredResources - (farmers.ArrivesUtc!.Value - at).TotalSeconds * farmers.UnitCount * GatherPerTroopPerSecond);
            result = CombatEngine.ResolveBattle(ArmyOf(player, march), ArmyOf(h, farmers), CombatEngine.CreateDeterministicRng(march.Id * 7919L + at.Ticks));
            TakeLosses(march, result.AttackerLost);
            TakeLosses(farmers, result.DefenderLost);
            lock (node) node.DefendingArmyCount = Math.Max(0, node.DefendingArmyCount - result.DefenderLost);
            if (result.AttackerWon)
            {
                farmers.GatheredResources = gathered;
                EndGathering(h, farmers, at);
            }
            _ = PushMarchesAsync(store.Hub, h);
        });
        if (result == null) return false;
        ReportBattle(player, holder, march, result, node.Name, new ResourcesDto(), at);
        if (!result.AttackerWon)
        {
            _ = store.Hub.SendToAllAsync("WorldMapUpdated", "{}");
            return false;
        }
        march.MarchType = MarchType.Gather;
        Gather(store, player, march, node, at);
        return true;
    }

    private static void EndGathering(Player player, MarchDto march, DateTime at)
    {
        var store = PlayerStore.Of(player);
        var node = store?.FindNode(march.TargetId);
        if (node != null)
        {
            lock (node)
            {
                march.GatheredResources = Math.Min(march.GatheredResources, node.CurrentResources);
                node.CurrentResources -= march.GatheredResources;
                node.OccupyingPlayerIds.Remove(player.Id);
                node.OccupyingPlayerNames.Remove(player.Username);
                node.DefendingArmyCount = Math.Max(0, node.DefendingArmyCount - march.UnitCount);
            }
            AddResource(player.MarchCargo[march.Id].Loot, node.ResourceType, march.GatheredResources);
            _ = store!.Hub.SendToAllAsync("ResourceNodeTick",
                JsonSerializer.Serialize(new { nodeId = node.Id, currentResources = node.CurrentResources }, JsonSerializerOptions.Web));
            _ = store.Hub.SendToAllAsync("WorldMapUpdated", "{}");
        }
        TurnHome(player, march, at);
    }

    /// <summary>The march sets out home with what survived; with nobody left it ends where it stands.</summary>
    public static void TurnHome(Player player, MarchDto march, DateTime at)
    {
        player.State.ActiveRallies.RemoveAll(r => r.Id == march.RallyId);
        if (march.UnitCount <= 0)
        {
            player.State.ActiveMarches.Remove(march);
            player.MarchCargo.Remove(march.Id);
            return;
        }
        march.State = MarchState.ReturningHome;
        march.ArrivesUtc = at.AddSeconds(march.TotalDurationSeconds);
        march.Waypoints = WorldMapGenerator.FindMarchPath(march.TargetX, march.TargetY, march.StartX, march.StartY).Waypoints;
    }

    /// <summary>Home: the troops rejoin the city, the loot goes into its stores, and the client hears MarchReturned.</summary>
    private static void ComeHome(Player player, MarchDto march)
    {
        var state = player.State;
        state.ActiveMarches.Remove(march);
        PlayRoutes.MarchCameHome(player, march);
        foreach (var (troop, count) in march.TroopBreakdown ?? new()) AddTroops(state, troop, count);
        if (player.MarchCargo.Remove(march.Id, out var cargo)) AddResources(state.Resources, cargo.Loot);
        player.WorldPushes.Add(("MarchReturned", JsonSerializer.Serialize(new MarchReturnedMessage(
            march.Id, march.UnitCount, state.AvailableTroops, march.GatheredResources), JsonSerializerOptions.Web)));
    }

    private sealed record MarchReturnedMessage(int MarchId, int SurvivingTroops, int TotalTroops, double GatheredResources);

    /// <summary>
    /// The march fights the troops at home behind the city's defenses
    /// (CombatEngine.ResolveCityDefenseBattle). Both sides lose what the battle took; a win
    /// carries off <see cref="LootShare"/> of each of the city's resources. The attacker hears
    /// BattleFinished, the defender gets its new state.
    /// </summary>
    public static void AttackCity(Player player, Player defender, MarchDto march, DateTime at)
    {
        var attacker = ArmyOf(player, march);
        var loot = new ResourcesDto();
        CombatResult result = null!;
        string cityName = string.Empty;
        defender.Update(d =>
        {
            var home = new[] { TroopType.Knights, TroopType.Spearmen, TroopType.Cavalry, TroopType.Bowmen, TroopType.Mages }
                .Where(t => TroopsOf(d.State, t) > 0).ToDictionary(t => t, t => TroopsOf(d.State, t));
            var garrison = new CombatArmy
            {
                CommanderName = d.State.Commander.Name,
                TroopType = home.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault(),
                UnitCount = home.Values.Sum(),
                PhysicalAttack = d.State.Commander.PhysicalAttack,
                MagicAttack = d.State.Commander.MagicAttack,
                Defense = d.State.Commander.Defense,
                TroopBreakdown = home,
            };
            result = CombatEngine.ResolveCityDefenseBattle(attacker, garrison, d.State.Defenses, CombatEngine.CreateDeterministicRng(march.Id * 7919L + at.Ticks));
            var survivors = CombatEngine.CalculateSurvivingBreakdown(home, Math.Max(0, garrison.UnitCount - result.DefenderLost));
            foreach (var (troop, count) in home) AddTroops(d.State, troop, survivors.GetValueOrDefault(troop) - count);
            if (result.AttackerWon)
            {
                var stores = d.State.Resources;
                (loot.Food, loot.Wood, loot.Stone, loot.Iron) = (stores.Food * LootShare, stores.Wood * LootShare, stores.Stone * LootShare, stores.Iron * LootShare);
                (stores.Food, stores.Wood, stores.Stone, stores.Iron) = (stores.Food - loot.Food, stores.Wood - loot.Wood, stores.Stone - loot.Stone, stores.Iron - loot.Iron);
            }
            cityName = d.State.City.Name;
        });
        TakeLosses(march, result.AttackerLost);
        if (player.MarchCargo.TryGetValue(march.Id, out var cargo)) AddResources(cargo.Loot, loot);
        ReportBattle(player, defender, march, result, cityName, loot, at);
    }

    /// <summary>The battle's losses come off the march, spread over its troop types.</summary>
    private static void TakeLosses(MarchDto march, int lost)
    {
        march.TroopBreakdown = CombatEngine.CalculateSurvivingBreakdown(march.TroopBreakdown ?? new(), march.UnitCount - lost);
        march.UnitCount = Math.Max(0, march.UnitCount - lost);
    }

    /// <summary>The attacker hears BattleFinished with the battle's report, the defender gets its new state.</summary>
    private static void ReportBattle(Player player, Player defender, MarchDto march, CombatResult result, string targetName, ResourcesDto loot, DateTime at)
    {
        var report = new Kingdom.Shared.BattleReportDto
        {
            Id = march.Id,
            TargetName = targetName,
            Won = result.AttackerWon,
            PlayerLost = result.AttackerLost,
            EnemyLost = result.DefenderLost,
            RewardFood = (int)loot.Food,
            RewardWood = (int)loot.Wood,
            RewardStone = (int)loot.Stone,
            RewardIron = (int)loot.Iron,
            CreatedAt = at,
        };
        player.WorldPushes.Add(("BattleFinished", JsonSerializer.Serialize(report, JsonSerializerOptions.Web)));
        _ = PlayerStore.Of(player)!.Hub.PushStateAsync(defender);
    }

    /// <summary>The march as an army: its troops, the commander's stats and its heroes' stats.</summary>
    public static CombatArmy ArmyOf(Player player, MarchDto march) => new()
    {
        CommanderName = march.CommanderName,
        TroopType = march.TroopType,
        UnitCount = march.UnitCount,
        PhysicalAttack = player.State.Commander.PhysicalAttack,
        MagicAttack = player.State.Commander.MagicAttack,
        Defense = player.State.Commander.Defense,
        TroopBreakdown = new Dictionary<TroopType, int>(march.TroopBreakdown ?? new()),
        AssignedHeroStats = HeroStatsOf(player, march.Heroes.Select(h => h.HeroDefId)),
    };

    /// <summary>What a won city attack carries off of each of the city's resources.</summary>
    public const double LootShare = 0.2;

    /// <summary>
    /// Scouts against the defender's scouts at home: strength is scouts times the scout level's
    /// multiplier (at least 5 for the defender); the chance is 50% at even strength, +20 points
    /// per ratio unit above 1, linear below it, held within 5%..95% (the client's picker shows the
    /// same). Exact troop counts above twice the defender's strength; a failed try loses every scout.
    /// </summary>
    public static void ScoutCity(Player player, Player defender, MarchDto march, DateTime at)
    {
        int sent = march.UnitCount;
        var (home, defenderLevel, defenderName, cityName, troops, resources) = defender.Read(d => (
            d.State.ScoutsCount, d.State.ScoutLevel, d.Username, d.State.City.Name,
            d.State.TroopCounts.Where(kv => kv.Value > 0 && kv.Key != (int)TroopType.Scout).ToList(),
            (d.State.Resources.Food, d.State.Resources.Wood, d.State.Resources.Stone, d.State.Resources.Iron, d.State.Resources.Diamonds)));
        double attackerStrength = sent * GameConstants.GetScoutLevelMultiplier(player.State.ScoutLevel);
        double defenderStrength = Math.Max(5.0, home * GameConstants.GetScoutLevelMultiplier(defenderLevel));
        double ratio = attackerStrength / defenderStrength;
        double chance = Math.Clamp(ratio >= 1.0 ? 0.5 + 0.2 * (ratio - 1.0) : 0.5 * ratio, 0.05, 0.95);
        long seed = march.Id * 7919L + at.Ticks;
        double roll = CombatEngine.CreateDeterministicRng(seed).NextDouble();
        bool success = roll < chance;
        bool exact = success && ratio > 2.0;
        var report = new PvpScoutReportDto
        {
            Id = Interlocked.Increment(ref _nextScoutReportId),
            AttackerPlayerId = player.Id,
            AttackerName = player.Username,
            DefenderPlayerId = defender.Id,
            DefenderName = defenderName,
            TargetNodeId = march.TargetId,
            TargetCityName = cityName,
            Success = success,
            IsExactTroopIntel = exact,
            ScoutsSent = sent,
            ScoutsLost = success ? 0 : sent,
            ScoutsSurvived = success ? sent : 0,
            AttackerScoutLevel = player.State.ScoutLevel,
            DefenderHomeScouts = home,
            DefenderScoutLevel = defenderLevel,
            AttackerStrength = attackerStrength,
            DefenderStrength = defenderStrength,
            StrengthRatio = ratio,
            SuccessChance = chance,
            RollValue = roll,
            RollSeed = seed,
            CreatedAt = at,
            SummaryMessage = success
                ? $"Your scouts returned from {cityName} with {(exact ? "exact" : "estimated")} intel."
                : $"Your scouts were caught at {cityName}; all {sent} were lost.",
        };
        if (success)
        {
            (report.Food, report.Wood, report.Stone, report.Iron, report.Diamonds) = resources;
            double spread = exact ? 1.0 : 0.75;
            report.Troops = troops.Select(kv => new PvpScoutTroopIntelDto
            {
                TroopType = (TroopType)kv.Key,
                TroopName = GameConstants.GetTroopDisplayName((TroopType)kv.Key),
                IsExact = exact,
                MinCount = (int)(kv.Value * spread),
                MaxCount = (int)Math.Ceiling(kv.Value / spread),
                ExactCount = exact ? kv.Value : null,
            }).ToList();
        }
        march.UnitCount = report.ScoutsSurvived;
        if (march.TroopBreakdown != null) march.TroopBreakdown[TroopType.Scout] = report.ScoutsSurvived;
        player.PvpScoutReports.Insert(0, report);
        player.WorldPushes.Add(("PvpScoutReport", JsonSerializer.Serialize(report, JsonSerializerOptions.Web)));
        var notice = new PvpScoutNoticeDto
        {
            ReportId = report.Id,
            AttackerName = player.Username,
            ScoutsSent = sent,
            DefenderWonRoll = !success,
            Message = success ? $"{player.Username} scouted your city." : $"Your city caught {sent} scouts sent by {player.Username}.",
        };
        _ = PlayerStore.Of(player)!.Hub.SendAsync(defender.Id, "PvpScoutNotice", JsonSerializer.Serialize(notice, JsonSerializerOptions.Web));
    }

    /// <summary>Stamina points regained since the last settle: one every <see cref="StaminaRegenInterval"/> up to the maximum.</summary>
    private static void SettleStamina(Player player, DateTime now)
    {
        var stamina = player.Stamina;
        var next = stamina.NextRegenAt;
        int current = stamina.Current;
        while (current < stamina.Max && next.HasValue && next.Value <= now)
        {
            current++;
            next = next.Value + StaminaRegenInterval;
        }
        SetStamina(player, current, current < stamina.Max ? next ?? now + StaminaRegenInterval : null);
    }

    /// <summary>Adds (or with a negative amount spends) stamina; spending from full starts the regen clock.</summary>
    public static void ChangeStamina(Player player, int amount, DateTime now)
    {
        var stamina = player.Stamina;
        int current = Math.Max(0, stamina.Current + amount);
        SetStamina(player, current, current >= stamina.Max ? null : stamina.NextRegenAt ?? now + StaminaRegenInterval);
    }

    private static void SetStamina(Player player, int current, DateTime? next)
    {
        player.Stamina = player.Stamina with
        {
            Current = current,
            NextRegenAt = next,
            NextPointUtc = next,
            FullUtc = next?.Add(StaminaRegenInterval * Math.Max(0, player.Stamina.Max - current - 1)),
        };
    }

    /// <summary>The stats of the player's own heroes among <paramref name="heroIds"/>, at their level and stars.</summary>
    public static List<HeroStats> HeroStatsOf(Player player, IEnumerable<string>? heroIds) =>
        (heroIds ?? Enumerable.Empty<string>())
            .Select(id => player.Heroes.OwnedHeroes.FirstOrDefault(h => string.Equals(h.Id, id, StringComparison.OrdinalIgnoreCase)))
            .Where(h => h != null && HeroDefinitionLoader.GetHero(h.Id) != null)
            .Select(h => HeroStatCalculator.CalculateStats(HeroDefinitionLoader.GetHero(h!.Id).BaseStats, HeroDefinitionLoader.GetHero(h.Id).Rarity, h.Level, h.Stars))
            .ToList();

    /// <summary>Troops of one type in the city, as the client reads them (KnightsCount ... ScoutsCount).</summary>
    public static int TroopsOf(GameStateDto state, TroopType troop) => troop switch
    {
        TroopType.Knights => state.KnightsCount,
        TroopType.Spearmen => state.SpearmenCount,
        TroopType.Cavalry => state.CavalryCount,
        TroopType.Bowmen => state.BowmenCount,
        TroopType.Mages => state.MagesCount,
        TroopType.Scout => state.ScoutsCount,
        _ => 0,
    };

    /// <summary>Changes a troop count in the city: the per-type field, TroopCounts and (for fighting troops) AvailableTroops.</summary>
    public static void AddTroops(GameStateDto state, TroopType troop, int delta)
    {
        int count = Math.Max(0, TroopsOf(state, troop) + delta);
        switch (troop)
        {
            case TroopType.Knights: state.KnightsCount = count; break;
            case TroopType.Spearmen: state.SpearmenCount = count; break;
            case TroopType.Cavalry: state.CavalryCount = count; break;
            case TroopType.Bowmen: state.BowmenCount = count; break;
            case TroopType.Mages: state.MagesCount = count; break;
            case TroopType.Scout: state.ScoutsCount = count; break;
            default: return;
        }
        state.TroopCounts[(int)troop] = count;
        if (troop != TroopType.Scout) state.AvailableTroops = Math.Max(0, state.AvailableTroops + delta);
    }

    public static void AddResources(ResourcesDto resources, ResourcesDto amounts)
    {
        resources.Food += amounts.Food;
        resources.Wood += amounts.Wood;
        resources.Stone += amounts.Stone;
        resources.Iron += amounts.Iron;
        resources.Diamonds += amounts.Diamonds;
    }

    public static void AddResource(ResourcesDto resources, ResourceType type, double amount)
    {
        switch (type)
        {
            case ResourceType.Food: resources.Food += amount; break;
            case ResourceType.Wood: resources.Wood += amount; break;
            case ResourceType.Stone: resources.Stone += amount; break;
            case ResourceType.Iron: resources.Iron += amount; break;
            case ResourceType.Diamonds: resources.Diamonds += amount; break;
        }
    }

    public static Task PushMarchesAsync(WsHub hub, Player player) =>
        hub.SendAsync(player.Id, "WorldMarchesUpdate", player.Read(p => JsonSerializer.Serialize(p.State.ActiveMarches, JsonSerializerOptions.Web)));

    /// <summary>
    /// The world clock: settles every player with marches under way or a timer ended
    /// (<see cref="Player.NextTimerEnd"/>) and sends what the settle wrote; a timer that any settle
    /// ended pushes the state.
    /// </summary>
    private static async Task TickAsync(PlayerStore store, WsHub hub)
    {
        foreach (var player in store.Players)
        {
            try
            {
                if (player.NextTimerEnd() <= DateTime.UtcNow || player.Read(p => p.State.ActiveMarches.Count) > 0) player.Settle();
                await DeliverAsync(hub, player);
                if (player.Read(p => { bool ended = p.TimerEnded; p.TimerEnded = false; return ended; })) await hub.PushStateAsync(player);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[WorldRoutes] clock: {ex}");
            }
        }
        await CampRoutes.RespawnAsync(store, hub);
    }

    /// <summary>Sends the player's waiting world pushes and records the camp battles it fought.</summary>
    private static async Task DeliverAsync(WsHub hub, Player player)
    {
        var (pushes, reports) = player.Read(p =>
        {
            var taken = (p.WorldPushes.ToList(), p.PendingCampReports.ToList());
            p.WorldPushes.Clear();
            p.PendingCampReports.Clear();
            return taken;
        });
        foreach (var (report, extra) in reports) await ReportRoutes.RecordAsync(player, hub, report, extra);
        foreach (var (action, payload) in pushes)
        {
            await hub.SendAsync(player.Id, action, payload);
            if (action == "MarchReturned") await hub.PushStateAsync(player);
        }
    }
}
