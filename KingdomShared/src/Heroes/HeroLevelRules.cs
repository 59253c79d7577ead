/*
 * Hero leveling is modeled here: experience needed per level, tome experience values, the level
 * cap set by keep level and stars, and skill upgrade costs. ApplyExpLevels spends added experience
 * level by level against ExpToNext up to GetLevelCap, and GetTotalGoldForLevelGains then prices
 * the levels it reports as gained. All members are pure functions over integers.
 */
using System;

namespace Kingdom.Shared.Heroes;

public static class HeroLevelRules
{
    public const int AbsoluteMaxLevel = 80;

    /// <summary>
    /// The experience curve grows as level to the power 1.8. For example, level 1 needs 120, level
    /// 2 needs 418 and level 10 needs 7571.
    /// </summary>
    public static int ExpToNext(int level) => (int)Math.Round(120.0 * Math.Pow(level, 1.8));
    public static int GoldCost(int level) => level * 50;

    public static int GetTomeExp(string itemId) => itemId switch
    {
        "tome_minor" => 100,
        "tome_major" => 1000,
        "tome_grand" => 10000,
        _ => 0
    };

    public static int CalculateTotalTomeExp(int tomeMinor, int tomeMajor, int tomeGrand)
    {
        // Negative tome counts count as zero. For example, 3 minor and 1 major tomes give 300 +
        // 1000 = 1300 experience.
        return (Math.Max(0, tomeMinor) * GetTomeExp("tome_minor"))
             + (Math.Max(0, tomeMajor) * GetTomeExp("tome_major"))
             + (Math.Max(0, tomeGrand) * GetTomeExp("tome_grand"));
    }

    /// <summary>
    /// For example, starting at level 1 with 0 experience, adding 1300 at keep level 10 and 0★
    /// gives a cap of 20. Spending 120 reaches level 2 and spending 418 reaches level 3, leaving
    /// 762, which is less than the 867 needed for the next level, so the result is (3, 762, 2).
    /// </summary>
    public static (int NewLevel, int NewExp, int LevelsGained) ApplyExpLevels(int currentLevel, int currentExp, int addedExp, int keepLevel, int currentStars)
    {
        int maxLevel = GetLevelCap(keepLevel, currentStars);
        if (currentLevel >= maxLevel || addedExp <= 0) 
            return (currentLevel, currentExp, 0);

        int expAccumulated = currentExp + addedExp;
        int newLevel = currentLevel;
        int levelsGained = 0;

        while (newLevel < maxLevel)
        {
            int needed = ExpToNext(newLevel);
            if (expAccumulated >= needed)
            {
                expAccumulated -= needed;
                newLevel++;
                levelsGained++;
            }
            else break;
        }

        int nextNeeded = ExpToNext(newLevel);
        // At the cap, leftover experience is held one point below the next requirement, so a
        // raised cap never causes an instant free level-up from banked experience.
        int newExp = (newLevel >= maxLevel) ? Math.Min(expAccumulated, nextNeeded - 1) : expAccumulated;
        if (newExp < 0) newExp = 0;

        return (newLevel, newExp, levelsGained);
    }

    private static readonly int[] StarLevelCaps = { 20, 30, 40, 50, 60, 70, AbsoluteMaxLevel };

    public static int GetLevelCap(int keepLevel, int currentStars)
    {
        int starCap = currentStars switch
        {
            0 => StarLevelCaps[0],
            1 => StarLevelCaps[1],
            2 => StarLevelCaps[2],
            3 => StarLevelCaps[3],
            4 => StarLevelCaps[4],
            5 => StarLevelCaps[5],
            _ => AbsoluteMaxLevel
        };
        // The keep cap is twice the keep level, with keep levels below 1 treated as 1. For
        // example, keep level 12 at 3★ gives min(24, 50) = 24.
        int keepCap = Math.Max(1, keepLevel) * 2;
        return Math.Min(keepCap, starCap);
    }

    public static int GetSkillUpgradeRelicCost(int currentSkillLevel) => Math.Max(1, currentSkillLevel) * 5;
    public static int GetSkillUpgradeGoldCost(int currentSkillLevel) => Math.Max(1, currentSkillLevel) * 1000;

    /// <summary>
    /// Each star adds one skill level to the base of 4, up to 10, which 6★ reaches.
    /// </summary>
    public static int GetMaxSkillLevel(int stars) => Math.Min(10, 4 + stars);

    /// <summary>
    /// This charges GoldCost for each level reached rather than the starting level. For example,
    /// starting at level 3 and gaining 2 levels costs 200 + 250 = 450 gold, and gaining 0 levels
    /// costs 0.
    /// </summary>
    public static int GetTotalGoldForLevelGains(int startingLevel, int levelsGained)
    {
        int total = 0;
        for (int i = 1; i <= levelsGained; i++)
        {
            total += GoldCost(startingLevel + i);
        }
        return total;
    }
}
