using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Player-facing view of one in-alliance tech's state.
/// </summary>
public record AllianceTechNodeDto(
    string Id,
    string Branch,
    int Tier,
    string Name,
    string Description,
    int CurrentLevel,
    int MaxLevel,
    long CurrentPoints,
    long RequiredPointsForNextLevel,
    long FundsCostForNextLevel,
    int DurationSecondsForNextLevel,
    string EffectKey,
    double EffectPerLevel,
    double CurrentEffectTotal,
    string? PrerequisiteTechId,
    int PrerequisiteLevel,
    bool IsPrerequisiteMet,
    bool IsRecommended,
    bool IsResearching,
    DateTime? ResearchCompletesUtc);
