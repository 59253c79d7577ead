using System;

namespace Kingdom.Shared.Alliances;

/// <summary>Propose or accept a ceasefire in a war.</summary>
public record ProposeOrAcceptCeasefireRequest(
    Guid RequestId,
    int WarId,
    bool DevForce = false);

/// <summary>Result of an alliance war or ceasefire operation, with the diplomacy overview.</summary>
public record AllianceDiplomacyWarOpResponse(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    AllianceDiplomacyWarOverviewDto? Overview = null);

/// <summary>Client-safe emblem spec.</summary>
public record AllianceEmblemSpecDto(
    string Shape = "heater",
    string PrimaryColor = "#1D4ED8",
    string SecondaryColor = "#F59E0B",
    string BorderColor = "#FBBF24",
    string SymbolId = "crown");

/// <summary>One succession vote row.</summary>
public record AllianceSuccessionVoteDto(
    int VoterPlayerId,
    string VoterDisplayName,
    int CandidatePlayerId,
    string CandidateDisplayName,
    DateTime VotedUtc);

/// <summary>Alliance leadership succession candidate.</summary>
public record AllianceSuccessionCandidateDto(
    int PlayerId,
    string DisplayName,
    AllianceRank Rank,
    long TotalContribution,
    long WeeklyContribution,
    int VoteCount,
    DateTime LastLoginUtc);
