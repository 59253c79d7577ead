/*
 * Tests the Dark Realm rules as pure functions of their inputs. Threat scoring runs from
 * normalised components to raw, effective and smoothed scores, and then to tier assignment with an
 * upgrade grace period and a downgrade hold. The tests also cover distribution measures, troop and
 * resource protection floors, incursion targeting and strength, and the even-ISO-week defense
 * schedule. A fixed UTC instant is passed wherever a rule needs the current time, so timed
 * outcomes are deterministic. Exact expected numbers pin every weight, threshold and clamp.
 */
using Kingdom.Shared;
using Kingdom.Shared.DarkRealm;
using Xunit;

namespace Kingdom.Tests.Shared;

public class DarkRealmRulesTests
{
    private static readonly DateTime Now = new(2026, 4, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void ThreatRules_ScoreAnAllianceFromItsNormalisedComponents()
    {
        // Expected components lie on a 0–100 scale.
        Assert.Equal((50d, 50d, 25d, 40d, 50d), ThreatRules.NormalizeComponents(50, 100, 250, 30, 60, 2, 8, 10));
        // When the third, fifth and last two arguments are zero, every component is 0 rather than
        // NaN or an exception.
        Assert.Equal((0d, 0d, 0d, 0d, 0d), ThreatRules.NormalizeComponents(50, 0, 0, 30, 0, 2, 0, 0));
        // NormP is capped at 100.
        Assert.Equal(100d, ThreatRules.NormalizeComponents(500, 100, 500, 0, 0, 0, 0, 0).NormP);

        Assert.Equal(50d, ThreatRules.ComputeRawThreat(50, 50, 50, 50, 50), 9);
        Assert.Equal(40d, ThreatRules.ComputeRawThreat(50, 50, 50, 50, 50, pushbackReduction: 10), 9);
        Assert.Equal(100d, ThreatRules.ComputeRawThreat(100, 0, 0, 0, 0, new ThreatWeightsConfig(1, 0, 0, 0, 0)));
        Assert.Equal(0d, ThreatRules.ComputeRawThreat(10, 10, 10, 10, 10, pushbackReduction: 50));
        Assert.Equal(15d, ThreatRules.ComputePushbackReduction(3, 4));
        Assert.Equal(2d, ThreatRules.ComputePushbackReduction(1, -4));

        // Own 40 and a best ally of 80 × 0.5 give 40 + 0.25 × 40.
        Assert.Equal(50d, ThreatRules.ComputeEffectiveThreat(40, [80, 20], null));
        // With no ally list, a rival list of [20] and a migration carry of 5, the own score of 40
        // rises to 46.25.
        Assert.Equal(46.25, ThreatRules.ComputeEffectiveThreat(40, null, [20], migrationCarryScore: 5), 9);
        // The effective threat is capped at 100.
        Assert.Equal(100d, ThreatRules.ComputeEffectiveThreat(90, [100], [], 30));

        // A carry of 7.5 at seven days falls to 0 by fourteen, and the oversized input is capped
        // at 60.
        Assert.Equal(7.5, ThreatRules.ComputeMigrationCarrySingleMember(10, 25, 100, 60, 7), 9);
        Assert.Equal(0d, ThreatRules.ComputeMigrationCarrySingleMember(25, 0, 100, 60, 14));
        Assert.Equal(60d, ThreatRules.ComputeMigrationCarrySingleMember(500, 0, 100, 60, 0), 9);

        // With the default smoothing, 40 moves a quarter of the way toward 80: 40 + 0.25 × 40 =
        // 50.
        Assert.Equal(50d, ThreatRules.ComputeEma(40, 80));
        // An alpha of 0 acts as 0.01: 40 + 0.01 × 40 = 40.4, so the average never stops moving.
        Assert.Equal(40.4, ThreatRules.ComputeEma(40, 80, alpha: 0), 9);
    }

    /// <summary>
    /// The tier is limited by both the score and the server rank. A score of 90 reaches the top
    /// tier at rank 1 but only Stirring at rank 3, rank 6 allows nothing above Unnoticed, and rank
    /// 0 is Unnoticed even at 99.
    /// </summary>
    [Theory]
    [InlineData(90, 1, ThreatTier.GazeOfTheBlackStar)]
    [InlineData(90, 3, ThreatTier.Stirring)]
    [InlineData(70, 2, ThreatTier.Hunted)]
    [InlineData(30, 5, ThreatTier.Watched)]
    [InlineData(30, 6, ThreatTier.Unnoticed)]
    [InlineData(99, 0, ThreatTier.Unnoticed)]
    public void ThreatRules_TierNeedsBothScoreAndServerRank(double score, int rank, ThreatTier tier) =>
        Assert.Equal(tier, ThreatRules.GetMaxTierAllowedByRankAndScore(score, rank));

    [Fact]
    public void ThreatRules_AssignTier_WarnsBeforeEscalating_AndHoldsBeforeSteppingDown()
    {
        // Qualifying for Hunted does not switch at once: Stirring stays active, with Hunted
        // pending for 24 hours later.
        var warn = ThreatRules.AssignTier(70, 2, ThreatTier.Stirring, null, null, null, Now);
        Assert.Equal((ThreatTier.Stirring, ThreatTier.Hunted, Now.AddHours(24)), (warn.ActiveTier, warn.PendingUpgradeTier, warn.PendingUpgradeTakesEffectUtc));
        var stillWaiting = ThreatRules.AssignTier(70, 2, ThreatTier.Stirring, ThreatTier.Hunted, Now.AddHours(24), null, Now.AddHours(23));
        Assert.Equal(ThreatTier.Stirring, stillWaiting.ActiveTier);
        // At the 24-hour mark the pending tier becomes active and the pending field clears; at 23
        // hours nothing changed.
        var escalated = ThreatRules.AssignTier(70, 2, ThreatTier.Stirring, ThreatTier.Hunted, Now.AddHours(24), null, Now.AddHours(24));
        Assert.Equal((ThreatTier.Hunted, (ThreatTier?)null), (escalated.ActiveTier, escalated.PendingUpgradeTier));
        // A zero grace period applies the upgrade at once.
        Assert.Equal(ThreatTier.Hunted, ThreatRules.AssignTier(70, 2, ThreatTier.Stirring, null, null, null, Now, upgradeGraceHours: 0).ActiveTier);

        // Hunted (65) with a 5-point buffer: 62 stays, 60 starts the 12-hour hold clock.
        Assert.Equal((ThreatTier.Hunted, (DateTime?)null), Tier(ThreatRules.AssignTier(62, 2, ThreatTier.Hunted, null, null, null, Now)));
        Assert.Equal((ThreatTier.Hunted, Now), Tier(ThreatRules.AssignTier(60, 2, ThreatTier.Hunted, null, null, null, Now)));
        // Once the hold began 12 hours ago, the tier drops one step to Stirring and the hold clock
        // clears.
        Assert.Equal((ThreatTier.Stirring, (DateTime?)null), Tier(ThreatRules.AssignTier(60, 2, ThreatTier.Hunted, null, null, Now.AddHours(-12), Now)));
        // Losing the rank gate starts the same clock, whatever the score.
        Assert.Equal((ThreatTier.Hunted, Now), Tier(ThreatRules.AssignTier(90, 4, ThreatTier.Hunted, null, null, null, Now)));
        // An unchanged tier reports a reason starting "Steady at".
        Assert.StartsWith("Steady at", ThreatRules.AssignTier(50, 3, ThreatTier.Stirring, null, null, null, Now).ReasonSummary);

        // Local helper that projects the active tier and the hold start time for tuple comparison.
        static (ThreatTier, DateTime?) Tier(ThreatTierAssignmentResult r) => (r.ActiveTier, r.BelowCurrentThresholdSinceUtc);
    }

    [Fact]
    public void ThreatRules_DominanceGiniKinshipAndTierNames()
    {
        // For [1,2,1], dominance is the largest share, 2/4 = 0.5. The Gini coefficient is the sum
        // of |xi−xj| over ordered pairs (4), divided by 2 × n² × mean = 2 × 9 × 4/3 = 24, giving
        // 1/6.
        var (dominance, gini) = ThreatRules.ComputeDominanceIndexAndGini([1, 2, 1]);
        Assert.Equal(0.5, dominance, 9);
        Assert.Equal(1d / 6, gini, 9);
        Assert.Equal((1d, 0d), ThreatRules.ComputeDominanceIndexAndGini([40]));
        // A list with no positive values, like the empty list, gives (0, 0); a single member is
        // fully dominant with no inequality.
        Assert.Equal((0d, 0d), ThreatRules.ComputeDominanceIndexAndGini([0, -3]));
        Assert.Equal((0d, 0d), ThreatRules.ComputeDominanceIndexAndGini([]));

        // 4 of 10 counts as overlap and 3 of 10 does not; a total of 0 never does.
        Assert.False(ThreatRules.HasKinshipOverlap(3, 10));
        Assert.True(ThreatRules.HasKinshipOverlap(4, 10));
        Assert.False(ThreatRules.HasKinshipOverlap(4, 0));
        Assert.Equal("Gaze of the Black Star", ThreatRules.GetTierDisplayName(ThreatTier.GazeOfTheBlackStar));
        // An undefined enum value falls back to the Unnoticed name.
        Assert.Equal("Unnoticed", ThreatRules.GetTierDisplayName((ThreatTier)77));
    }

    [Fact]
    public void ProtectionFloorRules_KeepTheProtectedTroopsAlive()
    {
        // Level 1 protects 30% and level 2 protects 50%. A force of 100 at level 30 is fully
        // protected, and zero troops protect zero.
        Assert.Equal((300, 500, 100, 0), (ProtectionFloorRules.GetMinimumProtectedTroops(1000, 1), ProtectionFloorRules.GetMinimumProtectedTroops(1000, 2),
            ProtectionFloorRules.GetMinimumProtectedTroops(100, 30), ProtectionFloorRules.GetMinimumProtectedTroops(0, 5)));
        Assert.Equal(7500, ProtectionFloorRules.GetCastleMinimumTroopCount(99));

        // Trace: 1000 troops at level 2 give a floor of 500, counting survivors and wounded.
        // Proposed losses are 700 dead and 50 wounded, so dead is cut to 1000 − 500 = 500 and the
        // 200 surplus becomes wounded, split in proportion to each type's dead. Knights go from
        // 420 to 300 dead (+120 wounded), and bowmen from 280 to 200 dead (+80, for 130 wounded).
        // Types with zero entries are dropped.
        var result = ProtectionFloorRules.ApplyTroopProtectionFloor(
            new Dictionary<TroopType, int> { [TroopType.Knights] = 600, [TroopType.Bowmen] = 400 },
            new Dictionary<TroopType, int> { [TroopType.Bowmen] = 50 },
            new Dictionary<TroopType, int> { [TroopType.Knights] = 420, [TroopType.Bowmen] = 280, [TroopType.Mages] = 0 },
            castleLevel: 2);
        Assert.Equal((1000, 500, 200, 500, 250), (result.StartingTotalTroops, result.ProtectedFloorCount, result.DeadConvertedToWounded, result.FinalDeadCount, result.FinalWoundedCount));
        Assert.Equal((300, 200), (result.AdjustedDeadByType[TroopType.Knights], result.AdjustedDeadByType[TroopType.Bowmen]));
        Assert.Equal((120, 130), (result.AdjustedWoundedByType[TroopType.Knights], result.AdjustedWoundedByType[TroopType.Bowmen]));
        Assert.False(result.AdjustedDeadByType.ContainsKey(TroopType.Mages));

        // The level-1 floor of 300 leaves room for 700 dead, so 100 dead stand unchanged; a null
        // wounded map is accepted.
        var light = ProtectionFloorRules.ApplyTroopProtectionFloor(
            new Dictionary<TroopType, int> { [TroopType.Knights] = 1000 }, null!, new Dictionary<TroopType, int> { [TroopType.Knights] = 100 }, 1);
        Assert.Equal((0, 100), (light.DeadConvertedToWounded, light.FinalDeadCount));

        // The scalar overload returns survivors, dead and converted. Negative dead counts as 0,
        // and a castle floor of 90 allows only 10 dead, converting 50.
        Assert.Equal((40, 60, 0), ProtectionFloorRules.ApplyTroopProtectionFloor(100, 60));
        Assert.Equal((100, 0, 0), ProtectionFloorRules.ApplyTroopProtectionFloor(100, -5));
        Assert.Equal((90, 10, 50), ProtectionFloorRules.ApplyTroopProtectionFloor(100, 60, castleMinimumFloor: 90));
        Assert.Equal((0, 0, 0), ProtectionFloorRules.ApplyTroopProtectionFloor(0, 60));
    }

    [Fact]
    public void ProtectionFloorRules_CapResourceLossPerDefeatAndPerDay()
    {
        // Resources 20 000 with 10 000 protected lose 500, uncapped. When 800 has already been
        // lost today, only 200 of the daily 1000 remains, and the result is marked capped.
        Assert.Equal(new ProtectedResourceLossResult(10_000, 500, false), ProtectionFloorRules.CalculateCappedResourceLoss(20_000L, 10_000L, 0L));
        Assert.Equal(new ProtectedResourceLossResult(10_000, 200, true), ProtectionFloorRules.CalculateCappedResourceLoss(20_000L, 10_000L, 800L));
        // The caller's start-of-day baseline keeps the daily cap at 1000.
        Assert.Equal(new ProtectedResourceLossResult(8_000, 400, false), ProtectionFloorRules.CalculateCappedResourceLoss(18_000L, 10_000L, 600L, 10_000L));
        // Resources below the protected amount lose nothing.
        Assert.Equal(new ProtectedResourceLossResult(0, 0, false), ProtectionFloorRules.CalculateCappedResourceLoss(5_000L, 10_000L, 0L));

        Assert.Equal(450d, ProtectionFloorRules.CalculateCappedResourceLoss(9000d, 1000d, 500d));
        // A negative protection value or zero resources gives a loss of 0.
        Assert.Equal(0d, ProtectionFloorRules.CalculateCappedResourceLoss(9000d, -10d, 0d));
        Assert.Equal(0d, ProtectionFloorRules.CalculateCappedResourceLoss(0d, 100d, 0d));
    }

    [Fact]
    public void ProtectionFloorRules_IncursionTargetsStrengthAndWaystoneGuard()
    {
        // Both thresholds must hold: 9 fails the first argument and 6.9 fails the second.
        Assert.True(ProtectionFloorRules.IsPlayerEligibleForIncursionTarget(10, 7));
        Assert.False(ProtectionFloorRules.IsPlayerEligibleForIncursionTarget(9, 30));
        Assert.False(ProtectionFloorRules.IsPlayerEligibleForIncursionTarget(10, 6.9));

        // Watched scales to 1.5 with the flag and 0.7 without; Hunted is 1.0.
        Assert.Equal((1.5, 0.7, 1.0), (ProtectionFloorRules.GetIncursionStrengthFactor(ThreatTier.Watched, true),
            ProtectionFloorRules.GetIncursionStrengthFactor(ThreatTier.Watched, false), ProtectionFloorRules.GetIncursionStrengthFactor(ThreatTier.Hunted, false)));
        // 20 000 × 0.7 = 14 000; zero inputs still give a minimum of 5000.
        Assert.Equal((14_000L, 5_000L), (ProtectionFloorRules.CalculateIncursionHostPower(20_000, 0.7), ProtectionFloorRules.CalculateIncursionHostPower(0, 0)));

        // An inbound incursion 2 hours ago blocks the waystone and one 5 hours ago does not. A
        // false flag or a null time never blocks.
        Assert.True(ProtectionFloorRules.IsWaystoneBlockedByInboundIncursionCooldown(Now.AddHours(-2), Now, true));
        Assert.False(ProtectionFloorRules.IsWaystoneBlockedByInboundIncursionCooldown(Now.AddHours(-5), Now, true));
        Assert.False(ProtectionFloorRules.IsWaystoneBlockedByInboundIncursionCooldown(Now.AddHours(-2), Now, false));
        Assert.False(ProtectionFloorRules.IsWaystoneBlockedByInboundIncursionCooldown(null, Now, true));
    }

    [Fact]
    public void DefenseWeekRules_RunOnEvenIsoWeeks_AndScaleIncursionLimits()
    {
        var week5 = new DateTime(2025, 1, 29, 0, 0, 0, DateTimeKind.Utc);
        var week6 = week5.AddDays(7);
        // Dates near the start of a year can fall in week 53 of the previous ISO year, as the
        // second key shows.
        Assert.Equal(("2025-W05", "2020-W53"), (DefenseWeekRules.GetIsoWeekKey(week5), DefenseWeekRules.GetIsoWeekKey(new DateTime(2021, 1, 1))));

        var auto = new DefenseWeekConfig();
        // With no override, odd ISO weeks are off and even ones on. Enabled true or false
        // overrides the week, EvenIsoWeeksAuto false disables the automatic schedule, and a null
        // config is never active.
        Assert.False(DefenseWeekRules.IsDefenseWeekActive(auto, week5));
        Assert.True(DefenseWeekRules.IsDefenseWeekActive(auto, week6));
        Assert.True(DefenseWeekRules.IsDefenseWeekActive(auto with { Enabled = true }, week5));
        Assert.False(DefenseWeekRules.IsDefenseWeekActive(auto with { Enabled = false }, week6));
        Assert.False(DefenseWeekRules.IsDefenseWeekActive(auto with { EvenIsoWeeksAuto = false }, week6));
        Assert.False(DefenseWeekRules.IsDefenseWeekActive(null, week6));

        // NaN becomes 1.5, and other values are clamped to the range 1 to 3.
        Assert.Equal((1.5, 3.0, 1.0), (DefenseWeekRules.ClampMultiplier(double.NaN), DefenseWeekRules.ClampMultiplier(5), DefenseWeekRules.ClampMultiplier(0.2)));
        // Off-weeks use 1.0, and an oversized multiplier of 9 is clamped to 3.
        Assert.Equal((1.0, 3.0), (DefenseWeekRules.GetEffectiveMultiplier(auto, week5), DefenseWeekRules.GetEffectiveMultiplier(auto with { IncursionMultiplier = 9 }, week6)));

        var config = new DarkRealmDefaultsConfig(new IncursionSettingsConfig(), auto);
        // In an off-week the same settings instance is returned unscaled.
        Assert.Same(config.Incursions, DefenseWeekRules.GetEffectiveIncursionSettings(config, week5));
        var scaled = DefenseWeekRules.GetEffectiveIncursionSettings(config, week6);
        Assert.Equal((2, 3, 3, 6, 15), (scaled.StirringDailyIncursions, scaled.HuntedDailyIncursions, scaled.MaxDailyIncursionsPerPlayer,
            scaled.MaxDailyIncursionsPerCapital, scaled.PlannerIntervalMinutes));
        // A null config falls back to defaults with one Stirring incursion per day.
        Assert.Equal(1, DefenseWeekRules.GetEffectiveIncursionSettings(null, week5).StirringDailyIncursions);
    }
}
