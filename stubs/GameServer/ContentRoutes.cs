// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Content;

namespace Kingdom.GameServer;

/// <summary>
/// Content delivery, content telemetry and the anti-cheat report. The stand-in publishes no signed
/// content manifest (404), so the client runs on its base content. Telemetry and reports come with
/// or without a session (the launch sync sends telemetry without one).
/// </summary>
public static class ContentRoutes
{
    public record AntiCheatReport(string? ViolationType, string? Details, string? ProcessName);

    public static WebApplication MapContentRoutes(this WebApplication app)
    {
        app.MapGet("/api/content/manifest", () => Results.NotFound());

        app.MapPost("/api/content/telemetry", (ContentTelemetryBatchRequestDto batch, PlayerStore store) =>
        {
            app.Logger.LogInformation("Content telemetry {RequestId}: {Count} event(s)", batch.RequestId, batch.Events?.Count ?? 0);
            foreach (var evt in batch.Events ?? []) store.ContentTelemetry.Enqueue(evt);
            return Results.NoContent();
        });

        app.MapPost("/api/anticheat/report", (AntiCheatReport report, HttpContext ctx, PlayerStore store) =>
        {
            var player = store.FromToken(AuthRoutes.BearerToken(ctx));
            store.SecurityLog.Enqueue(new SecurityAuditLogDto
            {
                Id = store.SecurityLog.Count + 1,
                PlayerId = player?.Id,
                PlayerName = player?.Username,
                ViolationType = report.ViolationType ?? string.Empty,
                Details = string.IsNullOrEmpty(report.ProcessName) ? report.Details ?? string.Empty : $"{report.Details} (process {report.ProcessName})",
                IpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
                CreatedAt = DateTime.UtcNow,
            });
            return Results.NoContent();
        });

        return app;
    }
}
