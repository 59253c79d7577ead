// A plain stand-in of the game's server, written for this project.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Quests;
using BattleReportDto = Kingdom.Shared.Camps.BattleReportDto;

namespace Kingdom.GameServer;

public sealed partial class Player
{
    /// <summary>The camps whose first clear the player has had, by camp type and level (the levels the client's CampProgressDto keeps by type).</summary>
    public HashSet<(string CampTypeId, int Level)> CampFirstClears { get; } = new();
    /// <summary>The Starstones camps paid the player on a day, which the camp tables' daily cap counts.</summary>
    public (DateOnly Day, int Count) CampStarstones { get; set; }
}

public sealed partial class PlayerStore
{
    private readonly ConcurrentDictionary<int, DateTime> _clearedCamps = new();

    private static readonly List<PlayerStore> Running = new();

    /// <summary>The server's hub, for the world's timers that push to other players than the one settled.</summary>
    public WsHub Hub { get; private set; } = null!;

    /// <summary>The running server's store that holds <paramref name="player"/> (settle steps get only the player).</summary>
    public static PlayerStore? Of(Player player)
    {
        lock (Running) return Running.FirstOrDefault(store => store.Find(player.Username) == player);
    }

    public void Open(WsHub hub)
    {
        Hub = hub;
        lock (Running) Running.Add(this);
    }

    public void Close()
    {
        lock (Running) Running.Remove(this);
    }


    /// <summary>
    /// The world's camps and fields minus the camps beaten and not yet respawned. A camp is given
    /// its camp type here: the non-rally camps of camps.json whose level range holds the camp's
    /// level take the levels in turn.
    /// </summary>
    public List<WorldNodeDto> StandingWildNodes()
    {
        var standing = WildNodes.Where(n => !_clearedCamps.ContainsKey(n.Id)).ToList();
        foreach (var camp in standing.Where(n => n.NodeType == WorldNodeType.MonsterCamp && n.CampTypeId == null))
        {
            var types = CampDefinitionLoader.GetAllCamps().Where(c => !c.RallyOnly && c.LevelMin <= camp.Level && camp.Level <= c.LevelMax).ToList();
            var definition = types.Count > 0 ? types[(camp.Level - 1) % types.Count] : CampDefinitionLoader.GetAllCamps()[0];
            camp.CampTypeId = definition.Id;
            camp.CampDisplayName = definition.DisplayName;
            camp.CampLevel = camp.Level;
            camp.CampTier = CampRules.Tier(camp.Level);
        }
        return standing;
    }

    /// <summary>A standing camp or field, or a player's city, by node id.</summary>
    public WorldNodeDto? FindNode(int nodeId) =>
        StandingWildNodes().FirstOrDefault(n => n.Id == nodeId)
        ?? Players.Select(p => p.CityNode).FirstOrDefault(n => n.Id == nodeId);

    /// <summary>Takes a beaten camp off the map until its type's respawn time has passed.</summary>
    public bool ClearCamp(WorldNodeDto camp, DateTime at, CampDefinition? definition) =>
        _clearedCamps.TryAdd(camp.Id, at.AddMinutes(Math.Max(1, definition?.RespawnMinutes ?? 60)));

    /// <summary>The camps whose respawn time has come, put back on the map.</summary>
    public List<int> RespawnCamps(DateTime now)
    {
        var due = _clearedCamps.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList();
        due.RemoveAll(id => !_clearedCamps.TryRemove(id, out _));
        return due;
    }
}

/// <summary>
/// Camps: the preview and scouting of the planner, and the attack, fought on arrival with
/// CombatEngine.ResolveCampBattle seeded by the attack's request id.
/// </summary>
public static class CampRoutes
{
    public static WebApplication MapCampRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();
        var store = app.Services.GetRequiredService<PlayerStore>();
        var hub = app.Services.GetRequiredService<WsHub>();

        routes.MapGet("/api/camps/{campId:int}/preview", (HttpContext ctx, int campId) =>
        {
            var camp = store.FindNode(campId);
            if (camp == null || !IsCamp(camp)) return CampGone();
            var player = ctx.SessionPlayer();
            return Results.Ok(Preview(camp, player, player.Read(p =>
            {
                p.Settle();
                return p.Stamina;
            })));
        });

