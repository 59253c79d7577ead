/*
 * Immutable positional record holding one camp type's settings: level range, respawn and optional
 * despawn timing, power scaling, enemy templates, rewards, stamina and damage modifiers.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Camps;

/// <summary>
/// Record equality compares UnitTemplates by list reference, not by its contents; RallyOnly and
/// RequiredAllianceLevel become false and 0 when omitted.
/// </summary>
public record CampDefinition(
    string Id,
    string DisplayName,
    int LevelMin,
    int LevelMax,
    int RespawnMinutes,
    double? DespawnAfterHours,
    bool OneClearPerPlayer,
    double PowerBase,
    double PowerGrowth,
    List<EnemyUnitTemplate> UnitTemplates,
    CampRewardTable Rewards,
    CampFirstClearBonus FirstClearBonus,
    CampStaminaConfig Stamina,
    double MagicDamageTakenModifier,
    double PhysicalDamageTakenModifier,
    int VoidAuraLevel,
    bool RallyOnly = false,
    int RequiredAllianceLevel = 0);
