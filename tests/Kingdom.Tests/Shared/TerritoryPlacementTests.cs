/*
 * Exercises the territory rules against the generated world: ZoneRules claim checks, tiers, costs,
 * banner limits and adjacency; PlacementValidator's checks for each target type;
 * CitySpawnPlanner's spawn search; and RelationColors' display styles. Many tests take real zones
 * from WorldMapGenerator.Territories instead of fixed coordinates. FindCapitalSite uses a seeded
 * Random to search the map for one point that passes every capital check, and the placement tests
 * vary that baseline one field at a time. A fixed clock and a three-zone adjacency map keep the
 * claim checks independent of the world layout.
 */
using Kingdom.Shared;
using Kingdom.Shared.Placement;
using Kingdom.Shared.Territory;
using Xunit;

namespace Kingdom.Tests.Shared;

public class TerritoryPlacementTests
{
    /// <summary>
    /// nowUtc and the cooldown deadline are both derived from this one fixed UTC instant, so the
    /// remaining time in the claim test is exact.
    /// </summary>
    private static readonly DateTime Now = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Zones 10 and 11 border each other and zone 12 borders nothing. With the alliance owning zone
    /// 10, zone 11 is adjacent and zone 12 is not.
    /// </summary>
    private static readonly Dictionary<int, IReadOnlyCollection<int>> Map = new() { [10] = [11], [11] = [10], [12] = [] };

    [Theory]
    [InlineData("", "")]
    [InlineData("dark", "DARK_REALM_FORBIDDEN")]
    [InlineData("owned", "ZONE_OCCUPIED")]
    [InlineData("corrupted", "ZONE_CORRUPTED")]
    [InlineData("warloss", "WAR_LOSS_COOLDOWN")]
    [InlineData("nobanners", "ALLIANCE_LEVEL_LOW")]
    [InlineData("full", "BANNER_LIMIT_REACHED")]
    [InlineData("far", "NOT_ADJACENT")]
    [InlineData("poor", "INSUFFICIENT_FUNDS")]
    public void ZoneRules_ValidateZoneClaim_ReturnsTheFirstFailingRule(string change, string code)
    {
        // The baseline arguments pass every rule, and each row changes one input so that exactly
        // one rule fails. For example, 150,000 funds is enough and 149,999 is not, a banner count
        // of 2 against a limit of 2 is full, and a banner limit of 0 is rejected.
        var (allowed, reason, message) = ZoneRules.ValidateZoneClaim(
            targetZoneId: change == "far" ? 12 : 11,
            zoneLevel: 25,
            isDarkRealmOrForbiddenRing: change == "dark",
            currentOwnerAllianceId: change == "owned" ? 7 : null,
            hasActiveOrEstablishingBannerInZone: false,
            corruptionState: change == "corrupted" ? ZoneCorruptionState.Corrupted : ZoneCorruptionState.Tainted,
            sameAllianceWarLossBlockUntilUtc: change == "warloss" ? Now.AddSeconds(30) : Now.AddHours(-1),
            nowUtc: Now,
            currentAllianceBannerCount: change == "full" ? 2 : 1,
            maxAllianceBanners: change == "nobanners" ? 0 : 2,
            currentAllianceFunds: change == "poor" ? 149_999 : 150_000,
            allianceOwnedZoneIds: [10],
            adjacencyMap: Map);

        Assert.Equal(code, reason);
        // A claim is allowed exactly when the reason code is empty.
        Assert.Equal(code == "", allowed);
        // Thirty seconds of cooldown are reported as "1 minutes", so a partial minute is not
        // dropped to zero.
        if (change == "warloss") Assert.Contains("1 minutes", message);
    }

