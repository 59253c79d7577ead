// A plain stand-in of the game's server, written for this project.
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    public string Description { get; set; } = string.Empty;
    public string Language { get; set; } = "English";
    public RecruitmentMode RecruitmentMode { get; set; }
    public int MinCastleLevel { get; set; }
    public long MinPower { get; set; }
    public string EmblemJson { get; set; } = string.Empty;
    public long Funds { get; set; }
    /// <summary>The level reached (AllianceLevelTable); XP added later never lowers it.</summary>
    public int Level { get; private set; } = AllianceLevelTable.MinLevel;
    /// <summary>The alliance's activity log, oldest first.</summary>
    public List<AllianceLogDto> Logs { get; } = new();

    /// <summary>The member the King offered the crown to, and until when the offer stands.</summary>
    public int? PendingCrownTargetPlayerId { get; set; }
    public DateTime? PendingCrownExpiresUtc { get; set; }

    public AllianceMembership King => Members.First(m => m.Rank == AllianceRank.King);

    /// <summary>Adds XP and grows the level by the shared level table.</summary>
    public void AddXp(long xp)
    {
        Xp += xp;
        Level = AllianceLevelTable.ResolveLevelFromXp(Xp, Level);
    }

    public void Log(string category, string actionKey, Player? actor, Player? target, string summary, bool leadershipOnly = false) =>
        Logs.Add(new AllianceLogDto(Logs.Count + 1, Id, category, actionKey, actor?.Id, actor?.Username,
            target?.Id, target?.Username, summary, leadershipOnly, DateTime.UtcNow));
}

public sealed partial class AllianceMembership
{
    /// <summary>AlliancePermissionFlags granted on top of the rank and roles.</summary>
    public int PermissionFlags { get; set; }
    public long Honor { get; set; }
}

public sealed partial class PlayerStore
{
    private int _nextAllianceApplicationId;
    private int _nextAllianceInviteId;

    /// <summary>Applications to alliances (status 0 pending, 1 accepted, 2 rejected, 3 cancelled).</summary>
    public List<AllianceApplicationDto> AllianceApplications { get; } = new();
    /// <summary>Invitations to alliances (status 0 pending, 1 accepted, 2 declined).</summary>
    public List<AllianceInviteDto> AllianceInvites { get; } = new();

    public int NextAllianceApplicationId() => Interlocked.Increment(ref _nextAllianceApplicationId);
    public int NextAllianceInviteId() => Interlocked.Increment(ref _nextAllianceInviteId);

    public Player? FindPlayer(int playerId) => Players.FirstOrDefault(p => p.Id == playerId);
}

/// <summary>
/// The alliances: the player's own (detail, hub), browsing, joining, applying and founding. The
/// member, help, rally, quest, territory, diplomacy, mail and chat routes live in the
/// Alliance*Routes files beside this one.
/// </summary>
public static class AllianceRoutes
{
    public const int FoundingGems = 500;
    public const int FoundingCastleLevel = 8;
    public const int MaxOpenApplications = 5;
    public const int ApplicationDays = 3;

    public static WebApplication MapAllianceRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();
        routes.AddEndpointFilter((ctx, next) =>
        {
            ctx.HttpContext.SessionPlayer().LastActiveUtc = DateTime.UtcNow;
            return next(ctx);
        });
        routes.MapAllianceMemberRoutes();
        routes.MapAllianceHelpRoutes();
        routes.MapAllianceMailRoutes();
        routes.MapAllianceQuestRoutes();
        routes.MapAllianceDiplomacyRoutes();
        routes.MapAllianceTerritoryRoutes();
        routes.MapAllianceRallyRoutes();

