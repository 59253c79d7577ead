/*
 * Records for alliance sanctions: an appeal with its sanction, issuer, appellant and review
 * details, a request to confirm or reject a sanction, and a player with rank and recent warning
 * count.
 */
using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// The reviewer fields and ReviewedUtc are nullable, so an appeal can be represented before anyone
/// has reviewed it.
/// </summary>
public record SanctionAppealDto(
    int Id,
    int AllianceId,
    int SanctionId,
    SanctionType SanctionType,
    string SanctionReason,
    int IssuerPlayerId,
    string IssuerDisplayName,
    int AppellantPlayerId,
    string AppellantDisplayName,
    string AppealText,
    AppealOutcome Outcome,
    int? ReviewedByPlayerId,
    string? ReviewedByDisplayName,
    string? ReviewerNote,
    DateTime CreatedUtc,
    DateTime? ReviewedUtc);

public record ConfirmSanctionRequest(
    System.Guid RequestId,
    int SanctionId,
    bool Confirm);

public record EscalationCandidateDto(
    int PlayerId,
    string DisplayName,
    AllianceRank Rank,
    int WarningsLast30Days);