        // Scouting spends the camp type's scout stamina and answers with the preview.
        routes.MapPost("/api/camps/{campId:int}/scout", (HttpContext ctx, int campId) =>
        {
            var camp = store.FindNode(campId);
            if (camp == null || !IsCamp(camp)) return CampGone();
            int cost = Definition(camp)?.Stamina.ScoutCost ?? 2;
            var player = ctx.SessionPlayer();
            var stamina = player.Read(p =>
            {
                p.Settle();
                if (p.Stamina.Current >= cost) WorldRoutes.ChangeStamina(p, -cost, DateTime.UtcNow);
                else return null;
                return p.Stamina;
            });
            if (stamina == null) return NotEnoughStamina(player, cost);
            return Results.Ok(new { success = true, errorCode = "", message = $"Scouts report on {camp.CampDisplayName} Lv.{camp.CampLevel}.", current = stamina.Current, preview = Preview(camp, player, stamina) });
        });

        // The attack spends the camp type's attack stamina and sends the march; it fights on arrival.
        routes.MapPost("/api/camps/{campId:int}/attack", (HttpContext ctx, int campId, AttackCampRequest req) =>
        {
            var camp = store.FindNode(campId);
            if (camp == null || !IsCamp(camp)) return CampGone();
            int cost = Definition(camp)?.Stamina.AttackCost ?? 10;
            var player = ctx.SessionPlayer();
            MarchDto? march = null;
            string? error = null;
            var stamina = player.Read(p =>
            {
                p.Settle();
                if (p.Stamina.Current < cost) return null;
                march = WorldRoutes.Launch(p, camp, MarchType.Attack, req.TroopBreakdown ?? new(), req.HeroIds, 0, out error,
                    BitConverter.ToInt64(req.RequestId.ToByteArray(), 0));
                if (march != null) WorldRoutes.ChangeStamina(p, -cost, DateTime.UtcNow);
                return p.Stamina;
            });
            if (stamina == null) return NotEnoughStamina(player, cost);
            if (march == null)
                return Results.Json(new { success = false, errorCode = "LAUNCH_FAILED", message = error }, statusCode: 400);
            _ = WorldRoutes.PushMarchesAsync(hub, player);
            return Results.Ok(new { success = true, errorCode = "", message = $"March dispatched to {camp.CampDisplayName} ({march.UnitCount:N0} troops, {march.TotalDurationSeconds:N0}s).", current = stamina.Current, preview = Preview(camp, player, stamina) });
        });

