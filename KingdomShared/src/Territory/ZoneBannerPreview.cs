using System;

namespace Kingdom.Shared.Territory;

/// <summary>
/// Request a read-only preview of whether you may place a banner in a specific zone.
/// </summary>
public record ZoneBannerPreviewRequest(Guid RequestId, int ZoneId, int WorldX, int WorldY);

/// <summary>
/// Response for <see cref="ZoneBannerPreviewRequest"/>. Costs and durations describe
/// the banner if it is then placed. DenyReason, when set, explains why placement is refused.
/// </summary>
public record ZoneBannerPreviewResponse(
    bool CanPlace,
    string? DenyReason,
    int ZoneId,
    string ZoneName,
    string LevelBand,
    int ZoneTier,
    int WorldX,
    int WorldY,
    long ClaimCostFunds,
    long DailyUpkeepFunds,
    int EstablishDurationSeconds,
    int CurrentBanners,
    int MaxBanners,
    bool IsAdjacentToOwnedZone,
    ZoneTierBenefitsDefinition Benefits);
