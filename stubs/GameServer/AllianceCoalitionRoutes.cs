// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.DarkRealm;

namespace Kingdom.GameServer;

/// <summary>An alliance's place in a Dawn Coalition.</summary>
public sealed class DawnCoalitionSeat
{
    public int AllianceId { get; init; }
    public DawnCoalitionMemberStatus Status { get; set; }
    public DateTime? AcceptedUtc { get; set; }
}

/// <summary>A Dawn Coalition as the server holds it (see <see cref="PlayerStore.DawnCoalitions"/>).</summary>
public sealed class DawnCoalition
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int FounderAllianceId { get; init; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DawnCoalitionStatus Status { get; set; }
    /// <summary>The founder first, then each invited alliance in inviting order.</summary>
    public List<DawnCoalitionSeat> Seats { get; } = new();
    /// <summary>Breach Progress each player has contributed to the coalition.</summary>
    public Dictionary<int, double> BreachByPlayer { get; } = new();
    /// <summary>The milestone chests each player has claimed (threshold percents).</summary>
    public Dictionary<int, HashSet<int>> ClaimedByPlayer { get; } = new();

    public DawnCoalitionSeat? Seat(int allianceId) => Seats.FirstOrDefault(s => s.AllianceId == allianceId);

    /// <summary>The alliances in the coalition or invited to it.</summary>
    public List<int> SeatedIds => Seats.Where(s => s.Status != DawnCoalitionMemberStatus.Left).Select(s => s.AllianceId).ToList();
}

public sealed partial class PlayerStore
{
    private int _nextDawnCoalitionId;

    /// <summary>Every Dawn Coalition, dissolved ones included; read and changed under a lock on the list.</summary>
    public List<DawnCoalition> DawnCoalitions { get; } = new();

    public int NextDawnCoalitionId() => Interlocked.Increment(ref _nextDawnCoalitionId);
}

/// <summary>
/// Dawn Coalitions: a King founds one with mutual Ally alliances (Ally treaties between every
/// pair, CoalitionSettingsConfig's 2–4 alliances within the founder's Capital Embassy capacity,
/// CapitalRules), the invited Kings accept or decline, a King invites more or leaves (a coalition
/// left with fewer than the minimum dissolves), and contributors claim the milestone chests their
/// shared Breach Progress has reached.
/// </summary>
public static class AllianceCoalitionRoutes
{
    public static readonly CoalitionSettingsConfig Settings = new();
    /// <summary>The project names no Breach Progress target; the stand-in's own.</summary>
    public const double TargetBreachProgress = 1000;
    /// <summary>The settings' milestone thresholds, else the 25 / 50 / 75 / 100% the client's coalition tab names.</summary>
    public static readonly List<int> MilestoneThresholds = Settings.MilestoneThresholdsPercent ?? new List<int> { 25, 50, 75, 100 };

