/*
 * Reports an alliance territory operation's outcome; error code and message default to empty,
 * overview and banner to null.
 */
using Kingdom.Shared.Territory;

namespace Kingdom.Shared.Alliances;

public record AllianceTerritoryOpResponse(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    AllianceTerritoryOverviewDto? Overview = null,
    AllianceBannerDto? Banner = null);
