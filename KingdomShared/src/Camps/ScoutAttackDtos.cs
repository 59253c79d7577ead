/*
 * Positional records holding reward options, enemy units counted per troop type, and stamina
 * figures for scouting and attacking.
 */
using System;
using Kingdom.Shared;

namespace Kingdom.Shared.Camps;

// Daten-Transfer-Objekte für die Aufklärungs- und Angriffs-Endpunkte.

public record RewardOptionDto(string DisplayName, string ChanceText);

public record EnemyUnitDto(string UnitId, string DisplayName, TroopType TroopType, int Count);

/// <summary>
/// NextPointUtc and FullUtc are optional and default to null.
/// </summary>
public record StaminaDto(
    int Current,
    int Max,
    int AttackCost,
    int ScoutCost,
    DateTime? NextRegenAt,
    DateTime? NextPointUtc = null,
    DateTime? FullUtc = null);
