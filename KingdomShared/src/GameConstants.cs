/*
 * Holds the game's fixed tuning numbers and the pure formulas built on them: help limits, move
 * costs, march capacity, training, scout levels, resource rates, and lookups from enum values to
 * names, icons and text. Building upgrade costs all come from one castle curve.
 * GetCastleRawMinutes interpolates a time between anchor levels, GetUpgradeCost turns that time
 * into resources with two-significant-digit rounding, and other buildings scale the castle figures
 * by factors from CityBuildingRules. VerifyCostCurve checks that chain against expected castle
 * values. No method keeps state, so they can be called in any order.
 */
using System;

namespace Kingdom.Shared;

public static class GameConstants
{
    public const int MaxLevel = 60;
    public const int FreeFinishSeconds = 300;

    public const int StarterKnightCount = 10;
    public const int StarterScoutCount = 10;
    public const int BaseMoveWoodCost = 50;
    public const int BaseMoveStoneCost = 50;
    public const float BaseMarchSpeed = 120f;
    public const int MaxScoutLevel = 10;

    public const string ScoutIcon    = "\U0001F575\uFE0F";
    public const string ScoutTooltip = "Gathers intel on enemies. Cannot fight.";

    /// <summary>
    /// Grows by one help for every three embassy levels and is capped at 20, for example level 9
    /// gives 3 + 3 = 6, and level 51 or higher gives 20.
    /// </summary>
    public static int GetMaxHelpsPerTask(int embassyLevel) => Math.Min(20, 3 + (embassyLevel / 3));

    /// <summary>
    /// The divisor is held at 1 or more so zero or negative input never divides by zero, for
    /// example 600 seconds gives 0.1. The result never drops below 0.01, so at 10000 seconds the
    /// raw 0.006 becomes 0.01.
    /// </summary>
    public static double GetHelpReductionFraction(int totalSeconds) => Math.Max(0.01, 60.0 / Math.Max(1, totalSeconds));

    /// <summary>
    /// Both resources take the same surcharge of one unit per 10 world units of straight-line
    /// distance on top of the base 50.
    /// </summary>
    public static (int Wood, int Stone) GetMoveCost(float startX, float startY, float endX, float endY)
    {
        float dist = (float)Math.Sqrt(Math.Pow(endX - startX, 2) + Math.Pow(endY - startY, 2));
        // The cast truncates, so a distance of 305 adds 30 and a move cost of (80, 80) results.
        int extra  = (int)(dist * 0.1f);
        return (BaseMoveWoodCost + extra, BaseMoveStoneCost + extra);
    }

    /// <summary>
    /// Level is raised to at least 1, so level 0 gives 250. Each level above 1 adds 200, so level
    /// 10 gives 2050.
    /// </summary>
    public static int GetMaxMarchCapacity(int castleLevel) => 250 + ((Math.Max(1, castleLevel) - 1) * 200);
    /// <summary>
    /// Adds one group per ten castle levels but never returns fewer than 3: level 30 gives 4 and
    /// level 60 gives 7.
    /// </summary>
    public static int GetMaxStarwardenGroups(int castleLevel) => Math.Max(3, 1 + (Math.Max(1, castleLevel) / 10));

    /// <summary>
    /// Castle build minutes at chosen levels, listed in rising level order, which the interpolation
    /// loop depends on to find the surrounding pair.
    /// </summary>
    private static readonly (int Level, double Minutes)[] CastleTimeAnchors =
    {
        (2,  1.0),
        (5,  8.0),
        (10, 75.0),
        (15, 600.0),
        (18, 1500.0),
        (20, 2400.0),
        (25, 5200.0),
        (30, 7200.0),
        (35, 8800.0),
        (40, 10200.0),
        (45, 11600.0),
        (50, 13000.0),
        (55, 14600.0),
        (60, 16500.0),
    };

    /// <summary>
    /// Returns an anchor's minutes on an exact level match. Between two anchors it interpolates
    /// geometrically, so the time grows by a constant ratio per level: level 3 lies a third of the
    /// way from (2, 1) to (5, 8), giving 1 × 8^(1/3) = 2 minutes.
    /// </summary>
    private static double GetCastleRawMinutes(int targetLevel)
    {
        // Levels below 2 are read as level 2 and levels above MaxLevel as MaxLevel.
        int L = Math.Clamp(targetLevel, 2, MaxLevel);
        for (int i = 0; i < CastleTimeAnchors.Length; i++)
        {
            if (CastleTimeAnchors[i].Level == L)
                return CastleTimeAnchors[i].Minutes;
            if (i + 1 < CastleTimeAnchors.Length &&
                L > CastleTimeAnchors[i].Level && L < CastleTimeAnchors[i + 1].Level)
            {
                int    x1 = CastleTimeAnchors[i].Level;
                double y1 = CastleTimeAnchors[i].Minutes;
                int    x2 = CastleTimeAnchors[i + 1].Level;
                double y2 = CastleTimeAnchors[i + 1].Minutes;
                // Level 12, for example, gives 75 × (600/75)^(2/5), about 172 minutes.
                return y1 * Math.Pow(y2 / y1, (double)(L - x1) / (x2 - x1));
            }
        }
        return CastleTimeAnchors[CastleTimeAnchors.Length - 1].Minutes;
    }

