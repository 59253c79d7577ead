/*
 * Records carrying the data for one placement check: an obstacle on the map, and the target,
 * player, alliance and zone state for a proposed position.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Placement;

/// <summary>
/// IsCapital, IsPlayerCity and Name default to false, false and empty when omitted.
/// </summary>
public record PlacementObstacle(
    int Id,
    int NodeType,
    float WorldX,
    float WorldY,
    bool IsCapital = false,
    bool IsPlayerCity = false,
    string Name = "");

/// <summary>
/// Target coordinates are integers, unlike obstacle coordinates; Obstacles and IgnoreNodeId default
/// to null.
/// </summary>
public record PlacementValidationContext(
    PlacementTargetType TargetType,
    int WorldX,
    int WorldY,
    int PlayerAllianceId,
    int PlayerRankId,
    int AllianceLevel,
    long AllianceFunds,
    HashSet<int> OwnedZoneIds,
    HashSet<int> CorruptedZoneIds,
    bool HasActiveWar,
    bool HasExistingCapital,
    bool IsRelocating,
    IReadOnlyList<PlacementObstacle>? Obstacles = null,
    int? IgnoreNodeId = null);
