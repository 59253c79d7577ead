// A plain stand-in of the game's server, written for this project.
using System.Text.Json;
using System.Text.Json.Nodes;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using BattleReportDto = Kingdom.Shared.Camps.BattleReportDto;

namespace Kingdom.GameServer;

/// <summary>A camp battle's report as the player's battle wrote it, with the player's read, favourite and share marks.</summary>
public sealed class StoredBattleReport
{
    public BattleReportDto Report { get; set; } = null!;
    public bool IsRead { get; set; }
    public bool IsFavorite { get; set; }
    public string? ShareToken { get; set; }
    /// <summary>What the battle adds in the client's layout beside the report's fields (a camp battle's firstClear, rewards and heroStats).</summary>
    public JsonObject? Extra { get; init; }

    /// <summary>
    /// The report as the client hand-parses it (NetworkClient.ParseReportSummaryElement and
    /// ParseReportDetailElement): the battle's fields and what it adds, with the player's marks beside them.
    /// </summary>
    public JsonObject ToElement()
    {
        var element = JsonSerializer.SerializeToNode(Report, JsonSerializerOptions.Web)!.AsObject();
        foreach (var (key, value) in Extra ?? new JsonObject()) element[key] = value?.DeepClone();
        element["isRead"] = IsRead;
        element["isFavorite"] = IsFavorite;
        element["shareToken"] = ShareToken;
        return element;
    }
}

public sealed partial class Player
{
    /// <summary>The player's battle reports, oldest first.</summary>
    public List<StoredBattleReport> BattleReports { get; } = new();

    /// <summary>The unread and total counts of the player's reports, all and favourites.</summary>
    public BattleReportUnreadCountsDto BattleReportCounts() => Read(p => new BattleReportUnreadCountsDto
    {
        UnreadAll = p.BattleReports.Count(r => !r.IsRead),
        UnreadFavorites = p.BattleReports.Count(r => !r.IsRead && r.IsFavorite),
        TotalAll = p.BattleReports.Count,
        TotalFavorites = p.BattleReports.Count(r => r.IsFavorite),
    });
}

/// <summary>The player's battle reports, written by the battles its marches and camp attacks fight.</summary>
public static class ReportRoutes
{
    /// <summary>Reports per list page; the client's list takes a shorter page as the last one.</summary>
    public const int PageSize = 20;

    private static int _nextReportId;

    /// <summary>
    /// Keeps a finished battle's report for the player (numbered here), with what the battle adds
    /// in the client's layout, and pushes it as BattleFinished to the player's sockets.
    /// </summary>
    public static async Task<StoredBattleReport> RecordAsync(Player player, WsHub hub, BattleReportDto report, JsonObject? extra = null)
    {
        var stored = new StoredBattleReport { Report = report with { Id = Interlocked.Increment(ref _nextReportId) }, Extra = extra };
        player.Update(p => p.BattleReports.Add(stored));
        await hub.SendAsync(player.Id, "BattleFinished", JsonSerializer.Serialize(stored.Report, JsonSerializerOptions.Web));
        return stored;
    }

    public static WebApplication MapReportRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        // Newest first, PageSize a page, the counts in the X-Unread-* / X-Total-* headers.
        routes.MapGet("/api/reports/battles", (HttpContext ctx, int? page, bool? favoritesOnly) =>
        {
            var player = ctx.SessionPlayer();
            var counts = player.BattleReportCounts();
            ctx.Response.Headers["X-Unread-All"] = counts.UnreadAll.ToString();
            ctx.Response.Headers["X-Unread-Favorites"] = counts.UnreadFavorites.ToString();
            ctx.Response.Headers["X-Total-All"] = counts.TotalAll.ToString();
            ctx.Response.Headers["X-Total-Favorites"] = counts.TotalFavorites.ToString();
            int skip = (Math.Max(1, page ?? 1) - 1) * PageSize;
            return Results.Ok(player.Read(p => p.BattleReports
                .Where(r => favoritesOnly != true || r.IsFavorite)
                .Reverse()
                .Skip(skip)
                .Take(PageSize)
                .Select(r => r.ToElement())
                .ToList()));
        });

        routes.MapGet("/api/reports/battles/counts", (HttpContext ctx) => Results.Ok(ctx.SessionPlayer().BattleReportCounts()));

        routes.MapPost("/api/reports/battles/read-all", (HttpContext ctx, MarkAllBattleReportsReadRequest request) =>
        {
            var player = ctx.SessionPlayer();
            int updatedCount = player.Read(p =>
            {
                var unread = p.BattleReports.Where(r => !r.IsRead && (!request.FavoritesOnly || r.IsFavorite)).ToList();
                unread.ForEach(r => r.IsRead = true);
                return unread.Count;
            });
            return Results.Ok(new { counts = player.BattleReportCounts(), updatedCount });
        });