        return app;
    }

    public static bool IsCamp(WorldNodeDto node) =>
        !string.IsNullOrEmpty(node.CampTypeId) || node.NodeType == WorldNodeType.MonsterCamp || node.NodeType == WorldNodeType.GnomeCamp;

    private static CampDefinition? Definition(WorldNodeDto camp) => CampDefinitionLoader.GetCamp(camp.CampTypeId ?? string.Empty);

    private static IResult CampGone() =>
        Results.Json(new { success = false, errorCode = "camp_gone", message = "This camp has been cleared." }, statusCode: 410);

    private static IResult NotEnoughStamina(Player player, int cost)
    {
        int current = player.Read(p => p.Stamina.Current);
        return Results.Json(new { success = false, errorCode = "NOT_ENOUGH_STAMINA", message = $"Not enough Stamina: this costs {cost}, you have {current}.", current }, statusCode: 400);
    }

    /// <summary>The camp as the planner shows it: its enemies, power, rewards, stamina cost and whether the player's first clear of it is still to come.</summary>
    private static CampPreviewDto Preview(WorldNodeDto camp, Player player, StaminaDto stamina)
    {
        var definition = Definition(camp);
        int level = camp.CampLevel ?? camp.Level;
        bool firstClear = player.Read(p => !p.CampFirstClears.Contains((camp.CampTypeId ?? string.Empty, level)));
        var enemies = definition != null ? StaminaRules.GenerateExactUnits(definition, level) : new List<EnemyUnitDto>();
        double power = StaminaRules.GetEnemyPower(definition, level);
        var rewards = Rewards(camp, definition);
        return new CampPreviewDto(
            camp.CampTypeId ?? string.Empty, camp.CampDisplayName ?? camp.Name, camp.Name, level, enemies,
            power, CampRules.RecommendedPower(definition, level), (power * 0.9, power * 1.1),
            definition?.VoidAuraLevel ?? 0, definition?.RallyOnly == true ? "Rally Only: this camp can only be attacked by a rally." : string.Empty,
            new List<RewardOptionDto> { new("Resources", "100%") },
            FirstClearAvailable: firstClear,
            StaminaCost: definition?.Stamina.AttackCost ?? stamina.AttackCost,
            IsLocked: false, LockReason: string.Empty,
            Rewards: new RewardPreviewDto((int)rewards.Food, (int)rewards.Wood, (int)rewards.Stone, (int)rewards.Iron, (int)rewards.Diamonds,
                new List<string>(), 0, 0, 0, 0, 0, firstClear),
            Stamina: stamina);
    }

    /// <summary>The camp's resource rewards: the node's reward amounts times its camp type's resource factor (and a first clear's multiplier).</summary>
    private static ResourcesDto Rewards(WorldNodeDto camp, CampDefinition? definition, double multiplier = 1.0)
    {
        double factor = (definition?.Rewards.ResourceFactor ?? 1.0) * multiplier;
        return new ResourcesDto
        {
            Food = Math.Round(camp.RewardFood * factor),
            Wood = Math.Round(camp.RewardWood * factor),
            Stone = Math.Round(camp.RewardStone * factor),
            Iron = Math.Round(camp.RewardIron * factor),
            Diamonds = Math.Round(camp.RewardDiamonds * factor),
        };
    }

    /// <summary>
    /// The march fights the camp where it stands: CombatEngine.ResolveCampBattle with the march's
    /// troops and heroes, seeded by the attack's request id. Losses leave the march, a win loads
    /// the resources, pays the camp type's reward table (<see cref="PayTable"/>; the player's first
    /// clear of the camp's type and level multiplies the resources by its CampFirstClearBonus) and
    /// clears the camp for everyone (CampCleared), the heroes that marched are credited the
    /// battle's EXP, and the report is recorded with what was paid in the client's layout.
    /// </summary>
    public static void FightCamp(PlayerStore store, Player player, MarchDto march, WorldNodeDto camp, DateTime at)
    {
        var definition = Definition(camp);
        int level = camp.CampLevel ?? camp.Level;
        var army = WorldRoutes.ArmyOf(player, march);
        long seed = player.MarchCargo.TryGetValue(march.Id, out var cargo) ? cargo.BattleSeed : march.Id;
        var result = CombatEngine.ResolveCampBattle(army, definition!, level, seed, march.Heroes.Select(_ => 0).ToList());

        foreach (var (troop, lost) in result.TroopCasualties)
            march.TroopBreakdown![troop] = Math.Max(0, march.TroopBreakdown[troop] - lost);
        march.UnitCount = Math.Max(0, march.UnitCount - result.AttackerLost);

        var rewards = new ResourcesDto();
        bool firstClear = false;
        JsonObject? paid = null;
        if (result.AttackerWon && store.ClearCamp(camp, at, definition))
        {
            firstClear = player.CampFirstClears.Add((camp.CampTypeId ?? string.Empty, level));
            rewards = Rewards(camp, definition, firstClear ? definition!.FirstClearBonus.ResourceMultiplier : 1.0);
            if (cargo != null) WorldRoutes.AddResources(cargo.Loot, rewards);
            paid = PayTable(player, definition!, level, firstClear, rewards);
            _ = store.Hub.SendToAllAsync("CampCleared", JsonSerializer.Serialize(new { nodeId = camp.Id }, JsonSerializerOptions.Web));
        }
        int exp = CampExp(definition!, level, result.AttackerWon);
        var heroStats = CreditExp(player, march, result, exp);

        string name = camp.CampDisplayName ?? camp.Name;
        player.PendingCampReports.Add((new BattleReportDto(
            Guid.NewGuid(), name, result.AttackerWon ? BattleOutcome.Victory : BattleOutcome.Defeat,
            new List<HeroBattleStatDto>(), new List<TroopLossDto>(), new List<RewardGrantDto>(),
            result.AttackerWon
                ? $"Victory at {name} Lv.{level} in {result.Rounds} rounds: {result.DefenderLost:N0} enemies defeated, {result.AttackerLost:N0} troops lost. Rewards: {rewards.Food:N0} food, {rewards.Wood:N0} wood, {rewards.Stone:N0} stone, {rewards.Iron:N0} iron, {rewards.Diamonds:N0} gems."
                : $"Defeat at {name} Lv.{level} after {result.Rounds} rounds: {result.DefenderLost:N0} enemies defeated, {result.AttackerLost:N0} troops lost.",
            at, 0, level, camp.CampTypeId, result.AttackerLost, result.DefenderLost, exp),
            new JsonObject { ["firstClear"] = firstClear, ["rewards"] = paid, ["heroStats"] = heroStats }));
    }

    /// <summary>A defeat keeps this share of the camp's EXP, and a hero that fell half of its share (the client's rule, NetworkClient's report reader).</summary>
    private const double DefeatExpShare = 0.2;
    private const double FallenHeroExpShare = 0.5;

    /// <summary>
    /// The camp's EXP by the client's rule (the shared library gives none): ExpBase x
    /// ExpExponent^(level-1) of its reward table, a defeat keeping <see cref="DefeatExpShare"/>.
    /// </summary>
    private static int CampExp(CampDefinition definition, int level, bool victory)
    {
        int exp = (int)(definition.Rewards.ExpBase * Math.Pow(definition.Rewards.ExpExponent, Math.Max(0, level - 1)));
        return victory ? exp : (int)(exp * DefeatExpShare);
    }

    /// <summary>
    /// Splits the battle's EXP over the heroes that marched, a fallen hero's share halved (the
    /// client's rule), credits each (HeroRoutes.GainExp) and answers the report's heroStats as the
    /// client's report reader reads them.
    /// </summary>
    private static JsonArray CreditExp(Player player, MarchDto march, CampCombatResult result, int exp)
    {
        var stats = new JsonArray();
        for (int i = 0; i < march.Heroes.Count; i++)
        {
            string heroId = march.Heroes[i].HeroDefId;
            bool fell = result.HeroStats.ElementAtOrDefault(i)?.Fell == true;
            int gained = fell ? (int)(exp / march.Heroes.Count * FallenHeroExpShare) : exp / march.Heroes.Count;
            bool leveledUp = HeroRoutes.GainExp(player, heroId, gained);
            stats.Add(new JsonObject { ["heroId"] = heroId, ["expGained"] = gained, ["fell"] = fell, ["leveledUp"] = leveledUp });
        }
        return stats;
    }

    /// <summary>
    /// Pays a won camp's reward table (CampRewardTable) beside its resources: its gold, muster
    /// writs, aether and shards as the table gives them (no rule scales them by level, so the
    /// stand-in pays them at every level as they stand), one relic codex at the table's chance,
    /// the tome of the band that holds the level at the band's chance, sure on a first clear
    /// whose bonus guarantees one, and a Starstone at the table's chance while the player's
    /// Starstones from camps that day are under its daily cap, sure on a first clear at one of the
    /// bonus's Starstone levels. No rule says whose shards they are: the stand-in gives them to
    /// a summonable hero drawn at random, as a summon's shard pull draws one. Answers what it paid
    /// in the client's report layout (resources, gold, first, items).
    /// </summary>
    private static JsonObject PayTable(Player player, CampDefinition definition, int level, bool firstClear, ResourcesDto resources)
    {
        var table = definition.Rewards;
        var items = new JsonObject();
        void Item(string itemId, int amount)
        {
            if (amount <= 0) return;
            HeroRoutes.Add(player.Heroes.ItemCounts, itemId, amount);
            items[itemId] = amount;
        }
        Item("muster_writ", table.MusterWritsBase);
        Item("aether", table.AetherBase);
        Item("relic_codex", Random.Shared.NextDouble() < table.RelicCodicesChance ? 1 : 0);
        var band = table.TomeBands.FirstOrDefault(b => b.MinLevel <= level && level <= b.MaxLevel);
        if (band != null && (firstClear && definition.FirstClearBonus.GuaranteedTome || Random.Shared.NextDouble() < band.Chance))
            Item(PlayerQuestDefinitionLoader.MapTomeIdToItemId(band.TomeId), 1);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        int starstonesToday = player.CampStarstones.Day == today ? player.CampStarstones.Count : 0;
        if (firstClear && definition.FirstClearBonus.StarstoneLevels.Contains(level)
            || starstonesToday < table.DailyStarstoneCap && Random.Shared.NextDouble() < table.StarstoneChance)
        {
            Item("starstone", 1);
            player.CampStarstones = (today, starstonesToday + 1);
        }
        var heroes = HeroDefinitionLoader.GetSummonableHeroes();
        if (table.ShardsBase > 0 && heroes.Count > 0)
        {
            string heroId = heroes[Random.Shared.Next(heroes.Count)].Id;
            HeroRoutes.Add(player.Heroes.ShardCounts, heroId, table.ShardsBase);
            items[$"shard_{heroId}"] = table.ShardsBase;
        }
        player.State.Resources.Gold += table.GoldBase;
        return new JsonObject
        {
            ["food"] = resources.Food, ["wood"] = resources.Wood, ["stone"] = resources.Stone, ["iron"] = resources.Iron,
            ["diamonds"] = resources.Diamonds, ["gold"] = table.GoldBase, ["first"] = firstClear, ["items"] = items,
        };
    }

    /// <summary>Puts back the camps whose respawn time has come and tells every player (CampSpawned).</summary>
    public static async Task RespawnAsync(PlayerStore store, WsHub hub)
    {
        if (store.RespawnCamps(DateTime.UtcNow).Count > 0) await hub.SendToAllAsync("CampSpawned", "{}");
    }
}
