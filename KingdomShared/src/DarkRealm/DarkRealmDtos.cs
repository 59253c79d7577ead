/*
 * Immutable records that carry threat-scoring settings: five weights, plus carry-over factors, day
 * counts, a threshold and a smoothing alpha.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

// ── Configuration DTOs ──────────────────────────────────

public record ThreatWeightsConfig(
    double PowerWeight,
    double MilitaryWeight,
    double ZonesWeight,
    double CapitalWeight,
    double DominanceWeight
);

/// <summary>
/// Factors and thresholds are doubles and the periods are whole days; these records do not check
/// any ranges.
/// </summary>
public record ThreatCarryOverConfig(
    double AllyCarryFactor,
    double NapCarryFactor,
    int MigrationCarryDays,
    int LeaverPowerLookbackDays,
    double KinshipSharedHistoryThreshold,
    double EmaAlpha
);
