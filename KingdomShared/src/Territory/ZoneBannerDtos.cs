/*
 * Records that list alliance emblems with their tag, hash and JSON, and that carry zone update
 * pushes.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Territory
{
    public record GetAllianceEmblemsResponse(
        List<AllianceEmblemLookupItemDto> Emblems);

    public record AllianceEmblemLookupItemDto(
        int AllianceId,
        string AllianceTag,
        string EmblemHash,
        string EmblemJson);

    /// <summary>
    /// Banner is nullable, so a zone update can arrive without a banner.
    /// </summary>
    public record ZoneUpdatePushDto(
        WorldZoneDto Zone,
        ZoneBannerDto? Banner,
        string EventReason);
}
