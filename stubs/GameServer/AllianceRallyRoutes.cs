// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Camps;

namespace Kingdom.GameServer;

/// <summary>An alliance rally on a camp: members commit their combat troops until it launches.</summary>
public sealed class AllianceRally
{
    public int Id { get; init; }
    public int LeaderPlayerId { get; init; }
    public WorldNodeDto Target { get; init; } = null!;
    public int PrepMinutes { get; init; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime LaunchesUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public AllianceRallyStatus Status { get; set; }
    public string? ResultSummary { get; set; }
    /// <summary>Each participant's committed troops and when they joined, in joining order.</summary>
    public List<(int PlayerId, Dictionary<TroopType, int> Troops, DateTime JoinedUtc)> Members { get; } = new();

    public int TotalTroops => Members.Sum(m => m.Troops.Values.Sum());
}

public sealed partial class Player
{
    /// <summary>The combat troops this player has out with an alliance rally, and when they come home (the rally's launch).</summary>
    public (Dictionary<TroopType, int> Troops, DateTime ReturnsUtc)? RallyTroops { get; set; }
}

public sealed partial class Alliance
{
    private int _nextRallyId;

    public List<AllianceRally> Rallies { get; } = new();

    public int NextRallyId() => Interlocked.Increment(ref _nextRallyId);
}

/// <summary>
/// Alliance rallies on the world's camps: started by a rank with StartRally, joined and left by
/// members, cancelled by the leader or a rank with CancelRally, and launched at the end of the
/// preparation (or at once by the leader). The combined troops are weighed against the camp's
/// enemy power (CampRules). Committed troops leave their cities and come home when the rally
/// launches, or at once when their member leaves or the rally is cancelled.
/// </summary>
public static class AllianceRallyRoutes
{
    static AllianceRallyRoutes() => Player.Settlers.Add((player, now) =>
    {
        if (player.RallyTroops?.ReturnsUtc <= now) ReturnTroops(player);
    });