    [Fact]
    public void ZoneRules_TiersCostsBannerLimitsAndReinforcements()
    {
        // Zone level 0 falls in tier 1, level 15 in tier 2 and level 41 in tier 5.
        Assert.Equal((1, 2, 5), (ZoneRules.GetZoneTierFromLevel(0), ZoneRules.GetZoneTierFromLevel(15), ZoneRules.GetZoneTierFromLevel(41)));
        Assert.Equal((50_000L, 250_000L), (ZoneRules.GetBannerClaimCostFunds(0), ZoneRules.GetBannerClaimCostFunds(9)));
        Assert.Equal(75_000L, ZoneRules.GetDefeatEstablishRefundFunds(3));
        Assert.Equal(15_000L, ZoneRules.GetBannerDailyUpkeepFunds(3));
        Assert.Equal(400_000, ZoneRules.GetBannerBaseHp(4));

        // Level 4 grants one banner; the Capital Castle adds 1 + CC/5 and tech adds its bonus.
        Assert.Equal(0, ZoneRules.GetBannerLimit(1, 0, 0));
        // Worked through the existing formula, level 4 with no castle gives 1 banner. With castle
        // 5 it gives 1 + 1 + 5/5 = 3, and the tech bonus of -2 does not lower that.
        Assert.Equal(1, ZoneRules.GetBannerLimit(4, 0));
        Assert.Equal(3, ZoneRules.GetBannerLimit(4, 5, -2));
        // Level 10 with castle 99 would exceed 10 by the formula, so the limit is capped at 10.
        Assert.Equal(10, ZoneRules.GetBannerLimit(10, 99, 1));
        // Argument 9 allows 5 reinforcing marches and argument 10 allows 6.
        Assert.Equal((5, 6), (ZoneRules.GetMaxBannerReinforceMarches(9), ZoneRules.GetMaxBannerReinforceMarches(10)));

        // With the same first argument, a second argument of 51 counts as the innermost Dark Realm
        // and 50 does not.
        Assert.True(ZoneRules.IsInnermostDarkRealmZone(3, 1, false));
        Assert.True(ZoneRules.IsInnermostDarkRealmZone(40, 51, false));
        Assert.False(ZoneRules.IsInnermostDarkRealmZone(40, 50, false));
        Assert.True(ZoneRules.IsCapitalOrInnerDarkRealmRing(1));
        // Any ordinary zone with an id above 5 and a level of 50 or less lies outside the capital
        // and inner ring.
        Assert.False(ZoneRules.IsCapitalOrInnerDarkRealmRing(WorldMapGenerator.Territories.First(t => !t.IsDarkRealm && t.Id > 5 && t.ZoneLevel <= 50).Id));
    }

    [Fact]
    public void ZoneRules_Adjacency_FromASuppliedMapOrTheWorldsVoronoiNeighbours()
    {
        // An alliance that owns nothing may claim any zone, even zone 12, which has no neighbours.
        Assert.True(ZoneRules.HasAdjacency(12, [], Map));
        Assert.True(ZoneRules.HasAdjacency(11, [10], Map));
        // Zone 12 lists no neighbours and zone 10's list lacks 12, so from the map's side they do
        // not border.
        Assert.False(ZoneRules.HasAdjacency(12, [10], Map));
        // A one-sided map still counts as a border.
        Assert.True(ZoneRules.HasAdjacency(12, [10], new Dictionary<int, IReadOnlyCollection<int>> { [12] = [10] }));

        // The default map has one entry for every territory.
        var world = ZoneRules.GetDefaultVoronoiAdjacency();
        Assert.Equal(WorldMapGenerator.Territories.Count, world.Count);
        var (zone, neighbours) = world.First(kv => kv.Value.Count > 0);
        // For one zone that has neighbours, each of those neighbours lists the zone back, so the
        // sampled borders run both ways.
        Assert.All(neighbours, n => Assert.Contains(zone, world[n]));
        // With no map argument, HasAdjacency falls back to the world's own neighbour data.
        Assert.True(ZoneRules.HasAdjacency(neighbours.First(), [zone]));
    }

