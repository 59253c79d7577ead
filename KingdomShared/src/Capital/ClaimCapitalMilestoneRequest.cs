/*
 * Immutable record pairing a request Guid with the milestone castle level to claim.
 */
using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

public record ClaimCapitalMilestoneRequest(
    Guid RequestId,
    int MilestoneCastleLevel
);
