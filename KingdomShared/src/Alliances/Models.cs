/*
 * Immutable records that carry alliance succession results, admin resource grants and per-action
 * permission rules, holding data only.
 */
using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Optional fields default to empty strings, false or null, so a failure can be built from Success
/// and ErrorCode alone.
/// </summary>
public record AllianceSuccessionOpResponse
(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    bool CrownTransferred = false,
    int? NewKingPlayerId = null,
    string NewKingDisplayName = null,
    AllianceSuccessionAndActivityOverviewDto Overview = null
);

/// <summary>
/// Every amount defaults to zero and AllianceId to null, so callers set only what they grant.
/// </summary>
public record AdminAllianceGiveResourcesRequest
(
    long Funds = 0,
    long Food = 0,
    long Wood = 0,
    long Stone = 0,
    long Iron = 0,
    long Xp = 0,
    long Honor = 0,
    bool RefillDonations = false,
    int? AllianceId = null
);

/// <summary>
/// Marshal and Banneret each get a separate target-rank cap, daily limit and duration limit.
/// </summary>
public record AlliancePermissionRule
(
    AllianceAction Action,
    AllianceRank MinRank,
    AllianceRole AllowedRoles,
    bool RequiresLowerTargetRank,
    AllianceRank? MaxTargetRankForMarshal,
    AllianceRank? MaxTargetRankForBanneret,
    int DailyLimitForMarshal,
    int DailyLimitForBanneret,
    int MaxDurationMinutesForMarshal,
    int MaxDurationMinutesForBanneret,
    string RequiredWhoDescription,
    string ActionVerbDescription
);

