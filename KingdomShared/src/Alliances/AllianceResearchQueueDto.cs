using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// One entry in the alliance research queue, exposed to the client.
/// </summary>
public record AllianceResearchQueueDto(
    int Id,
    string TechId,
    string TechName,
    int TargetLevel,
    int StartedByPlayerId,
    string StartedByDisplayName,
    DateTime StartedUtc,
    DateTime CompletesUtc);
