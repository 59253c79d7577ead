/*
 * Immutable records describing a camp before battle: enemy strength, stamina cost, lock state and
 * possible rewards, with an optional nested per-resource reward breakdown.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Camps;

/// <summary>
/// The last five parameters default to null, so callers may omit them; record equality compares the
/// List fields by reference.
/// </summary>
public record CampPreviewDto(
    string CampTypeId, string DisplayName, string Description,
    int Level, List<EnemyUnitDto> Enemies,
    double EnemyPower, double RecommendedPower,
    (double min, double max) PowerEstimate,
    int VoidAuraLevel, string SpecialRulesText,
    List<RewardOptionDto> PossibleRewards,
    bool FirstClearAvailable,
    int StaminaCost,
    bool IsLocked, string LockReason,
    RewardPreviewDto? Rewards = null,
    StaminaDto? Stamina = null,
    long? ScoutedReportId = null,
    long? PresetPower = null,
    int? VoidbaneAttunedCount = null);

/// <summary>
/// Holds a count for each reward resource, plus tome names and a first-clear flag.
/// </summary>
public record RewardPreviewDto(
    int Food,
    int Wood,
    int Stone,
    int Iron,
    int Diamonds,
    List<string> Tomes,
    int MusterWrits,
    int Shards,
    int RelicCodices,
    int Aether,
    int Starstones,
    bool HasFirstClearBonus);