    [Fact]
    public void ZoneRules_EmblemHashAndCityInTerritory()
    {
        // The hash is 16 lowercase hex characters. Surrounding whitespace is ignored, blank input
        // hashes the same as "{}", and different content gives a different hash.
        var hash = ZoneRules.ComputeEmblemHash("""{"icon":1}""");
        Assert.Matches("^[0-9a-f]{16}$", hash);
        Assert.Equal(hash, ZoneRules.ComputeEmblemHash("""  {"icon":1} """));
        Assert.Equal(ZoneRules.ComputeEmblemHash("{}"), ZoneRules.ComputeEmblemHash(" "));
        Assert.NotEqual(hash, ZoneRules.ComputeEmblemHash("""{"icon":2}"""));

        var zone = WorldMapGenerator.Territories.First(t => t.Id > 5 && !t.IsDarkRealm);
        // The zone centre is cast to integer tile coordinates, which the city check takes.
        int cx = (int)zone.CenterX, cy = (int)zone.CenterY;
        // A city at the centre of an owned zone is inside alliance territory and reports that
        // zone. It fails if the alliance owns a different zone or if the third argument is 0.
        Assert.True(ZoneRules.IsCityInAllianceTerritory(cx, cy, 3, [zone.Id], out var resolved));
        Assert.Equal(zone.Id, resolved);
        Assert.False(ZoneRules.IsCityInAllianceTerritory(cx, cy, 3, [zone.Id + 1], out _));
        Assert.False(ZoneRules.IsCityInAllianceTerritory(cx, cy, 0, [zone.Id], out _));
    }

    /// <summary>
    /// The alliance has rank 5, level 5 and 300,000 funds. The owned list pads the target zone with
    /// id 999, which meets the two-zone rule without affecting where the site lies.
    /// </summary>
    private static PlacementValidationContext Capital(int x, int y, int zoneId) => new(
        PlacementTargetType.AllianceCapital, x, y, PlayerAllianceId: 3, PlayerRankId: 5, AllianceLevel: 5, AllianceFunds: 300_000,
        OwnedZoneIds: [zoneId, 999], CorruptedZoneIds: [], HasActiveWar: false, HasExistingCapital: false, IsRelocating: false);

    /// <summary>A site in an ordinary zone where founding a capital passes every check.</summary>
    private static (int X, int Y, TerritoryData Zone) FindCapitalSite()
    {
        // The fixed seed makes the search visit the same points each run. Each eligible zone gets
        // 40 tries, and the first point that validates is returned.
        var rng = new Random(4);
        foreach (var zone in WorldMapGenerator.Territories.Where(t => t.Id > 5 && !t.IsDarkRealm && t.ZoneLevel <= 50))
        {
            for (int i = 0; i < 40; i++)
            {
                // The point is drawn from the zone's bounding box, so it can fall outside the
                // zone. The validator rejects those points like any other bad site.
                int x = (int)(zone.MinX + rng.NextDouble() * (zone.MaxX - zone.MinX));
                int y = (int)(zone.MinY + rng.NextDouble() * (zone.MaxY - zone.MinY));
                if (PlacementValidator.Validate(Capital(x, y, zone.Id)).IsValid) return (x, y, zone);
            }
        }
        throw new InvalidOperationException("no valid capital site");
    }

