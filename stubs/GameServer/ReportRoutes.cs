// A plain stand-in of the game's server, written for this project.
using System.Text.Json;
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
}

public sealed partial class Player
{
    /// <summary>The player's battle reports, oldest first.</summary>
    public List<StoredBattleReport> BattleReports { get; } = new();
}

/// <summary>The player's battle reports, written by the battles its marches and camp attacks fight.</summary>
public static class ReportRoutes
{
    private static int _nextReportId;

    /// <summary>
    /// Keeps a finished battle's report for the player (numbered here) and pushes it as
    /// BattleFinished to the player's sockets.
    /// </summary>
    public static async Task<StoredBattleReport> RecordAsync(Player player, WsHub hub, BattleReportDto report)
    {
        var stored = new StoredBattleReport { Report = report with { Id = Interlocked.Increment(ref _nextReportId) } };
        player.Update(p => p.BattleReports.Add(stored));
        await hub.SendAsync(player.Id, "BattleFinished", JsonSerializer.Serialize(stored.Report, JsonSerializerOptions.Web));
        return stored;
    }

    public static WebApplication MapReportRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapGet("/api/reports/battles", () => Results.Ok(Array.Empty<object>()));

        routes.MapGet("/api/reports/battles/counts", () => Results.Ok(new BattleReportUnreadCountsDto()));

        return app;
    }
}
