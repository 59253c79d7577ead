/*
 * Positional records that carry an alliance invite, a player who could be invited, and one page of
 * such players together with invite-limit counters.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

public record AllianceInviteDto(
    int Id,
    int AllianceId,
    string AllianceName,
    string? AllianceTag,
    int InviterPlayerId,
    string InviterDisplayName,
    int TargetPlayerId,
    string TargetDisplayName,
    string? Message,
    int Status,
    DateTime CreatedUtc,
    DateTime ExpiresUtc
);

/// <summary>
/// Time fields here are whole-minute integers, unlike the DateTime stamps on an invite.
/// </summary>
public record InviteCandidateDto(
    int PlayerId,
    string DisplayName,
    long Power,
    int CastleLevel,
    bool IsOnline,
    int LastActiveMinutesAgo,
    bool InvitePending,
    int InviteExpiresInMinutes,
    int CooldownMinutesLeft
);

/// <summary>
/// Items holds one page, and the last three counters ride along with it.
/// </summary>
public record InviteCandidatePageDto(
    List<InviteCandidateDto> Items,
    int Page,
    int PageSize,
    int TotalCount,
    int PendingInvites,
    int MaxPendingInvites,
    int DeclineCooldownHours
);