        routes.MapGet("/api/alliance", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var alliance = store.AllianceOf(player.Id);
            return alliance == null
                ? Results.Ok(new AllianceOpResponse(false, "NOT_IN_ALLIANCE", "You are not in an alliance."))
                : Results.Ok(new AllianceOpResponse(true, "", "", alliance.Id, Detail(store, alliance, player)));
        });

        routes.MapGet("/api/alliance/search", (string? query, string? language, bool? openOnly, PlayerStore store) =>
            Results.Ok(store.Alliances.Values.OrderBy(a => a.Id).Select(a => a.Read(x => Summary(store, x)))
                .Where(s => string.IsNullOrWhiteSpace(query)
                    || s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || s.Tag.Contains(query.Trim('[', ']'), StringComparison.OrdinalIgnoreCase))
                .Where(s => string.IsNullOrWhiteSpace(language) || string.Equals(s.Language, language, StringComparison.OrdinalIgnoreCase))
                .Where(s => openOnly != true || s.RecruitmentMode == RecruitmentMode.Open)
                .ToList()));

        routes.MapPost("/api/alliance/create", async (CreateAllianceRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            string name = req.Name?.Trim() ?? string.Empty, tag = req.Tag?.Trim().ToUpperInvariant() ?? string.Empty;
            if (store.AllianceOf(player.Id) != null) return Refuse("ALREADY_IN_ALLIANCE", "You are already in an alliance.");
            if (name.Length is < 3 or > 24) return Refuse("INVALID_NAME", "Alliance Name must be 3–24 characters.");
            if (tag.Length is < 3 or > 4 || !tag.All(char.IsAsciiLetterOrDigit)) return Refuse("INVALID_TAG", "Alliance Tag must be 3–4 letters or digits.");
            int castleLevel = player.Read(CastleLevel);
            if (castleLevel < FoundingCastleLevel) return Refuse("CASTLE_TOO_LOW", $"Requires Castle Level {FoundingCastleLevel} (your Castle is Level {castleLevel}).");
            if (req.UseRoyalCharterItem) return Refuse("NO_CHARTER", "You have no Royal Charter.");
            if (store.Alliances.Values.Any(a => string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase)))
                return Refuse("TAG_TAKEN", $"The tag [{tag}] is already taken.");
            if (store.Alliances.Values.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Refuse("NAME_TAKEN", $"The name {name} is already taken.");
            bool paid = player.Read(p =>
            {
                p.Settle();
                if (p.State.Resources.Diamonds < FoundingGems) return false;
                p.State.Resources.Diamonds -= FoundingGems;
                return true;
            });
            if (!paid) return Refuse("NOT_ENOUGH_GEMS", $"Requires {FoundingGems} Gems (you have {player.Read(p => p.State.Resources.Diamonds):N0} Gems) or a Royal Charter.");

            var alliance = store.CreateAlliance(player, name, tag);
            alliance.Update(a =>
            {
                a.Description = req.Description?.Trim() ?? string.Empty;
                a.Language = string.IsNullOrWhiteSpace(req.Language) ? "English" : req.Language;
                a.RecruitmentMode = req.RecruitmentMode;
                a.MinCastleLevel = req.MinCastleLevel;
                a.MinPower = req.MinPower;
                a.EmblemJson = req.EmblemJson ?? string.Empty;
                a.Log("Membership", "alliance.founded", player, null, $"{player.Username} founded [{tag}] {name}.");
            });
            await JoinedAsync(store, hub, alliance, player);
            return Done(store, alliance, player, $"[{tag}] {name} is founded. You are its King.");
        });

        routes.MapPost("/api/alliance/join", async (JoinAllianceRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, refusal) = Entering(store, player, req.AllianceId, RecruitmentMode.Open, "NOT_OPEN", "This alliance does not accept open joining.");
            if (refusal != null) return refusal;
            alliance!.Update(a =>
            {
                a.Members.Add(new AllianceMembership { PlayerId = player.Id });
                a.Log("Membership", "member.joined", player, null, $"{player.Username} joined the alliance.");
            });
            await JoinedAsync(store, hub, alliance, player);
            return Done(store, alliance, player, $"You joined [{alliance.Tag}] {alliance.Name}.");
        });

        routes.MapPost("/api/alliance/apply", async (ApplyToAllianceRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, refusal) = Entering(store, player, req.AllianceId, RecruitmentMode.ApplicationOnly, "NOT_REVIEWING", "This alliance does not take applications.");
            if (refusal != null) return refusal;
            lock (store.AllianceApplications)
            {
                var mine = store.AllianceApplications.Where(x => x.PlayerId == player.Id && x.Status == 0).ToList();
                if (mine.Any(x => x.AllianceId == alliance!.Id)) return Refuse("ALREADY_APPLIED", "You have already applied to this alliance.");
                if (mine.Count >= MaxOpenApplications) return Refuse("TOO_MANY_APPLICATIONS", $"You can have at most {MaxOpenApplications} open applications.");
                var (power, castle) = player.Read(p => (Power(p), CastleLevel(p)));
                store.AllianceApplications.Add(new AllianceApplicationDto(store.NextAllianceApplicationId(), alliance!.Id, alliance.Name, alliance.Tag,
                    player.Id, player.Username, power, castle, req.Message, 0, DateTime.UtcNow, DateTime.UtcNow.AddDays(ApplicationDays)));
            }
            alliance.Update(a => a.Log("Membership", "application.submitted", player, null, $"{player.Username} applied to join."));
            await PushMembersAsync(hub, alliance, "alliance.member");
            return Results.Ok(new AllianceOpResponse(true, "", $"Application sent to [{alliance.Tag}] {alliance.Name}.", alliance.Id));
        });

        routes.MapPost("/api/alliance/applications/cancel", (CancelApplicationRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            lock (store.AllianceApplications)
            {
                int index = store.AllianceApplications.FindIndex(x => x.Id == req.ApplicationId && x.PlayerId == player.Id && x.Status == 0);
                if (index < 0) return Refuse("NOT_FOUND", "That application is no longer open.");
                store.AllianceApplications[index] = store.AllianceApplications[index] with { Status = 3 };
            }
            return Results.Ok(new AllianceOpResponse(true, "", "Application withdrawn."));
        });

        routes.MapGet("/api/alliance/my-applications", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            lock (store.AllianceApplications)
                return Results.Ok(store.AllianceApplications.Where(x => x.PlayerId == player.Id && x.Status == 0 && x.ExpiresUtc > DateTime.UtcNow).ToList());
        });

        routes.MapGet("/api/alliance/my-invites", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            lock (store.AllianceInvites)
                return Results.Ok(store.AllianceInvites.Where(x => x.TargetPlayerId == player.Id && x.Status == 0 && x.ExpiresUtc > DateTime.UtcNow).ToList());
        });

        return app;
    }

    /// <summary>
    /// The alliance <paramref name="player"/> asks to enter, or the refusal shown: it is gone, it
    /// does not recruit by <paramref name="mode"/> (<paramref name="errorCode"/>, <paramref name="message"/>),
    /// or the player may not enter it now (<see cref="JoinRefusal"/>).
    /// </summary>
    private static (Alliance? Alliance, IResult? Refusal) Entering(PlayerStore store, Player player, int allianceId, RecruitmentMode mode, string errorCode, string message)
    {
        if (!store.Alliances.TryGetValue(allianceId, out var alliance)) return (null, Refuse("NOT_FOUND", "That alliance no longer exists."));
        if (alliance.RecruitmentMode != mode) return (alliance, Refuse(errorCode, message));
        return (alliance, JoinRefusal(store, alliance, player));
    }

    // ─── Shared by the Alliance*Routes files ─────────────────────────────────

    /// <summary>A refused alliance write, in the shape the client reads (its Message is shown).</summary>
    public static IResult Refuse(string errorCode, string message) =>
        Results.Json(new AllianceOpResponse(false, errorCode, message), statusCode: StatusCodes.Status400BadRequest);

    /// <summary>A done alliance write, carrying the player's alliance as it now stands.</summary>
    public static IResult Done(PlayerStore store, Alliance alliance, Player player, string message) =>
        Results.Ok(new AllianceOpResponse(true, "", message, alliance.Id, Detail(store, alliance, player)));

    /// <summary>
    /// Maps a read of the session player's alliance: what <paramref name="read"/> returns, or the
    /// refusal the client shows when the player is in no alliance.
    /// </summary>
    public static RouteHandlerBuilder MapMemberRead<T>(this RouteGroupBuilder routes, string pattern, Func<PlayerStore, Alliance, Player, T> read) =>
        routes.MapGet(pattern, (HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, _, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer());
            return refusal ?? Results.Ok(read(store, alliance!, ctx.SessionPlayer()));
        });

    /// <summary>
    /// The session player's alliance and membership, or the refusal the client shows when the
    /// player is in none or the rank and roles lack <paramref name="action"/> (AlliancePermissions).
    /// </summary>
    public static (Alliance? Alliance, AllianceMembership? Me, IResult? Refusal) Member(PlayerStore store, Player player, AllianceAction? action = null, AllianceRank? targetRank = null)
    {
        var alliance = store.AllianceOf(player.Id);
        if (alliance == null) return (null, null, Refuse("NOT_IN_ALLIANCE", "You are not in an alliance."));
        var me = alliance.Read(a => a.Member(player.Id))!;
        if (action is { } needed)
        {
            if (!AlliancePermissions.Can(me.Rank, me.Roles, needed, targetRank, me.PermissionFlags))
                return (alliance, me, Refuse("NO_PERMISSION", AlliancePermissions.DenyReason(me.Rank, me.Roles, needed, targetRank, me.PermissionFlags)!));
        }
        return (alliance, me, null);
    }

    /// <summary>The code and message of a refusal from <see cref="Member"/>, for routes that answer in another response shape.</summary>
    public static (string ErrorCode, string Message) Reason(IResult refusal) =>
        refusal is IValueHttpResult { Value: AllianceOpResponse op } ? (op.ErrorCode, op.Message) : ("NOT_IN_ALLIANCE", "You are not in an alliance.");

    public static int CastleLevel(Player p) => CityRoutes.CastleLevel(p.State);

    /// <summary>A player's power as the roster shows it: the troops the player holds.</summary>
    public static long Power(Player p) => p.State.TroopCounts.Values.Sum(n => (long)n);

    public static AllianceSummaryDto Summary(PlayerStore store, Alliance a)
    {
        var king = store.FindPlayer(a.King.PlayerId);
        var spec = AllianceLevelTable.GetLevel(a.Level);
        long power = a.Members.Sum(m => store.FindPlayer(m.PlayerId)?.Read(Power) ?? 0);
        return new AllianceSummaryDto(a.Id, a.Name, a.Tag, a.EmblemJson, a.Level, a.Members.Count, spec.BaseMemberCap, power,
            a.Language, a.RecruitmentMode, a.MinCastleLevel, a.MinPower, a.King.PlayerId, king?.Username ?? string.Empty, a.Description);
    }

    /// <summary>The alliance as <paramref name="player"/> sees it in the hub.</summary>
    public static AllianceDetailDto Detail(PlayerStore store, Alliance alliance, Player player)
    {
        int pendingApplications;
        lock (store.AllianceApplications)
            pendingApplications = store.AllianceApplications.Count(x => x.AllianceId == alliance.Id && x.Status == 0 && x.ExpiresUtc > DateTime.UtcNow);
        return alliance.Read(a =>
        {
            var spec = AllianceLevelTable.GetLevel(a.Level);
            var me = a.Member(player.Id) ?? new AllianceMembership { PlayerId = player.Id };
            int pendingHelps = a.PendingHelpsFor(player.Id);
            var membership = new MyMembershipDto(a.Id, player.Id, me.Rank, me.Roles, null, me.JoinedAt, me.Honor, 0, 0,
                AlliancePermissions.GetAllowedActions(me.Rank, me.Roles, me.PermissionFlags), new List<ActiveSanctionDto>(),
                PendingHelpsCount: pendingHelps, PermissionFlags: me.PermissionFlags);
            return new AllianceDetailDto(Summary(store, a), a.Xp, AllianceLevelTable.GetNextLevelXpThreshold(a.Level), a.Funds, 0,
                spec.MaxMarshals, spec.MaxBannerets, membership, a.PinnedNoticesFor(player.Id), AllianceLevelTable.GetPerksForLevel(a.Level), UnreadNoticesCount: a.UnreadNoticesFor(player.Id),
                PendingApplicationsCount: AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.AcceptApplication, null, me.PermissionFlags) ? pendingApplications : 0,
                PendingCrownTargetPlayerId: a.PendingCrownTargetPlayerId, PendingCrownExpiresUtc: a.PendingCrownExpiresUtc);
        });
    }

    /// <summary>Why <paramref name="player"/> may not enter <paramref name="alliance"/> now, or null.</summary>
    public static IResult? JoinRefusal(PlayerStore store, Alliance alliance, Player player)
    {
        if (store.AllianceOf(player.Id) != null) return Refuse("ALREADY_IN_ALLIANCE", "You are already in an alliance.");
        var (castle, power) = player.Read(p => (CastleLevel(p), Power(p)));
        if (castle < alliance.MinCastleLevel) return Refuse("CASTLE_TOO_LOW", $"Requires Castle Level {alliance.MinCastleLevel} (yours is Level {castle}).");
        if (power < alliance.MinPower) return Refuse("POWER_TOO_LOW", $"Requires {alliance.MinPower:N0} Power (yours is {power:N0}).");
        if (alliance.Read(a => a.Members.Count >= AllianceLevelTable.GetLevel(a.Level).BaseMemberCap)) return Refuse("ALLIANCE_FULL", "This alliance is currently full.");
        return null;
    }

    /// <summary>
    /// After <paramref name="player"/> entered <paramref name="alliance"/>: the player's state names
    /// the alliance, its other open applications and invites lapse, and the members hear of it.
    /// </summary>
    public static async Task JoinedAsync(PlayerStore store, WsHub hub, Alliance alliance, Player player)
    {
        player.Update(p => p.State.Player.AllianceId = alliance.Id);
        lock (store.AllianceApplications)
            for (int i = 0; i < store.AllianceApplications.Count; i++)
                if (store.AllianceApplications[i].PlayerId == player.Id && store.AllianceApplications[i].Status == 0)
                    store.AllianceApplications[i] = store.AllianceApplications[i] with { Status = store.AllianceApplications[i].AllianceId == alliance.Id ? 1 : 3 };
        lock (store.AllianceInvites)
            for (int i = 0; i < store.AllianceInvites.Count; i++)
                if (store.AllianceInvites[i].TargetPlayerId == player.Id && store.AllianceInvites[i].Status == 0)
                    store.AllianceInvites[i] = store.AllianceInvites[i] with { Status = store.AllianceInvites[i].AllianceId == alliance.Id ? 1 : 2 };
        await PushMembersAsync(hub, alliance, "alliance.member");
        await hub.PushStateAsync(player);
    }

    /// <summary>Pushes <paramref name="action"/> to every member (the client then reads its alliance again).</summary>
    public static async Task PushMembersAsync(WsHub hub, Alliance alliance, string action, object? payload = null)
    {
        string json = JsonSerializer.Serialize(payload ?? new { allianceId = alliance.Id }, JsonSerializerOptions.Web);
        foreach (var id in alliance.Read(a => a.Members.Select(m => m.PlayerId).ToList()))
            await hub.SendAsync(id, action, json);
    }
}
