/*
 * Pins the shared city rules to fixed numbers. It covers the cost curves and formulas in
 * GameConstants, building unlocks, plots and steward timing in CityBuildingRules, and footprint
 * collision in CityBuildingLayout. It also covers gate placement and wall tiers in WallRules,
 * watch tower scaling, and seeded terrain generation. Each test calls the static rule methods
 * directly with literal inputs and compares the results with literal outputs, so a change to any
 * table or formula fails an equality here. Where a Verify* self-check exists it runs first, and
 * its message is passed to the assertion so that a failure explains itself.
 */
using Kingdom.Shared;
using Kingdom.Shared.Heroes;
using Xunit;

namespace Kingdom.Tests.Shared;

public class CityRulesTests
{
    [Fact]
    public void GameConstants_CostCurveMatchesItsAnchors_AndGatesIronAndGold()
    {
        // VerifyCostCurve returns a pass flag and a message; handing the message to Assert.True
        // puts the failing anchor into the test output.
        var (ok, msg) = GameConstants.VerifyCostCurve();
        Assert.True(ok, msg);

        Assert.Equal((120, 120, 90, 0, 0, 60), GameConstants.GetUpgradeCost(BuildingType.Castle, 2));
        // A level of -4 costs exactly what level 2 costs, so low or negative levels are answered
        // as level 2 rather than rejected.
        Assert.Equal(GameConstants.GetUpgradeCost(BuildingType.Castle, 2), GameConstants.GetUpgradeCost(BuildingType.Castle, -4));
        var castle16 = GameConstants.GetUpgradeCost(BuildingType.Castle, 16);
        // By castle level 16 iron is charged but gold is not; the next check shows gold is charged
        // by level 31.
        Assert.True(castle16.iron > 0 && castle16.gold == 0);
        Assert.True(GameConstants.GetUpgradeCost(BuildingType.Castle, 31).gold > 0);

        // Other buildings scale the castle numbers by their factors, never below 3 seconds.
        var farm = GameConstants.GetUpgradeCost(BuildingType.Farm, 30);
        var castle30 = GameConstants.GetUpgradeCost(BuildingType.Castle, 30);
        // Farm food at level 30 has to fall within 29 to 31 percent of the castle's, which leaves
        // room for rounding around a 0.3 factor.
        Assert.InRange(farm.food, castle30.food * 0.29, castle30.food * 0.31);
        Assert.Equal(3, GameConstants.GetConstructionCost(BuildingType.Farm).timeSec);
        // The wood-only helper takes the current level: asking for level 29 returns the wood of
        // the level 30 upgrade.
        Assert.Equal(farm.wood, GameConstants.GetUpgradeWoodCost(BuildingType.Farm, 29));
    }

    [Fact]
    public void GameConstants_TrainingMarchScoutAndProductionFormulas()
    {
        // Three checks in one tuple: with arguments (1, 10) the default troop costs 20 food and
        // trains in 4 seconds, and a scout with (1, 0) costs 1 food.
        Assert.Equal((20, 1, 4), (GameConstants.GetTrainingFoodCost(1, 10), GameConstants.GetTrainingFoodCost(1, 0, TroopType.Scout),
            GameConstants.GetTrainingDurationSeconds(1, 10)));
        // With the same (1, 10) a scout costs 8 food instead of 20, and the next line shows it
        // trains in 2 seconds instead of 4.
        Assert.Equal(8, GameConstants.GetTrainingFoodCost(1, 10, TroopType.Scout));
        Assert.Equal(2, GameConstants.GetTrainingDurationSeconds(1, 10, TroopType.Scout));
        Assert.Equal(30, GameConstants.GetTrainingCapacity(0));
        // A negative input of -1 is accepted and gives 250; an input of 4 gives 850.
        Assert.Equal(250, GameConstants.GetMaxMarchCapacity(-1));
        Assert.Equal(850, GameConstants.GetMaxMarchCapacity(4));
        // Both ends of each range are checked: starwarden groups run from 3 at 1 to 6 at 50, and
        // helps per task from 3 at 0 to 20 at 99.
        Assert.Equal((3, 6), (GameConstants.GetMaxStarwardenGroups(1), GameConstants.GetMaxStarwardenGroups(50)));
        Assert.Equal((3, 20), (GameConstants.GetMaxHelpsPerTask(0), GameConstants.GetMaxHelpsPerTask(99)));
        // The help reduction is half the time at 120 and shrinks to 0.01 at 100,000.
        Assert.Equal((0.5, 0.01), (GameConstants.GetHelpReductionFraction(120), GameConstants.GetHelpReductionFraction(100_000)));
        // The target lies 125 away from the origin (75 by 100), and both values of the returned
        // pair are 62.
        Assert.Equal((62, 62), GameConstants.GetMoveCost(0, 0, 75, 100));

        // The comparison is to six decimal places, since the multiplier is a double built by
        // arithmetic.
        Assert.Equal(2.35, GameConstants.GetScoutLevelMultiplier(40), 6);
        Assert.Equal((1000, 750, 500, 160, 30), GameConstants.GetScoutUpgradeCost(5));
        // Scout upgrades at level 3 charge no gold, while level 5 in the line above does.
        Assert.Equal(0, GameConstants.GetScoutUpgradeCost(3).gold);

        Assert.Equal(150.0, GameConstants.GetHourlyResourceRate(BuildingType.Farm, 10));
        // The castle produces no resources, so its hourly rate is zero at any level.
        Assert.Equal(0.0, GameConstants.GetHourlyResourceRate(BuildingType.Castle, 10));
        Assert.Equal(TroopType.Mages, GameConstants.GetTroopTypeForBuilding(BuildingType.MageTower));
        // Scouts map back to the plain Barracks; the last line shows that this building's display
        // name is "Knights Barracks", not its enum name.
        Assert.Equal(BuildingType.Barracks, GameConstants.GetBuildingTypeForTroop(TroopType.Scout));
        Assert.True(GameConstants.IsTrainingBuilding(BuildingType.CavalryBarracks));
        Assert.False(GameConstants.IsTrainingBuilding(BuildingType.Farm));
        Assert.Equal(("Scouts", "Knights Barracks"), (GameConstants.GetTroopDisplayName(TroopType.Scouts), GameConstants.GetBuildingDisplayName(BuildingType.Barracks)));
    }

