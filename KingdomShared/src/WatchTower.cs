/*
 * Carries city wall tower state between layers. Each tower reports its level, its upgrade timing
 * and a capacity looked up from WatchTowerConfig by level. A per-layer summary groups the towers,
 * and two request bodies name a tower by wall layer and slot.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared;

public class CityWallTowerDto
{
    public int    CityId       { get; set; }
    public int    WallLayer    { get; set; }
    public int    Slot         { get; set; }
    public int    Level        { get; set; }
    public DateTime? UpgradeEndUtc { get; set; }

    /// <summary>
    /// Compares against DateTime.UtcNow, so UpgradeEndUtc is read as UTC; an end time already past
    /// counts as not upgrading even while still set.
    /// </summary>
    public bool IsUpgrading => UpgradeEndUtc.HasValue && UpgradeEndUtc.Value > DateTime.UtcNow;
    /// <summary>
    /// Truncates toward zero and clamps at zero: 90.7 seconds left gives 90, and an end 5 seconds
    /// ago gives 0.
    /// </summary>
    public int SecondsRemaining => UpgradeEndUtc.HasValue
        ? Math.Max(0, (int)(UpgradeEndUtc.Value - DateTime.UtcNow).TotalSeconds)
        : 0;

    /// <summary>
    /// Returns Level unchanged, even during an upgrade.
    /// </summary>
    public int EffectiveLevel => Level;
    public int Capacity => WatchTowerConfig.GetTowerCapacity(Level);
}

public class WallTowersDefenseSummaryDto
{
    public int WallLayer           { get; set; }
    public int WallLevel           { get; set; }
    public int UnlockedSlots       { get; set; }
    public int TotalTowerCapacity  { get; set; }
    public double AverageTowerLevel { get; set; }

    public List<CityWallTowerDto> Towers { get; set; } = new();
}

public class UpgradeCityTowerRequest
{
    public int WallLayer { get; set; }
    public int Slot      { get; set; }
}

public class AdminSetCityTowerRequest
{
    public int PlayerId  { get; set; }
    public int WallLayer { get; set; }
    public int Slot      { get; set; }
    public int Level     { get; set; }
}
