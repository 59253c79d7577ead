/*
 * Bundles an alliance summary with its XP, funds, marshal and banneret limits, the requesting
 * member's own membership, pinned notices and perks.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// The trailing counts, war-lock flag and crown fields default to zero, false or null, so callers
/// may leave them out.
/// </summary>
public record AllianceDetailDto(
    AllianceSummaryDto Summary,
    long CurrentXp,
    long NextLevelXp,
    long AllianceFunds,
    int BreachProgress,
    int MaxMarshals,
    int MaxBannerets,
    MyMembershipDto Me,
    List<NoticeDto> PinnedNotices,
    List<AlliancePerkDto> Perks,
    int UnreadNoticesCount = 0,
    int PendingApplicationsCount = 0,
    bool IsWarLocked = false,
    int? PendingCrownTargetPlayerId = null,
    DateTime? PendingCrownExpiresUtc = null);
