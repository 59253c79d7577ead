/*
 * Fixes the numbers produced by the static hero progression rules. These cover stat and power
 * scaling by rarity, level and stars, experience and level caps, the costs of tomes, gold and
 * skill upgrades, ascension costs and skill unlocks, and shard values. The classes under test keep
 * no state, so no setup is needed and each expected value can be traced from the call's own
 * arguments.
 */
using Kingdom.Shared.Heroes;
using Xunit;

namespace Kingdom.Tests.Shared;

public class HeroRulesTests
{
    [Fact]
    public void HeroStatCalculator_CompoundsRarityLevelAndStars_IntoStatsPowerAndMarchBonus()
    {
        // This uses Gold at level 11 with 2 stars. Each stat is multiplied by the combined factor
        // and rounded to the nearest integer: 268.8 becomes 269, 134.4 becomes 134, 26.88 becomes
        // 27 and 2.688 becomes 3.
        var stats = HeroStatCalculator.CalculateStats(new HeroStats(100, 50, 0, 10, 1, 25), HeroRarity.Gold, 11, 2);
        // 1.6 × 1.4 × 1.2 = 2.688
        Assert.Equal(new HeroStats(269, 134, 0, 27, 3, 67), stats);
        // Iron at level 1 with no stars returns the base stats unchanged, so every factor is 1 at
        // that baseline.
        Assert.Equal(new HeroStats(100, 50, 0, 10, 1, 25),
            HeroStatCalculator.CalculateStats(new HeroStats(100, 50, 0, 10, 1, 25), HeroRarity.Iron, 1, 0));

        // 600 × 1.5 × 1.3 + 16
        Assert.Equal(1186, HeroStatCalculator.CalculatePower(new HeroStats(100, 100, 100, 100, 100, 100), 11, 2, HeroRarity.Gold));

        // Command values of 10 and 15 give a bonus of 12. A null list gives 0 rather than
        // throwing.
        Assert.Equal(12, HeroStatCalculator.CalculateMarchCapacityBonus([new HeroStats(0, 0, 0, 0, 0, 10), new HeroStats(0, 0, 0, 0, 0, 15)]));
        Assert.Equal(0, HeroStatCalculator.CalculateMarchCapacityBonus(null!));
    }

    [Fact]
    public void HeroLevelRules_ApplyExpLevels_LevelsUpToTheCap_AndClampsLeftoverExp()
    {
        // The result tuple is the new level, the leftover exp and the number of levels gained.
        Assert.Equal(120, HeroLevelRules.ExpToNext(1));
        int toLevel3 = HeroLevelRules.ExpToNext(1) + HeroLevelRules.ExpToNext(2);
        // Exp for exactly two levels plus 5 moves a hero from level 1 to level 3 with 5 exp left
        // over and 2 levels gained.
        Assert.Equal((3, 5, 2), HeroLevelRules.ApplyExpLevels(1, 0, toLevel3 + 5, keepLevel: 10, currentStars: 0));

        // Keep level 1 caps at level 2: the surplus stops one short of the next threshold.
        var capped = HeroLevelRules.ApplyExpLevels(1, 0, 1_000_000, keepLevel: 1, currentStars: 5);
        // Keep level 1 caps the hero at level 2 even with 5 stars, so a million exp yields one
        // level gained. The leftover is held at the next threshold minus one.
        Assert.Equal((2, HeroLevelRules.ExpToNext(2) - 1, 1), capped);

        // At the cap or with no exp nothing changes.
        Assert.Equal((2, 7, 0), HeroLevelRules.ApplyExpLevels(2, 7, 500, keepLevel: 1, currentStars: 0));
        // A hero already at the cap, or one given no exp, keeps its level and exp and gains 0
        // levels.
        Assert.Equal((5, 7, 0), HeroLevelRules.ApplyExpLevels(5, 7, 0, keepLevel: 10, currentStars: 0));
    }

    /// <summary>
    /// The cap is the lower of keep level times two and the star cap. The rows show star caps of 20
    /// for 0 stars, 70 for 5 stars and 80 for 6 stars. With keep 40 and 5 stars, the keep cap of 80
    /// loses to 70.
    /// </summary>
    [Theory]
    [InlineData(10, 3, 20)]  // keep binds: 10 × 2
    [InlineData(40, 0, 20)]  // stars bind: 0★ caps at 20
    [InlineData(40, 5, 70)]
    [InlineData(50, 6, 80)]
    [InlineData(0, 6, 2)]    // keep 0 counts as 1
    public void HeroLevelRules_GetLevelCap_IsTheLowerOfKeepAndStarCaps(int keep, int stars, int expected) =>
        Assert.Equal(expected, HeroLevelRules.GetLevelCap(keep, stars));

