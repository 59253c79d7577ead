namespace Kingdom.Shared;

/// <summary>
/// Watch-tower rules: defender slots unlocked by wall level, tower capacity,
/// level factor against attacking scouts and upgrade costs.
///
/// Slot count derives from the player's wall level:
/// 1 slot unlocked at wall level 1, plus one more slot per three wall levels (capped at 8).
/// Wall must be built before posts can be manned; GetSlotsForWallLevel(0) is 0.
///
/// Capacity formula: Capacity = 5 + 3 × TowerLevel (0 when the tower is not built).
/// </summary>
public static class WatchTowerConfig
{
    public const int MaxTowerLevel = 20;
    public const int MaxSlotsPerWallLayer = 8;
    public const int MaxSlotsPerLayer = MaxSlotsPerWallLayer;

    /// <summary>
    /// 0 when the wall is not yet built. Otherwise 1 slot at wall level 1 plus 1 per three wall levels
    /// (capped at 8): 1-3→1, 4-6→2, 7-9→3, 10-12→4, 13-15→5, 16-18→6, 19-21→7, 22+→8.
    /// </summary>
    public static int GetSlotsForWallLevel(int wallLevel)
    {
        if (wallLevel <= 0) return 0;
        // Integer division steps up every three levels: level 4 gives 1+1=2, level 22 gives 8, and
        // higher levels are capped at 8.
        var slots = 1 + ((wallLevel - 1) / 3);
        return Math.Clamp(slots, 1, MaxSlotsPerWallLayer);
    }

    /// <summary>
    /// 0 when the tower is not built; otherwise 5 + 3 per tower level.
    /// </summary>
    public static int GetTowerCapacity(int towerLevel)
    {
        if (towerLevel <= 0) return 0;
        // Example: a level 20 tower holds 5+60=65.
        return 5 + (3 * towerLevel);
    }

    public static double GetLevelFactor(double avgTowerLevel, double attackerScoutLevel)
    {
        // Each level of difference moves the factor by 5%, clamped to 0.5..1.5; a tower 4 levels
        // above the scout gives 1.2.
        var factor = 1.0 + (0.05 * (avgTowerLevel - attackerScoutLevel));
        return Math.Clamp(factor, 0.5, 1.5);
    }

    public static TowerUpgradeCost GetUpgradeCost(int currentLevel)
    {
        // Prices the next level, clamped to 1..20, so a maxed tower is priced as level 20 again.
        var tier = Math.Clamp(currentLevel + 1, 1, MaxTowerLevel);

        // Materials: Wood = tier * 40, Stone = tier * 80, Iron = tier * 100, Diamonds = (tier - 4) * 50 (from tier 5 onward)
        // Build time in seconds: tier * 5, floored at 4s.
        var wood = tier * 40;
        var stone = tier * 80;
        var iron = tier * 100;
        // Example: tier 6 costs 240 wood, 480 stone, 600 iron, 100 diamonds and takes 30 seconds.
        var diamonds = tier >= 5 ? (tier - 4) * 50 : 0;
        var timeSeconds = Math.Max(4, tier * 5);

        return new TowerUpgradeCost(
            Food: 0,
            Wood: wood,
            Stone: stone,
            Iron: iron,
            Diamonds: diamonds,
            DurationSeconds: timeSeconds);
    }
}
