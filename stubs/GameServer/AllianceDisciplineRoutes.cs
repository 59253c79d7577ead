// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

/// <summary>One sanction on a member; a Marshal's heavy fine waits for the King (not active until confirmed).</summary>
public sealed class AllianceSanction
{
    public int Id { get; init; }
    public int TargetPlayerId { get; init; }
    public string TargetName { get; init; } = string.Empty;
    public int IssuerPlayerId { get; init; }
    public string IssuerName { get; init; } = string.Empty;
    public SanctionType Type { get; init; }
    public string ReasonCategory { get; init; } = "RuleViolation";
    public string Note { get; init; } = string.Empty;
    public int? DurationMinutes { get; set; }
    public int? PenaltyPercent { get; set; }
    public AllianceFeature RestrictedFeatures { get; init; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public bool AwaitingKing { get; set; }
    public bool Revoked { get; set; }
    /// <summary>Honor taken by a contribution penalty (given back when overturned).</summary>
    public long HonorTaken { get; set; }

    public DateTime? ExpiresUtc => DurationMinutes is { } minutes && Type is SanctionType.Mute or SanctionType.FeatureBan ? CreatedUtc.AddMinutes(minutes) : null;
    public bool IsActive(DateTime now) => !AwaitingKing && !Revoked && (ExpiresUtc == null || ExpiresUtc > now);
}

public sealed class AllianceAppeal
{
    public int Id { get; init; }
    public int SanctionId { get; init; }
    public int AppellantPlayerId { get; init; }
    public string Text { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public AppealOutcome Outcome { get; set; } = AppealOutcome.Pending;
    public int? ReviewerPlayerId { get; set; }
    public string? ReviewerName { get; set; }
    public string? ReviewerNote { get; set; }
    public DateTime? ReviewedUtc { get; set; }
}

public sealed partial class Alliance
{
    private int _nextSanctionId;
    private int _nextAppealId;

    public List<AllianceSanction> Sanctions { get; } = new();
    public List<AllianceAppeal> Appeals { get; } = new();

    public int NextSanctionId() => ++_nextSanctionId;
    public int NextAppealId() => ++_nextAppealId;

    /// <summary>Takes a contribution penalty's share of the member's week of contributions as Honor.</summary>
    public void ApplyPenalty(AllianceSanction sanction)
    {
        if (sanction.Type != SanctionType.ContributionPenalty || Member(sanction.TargetPlayerId) is not { } target) return;
        long week = target.Contributions.Where(c => c.At >= DateTime.UtcNow.AddDays(-7)).Sum(c => c.Honor);
        sanction.HonorTaken = Math.Min(target.Honor, Math.Max(0, week) * (sanction.PenaltyPercent ?? 0) / 100);
        target.Honor -= sanction.HonorTaken;
    }
}

/// <summary>
/// Alliance discipline by AlliancePermissions: sanctions within the rank hierarchy and the
/// rules' limits, the King's confirmation of a Marshal's heavy fine, appeals and their review.
/// </summary>
public static class AllianceDisciplineRoutes
{
    public const int WarningWindowDays = 30;
    public const int EscalationWarnings = 3;
    public const int MinPenaltyPercent = 10;
    public const int MaxAppealLength = 300;

    private static AllianceAction ActionFor(SanctionType type) => type switch
    {
        SanctionType.Warning => AllianceAction.IssueWarning,
        SanctionType.Mute => AllianceAction.IssueMute,
        SanctionType.ContributionPenalty => AllianceAction.IssueContributionPenalty,
        SanctionType.FeatureBan => AllianceAction.IssueFeatureBan,
        SanctionType.Demotion => AllianceAction.DemoteMember,
        _ => AllianceAction.KickMember,
    };

    public static WebApplication MapAllianceDisciplineRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapMemberRead("/api/alliance/discipline", (store, alliance, player) => Overview(store, alliance, player));

