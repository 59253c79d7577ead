// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Territory;

namespace Kingdom.GameServer;

/// <summary>The standing between two alliances (<see cref="LowId"/> &lt; <see cref="HighId"/>) and a proposal waiting on it.</summary>
public sealed class AllianceRelation
{
    public long Id { get; init; }
    public int LowId { get; init; }
    public int HighId { get; init; }
    public DiplomacyStatus Status { get; set; }
    public DiplomacyStatus? ProposedStatus { get; set; }
    public int? ProposedByAllianceId { get; set; }
    public DateTime? BreakNoticeUntilUtc { get; set; }
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    public int Other(int allianceId) => allianceId == LowId ? HighId : LowId;
}

/// <summary>A war between two alliances: preparation, the war itself, then a cooldown.</summary>
public sealed class AllianceWar
{
    public int Id { get; init; }
    public int AttackerId { get; init; }
    public int DefenderId { get; init; }
    public DateTime DeclaredUtc { get; init; } = DateTime.UtcNow;
    public DateTime? EndedUtc { get; set; }
    public int? CeasefireProposedByAllianceId { get; set; }

    public DateTime PrepEndsUtc => DeclaredUtc.AddHours(AllianceDiplomacyRoutes.WarPrepHours);
    public DateTime WarEndsUtc => EndedUtc ?? PrepEndsUtc.AddHours(AllianceDiplomacyRoutes.WarActiveHours);
    public DateTime CooldownEndsUtc => WarEndsUtc.AddDays(AllianceDiplomacyRoutes.WarCooldownDays);

    public AllianceWarStatus StatusAt(DateTime now) =>
        now < PrepEndsUtc && EndedUtc == null ? AllianceWarStatus.Preparing
        : now < WarEndsUtc ? AllianceWarStatus.Active
        : now < CooldownEndsUtc ? AllianceWarStatus.Cooldown : AllianceWarStatus.Ended;
}

public sealed partial class PlayerStore
{
    private long _nextRelationId;
    private int _nextWarId;

    public List<AllianceRelation> AllianceRelations { get; } = new();
    public List<AllianceWar> AllianceWars { get; } = new();

    public long NextRelationId() => Interlocked.Increment(ref _nextRelationId);
    public int NextWarId() => Interlocked.Increment(ref _nextWarId);
}

/// <summary>
/// Diplomacy and war between alliances: proposals both Kings confirm (Ally, Non-Aggression Pact),
/// rivalries set at once, breaking, war declared for funds and ended by a ceasefire both sides
/// want. Each change pushes relation.update to both alliances' members.
/// </summary>
public static class AllianceDiplomacyRoutes
{
    public const int MaxAllies = 3;
    public const long DeclareWarCostFunds = 5000;
    public const int WarPrepHours = 24;
    public const int WarActiveHours = 48;
    public const int WarCooldownDays = 7;
    public const int NapBreakNoticeHours = 12;

    public static RouteGroupBuilder MapAllianceDiplomacyRoutes(this RouteGroupBuilder routes)
    {
        routes.MapMemberRead("/api/alliance/diplomacy", (store, alliance, player) => Overview(store, alliance, player));

        routes.MapPost("/api/alliance/diplomacy/propose", async (ProposeDiplomacyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, other, refusal) = Parties(store, player, req.TargetAllianceId, AllianceAction.ProposeDiplomacy, AllianceFeature.Diplomacy);
            if (refusal != null) return refusal;
            if (req.DesiredStatus is not (DiplomacyStatus.Ally or DiplomacyStatus.NonAggressionPact or DiplomacyStatus.Enemy))
                return Refuse("Choose Ally, Non-Aggression Pact or Rivalry.");
            var relation = Relation(store, alliance!.Id, other!.Id);
            if (relation.Status == DiplomacyStatus.AtWar) return Refuse("You are at war with that alliance.");
            if (relation.Status == req.DesiredStatus) return Refuse($"You are already {AllianceDisplayNames.GetDiplomacyStatusName(req.DesiredStatus)} with [{other.Tag}].");
            if (req.DesiredStatus == DiplomacyStatus.Ally && Allies(store, alliance.Id) >= MaxAllies) return Refuse($"Your alliance already has {MaxAllies} allies.");
            string message;
            lock (store.AllianceRelations)
            {
                if (req.DesiredStatus == DiplomacyStatus.Enemy)
                {
                    relation.Status = DiplomacyStatus.Enemy;
                    relation.ProposedStatus = null;
                    relation.ProposedByAllianceId = null;
                    message = $"[{other.Tag}] is now your rival.";
                }
                else
                {
                    relation.ProposedStatus = req.DesiredStatus;
                    relation.ProposedByAllianceId = alliance.Id;
                    message = $"{AllianceDisplayNames.GetDiplomacyStatusName(req.DesiredStatus)} proposed to [{other.Tag}].";
                }
                relation.UpdatedUtc = DateTime.UtcNow;
            }
            return await ChangedAsync(store, hub, player, alliance, other, "diplomacy.proposed", message);
        });

