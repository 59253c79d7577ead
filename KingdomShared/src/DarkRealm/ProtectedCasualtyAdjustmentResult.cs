/*
 * Carries the result of adjusting casualties against a protected troop floor: totals, final
 * healthy, wounded and dead counts, and per-type maps.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.DarkRealm;

public record ProtectedCasualtyAdjustmentResult(
    int StartingTotalTroops,
    int ProtectedFloorCount,
    int FinalSurvivingHealthyCount,
    int FinalWoundedCount,
    int FinalDeadCount,
    int DeadConvertedToWounded,
    Dictionary<TroopType, int> AdjustedWoundedByType,
    Dictionary<TroopType, int> AdjustedDeadByType);
