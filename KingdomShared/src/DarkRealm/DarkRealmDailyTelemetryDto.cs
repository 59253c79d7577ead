/*
 * Immutable record of one day's dark realm telemetry, keyed by a DayKey string, holding power
 * concentration, category counts, threat average and maximum, and recording time.
 */
using System;

namespace Kingdom.Shared.DarkRealm;

public record DarkRealmDailyTelemetryDto(
    string DayKey,
    double TopAlliancePowerShare,
    double AlliancePowerGini,
    int WatchedCount,
    int StirringCount,
    int HuntedCount,
    int GazeCount,
    double AvgEffectiveThreat,
    double MaxEffectiveThreat,
    int TierChangesCount,
    DateTime RecordedUtc);
