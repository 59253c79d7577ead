namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Central config for the Incursion system.
///
/// This record holds the Incursion settings snapshot in one shared model: cadence, targeting
/// exemptions, protection loss caps and reward caps.
/// </summary>
public record IncursionSettingsConfig(
    // ---- Planner cadence ----
    int PlannerIntervalMinutes    = 15,

    // ---- Per-player-class cadence ----
    int StirringDailyIncursions   = 1,    // Tier 1
    int HuntedDailyIncursions     = 2,    // Tier 2
    int GazeDailyIncursions       = 2,    // Tier 3
    bool GazeWeeklyHeraldSiege    = true, // ≥1 Void Herald per player per week

    // ---- Herald-tier notes ----
    int HeraldWarningHours        = 24,
    double StirringStrengthFactor = 0.70, // Tier 1 caps at 70% of player's current defense power
    double HuntedStrengthFactor   = 1.00, // Tier 2 caps at 100%
    double HeraldStrengthFactor   = 1.50, // Tier 3 / Heralds can exceed player's current defense power.

    // ---- Targeting and pacing constraints ----
    // Minimum time between declaration and resolution of an incursion.
    int MinTravelMinutes          = 15,
    int MinTargetCastleLevel      = 10,   // Below this castle level, no incursion targeting
    int NewPlayerExemptDays       = 7,    // First N days after account creation = target immunity
    int VoidWardShieldHours       = 8,    // Target castle shield after Void Ward self-trigger

    // ---- Per-player / per-target caps ----
    int MaxDailyIncursionsPerPlayer = 2,
    int MaxDailyIncursionsPerCapital = 4, // Capitals attract more Voidborn (high-traffic targets)
    int MaxDailyRewardWinsPerPlayer   = 2, // defense wins that pay the Aether / EXP Tome / Dawnmark
                                           // reward per player per day

    // ---- Quiet hours (server-tick period where new incursions don't fire) ----
    int QuietHoursStartServerHour = 1,    // 01:00 server time
    int QuietHoursEndServerHour   = 7,    // 07:00 server time

    // ---- Waystone (player-built) interactions ----
    int WaystoneInboundCooldownHours = 12, // min wait between Waystone-inbound incursions per Waystone

    // ---- Reward payouts ----
    int DefenseWinAether          = 150,
    int DefenseWinExpTomes        = 2,
    int DefenseWinDawnmarks       = 75,
    int InterceptBonusDawnmarks   = 150   // additional Dawnmarks for interception win
)
{
    // ---- De-sugared aliases (kept for callers using the more verbose names) ----
    // These properties exist so server-side handlers can read settings without re-deriving
    // them from the canonical fields. Keeping them as computed properties means the record
    // stays canonical — only the canonical fields above need to be initialized.
    public int QuietHoursStartHour       => QuietHoursStartServerHour;
    // With the defaults, new incursions pause from 01:00 to 07:00 server time, a six-hour window.
    public int QuietHoursEndHour         => QuietHoursEndServerHour;
    // Only the canonical parameter can be set, so this alias always returns the same value.
    public int MinCastleLevelForTargeting => MinTargetCastleLevel;
    public int MinAccountAgeDaysForTargeting => NewPlayerExemptDays;
    // The default of 2 matches the Hunted and Gaze daily cadence, so those tiers reach this cap on
    // their own.
    public int MaxIncursionsPerPlayerPerDay => MaxDailyIncursionsPerPlayer;
    public int MaxIncursionsOnCapitalPerDay => MaxDailyIncursionsPerCapital;
    public int MaxRewardedDefensesPerPlayerPerDay => MaxDailyRewardWinsPerPlayer;
    // Warning minutes and travel minutes share one field, so raising the minimum travel time also
    // raises the minimum warning, both 15 by default.
    public int MinWarningMinutes          => MinTravelMinutes;
    public int StirringIncursionsPerDay   => StirringDailyIncursions;
    public int HuntedIncursionsPerDay     => HuntedDailyIncursions;
    public int GazeIncursionsPerDay       => GazeDailyIncursions;
    // Turns the flag into a weekly count, so this is only ever 1 or 0, never more.
    public int GazeVoidHeraldPerWeek      => GazeWeeklyHeraldSiege ? 1 : 0;
    public int VoidHeraldWarningHours     => HeraldWarningHours;
    public double Tier2StrengthFactor      => StirringStrengthFactor;
    public double Tier3StrengthFactor      => HuntedStrengthFactor;
    public double VoidHeraldStrengthFactor => HeraldStrengthFactor;

    // ---- Anti-grief tunables (fixed values, not configurable per-deployment) ----
    public double TroopProtectionFloorFraction     => ProtectionFloorRules.MinProtectedTroopFraction; // 30% of troops always safe
    // These fractions are fixed in code, so a with-expression or deployment config can't change
    // them. For 10,000 unprotected resources, one hit may take at most 500.
    public double MaxUnprotectedResourceLossFractionPerHit => ProtectionFloorRules.MaxUnprotectedResourceLossPerDefeat; // 5% max loss per successful incursion
    // Twice the per-hit cap, so with the defaults the daily limit is reached after two maximal
    // hits (1,000 of 10,000).
    public double MaxUnprotectedResourceLossFractionPerDay => ProtectionFloorRules.MaxUnprotectedResourceLossPerDay; // 10% max loss per player per day
    // Shares VoidWardShieldHours, so the post-loss shield and the Void Ward shield always have the
    // same length, 8 hours by default.
    public int    VoidShieldHoursAfterLoss        => VoidWardShieldHours; // matches the shared value
    public int    WinRewardAether                 => DefenseWinAether;
    public int    WinRewardExpTomes               => DefenseWinExpTomes;
    public int    DawnmarksPerIncursionDefenseWin => DefenseWinDawnmarks;
    public int    DawnmarksPerIncursionIntercept  => InterceptBonusDawnmarks;
}