    public static WebApplication MapAllianceCoalitionRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/darkrealm/coalition", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            lock (store.DawnCoalitions)
            {
                var active = ActiveOf(store, alliance!.Id);
                var invites = store.DawnCoalitions.Where(c => c.Status != DawnCoalitionStatus.Dissolved && c.Seat(alliance.Id)?.Status == DawnCoalitionMemberStatus.Invited)
                    .Select(c => Dto(store, c, player)).ToList();
                string? deny = !AlliancePermissions.Can(me!.Rank, me.Roles, AllianceAction.ManageDawnCoalition, null, me.PermissionFlags)
                    ? AlliancePermissions.DenyReason(me.Rank, me.Roles, AllianceAction.ManageDawnCoalition, null, me.PermissionFlags)
                    : active != null ? "Your alliance is already in a Dawn Coalition."
                    : EmbassyLevel(alliance) < 1 ? "Build an Embassy in your Alliance Capital to found a Dawn Coalition."
                    : !store.Alliances.Keys.Any(id => id != alliance.Id && AllianceDiplomacyRoutes.StatusBetween(store, alliance.Id, id) == DiplomacyStatus.Ally)
                        ? "You have no active mutual Ally treaties." : null;
                return Results.Ok(new GetDawnCoalitionOverviewResponse(active == null ? null : Dto(store, active, player), invites, deny == null, deny));
            }
        });

        routes.MapPost("/api/darkrealm/coalition/create", (CreateDawnCoalitionRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.ManageDawnCoalition);
            if (refusal != null) return Refuse(AllianceRoutes.Reason(refusal).Message);
            string name = (req.Name ?? string.Empty).Trim();
            var invited = (req.InvitedAllyAllianceIds ?? new List<int>()).Distinct().ToList();
            if (name.Length is < 3 or > 60) return Refuse("Coalition name must be 3 to 60 characters.");
            if (invited.Count < Settings.MinAlliances - 1 || invited.Count > Settings.MaxAlliances - 1)
                return Refuse($"Select 1 to {Settings.MaxAlliances - 1} mutual Ally alliances to invite.");
            lock (store.DawnCoalitions)
            {
                if (ActiveOf(store, alliance!.Id) != null) return Refuse("Your alliance is already in a Dawn Coalition.");
                var seats = invited.Prepend(alliance.Id).ToList();
                string? reason = Unfit(store, seats, alliance, seats.Count);
                if (reason != null) return Refuse(reason);
                if (invited.FirstOrDefault(id => ActiveOf(store, id) != null) is > 0 and var taken)
                    return Refuse($"[{store.Alliances[taken].Tag}] is already in a Dawn Coalition.");
                var coalition = new DawnCoalition { Id = store.NextDawnCoalitionId(), Name = name, FounderAllianceId = alliance.Id };
                coalition.Seats.Add(new DawnCoalitionSeat { AllianceId = alliance.Id, Status = DawnCoalitionMemberStatus.Active, AcceptedUtc = DateTime.UtcNow });
                coalition.Seats.AddRange(invited.Select(id => new DawnCoalitionSeat { AllianceId = id, Status = DawnCoalitionMemberStatus.Invited }));
                store.DawnCoalitions.Add(coalition);
                alliance.Update(a => a.Log("Coalition", "coalition.created", player, null, $"{player.Username} founded the Dawn Coalition \"{name}\"."));
                return Results.Ok(new CreateDawnCoalitionResponse(true, "",
                    $"Dawn Coalition \"{name}\" founded; invitations sent to {string.Join(", ", invited.Select(id => $"[{store.Alliances[id].Tag}]"))}.", Dto(store, coalition, player)));
            }
        });

        routes.MapPost("/api/darkrealm/coalition/invite", (InviteToDawnCoalitionRequest req, HttpContext ctx, PlayerStore store) =>
            Act(ctx.SessionPlayer(), store, req.CoalitionId, DawnCoalitionMemberStatus.Active, true, (coalition, alliance) =>
            {
                if (!store.Alliances.TryGetValue(req.TargetAllianceId, out var target)) return (false, "Choose another alliance.");
                if (coalition.SeatedIds.Contains(target.Id)) return (false, $"[{target.Tag}] is already in or invited to this Dawn Coalition.");
                if (ActiveOf(store, target.Id) != null) return (false, $"[{target.Tag}] is already in a Dawn Coalition.");
                string? reason = Unfit(store, coalition.SeatedIds.Append(target.Id).ToList(), alliance, coalition.SeatedIds.Count + 1);
                if (reason != null) return (false, reason);
                var seat = coalition.Seat(target.Id);
                if (seat == null) coalition.Seats.Add(new DawnCoalitionSeat { AllianceId = target.Id, Status = DawnCoalitionMemberStatus.Invited });
                else seat.Status = DawnCoalitionMemberStatus.Invited;
                return (true, $"Invited [{target.Tag}] to \"{coalition.Name}\".");
            }));

        routes.MapPost("/api/darkrealm/coalition/respond", (RespondDawnCoalitionInviteRequest req, HttpContext ctx, PlayerStore store) =>
            Act(ctx.SessionPlayer(), store, req.CoalitionId, DawnCoalitionMemberStatus.Invited, true, (coalition, alliance) =>
            {
                var seat = coalition.Seat(alliance.Id)!;
                if (!req.Accept)
                {
                    seat.Status = DawnCoalitionMemberStatus.Left;
                    return (true, DissolveIfTooFew(coalition) + $"Declined the invitation to \"{coalition.Name}\".");
                }
                if (ActiveOf(store, alliance.Id) != null) return (false, "Your alliance is already in a Dawn Coalition.");
                var stranger = coalition.SeatedIds.FirstOrDefault(id => id != alliance.Id && AllianceDiplomacyRoutes.StatusBetween(store, alliance.Id, id) != DiplomacyStatus.Ally);
                if (stranger > 0) return (false, $"Your alliance needs an Ally treaty with [{store.Alliances[stranger].Tag}].");
                seat.Status = DawnCoalitionMemberStatus.Active;
                seat.AcceptedUtc = DateTime.UtcNow;
                if (coalition.Seats.Count(s => s.Status == DawnCoalitionMemberStatus.Active) >= Settings.MinAlliances) coalition.Status = DawnCoalitionStatus.Active;
                return (true, $"Joined the Dawn Coalition \"{coalition.Name}\".");
            }));

        routes.MapPost("/api/darkrealm/coalition/leave", (LeaveDawnCoalitionRequest req, HttpContext ctx, PlayerStore store) =>
            Act(ctx.SessionPlayer(), store, req.CoalitionId, DawnCoalitionMemberStatus.Active, true, (coalition, alliance) =>
            {
                coalition.Seat(alliance.Id)!.Status = DawnCoalitionMemberStatus.Left;
                return (true, DissolveIfTooFew(coalition) + $"Your alliance left \"{coalition.Name}\".");
            }));

        routes.MapPost("/api/darkrealm/coalition/claim-milestone", (ClaimCoalitionMilestoneRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            return Act(player, store, req.CoalitionId, DawnCoalitionMemberStatus.Active, false, (coalition, _) =>
            {
                var milestone = Milestones(coalition, player.Id).FirstOrDefault(m => m.ThresholdPercent == req.ThresholdPercent);
                if (milestone == null) return (false, "There is no such milestone.");
                if (milestone.IsClaimedByPlayer) return (false, $"You have already claimed the {milestone.ThresholdPercent}% chest.");
                if (!milestone.IsReached) return (false, $"Coalition Breach Progress has not reached {milestone.ThresholdPercent}% yet.");
                if (!milestone.CanClaim) return (false, "Only contributors of Breach Progress may claim coalition milestones.");
                if (!coalition.ClaimedByPlayer.TryGetValue(player.Id, out var claimed)) coalition.ClaimedByPlayer[player.Id] = claimed = new HashSet<int>();
                claimed.Add(milestone.ThresholdPercent);
                return (true, $"Claimed the {milestone.ThresholdPercent}% Coalition Milestone Chest.");
            });
        });

        return app;
    }

    /// <summary>
    /// Runs <paramref name="change"/> on the coalition where the player's alliance holds a seat of
    /// <paramref name="seat"/> status (with the King's ManageDawnCoalition when <paramref name="managing"/>);
    /// the change answers whether it was done and the message shown.
    /// </summary>
    private static IResult Act(Player player, PlayerStore store, int coalitionId, DawnCoalitionMemberStatus seat, bool managing, Func<DawnCoalition, Alliance, (bool Done, string Message)> change)
    {
        var (alliance, _, refusal) = AllianceRoutes.Member(store, player, managing ? AllianceAction.ManageDawnCoalition : null);
        if (refusal != null) return Refuse(AllianceRoutes.Reason(refusal).Message);
        lock (store.DawnCoalitions)
        {
            var coalition = store.DawnCoalitions.FirstOrDefault(c => c.Id == coalitionId && c.Status != DawnCoalitionStatus.Dissolved);
            if (coalition == null || coalition.Seat(alliance!.Id)?.Status != seat) return Refuse("That Dawn Coalition is not open to your alliance.");
            var (done, message) = change(coalition, alliance);
            if (!done) return Refuse(message);
            return Results.Ok(new DawnCoalitionActionResponse(true, "", message, Dto(store, coalition, player)));
        }
    }

    private static string DissolveIfTooFew(DawnCoalition coalition)
    {
        if (coalition.SeatedIds.Count >= Settings.MinAlliances) return string.Empty;
        coalition.Status = DawnCoalitionStatus.Dissolved;
        return "The coalition dissolved. ";
    }

    /// <summary>Why these alliances may not stand in one coalition of <paramref name="size"/> alliances, or null.</summary>
    private static string? Unfit(PlayerStore store, List<int> allianceIds, Alliance host, int size)
    {
        foreach (int id in allianceIds)
            if (!store.Alliances.ContainsKey(id)) return "Choose another alliance.";
        for (int i = 0; i < allianceIds.Count; i++)
            for (int j = i + 1; j < allianceIds.Count; j++)
                if (AllianceDiplomacyRoutes.StatusBetween(store, allianceIds[i], allianceIds[j]) != DiplomacyStatus.Ally)
                    return $"[{store.Alliances[allianceIds[i]].Tag}] and [{store.Alliances[allianceIds[j]].Tag}] need a mutual Ally treaty.";
        int embassy = EmbassyLevel(host);
        int capacity = Math.Min(Settings.MaxAlliances, CapitalRules.GetEmbassyMaxCoalitionSize(embassy));
        if (size > capacity)
            return embassy < 1 ? "Build an Embassy in your Alliance Capital first."
                : $"Your Embassy (Lv.{embassy}) holds a coalition of {capacity} alliances.";
        return null;
    }

    private static int EmbassyLevel(Alliance alliance) => alliance.Read(CapitalRoutes.EmbassyLevel);

    /// <summary>The coalition the alliance is an active member of, or null (callers hold the list's lock).</summary>
    private static DawnCoalition? ActiveOf(PlayerStore store, int allianceId) =>
        store.DawnCoalitions.FirstOrDefault(c => c.Status != DawnCoalitionStatus.Dissolved && c.Seat(allianceId)?.Status == DawnCoalitionMemberStatus.Active);

    private static double TotalBreach(DawnCoalition c) => c.BreachByPlayer.Values.Sum();

    private static List<DawnCoalitionMilestoneStateDto> Milestones(DawnCoalition c, int playerId)
    {
        double percent = TotalBreach(c) / TargetBreachProgress * 100;
        var claimed = c.ClaimedByPlayer.GetValueOrDefault(playerId) ?? new HashSet<int>();
        bool contributor = c.BreachByPlayer.GetValueOrDefault(playerId) > 0;
        return MilestoneThresholds.Select(t => new DawnCoalitionMilestoneStateDto(t, percent >= t,
            claimed.Contains(t), c.Status == DawnCoalitionStatus.Active && percent >= t && contributor && !claimed.Contains(t),
            $"Coalition chest at {t:N0}% ({t / 100.0 * TargetBreachProgress:N0} Breach Progress)")).ToList();
    }

    private static DawnCoalitionDto Dto(PlayerStore store, DawnCoalition c, Player player)
    {
        var seats = c.Seats.Where(s => s.Status != DawnCoalitionMemberStatus.Left && store.Alliances.ContainsKey(s.AllianceId)).ToList();
        var members = seats.Select(s => store.Alliances[s.AllianceId].Read(a => new DawnCoalitionMemberDto(a.Id, a.Tag, a.Name, CapitalRoutes.EmbassyLevel(a),
            a.ActiveTier, s.Status, c.BreachByPlayer.Where(b => a.Member(b.Key) != null).Sum(b => b.Value), s.AcceptedUtc))).ToList();
        var active = members.Where(m => m.Status == DawnCoalitionMemberStatus.Active).ToList();
        bool underdog = active.Count >= Settings.MinAlliances && active.All(m => (int)m.CurrentThreatTier <= Settings.UnderdogMaxThreatTier);
        double total = TotalBreach(c);
        return new DawnCoalitionDto(c.Id, c.Name, c.Status, total, TargetBreachProgress, Math.Min(100, total / TargetBreachProgress * 100), underdog,
            Settings.UnderdogBreachProgressBonusPercent, members, Milestones(c, player.Id), c.CreatedUtc, c.FounderAllianceId);
    }

    private static IResult Refuse(string message) =>
        Results.Json(new DawnCoalitionActionResponse(false, "COALITION_REFUSED", message, null), statusCode: StatusCodes.Status400BadRequest);
}
