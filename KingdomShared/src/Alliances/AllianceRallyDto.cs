/*
 * Immutable record describing one alliance rally: its leader, target, troop and slot totals,
 * status, timestamps, permission flags and member list.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Record equality compares Members by list reference, not by contents, so two records holding
/// equal but separate lists are unequal.
/// </summary>
public record AllianceRallyDto(
    int Id,
    int AllianceId,
    int LeaderPlayerId,
    string LeaderDisplayName,
    string TargetType,
    int TargetNodeId,
    long TargetCampId,
    string TargetName,
    int TargetLevel,
    float TargetX,
    float TargetY,
    int PrepMinutes,
    int MaxSlots,
    int CurrentSlots,
    int TotalTroops,
    long TotalPower,
    AllianceRallyStatus Status,
    DateTime CreatedUtc,
    DateTime LaunchesUtc,
    DateTime? ArrivesUtc,
    DateTime? CompletedUtc,
    string? ResultSummary,
    bool CanJoin,
    bool CanLeave,
    bool CanCancel,
    bool CanLaunchNow,
    List<AllianceRallyMemberDto> Members);
