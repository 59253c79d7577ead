// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Territory;

namespace Kingdom.GameServer;

/// <summary>A territory banner holding a zone for its alliance.</summary>
public sealed class AllianceBanner
{
    public int Id { get; init; }
    public int AllianceId { get; init; }
    public int ZoneId { get; init; }
    public int WorldX { get; init; }
    public int WorldY { get; init; }
    public int PlacedByPlayerId { get; init; }
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;
    public DateTime ActivatesUtc => CreatedUtc.AddMinutes(AllianceTerritoryRoutes.EstablishMinutes);
    /// <summary>The banner's node on the world map, numbered apart from the camps, fields and cities.</summary>
    public int NodeId => AllianceTerritoryRoutes.BannerNodeIdBase + Id;
}

public sealed partial class PlayerStore
{
    private int _nextBannerId;

    /// <summary>Every alliance's territory banners; their lock is taken last, with no other lock inside it.</summary>
    public List<AllianceBanner> Banners { get; } = new();

    public int NextBannerId() => Interlocked.Increment(ref _nextBannerId);
}

/// <summary>
/// Territory banners: a zone is previewed and claimed by the shared ZoneRules (limit by alliance
/// level, adjacency, funds), dismantled, or razed by an alliance not allied to its owner; each
/// change pushes zone.update to everyone. A banner stands on the world map as a node that its
/// alliance's members reinforce by march; the marches stationed there are its garrison, and go
/// home when the banner is gone.
/// </summary>
public static class AllianceTerritoryRoutes
{
    public const int EstablishMinutes = 30;
    public const int BannerNodeIdBase = 1_000_000;

    public static RouteGroupBuilder MapAllianceTerritoryRoutes(this RouteGroupBuilder routes)
    {
        routes.MapMemberRead("/api/alliance/territory", (store, alliance, player) => Overview(store, alliance, player));

        routes.MapGet("/api/alliance/territory/preview", (int worldX, int worldY, int? zoneId, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            return Results.Ok(Preview(store, alliance!, worldX, worldY, zoneId));
        });

        routes.MapPost("/api/alliance/territory/place", async (PlaceAllianceBannerRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.PlaceBanner);
            if (refusal != null) return Refuse(refusal);
            AllianceBanner? banner = null;
            BannerPlacementPreviewDto preview = null!;
            alliance!.Update(a =>
            {
                lock (store.Banners)
                {
                    preview = Preview(store, a, req.WorldX, req.WorldY, req.ZoneId);
                    if (!preview.CanPlace) return;
                    banner = new AllianceBanner { Id = store.NextBannerId(), AllianceId = a.Id, ZoneId = preview.ZoneId, WorldX = req.WorldX, WorldY = req.WorldY, PlacedByPlayerId = player.Id };
                    store.Banners.Add(banner);
                }
                a.Funds -= preview.BuildCostFunds;
                a.Log("Territory", "banner.placed", player, null, $"{player.Username} claimed zone {preview.ZoneName} for {preview.BuildCostFunds:N0} Funds.");
            });
            if (banner == null) return Refuse(preview.DenyReason, preview.DenyCode);
            await ZoneChangedAsync(hub, alliance);
            return Results.Ok(new AllianceTerritoryOpResponse(true, "", $"Banner raised in {Zone(banner.ZoneId)?.Name}; it is established in {EstablishMinutes}m.",
                Overview(store, alliance, player), Dto(store, banner)));
        });

