// A plain stand-in of the game's server, written for this project.
using System.Collections.Concurrent;
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using BattleReportDto = Kingdom.Shared.Camps.BattleReportDto;

namespace Kingdom.GameServer;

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
    /// its camp type here: the first non-rally camp of camps.json whose level range holds the
    /// camp's level.
    /// </summary>
    public List<WorldNodeDto> StandingWildNodes()
    {
        var standing = WildNodes.Where(n => !_clearedCamps.ContainsKey(n.Id)).ToList();
        foreach (var camp in standing.Where(n => n.NodeType == WorldNodeType.MonsterCamp && n.CampTypeId == null))
        {
            var definition = CampDefinitionLoader.GetAllCamps().FirstOrDefault(c => !c.RallyOnly && c.LevelMin <= camp.Level && camp.Level <= c.LevelMax)
                ?? CampDefinitionLoader.GetAllCamps()[0];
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
            return Results.Ok(Preview(camp, ctx.SessionPlayer().Read(p =>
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
            return Results.Ok(new { success = true, errorCode = "", message = $"Scouts report on {camp.CampDisplayName} Lv.{camp.CampLevel}.", current = stamina.Current, preview = Preview(camp, stamina) });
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
            return Results.Ok(new { success = true, errorCode = "", message = $"March dispatched to {camp.CampDisplayName} ({march.UnitCount:N0} troops, {march.TotalDurationSeconds:N0}s).", current = stamina.Current, preview = Preview(camp, stamina) });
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

    /// <summary>The camp as the planner shows it: its enemies, power, rewards and stamina cost.</summary>
    private static CampPreviewDto Preview(WorldNodeDto camp, StaminaDto stamina)
    {
        var definition = Definition(camp);
        int level = camp.CampLevel ?? camp.Level;
        var enemies = definition != null ? StaminaRules.GenerateExactUnits(definition, level) : new List<EnemyUnitDto>();
        double power = StaminaRules.GetEnemyPower(definition, level);
        var rewards = Rewards(camp, definition);
        return new CampPreviewDto(
            camp.CampTypeId ?? string.Empty, camp.CampDisplayName ?? camp.Name, camp.Name, level, enemies,
            power, CampRules.RecommendedPower(definition, level), (power * 0.9, power * 1.1),
            definition?.VoidAuraLevel ?? 0, definition?.RallyOnly == true ? "Rally Only: this camp can only be attacked by a rally." : string.Empty,
            new List<RewardOptionDto> { new("Resources", "100%") },
            FirstClearAvailable: true,
            StaminaCost: definition?.Stamina.AttackCost ?? stamina.AttackCost,
            IsLocked: false, LockReason: string.Empty,
            Rewards: new RewardPreviewDto((int)rewards.Food, (int)rewards.Wood, (int)rewards.Stone, (int)rewards.Iron, (int)rewards.Diamonds,
                new List<string>(), 0, 0, 0, 0, 0, false),
            Stamina: stamina);
    }

    /// <summary>The camp's resource rewards: the node's reward amounts times its camp type's resource factor.</summary>
    private static ResourcesDto Rewards(WorldNodeDto camp, CampDefinition? definition)
    {
        double factor = definition?.Rewards.ResourceFactor ?? 1.0;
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
    /// the rewards and clears the camp for everyone (CampCleared), and the report is recorded.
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
        int exp = 0;
        if (result.AttackerWon && store.ClearCamp(camp, at, definition))
        {
            rewards = Rewards(camp, definition);
            exp = (int)Math.Round((definition?.Rewards.ExpBase ?? 80) * Math.Pow(level, definition?.Rewards.ExpExponent ?? 1.1));
            if (cargo != null) WorldRoutes.AddResources(cargo.Loot, rewards);
            _ = store.Hub.SendToAllAsync("CampCleared", JsonSerializer.Serialize(new { nodeId = camp.Id }, JsonSerializerOptions.Web));
        }

        string name = camp.CampDisplayName ?? camp.Name;
        player.PendingCampReports.Add(new BattleReportDto(
            Guid.NewGuid(), name, result.AttackerWon ? BattleOutcome.Victory : BattleOutcome.Defeat,
            new List<HeroBattleStatDto>(), new List<TroopLossDto>(), new List<RewardGrantDto>(),
            result.AttackerWon
                ? $"Victory at {name} Lv.{level} in {result.Rounds} rounds: {result.DefenderLost:N0} enemies defeated, {result.AttackerLost:N0} troops lost. Rewards: {rewards.Food:N0} food, {rewards.Wood:N0} wood, {rewards.Stone:N0} stone, {rewards.Iron:N0} iron, {rewards.Diamonds:N0} gems."
                : $"Defeat at {name} Lv.{level} after {result.Rounds} rounds: {result.DefenderLost:N0} enemies defeated, {result.AttackerLost:N0} troops lost.",
            at, 0, level, camp.CampTypeId, result.AttackerLost, result.DefenderLost, exp));
    }

    /// <summary>Puts back the camps whose respawn time has come and tells every player (CampSpawned).</summary>
    public static async Task RespawnAsync(PlayerStore store, WsHub hub)
    {
        if (store.RespawnCamps(DateTime.UtcNow).Count > 0) await hub.SendToAllAsync("CampSpawned", "{}");
    }
}
