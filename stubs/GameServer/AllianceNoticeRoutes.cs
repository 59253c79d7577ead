// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

/// <summary>One notice (dispatch) on the alliance's board, with who read and acknowledged it.</summary>
public sealed class AllianceNotice
{
    public int Id { get; init; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string Category { get; set; } = "General";
    public bool IsPinned { get; set; }
    public bool MustAcknowledge { get; set; }
    public int AuthorPlayerId { get; init; }
    public string AuthorName { get; init; } = string.Empty;
    public AllianceRank AuthorRank { get; init; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime? EditedUtc { get; set; }
    public string? EditedBy { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? LastRemindedUtc { get; set; }
    public DispatchType Type { get; set; }
    public DispatchPriority Priority { get; set; }
    /// <summary>0 for every member, else rank bits (1 &lt;&lt; (rank - 1)): the lowest bit set is the lowest rank that sees it.</summary>
    public int TargetRanksMask { get; set; }
    public int? RallyTargetX { get; set; }
    public int? RallyTargetY { get; set; }
    public DateTime? EventTimeUtc { get; set; }
    public Dictionary<int, DateTime> ReadBy { get; } = new();
    public Dictionary<int, DateTime> AcknowledgedBy { get; } = new();

    public bool VisibleTo(AllianceMembership member) =>
        (ExpiresUtc == null || ExpiresUtc > DateTime.UtcNow)
        && (TargetRanksMask == 0 || (int)member.Rank >= System.Numerics.BitOperations.TrailingZeroCount(TargetRanksMask) + 1);
}

public sealed partial class Alliance
{
    private int _nextNoticeId;

    public List<AllianceNotice> Notices { get; } = new();

    /// <summary>Posts a notice as <paramref name="author"/> (read by its author) and returns it.</summary>
    public AllianceNotice PostNotice(Player author, CreateNoticeRequest req)
    {
        var notice = new AllianceNotice
        {
            Id = ++_nextNoticeId, AuthorPlayerId = author.Id, AuthorName = author.Username, AuthorRank = Member(author.Id)!.Rank,
        };
        AllianceNoticeRoutes.Apply(notice, req.Title, req.Content, req.Category, req.MustAcknowledge, req.ExpiresUtc, req.Type, req.Priority,
            req.TargetRanksMask, req.RallyTargetX, req.RallyTargetY, req.EventTimeUtc);
        notice.IsPinned = req.IsPinned;
        notice.ReadBy[author.Id] = notice.CreatedUtc;
        Notices.Add(notice);
        return notice;
    }

    public List<AllianceNotice> NoticesFor(int playerId) =>
        Member(playerId) is { } me ? Notices.Where(n => n.VisibleTo(me)).ToList() : new List<AllianceNotice>();

    public int UnreadNoticesFor(int playerId) => NoticesFor(playerId).Count(n => !n.ReadBy.ContainsKey(playerId));

    public List<NoticeDto> PinnedNoticesFor(int playerId) =>
        NoticesFor(playerId).Where(n => n.IsPinned).Select(n => AllianceNoticeRoutes.Dto(this, n, playerId)).ToList();
}

/// <summary>
/// The alliance's notice board: post, edit, pin, delete, read, acknowledge, receipts and
/// reminders. Each change is pushed as alliance.notice and sets every member's unread count and
/// unread urgent dispatches in the state the client reads (the HUD badge and the login popup).
/// </summary>
public static class AllianceNoticeRoutes
{
    public const int MaxPinned = 5;
    public const int MaxTitleLength = 120;
    public const int MaxContentLength = 2_000;

    public static WebApplication MapAllianceNoticeRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/alliance/notices", (bool? pinnedOnly, int? page, int? pageSize, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return Results.Ok(new List<NoticeDto>());
            int size = Math.Clamp(pageSize ?? 50, 1, 100), skip = (Math.Max(1, page ?? 1) - 1) * size;
            return Results.Ok(alliance!.Read(a => a.NoticesFor(player.Id).Where(n => pinnedOnly != true || n.IsPinned)
                .OrderByDescending(n => n.IsPinned).ThenByDescending(n => n.CreatedUtc).Skip(skip).Take(size).Select(n => Dto(a, n, player.Id)).ToList()));
        });

        routes.MapGet("/api/alliance/notices/unread-count", (HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            return Results.Ok(new { unreadCount = store.AllianceOf(player.Id)?.Read(a => a.UnreadNoticesFor(player.Id)) ?? 0 });
        });

        routes.MapGet("/api/alliance/notices/{noticeId:int}", (int noticeId, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var notice = store.AllianceOf(player.Id)?.Read(a => a.NoticesFor(player.Id).FirstOrDefault(n => n.Id == noticeId) is { } n ? Dto(a, n, player.Id) : null);
            return notice == null ? Results.NotFound() : Results.Ok(notice);
        });

        routes.MapGet("/api/alliance/notices/{noticeId:int}/receipts", (int noticeId, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return Results.NotFound();
            var receipts = alliance!.Read(a =>
            {
                var n = a.NoticesFor(player.Id).FirstOrDefault(x => x.Id == noticeId);
                if (n == null) return null;
                var audience = a.Members.Where(n.VisibleTo).ToList();
                bool full = AlliancePermissions.Can(me!.Rank, me.Roles, AllianceAction.RemindNoticeUnread, null, me.PermissionFlags);
                return new NoticeReceiptsDto(n.Id, n.ReadBy.Count, n.AcknowledgedBy.Count, audience.Count, full, full
                    ? audience.Select(m => new NoticeReceiptMemberDto(m.PlayerId, store.FindPlayer(m.PlayerId)?.Username ?? "", m.Rank,
                        n.ReadBy.ContainsKey(m.PlayerId), n.ReadBy.TryGetValue(m.PlayerId, out var r) ? r : null,
                        n.AcknowledgedBy.ContainsKey(m.PlayerId), n.AcknowledgedBy.TryGetValue(m.PlayerId, out var k) ? k : null)).ToList()
                    : new List<NoticeReceiptMemberDto>());
            });
            return receipts == null ? Results.NotFound() : Results.Ok(receipts);
        });

        routes.MapPost("/api/alliance/notices", async (CreateNoticeRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var (player, alliance, refusal) = Writer(ctx, store, AllianceAction.CreateNotice, req.Title, req.Content);
            if (refusal != null) return refusal;
            if (req.IsPinned && alliance!.Read(a => a.Notices.Count(n => n.IsPinned)) >= MaxPinned) return Refuse("TOO_MANY_PINNED", $"At most {MaxPinned} dispatches can be pinned.");
            var notice = alliance!.Read(a => a.PostNotice(player, req));
            return await ChangedAsync(store, hub, alliance, player, notice, $"Dispatch \"{notice.Title}\" published.");
        });

        routes.MapPost("/api/alliance/notices/edit", async (EditNoticeRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var (player, alliance, refusal) = Writer(ctx, store, AllianceAction.EditNotice, req.Title, req.Content);
            if (refusal != null) return refusal;
            var notice = alliance!.Read(a =>
            {
                var n = a.Notices.FirstOrDefault(x => x.Id == req.NoticeId);
                if (n == null) return null;
                Apply(n, req.Title, req.Content, req.Category, req.MustAcknowledge, req.ExpiresUtc, req.Type, req.Priority,
                    req.TargetRanksMask, req.RallyTargetX, req.RallyTargetY, req.EventTimeUtc);
                n.EditedUtc = DateTime.UtcNow;
                n.EditedBy = player.Username;
                return n;
            });
            return notice == null ? Refuse("NOT_FOUND", "That dispatch no longer exists.")
                : await ChangedAsync(store, hub, alliance, player, notice, $"Dispatch \"{notice.Title}\" updated.");
        });

        routes.MapPost("/api/alliance/notices/pin", async (PinNoticeRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.PinNotice);
            if (refusal != null) return refusal;
            string? reason = null;
            var notice = alliance!.Read(a =>
            {
                var n = a.Notices.FirstOrDefault(x => x.Id == req.NoticeId);
                if (n == null) { reason = "That dispatch no longer exists."; return null; }
                if (req.IsPinned && !n.IsPinned && a.Notices.Count(x => x.IsPinned) >= MaxPinned) { reason = $"At most {MaxPinned} dispatches can be pinned."; return null; }
                n.IsPinned = req.IsPinned;
                return n;
            });
            return notice == null ? Refuse("PIN_REFUSED", reason!)
                : await ChangedAsync(store, hub, alliance, player, notice, notice.IsPinned ? $"Dispatch \"{notice.Title}\" pinned." : $"Dispatch \"{notice.Title}\" unpinned.");
        });