    [Fact]
    public void PlacementValidator_AcceptsAGoodSite_AndListsEveryFailureOfABadRequest()
    {
        var (x, y, zone) = FindCapitalSite();
        var ok = PlacementValidator.Validate(Capital(x, y, zone.Id));
        // With no obstacles, the nearest-city distance is reported as 999 tiles.
        Assert.Equal((true, zone.Id, zone.Name, 999.0), (ok.IsValid, ok.ZoneId, ok.ZoneName, ok.NearestCityDistanceTiles));
        Assert.Empty(ok.FailedReasons);

        // This request breaks every rule at once from the valid baseline. The player city 140
        // units east is reported as 2 tiles away.
        var bad = PlacementValidator.Validate(Capital(x, y, zone.Id) with
        {
            PlayerRankId = 3, AllianceLevel = 4, AllianceFunds = 10, HasActiveWar = true, HasExistingCapital = true,
            OwnedZoneIds = [], CorruptedZoneIds = [zone.Id],
            Obstacles = [new PlacementObstacle(8, 1, x + 140, y, IsPlayerCity: true, Name: "Old Keep")],
        });
        Assert.False(bad.IsValid);
        Assert.Equal(2.0, bad.NearestCityDistanceTiles);
        // Assert.Collection checks both the count and the order, so the validator must report all
        // nine failures in this fixed sequence instead of stopping at the first.
        Assert.Collection(bad.FailedReasons,
            r => Assert.Contains("Corrupted", r),
            r => Assert.Contains("owned by your alliance", r),
            r => Assert.Contains("at least 10 tiles", r),
            r => Assert.Contains("King or a Marshal", r),
            r => Assert.Contains("Level 5+", r),
            r => Assert.Contains("2 owned territory zones", r),
            r => Assert.Contains("Alliance War", r),
            r => Assert.Contains("Founding an Alliance Capital requires", r),
            r => Assert.Contains("already has an established Capital", r));
        // The primary reason is always the first one in the list.
        Assert.Equal(bad.FailedReasons[0], bad.PrimaryFailureReason);
    }

    [Fact]
    public void PlacementValidator_AppliesTheRulesOfEachTargetType()
    {
        var (x, y, zone) = FindCapitalSite();
        PlacementObstacle[] city = [new(8, 1, x + 140, y, IsPlayerCity: true)];
        // A banner passes with rank 4, alliance level 1, zero funds, no owned zones and an active
        // war, none of which a capital would allow. A city 2 tiles away is also tolerated.
        var banner = new PlacementValidationContext(PlacementTargetType.AllianceBanner, x, y, 3, 4, 1, 0, [], [], true, false, false, city);
        Assert.True(PlacementValidator.Validate(banner).IsValid);
        // Rank 1 is below what a banner needs.
        Assert.Contains("King or a Marshal", PlacementValidator.Validate(banner with { PlayerRankId = 1 }).PrimaryFailureReason);

        // A moving city ignores itself but must stay 3 tiles from others and off their footprint.
        var move = banner with { TargetType = PlacementTargetType.CityRelocation, PlayerRankId = 0, Obstacles = [new(8, 1, x + 30, y, IsPlayerCity: true)] };
        // IgnoreNodeId 8 skips the moving city's own obstacle, so a city standing 30 units from
        // its old spot still passes.
        Assert.True(PlacementValidator.Validate(move with { IgnoreNodeId = 8 }).IsValid);
        // Without the ignore, the city's own footprint produces two failures.
        Assert.Equal(2, PlacementValidator.Validate(move).FailedReasons.Count);

        // Relocating with half the baseline funds fails only because no capital exists yet. The
        // same request passes once HasExistingCapital is set.
        var relocate = Capital(x, y, zone.Id) with { IsRelocating = true, AllianceFunds = 150_000 };
        Assert.Contains("does not have a Capital", PlacementValidator.Validate(relocate).PrimaryFailureReason);
        Assert.True(PlacementValidator.Validate(relocate with { HasExistingCapital = true }).IsValid);

        // (200, 200) lies in the outer sea.
        var sea = PlacementValidator.Validate(Capital(200, 200, zone.Id));
        Assert.Contains("outer sea", sea.PrimaryFailureReason);
        // A point 1500 units east of the map centre falls in the Dark Realm, and the banner is
        // refused there.
        var citadel = PlacementValidator.Validate(banner with { WorldX = (int)WorldMapGenerator.MapCenterX + 1500, WorldY = (int)WorldMapGenerator.MapCenterY });
        Assert.Contains(citadel.FailedReasons, r => r.Contains("Dark Realm"));
    }

