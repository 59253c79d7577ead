/*
 * Immutable record bundling admin dark realm figures: pause flag, alliance power concentration,
 * zone, heart and incursion counts, per-alliance rows and optional daily rollups.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// DailyRollups defaults to null rather than an empty list, and the two trailing numbers default to
/// zero, so callers may omit all three.
/// </summary>
public record AdminDarkRealmTelemetrySummaryDto(
    bool MasterPauseEnabled,
    double TopAlliancePowerShare,
    double AlliancePowerGini,
    int TotalCorruptedZones,
    int TotalTaintedZones,
    int HeartsDestroyedByOwnAlliance,
    int HeartsDestroyedByOtherAlliances,
    int IncursionsPlannedLast24h,
    int IncursionsDefendedWinLast24h,
    int IncursionsInterceptedLast24h,
    int ActiveDawnCoalitions,
    List<AdminThreatAllianceRowDto> Alliances,
    List<DarkRealmDailyTelemetryDto>? DailyRollups = null,
    double AverageIncursionDefenderWounded = 0,
    int TargetedAllianceChurnCount7d = 0);