    [Fact]
    public void CityBuildingRules_SelfChecksPass()
    {
        // Runs the three rule self-checks in one loop; each returns a pass flag and a details
        // string that is shown if it fails.
        foreach (var (ok, details) in new[]
                 { CityBuildingRules.VerifyCityRules(), CityBuildingRules.VerifyBuildMenuRules(), CityBuildingRules.VerifyStewardRules() })
            Assert.True(ok, details);
    }

    /// <summary>
    /// Copy indexes start at 0. A copy past the allowed count, a second castle or a negative index
    /// all return int.MaxValue, a castle level that can never be reached.
    /// </summary>
    [Theory]
    [InlineData(BuildingType.Farm, 2, 8)]
    [InlineData(BuildingType.Farm, 4, int.MaxValue)]
    [InlineData(BuildingType.IronMine, 0, 15)]
    [InlineData(BuildingType.Castle, 1, int.MaxValue)]
    [InlineData(BuildingType.Vault, -1, int.MaxValue)]
    public void CityBuildingRules_UnlockCastleLevelPerCopy(BuildingType type, int copy, int level) =>
        Assert.Equal(level, CityBuildingRules.GetUnlockCastleLevel(type, copy));

    [Fact]
    public void CityBuildingRules_PlotsQueuesPrerequisitesAndSteward()
    {
        // Plot counts per wall layer at the given castle levels: the inner layer still has no
        // plots at castle 29 and opens 6 at castle 30 in the next line.
        Assert.Equal((4, 0, 10, 16), (CityBuildingRules.GetPlotCount(WallLayer.Keep, 14), CityBuildingRules.GetPlotCount(WallLayer.Inner, 29),
            CityBuildingRules.GetPlotCount(WallLayer.Middle, 15), CityBuildingRules.GetPlotCount(WallLayer.Outer, 1)));
        Assert.Equal(6, CityBuildingRules.GetPlotCount(WallLayer.Inner, 30));
        // Castle 16 has exactly one prerequisite: the Academy at level 14.
        Assert.Equal([(BuildingType.Academy, 14)], CityBuildingRules.GetCastlePrerequisites(16));
        Assert.Equal(4, CityBuildingRules.GetMaxCopies(BuildingType.LumberMill));
        Assert.True(CityBuildingRules.IsStewardEligible(BuildingType.Mint));
        Assert.False(CityBuildingRules.IsStewardEligible(BuildingType.Castle));
        Assert.False(CityBuildingRules.HasEarnedStewardHours(9, 10));
        Assert.True(CityBuildingRules.HasEarnedStewardHours(10, 1));
        // With a third argument of 0, the grant for (5, 60) clamps down to 0.
        Assert.Equal(0, CityBuildingRules.ClampStewardGrant(5, 60, 0));

        var now = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // The extension counts from the later of the current expiry and now. An expiry still two
        // days away becomes three days away, while one that ran out two days ago restarts at now
        // plus one day.
        Assert.Equal(now.AddDays(3), CityBuildingRules.CalculateExtendedStewardExpiryUtc(now.AddDays(2), now, TimeSpan.FromDays(1)));
        Assert.Equal(now.AddDays(1), CityBuildingRules.CalculateExtendedStewardExpiryUtc(now.AddDays(-2), now, TimeSpan.FromDays(1)));
    }

