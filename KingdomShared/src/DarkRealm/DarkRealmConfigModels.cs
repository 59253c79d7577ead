/*
 * Immutable configuration records for Dark Realm tuning: protection floors, coalition settings,
 * Dawn Exchange items, the Defense Week schedule, and a root record that pairs incursion settings
 * with an optional Defense Week. The rules code reads DefenseWeek.Enabled, EvenIsoWeeksAuto and
 * IncursionMultiplier, and scales several incursion caps from the root record.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Most defaults come from ProtectionFloorRules constants, so omitted values follow those rules;
/// only the waystone cooldown has its own literal.
/// </summary>
public record ProtectionFloorsConfig(double MinTroopProtectedFraction = ProtectionFloorRules.MinProtectedTroopFraction, double MaxUnprotectedResourceLossPerDefeatFraction = ProtectionFloorRules.MaxUnprotectedResourceLossPerDefeat, double MaxUnprotectedResourceLossPerDayFraction = ProtectionFloorRules.MaxUnprotectedResourceLossPerDay, int BaseCastleMinimumTroopsPerLevel = ProtectionFloorRules.BaseMinimumTroopsPerCastleLevel, int WaystoneCooldownHoursDuringInboundIncursion = 4);

/// <summary>
/// UnderdogMaxMemberTier returns UnderdogMaxThreatTier under another name. The percent form is the
/// fraction times 100, rounded to one decimal, so 0.15 gives 15.0.
/// </summary>
public record CoalitionSettingsConfig(int MinAlliances = 2, int MaxAlliances = 4, int UnderdogMaxThreatTier = 1, double UnderdogBreachProgressBonusFraction = 0.15d, List<int>? MilestoneThresholdsPercent = null) { public int UnderdogMaxMemberTier => UnderdogMaxThreatTier; public double UnderdogBreachProgressBonusPercent => System.Math.Round(UnderdogBreachProgressBonusFraction * 100.0, 1); }

public record DawnExchangeItemDefinition(string Id, string DisplayName, string Description, int DawnmarkCost, int WeeklyLimit, string ItemId, int Quantity);

/// <summary>
/// Note serializes as "_note". A null Enabled defers to EvenIsoWeeksAuto, while true or false
/// overrides the schedule.
/// </summary>
public record DefenseWeekConfig([property: JsonPropertyName("_note")] string Note = "Dark Realm Defense Week: automatically active on even ISO weeks (Monday 00:00 UTC for 7 days) when enabled is null. Set enabled=true to force ON or enabled=false to force OFF via admin PUT /api/admin/darkrealm/settings.", bool? Enabled = null, bool EvenIsoWeeksAuto = true, double IncursionMultiplier = 1.5d, bool AnnounceOnStart = true, string? ActiveIsoWeekKey = null);

/// <summary>
/// The Dark Realm tuning in effect: incursion settings and the Defense Week schedule; a null
/// DefenseWeek means no Defense Week.
/// </summary>
public record DarkRealmDefaultsConfig(IncursionSettingsConfig Incursions, DefenseWeekConfig? DefenseWeek = null);
