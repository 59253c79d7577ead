namespace Kingdom.Shared.Alliances;

/// <summary>
/// Points, funds and duration needed to research one alliance tech node to TargetLevel.
/// </summary>
public record AllianceTechLevelSpec(
    int TargetLevel,
    long RequiredPoints,
    long FundsCost,
    int DurationSeconds);
