/*
 * Request records for scouting or attacking a camp, each naming a RequestId and the target node
 * id.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared;

namespace Kingdom.Shared.Camps;

public record ScoutCampRequest(Guid RequestId, int TargetNodeId);

/// <summary>
/// PresetIndex is optional and defaults to null.
/// </summary>
public record AttackCampRequest(
    Guid RequestId,
    int TargetNodeId,
    Dictionary<TroopType, int> TroopBreakdown,
    List<string> HeroIds,
    int? PresetIndex = null);
