/*
 * Bundles an alliance's king-succession vote state, auto-kick setting and a list of daily activity
 * points into one immutable record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Positional record, so callers must pass constructor arguments in this exact order;
/// VoteDenyReason and ActorVotedCandidateId are the only nullable members.
/// </summary>
public record AllianceSuccessionAndActivityOverviewDto(
    int AllianceId,
    int KingPlayerId,
    string KingDisplayName,
    DateTime KingLastLoginUtc,
    double KingOfflineDays,
    bool IsSuccessionVoteOpen,
    bool IsAutoSuccessionDue,
    int ActiveMarshalCount,
    int VotesNeededForMajority,
    bool CanActorVote,
    string? VoteDenyReason,
    int? ActorVotedCandidateId,
    List<AllianceSuccessionCandidateDto> Candidates,
    List<AllianceSuccessionVoteDto> CurrentVotes,
    bool AutoKickInactiveSquires,
    bool CanToggleAutoKick,
    int InactiveSquireCount,
    List<AllianceDailyActivityPointDto> Activity30Days);
