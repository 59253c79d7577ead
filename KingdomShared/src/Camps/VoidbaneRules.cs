using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Camps;

/// <summary>
/// Void Aura penalties for a march: each Starwarden whose Voidbane Rating is below the camp's aura
/// tier deals 15% less damage and takes 10% more per missing point, reduced by void resistance.
/// </summary>
public static class VoidbaneRules
{
    private const double DamageDealtPenaltyPerPoint = 0.15;
    private const double DamageTakenPenaltyPerPoint = 0.10;

    /// <summary>
    /// Returns the march's damage-dealt and damage-taken multipliers, averaged over its heroes
    /// (1.0 and 1.0 with no aura). A march with no heroes is unprotected and misses every point.
    /// </summary>
    public static (double DamageDealtMultiplier, double DamageTakenMultiplier) GetMarchVoidbaneMultipliers(
        IReadOnlyList<int> heroVoidRatings, int voidAuraLevel, double voidResistancePercent)
    {
        if (voidAuraLevel <= 0) return (1.0, 1.0);

        double mitigation = 1.0 - Math.Clamp(voidResistancePercent, 0.0, 100.0) / 100.0;
        int heroCount = heroVoidRatings?.Count ?? 0;
        if (heroCount == 0)
        {
            return PenaltyFor(voidAuraLevel, mitigation);
        }

        double dealt = 0, taken = 0;
        foreach (int rating in heroVoidRatings!)
        {
            var (d, t) = PenaltyFor(Math.Max(0, voidAuraLevel - rating), mitigation);
            dealt += d;
            taken += t;
        }
        return (dealt / heroCount, taken / heroCount);
    }

    private static (double, double) PenaltyFor(int missingPoints, double mitigation)
        => (Math.Max(0.0, 1.0 - DamageDealtPenaltyPerPoint * missingPoints * mitigation),
            1.0 + DamageTakenPenaltyPerPoint * missingPoints * mitigation);
}
