/*
 * Summarizes an alliance's gifts: King's gift allowance and daily cap, alliance funds, storehouse
 * stocks, and the active gifts.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances
{
    /// <summary>
    /// Record equality compares ActiveGifts by list reference, not by its contents.
    /// </summary>
    public record AllianceGiftsOverviewDto(
        int AllianceId,
        bool CanSendKingsGift,
        int KingsGiftsRemainingToday,
        int KingsGiftsDailyCap,
        long AllianceFunds,
        long StorehouseFood,
        long StorehouseWood,
        long StorehouseStone,
        long StorehouseIron,
        List<AllianceGiftDto> ActiveGifts);
}
