using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Aggregated view of the alliance capital distribution state.
/// </summary>
public record CapitalDistributionOverviewDto(
    int AllianceId,
    bool CanEditRules,
    bool CanApproveOrVeto,
    CapitalStoresDto Stores,
    List<RankResourceAllotmentDto> ActiveAllotments,
    FairShareValidationResult CurrentFairShareStatus,
    PendingDistributionRuleChangeDto? PendingChange,
    RankResourceAllotmentDto? MyDailyAllotment,
    bool CanClaimToday,
    string? ClaimDenyReason,
    DateTime? LastClaimedUtc,
    List<DistributionChangeLogEntryDto> ChangeLog);

/// <summary>Request to propose a new allotment configuration.</summary>
public record UpdateDistributionRulesRequest(
    Guid RequestId,
    List<RankResourceAllotmentDto> Allotments);

/// <summary>Response from <see cref="UpdateDistributionRulesRequest"/>.</summary>
public record UpdateDistributionRulesResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    bool IsPendingKingApproval,
    FairShareValidationResult? Validation,
    CapitalDistributionOverviewDto? Overview);

/// <summary>Approve or veto a pending distribution rule change.</summary>
public record ReviewDistributionChangeRequest(
    Guid RequestId,
    long ChangeId,
    bool Approve);
