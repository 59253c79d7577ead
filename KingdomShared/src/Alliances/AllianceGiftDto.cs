/*
 * Carries one alliance gift as a positional record: its sender, an optional recipient player or
 * rank, honor, resource and item amounts, creation and expiry times, and two claim flags.
 */
using System;

namespace Kingdom.Shared.Alliances
{
    /// <summary>
    /// Instances compare equal when every field value matches.
    /// </summary>
    public record AllianceGiftDto(
        int Id,
        int AllianceId,
        string GiftSource,
        int SenderPlayerId,
        string SenderName,
        int? RecipientPlayerId,
        int? RecipientRank,
        string Title,
        string? Note,
        long HonorAmount,
        long FoodAmount,
        long WoodAmount,
        long StoneAmount,
        long IronAmount,
        string? ItemId,
        int ItemQty,
        DateTime CreatedUtc,
        DateTime ExpiresUtc,
        bool IsClaimedByMe,
        bool CanClaimByMe);
}
