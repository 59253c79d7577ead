using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Joiner-initiated leave (pre-depart only). Refunds contribution and
/// decrements current_participants. The creator cannot leave via this
/// path — the creator must use cancel. Marching joiners cannot leave via
/// this path — recall goes through PlayerCityController.RecallMarch.
/// </summary>
public record LeaveAllianceRallyRequest(
    Guid RequestId,
    int RallyId);
