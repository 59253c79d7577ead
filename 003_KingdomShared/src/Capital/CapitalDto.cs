using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Positional record, so equality compares every member; the two list members compare by reference,
/// so copies holding equal lists are unequal. Establishment and terrain members default to null,
/// false and zero when omitted.
/// </summary>
public record CapitalDto(
    int CapitalId, int AllianceId, string AllianceTag, string AllianceName, string EmblemJson,
    int NodeId, int ZoneId, string ZoneName, int WorldX, int WorldY,
    int CastleLevel, CapitalVisualTier VisualTier, string VisualTierDisplayName,
    long Prestige, SeasonCrownType ActiveCrown, string ActiveSkinId,
    bool IsUnderUnrest, DateTime? UnrestEndsUtc,
    bool IsShielded, DateTime? ShieldEndsUtc,
    int DefeatsLast24h, DateTime? NextMoveAvailableUtc,
    int ActiveBuildQueues, int MaxBuildQueues, CapitalStoresDto Stores,
    List<CapitalBuildingStateDto> Buildings, List<CapitalWallLayerDto> WallLayers,
    DateTime? EstablishmentEndsUtc = null, bool IsEstablishing = false, int SecondsRemainingEstablish = 0,
    int TerrainSeed = 0);
