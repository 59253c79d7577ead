/*
 * Shapes an admin seven-day simulation response, whose Days list holds rollups of watched,
 * stirring, hunted and gaze counts plus projected totals.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// DayOffset and SimulatedDateUtc identify the day, and Alliances nests the per-alliance detail.
/// </summary>
public record AdminDarkRealmSimulateDayRollupDto(
    int DayOffset,
    string SimulatedDateUtc,
    int WatchedCount,
    int StirringCount,
    int HuntedCount,
    int GazeCount,
    int TotalProjectedCorruptedZones,
    int TotalProjectedIncursions,
    List<AdminDarkRealmSimulateDayAllianceDto> Alliances);

public record AdminDarkRealmSimulate7DaysResponse(
    bool DryRunOnly,
    int SimulatedDays,
    int TotalTicksSimulated,
    string SummaryNote,
    List<AdminDarkRealmSimulateDayRollupDto> Days);