    [Fact]
    public void HeroLevelRules_CostsOfTomesGoldAndSkillUpgrades()
    {
        // The three arguments are counts of tomes worth 100, 1000 and 10000 exp. A negative count
        // adds nothing.
        Assert.Equal(100 * 2 + 1000 + 10000 * 3, HeroLevelRules.CalculateTotalTomeExp(2, 1, 3));
        Assert.Equal(0, HeroLevelRules.CalculateTotalTomeExp(-5, 0, 0));
        // An id that is not a tome gives 0 exp.
        Assert.Equal(0, HeroLevelRules.GetTomeExp("starstone"));
        // Three level gains starting at level 5 cost 300, 350 and 400 gold in turn, and the method
        // returns their sum.
        Assert.Equal(300 + 350 + 400, HeroLevelRules.GetTotalGoldForLevelGains(5, 3));
        // An upgrade from skill level 0 costs 5 relics and 1000 gold. From level 3 it costs 15
        // relics and 3000 gold.
        Assert.Equal((5, 1000), (HeroLevelRules.GetSkillUpgradeRelicCost(0), HeroLevelRules.GetSkillUpgradeGoldCost(0)));
        Assert.Equal((15, 3000), (HeroLevelRules.GetSkillUpgradeRelicCost(3), HeroLevelRules.GetSkillUpgradeGoldCost(3)));
        // 2 stars allow skill level 6, while 9 stars allow only 10.
        Assert.Equal(6, HeroLevelRules.GetMaxSkillLevel(2));
        Assert.Equal(10, HeroLevelRules.GetMaxSkillLevel(9));
    }

    [Fact]
    public void AscensionRules_PriceGemsByRarity_AndClampTheStarStep()
    {
        // The first two parts of the cost grow with the star step and with rarity. The third part
        // is 0 for Iron at step 0.
        Assert.Equal((90, 30000, 50), AscensionRules.GetAscensionCost(4, HeroRarity.Gold));
        Assert.Equal((10, 2000, 0), AscensionRules.GetAscensionCost(0, HeroRarity.Iron));
        Assert.Equal((240, 120000, 250), AscensionRules.GetAscensionCost(9, HeroRarity.Starforged));
        // Bronze tops out at 5 stars and Silver at 6.
        Assert.Equal(5, AscensionRules.GetMaxStars(HeroRarity.Bronze));
        Assert.Equal(6, AscensionRules.GetMaxStars(HeroRarity.Silver));
    }

    [Fact]
    public void AscensionRules_UnlockSkillsByStars_AndAddVoidbaneAtSixStars()
    {
        var iron = new HeroDefinition("h", "", "", HeroRarity.Iron, HeroClass.Vanguard, 2, new HeroStats(1, 1, 1, 1, 1, 1),
            "o", "b", "a", "r", []);
        // An Iron hero at 0 stars has only its oath and rampart skills. At 3 stars the battle and
        // aura skills are added, in that order.
        Assert.Equal(["o", "r"], AscensionRules.GetUnlockedSkillIds(iron, 0));
        Assert.Equal(["o", "r", "b", "a"], AscensionRules.GetUnlockedSkillIds(iron, 3));
        // A Silver hero has its battle skill at 0 stars, and the id is matched regardless of case
        // ("B" against "b").
        Assert.True(AscensionRules.IsSkillUnlocked(iron with { Rarity = HeroRarity.Silver }, "B", 0));
        Assert.False(AscensionRules.IsSkillUnlocked(iron, "a", 2));
        // An id that is not one of the hero's four skills never unlocks, and a null definition
        // gives false instead of throwing.
        Assert.False(AscensionRules.IsSkillUnlocked(iron, "other", 6));
        Assert.False(AscensionRules.IsSkillUnlocked(null!, "o", 6));
        // Oathbreak unlocks at 5 stars, not at 4.
        Assert.True(AscensionRules.IsOathbreakUnlocked(5));
        Assert.False(AscensionRules.IsOathbreakUnlocked(4));

        // The voidbane rating rises by one only from 6 stars upward.
        Assert.Equal(2, AscensionRules.GetEffectiveVoidbaneRating(2, 5));
        Assert.Equal(3, AscensionRules.GetEffectiveVoidbaneRating(2, 6));
    }

    [Fact]
    public void ShardRules_UnlockDuplicateAndDistillValuesGrowWithRarity()
    {
        Assert.Equal(50, ShardRules.GetUnlockShards(HeroRarity.Gold));
        Assert.Equal(40, ShardRules.GetDuplicateShardValue(HeroRarity.Starforged));
        // Ten Silver shards distil into 50 aether. A negative shard count gives 0.
        Assert.Equal(50, ShardRules.CalculateDistillAether(HeroRarity.Silver, 10));
        Assert.Equal(0, ShardRules.CalculateDistillAether(HeroRarity.Gold, -3));
    }
}
