using System;
using System.Collections.Generic;
using Kingdom.Shared.Alliances;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Per-rank food/wood/stone/iron/gold allotment.
/// </summary>
public record RankResourceAllotmentDto(
    AllianceRank Rank,
    string RankDisplayName,
    long Food,
    long Wood,
    long Stone,
    long Iron,
    long Gold);

/// <summary>
/// A proposed change to the alliance distribution rule, pending until its
/// <see cref="AutoApprovesUtc"/> deadline.
/// </summary>
public record PendingDistributionRuleChangeDto(
    long ChangeId,
    int ProposedByPlayerId,
    string ProposedByDisplayName,
    DateTime ProposedUtc,
    DateTime AutoApprovesUtc,
    List<RankResourceAllotmentDto> ProposedAllotments);

/// <summary>
/// Single row on the distribution change audit log.
/// </summary>
public record DistributionChangeLogEntryDto(
    long Id,
    int ActorPlayerId,
    string ActorDisplayName,
    string ActionType,
    string SummaryText,
    DateTime CreatedUtc);
