/*
 * Immutable records carry alliance moderation calls: issuing and revoking sanctions, submitting
 * appeals and reviewing them, each tagged with a Guid request identifier. A further record reports
 * one member's read and acknowledgment state for a notice.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances;

// ---------------------------------------------------------------------------
// Moderation requests/responses
// ---------------------------------------------------------------------------

public record IssueSanctionRequest(
    Guid RequestId,
    int TargetPlayerId,
    SanctionType SanctionType,
    string ReasonCategory,
    string Note,
    int? DurationMinutes = null,
    int? PenaltyPercent = null,
    AllianceFeature RestrictedFeatures = AllianceFeature.None);

/// <summary>
/// Reason may be omitted and is then an empty string.
/// </summary>
public record RevokeSanctionRequest(Guid RequestId, int SanctionId, string Reason = "");

public record SubmitSanctionAppealRequest(Guid RequestId, int SanctionId, string AppealText);

/// <summary>
/// The reduced duration and penalty stay null unless given.
/// </summary>
public record ReviewSanctionAppealRequest(
    Guid RequestId,
    int AppealId,
    AppealOutcome Outcome,
    string ReviewerNote = "",
    int? ReducedDurationMinutes = null,
    int? ReducedPenaltyPercent = null);

/// <summary>
/// Read and acknowledgment each pair a flag with a nullable time.
/// </summary>
public record NoticeReceiptMemberDto(
    int PlayerId,
    string DisplayName,
    AllianceRank Rank,
    bool HasRead,
    DateTime? ReadUtc,
    bool HasAcknowledged,
    DateTime? AcknowledgedUtc);
