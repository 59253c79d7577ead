using System;

namespace Kingdom.Shared.Territory;

/// <summary>
/// Place-request for a banner in a specific zone.
/// </summary>
public record PlaceZoneBannerRequest(Guid RequestId, int ZoneId, int WorldX, int WorldY);

/// <summary>
/// Place-response. On success it carries the placed banner and its zone; on failure
/// an ErrorCode and message.
/// </summary>
public record PlaceZoneBannerResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    ZoneBannerDto? Banner,
    WorldZoneDto? Zone);
