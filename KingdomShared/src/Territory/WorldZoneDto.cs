namespace Kingdom.Shared.Territory;

/// <summary>
/// One world zone as the map shows it: the owning alliance (null when unclaimed), the viewer's
/// relation to it, its corruption state and its banner.
/// </summary>
public record WorldZoneDto(
    int ZoneId,
    int? OwnerAllianceId,
    string? OwnerAllianceTag,
    string OwnerAllianceName,
    string? OwnerEmblemJson,
    ViewerRelation ViewerRelation,
    ZoneCorruptionState CorruptionState,
    int? BannerId,
    BannerState BannerState);
