/*
 * Holds the data shape for capital buildings: each definition carries unlock level, base costs,
 * cost and time multipliers and effect values, plus optional production, storage and garrison
 * figures, and a config record groups the definitions in one list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

/// <summary>
/// The parameters from BaseHourlyProduction on have defaults, so a caller may omit them.
/// </summary>
public record CapitalBuildingDefinition(
    CapitalBuildingId Id,
    string DisplayName,
    string Category,
    int UnlockCastleLevel,
    int MaxLevel,
    string Description,
    string EffectSummaryTemplate,
    long BaseCostFood,
    long BaseCostWood,
    long BaseCostStone,
    long BaseCostIron,
    long BaseCostGold,
    long BaseCostFunds,
    double CostMultiplier,
    int BaseBuildSeconds,
    double TimeMultiplier,
    double EffectPerLevel,
    double SecondaryEffectPerLevel,
    double MaxEffectCap,
    long BaseHourlyProduction = 0,
    double ProductionMultiplier = 1.0,
    string ResourceProduced = "",
    long BaseStorageCapacity = 0,
    double StorageMultiplier = 1.0,
    double ProtectedFraction = 0.0,
    int BaseGarrisonCap = 0,
    int GarrisonCapPerLevel = 0,
    double LevyStatMultiplier = 0.6
);

/// <summary>
/// The property attribute maps the JSON key "_note" onto Note.
/// </summary>
public record CapitalBuildingsConfig(
    [property: JsonPropertyName("_note")]
    string Note,
    List<CapitalBuildingDefinition> Buildings
);