    /// <summary>
    /// Keeps two significant digits. For 4567 the magnitude is 4 and the factor is 100, so 45.67
    /// rounds away from zero to 46 and the result is 4600. Zero or negative input returns 0.
    /// </summary>
    private static int Round2Sig(double value)
    {
        if (value <= 0) return 0;
        double magnitude = Math.Floor(Math.Log10(value)) + 1;
        double factor    = Math.Pow(10, magnitude - 2);
        return (int)Math.Round(Math.Round(value / factor, MidpointRounding.AwayFromZero) * factor);
    }

    /// <summary>
    /// targetLevel is the level being reached, not the current one. Every building type shares the
    /// castle curve, and the castle returns it unscaled.
    /// </summary>
    public static (int food, int wood, int stone, int iron, int gold, int timeSec) GetUpgradeCost(BuildingType type, int targetLevel)
    {
        int L = Math.Clamp(targetLevel, 2, MaxLevel);

        double castleRaw  = GetCastleRawMinutes(L);
        // Level 20 has 2400 minutes, which is 144000 seconds.
        int    castleSec  = (int)(Math.Round(castleRaw * 60));

        // Food is the larger of 60 per level and a term that grows by 8% per level times the
        // castle hours. At level 20 that is 48 × 1.08^18 × 40, about 7672, which rounds to 7700.
        // At level 10 the floor of 600 wins.
        int food  = Round2Sig(Math.Max(60.0 * L, 48.0 * Math.Pow(1.08, L - 2) * (castleRaw / 60.0)));
        int wood  = food;
        int stone = Round2Sig(0.75 * food);
        // Iron is charged only from level 16 and gold only from level 31. Below those levels both
        // stay 0, and the scaled values below keep them at 0.
        int iron  = L >= 16 ? Round2Sig(0.50 * food) : 0;
        int gold  = L >= 31 ? Round2Sig(0.25 * food) : 0;

        if (type == BuildingType.Castle)
            return (food, wood, stone, iron, gold, castleSec);

        double timeFactor = CityBuildingRules.GetTimeFactor(type);
        double costFactor = CityBuildingRules.GetCostFactor(type);
        // Scaled build time never falls below 3 seconds, even when the time factor is tiny.
        int timeSec = Math.Max(3, Round2Sig(castleSec * timeFactor));
        int f2 = Round2Sig(food  * costFactor);
        int w2 = Round2Sig(wood  * costFactor);
        int s2 = Round2Sig(stone * costFactor);
        int i2 = iron > 0 ? Round2Sig(iron * costFactor) : 0;
        int g2 = gold > 0 ? Round2Sig(gold * costFactor) : 0;

        return (f2, w2, s2, i2, g2, timeSec);
    }

    /// <summary>
    /// Construction is priced as reaching level 2.
    /// </summary>
    public static (int food, int wood, int stone, int iron, int gold, int timeSec) GetConstructionCost(BuildingType type)
        => GetUpgradeCost(type, 2);

    /// <summary>
    /// These helpers take the current level and price the next one, so currentLevel 9 returns level
    /// 10 costs.
    /// </summary>
    public static int GetUpgradeWoodCost(BuildingType type, int currentLevel)
        => GetUpgradeCost(type, currentLevel + 1).wood;

    public static int GetUpgradeFoodCost(BuildingType type, int currentLevel)
        => GetUpgradeCost(type, currentLevel + 1).food;

    public static int GetUpgradeStoneCost(BuildingType type, int currentLevel)
        => GetUpgradeCost(type, currentLevel + 1).stone;

    public static int GetUpgradeDurationSeconds(BuildingType type, int currentLevel)
        => GetUpgradeCost(type, currentLevel + 1).timeSec;

