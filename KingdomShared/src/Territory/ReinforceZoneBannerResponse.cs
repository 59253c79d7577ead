/*
 * Reply record with a success flag, a nullable error code and message, a march id and a banner.
 */
namespace Kingdom.Shared.Territory
{
    public record ReinforceZoneBannerResponse(
        bool Success,
        string? ErrorCode,
        string? Message,
        int MarchId,
        ZoneBannerDto Banner);
}
