using System.Collections.Generic;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// One row of the tuning "what-if" simulation: the same alliance viewed twice — the live
/// ranking truth and the re-ranked position under the proposed tuning delta. The
/// delta columns + both tiers are the side-by-side the tuner reads to see "what would this
/// knob change produce?".
/// </summary>
public record AdminDarkRealmWhatIfRowDto(
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    int ServerRank,
    // ––– Current (live ranking truth) –––
    double CurrentRawScore,
    double CurrentEffectiveScore,
    double CurrentEmaScore,
    ThreatTier CurrentTier,
    // ––– Simulated (the same alliance under the proposed delta) –––
    double SimulatedRawScore,
    double SimulatedAllyCarry,
    double SimulatedNapCarry,
    double SimulatedMigrationCarry,
    double SimulatedEffectiveScore,
    double SimulatedEmaScore,
    ThreatTier SimulatedTier);

/// <summary>
/// The tuning "what-if" simulation for one server: the live ranking re-run under a
/// proposed tuning delta, scored side-by-side against the ranking truth. Concentration
/// figures are summary-level, not per-row.
/// </summary>
public record AdminDarkRealmWhatIfResponse(
    double TopAlliancePowerShare,
    double AlliancePowerGini,
    List<AdminDarkRealmWhatIfRowDto> Alliances);
