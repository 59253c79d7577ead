/*
 * Keeps the city tables and formulas: copy limits, castle unlock levels, time and cost factors,
 * plot and builder counts, castle upgrade prerequisites and Steward rules. The Steward needs
 * castle level 10 plus one of two things: an expiry time, extended by
 * CalculateExtendedStewardExpiryUtc, or earned hours limited by ClampStewardGrant. The Verify
 * methods take no input and change no state. Each one runs fixed checks against these tables and
 * returns a pass flag with a readable per-check result string.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared;

// Shared rules for city buildings / Steward
public static class CityBuildingRules
{
    /// <summary>
    /// This one value sets three things: when the Steward unlocks, when the third LumberMill
    /// unlocks, and the first castle level with a prerequisite (through GetCastlePrerequisites).
    /// Changing it moves all three.
    /// </summary>
    public const int StewardUnlockCastleLevel = 10;
    /// <summary>
    /// ClampStewardGrant uses this weekly limit and the balance limit below, both 60 hours.
    /// </summary>
    public const int StewardEarnedWeeklyCapHours = 60;
    public const int StewardEarnedMaxBalanceHours = 60;
    /// <summary>
    /// Also sets the length of the "7d" rental option.
    /// </summary>
    public const int StewardTrialDays = 7;

    public readonly struct StewardRentalOption
    {
        public string Code { get; }
        public TimeSpan Duration { get; }
        public int DiamondCost { get; }

        public StewardRentalOption(string code, TimeSpan duration, int diamondCost)
        {
            Code = code;
            Duration = duration;
            DiamondCost = diamondCost;
        }
    }

    // Max copies per building type
    // Farm 4, LumberMill 4, Quarry 3, IronMine 3, Mint 2, all others 1
    public static int GetMaxCopies(BuildingType type) => type switch
    {
        BuildingType.Farm => 4,
        BuildingType.LumberMill => 4,
        BuildingType.Quarry => 3,
        BuildingType.IronMine => 3,
        BuildingType.Mint => 2,
        _ => 1
    };

    // copyIndex 0 = first, 1 = second, ...
    // Castle: single copy at level 1
    public static int GetUnlockCastleLevel(BuildingType type, int copyIndex)
    {
        // int.MaxValue means "never unlocks". Negative indices get it, indices past a type's last
        // copy get it, and so does any type missing from the switch below.
        if (copyIndex < 0) return int.MaxValue;
        // Farm's first two copies both unlock at castle level 1. The third LumberMill copy follows
        // StewardUnlockCastleLevel rather than a literal.
        return type switch
        {
            BuildingType.Castle => copyIndex == 0 ? 1 : int.MaxValue,
            BuildingType.Farm => copyIndex switch
            {
                0 => 1, 1 => 1, 2 => 8, 3 => 20, _ => int.MaxValue
            },
            BuildingType.LumberMill => copyIndex switch
            {
                0 => 1, 1 => 3, 2 => StewardUnlockCastleLevel, 3 => 22, _ => int.MaxValue
            },
            // Quarry (ends at 3 copies)
            BuildingType.Quarry => copyIndex switch
            {
                0 => 5, 1 => 12, 2 => 25, _ => int.MaxValue
            },
            BuildingType.IronMine => copyIndex switch
            {
                0 => 15, 1 => 24, 2 => 35, _ => int.MaxValue
            },
            BuildingType.Mint => copyIndex switch
            {
                0 => 12, 1 => 30, _ => int.MaxValue
            },
            BuildingType.Vault => copyIndex == 0 ? 2 : int.MaxValue,
            BuildingType.HallOfStarwardens => copyIndex == 0 ? 3 : int.MaxValue,
            BuildingType.Academy => copyIndex == 0 ? 4 : int.MaxValue,
            BuildingType.Hospital => copyIndex == 0 ? 6 : int.MaxValue,
            BuildingType.DrillGrounds => copyIndex == 0 ? 8 : int.MaxValue,
            BuildingType.Embassy => copyIndex == 0 ? 9 : int.MaxValue,
            BuildingType.TradingPost => copyIndex == 0 ? 11 : int.MaxValue,
            BuildingType.Barracks => copyIndex == 0 ? 1 : int.MaxValue,
            BuildingType.SpearmanBarracks => copyIndex == 0 ? 3 : int.MaxValue,
            BuildingType.BowmanBarracks => copyIndex == 0 ? 5 : int.MaxValue,
            BuildingType.CavalryBarracks => copyIndex == 0 ? 7 : int.MaxValue,
            BuildingType.MageTower => copyIndex == 0 ? 12 : int.MaxValue,
            _ => int.MaxValue
        };
    }

    /// <summary>
    /// Castle is in no group. VerifyBuildMenuRules walks these groups to check that each listed
    /// type appears once and can be unlocked.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, BuildingType[] Types)> BuildMenuGroups =
        new (string, BuildingType[])[]
        {
            ("Resources", new[] { BuildingType.Farm, BuildingType.LumberMill, BuildingType.Quarry, BuildingType.IronMine, BuildingType.Mint }),
            ("Military", new[] { BuildingType.Barracks, BuildingType.SpearmanBarracks, BuildingType.BowmanBarracks, BuildingType.CavalryBarracks, BuildingType.MageTower, BuildingType.DrillGrounds, BuildingType.Hospital }),
            ("Development", new[] { BuildingType.Academy, BuildingType.Vault, BuildingType.HallOfStarwardens, BuildingType.Embassy, BuildingType.TradingPost })
        };

    /// <summary>
    /// Types not named here get the default of 0.06, the same as the hall and barracks groups.
    /// Castle is the 1.00 baseline.
    /// </summary>
    public static double GetTimeFactor(BuildingType type) => type switch
    {
        BuildingType.Castle => 1.00,
        BuildingType.Academy => 0.45,
        BuildingType.Vault => 0.30,
        BuildingType.DrillGrounds => 0.38,
        BuildingType.Farm or BuildingType.LumberMill or BuildingType.Quarry or BuildingType.IronMine or BuildingType.Mint => 0.03,
        BuildingType.HallOfStarwardens or BuildingType.Hospital or BuildingType.Embassy or BuildingType.TradingPost => 0.06,
        BuildingType.Barracks or BuildingType.SpearmanBarracks or BuildingType.BowmanBarracks or BuildingType.CavalryBarracks or BuildingType.MageTower => 0.06,
        _ => 0.06
    };

    // Cost multiplier per building type
    public static double GetCostFactor(BuildingType type) => type switch
    {
        BuildingType.Castle => 1.00,
        BuildingType.Academy => 0.75,
        BuildingType.Vault => 0.45,
        BuildingType.DrillGrounds => 0.55,
        BuildingType.Farm or BuildingType.LumberMill or BuildingType.Quarry or BuildingType.IronMine => 0.30,
        BuildingType.Mint => 0.40,
        BuildingType.HallOfStarwardens => 0.60,
        BuildingType.Hospital => 0.45,
        BuildingType.Embassy => 0.40,
        BuildingType.TradingPost => 0.35,
        BuildingType.Barracks or BuildingType.SpearmanBarracks or BuildingType.BowmanBarracks or BuildingType.CavalryBarracks or BuildingType.MageTower => 0.50,
        _ => 0.50
    };

    // Keep = 4; Inner = 6 from castle 30; Middle = 10 from 15
    // Outer = 16
    public static int GetPlotCount(WallLayer layer, int castleLevel) => layer switch
    {
        WallLayer.Keep => 4,
        WallLayer.Inner => castleLevel >= 30 ? 6 : 0,
        WallLayer.Middle => castleLevel >= 15 ? 10 : 0,
        WallLayer.Outer => 16,
        _ => 0
    };

    // 1 builder (castle 1) +1 at 8 +1 at 20 = 3 max
    public static int GetBuilderQueueCount(int castleLevel) =>
        castleLevel >= 20 ? 3 : (castleLevel >= 8 ? 2 : 1);

    // Castle prerequisites: from target level 11 one building (rotating Academy, Vault, DrillGrounds) at target level - 2

    private static readonly BuildingType[] CastlePrereqRotation = new BuildingType[] { BuildingType.Academy, BuildingType.Vault, BuildingType.DrillGrounds };

    /// <summary>
    /// The level just below the target selects the rotation slot, and the minimum level is target
    /// minus 2. Example: target 11 gives neighbor 10; 10 % 3 = 1 selects Vault, with minimum level
    /// 9. Target 12 gives DrillGrounds at 10, and target 13 gives Academy at 11.
    /// </summary>
    public static IReadOnlyList<(BuildingType Type, int MinLevel)> GetCastlePrerequisites(int targetCastleLevel)
    {
        int neighbor = targetCastleLevel - 1;
        // A target of 10 or below needs no building.
        if (neighbor < StewardUnlockCastleLevel) return Array.Empty<(BuildingType Type, int MinLevel)>();
        BuildingType prereq = CastlePrereqRotation[neighbor % CastlePrereqRotation.Length];
        return new[] { (Type: prereq, MinLevel: neighbor - 1) };
    }

    /// <summary>
    /// The expiry must be strictly later than nowUtc. A null expiry counts as inactive, and so does
    /// a castle below level 10 even with time left.
    /// </summary>
    public static bool IsStewardActive(int castleLevel, DateTime? stewardExpiresUtc, DateTime nowUtc) =>
        castleLevel >= StewardUnlockCastleLevel && stewardExpiresUtc.HasValue && stewardExpiresUtc.Value > nowUtc;

    /// <summary>
    /// Less than one full earned hour does not count.
    /// </summary>
    public static bool HasEarnedStewardHours(int castleLevel, double earnedHours) =>
        castleLevel >= StewardUnlockCastleLevel && earnedHours >= 1d;

    /// <summary>
    /// Takes the smallest of three amounts: the request, the weekly room left and the balance room
    /// left, never going below 0. Example: (12, 55, 0) gives min(12, min(5, 60)) = 5. A weekEarned
    /// above 60 makes the room negative, so the result is 0.
    /// </summary>
    public static double ClampStewardGrant(double requested, double weekEarned, double balance) =>
        Math.Max(0d, Math.Min(requested, Math.Min(StewardEarnedWeeklyCapHours - weekEarned, StewardEarnedMaxBalanceHours - balance)));

    // Only resource buildings are steward-eligible
    public static bool IsStewardEligible(BuildingType type) => type switch
    {
        BuildingType.Farm or BuildingType.LumberMill or BuildingType.Quarry or BuildingType.IronMine or BuildingType.Mint => true,
        _ => false
    };

    /// <summary>
    /// Hours of Steward time given by each alliance source.
    /// </summary>
    public static class StewardQuestRewardHours
    {
        public const int AllianceDailyTask = 2;
        public const int AllianceWeeklyGoal = 12;
        public const int AllianceWeeklyContributionChest = 6;
    }

    /// <summary>
    /// Listed in order of length: 1, 7 and 30 days, each with its diamond cost.
    /// </summary>
    public static readonly IReadOnlyList<StewardRentalOption> StewardRentalOptions = new[]
    {
        new StewardRentalOption("1d", TimeSpan.FromDays(1), 250),
        new StewardRentalOption("7d", TimeSpan.FromDays(StewardTrialDays), 1200),
        new StewardRentalOption("30d", TimeSpan.FromDays(30), 3600)
    };

    public static DateTime CalculateExtendedStewardExpiryUtc(DateTime? currentExpiresUtc, DateTime nowUtc, TimeSpan duration)
    {
        // An expiry still in the future is extended from its own end, so no time is lost. A past
        // or null expiry restarts from nowUtc. Example: expiry at now+2d plus 7d gives now+9d.
        var baseTime = currentExpiresUtc.HasValue && currentExpiresUtc.Value > nowUtc
            ? currentExpiresUtc.Value
            : nowUtc;
        return baseTime + duration;
    }

    public static (bool Success, string Details) VerifyStewardRules()
    {
        // A fixed UTC instant keeps the checks independent of the real clock.
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var future = now.AddDays(1);
        bool t1 = !IsStewardActive(9, future, now);
        bool t2 = IsStewardActive(10, future, now);
        // Doubles are compared within 1e-9 rather than with ==.
        bool t3 = Math.Abs(ClampStewardGrant(12d, 55d, 0d) - 5d) < 1e-9;
        bool t4 = Math.Abs(ClampStewardGrant(2d, 0d, 59.5) - 0.5) < 1e-9;
        bool ok = t1 && t2 && t3 && t4;
        string details =
            $"IsStewardActive(9,future,now)==false:{t1}, IsStewardActive(10,future,now)==true:{t2}, " +
            $"ClampStewardGrant(12,55,0)==5:{t3}, ClampStewardGrant(2,0,59.5)==0.5:{t4}";
        return (ok, details);
    }

    public static (bool Success, string Details) VerifyCityRules()
    {
        // These match the rotation traced at GetCastlePrerequisites: 10 gives none, then Vault,
        // DrillGrounds and Academy.
        var prereq10 = GetCastlePrerequisites(10);
        var prereq11 = GetCastlePrerequisites(11);
        var prereq12 = GetCastlePrerequisites(12);
        var prereq13 = GetCastlePrerequisites(13);
        bool t1 = prereq10.Count == 0;
        bool t2 = prereq11.Count == 1 && prereq11[0].Type == BuildingType.Vault && prereq11[0].MinLevel == 9;
        bool t3 = prereq12.Count == 1 && prereq12[0].Type == BuildingType.DrillGrounds && prereq12[0].MinLevel == 10;
        bool t4 = prereq13.Count == 1 && prereq13[0].Type == BuildingType.Academy && prereq13[0].MinLevel == 11;
        // Checks both sides of the 8 and 20 builder thresholds, plus a high level.
        bool t5 = GetBuilderQueueCount(7) == 1;
        bool t6 = GetBuilderQueueCount(8) == 2;
        bool t7 = GetBuilderQueueCount(19) == 2;
        bool t8 = GetBuilderQueueCount(20) == 3;
        bool t9 = GetBuilderQueueCount(60) == 3;
        bool ok = t1 && t2 && t3 && t4 && t5 && t6 && t7 && t8 && t9;
        string details =
            $"P10Empty:{t1}, P11Vault9:{t2}, P12Drill10:{t3}, P13Acad11:{t4}, " +
            $"Q7:{t5}, Q8:{t6}, Q19:{t7}, Q20:{t8}, Q60:{t9}";
        return (ok, details);
    }

    public static (bool Success, string Details) VerifyBuildMenuRules()
    {
        // Collects every listed type; a failed Add means a type appears in more than one place.
        var all = new HashSet<BuildingType>();
        bool uniqueness = true, availability = true, durations = true, copyTableMonotonic = true;
        foreach (var (_, types) in BuildMenuGroups)
        {
            foreach (var t in types)
            {
                if (!all.Add(t)) uniqueness = false;
                // Each listed type's first copy must unlock at some level.
                if (GetUnlockCastleLevel(t, 0) == int.MaxValue) availability = false;
                // The timeSec returned by GameConstants.GetConstructionCost must be at least 3.
                if (GameConstants.GetConstructionCost(t).timeSec < 3) durations = false;
                int max = GetMaxCopies(t);
                // Across the copies, unlock levels must be finite, no higher than
                // GameConstants.MaxLevel and non-decreasing. The index right after the last copy
                // must return int.MaxValue, so the table never offers more copies than
                // GetMaxCopies.
                int prev = 0;
                for (int i = 0; i < max; i++)
                {
                    int lvl = GetUnlockCastleLevel(t, i);
                    if (lvl == int.MaxValue || lvl > GameConstants.MaxLevel || lvl < prev) copyTableMonotonic = false;
                    prev = lvl;
                }
                if (GetUnlockCastleLevel(t, max) != int.MaxValue) copyTableMonotonic = false;
            }
        }

        // Castle prerequisite buildings unlock by castle 9
        bool stewardGateParity = GetUnlockCastleLevel(BuildingType.Academy, 0) <= 9 && GetUnlockCastleLevel(BuildingType.Vault, 0) <= 9 && GetUnlockCastleLevel(BuildingType.DrillGrounds, 0) <= 9;
        // The first IronMine must unlock no earlier than castle level 15.
        bool ironMineUnlocksAt15OrLater = GetUnlockCastleLevel(BuildingType.IronMine, 0) >= 15;
        // Count appears only in the details string and is not part of the pass flag.
        var ok = uniqueness && availability && durations && stewardGateParity && ironMineUnlocksAt15OrLater && copyTableMonotonic;
        var details = $"Count:{all.Count}, AllUnlockable:{availability}, NoDuplicates:{uniqueness}, MinDur3s:{durations}, PrereqsLE9:{stewardGateParity}, IronMineGE15:{ironMineUnlocksAt15OrLater}, CopyTableOK:{copyTableMonotonic}";
        return (ok, details);
    }
}
