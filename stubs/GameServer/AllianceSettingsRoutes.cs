// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

/// <summary>The alliance's settings (emblem, description, recruitment, minimums), leaving it, and the King's disband.</summary>
public static class AllianceSettingsRoutes
{
    public const int MaxDescriptionLength = 300;
    public const int MaxMinCastleLevel = 50;

    public static WebApplication MapAllianceSettingsRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        routes.MapPost("/api/alliance/settings", async (UpdateAllianceSettingsRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.EditSettings);
            if (refusal != null) return refusal;
            string description = req.Description?.Trim() ?? string.Empty;
            if (description.Length > MaxDescriptionLength) return AllianceRoutes.Refuse("INVALID_DESCRIPTION", $"The description may be at most {MaxDescriptionLength} characters.");
            if (req.MinCastleLevel is < 1 or > MaxMinCastleLevel) return AllianceRoutes.Refuse("INVALID_MIN_CASTLE", $"The minimum Castle Level must be 1–{MaxMinCastleLevel}.");
            if (req.MinPower < 0) return AllianceRoutes.Refuse("INVALID_MIN_POWER", "The minimum Power may not be negative.");
            alliance!.Update(a =>
            {
                a.Description = description;
                if (!string.IsNullOrWhiteSpace(req.Language)) a.Language = req.Language;
                a.RecruitmentMode = req.RecruitmentMode;
                a.MinCastleLevel = req.MinCastleLevel;
                a.MinPower = req.MinPower;
                if (req.EmblemJson != null) a.EmblemJson = req.EmblemJson;
                a.Log("Settings", "settings.updated", player, null, $"{player.Username} updated the alliance settings.");
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            return AllianceRoutes.Done(store, alliance, player, "Alliance settings saved.");
        });

        routes.MapPost("/api/alliance/leave", async (LeaveAllianceRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            if (me!.Rank == AllianceRank.King) return AllianceRoutes.Refuse("KING_CANNOT_LEAVE", "The King cannot leave: transfer the crown or disband the alliance.");
            alliance!.Update(a =>
            {
                a.Members.Remove(a.Member(player.Id)!);
                a.Log("Membership", "member.left", player, null, $"{player.Username} left the alliance.");
            });
            player.Update(p => p.State.Player.AllianceId = null);
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            await hub.PushStateAsync(player);
            return Results.Ok(new AllianceOpResponse(true, "", $"You left [{alliance.Tag}] {alliance.Name}."));
        });

        routes.MapPost("/api/alliance/disband", async (DisbandAllianceRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.DisbandAlliance);
            if (refusal != null) return refusal;
            store.Alliances.TryRemove(alliance!.Id, out _);
            lock (store.Banners) store.Banners.RemoveAll(b => b.AllianceId == alliance.Id);
            var members = alliance.Read(a => a.Members.Select(m => store.FindPlayer(m.PlayerId)).OfType<Player>().ToList());
            foreach (var member in members) member.Update(p => p.State.Player.AllianceId = null);
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
            foreach (var member in members) await hub.PushStateAsync(member);
            return Results.Ok(new AllianceOpResponse(true, "", $"[{alliance.Tag}] {alliance.Name} is disbanded."));
        });

        return app;
    }
}
