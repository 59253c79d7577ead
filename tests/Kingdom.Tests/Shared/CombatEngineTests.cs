/*
 * Exercises CombatEngine's battle resolution and its damage multipliers with small hand-built
 * armies. ResolveBattle, ResolveCityDefenseBattle and ResolveCampBattle are checked for winner,
 * losses and round count, using a seeded Random or a seed value so each outcome repeats exactly.
 * The element and troop multiplier tables are checked case by case, and
 * CalculateSurvivingBreakdown is checked for how survivors are shared out. The camp tests read
 * their definitions by id through CampDefinitionLoader.
 */
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;
using Xunit;

namespace Kingdom.Tests.Shared;

/// <summary>
/// Places these tests in the shared xUnit collection, so they never run in parallel with other
/// tests of that collection.
/// </summary>
[Collection(CatalogueCollection.Name)]
public class CombatEngineTests
{
    /// <summary>
    /// Every army built here has defense 5 and is Knights unless a type is given; only the size and
    /// attack vary.
    /// </summary>
    private static CombatArmy Army(int units, float attack, TroopType type = TroopType.Knights) =>
        new() { UnitCount = units, PhysicalAttack = attack, Defense = 5, TroopType = type };

    [Fact]
    public void ResolveBattle_TheStrongerArmyWins_WithinThirtyRounds()
    {
        var strong = CombatEngine.ResolveBattle(Army(500, 30), Army(40, 5), new Random(7));
        Assert.True(strong.AttackerWon);
        // Losing all 40 means the defender was wiped out.
        Assert.Equal(40, strong.DefenderLost);
        Assert.InRange(strong.Rounds, 1, 30);

        var weak = CombatEngine.ResolveBattle(Army(40, 5), Army(500, 30), new Random(7));
        Assert.False(weak.AttackerWon);
        Assert.Equal(40, weak.AttackerLost);

        // Two heavily armoured armies lose one unit per hit and stop at the round cap.
        var stalemate = CombatEngine.ResolveBattle(
            new CombatArmy { UnitCount = 100, Defense = 1000 }, new CombatArmy { UnitCount = 100, Defense = 1000 }, new Random(7));
        Assert.Equal(30, stalemate.Rounds);
        Assert.Equal(30, stalemate.DefenderLost);
        // Hitting the round cap with defenders still standing does not count as an attacker win.
        Assert.False(stalemate.AttackerWon);
    }

    [Fact]
    public void ResolveBattle_SplitsSurvivorsOverTheAttackersTroopTypes()
    {
        var attacker = Army(300, 30);
        attacker.TroopBreakdown = new() { [TroopType.Spearmen] = 200, [TroopType.Bowmen] = 100 };
        var result = CombatEngine.ResolveBattle(attacker, Army(50, 5), new Random(3));

        Assert.True(result.AttackerWon);
        // ResolveBattle writes the survivors back into the attacker: UnitCount falls from 300 by
        // AttackerLost, and the surviving breakdown sums to that new count.
        Assert.Equal(attacker.UnitCount, result.SurvivingBreakdown.Values.Sum());
        Assert.Equal(300 - result.AttackerLost, attacker.UnitCount);
    }

    [Fact]
    public void ResolveCityDefenseBattle_WallArchersAndOilStrikeBeforeTheAttacker()
    {
        // One ranged unit dies to the archers before it can strike; the garrison loses nothing.
        var archers = CombatEngine.ResolveCityDefenseBattle(Army(1, 50, TroopType.Bowmen), Army(100, 5),
            new CityDefensesDto { WallArchersLevel = 1, BoilingOilLevel = 0 }, new Random(1));
        Assert.False(archers.AttackerWon);
        Assert.Equal(0, archers.DefenderLost);
        // The battle ends in round 1, because no attacker is left to fight.
        Assert.Equal(1, archers.Rounds);

        // Oil hits melee troops only: 10 levels of oil (600 damage) kill 24 knights a round.
        var melee = CombatEngine.ResolveCityDefenseBattle(Army(24, 50), Army(100, 5),
            new CityDefensesDto { WallArchersLevel = 0, BoilingOilLevel = 10 }, new Random(1));
        // The knights die to the oil before they strike, so the garrison loses no one.
        Assert.Equal(0, melee.DefenderLost);

        var rangedPastOil = CombatEngine.ResolveCityDefenseBattle(Army(24, 50, TroopType.Bowmen), Army(100, 5),
            new CityDefensesDto { WallArchersLevel = 0, BoilingOilLevel = 10 }, new Random(1));
        // The same 24 troops as bowmen are not hit by the oil, so they reach the garrison and kill
        // some of it.
        Assert.True(rangedPastOil.DefenderLost > 0);
    }

    [Fact]
    public void ResolveCampBattle_IsRepeatableForASeed_AndAStrongMarchClearsTheCamp()
    {
        var camp = CampDefinitionLoader.GetCamp("wildland_lair")!;
        // Builds the same army, hero and oath on each call, with only the seed varying, so two
        // runs with seed 42 can be compared.
        CampCombatResult Run(long seed) => CombatEngine.ResolveCampBattle(
            new CombatArmy
            {
                UnitCount = 100, PhysicalAttack = 10,
                TroopBreakdown = new() { [TroopType.Knights] = 60, [TroopType.Bowmen] = 40 },
                AssignedHeroStats = [new HeroStats(100, 20, 80, 90, 40, 60)],
                OathSkillIds = ["ember_oath"],
            }, camp, 3, seed, [1]);

        var a = Run(42);
        var b = Run(42);
        Assert.True(a.AttackerWon);
        Assert.True(a.Rounds > 1);
        Assert.Equal(a.Rounds, b.Rounds);
        Assert.Equal(a.AttackerLost, b.AttackerLost);
        // Even the event logs match, so the whole battle replays identically for a seed.
        Assert.Equal(a.EventLog, b.EventLog);
        // The per-type casualties add up to the total attacker loss, and the camp is cleared
        // because every defender is lost.
        Assert.Equal(a.AttackerLost, a.TroopCasualties.Values.Sum());
        Assert.Equal(a.DefenderInitialCount, a.DefenderLost);
        // The hero stat is keyed by the hero id taken from its oath skill id.
        Assert.Equal("ember", Assert.Single(a.HeroStats).HeroDefId);
    }

