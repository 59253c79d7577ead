using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

/// <summary>
/// One-stop dashboard payload for Alliance → Capital → Garrison / Training / Hospital tabs.
/// Bundles levy buckets, caps, training timing, current settings, the recent dispatch
/// log, and whether the requesting player opted out.
/// </summary>
public record CapitalGarrisonOverviewDto(
    int AllianceId,
    int BarracksLevel,
    int HouseOfMendingLevel,
    int WarRoomLevel,
    int BlacksmithLevel,

    int TotalAvailableLevies,
    int TotalGarrisonCap,
    int TotalWoundedLevies,
    int TotalHospitalCap,

    bool IsTraining,
    TroopType? TrainingTroopType,
    int TrainingCount,
    DateTime? TrainingEndsUtc,

    bool PlayerAutoReinforceOptOut,
    bool CanManageGarrisonSettings,

    CapitalGarrisonSettingsDto Settings,
    List<CapitalLevyGroupDto> LevyGroups,
    List<CapitalAutoReinforceLogEntryDto> RecentDispatches,

    int MaxUnlockedLevyTier = 1,
    int TrainingTier = 1,
    bool CanTrainOrHealLevies = false,
    int DispatchesLastHour = 0,
    int MaxDispatchesPerHour = 6)
{
    /// <summary>Levy squads by type and tier with their condition, for the Training tab's squad cards and healing.</summary>
    public List<LevyTroopHit> Levies { get; init; } = new();

    /// <summary>Squads the House of Mending heals per batch.</summary>
    public int HealBatchSize { get; init; }

    /// <summary>Shields and weapons held in the capital's armoury.</summary>
    public int TotalShields { get; init; }
    public int TotalWeapons { get; init; }

    /// <summary>One line of text per benefit the unlocked levy tiers give.</summary>
    public List<string> UnlockedTierBenefits { get; init; } = new();

    /// <summary>Squads with injured troops (MinHp above zero), the ones the House of Mending can heal.</summary>
    [JsonIgnore]
    public int MedicInjuredCount => Levies?.Count(h => h.MinHp > 0) ?? 0;
}

/// <summary>
/// Train one or more levy troops directly from the Capital Training tab.
/// </summary>
public record TrainCrownLeviesRequest(
    Guid RequestId,
    TroopType TroopType,
    int Count,
    int Tier = 0);