        routes.MapPost("/api/alliance/diplomacy/confirm", async (ConfirmDiplomacyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.ConfirmDiplomacy);
            if (refusal != null) return Refuse(refusal);
            AllianceRelation? relation;
            lock (store.AllianceRelations)
                relation = store.AllianceRelations.FirstOrDefault(r => r.Id == req.DiplomacyId && (r.LowId == alliance!.Id || r.HighId == alliance.Id)
                    && r.ProposedStatus != null && r.ProposedByAllianceId != alliance.Id);
            if (relation == null) return Refuse("No proposal from that alliance is waiting.");
            var other = store.Alliances[relation.Other(alliance!.Id)];
            if (req.Accept && relation.ProposedStatus == DiplomacyStatus.Ally && (Allies(store, alliance.Id) >= MaxAllies || Allies(store, other.Id) >= MaxAllies))
                return Refuse($"An alliance can have at most {MaxAllies} allies.");
            string name = AllianceDisplayNames.GetDiplomacyStatusName(relation.ProposedStatus!.Value);
            lock (store.AllianceRelations)
            {
                if (req.Accept) relation.Status = relation.ProposedStatus!.Value;
                relation.ProposedStatus = null;
                relation.ProposedByAllianceId = null;
                relation.BreakNoticeUntilUtc = null;
                relation.UpdatedUtc = DateTime.UtcNow;
            }
            string message = req.Accept ? $"You are now {name} with [{other.Tag}]." : $"The {name} proposal of [{other.Tag}] was declined.";
            return await ChangedAsync(store, hub, player, alliance, other, req.Accept ? "diplomacy.confirmed" : "diplomacy.declined", message);
        });

        routes.MapPost("/api/alliance/diplomacy/break", async (BreakDiplomacyRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, other, refusal) = Parties(store, player, req.TargetAllianceId, AllianceAction.ConfirmDiplomacy, AllianceFeature.None);
            if (refusal != null) return refusal;
            var relation = Relation(store, alliance!.Id, other!.Id);
            if (relation.Status is DiplomacyStatus.Neutral or DiplomacyStatus.AtWar) return Refuse($"There is no treaty with [{other.Tag}] to end.");
            string message;
            lock (store.AllianceRelations)
            {
                if (relation.Status == DiplomacyStatus.NonAggressionPact)
                {
                    relation.BreakNoticeUntilUtc ??= DateTime.UtcNow.AddHours(NapBreakNoticeHours);
                    message = $"The Non-Aggression Pact with [{other.Tag}] ends in {NapBreakNoticeHours}h.";
                }
                else
                {
                    relation.Status = DiplomacyStatus.Neutral;
                    message = $"You are now Neutral with [{other.Tag}].";
                }
                relation.UpdatedUtc = DateTime.UtcNow;
            }
            return await ChangedAsync(store, hub, player, alliance, other, "diplomacy.broken", message);
        });

        routes.MapPost("/api/alliance/war/declare", async (DeclareAllianceWarRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, other, refusal) = Parties(store, player, req.TargetAllianceId, AllianceAction.DeclareWar, AllianceFeature.War);
            if (refusal != null) return refusal;
            if (ActiveWar(store, alliance!.Id) != null || ActiveWar(store, other!.Id) != null) return Refuse("One of the alliances is already at war or in its cooldown.");
            if (Relation(store, alliance.Id, other.Id).Status is DiplomacyStatus.Ally or DiplomacyStatus.NonAggressionPact)
                return Refuse($"End your treaty with [{other.Tag}] first.");
            bool paid = alliance.Read(a => a.Funds >= DeclareWarCostFunds);
            if (!paid) return Refuse($"Declaring war costs {DeclareWarCostFunds:N0} Alliance Funds.");
            var war = new AllianceWar { Id = store.NextWarId(), AttackerId = alliance.Id, DefenderId = other.Id };
            lock (store.AllianceWars) store.AllianceWars.Add(war);
            lock (store.AllianceRelations)
            {
                var relation = Relation(store, alliance.Id, other.Id);
                relation.Status = DiplomacyStatus.AtWar;
                relation.ProposedStatus = null;
                relation.UpdatedUtc = DateTime.UtcNow;
            }
            alliance.Update(a =>
            {
                a.Funds -= DeclareWarCostFunds;
                a.Log("Diplomacy", "war.declared", player, null, $"{player.Username} declared war on [{other.Tag}] {other.Name}.");
            });
            other.Update(a => a.Log("Diplomacy", "war.declared", null, null, $"[{alliance.Tag}] {alliance.Name} declared war on us."));
            await PushRelationAsync(store, hub, alliance, other);
            return Done(store, alliance, player, $"War declared on [{other.Tag}]. Preparation ends in {WarPrepHours}h.");
        });

        routes.MapPost("/api/alliance/war/ceasefire", async (ProposeOrAcceptCeasefireRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.ProposeCeasefire);
            if (refusal != null) return Refuse(refusal);
            var war = ActiveWar(store, alliance!.Id);
            if (war == null || war.Id != req.WarId || war.StatusAt(DateTime.UtcNow) == AllianceWarStatus.Cooldown) return Refuse("That war is not being fought.");
            var other = store.Alliances[war.AttackerId == alliance.Id ? war.DefenderId : war.AttackerId];
            string message;
            lock (store.AllianceWars)
            {
                if (war.CeasefireProposedByAllianceId is int by && by != alliance.Id)
                {
                    war.EndedUtc = DateTime.UtcNow;
                    lock (store.AllianceRelations) Relation(store, alliance.Id, other.Id).Status = DiplomacyStatus.Neutral;
                    message = $"Ceasefire agreed with [{other.Tag}]. The war is over.";
                }
                else
                {
                    war.CeasefireProposedByAllianceId = alliance.Id;
                    message = $"Ceasefire proposed to [{other.Tag}].";
                }
            }
            return await ChangedAsync(store, hub, player, alliance, other, "war.ceasefire", message);
        });

        return routes;
    }

    /// <summary>The relation between two alliances, made Neutral the first time; a NAP whose break notice ran out is Neutral.</summary>
    private static AllianceRelation Relation(PlayerStore store, int a, int b)
    {
        lock (store.AllianceRelations)
        {
            var relation = store.AllianceRelations.FirstOrDefault(r => r.LowId == Math.Min(a, b) && r.HighId == Math.Max(a, b));
            if (relation == null)
                store.AllianceRelations.Add(relation = new AllianceRelation { Id = store.NextRelationId(), LowId = Math.Min(a, b), HighId = Math.Max(a, b) });
            if (relation.BreakNoticeUntilUtc <= DateTime.UtcNow)
            {
                relation.Status = DiplomacyStatus.Neutral;
                relation.BreakNoticeUntilUtc = null;
            }
            return relation;
        }
    }

    /// <summary>How two alliances stand now; Neutral while nothing has passed between them.</summary>
    public static DiplomacyStatus StatusBetween(PlayerStore store, int a, int b)
    {
        lock (store.AllianceRelations)
            return store.AllianceRelations.Any(r => r.LowId == Math.Min(a, b) && r.HighId == Math.Max(a, b)) ? Relation(store, a, b).Status : DiplomacyStatus.Neutral;
    }

    /// <summary>How the viewer's alliance sees what another alliance holds: its own, by their standing, None for no alliance.</summary>
    public static ViewerRelation RelationSeenBy(PlayerStore store, int? viewerAllianceId, int? ownerAllianceId) =>
        ownerAllianceId is not int owner ? ViewerRelation.None
        : owner == viewerAllianceId ? ViewerRelation.Own
        : viewerAllianceId is int viewer ? ViewerRelationOf(StatusBetween(store, viewer, owner)) : ViewerRelation.Neutral;

    private static int Allies(PlayerStore store, int allianceId)
    {
        lock (store.AllianceRelations)
            return store.AllianceRelations.Count(r => (r.LowId == allianceId || r.HighId == allianceId) && r.Status == DiplomacyStatus.Ally);
    }

    /// <summary>The alliance's war not yet past its cooldown, or null.</summary>
    private static AllianceWar? ActiveWar(PlayerStore store, int allianceId)
    {
        lock (store.AllianceWars)
            return store.AllianceWars.FirstOrDefault(w => (w.AttackerId == allianceId || w.DefenderId == allianceId) && w.StatusAt(DateTime.UtcNow) != AllianceWarStatus.Ended);
    }

    /// <summary>The session player's alliance and the other one, or the refusal for the rank, the level's features or the target.</summary>
    private static (Alliance?, Alliance?, IResult?) Parties(PlayerStore store, Player player, int targetAllianceId, AllianceAction action, AllianceFeature feature)
    {
        var (alliance, _, refusal) = AllianceRoutes.Member(store, player, action);
        if (refusal != null) return (null, null, Refuse(refusal));
        var spec = AllianceLevelTable.GetLevel(alliance!.Level);
        if (!spec.UnlockedFeatures.HasFlag(feature))
        {
            int level = AllianceLevelTable.All.First(l => l.UnlockedFeatures.HasFlag(feature)).Level;
            return (null, null, Refuse($"{AllianceDisplayNames.GetFeatureName(feature)} unlocks at alliance level {level}."));
        }
        if (targetAllianceId == alliance.Id || !store.Alliances.TryGetValue(targetAllianceId, out var other)) return (null, null, Refuse("Choose another alliance."));
        return (alliance, other, null);
    }

    private static ViewerRelation ViewerRelationOf(DiplomacyStatus status) => status switch
    {
        DiplomacyStatus.Ally => ViewerRelation.Ally,
        DiplomacyStatus.NonAggressionPact => ViewerRelation.Nap,
        DiplomacyStatus.Enemy => ViewerRelation.Enemy,
        DiplomacyStatus.AtWar => ViewerRelation.AtWar,
        _ => ViewerRelation.Neutral,
    };

    /// <summary>Tells each side's members how they now stand with the other (relation.update).</summary>
    private static async Task PushRelationAsync(PlayerStore store, WsHub hub, Alliance one, Alliance two)
    {
        var status = Relation(store, one.Id, two.Id).Status;
        foreach (var (side, other) in new[] { (one, two), (two, one) })
            await AllianceRoutes.PushMembersAsync(hub, side, "relation.update",
                new RelationUpdatePushDto(other.Id, other.Tag, ViewerRelationOf(status), AllianceDisplayNames.GetDiplomacyStatusName(status)));
    }

    private static AllianceDiplomacyWarOverviewDto Overview(PlayerStore store, Alliance alliance, Player player)
    {
        var me = alliance.Read(a => a.Member(player.Id))!;
        var now = DateTime.UtcNow;
        List<AllianceRelation> relations;
        lock (store.AllianceRelations)
            relations = store.AllianceRelations.Where(r => r.LowId == alliance.Id || r.HighId == alliance.Id).Select(r => Relation(store, r.LowId, r.HighId))
                .Where(r => r.Status != DiplomacyStatus.Neutral || r.ProposedStatus != null).ToList();
        bool canConfirm = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.ConfirmDiplomacy);
        var relationDtos = relations.Where(r => store.Alliances.ContainsKey(r.Other(alliance.Id))).Select(r =>
        {
            var other = store.Alliances[r.Other(alliance.Id)];
            return new AllianceDiplomacyRelationDto(r.Id, other.Id, other.Tag, other.Name, other.Level, other.EmblemJson, r.Status,
                AllianceDisplayNames.GetDiplomacyStatusName(r.Status), r.ProposedStatus,
                r.ProposedStatus is { } p ? AllianceDisplayNames.GetDiplomacyStatusName(p) : "", r.ProposedByAllianceId,
                r.ProposedByAllianceId is int by && store.Alliances.TryGetValue(by, out var proposer) ? proposer.Tag : "",
                r.ProposedStatus == null || r.ProposedByAllianceId == alliance.Id, r.ProposedStatus == null || r.ProposedByAllianceId != alliance.Id,
                r.BreakNoticeUntilUtc, r.UpdatedUtc, canConfirm && r.ProposedStatus != null && r.ProposedByAllianceId != alliance.Id,
                canConfirm && r.Status is not (DiplomacyStatus.Neutral or DiplomacyStatus.AtWar));
        }).ToList();
        List<AllianceWar> wars;
        lock (store.AllianceWars) wars = store.AllianceWars.Where(w => w.AttackerId == alliance.Id || w.DefenderId == alliance.Id).ToList();
        bool canCeasefire = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.ProposeCeasefire);
        AllianceWarDto War(AllianceWar w)
        {
            var attacker = store.Alliances.GetValueOrDefault(w.AttackerId);
            var defender = store.Alliances.GetValueOrDefault(w.DefenderId);
            var status = w.StatusAt(now);
            var phaseEnd = status switch { AllianceWarStatus.Preparing => w.PrepEndsUtc, AllianceWarStatus.Active => w.WarEndsUtc, _ => w.CooldownEndsUtc };
            bool fighting = status is AllianceWarStatus.Preparing or AllianceWarStatus.Active;
            return new AllianceWarDto(w.Id, w.AttackerId, attacker?.Tag ?? "", attacker?.Name ?? "", w.DefenderId, defender?.Tag ?? "", defender?.Name ?? "",
                status, status.ToString(), 0, 0, w.DeclaredUtc, w.PrepEndsUtc, w.WarEndsUtc, w.CooldownEndsUtc, Math.Max(0, (int)(phaseEnd - now).TotalSeconds),
                w.CeasefireProposedByAllianceId, canCeasefire && fighting && w.CeasefireProposedByAllianceId == null,
                canCeasefire && fighting && w.CeasefireProposedByAllianceId is int by && by != alliance.Id,
                null, w.EndedUtc != null ? "Ended by ceasefire." : "", new List<AllianceWarScoreEntryDto>());
        }
        var active = wars.FirstOrDefault(w => w.StatusAt(now) is AllianceWarStatus.Preparing or AllianceWarStatus.Active);
        var spec = AllianceLevelTable.GetLevel(alliance.Level);
        return new AllianceDiplomacyWarOverviewDto(alliance.Id, alliance.Tag, alliance.Level, alliance.Funds, Allies(store, alliance.Id), MaxAllies,
            DeclareWarCostFunds, active != null, false,
            AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.ProposeDiplomacy) && spec.UnlockedFeatures.HasFlag(AllianceFeature.Diplomacy), canConfirm,
            AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.DeclareWar) && spec.UnlockedFeatures.HasFlag(AllianceFeature.War), canCeasefire,
            relationDtos, active == null ? null! : War(active), wars.Where(w => w != active).Select(War).ToList());
    }

    /// <summary>Logs the player's diplomatic step in the alliance's log, tells both sides' members (relation.update) and answers with the overview.</summary>
    private static async Task<IResult> ChangedAsync(PlayerStore store, WsHub hub, Player player, Alliance alliance, Alliance other, string action, string message)
    {
        alliance.Update(a => a.Log("Diplomacy", action, player, null, $"{player.Username}: {message}"));
        await PushRelationAsync(store, hub, alliance, other);
        return Done(store, alliance, player, message);
    }

    private static IResult Done(PlayerStore store, Alliance alliance, Player player, string message) =>
        Results.Ok(new AllianceDiplomacyWarOpResponse(true, "", message, Overview(store, alliance, player)));

    private static IResult Refuse(string message) =>
        Results.Json(new AllianceDiplomacyWarOpResponse(false, "REFUSED", message), statusCode: StatusCodes.Status400BadRequest);

    private static IResult Refuse(IResult refusal) => Refuse(AllianceRoutes.Reason(refusal).Message);
}