    [Fact]
    public void CitySpawnPlanner_PicksValidLevelOneLandFirst_AndRejectsCrowdedSpots()
    {
        // With seed 3, StarterFirst returns a point in a level-1 zone. That point resolves back to
        // the same territory object, so the coordinates and zoneId agree.
        Assert.True(CitySpawnPlanner.TryPickSpawn(SpawnPolicy.StarterFirst, null, null, new Random(3), out var x, out var y, out var zoneId));
        var zone = WorldMapGenerator.Territories.Single(t => t.Id == zoneId);
        Assert.Equal(1, zone.MinLevel);
        Assert.Same(zone, WorldMapGenerator.GetTerritoryAt(x, y));
        // A chosen spot passes again when there are no cities or nodes, with an empty reason.
        Assert.True(CitySpawnPlanner.IsValidCitySpot(x, y, [], [], out var reason));
        Assert.Equal("", reason);

        // A city 200 units away or an active node 100 units away makes the spot invalid, and each
        // gives its own message.
        Assert.False(CitySpawnPlanner.IsValidCitySpot(x, y, [(x + 200, y)], [], out reason));
        Assert.Equal("Too close to another player city.", reason);
        Assert.False(CitySpawnPlanner.IsValidCitySpot(x, y, [], [(x, y + 100)], out reason));
        Assert.Equal("Too close to an active world node.", reason);
        // The zone centre and the point (100, 100) are both refused even with nothing else nearby.
        Assert.False(CitySpawnPlanner.IsValidCitySpot(zone.CenterX, zone.CenterY, [], [], out reason));
        Assert.False(CitySpawnPlanner.IsValidCitySpot(100, 100, [], [], out _));

        // The whole-map policy may land anywhere, but never in the Dark Realm.
        Assert.True(CitySpawnPlanner.TryPickSpawn(SpawnPolicy.WholeMap, [(x, y)], [], new Random(8), out _, out _, out var anyId));
        Assert.False(WorldMapGenerator.Territories.Single(t => t.Id == anyId).IsDarkRealm);
        // The Dark Realm territory never yields a point.
        Assert.False(CitySpawnPlanner.TryPickInTerritory(WorldMapGenerator.DarkRealmTerritory!, [], [], new Random(1), out _, out _));
        // The same zone with the first city present returns a point at least MinCitySpacing away
        // from it.
        Assert.True(CitySpawnPlanner.TryPickInTerritory(zone, [(x, y)], [], new Random(1), out var x2, out var y2));
        Assert.True(MathF.Sqrt((x2 - x) * (x2 - x) + (y2 - y) * (y2 - y)) >= CitySpawnPlanner.MinCitySpacing);
    }

    [Fact]
    public void RelationColors_GiveEachRelationItsStyle_InBothPalettes()
    {
        // The colorblind palette keeps each relation's name but changes its colours.
        var own = RelationColors.GetStyle(ViewerRelation.Own);
        var ownCb = RelationColors.GetStyle(ViewerRelation.Own, colorblindPalette: true);
        Assert.Equal(("Your Alliance", "👑"), (own.DisplayName, own.PipSymbol));
        Assert.Equal(own.DisplayName, ownCb.DisplayName);
        Assert.NotEqual(own.PrimaryHex, ownCb.PrimaryHex);

        // AtWar pulses red in the colorblind palette, and Enemy does not pulse.
        Assert.True(RelationColors.GetStyle(ViewerRelation.AtWar, true).PulsesRed);
        Assert.False(RelationColors.GetStyle(ViewerRelation.Enemy).PulsesRed);
        var nap = RelationColors.GetStyle(ViewerRelation.Nap);
        // For NAP, the edge colour and the pole ribbon colour are the same.
        Assert.Equal(nap.EdgeHex, nap.PoleRibbonHex);
        // An undefined enum value falls back to the "Unaligned" style.
        Assert.Equal("Unaligned", RelationColors.GetStyle((ViewerRelation)42).DisplayName);

        // The legend lists all six relations in this order.
        Assert.Equal([ViewerRelation.Own, ViewerRelation.Ally, ViewerRelation.Nap, ViewerRelation.Neutral, ViewerRelation.Enemy, ViewerRelation.AtWar],
            RelationColors.GetAllLegendEntries(true).Select(s => s.Relation));
    }
}
