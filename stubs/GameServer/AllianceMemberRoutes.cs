// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

public sealed partial class Player
{
    /// <summary>When the player last used the alliance routes (login reads the alliance).</summary>
    public DateTime LastActiveUtc { get; set; } = DateTime.UtcNow;
}

public sealed partial class Alliance
{
    /// <summary>Kicks per actor and day, for the daily kick limit.</summary>
    public Dictionary<(int ActorId, DateOnly Day), int> Kicks { get; } = new();
    /// <summary>When each player last declined this alliance's invite.</summary>
    public Dictionary<int, DateTime> InviteDeclinedUtc { get; } = new();
    /// <summary>Succession ballots: voter → candidate.</summary>
    public Dictionary<int, (int CandidateId, DateTime VotedUtc)> SuccessionVotes { get; } = new();
    public bool AutoKickInactiveSquires { get; set; }
}

/// <summary>
/// Members, ranks, roles and kicks, the crown, applications and invitations, the activity log,
/// succession and inactivity.
/// </summary>
public static class AllianceMemberRoutes
{
    public const int InviteDays = 3;
    public const int DeclineCooldownHours = 24;
    public const int CrownOfferHours = 24;
    public const int SuccessionVoteDays = 7;
    public const int AutoSuccessionDays = 14;
    public const int InactiveSquireDays = 14;

    public static RouteGroupBuilder MapAllianceMemberRoutes(this RouteGroupBuilder routes)
    {
        routes.MapGet("/api/alliance/members", (HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, _, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer());
            if (refusal != null) return Results.Ok(new List<MemberDto>());
            return Results.Ok(alliance!.Read(a => a.Members.Select(m => Roster(store, m)).ToList()));
        });

