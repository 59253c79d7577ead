/*
 * Positional records hold capital data: each building level's resource costs, build time and
 * effect values, and each plot's ring, position and unlock castle level.
 */
namespace Kingdom.Shared.Capital;

public record CapitalBuildingLevelSpec(
    int TargetLevel,
    long FoodCost,
    long WoodCost,
    long StoneCost,
    long IronCost,
    long GoldCost,
    long FundsCost,
    int BuildDurationSeconds,
    double PrimaryEffectValue,
    double SecondaryEffectValue);

/// <summary>
/// PreferredBuildingId is nullable, so a plot may have no preferred building.
/// </summary>
public record CapitalPlotDefinition(
    int PlotIndex,
    CapitalPlotRing Ring,
    string RingDisplayName,
    float LocalX,
    float LocalY,
    CapitalBuildingId? PreferredBuildingId,
    int UnlockCastleLevel);
