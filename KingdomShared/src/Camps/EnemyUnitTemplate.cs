/*
 * Holds an enemy unit's identity, troop type, base count and per-level count.
 */
namespace Kingdom.Shared.Camps;

public record EnemyUnitTemplate(
    string UnitId,
    string DisplayName,
    TroopType TroopType,
    int CountBase,
    int CountPerLevel);