        routes.MapPost("/api/alliance/members/rank", async (ChangeMemberRankRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var target = alliance!.Read(a => a.Member(req.TargetPlayerId));
            if (target == null) return AllianceRoutes.Refuse("NOT_MEMBER", "That player is not in your alliance.");
            var action = req.NewRank > target.Rank ? AllianceAction.PromoteMember : AllianceAction.DemoteMember;
            (_, _, refusal) = AllianceRoutes.Member(store, player, action, target.Rank);
            if (refusal != null) return refusal;
            if (req.NewRank == target.Rank || req.NewRank < AllianceRank.Squire || req.NewRank >= me!.Rank)
                return AllianceRoutes.Refuse("INVALID_RANK", "You can only set a rank below your own.");
            int cap = AllianceLevelTable.GetRankCap(alliance.Level, req.NewRank);
            if (alliance.Read(a => a.Members.Count(m => m.Rank == req.NewRank)) >= cap)
                return AllianceRoutes.Refuse("RANK_FULL", $"All {cap} {AllianceDisplayNames.GetRankName(req.NewRank)} slots are taken at alliance level {alliance.Level}.");
            var targetPlayer = store.FindPlayer(req.TargetPlayerId);
            string verb = action == AllianceAction.PromoteMember ? "promoted" : "demoted";
            alliance.Update(a =>
            {
                target.Rank = req.NewRank;
                a.Log("Rank", action == AllianceAction.PromoteMember ? "member.promoted" : "member.demoted", player, targetPlayer,
                    $"{player.Username} {verb} {targetPlayer?.Username} to {AllianceDisplayNames.GetRankName(req.NewRank)}.");
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return AllianceRoutes.Done(store, alliance, player, $"{targetPlayer?.Username} is now {AllianceDisplayNames.GetRankName(req.NewRank)}.");
        });

        routes.MapPost("/api/alliance/members/roles", async (AssignMemberRolesRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, target, targetPlayer, refusal) = Target(store, player, req.TargetPlayerId, AllianceAction.AssignRole);
            if (refusal != null) return refusal;
            alliance!.Update(a =>
            {
                target!.Roles = req.Roles;
                a.Log("Rank", "member.roles", player, targetPlayer, $"{player.Username} set the roles of {targetPlayer?.Username}: {(req.Roles == AllianceRole.None ? "none" : req.Roles.ToString())}.");
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return AllianceRoutes.Done(store, alliance, player, $"Roles of {targetPlayer?.Username} saved.");
        });

        routes.MapPost("/api/alliance/members/{targetPlayerId:int}/permissions", async (int targetPlayerId, SetMemberPermissionsRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, target, targetPlayer, refusal) = Target(store, player, targetPlayerId, AllianceAction.AssignRole);
            if (refusal != null) return refusal;
            alliance!.Update(a =>
            {
                target!.PermissionFlags = req.PermissionFlags;
                a.Log("Rank", "member.permissions", player, targetPlayer, $"{player.Username} set the permissions of {targetPlayer?.Username}.");
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return AllianceRoutes.Done(store, alliance, player, $"Permissions of {targetPlayer?.Username} saved.");
        });

        routes.MapPost("/api/alliance/members/kick", async (KickMemberRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, target, targetPlayer, refusal) = Target(store, player, req.TargetPlayerId, AllianceAction.KickMember);
            if (refusal != null) return refusal;
            var me = alliance!.Read(a => a.Member(player.Id))!;
            var today = (player.Id, DateOnly.FromDateTime(DateTime.UtcNow));
            int limit = AlliancePermissions.GetDailyKickLimit(me.Rank);
            if (alliance.Read(a => a.Kicks.GetValueOrDefault(today)) >= limit)
                return AllianceRoutes.Refuse("KICK_LIMIT", $"You have used all {limit} kicks for today.");
            string reason = string.IsNullOrWhiteSpace(req.Reason) ? "" : $" Reason: {req.Reason.Trim()}";
            alliance.Update(a =>
            {
                a.Kicks[today] = a.Kicks.GetValueOrDefault(today) + 1;
                a.Log("Membership", "member.kicked", player, targetPlayer, $"{player.Username} removed {targetPlayer?.Username} from the alliance.{reason}");
            });
            await RemoveMemberAsync(store, hub, alliance, target!);
            return AllianceRoutes.Done(store, alliance, player, $"{targetPlayer?.Username} was removed from the alliance.");
        });

        routes.MapPost("/api/alliance/transfer-crown", async (TransferCrownRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, target, targetPlayer, refusal) = Target(store, player, req.TargetPlayerId, AllianceAction.TransferCrown);
            if (refusal != null) return refusal;
            if (target!.Rank != AllianceRank.Marshal) return AllianceRoutes.Refuse("NOT_MARSHAL", "The crown can only be offered to a Marshal.");
            alliance!.Update(a =>
            {
                a.PendingCrownTargetPlayerId = target.PlayerId;
                a.PendingCrownExpiresUtc = DateTime.UtcNow.AddHours(CrownOfferHours);
                a.Log("Rank", "crown.offered", player, targetPlayer, $"{player.Username} offered the crown to {targetPlayer?.Username}.", leadershipOnly: true);
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return AllianceRoutes.Done(store, alliance, player, $"The crown is offered to {targetPlayer?.Username} for {CrownOfferHours}h.");
        });

        routes.MapPost("/api/alliance/transfer-crown/respond", async (RespondCrownTransferRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            bool offered = alliance!.Read(a => a.PendingCrownTargetPlayerId == player.Id && a.PendingCrownExpiresUtc > DateTime.UtcNow);
            if (!offered) return AllianceRoutes.Refuse("NO_OFFER", "No crown offer is waiting for you.");
            alliance.Update(a =>
            {
                if (req.Accept)
                {
                    a.King.Rank = AllianceRank.Marshal;
                    me!.Rank = AllianceRank.King;
                    a.SuccessionVotes.Clear();
                }
                a.PendingCrownTargetPlayerId = null;
                a.PendingCrownExpiresUtc = null;
                a.Log("Rank", req.Accept ? "crown.accepted" : "crown.declined", player, null,
                    req.Accept ? $"{player.Username} accepted the crown and is now King." : $"{player.Username} declined the crown.");
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return AllianceRoutes.Done(store, alliance, player, req.Accept ? "You are now the King." : "You declined the crown.");
        });

        routes.MapGet("/api/alliance/applications", (HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, _, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer(), AllianceAction.AcceptApplication);
            if (refusal != null) return Results.Ok(new List<AllianceApplicationDto>());
            lock (store.AllianceApplications)
                return Results.Ok(store.AllianceApplications.Where(x => x.AllianceId == alliance!.Id && x.Status == 0 && x.ExpiresUtc > DateTime.UtcNow).ToList());
        });

        routes.MapPost("/api/alliance/applications/review", async (ReviewApplicationRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, req.Accept ? AllianceAction.AcceptApplication : AllianceAction.DeclineApplication);
            if (refusal != null) return refusal;
            AllianceApplicationDto? application;
            lock (store.AllianceApplications)
                application = store.AllianceApplications.FirstOrDefault(x => x.Id == req.ApplicationId && x.AllianceId == alliance!.Id && x.Status == 0);
            if (application == null) return AllianceRoutes.Refuse("NOT_FOUND", "That application is no longer open.");
            var applicant = store.FindPlayer(application.PlayerId)!;
            if (req.Accept)
            {
                var joinRefusal = AllianceRoutes.JoinRefusal(store, alliance!, applicant);
                if (joinRefusal != null) return joinRefusal;
                alliance!.Update(a =>
                {
                    a.Members.Add(new AllianceMembership { PlayerId = applicant.Id });
                    a.Log("Membership", "application.accepted", player, applicant, $"{player.Username} accepted {applicant.Username}'s application.");
                });
                await AllianceRoutes.JoinedAsync(store, hub, alliance, applicant);
                return AllianceRoutes.Done(store, alliance, player, $"{applicant.Username} joined the alliance.");
            }
            lock (store.AllianceApplications)
            {
                int index = store.AllianceApplications.IndexOf(application);
                store.AllianceApplications[index] = application with { Status = 2 };
            }
            alliance!.Update(a => a.Log("Membership", "application.rejected", player, applicant, $"{player.Username} rejected {applicant.Username}'s application."));
            await hub.SendAsync(applicant.Id, "alliance.member", "{}");
            return AllianceRoutes.Done(store, alliance, player, $"{applicant.Username}'s application was rejected.");
        });

        routes.MapGet("/api/alliance/invite-candidates", (string? sort, int? page, int? pageSize, string? query, HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, _, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer(), AllianceAction.InviteMember);
            if (refusal != null) return refusal;
            int size = Math.Clamp(pageSize ?? 20, 5, 50), number = Math.Max(1, page ?? 1);
            var now = DateTime.UtcNow;
            var pending = PendingInvites(store, alliance!.Id);
            var candidates = store.Players.Where(p => store.AllianceOf(p.Id) == null)
                .Where(p => string.IsNullOrWhiteSpace(query) || p.Username.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(p =>
                {
                    var (power, castle, lastActive) = p.Read(x => (AllianceRoutes.Power(x), AllianceRoutes.CastleLevel(x), x.LastActiveUtc));
                    var invite = pending.FirstOrDefault(i => i.TargetPlayerId == p.Id);
                    var declined = alliance.Read(a => a.InviteDeclinedUtc.TryGetValue(p.Id, out var at) ? at : (DateTime?)null);
                    int cooldown = declined == null ? 0 : Math.Max(0, (int)Math.Ceiling((declined.Value.AddHours(DeclineCooldownHours) - now).TotalMinutes));
                    int minutesAgo = (int)(now - lastActive).TotalMinutes;
                    return new InviteCandidateDto(p.Id, p.Username, power, castle, minutesAgo < 5, minutesAgo, invite != null,
                        invite == null ? 0 : (int)(invite.ExpiresUtc - now).TotalMinutes, cooldown);
                });
            var sorted = (sort == "active" ? candidates.OrderBy(c => c.LastActiveMinutesAgo) : candidates.OrderByDescending(c => c.Power)).ToList();
            return Results.Ok(new InviteCandidatePageDto(sorted.Skip((number - 1) * size).Take(size).ToList(), number, size, sorted.Count,
                pending.Count, MaxPendingInvites, DeclineCooldownHours));
        });

        routes.MapPost("/api/alliance/invite", async (InviteToAllianceRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.InviteMember);
            if (refusal != null) return refusal;
            var target = store.FindPlayer(req.TargetPlayerId);
            if (target == null) return AllianceRoutes.Refuse("NOT_FOUND", "That player does not exist.");
            if (store.AllianceOf(target.Id) != null) return AllianceRoutes.Refuse("ALREADY_IN_ALLIANCE", $"{target.Username} is already in an alliance.");
            var pending = PendingInvites(store, alliance!.Id);
            if (pending.Any(i => i.TargetPlayerId == target.Id)) return AllianceRoutes.Refuse("ALREADY_INVITED", $"{target.Username} is already invited.");
            if (pending.Count >= MaxPendingInvites) return AllianceRoutes.Refuse("INVITE_LIMIT", "Invite limit reached");
            if (alliance.Read(a => a.InviteDeclinedUtc.TryGetValue(target.Id, out var at) && at.AddHours(DeclineCooldownHours) > DateTime.UtcNow))
                return AllianceRoutes.Refuse("DECLINE_COOLDOWN", $"{target.Username} declined recently; try again later.");
            lock (store.AllianceInvites)
                store.AllianceInvites.Add(new AllianceInviteDto(store.NextAllianceInviteId(), alliance.Id, alliance.Name, alliance.Tag, player.Id, player.Username,
                    target.Id, target.Username, req.Message, 0, DateTime.UtcNow, DateTime.UtcNow.AddDays(InviteDays)));
            alliance.Update(a => a.Log("Membership", "invite.sent", player, target, $"{player.Username} invited {target.Username}."));
            await hub.SendAsync(target.Id, "alliance.member", "{}");
            return Results.Ok(new AllianceOpResponse(true, "", $"Invitation sent to {target.Username}.", alliance.Id));
        });

        routes.MapPost("/api/alliance/invites/respond", async (RespondToInviteRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            AllianceInviteDto? invite;
            lock (store.AllianceInvites)
                invite = store.AllianceInvites.FirstOrDefault(i => i.Id == req.InviteId && i.TargetPlayerId == player.Id && i.Status == 0 && i.ExpiresUtc > DateTime.UtcNow);
            if (invite == null || !store.Alliances.TryGetValue(invite.AllianceId, out var alliance))
                return AllianceRoutes.Refuse("NOT_FOUND", "That invitation is no longer open.");
            if (!req.Accept)
            {
                lock (store.AllianceInvites)
                    store.AllianceInvites[store.AllianceInvites.IndexOf(invite)] = invite with { Status = 2 };
                alliance.Update(a =>
                {
                    a.InviteDeclinedUtc[player.Id] = DateTime.UtcNow;
                    a.Log("Membership", "invite.declined", player, null, $"{player.Username} declined the invitation.");
                });
                await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
                return Results.Ok(new AllianceOpResponse(true, "", $"You declined the invitation from [{alliance.Tag}] {alliance.Name}."));
            }
            if (store.AllianceOf(player.Id) != null) return AllianceRoutes.Refuse("ALREADY_IN_ALLIANCE", "You are already in an alliance.");
            if (alliance.Read(a => a.Members.Count >= AllianceLevelTable.GetLevel(a.Level).BaseMemberCap)) return AllianceRoutes.Refuse("ALLIANCE_FULL", "This alliance is currently full.");
            alliance.Update(a =>
            {
                a.Members.Add(new AllianceMembership { PlayerId = player.Id });
                a.Log("Membership", "invite.accepted", player, null, $"{player.Username} accepted the invitation and joined.");
            });
            await AllianceRoutes.JoinedAsync(store, hub, alliance, player);
            return AllianceRoutes.Done(store, alliance, player, $"You joined [{alliance.Tag}] {alliance.Name}.");
        });

        routes.MapGet("/api/alliance/logs", (int? limit, string? category, HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, me, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer());
            if (refusal != null) return Results.Ok(new List<AllianceLogDto>());
            bool leadership = AlliancePermissions.Can(me!.Rank, me.Roles, AllianceAction.ViewLeadershipLogs);
            return Results.Ok(alliance!.Read(a => a.Logs.AsEnumerable().Reverse()
                .Where(l => leadership || !l.IsLeadershipOnly)
                .Where(l => string.IsNullOrWhiteSpace(category) || string.Equals(l.Category, category, StringComparison.OrdinalIgnoreCase))
                .Take(Math.Max(1, limit ?? 100)).ToList()));
        });

        routes.MapMemberRead("/api/alliance/succession", (store, alliance, player) => Succession(store, alliance, player));

        routes.MapPost("/api/alliance/succession/vote", async (CastSuccessionVoteRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.VoteSuccession);
            if (refusal != null) return SuccessionRefusal(refusal);
            var overview = Succession(store, alliance!, player);
            if (!overview.IsSuccessionVoteOpen && !overview.IsAutoSuccessionDue)
                return Results.Json(new AllianceSuccessionOpResponse(false, "VOTE_CLOSED", $"The succession poll opens when the King is offline {SuccessionVoteDays}+ days."), statusCode: StatusCodes.Status400BadRequest);
            if (overview.Candidates.All(c => c.PlayerId != req.CandidatePlayerId))
                return Results.Json(new AllianceSuccessionOpResponse(false, "NOT_CANDIDATE", "Only a Marshal can be voted for."), statusCode: StatusCodes.Status400BadRequest);
            var candidate = store.FindPlayer(req.CandidatePlayerId)!;
            bool crowned = false;
            alliance!.Update(a =>
            {
                a.SuccessionVotes[player.Id] = (req.CandidatePlayerId, DateTime.UtcNow);
                a.Log("Rank", "succession.vote", player, candidate, $"{player.Username} voted for {candidate.Username} as the next King.", leadershipOnly: true);
                if (a.SuccessionVotes.Values.Count(v => v.CandidateId == req.CandidatePlayerId) >= overview.VotesNeededForMajority)
                {
                    a.King.Rank = AllianceRank.Marshal;
                    a.Member(candidate.Id)!.Rank = AllianceRank.King;
                    a.SuccessionVotes.Clear();
                    a.Log("Rank", "succession.crowned", null, candidate, $"{candidate.Username} was crowned King by the Marshals' vote.");
                    crowned = true;
                }
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return Results.Ok(new AllianceSuccessionOpResponse(true, "", crowned ? $"{candidate.Username} is now King." : $"Your vote for {candidate.Username} is cast.",
                crowned, crowned ? candidate.Id : null, crowned ? candidate.Username : null, Succession(store, alliance, player)));
        });

        routes.MapPost("/api/alliance/activity/autokick", async (SetAutoKickInactiveSquiresRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.EditSettings);
            if (refusal != null) return SuccessionRefusal(refusal);
            alliance!.Update(a =>
            {
                a.AutoKickInactiveSquires = req.Enabled;
                a.Log("Settings", "autokick", player, null, $"{player.Username} turned auto-kick of inactive Squires {(req.Enabled ? "on" : "off")}.");
            });
            if (req.Enabled)
                foreach (var squire in InactiveSquires(store, alliance))
                {
                    alliance.Update(a => a.Log("Membership", "member.autokicked", null, store.FindPlayer(squire.PlayerId), $"{store.FindPlayer(squire.PlayerId)?.Username} was removed after {InactiveSquireDays}+ days inactive."));
                    await RemoveMemberAsync(store, hub, alliance, squire);
                }
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return Results.Ok(new AllianceSuccessionOpResponse(true, "", $"Auto-kick of inactive Squires is {(req.Enabled ? "on" : "off")}.", Overview: Succession(store, alliance, player)));
        });

        return routes;
    }

    private static int MaxPendingInvites => AlliancePermissions.GetRule(AllianceAction.InviteMember).DailyLimitForMarshal;

    private static MemberDto Roster(PlayerStore store, AllianceMembership m)
    {
        var p = store.FindPlayer(m.PlayerId)!;
        var (name, power, castle, lastActive, x, y) = p.Read(s => (s.Username, AllianceRoutes.Power(s), AllianceRoutes.CastleLevel(s), s.LastActiveUtc, s.State.City.WorldX, s.State.City.WorldY));
        var idle = DateTime.UtcNow - lastActive;
        var bucket = idle.TotalMinutes < 5 ? ActivityBucket.Online : idle.TotalDays < 1 ? ActivityBucket.ActiveToday : idle.TotalDays < 3 ? ActivityBucket.ActiveThisWeek
            : idle.TotalDays < 7 ? ActivityBucket.Inactive3Days : idle.TotalDays < 14 ? ActivityBucket.Inactive7Days : ActivityBucket.Inactive14Days;
        return new MemberDto(m.PlayerId, name, m.Rank, m.Roles, null, power, castle, 0, 0, bucket, lastActive, m.JoinedAt, (int)x, (int)y, m.PermissionFlags);
    }

    /// <summary>The session player's alliance, the other member acted on, and the refusal when the rank lacks the action on that member.</summary>
    private static (Alliance? Alliance, AllianceMembership? Target, Player? TargetPlayer, IResult? Refusal) Target(PlayerStore store, Player player, int targetPlayerId, AllianceAction action)
    {
        var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
        if (refusal != null) return (null, null, null, refusal);
        var target = alliance!.Read(a => a.Member(targetPlayerId));
        if (target == null || targetPlayerId == player.Id) return (null, null, null, AllianceRoutes.Refuse("NOT_MEMBER", "Choose another member of your alliance."));
        (_, _, refusal) = AllianceRoutes.Member(store, player, action, target.Rank);
        return (alliance, target, store.FindPlayer(targetPlayerId), refusal);
    }

    private static List<AllianceInviteDto> PendingInvites(PlayerStore store, int allianceId)
    {
        lock (store.AllianceInvites)
            return store.AllianceInvites.Where(i => i.AllianceId == allianceId && i.Status == 0 && i.ExpiresUtc > DateTime.UtcNow).ToList();
    }

    /// <summary>Takes the member out, clears the alliance from the player's state and tells both sides.</summary>
    public static async Task RemoveMemberAsync(PlayerStore store, WsHub hub, Alliance alliance, AllianceMembership member)
    {
        alliance.Update(a =>
        {
            a.Members.Remove(member);
            a.SuccessionVotes.Remove(member.PlayerId);
        });
        var player = store.FindPlayer(member.PlayerId);
        if (player != null)
        {
            player.Update(p => p.State.Player.AllianceId = null);
            await hub.SendAsync(player.Id, "alliance.member", "{}");
            await hub.PushStateAsync(player);
        }
        await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
    }

    private static List<AllianceMembership> InactiveSquires(PlayerStore store, Alliance alliance) =>
        alliance.Read(a => a.Members.Where(m => m.Rank == AllianceRank.Squire
            && (DateTime.UtcNow - (store.FindPlayer(m.PlayerId)?.Read(p => p.LastActiveUtc) ?? DateTime.UtcNow)).TotalDays >= InactiveSquireDays).ToList());

    private static IResult SuccessionRefusal(IResult refusal)
    {
        var (errorCode, message) = AllianceRoutes.Reason(refusal);
        return Results.Json(new AllianceSuccessionOpResponse(false, errorCode, message), statusCode: StatusCodes.Status400BadRequest);
    }

    private static AllianceSuccessionAndActivityOverviewDto Succession(PlayerStore store, Alliance alliance, Player player)
    {
        var now = DateTime.UtcNow;
        var king = alliance.Read(a => a.King);
        var kingPlayer = store.FindPlayer(king.PlayerId)!;
        var kingLastActive = kingPlayer.Read(p => p.LastActiveUtc);
        double offlineDays = (now - kingLastActive).TotalDays;
        var me = alliance.Read(a => a.Member(player.Id))!;
        var inactiveSquires = InactiveSquires(store, alliance).Count;
        return alliance.Read(a =>
        {
            var marshals = a.Members.Where(m => m.Rank == AllianceRank.Marshal).ToList();
            int majority = marshals.Count / 2 + 1;
            bool open = offlineDays >= SuccessionVoteDays;
            bool canVote = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.VoteSuccession) && open;
            string? deny = canVote ? null : open ? AlliancePermissions.DenyReason(me.Rank, me.Roles, AllianceAction.VoteSuccession)
                : $"The succession poll opens when the King is offline {SuccessionVoteDays}+ days.";
            var candidates = marshals.Select(m => new AllianceSuccessionCandidateDto(m.PlayerId, store.FindPlayer(m.PlayerId)!.Username, m.Rank, m.Honor, 0,
                a.SuccessionVotes.Values.Count(v => v.CandidateId == m.PlayerId), store.FindPlayer(m.PlayerId)!.Read(p => p.LastActiveUtc))).ToList();
            var votes = a.SuccessionVotes.Select(v => new AllianceSuccessionVoteDto(v.Key, store.FindPlayer(v.Key)?.Username ?? "", v.Value.CandidateId, store.FindPlayer(v.Value.CandidateId)?.Username ?? "", v.Value.VotedUtc)).ToList();
            var activity = Enumerable.Range(0, 30).Select(back => DateOnly.FromDateTime(now.AddDays(-29 + back))).Select(day => new AllianceDailyActivityPointDto(
                day.ToString("yyyy-MM-dd"), 0, 0,
                a.Logs.Count(l => l.Category == "Help" && DateOnly.FromDateTime(l.CreatedUtc) == day),
                a.Members.Count(m => DateOnly.FromDateTime(store.FindPlayer(m.PlayerId)!.Read(p => p.LastActiveUtc)) == day))).ToList();
            return new AllianceSuccessionAndActivityOverviewDto(a.Id, king.PlayerId, kingPlayer.Username, kingLastActive, offlineDays, open,
                offlineDays >= AutoSuccessionDays, marshals.Count, majority, canVote, deny,
                a.SuccessionVotes.TryGetValue(player.Id, out var voted) ? voted.CandidateId : null, candidates, votes, a.AutoKickInactiveSquires,
                AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.EditSettings), inactiveSquires, activity);
        });
    }
}