        routes.MapPost("/api/alliance/notices/delete", async (DeleteNoticeRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.DeleteNotice);
            if (refusal != null) return refusal;
            var notice = alliance!.Read(a => a.Notices.FirstOrDefault(x => x.Id == req.NoticeId) is { } n && a.Notices.Remove(n) ? n : null);
            return notice == null ? Refuse("NOT_FOUND", "That dispatch no longer exists.")
                : await ChangedAsync(store, hub, alliance, player, null, $"Dispatch \"{notice.Title}\" deleted.");
        });

        routes.MapPost("/api/alliance/notices/read", async (MarkNoticeReadRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var notice = alliance!.Read(a =>
            {
                var n = a.NoticesFor(player.Id).FirstOrDefault(x => x.Id == req.NoticeId);
                n?.ReadBy.TryAdd(player.Id, DateTime.UtcNow);
                return n;
            });
            return notice == null ? Refuse("NOT_FOUND", "That dispatch no longer exists.")
                : await ChangedAsync(store, hub, alliance, player, notice, "Marked as read.");
        });

        routes.MapPost("/api/alliance/notices/ack", async (AcknowledgeNoticeRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var notice = alliance!.Read(a =>
            {
                var n = a.NoticesFor(player.Id).FirstOrDefault(x => x.Id == req.NoticeId);
                if (n == null) return null;
                var now = DateTime.UtcNow;
                n.ReadBy.TryAdd(player.Id, now);
                n.AcknowledgedBy.TryAdd(player.Id, now);
                return n;
            });
            return notice == null ? Refuse("NOT_FOUND", "That dispatch no longer exists.")
                : await ChangedAsync(store, hub, alliance, player, notice, $"Acknowledged \"{notice.Title}\".");
        });

        routes.MapPost("/api/alliance/notices/remind", async (RemindNoticeUnreadRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.RemindNoticeUnread);
            if (refusal != null) return refusal;
            var unread = alliance!.Read(a =>
            {
                var n = a.Notices.FirstOrDefault(x => x.Id == req.NoticeId);
                if (n == null) return null;
                n.LastRemindedUtc = DateTime.UtcNow;
                return a.Members.Where(m => n.VisibleTo(m) && !n.ReadBy.ContainsKey(m.PlayerId)).Select(m => m.PlayerId).ToList();
            });
            if (unread == null) return Refuse("NOT_FOUND", "That dispatch no longer exists.");
            foreach (var id in unread) await hub.SendAsync(id, "alliance.notice", $"{{\"noticeId\":{req.NoticeId},\"reminder\":true}}");
            return Results.Ok(new NoticeOpResponse(true, "", $"Reminded {unread.Count} member{(unread.Count == 1 ? "" : "s")} who have not read it."));
        });

        return app;
    }

    /// <summary>The session player and alliance for a notice written with <paramref name="action"/>, or the refusal (rank and roles, title and text).</summary>
    private static (Player Player, Alliance? Alliance, IResult? Refusal) Writer(HttpContext ctx, PlayerStore store, AllianceAction action, string? title, string? content)
    {
        var player = ctx.SessionPlayer();
        var (alliance, _, refusal) = AllianceRoutes.Member(store, player, action);
        if (refusal != null) return (player, null, refusal);
        var invalid = Invalid(title, content);
        return (player, alliance, invalid == null ? null : Refuse("INVALID_NOTICE", invalid));
    }

    private static IResult Refuse(string code, string message) =>
        Results.Json(new NoticeOpResponse(false, code, message), statusCode: StatusCodes.Status400BadRequest);

    private static string? Invalid(string? title, string? content)
    {
        if (string.IsNullOrWhiteSpace(title)) return "A dispatch needs a title.";
        if (title.Trim().Length > MaxTitleLength) return $"The title may be at most {MaxTitleLength} characters.";
        if (string.IsNullOrWhiteSpace(content)) return "A dispatch needs a body.";
        if (content.Trim().Length > MaxContentLength) return $"The body may be at most {MaxContentLength:N0} characters.";
        return null;
    }

    public static void Apply(AllianceNotice n, string title, string content, string? category, bool mustAcknowledge, DateTime? expiresUtc,
        DispatchType type, DispatchPriority priority, int targetRanksMask, int? rallyX, int? rallyY, DateTime? eventTimeUtc)
    {
        n.Title = title.Trim();
        n.Content = content.Trim();
        n.Category = string.IsNullOrWhiteSpace(category) ? "General" : category;
        n.MustAcknowledge = mustAcknowledge;
        n.ExpiresUtc = expiresUtc;
        n.Type = type;
        n.Priority = priority;
        n.TargetRanksMask = targetRanksMask;
        n.RallyTargetX = rallyX;
        n.RallyTargetY = rallyY;
        n.EventTimeUtc = eventTimeUtc;
    }

    public static NoticeDto Dto(Alliance a, AllianceNotice n, int playerId)
    {
        int audience = a.Members.Count(n.VisibleTo);
        return new NoticeDto(n.Id, a.Id, n.Title, n.Content, n.Category, n.IsPinned, n.MustAcknowledge, n.AuthorPlayerId, n.AuthorName,
            n.AuthorRank, n.CreatedUtc, n.EditedUtc, n.EditedBy, n.ExpiresUtc, n.ReadBy.Count, audience, n.ReadBy.ContainsKey(playerId),
            n.AcknowledgedBy.ContainsKey(playerId), n.LastRemindedUtc, n.Type, n.Priority, n.TargetRanksMask, n.RallyTargetX, n.RallyTargetY,
            n.EventTimeUtc, n.AcknowledgedBy.Count);
    }

    /// <summary>Sets every member's unread count and unread urgent dispatches in the state the client reads.</summary>
    public static void SyncDispatchState(PlayerStore store, Alliance alliance)
    {
        var perMember = alliance.Read(a => a.Members.Select(m => (m.PlayerId, Unread: a.UnreadNoticesFor(m.PlayerId),
            Urgent: a.NoticesFor(m.PlayerId).Where(n => n.Priority == DispatchPriority.Urgent && !n.ReadBy.ContainsKey(m.PlayerId))
                .Select(n => Dto(a, n, m.PlayerId)).ToList())).ToList());
        foreach (var (id, unread, urgent) in perMember)
            store.FindPlayer(id)?.Update(p =>
            {
                p.State.UnreadDispatchesCount = unread;
                p.State.UnreadUrgentDispatches = urgent;
            });
    }

    private static async Task<IResult> ChangedAsync(PlayerStore store, WsHub hub, Alliance alliance, Player player, AllianceNotice? notice, string message)
    {
        SyncDispatchState(store, alliance);
        await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.notice", new { allianceId = alliance.Id, noticeId = notice?.Id });
        var (dto, unread) = alliance.Read(a => (notice == null ? null : Dto(a, notice, player.Id), a.UnreadNoticesFor(player.Id)));
        return Results.Ok(new NoticeOpResponse(true, "", message, dto, unread));
    }
}
