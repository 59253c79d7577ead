using System;

namespace Kingdom.Shared.Capital;

public record AutoReinforcePreviewCalculation(int CurrentGarrison, int GarrisonCap, int MinGarrisonReserved, int AvailableLevies, int ConcurrentTargetsN, double PoolFraction, int SentPerTarget);

public static class AutoReinforceRules
{
    public const int OfflineThresholdMinutes = 10;
    public const int ConcurrentAttackWindowMinutes = 10;
    public const double BasePoolFraction = 0.2;
    public const double ExtraPoolFractionPerTarget = 0.10;
    public const double MaxPoolFraction = 0.60;
    public const int PerTargetCooldownMinutes = 30;
    public const int MaxDispatchesPerCapitalPerHour = 6;
    public const int SurvivorReturnMinutes = 20;

    public const double CrownLevyStatMultiplier = 0.6;

    /// <summary>
    /// The garrison count that the Min Garrison setting reserves, capped by the garrison cap.
    /// When <paramref name="isPercent"/> is true, <paramref name="minGarrisonValue"/> is 0–100 and
    /// the reserve is that share of the cap, rounded to the nearest whole unit.
    /// </summary>
    public static int ComputeMinGarrisonCount(int garrisonCap, int minGarrisonValue, bool isPercent)
    {
        if (isPercent)
        {
            var percent = Math.Clamp(minGarrisonValue, 0, 100);
            // Negative caps count as zero. Example: cap 250 at 15% gives 37.5, and Math.Round's
            // default banker's rounding makes that 38; 12.5 would become 12.
            return (int)Math.Round(Math.Max(0, garrisonCap) * (percent / 100.0));
        }

        // An absolute reserve can never exceed the cap, and a negative cap reserves nothing.
        return Math.Clamp(minGarrisonValue, 0, Math.Max(0, garrisonCap));
    }

    /// <summary>Levies available to send: what's in the garrison above the reserve floor.</summary>
    public static int Available(int currentGarrison, int minGarrisonReserved)
    {
        // A negative reserve is treated as none, and a garrison at or below the reserve yields
        // zero, never a negative count.
        return Math.Max(0, currentGarrison - Math.Max(0, minGarrisonReserved));
    }

    /// <summary>
    /// The share of the available defenders dispatched per target: 20% base, +10% per extra
    /// concurrent target, capped at 60%.
    /// </summary>
    public static double PoolFraction(int concurrentTargetsN)
    {
        // Zero or negative target counts are treated as one target, the 20% base.
        var n = Math.Max(1, concurrentTargetsN);
        // Reaches the 60% cap at n=5. Beyond that the pool stays fixed while the per-target share
        // keeps shrinking.
        return Math.Min(MaxPoolFraction, BasePoolFraction + ExtraPoolFractionPerTarget * (n - 1));
    }

    /// <summary>
    /// How many defenders each targeted player is sent:
    /// ⌊ (currentGarrison − minGarrison) × poolFraction(n) ÷ n ⌋.
    /// </summary>
    public static int SentToThisTarget(int currentGarrison, int minGarrisonReserved, int concurrentTargetsN)
    {
        var available = Available(currentGarrison, minGarrisonReserved);
        if (available <= 0)
        {
            return 0;
        }

        var n = Math.Max(1, concurrentTargetsN);
        var fraction = PoolFraction(n);
        // Floor after dividing by n, so each target gets a whole number and the total sent never
        // exceeds the pool. Example: 500 available, n=3 gives 0.4 × 500 / 3 = 66.67, so 66 each.
        return (int)Math.Floor((available * fraction) / n);
    }

    public static AutoReinforcePreviewCalculation ComputeWorkedExample(
        int currentGarrison,
        int garrisonCap,
        int minGarrisonSettingValue,
        bool minGarrisonIsPercent,
        int concurrentTargetsN = 1)
    {
        var minReserved = ComputeMinGarrisonCount(garrisonCap, minGarrisonSettingValue, minGarrisonIsPercent);
        var available = Available(currentGarrison, minReserved);
        // Clamped here as well, so the preview reports the same n that the per-target amount was
        // computed with.
        var n = Math.Max(1, concurrentTargetsN);
        var fraction = PoolFraction(n);
        var sent = SentToThisTarget(currentGarrison, minReserved, n);
        return new AutoReinforcePreviewCalculation(
            Math.Max(0, currentGarrison),
            Math.Max(0, garrisonCap),
            minReserved,
            available,
            n,
            fraction,
            sent);
    }
}