        // Favourites stay.
        routes.MapPost("/api/reports/battles/clear-all", (HttpContext ctx) =>
        {
            var player = ctx.SessionPlayer();
            int deletedCount = player.Read(p => p.BattleReports.RemoveAll(r => !r.IsFavorite));
            return Results.Ok(new { counts = player.BattleReportCounts(), deletedCount });
        });

        routes.MapGet("/api/reports/battles/{reportId:int}", (HttpContext ctx, int reportId) =>
            WithReport(ctx.SessionPlayer(), reportId, r => Results.Ok(r.ToElement())));

        routes.MapPost("/api/reports/battles/{reportId:int}/read", (HttpContext ctx, int reportId) =>
        {
            var player = ctx.SessionPlayer();
            return WithReport(player, reportId, r =>
            {
                r.IsRead = true;
                return Results.Ok(new { counts = player.BattleReportCounts() });
            });
        });

        // An explicit IsFavorite sets the mark; without one the mark flips.
        routes.MapPost("/api/reports/battles/{reportId:int}/favorite", (HttpContext ctx, int reportId, ToggleFavoriteReportRequest request) =>
        {
            var player = ctx.SessionPlayer();
            return WithReport(player, reportId, r =>
            {
                r.IsFavorite = request.IsFavorite ?? !r.IsFavorite;
                return Results.Ok(new { success = true, isFavorite = r.IsFavorite, counts = player.BattleReportCounts() });
            });
        });

        routes.MapPost("/api/reports/battles/{reportId:int}/delete", (HttpContext ctx, int reportId) =>
        {
            var player = ctx.SessionPlayer();
            return WithReport(player, reportId, r =>
            {
                player.BattleReports.Remove(r);
                return Results.Ok(new { counts = player.BattleReportCounts() });
            });
        });

        // Gives the report a share token (kept for later shares) and posts its card on the channel.
        routes.MapPost("/api/reports/battles/{reportId:int}/share", async (HttpContext ctx, PlayerStore store, WsHub hub, int reportId, ShareBattleReportRequest request) =>
        {
            var player = ctx.SessionPlayer();
            var stored = player.Read(p => p.BattleReports.Find(r => r.Report.Id == reportId));
            if (stored == null) return NotFound();
            var report = stored.Report;
            string? earlierToken = player.Read(p => stored.ShareToken);
            string shareToken = earlierToken ?? Guid.NewGuid().ToString("N");
            player.Update(p => stored.ShareToken = shareToken);
            bool victory = report.Outcome == BattleOutcome.Victory;
            var card = new ChatMessageDto
            {
                Channel = request.Channel,
                Message = $"shared a battle report: {(victory ? "Victory" : "Defeat")} vs {report.DisplayName} (Lv.{report.Level})",
                SharedReportId = report.Id,
                ShareToken = shareToken,
                SharedReportVictory = victory,
                SharedReportTargetName = report.DisplayName,
                SharedReportLevel = report.Level,
            };
            var posted = await store.PostChatAsync(player, card, hub);
            if (posted == null)
            {
                player.Update(p => stored.ShareToken = earlierToken);
                return Results.Json(new { success = false, message = "Join an alliance to share reports in Alliance chat." }, statusCode: 400);
            }
            return Results.Ok(new { success = true, message = $"Shared to {posted.Channel} chat!", shareToken });
        });

        // Any player's report by its share token, with the sharer's name, for the read-only view.
        routes.MapGet("/api/reports/shared/{shareToken}", (PlayerStore store, string shareToken) =>
        {
            foreach (var owner in store.Players)
            {
                var element = owner.Read(p => p.BattleReports.Find(r => r.ShareToken == shareToken)?.ToElement());
                if (element == null) continue;
                element["sharer_name"] = owner.Username;
                return Results.Ok(element);
            }
            return NotFound();
        });

        return app;
    }

    /// <summary>Runs <paramref name="act"/> on the player's report under the player's lock, or answers 404.</summary>
    private static IResult WithReport(Player player, int reportId, Func<StoredBattleReport, IResult> act) =>
        player.Read(p => p.BattleReports.Find(r => r.Report.Id == reportId) is { } stored ? act(stored) : NotFound());

    private static IResult NotFound() =>
        Results.Json(new { success = false, message = "Battle report not found." }, statusCode: 404);
}