    [Fact]
    public void ResolveCampBattle_WithoutHeroes_CreditsTheLeadCommander_AndMarksAllFallenOnDefeat()
    {
        var camp = CampDefinitionLoader.GetCamp("corruption_heart")!;
        // A weak army of 20 with attack 1 and no heroes (null) against a strong camp.
        var result = CombatEngine.ResolveCampBattle(Army(20, 1), camp, 30, 5, null);

        Assert.False(result.AttackerWon);
        // Losses never exceed the troops on either side.
        Assert.Equal(20, result.AttackerLost);
        Assert.InRange(result.DefenderLost, 1, result.DefenderInitialCount);
        var lead = Assert.Single(result.HeroStats);
        // With no heroes, a "Lead Commander" entry takes the credit, and on defeat it is marked as
        // fallen and void-weakened.
        Assert.Equal("Lead Commander", lead.HeroDefId);
        Assert.True(lead.Fell);
        Assert.True(lead.VoidWeakened);
    }

    /// <summary>
    /// Water beats fire and earth beats water for 1.25. The losing side gets a plain 1.0 and no
    /// penalty. Light and shadow each get 1.2 against the other, and unrelated pairs stay at 1.0.
    /// </summary>
    [Theory]
    [InlineData(ElementType.Water, ElementType.Fire, 1.25f)]
    [InlineData(ElementType.Earth, ElementType.Water, 1.25f)]
    [InlineData(ElementType.Fire, ElementType.Water, 1.0f)]
    [InlineData(ElementType.Light, ElementType.Shadow, 1.2f)]
    [InlineData(ElementType.Shadow, ElementType.Light, 1.2f)]
    [InlineData(ElementType.Light, ElementType.Fire, 1.0f)]
    public void GetElementMultiplier_FollowsTheCycle(ElementType attacker, ElementType defender, float expected) =>
        Assert.Equal(expected, CombatEngine.GetElementMultiplier(attacker, defender));

    /// <summary>
    /// Each counter gives 1.15 in one direction only; reversed pairs and scouts get 1.0.
    /// </summary>
    [Theory]
    [InlineData(TroopType.Infantry, TroopType.Bowmen, 1.15f)]
    [InlineData(TroopType.Bowmen, TroopType.Infantry, 1.0f)]
    [InlineData(TroopType.Cavalry, TroopType.Mages, 1.15f)]
    [InlineData(TroopType.Mages, TroopType.Spearmen, 1.15f)]
    [InlineData(TroopType.Scout, TroopType.Knights, 1.0f)]
    public void GetTroopMultiplier_CountersOnlyOneWay(TroopType attacker, TroopType defender, float expected) =>
        Assert.Equal(expected, CombatEngine.GetTroopMultiplier(attacker, defender));

    [Fact]
    public void GetArmyTroopMultiplier_WeighsTheBreakdownByUnits_LeavingScoutsOut()
    {
        var defender = Army(1, 0, TroopType.Spearmen);
        var mixed = Army(0, 0);
        mixed.TroopBreakdown = new() { [TroopType.Bowmen] = 30, [TroopType.Infantry] = 20, [TroopType.Scout] = 50 };
        // Worked example: 30 bowmen at 1.15 and 20 infantry at 1.0 average to (34.5 + 20) / 50 =
        // 1.09. The 50 scouts are not counted, and the result is compared to 3 decimals.
        Assert.Equal(1.09f, CombatEngine.GetArmyTroopMultiplier(mixed, defender), 3);

        var scoutsOnly = Army(0, 0);
        scoutsOnly.TroopBreakdown = new() { [TroopType.Scout] = 10 };
        // An army of scouts only has nothing to weigh, so it stays neutral at 1.0.
        Assert.Equal(1.0f, CombatEngine.GetArmyTroopMultiplier(scoutsOnly, defender));
        // With no breakdown set, a bowmen army gets the full 1.15 against spearmen.
        Assert.Equal(1.15f, CombatEngine.GetArmyTroopMultiplier(Army(5, 0, TroopType.Bowmen), defender));
    }

    [Fact]
    public void CalculateSurvivingBreakdown_KeepsProportions_AndSumsToTheSurvivors()
    {
        var original = new Dictionary<TroopType, int> { [TroopType.Spearmen] = 3, [TroopType.Bowmen] = 3 };
        // Splitting 3 and 3 down to 5 survivors gives a total of 5 with spearmen keeping 3, so the
        // rounding leftover lands on spearmen here.
        var five = CombatEngine.CalculateSurvivingBreakdown(original, 5);
        Assert.Equal(5, five.Values.Sum());
        Assert.Equal(3, five[TroopType.Spearmen]);

        // Zero survivors gives zero for every entry.
        Assert.All(CombatEngine.CalculateSurvivingBreakdown(original, 0).Values, v => Assert.Equal(0, v));
        // A survivor count above the original total returns the original counts, so the result is
        // capped at what was there.
        Assert.Equal(original, CombatEngine.CalculateSurvivingBreakdown(original, 99));
        // An empty breakdown stays empty.
        Assert.Empty(CombatEngine.CalculateSurvivingBreakdown(new(), 5));
    }
}
