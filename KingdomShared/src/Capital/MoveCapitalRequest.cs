/*
 * Request record holding a Guid request identifier, a target zone ID and target world X/Y
 * coordinates.
 */
using System;

namespace Kingdom.Shared.Capital;

public record MoveCapitalRequest(
    Guid RequestId,
    int TargetZoneId,
    int TargetWorldX,
    int TargetWorldY);