        routes.MapPost("/api/alliance/sanctions", async (IssueSanctionRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var target = store.FindPlayer(req.TargetPlayerId);
            var targetRank = target == null ? null : store.AllianceOf(player.Id)?.Read(a => a.Member(target.Id)?.Rank);
            if (targetRank == null) return Refuse("NOT_A_MEMBER", "Choose a member of your alliance.");
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player, ActionFor(req.SanctionType), targetRank);
            if (refusal != null) return refusal;
            if (string.IsNullOrWhiteSpace(req.Note)) return Refuse("NOTE_REQUIRED", "A reason note is required.");
            if (req.SanctionType == SanctionType.Mute && req.DurationMinutes > AlliancePermissions.GetMaxMuteDurationMinutes(me!.Rank))
                return Refuse("TOO_LONG", $"You can mute for at most {AlliancePermissions.GetMaxMuteDurationMinutes(me.Rank)} minutes.");
            if (req.SanctionType == SanctionType.FeatureBan && req.DurationMinutes > AlliancePermissions.MaxFeatureBanDays * 24 * 60)
                return Refuse("TOO_LONG", $"A feature ban lasts at most {AlliancePermissions.MaxFeatureBanDays} days.");
            if (req.SanctionType == SanctionType.ContributionPenalty && req.PenaltyPercent is not (>= MinPenaltyPercent and <= AlliancePermissions.MaxContributionPenaltyPct))
                return Refuse("INVALID_PENALTY", $"A contribution penalty is {MinPenaltyPercent}–{AlliancePermissions.MaxContributionPenaltyPct}%.");
            bool awaitingKing = req.SanctionType == SanctionType.ContributionPenalty && AlliancePermissions.RequiresKingConfirmationForPenalty(me!.Rank, req.PenaltyPercent!.Value);
            string message = alliance!.Read(a =>
            {
                var sanction = new AllianceSanction
                {
                    Id = a.NextSanctionId(), TargetPlayerId = target!.Id, TargetName = target.Username, IssuerPlayerId = player.Id, IssuerName = player.Username,
                    Type = req.SanctionType, ReasonCategory = req.ReasonCategory, Note = req.Note.Trim(), DurationMinutes = req.DurationMinutes,
                    PenaltyPercent = req.PenaltyPercent, RestrictedFeatures = req.RestrictedFeatures, AwaitingKing = awaitingKing,
                };
                a.Sanctions.Add(sanction);
                if (!awaitingKing) Enforce(a, sanction);
                a.Log("Discipline", "sanction.issued", player, target, $"{player.Username} issued a {req.SanctionType} to {target.Username}: {sanction.Note}");
                return awaitingKing ? $"The {req.PenaltyPercent}% fine on {target.Username} awaits the King's confirmation." : $"{req.SanctionType} issued to {target.Username}.";
            });
            if (req.SanctionType == SanctionType.Kick) target!.Update(p => p.State.Player.AllianceId = null);
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.sanction");
            return Results.Ok(new SanctionOpResponse(true, "", message, Overview(store, alliance, player)));
        });

        routes.MapPost("/api/alliance/sanctions/confirm", async (ConfirmSanctionRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.ConfirmMarshalDiscipline);
            if (refusal != null) return refusal;
            string? message = alliance!.Read(a =>
            {
                var s = a.Sanctions.FirstOrDefault(x => x.Id == req.SanctionId && x.AwaitingKing);
                if (s == null) return null;
                s.AwaitingKing = false;
                if (req.Confirm) a.ApplyPenalty(s);
                else s.Revoked = true;
                return req.Confirm ? $"Confirmed the {s.PenaltyPercent}% fine on {s.TargetName}." : $"Rejected the fine on {s.TargetName}.";
            });
            if (message == null) return Refuse("NOT_FOUND", "No such fine awaits your confirmation.");
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.sanction");
            return Results.Ok(new SanctionOpResponse(true, "", message, Overview(store, alliance, player)));
        });

        routes.MapPost("/api/alliance/sanctions/{sanctionId:int}/appeal", async (int sanctionId, SubmitSanctionAppealRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            string text = req.AppealText?.Trim() ?? string.Empty;
            if (text.Length == 0) return Refuse("TEXT_REQUIRED", "Explain why the sanction should be overturned.");
            if (text.Length > MaxAppealLength) return Refuse("TOO_LONG", $"An appeal is at most {MaxAppealLength} characters.");
            string? reason = alliance!.Read(a =>
            {
                var s = a.Sanctions.FirstOrDefault(x => x.Id == sanctionId && x.TargetPlayerId == player.Id);
                if (s == null || !s.IsActive(DateTime.UtcNow)) return "That sanction is no longer in force.";
                if (a.Appeals.Any(x => x.SanctionId == s.Id)) return "You have already appealed this sanction.";
                a.Appeals.Add(new AllianceAppeal { Id = a.NextAppealId(), SanctionId = s.Id, AppellantPlayerId = player.Id, Text = text });
                return null;
            });
            if (reason != null) return Refuse("APPEAL_REFUSED", reason);
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.sanction");
            return Results.Ok(new SanctionOpResponse(true, "", "Appeal submitted for review.", Overview(store, alliance, player)));
        });