    [Fact]
    public void CityBuildingLayout_FindsOverlappingFootprints_WithTheCastleScaledUp()
    {
        // The castle footprint is 280 by 227.5. The farm's centre offset of 80 is half of the 160
        // width noted in the overlap comment below.
        Assert.Equal((280f, 227.5f), CityBuildingLayout.GetFootprintSize(BuildingType.Castle));
        Assert.Equal((80f, 65f), CityBuildingLayout.GetFootprintCenterOffset(BuildingType.Farm));

        // A city of two buildings on one row: the castle, id 1, at the origin and a farm, id 2, at
        // x = 500.
        BuildingFootprintEntry[] city = [new(1, BuildingType.Castle, 0, 0), new(2, BuildingType.Farm, 500, 0)];
        // 290 is clear of a 160-wide farm but inside the castle's 280 + 16 padding.
        Assert.Equal(1, CityBuildingLayout.FindOverlap(BuildingType.Farm, 290, 0, city)!.Value.Id);
        Assert.Null(CityBuildingLayout.FindOverlap(BuildingType.Farm, 300, 0, city));
        // A new farm placed 20 right and 10 down from farm 2 overlaps it, so its id is returned.
        Assert.Equal(2, CityBuildingLayout.FindOverlap(BuildingType.Farm, 520, 10, city)!.Value.Id);
        // A building moving within its own footprint does not collide with itself.
        Assert.Null(CityBuildingLayout.FindOverlap(BuildingType.Farm, 520, 10, city, excludeBuildingId: 2));
    }

    /// <summary>
    /// Builds a wall segment from its id and end points. The 1 after the id, the two 1000 values
    /// and the trailing false are the same for every segment.
    /// </summary>
    private static GateWallSegmentInput Wall(int id, int x1, int y1, int x2, int y2, bool gate = false) =>
        new(id, 1, x1, y1, x2, y2, gate, 1000, 1000, false);

    [Fact]
    public void WallRules_TryPlanGatePlacement_PutsATwoTileGateOnACollinearRun_AndSplitsTheSegments()
    {
        // Segment 2 is given end first (200 to 100). The run is still joined, and the resulting
        // segments come out ordered by x.
        GateWallSegmentInput[] run = [Wall(1, 0, 0, 100, 0), Wall(2, 200, 0, 100, 0)];
        // Clicks segment 1 at (100, 0), where the two segments meet, with 10 segments already in
        // the city.
        var plan = WallRules.TryPlanGatePlacement(run, 1, 100, 0, 10);

        Assert.True(plan.IsValid, plan.ErrorMessage);
        // The gate is 100 long and centred on the click at x = 100, so it takes the last half of
        // segment 1 and the first half of segment 2.
        Assert.Equal((50, 0, 150, 0, 100), (plan.GateStartX, plan.GateStartY, plan.GateEndX, plan.GateEndY, plan.CenterX));
        Assert.Equal([1, 2], plan.ReplacedSegmentIds);
        // The numbers fit health shared by length: each 50-long leftover keeps 500 of its
        // segment's 1000, and the gate piece takes 500 from each, giving 1000. A new gate is of
        // type Timber.
        Assert.Collection(plan.ResultingSegments,
            s => Assert.Equal((0, 50, false, 500), (s.StartX, s.EndX, s.HasGate, s.MaxHealth)),
            s => Assert.Equal((50, 150, true, "Timber", 1000), (s.StartX, s.EndX, s.HasGate, s.GateType, s.MaxHealth)),
            s => Assert.Equal((150, 200, false, 500), (s.StartX, s.EndX, s.HasGate, s.MaxHealth)));
    }

    /// <summary>
    /// Segment 9 does not exist, 3 already has a gate, 4 is only 60 long, 1 becomes a corner when
    /// wall 5 turns off at x = 100, and 150 existing segments hit the city limit.
    /// </summary>
    [Theory]
    [InlineData(9, 0, "not found")]
    [InlineData(3, 0, "already has a gate")]
    [InlineData(4, 0, "too short")]
    [InlineData(1, 0, "corner")]
    [InlineData(1, 150, "segment city limit")]
    public void WallRules_TryPlanGatePlacement_RefusesBadSpots(int clicked, int citySegments, string error)
    {
        // One layer serves every refusal case, and the click point is always (100, 0).
        GateWallSegmentInput[] layer =
        [
            Wall(1, 0, 0, 100, 0), Wall(2, 100, 0, 200, 0), Wall(3, 0, 500, 200, 500, gate: true), Wall(4, 0, 900, 60, 900),
            // Only the corner case has a wall turning off the run at x = 100.
            .. citySegments == 0 && clicked == 1 ? new[] { Wall(5, 100, 0, 100, 300) } : [],
        ];
        var plan = WallRules.TryPlanGatePlacement(layer, clicked, 100, 0, citySegments);
        Assert.False(plan.IsValid);
        Assert.Contains(error, plan.ErrorMessage);
    }