    /// <summary>Verify the curve against anchor points.</summary>
    public static (bool ok, string msg) VerifyCostCurve()
    {
        // Each entry holds a level, the expected castle seconds and the expected castle food.
        var anchors = new[]
        {
            (2,  60,      120),
            (5,  480,     300),
            (10, 4500,    600),
            (15, 36000,   1300),
            (20, 144000,  7700),
            (25, 312000,  24000),
            (30, 432000,  50000),
            (35, 528000,  89000),
            (40, 612000,  150000),
            (45, 696000,  250000),
            (50, 780000,  420000),
            (55, 876000,  690000),
            (60, 990000,  1100000),
        };

        bool ok = true;
        string firstMismatch = "";
        foreach (var (lvl, expectedSec, expectedFood) in anchors)
        {
            var r = GetUpgradeCost(BuildingType.Castle, lvl);
            // Both checks allow a 1% deviation from the expected value rather than requiring an
            // exact match.
            bool timeOk = Math.Abs(r.timeSec - expectedSec) <= expectedSec * 0.01;
            bool foodOk = Math.Abs(r.food    - expectedFood) <= expectedFood * 0.01;
            if (!timeOk || !foodOk)
            {
                ok = false;
                // Only the first failing level goes into the message, though every anchor is still
                // checked.
                if (string.IsNullOrEmpty(firstMismatch))
                    firstMismatch = $"L{lvl}: got ({r.timeSec}s,{r.food}f) expected ({expectedSec}s,{expectedFood}f)";
            }
        }

        bool ironGateOk = true;
        // Covers levels 2 to 15, where no iron should be charged. The gold loop covers 2 to 30.
        for (int l = 2; l < 16; l++)
            if (GetUpgradeCost(BuildingType.Castle, l).iron != 0) { ironGateOk = false; break; }

        bool goldGateOk = true;
        for (int l = 2; l < 31; l++)
            if (GetUpgradeCost(BuildingType.Castle, l).gold != 0) { goldGateOk = false; break; }

        string detail = (ok && ironGateOk && goldGateOk)
            ? "All 13 Castle anchors within 1%, iron==0 (<16), gold==0 (<31)."
            : $"AnchorsOk:{ok} ({firstMismatch}), IronGateOk:{ironGateOk}, GoldGateOk:{goldGateOk}";

        return (ok && ironGateOk && goldGateOk, detail);
    }

    /// <summary>
    /// Scouts cost 0.8 food each, rounded up and never less than 1, so 7 scouts cost 6 and 0 scouts
    /// cost 1. Every other troop type costs 2 food per unit.
    /// </summary>
    public static int GetTrainingFoodCost(int barracksLevel, int count, TroopType troopType = TroopType.Knights)
    {
        if (troopType == TroopType.Scout)
        {
            return Math.Max(1, (int)Math.Ceiling(count * 0.8));
        }
        return count * 2;
    }

    public static int GetTrainingCapacity(int barracksLevel)
    {
        // Starts at 50 at level 1 and adds 20 per level, so level 5 gives 130. The level is not
        // clamped.
        return 50 + ((barracksLevel - 1) * 20);
    }

    /// <summary>
    /// Scouts take 0.04 seconds per unit with a 2-second floor, so 100 scouts take 4 seconds. Other
    /// troops take 0.1 seconds per unit with a 4-second floor, so 30 units are held at 4.
    /// </summary>
    public static int GetTrainingDurationSeconds(int barracksLevel, int count, TroopType troopType = TroopType.Knights)
    {
        if (troopType == TroopType.Scout)
        {
            return Math.Max(2, (int)(count * 0.04f));
        }
        return Math.Max(4, (int)(count * 0.1f));
    }

    /// <summary>
    /// Adds 15% per level above 1 after clamping to 1..MaxScoutLevel, so level 10 gives 2.35.
    /// </summary>
    public static double GetScoutLevelMultiplier(int scoutLevel)
    {
        int sl = Math.Clamp(scoutLevel, 1, MaxScoutLevel);
        return 1.0 + 0.15 * (sl - 1);
    }

    /// <summary>
    /// Priced from the current level after clamping. Level 5 costs 1000 food, 750 wood, 500 stone,
    /// 160 gold and 30 seconds. Gold is charged only from level 4.
    /// </summary>
    public static (int food, int wood, int stone, int gold, int seconds) GetScoutUpgradeCost(int currentScoutLevel)
    {
        int sl = Math.Clamp(currentScoutLevel, 1, MaxScoutLevel);
        int food   = sl * 200;
        int wood   = sl * 150;
        int stone  = sl * 100;
        int gold   = sl >= 4 ? (sl - 3) * 80 : 0;
        int seconds = Math.Max(5, sl * 6);
        return (food, wood, stone, gold, seconds);
    }

    /// <summary>
    /// Output grows linearly with level. The Mint yields 35% of a farm's rate, so level 10 gives
    /// 52.5 per hour. Types not listed produce nothing.
    /// </summary>
    public static double GetHourlyResourceRate(BuildingType type, int level)
    {
        return type switch
        {
            BuildingType.IronMine   => level * 4.0,
            BuildingType.Quarry     => level * 8.0,
            BuildingType.LumberMill => level * 12.0,
            BuildingType.Farm       => level * 15.0,
            BuildingType.Mint       => level * 15.0 * 0.35,
            _                       => 0.0,
        };
    }