        routes.MapPost("/api/alliance/appeals/{appealId:int}/review", async (int appealId, ReviewSanctionAppealRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var appellantRank = store.AllianceOf(player.Id)?.Read(a => a.Appeals.FirstOrDefault(x => x.Id == appealId) is { } ap ? a.Member(ap.AppellantPlayerId)?.Rank : null);
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.ReviewAppeal, appellantRank);
            if (refusal != null) return refusal;
            if (req.Outcome == AppealOutcome.Pending) return Refuse("INVALID_OUTCOME", "Choose an outcome for the appeal.");
            string? message = alliance!.Read(a =>
            {
                var appeal = a.Appeals.FirstOrDefault(x => x.Id == appealId && x.Outcome == AppealOutcome.Pending);
                var s = appeal == null ? null : a.Sanctions.FirstOrDefault(x => x.Id == appeal.SanctionId);
                if (appeal == null || s == null) return null;
                appeal.Outcome = req.Outcome;
                appeal.ReviewerPlayerId = player.Id;
                appeal.ReviewerName = player.Username;
                appeal.ReviewerNote = req.ReviewerNote;
                appeal.ReviewedUtc = DateTime.UtcNow;
                if (req.Outcome == AppealOutcome.Overturned)
                {
                    s.Revoked = true;
                    if (a.Member(s.TargetPlayerId) is { } target) target.Honor += s.HonorTaken;
                }
                else if (req.Outcome == AppealOutcome.Reduced)
                {
                    s.DurationMinutes = req.ReducedDurationMinutes ?? s.DurationMinutes;
                    s.PenaltyPercent = req.ReducedPenaltyPercent ?? s.PenaltyPercent;
                }
                return $"Appeal {req.Outcome.ToString().ToLowerInvariant()}: {s.Type} on {s.TargetName}.";
            });
            if (message == null) return Refuse("NOT_FOUND", "That appeal is no longer pending.");
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.sanction");
            return Results.Ok(new SanctionOpResponse(true, "", message, Overview(store, alliance, player)));
        });

        return app;
    }

    private static IResult Refuse(string code, string message) =>
        Results.Json(new SanctionOpResponse(false, code, message), statusCode: StatusCodes.Status400BadRequest);

    /// <summary>What a sanction does at once: a fine takes Honor, a demotion lowers the rank, a kick removes the member.</summary>
    private static void Enforce(Alliance a, AllianceSanction s)
    {
        a.ApplyPenalty(s);
        var target = a.Member(s.TargetPlayerId);
        if (target == null) return;
        if (s.Type == SanctionType.Demotion && target.Rank > AllianceRank.Squire) target.Rank--;
        if (s.Type == SanctionType.Kick) a.Members.Remove(target);
    }

    private static ActiveSanctionDto Dto(Alliance a, AllianceSanction s, DateTime now)
    {
        var appeal = a.Appeals.FirstOrDefault(x => x.SanctionId == s.Id);
        bool active = s.IsActive(now);
        return new ActiveSanctionDto(s.Id, a.Id, s.TargetPlayerId, s.TargetName, s.IssuerPlayerId, s.IssuerName, s.Type, s.ReasonCategory, s.Note,
            s.DurationMinutes, s.PenaltyPercent, s.RestrictedFeatures, s.CreatedUtc, s.ExpiresUtc, active, active && appeal == null, appeal?.Outcome);
    }

    private static SanctionAppealDto AppealDto(PlayerStore store, Alliance a, AllianceAppeal ap)
    {
        var s = a.Sanctions.First(x => x.Id == ap.SanctionId);
        return new SanctionAppealDto(ap.Id, a.Id, s.Id, s.Type, s.Note, s.IssuerPlayerId, s.IssuerName, ap.AppellantPlayerId,
            store.FindPlayer(ap.AppellantPlayerId)?.Username ?? "", ap.Text, ap.Outcome, ap.ReviewerPlayerId, ap.ReviewerName, ap.ReviewerNote, ap.CreatedUtc, ap.ReviewedUtc);
    }

    public static AllianceDisciplineOverviewDto Overview(PlayerStore store, Alliance alliance, Player player) => alliance.Read(a =>
    {
        var now = DateTime.UtcNow;
        var me = a.Member(player.Id)!;
        bool Can(AllianceAction action, AllianceRank? target = null) => AlliancePermissions.Can(me.Rank, me.Roles, action, target, me.PermissionFlags);
        int Warnings(int playerId) => a.Sanctions.Count(s => s.TargetPlayerId == playerId && s.Type == SanctionType.Warning && !s.Revoked && s.CreatedUtc > now.AddDays(-WarningWindowDays));
        bool manage = Can(AllianceAction.IssueWarning);
        return new AllianceDisciplineOverviewDto(a.Id, Warnings(player.Id),
            a.Sanctions.Where(s => s.TargetPlayerId == player.Id && s.IsActive(now)).Select(s => Dto(a, s, now)).ToList(),
            a.Appeals.Where(x => x.AppellantPlayerId == player.Id).Select(x => AppealDto(store, a, x)).ToList(),
            manage,
            manage ? a.Sanctions.Where(s => s.IsActive(now)).Select(s => Dto(a, s, now)).ToList() : new List<ActiveSanctionDto>(),
            a.Appeals.Where(x => x.Outcome == AppealOutcome.Pending && Can(AllianceAction.ReviewAppeal, a.Member(x.AppellantPlayerId)?.Rank)).Select(x => AppealDto(store, a, x)).ToList(),
            Can(AllianceAction.ConfirmMarshalDiscipline) ? a.Sanctions.Where(s => s.AwaitingKing).Select(s => Dto(a, s, now)).ToList() : new List<ActiveSanctionDto>(),
            manage ? a.Members.Where(m => Warnings(m.PlayerId) >= EscalationWarnings)
                .Select(m => new EscalationCandidateDto(m.PlayerId, store.FindPlayer(m.PlayerId)?.Username ?? "", m.Rank, Warnings(m.PlayerId))).ToList()
                : new List<EscalationCandidateDto>());
    });
}