    [Fact]
    public void WallRules_TiersMaterialsGatesAndUpgradeCosts()
    {
        var (ok, msg) = WallRules.VerifyWallRules();
        Assert.True(ok, msg);
        Assert.Equal(("Not Built", "Fortified Stone Wall", "Iron"), (WallRules.GetWallMaterialName(0), WallRules.GetWallMaterialName(15), WallRules.GetGateTypeName(3)));
        // Placing a gate of type 2 costs (0, 150, 0).
        Assert.Equal((0, 150, 0), WallRules.GetGatePlacementCost(2));
        Assert.Equal(1.5, WallRules.GetWallStrength(15));
        Assert.Equal((1600, 1000, 300, 13000), WallRules.GetWallUpgradeStats(1, 11));
        Assert.Equal(0, WallRules.GetWallUpgradeStats(1, 21).wood);
        // Out-of-table inputs, a first argument of 4 or level 31, give all zeros instead of
        // throwing.
        Assert.Equal((0, 0, 0, 0), WallRules.GetWallUpgradeStats(4, 5));
        Assert.Equal((0, 0, 0, 0), WallRules.GetWallUpgradeStats(1, 31));
    }

    [Fact]
    public void WatchTowerConfig_SlotsCapacityLevelFactorAndUpgradeCost()
    {
        // Tower slots are 0 with no wall, 2 at wall level 4, and still 8 at 99, so the count stops
        // growing.
        Assert.Equal((0, 2, 8), (WatchTowerConfig.GetSlotsForWallLevel(0), WatchTowerConfig.GetSlotsForWallLevel(4), WatchTowerConfig.GetSlotsForWallLevel(99)));
        Assert.Equal((0, 65), (WatchTowerConfig.GetTowerCapacity(0), WatchTowerConfig.GetTowerCapacity(20)));
        Assert.Equal(1.2, WatchTowerConfig.GetLevelFactor(8, 4), 9);
        // At the extremes the level factor is clamped to between 0.5 and 1.5.
        Assert.Equal((0.5, 1.5), (WatchTowerConfig.GetLevelFactor(0, 20), WatchTowerConfig.GetLevelFactor(30, 0)));
        Assert.Equal(new TowerUpgradeCost(0, 240, 480, 600, 30, 100), WatchTowerConfig.GetUpgradeCost(5));
        Assert.Equal(0, WatchTowerConfig.GetUpgradeCost(2).Diamonds);
        // From level 19 upward the cost stops changing, so level 25 costs the same as 19.
        Assert.Equal(WatchTowerConfig.GetUpgradeCost(19), WatchTowerConfig.GetUpgradeCost(25));
    }

    [Fact]
    public void CityTerrainGenerator_IsDeterministicPerSeed_AndFillsEveryLayer()
    {
        var a = CityTerrainGenerator.Generate(1234);
        var b = CityTerrainGenerator.Generate(1234);
        var other = CityTerrainGenerator.Generate(99);

        // Two runs with the same seed must match in perimeter, props and river points; a different
        // seed must give a different island.
        Assert.Equal(a.IslandPerimeter, b.IslandPerimeter);
        Assert.Equal(a.Props.Select(p => (p.Type, p.X, p.Y)), b.Props.Select(p => (p.Type, p.X, p.Y)));
        Assert.Equal(a.Rivers.SelectMany(r => r.Points), b.Rivers.SelectMany(r => r.Points));
        Assert.NotEqual(a.IslandPerimeter, other.IslandPerimeter);

        // The biome index is the seed modulo 11, so seed 1234 gives 1234 % 11 = 2.
        Assert.Equal((CityBiomeType)(1234 % 11), a.Biome);
        Assert.Equal(48, a.IslandPerimeter.Length);
        // Every one of the 48 perimeter points lies strictly inside the reported bounds.
        Assert.All(a.IslandPerimeter, p => Assert.True(p.X > a.MinX && p.X < a.MaxX && p.Y > a.MinY && p.Y < a.MaxY));
        Assert.Equal(280, a.BasePatches.Count);
        Assert.NotEmpty(a.Props);
        Assert.NotEmpty(a.Rivers);
        Assert.NotEmpty(a.Cliffs);
        // Generating a capital with the same seed still yields rivers.
        Assert.NotEmpty(CityTerrainGenerator.Generate(1234, isCapital: true).Rivers);
    }
}