    public static RouteGroupBuilder MapAllianceRallyRoutes(this RouteGroupBuilder routes)
    {
        routes.MapMemberRead("/api/alliance/rallies", (store, alliance, player) => Overview(store, alliance, player));

        routes.MapPost("/api/alliance/rallies/start", (StartAllianceRallyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            Act(ctx.SessionPlayer(), store, hub, AllianceAction.StartRally, (alliance, player) =>
            {
                var target = store.WildNodes.FirstOrDefault(n => n.Id == req.TargetNodeId && n.NodeType != WorldNodeType.ResourceNode);
                if (target == null) return "That camp is gone.";
                if (alliance.Rallies.Count(r => r.Status == AllianceRallyStatus.Preparing) >= AllianceLevelTable.GetLevel(alliance.Level).RallySlots)
                    return "Maximum concurrent alliance rallies reached.";
                if (InRally(alliance, player.Id)) return "Your troops are already in a rally.";
                var rally = new AllianceRally { Id = alliance.NextRallyId(), LeaderPlayerId = player.Id, Target = target, PrepMinutes = req.PrepMinutes, LaunchesUtc = DateTime.UtcNow.AddMinutes(req.PrepMinutes) };
                var troops = Commit(player, rally.LaunchesUtc);
                if (troops.Count == 0) return "You have no combat troops to lead a rally.";
                rally.Members.Add((player.Id, troops, DateTime.UtcNow));
                alliance.Rallies.Add(rally);
                alliance.Log("Rally", "rally.started", player, null, $"{player.Username} started a rally on Lv.{target.Level} {target.Name}.");
                return null;
            }, "Rally started."));

        routes.MapPost("/api/alliance/rallies/join", (JoinAllianceRallyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            Act(ctx.SessionPlayer(), store, hub, AllianceAction.JoinPveRally, (alliance, player) =>
            {
                var rally = Preparing(alliance, req.RallyId);
                if (rally == null) return "That rally has already departed.";
                if (InRally(alliance, player.Id)) return "Your troops are already in a rally.";
                if (rally.Members.Count >= MaxSlots(alliance)) return "This rally is full.";
                var troops = Commit(player, rally.LaunchesUtc);
                if (troops.Count == 0) return "You have no combat troops to send.";
                rally.Members.Add((player.Id, troops, DateTime.UtcNow));
                alliance.Log("Rally", "rally.joined", player, null, $"{player.Username} joined rally #{rally.Id}.");
                return null;
            }, "You joined the rally."));

        routes.MapPost("/api/alliance/rallies/leave", (LeaveAllianceRallyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            Act(ctx.SessionPlayer(), store, hub, null, (alliance, player) =>
            {
                var rally = Preparing(alliance, req.RallyId);
                if (rally == null || rally.Members.All(m => m.PlayerId != player.Id)) return "You are not in that rally.";
                if (rally.LeaderPlayerId == player.Id) return "The leader cancels the rally instead of leaving it.";
                rally.Members.RemoveAll(m => m.PlayerId == player.Id);
                player.Update(ReturnTroops);
                alliance.Log("Rally", "rally.left", player, null, $"{player.Username} left rally #{rally.Id}.");
                return null;
            }, "You left the rally."));

        routes.MapPost("/api/alliance/rallies/cancel", (CancelAllianceRallyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            Act(ctx.SessionPlayer(), store, hub, null, (alliance, player) =>
            {
                var rally = Preparing(alliance, req.RallyId);
                if (rally == null) return "That rally has already departed.";
                var me = alliance.Member(player.Id)!;
                if (rally.LeaderPlayerId != player.Id && !AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.CancelRally))
                    return AlliancePermissions.DenyReason(me.Rank, me.Roles, AllianceAction.CancelRally);
                rally.Status = AllianceRallyStatus.Cancelled;
                rally.CompletedUtc = DateTime.UtcNow;
                SendHome(store, rally);
                rally.ResultSummary = $"Cancelled by {player.Username}.";
                alliance.Log("Rally", "rally.cancelled", player, null, $"{player.Username} cancelled rally #{rally.Id}.");
                return null;
            }, "Rally cancelled; the troops return home."));

        routes.MapPost("/api/alliance/rallies/launch", (LaunchAllianceRallyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
            Act(ctx.SessionPlayer(), store, hub, null, (alliance, player) =>
            {
                var rally = Preparing(alliance, req.RallyId);
                if (rally == null) return "That rally has already departed.";
                if (rally.LeaderPlayerId != player.Id) return "Only the rally leader can launch it early.";
                Resolve(store, alliance, rally, DateTime.UtcNow);
                return null;
            }, "The rally launched."));

        return routes;
    }

    /// <summary>Runs a rally write under the alliance's lock; a returned text is the refusal shown.</summary>
    private static async Task<IResult> Act(Player player, PlayerStore store, WsHub hub, AllianceAction? action, Func<Alliance, Player, string?> write, string done)
    {
        var (alliance, _, refusal) = AllianceRoutes.Member(store, player, action);
        if (refusal != null) return Refuse(AllianceRoutes.Reason(refusal).Message);
        var moved = Committed(alliance!);
        string? refused = null;
        alliance!.Update(a => { Settle(store, a); refused = write(a, player); });
        if (refused != null) return Refuse(refused);
        // Whoever's troops left or came home sees the city's troops as they now stand.
        moved.SymmetricExceptWith(Committed(alliance));
        foreach (var id in moved)
            if (store.FindPlayer(id) is { } member) await hub.PushStateAsync(member);
        await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.rally");
        return Results.Ok(new AllianceRallyOpResponse(true, "", done, Overview(store, alliance, player)));
    }

    private static AllianceRally? Preparing(Alliance alliance, int rallyId) =>
        alliance.Rallies.FirstOrDefault(r => r.Id == rallyId && r.Status == AllianceRallyStatus.Preparing);

    /// <summary>The members whose troops are with a rally still preparing.</summary>
    private static HashSet<int> Committed(Alliance alliance) => alliance.Read(a => a.Rallies
        .Where(r => r.Status == AllianceRallyStatus.Preparing).SelectMany(r => r.Members).Select(m => m.PlayerId).ToHashSet());

    private static bool InRally(Alliance alliance, int playerId) =>
        alliance.Rallies.Any(r => r.Status == AllianceRallyStatus.Preparing && r.Members.Any(m => m.PlayerId == playerId));

    private static int MaxSlots(Alliance alliance) => AllianceLevelTable.GetLevel(alliance.Level).BaseMemberCap;

    /// <summary>
    /// Takes the player's troops that fight (every type but scouts) out of the city until
    /// <paramref name="returnsUtc"/>; returns what left (nothing when the city has none).
    /// </summary>
    private static Dictionary<TroopType, int> Commit(Player player, DateTime returnsUtc) => player.Read(p =>
    {
        p.Settle();
        var troops = p.State.TroopCounts.Where(t => t.Key != (int)TroopType.Scout && t.Value > 0).ToDictionary(t => (TroopType)t.Key, t => t.Value);
        foreach (var (troop, count) in troops) WorldRoutes.AddTroops(p.State, troop, -count);
        if (troops.Count > 0) p.RallyTroops = (troops, returnsUtc);
        return troops;
    });

    /// <summary>Puts the player's rally troops back in the city.</summary>
    private static void ReturnTroops(Player player)
    {
        if (player.RallyTroops is not { } away) return;
        foreach (var (troop, count) in away.Troops) WorldRoutes.AddTroops(player.State, troop, count);
        player.RallyTroops = null;
    }

    /// <summary>Every participant's troops come home from the rally.</summary>
    private static void SendHome(PlayerStore store, AllianceRally rally)
    {
        foreach (var member in rally.Members) store.FindPlayer(member.PlayerId)?.Update(ReturnTroops);
    }

    /// <summary>Launches the rallies whose preparation has ended.</summary>
    private static void Settle(PlayerStore store, Alliance alliance)
    {
        foreach (var rally in alliance.Rallies.Where(r => r.Status == AllianceRallyStatus.Preparing && r.LaunchesUtc <= DateTime.UtcNow).ToList())
            Resolve(store, alliance, rally, rally.LaunchesUtc);
    }

    /// <summary>The rally fights its camp: its troops against the camp's enemy power.</summary>
    private static void Resolve(PlayerStore store, Alliance alliance, AllianceRally rally, DateTime at)
    {
        double enemy = CampRules.EnemyPower(rally.Target.Level);
        bool won = rally.TotalTroops >= enemy;
        rally.LaunchesUtc = at;
        rally.CompletedUtc = at;
        rally.Status = won ? AllianceRallyStatus.Won : AllianceRallyStatus.Lost;
        rally.ResultSummary = $"{(won ? "Victory" : "Defeat")}: {rally.TotalTroops:N0} troops against {enemy:N0} enemy power.";
        SendHome(store, rally);
        alliance.Log("Rally", won ? "rally.won" : "rally.lost", store.FindPlayer(rally.LeaderPlayerId), null, $"Rally #{rally.Id} on Lv.{rally.Target.Level} {rally.Target.Name}: {rally.ResultSummary}");
    }

    private static AllianceRalliesOverviewDto Overview(PlayerStore store, Alliance alliance, Player player) => alliance.Read(a =>
    {
        Settle(store, a);
        var me = a.Member(player.Id)!;
        var spec = AllianceLevelTable.GetLevel(a.Level);
        bool canStart = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.StartRally);
        bool canCancel = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.CancelRally);
        bool busy = InRally(a, player.Id);
        AllianceRallyDto Dto(AllianceRally r)
        {
            bool preparing = r.Status == AllianceRallyStatus.Preparing, mine = r.Members.Any(m => m.PlayerId == player.Id), leads = r.LeaderPlayerId == player.Id;
            var members = r.Members.Select(m => new AllianceRallyMemberDto(m.PlayerId, store.FindPlayer(m.PlayerId)?.Username ?? "", m.PlayerId == r.LeaderPlayerId,
                m.Troops.Values.Sum(), m.Troops.Values.Sum(), m.Troops, new List<string>(), m.JoinedUtc)).ToList();
            return new AllianceRallyDto(r.Id, a.Id, r.LeaderPlayerId, store.FindPlayer(r.LeaderPlayerId)?.Username ?? "", r.Target.NodeType.ToString(), r.Target.Id, 0,
                r.Target.Name, r.Target.Level, r.Target.WorldX, r.Target.WorldY, r.PrepMinutes, MaxSlots(a), r.Members.Count, r.TotalTroops, r.TotalTroops, r.Status,
                r.CreatedUtc, r.LaunchesUtc, r.CompletedUtc, r.CompletedUtc, r.ResultSummary, preparing && !busy && r.Members.Count < MaxSlots(a),
                preparing && mine && !leads, preparing && (leads || canCancel), preparing && leads, members);
        }
        var targets = store.WildNodes.Where(n => n.NodeType != WorldNodeType.ResourceNode).Select(n => new AllianceRallyTargetOptionDto(n.Id, 0, n.NodeType.ToString(),
            n.Name, n.Level, n.WorldX, n.WorldY, (int)CampRules.EnemyPower(n.Level), 0, false, 1)).ToList();
        return new AllianceRalliesOverviewDto(a.Id, a.Level, 0, spec.RallySlots, MaxSlots(a), canStart && !busy,
            a.Rallies.Where(r => r.Status == AllianceRallyStatus.Preparing).Select(Dto).ToList(),
            a.Rallies.Where(r => r.Status != AllianceRallyStatus.Preparing).Reverse().Take(10).Select(Dto).ToList(), targets);
    });

    private static IResult Refuse(string message) =>
        Results.Json(new AllianceRallyOpResponse(false, "REFUSED", message), statusCode: StatusCodes.Status400BadRequest);
}
