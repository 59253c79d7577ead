/*
 * Describes one alliance treasury ledger entry with gross, fee and net amounts, optional actor and
 * target players with display names, optional reason text, and a UTC creation time.
 */
using System;

namespace Kingdom.Shared.Alliances
{
    public record AllianceTreasuryLedgerDto(
        long Id,
        int AllianceId,
        string EntryType,
        string ResourceType,
        long GrossAmount,
        long FeeAmount,
        long NetAmount,
        int? ActorPlayerId,
        string? ActorDisplayName,
        int? TargetPlayerId,
        string? TargetDisplayName,
        string? ReasonText,
        DateTime CreatedUtc);
}
