/*
 * Positional record carrying one placed camp's identity, type, levels, state, world coordinates,
 * optional despawn time and first-clear availability.
 */
using System;

namespace Kingdom.Shared.Camps;

public record CampNodeDto(
    int Id,
    string CampTypeId,
    string DisplayName,
    int Level,
    int ZoneLevel,
    CampState State,
    int WorldX,
    int WorldY,
    DateTime? DespawnAt,
    bool IsFirstClearAvailable);