        routes.MapPost("/api/alliance/territory/remove", async (RemoveAllianceBannerRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.RemoveBanner);
            if (refusal != null) return Refuse(refusal);
            AllianceBanner? banner;
            lock (store.Banners)
            {
                banner = store.Banners.FirstOrDefault(b => b.Id == req.BannerId && b.AllianceId == alliance!.Id);
                if (banner != null) store.Banners.Remove(banner);
            }
            if (banner == null) return Refuse("That banner is not your alliance's.");
            alliance!.Update(a => a.Log("Territory", "banner.removed", player, null, $"{player.Username} dismantled the banner in {Zone(banner.ZoneId)?.Name}."));
            await ZoneChangedAsync(hub, alliance);
            return Results.Ok(new AllianceTerritoryOpResponse(true, "", "Banner dismantled.", Overview(store, alliance, player)));
        });

        routes.MapPost("/api/alliance/territory/attack", async (AttackAllianceBannerRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return Refuse(refusal);
            AllianceBanner? banner;
            lock (store.Banners) banner = store.Banners.FirstOrDefault(b => b.Id == req.BannerId && b.AllianceId != alliance!.Id);
            if (banner == null || !store.Alliances.TryGetValue(banner.AllianceId, out var owner)) return Refuse("That banner is gone.");
            var relation = AllianceDiplomacyRoutes.StatusBetween(store, alliance!.Id, owner.Id);
            if (relation is DiplomacyStatus.Ally or DiplomacyStatus.NonAggressionPact)
                return Refuse($"You cannot raze the banner of [{owner.Tag}] while {AllianceDisplayNames.GetDiplomacyStatusName(relation)}.");
            lock (store.Banners) store.Banners.Remove(banner);
            string zone = Zone(banner.ZoneId)?.Name ?? "";
            alliance.Update(a => a.Log("Territory", "banner.razed", player, null, $"{player.Username} razed the banner of [{owner.Tag}] in {zone}."));
            owner.Update(a => a.Log("Territory", "banner.lost", player, null, $"[{alliance.Tag}] razed our banner in {zone}."));
            await ZoneChangedAsync(hub, alliance, owner);
            return Results.Ok(new AllianceTerritoryOpResponse(true, "", $"The banner of [{owner.Tag}] in {zone} is razed.", Overview(store, alliance, player)));
        });

        return routes;
    }

    private static TerritoryData? Zone(int zoneId) => WorldMapGenerator.Territories.FirstOrDefault(t => t.Id == zoneId);

    private static int ZoneTier(TerritoryData? zone) => ZoneRules.GetZoneTierFromLevel(zone?.ZoneLevel ?? 1);

    /// <summary>Whether the alliance may claim the zone at (x, y) now, by ZoneRules.ValidateZoneClaim.</summary>
    private static BannerPlacementPreviewDto Preview(PlayerStore store, Alliance alliance, int worldX, int worldY, int? zoneId)
    {
        var zone = zoneId is int id && id > 0 ? Zone(id) : WorldMapGenerator.GetTerritoryAt(worldX, worldY);
        List<AllianceBanner> banners;
        lock (store.Banners) banners = store.Banners.ToList();
        var ownedZones = banners.Where(b => b.AllianceId == alliance.Id).Select(b => b.ZoneId).ToList();
        int max = ZoneRules.GetBannerLimit(alliance.Level, 0);
        int tier = ZoneTier(zone);
        var (allowed, code, message) = zone == null
            ? (false, "NO_ZONE", "That point lies in no territory zone.")
            : ZoneRules.ValidateZoneClaim(zone.Id, zone.ZoneLevel, zone.IsDarkRealm, null, banners.Any(b => b.ZoneId == zone.Id), ZoneCorruptionState.Clean,
                null, DateTime.UtcNow, ownedZones.Count, max, alliance.Funds, ownedZones);
        double nearestEnemy = banners.Where(b => b.AllianceId != alliance.Id).Select(b => Math.Sqrt(Math.Pow(b.WorldX - worldX, 2) + Math.Pow(b.WorldY - worldY, 2))).DefaultIfEmpty(0).Min();
        var darkRealm = WorldMapGenerator.DarkRealmTerritory;
        double fromDarkRealm = darkRealm == null ? 0 : Math.Sqrt(Math.Pow(darkRealm.CenterX - worldX, 2) + Math.Pow(darkRealm.CenterY - worldY, 2));
        return new BannerPlacementPreviewDto(allowed, message, worldX, worldY, 0, ownedZones.Count, max, ZoneRules.GetBannerClaimCostFunds(tier),
            ZoneRules.GetBannerDailyUpkeepFunds(tier), EstablishMinutes * 60, fromDarkRealm, nearestEnemy, zone?.Id ?? 0, zone?.Name ?? "",
            zone?.LevelRangeDisplay ?? "", tier, ownedZones.Count == 0, zone != null && ZoneRules.HasAdjacency(zone.Id, ownedZones), code);
    }

    private static AllianceBannerDto Dto(PlayerStore store, AllianceBanner b, List<(Player Player, MarchDto March)>? garrison = null)
    {
        var owner = store.Alliances.GetValueOrDefault(b.AllianceId);
        var zone = Zone(b.ZoneId);
        int tier = ZoneTier(zone), hp = ZoneRules.GetBannerBaseHp(tier);
        var now = DateTime.UtcNow;
        var status = now < b.ActivatesUtc ? AllianceBannerStatus.Building : AllianceBannerStatus.Active;
        garrison ??= Garrison(store, b);
        return new AllianceBannerDto(b.Id, b.AllianceId, owner?.Tag ?? "", owner?.Name ?? "", owner?.EmblemJson ?? "", b.NodeId, b.WorldX, b.WorldY, 0,
            status, status.ToString(), hp, hp, b.PlacedByPlayerId, store.FindPlayer(b.PlacedByPlayerId)?.Username ?? "", b.CreatedUtc, b.ActivatesUtc,
            b.CreatedUtc.AddDays(1), Math.Max(0, (int)(b.ActivatesUtc - now).TotalSeconds), ZoneRules.GetBannerDailyUpkeepFunds(tier), b.ZoneId, zone?.Name ?? "",
            tier, ZoneRules.GetMaxBannerReinforceMarches(), garrison.Count, garrison.Sum(g => g.March.UnitCount), EmblemHash: EmblemHash(owner) ?? "");
    }

    /// <summary>The hash the client keys an alliance's emblem by, or null for an alliance without one.</summary>
    public static string? EmblemHash(Alliance? alliance) =>
        string.IsNullOrWhiteSpace(alliance?.EmblemJson) ? null : ZoneRules.ComputeEmblemHash(alliance.EmblemJson);

    /// <summary>The banner whose world-map node this is, or null.</summary>
    public static AllianceBanner? BannerAtNode(PlayerStore store, int nodeId)
    {
        lock (store.Banners) return store.Banners.FirstOrDefault(b => b.NodeId == nodeId);
    }

    /// <summary>The reinforce marches stationed at the banner (arrived and staying), every member's.</summary>
    public static List<(Player Player, MarchDto March)> Garrison(PlayerStore store, AllianceBanner banner) =>
        store.Players.SelectMany(p => p.Read(x => x.State.ActiveMarches.Where(m => IsStationedAt(m, banner)).Select(m => (p, m)).ToList())).ToList();

    private static bool IsStationedAt(MarchDto march, AllianceBanner banner) =>
        IsStationed(march) && march.TargetId == banner.NodeId;

    /// <summary>A reinforce march that arrived at its banner and stays there (its garrison).</summary>
    public static bool IsStationed(MarchDto march) => march.MarchType == MarchType.Reinforce && march.State == MarchState.Completed;

    /// <summary>Every banner as a node of the world map, as the viewer's alliance sees its owner.</summary>
    public static List<WorldNodeDto> BannerNodes(PlayerStore store, int? viewerAllianceId)
    {
        List<AllianceBanner> banners;
        lock (store.Banners) banners = store.Banners.ToList();
        return banners.Select(b =>
        {
            var garrison = Garrison(store, b);
            var dto = Dto(store, b, garrison);
            return new WorldNodeDto
            {
                Id = b.NodeId,
                Name = $"[{dto.AllianceTag}] {dto.ZoneName}",
                NodeType = WorldNodeType.AllianceBanner,
                WorldX = b.WorldX,
                WorldY = b.WorldY,
                Level = dto.ZoneTier,
                ZoneLevel = Zone(b.ZoneId)?.ZoneLevel ?? 1,
                CurrentResources = dto.Hp,
                MaxResources = dto.MaxHp,
                OccupyingAllianceId = b.AllianceId,
                OccupyingAllianceTag = dto.AllianceTag,
                OccupyingAllianceName = dto.AllianceName,
                EmblemHash = dto.EmblemHash,
                OccupyingPlayerIds = garrison.Select(g => g.Player.Id).ToList(),
                OccupyingPlayerNames = garrison.Select(g => g.Player.Username).ToList(),
                DefendingArmyCount = dto.GarrisonTroopCount,
                ViewerRelation = AllianceDiplomacyRoutes.RelationSeenBy(store, viewerAllianceId, b.AllianceId),
                BannerId = b.Id,
                ZoneId = b.ZoneId,
                ZoneName = dto.ZoneName,
                ZoneTier = dto.ZoneTier,
                BannerState = (int)(dto.Status == AllianceBannerStatus.Building ? BannerState.Establishing : BannerState.Active),
                BannerCreatedUtc = b.CreatedUtc,
                BannerEstablishEndUtc = b.ActivatesUtc,
                BannerHp = dto.Hp,
                BannerMaxHp = dto.MaxHp,
                BannerGarrisonMarches = dto.GarrisonMarchCount,
                BannerMaxMarches = dto.MaxMarches,
            };
        }).ToList();
    }

    /// <summary>The map's zones outside the Dark Realm, each with the alliance whose banner holds it, as the viewer's alliance sees it.</summary>
    public static List<WorldZoneDto> Zones(PlayerStore store, int? viewerAllianceId)
    {
        List<AllianceBanner> banners;
        lock (store.Banners) banners = store.Banners.ToList();
        return WorldMapGenerator.Territories.Where(t => !t.IsDarkRealm).Select(t =>
        {
            var banner = banners.FirstOrDefault(b => b.ZoneId == t.Id);
            var owner = banner == null ? null : store.Alliances.GetValueOrDefault(banner.AllianceId);
            return new WorldZoneDto(t.Id, owner?.Id, owner?.Tag, owner?.Name ?? string.Empty, owner?.EmblemJson,
                AllianceDiplomacyRoutes.RelationSeenBy(store, viewerAllianceId, owner?.Id), ZoneCorruptionState.Clean, banner?.Id,
                banner == null || DateTime.UtcNow >= banner.ActivatesUtc ? BannerState.Active : BannerState.Establishing);
        }).ToList();
    }

    private static AllianceTerritoryOverviewDto Overview(PlayerStore store, Alliance alliance, Player player)
    {
        var me = alliance.Read(a => a.Member(player.Id))!;
        List<AllianceBanner> banners;
        lock (store.Banners) banners = store.Banners.ToList();
        var all = banners.Select(b => Dto(store, b)).ToList();
        var mine = all.Where(b => b.AllianceId == alliance.Id).ToList();
        int max = ZoneRules.GetBannerLimit(alliance.Level, 0);
        bool canPlace = AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.PlaceBanner);
        string deny = !canPlace ? AlliancePermissions.DenyReason(me.Rank, me.Roles, AllianceAction.PlaceBanner)!
            : max <= 0 ? "Requires Alliance Level 4 to establish Territory Banners."
            : mine.Count >= max ? $"Banner limit reached ({mine.Count}/{max})." : "";
        return new AllianceTerritoryOverviewDto(alliance.Id, alliance.Level, alliance.Funds, mine.Count, max, ZoneRules.GetBannerClaimCostFunds(1),
            mine.Sum(b => b.DailyUpkeepCost), 0, 0, canPlace && deny.Length == 0, AlliancePermissions.Can(me.Rank, me.Roles, AllianceAction.RemoveBanner),
            deny, mine, all);
    }

    /// <summary>Tells everyone the zones changed (zone.update redraws the map) and the alliances concerned to read themselves again.</summary>
    internal static async Task ZoneChangedAsync(WsHub hub, params Alliance[] alliances)
    {
        await hub.SendToAllAsync("zone.update", "{}");
        foreach (var alliance in alliances) await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.member");
    }

    private static IResult Refuse(string message, string errorCode = "REFUSED") =>
        Results.Json(new AllianceTerritoryOpResponse(false, errorCode, message), statusCode: StatusCodes.Status400BadRequest);

    private static IResult Refuse(IResult refusal)
    {
        var (errorCode, message) = AllianceRoutes.Reason(refusal);
        return Refuse(message, errorCode);
    }
}
