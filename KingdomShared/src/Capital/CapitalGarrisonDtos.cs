using System;

namespace Kingdom.Shared.Capital;

/// <summary>
/// POST /v1/capital/claim-daily-tribute — idempotent daily tribute delivery.
/// </summary>
public record ClaimDailyTributeRequest(Guid RequestId);

/// <summary>
/// Carries the outcome of a tribute claim; the Granted fields list what this claim delivered,
/// alongside Success, ErrorCode and Message. GrantedSpeedupItemId names the speedup item and
/// GrantedSpeedupQuantity its count. Aether is an int while the five base resources are long.
/// </summary>
public record ClaimDailyTributeResponse(
    bool Success,
    string ErrorCode,
    string Message,
    int TierClaimed,
    long GrantedFood,
    long GrantedWood,
    long GrantedStone,
    long GrantedIron,
    long GrantedGold,
    int GrantedAether,
    string GrantedSpeedupItemId,
    int GrantedSpeedupQuantity,
    bool GrantedStarstone
);

/// <summary>
/// GET /v1/capital/levy-troops — Response group for capital levy preview.
/// </summary>
public record CapitalLevyGroupDto(
    TroopType TroopType,
    string TroopDisplayName,
    int Tier,
    int AvailableCount,
    int WoundedCount,
    int DeployedCount
);

/// <summary>
/// Response for GET /v1/capital/garrison-settings.
/// Includes worked-example data for the minimum-garrison threshold.
/// </summary>
public record CapitalGarrisonSettingsDto(
    bool AutoReinforceEnabled,
    int MinGarrisonValue,
    bool MinGarrisonIsPercent,
    int ComputedMinGarrisonCount,
    AutoReinforcePreviewCalculation WorkedExample1Target,
    AutoReinforcePreviewCalculation WorkedExample2Targets
);
