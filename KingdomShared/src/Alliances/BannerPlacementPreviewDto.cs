/*
 * Immutable record carrying a preview of placing a banner at a world position: whether placement
 * is allowed, a denial reason and code, costs, duration, banner counts, distances and zone
 * details.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances {
    /// <summary>
    /// Parameters from ZoneId onward are optional; BenefitsInPlainWords defaults to null rather
    /// than an empty list, so readers must check for null.
    /// </summary>
    public record BannerPlacementPreviewDto(
        bool CanPlace,
        string DenyReason,
        int WorldX,
        int WorldY,
        int Radius,
        int CurrentBanners,
        int MaxBanners,
        long BuildCostFunds,
        long DailyUpkeepFunds,
        int BuildDurationSeconds,
        double DistanceFromDarkRealmCenter,
        double NearestEnemyBannerDistance,
        int ZoneId = 0,
        string ZoneName = "",
        string LevelBand = "",
        int ZoneTier = 1,
        bool IsFirstBanner = false,
        bool IsAdjacentToOwnedZone = false,
        string DenyCode = "",
        List<string> BenefitsInPlainWords = null);
}
