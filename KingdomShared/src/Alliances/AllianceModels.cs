/*
 * Immutable positional records carry alliance membership data: one holds a single player's
 * membership with allowed actions, active sanctions and pending counts, the other a member's
 * summary with power, activity and position.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// The last four parameters default to 0, so callers may omit them.
/// </summary>
public record MyMembershipDto(
    int AllianceId,
    int PlayerId,
    AllianceRank Rank,
    AllianceRole Roles,
    string? CustomTitle,
    DateTime JoinedUtc,
    long PersonalHonor,
    long WeeklyContribution,
    long MonthlyContribution,
    List<AllianceAction> AllowedActions,
    List<ActiveSanctionDto> ActiveSanctions,
    int UnreadNoticesCount = 0,
    int PendingHelpsCount = 0,
    int PendingGiftsCount = 0,
    int PermissionFlags = 0);

/// <summary>
/// WorldX, WorldY and PermissionFlags default to 0 when omitted.
/// </summary>
public record MemberDto(
    int PlayerId,
    string DisplayName,
    AllianceRank Rank,
    AllianceRole Roles,
    string? CustomTitle,
    long Power,
    int CastleLevel,
    long WeeklyContribution,
    long MonthlyContribution,
    ActivityBucket ActivityBucket,
    DateTime LastActiveUtc,
    DateTime JoinedUtc,
    int WorldX = 0,
    int WorldY = 0,
    int PermissionFlags = 0);
