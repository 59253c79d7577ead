/*
 * Immutable records describing an alliance's rally overview, the camp targets it may choose and
 * the request that starts a rally.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Pairs the rally limits and start flag with the active, recent and target lists.
/// </summary>
public record AllianceRalliesOverviewDto(
    int AllianceId,
    int AllianceLevel,
    int BreachProgress,
    int MaxConcurrentRallies,
    int MaxParticipantsPerRally,
    bool CanStartRally,
    List<AllianceRallyDto> ActiveRallies,
    List<AllianceRallyDto> RecentRallies,
    List<AllianceRallyTargetOptionDto> AvailableTargets
);

/// <summary>
/// Each option names a map node and its camp.
/// </summary>
public record AllianceRallyTargetOptionDto(
    int NodeId,
    long CampId,
    string CampTypeId,
    string DisplayName,
    int Level,
    int WorldX,
    int WorldY,
    int RecommendedPower,
    int VoidAuraLevel,
    bool IsBastion,
    int RequiredAllianceLevel
);

/// <summary>
/// Only RequestId and TargetNodeId are required; prep time defaults to 5 minutes, and the troop,
/// hero and preset fields default to null.
/// </summary>
public record StartAllianceRallyRequest(
    Guid RequestId,
    int TargetNodeId,
    int PrepMinutes = 5,
    Dictionary<TroopType, int>? TroopBreakdown = null,
    List<string>? HeroIds = null,
    int? PresetIndex = null);
