/*
 * Records carry alliance territory data: one overview of funds, banner limits and banners, plus
 * requests to place, remove or attack a banner, each tagged with a Guid request id.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared.Territory;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Zones defaults to null when omitted, so readers must handle its absence.
/// </summary>
public record AllianceTerritoryOverviewDto(
    int AllianceId,
    int AllianceLevel,
    long AllianceFunds,
    int CurrentBanners,
    int MaxBanners,
    long BuildCostFunds,
    long DailyUpkeepFunds,
    int TerritoryRadius,
    int TerritoryMarchSpeedBonusPercent,
    bool CanPlaceBanner,
    bool CanRemoveBanner,
    string PlaceBannerDenyReason,
    List<AllianceBannerDto> MyBanners,
    List<AllianceBannerDto> AllWorldBanners,
    List<WorldZoneDto>? Zones = null);

/// <summary>
/// ZoneId is optional and defaults to null.
/// </summary>
public record PlaceAllianceBannerRequest(
    Guid RequestId,
    int WorldX,
    int WorldY,
    int? ZoneId = null);

public record RemoveAllianceBannerRequest(
    Guid RequestId,
    int BannerId);

public record AttackAllianceBannerRequest(
    Guid RequestId,
    int BannerId);
