using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// A single currently-active sanction row on an alliance's sanctions board.
/// </summary>
/// <remarks>
/// <para>
/// <b>Subject identity.</b> <see cref="TargetPlayerId"/> + <see cref="TargetDisplayName"/>
/// are the targeted character. <see cref="IssuerPlayerId"/> + <see cref="IssuerDisplayName"/>
/// are the player who issued the sanction.
/// </para>
/// </remarks>
public record ActiveSanctionDto(
    int Id,
    int AllianceId,
    int TargetPlayerId,
    string TargetDisplayName,
    int IssuerPlayerId,
    string IssuerDisplayName,
    SanctionType SanctionType,
    string ReasonCategory,
    string Note,
    int? DurationMinutes,
    int? PenaltyPercent,
    AllianceFeature RestrictedFeatures,
    DateTime CreatedUtc,
    DateTime? ExpiresUtc,
    bool IsActive,
    bool CanAppeal,
    AppealOutcome? AppealOutcome = null);
