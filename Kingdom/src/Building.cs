/*
 * Holds one city building's level, wall layer, and its upgrade and troop-training timers, with
 * server data able to overwrite the local state. Timers are stored as absolute UTC end times. The
 * Remaining properties count down from those end times, and the Check methods must be polled to
 * finish a job, raising the level or returning the trained units. Costs, durations, hourly rates
 * and default troop types come from GameConstants, based on the current type and level.
 */
using System;
using Kingdom.Shared;

/// <summary>
/// Data model for a building in the player's city.
/// </summary>
public class Building
{
    /// <summary>Unique building id from the server DB. 0 = not yet synced.</summary>
    public int Id { get; private set; }

    public BuildingType Type { get; private set; }

    /// <summary>Building level. Starts at 1.</summary>
    public int Level { get; private set; } = 1;

    /// <summary>
    /// Which concentric wall layer this building occupies.
    /// </summary>
    public int WallLayer { get; set; } = 1;

    public bool IsUpgrading { get; private set; } = false;
    public DateTime UpgradeEndTime { get; private set; } = DateTime.MinValue;

    public bool IsTraining { get; private set; } = false;
    public DateTime TrainingEndTime { get; private set; } = DateTime.MinValue;
    public int UnitsInTraining { get; private set; } = 0;
    public TroopType? TrainingTroopType { get; private set; }

    public int TrainingUnits => UnitsInTraining;

    /// <summary>
    /// Clamped at 0, so an expired timer or the MinValue default reads 0 rather than a negative
    /// number.
    /// </summary>
    public int RemainingUpgradeSeconds =>
        (int)Math.Max(0, (UpgradeEndTime - DateTime.UtcNow).TotalSeconds);

    public int RemainingTrainingSeconds =>
        (int)Math.Max(0, (TrainingEndTime - DateTime.UtcNow).TotalSeconds);

    public Building(BuildingType type)
    {
        Type = type;
        Level = 1;
        // Castle (type 0) = layer 0; training buildings = layer 2; everything else = layer 1.
        WallLayer = type == BuildingType.Castle ? 0
            : GameConstants.IsTrainingBuilding(type) ? 2 : 1;
        IsUpgrading = false;
        IsTraining = false;
    }

    public void ClearServerBinding() {
        Id = 0;
    }

    /// <summary>Apply server data to local state (server authority).</summary>
    public void SyncFromServer(BuildingDto dto) {
        Id = dto.Id;
        Type = dto.Type;
        Level = dto.Level;
        WallLayer = dto.WallLayer;
        IsUpgrading = dto.IsUpgrading;
        // The server sends seconds left, which become a local UTC end time. If the server reports
        // an upgrade with 0 seconds left, the previous local end time is kept as it is.
        if (dto.IsUpgrading && dto.UpgradeSecondsLeft > 0) {
            UpgradeEndTime = DateTime.UtcNow.AddSeconds(dto.UpgradeSecondsLeft);
        } else if (!dto.IsUpgrading) {
            IsUpgrading = false;
        }
        IsTraining = dto.IsTraining;
        UnitsInTraining = dto.TrainingUnits;
        TrainingTroopType = dto.TrainingTroopType;
        // Follows the same end-time rule as upgrades. Units and troop type are copied even when
        // the server reports no training.
        if (dto.IsTraining && dto.TrainingSecondsLeft > 0) {
            TrainingEndTime = DateTime.UtcNow.AddSeconds(dto.TrainingSecondsLeft);
        } else if (!dto.IsTraining) {
            IsTraining = false;
            TrainingTroopType = null;
        }
    }

    public void RestoreLevel(int level) {
        // Levels below 1 are raised to 1, so 0 or -3 becomes 1. No upper bound is applied here.
        Level = Math.Max(1, level);
    }

    public int GetWoodCost()
    {
        // The cost is for upgrading from the current level, so read it before Level changes.
        return GameConstants.GetUpgradeWoodCost(Type, Level);
    }

    public int GetFoodCost()
    {
        return GameConstants.GetUpgradeFoodCost(Type, Level);
    }

    public int GetStoneCost()
    {
        return GameConstants.GetUpgradeStoneCost(Type, Level);
    }

    public void StartUpgrade(int durationInSeconds = 0)
    {
        // A running upgrade is never restarted or extended.
        if (IsUpgrading) return;

        // A duration of zero or less means the GameConstants duration for this type and level is
        // used.
        if (durationInSeconds <= 0)
            durationInSeconds = GameConstants.GetUpgradeDurationSeconds(Type, Level);

        IsUpgrading = true;
        UpgradeEndTime = DateTime.UtcNow.AddSeconds(durationInSeconds);
    }

    public bool CheckUpgradeComplete()
    {
        // Returns true once per finished upgrade, because IsUpgrading is cleared in the same step.
        if (IsUpgrading && DateTime.UtcNow >= UpgradeEndTime)
        {
            IsUpgrading = false;
            Level++;
            return true;
        }
        return false;
    }

    public void InstantCompleteUpgrade()
    {
        // Raises the level even when no upgrade was running, with no MaxLevel cap.
        IsUpgrading = false;
        Level++;
    }

    public void InstantSetLevel(int newLevel)
    {
        IsUpgrading = false;
        // Out-of-range levels are clamped, so 0 becomes 1 and anything above MaxLevel becomes
        // MaxLevel.
        Level = System.Math.Clamp(newLevel, 1, GameConstants.MaxLevel);
    }

    public void StartTraining(int units, int durationInSeconds = 0, TroopType? troopType = null)
    {
        if (IsTraining) return;

        // When no troop type is given, the one this building type trains is used. The default
        // duration depends on level, unit count and troop type.
        var ttype = troopType ?? GameConstants.GetTroopTypeForBuilding(Type);
        if (durationInSeconds <= 0)
            durationInSeconds = GameConstants.GetTrainingDurationSeconds(Level, units, ttype);

        IsTraining = true;
        UnitsInTraining = units;
        TrainingTroopType = ttype;
        TrainingEndTime = DateTime.UtcNow.AddSeconds(durationInSeconds);
    }

    public int CheckTrainingComplete()
    {
        if (IsTraining && DateTime.UtcNow >= TrainingEndTime)
        {
            IsTraining = false;
            // Hands the units back once and then zeroes the count. TrainingTroopType stays set.
            int trained = UnitsInTraining;
            UnitsInTraining = 0;
            return trained;
        }
        return 0;
    }

    public int GetResourceRate()
    {
        // The hourly rate is truncated to an int, so 12.9 becomes 12.
        return (int)GameConstants.GetHourlyResourceRate(Type, Level);
    }
}