    public static bool IsTrainingBuilding(BuildingType type)
    {
        return type is BuildingType.Barracks or BuildingType.BowmanBarracks or BuildingType.CavalryBarracks or BuildingType.SpearmanBarracks or BuildingType.MageTower;
    }

    /// <summary>
    /// Types that are not training buildings fall back to Knights, so callers should check
    /// IsTrainingBuilding first.
    /// </summary>
    public static TroopType GetTroopTypeForBuilding(BuildingType type)
    {
        return type switch
        {
            BuildingType.Barracks => TroopType.Knights,
            BuildingType.BowmanBarracks => TroopType.Bowmen,
            BuildingType.CavalryBarracks => TroopType.Cavalry,
            BuildingType.SpearmanBarracks => TroopType.Spearmen,
            BuildingType.MageTower => TroopType.Mages,
            _ => TroopType.Knights,
        };
    }

    /// <summary>
    /// Scouts and Knights share the Barracks, so a troop type does not always survive a round trip
    /// through GetTroopTypeForBuilding: Scout maps to Barracks and back to Knights.
    /// </summary>
    public static BuildingType GetBuildingTypeForTroop(TroopType troop)
    {
        return troop switch
        {
            TroopType.Knights => BuildingType.Barracks,
            TroopType.Scout => BuildingType.Barracks,
            TroopType.Bowmen => BuildingType.BowmanBarracks,
            TroopType.Cavalry => BuildingType.CavalryBarracks,
            TroopType.Spearmen => BuildingType.SpearmanBarracks,
            TroopType.Mages => BuildingType.MageTower,
            _ => BuildingType.Barracks,
        };
    }

    public static string GetTroopDisplayName(TroopType type)
    {
        return type switch
        {
            TroopType.Knights => "Knights",
            TroopType.Spearmen => "Spearmen",
            TroopType.Cavalry => "Cavalry",
            TroopType.Bowmen => "Bowmen",
            TroopType.Mages => "Mages",
            TroopType.Scout => "Scouts",
            _ => "Troops",
        };
    }

    public static string GetTroopIcon(TroopType type)
    {
        return type switch
        {
            TroopType.Knights => "\U0001F6E1\uFE0F",
            TroopType.Spearmen => "\U0001F531",
            TroopType.Cavalry => "\U0001F40E",
            TroopType.Bowmen => "\U0001F3F9",
            TroopType.Mages => "\u2728",
            TroopType.Scout => ScoutIcon,
            _ => "\u2694\uFE0F",
        };
    }

    /// <summary>
    /// Types without an entry show their enum name.
    /// </summary>
    public static string GetBuildingDisplayName(BuildingType type)
    {
        return type switch
        {
            BuildingType.Castle => "Castle",
            BuildingType.Barracks => "Knights Barracks",
            BuildingType.Farm => "Farm",
            BuildingType.LumberMill => "Lumber Mill",
            BuildingType.Quarry => "Quarry",
            BuildingType.IronMine => "Iron Mine",
            BuildingType.BowmanBarracks => "Bowman Barracks",
            BuildingType.CavalryBarracks => "Cavalry Barracks",
            BuildingType.SpearmanBarracks => "Spearman Barracks",
            BuildingType.MageTower => "Mage Tower",
            BuildingType.Academy => "Academy",
            BuildingType.Vault => "Vault",
            BuildingType.Hospital => "Hospital",
            BuildingType.HallOfStarwardens => "Hall of Starwardens",
            BuildingType.Embassy => "Embassy",
            BuildingType.DrillGrounds => "Drill Grounds",
            BuildingType.TradingPost => "Trading Post",
            BuildingType.Mint => "Mint",
            _ => type.ToString(),
        };
    }

    /// <summary>
    /// Unlisted types get an empty string rather than null.
    /// </summary>
    public static string GetTroopDescription(TroopType type)
    {
        return type switch
        {
            TroopType.Knights => "Heavily armored melee warriors with towering shields. Resilient against ranged attacks and Bowmen.",
            TroopType.Spearmen => "Disciplined spear formations designed to brace and counter Cavalry charges.",
            TroopType.Cavalry => "Swift mounted cavalry that flank enemy lines, devastating Knights and Arcane Mages.",
            TroopType.Bowmen => "Long-range archers lethal against unshielded Spearmen and fragile Mages.",
            TroopType.Mages => "Arcane spellcasters who channel destructive energy, bypassing armor to blast Knights and Spearmen.",
            TroopType.Scout => ScoutTooltip,
            _ => "",
        };
    }
}
