using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// A single row of an alliance's structured action log.
/// </summary>
public record AllianceLogDto(
    long Id,
    int AllianceId,
    string Category,
    string ActionKey,
    int? ActorPlayerId,
    string? ActorDisplayName,
    int? TargetPlayerId,
    string? TargetDisplayName,
    string SummaryText,
    bool IsLeadershipOnly,
    DateTime CreatedUtc);
