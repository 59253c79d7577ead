/*
 * Reply record with a success flag, a nullable error code and message, and a zone id.
 */
namespace Kingdom.Shared.Territory
{
    public record RemoveZoneBannerResponse(
        bool Success,
        string? ErrorCode,
        string? Message,
        int ZoneId);
}
