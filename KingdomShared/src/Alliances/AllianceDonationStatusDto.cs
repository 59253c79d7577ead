/*
 * Carries an alliance's donation status: remaining and maximum donations, an optional refill time
 * with the server's UTC clock, batch sizes, and honor, XP and funds grants per batch.
 */
using System;

namespace Kingdom.Shared.Alliances
{
    public record AllianceDonationStatusDto(
        int RemainingDonations,
        int MaxDonations,
        DateTime? NextRefillUtc,
        DateTime ServerNowUtc,
        int ResourceBatchAmount,
        int GemBatchAmount,
        int ResourceHonorGrant,
        int ResourceXpGrant,
        int ResourceFundsGrant,
        int GemHonorGrant,
        int GemXpGrant,
        int GemFundsGrant);
}
