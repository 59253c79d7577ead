/*
 * Decides whether Defense Week is active for a UTC instant and scales daily incursion caps by its
 * multiplier. IsDefenseWeekActive feeds GetEffectiveMultiplier. GetEffectiveIncursionSettings then
 * scales the base settings with ScaleInt, or falls back to built-in defaults when no config is
 * given.
 */
using System;
using System.Globalization;

namespace Kingdom.Shared.DarkRealm;

public static class DefenseWeekRules
{
    public const double MinMultiplier = 1.0;
    public const double MaxMultiplier = 3.0;
    public const double DefaultMultiplier = 1.5;

    /// <summary>
    /// Uses the ISO week-based year, not the calendar year, so days in late December or early
    /// January can carry the neighbouring year, and the week number is zero-padded to two digits.
    /// </summary>
    public static string GetIsoWeekKey(DateTime nowUtc)
    {
        int y = ISOWeek.GetYear(nowUtc);
        int w = ISOWeek.GetWeekOfYear(nowUtc);
        return $"{y}-W{w:D2}";
    }

    /// <summary>
    /// Even ISO weeks (2, 4, …) when enabled is null and auto policy is on; or explicit enabled flag.
    /// </summary>
    public static bool IsDefenseWeekActive(DefenseWeekConfig? cfg, DateTime nowUtc)
    {
        if (cfg == null) return false;
        if (cfg.Enabled.HasValue) return cfg.Enabled.Value;
        if (!cfg.EvenIsoWeeksAuto) return false;
        int w = ISOWeek.GetWeekOfYear(nowUtc);
        return w % 2 == 0;
    }

    public static double ClampMultiplier(double value)
    {
        // Math.Clamp would pass NaN through, so non-finite values fall back to the default
        // instead.
        if (double.IsNaN(value) || double.IsInfinity(value)) return DefaultMultiplier;
        return Math.Clamp(value, MinMultiplier, MaxMultiplier);
    }

    public static double GetEffectiveMultiplier(DefenseWeekConfig? cfg, DateTime nowUtc)
    {
        // cfg is non-null here because IsDefenseWeekActive returns false for null.
        return IsDefenseWeekActive(cfg, nowUtc) ? ClampMultiplier(cfg!.IncursionMultiplier) : 1.0;
    }

    public static IncursionSettingsConfig GetEffectiveIncursionSettings(DarkRealmDefaultsConfig? config, DateTime nowUtc)
    {
        IncursionSettingsConfig baseInc = config?.Incursions
            ?? new IncursionSettingsConfig(15, 1, 2, 2, true, 24, 0.7, 1.0, DefaultMultiplier, 15, 10, 7, 8, 2, 4, 2, 1, 7, 12, 150, 2, 75, 150);
        double m = GetEffectiveMultiplier(config?.DefenseWeek, nowUtc);
        // The small tolerance leaves settings untouched whenever the multiplier is effectively 1,
        // whether Defense Week is inactive or the clamp lowered the multiplier to its minimum.
        if (m <= 1.0001) return baseInc;
        // Only these six daily caps are scaled; every other setting is copied unchanged.
        return baseInc with
        {
            StirringDailyIncursions = ScaleInt(baseInc.StirringDailyIncursions, m),
            HuntedDailyIncursions = ScaleInt(baseInc.HuntedDailyIncursions, m),
            GazeDailyIncursions = ScaleInt(baseInc.GazeDailyIncursions, m),
            MaxDailyIncursionsPerPlayer = ScaleInt(baseInc.MaxDailyIncursionsPerPlayer, m),
            MaxDailyIncursionsPerCapital = ScaleInt(baseInc.MaxDailyIncursionsPerCapital, m),
            MaxDailyRewardWinsPerPlayer = ScaleInt(baseInc.MaxDailyRewardWinsPerPlayer, m)
        };
    }

    internal static int ScaleInt(int baseVal, double m)
    {
        if (baseVal <= 0) return 0;
        // Rounding is away from zero, so 3 × 1.5 = 4.5 becomes 5 and 1 × 1.5 becomes 2. Math.Max
        // keeps the result at or above the base value, and a base of zero or less yields 0.
        return Math.Max(baseVal, (int)Math.Round(baseVal * m, MidpointRounding.AwayFromZero));
    }
}
