/*
 * Turns alliance statistics into a Dark Realm threat tier. NormalizeComponents scales raw stats to
 * 0-100, ComputeRawThreat blends them by weight and subtracts pushback, ComputeEffectiveThreat
 * adds ally, NAP and migration carry, ComputeEma smooths the result, and AssignTier maps the
 * smoothed score and server rank to a tier. AssignTier keeps no state of its own, so the caller
 * must store the pending tier, its takes-effect time and the below-threshold-since time from each
 * ThreatTierAssignmentResult and pass them into the next call. The dominance/Gini and
 * kinship-overlap helpers stand apart from that chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.DarkRealm
{
    /// <summary>
    /// Normalization and step logic for deterministic Threat Tier assignment (server-only truth).
    /// </summary>
    public static class ThreatRules
    {
        /// <summary>Default blend weights (sum <= 1.0). Tunable via ThreatWeightsConfig.</summary>
        public const double DefaultWeightPowerP = 0.30d;
        /// <summary>
        /// The five default weights sum to 1.0. ComputeRawThreat divides by the actual sum of the
        /// weights it uses, so tuned weights are rescaled rather than needing to sum to 1.
        /// </summary>
        public const double DefaultWeightMilitaryM = 0.20d;
        public const double DefaultWeightZonesZ = 0.20d;
        public const double DefaultWeightCapitalC = 0.15d;
        public const double DefaultWeightDominanceD = 0.15d;

        /// <summary>Half-weight of max ally or NAP score added to own score per ally/NAP sharing.</summary>
        public const double DefaultAllyCarryFactor = 0.50d;
        /// <summary>
        /// ComputeEffectiveThreat multiplies the highest NAP partner's score by this factor and the
        /// highest ally's score by the ally factor, then keeps only the larger of the two.
        /// </summary>
        public const double DefaultNapCarryFactor = 0.25d;

        /// <summary>Single-member kinship carry on membership leave.</summary>
        public const int DefaultMigrationCarryDays = 14;
        public const int DefaultLeaverPowerLookbackDays = 7;

        /// <summary>EMA alpha for threat smoothing.</summary>
        public const double DefaultEmaAlpha = 0.25d;

        /// <summary>Hysteresis band: tier drops only when EMA falls this many points below threshold for configured hours.</summary>
        public const double DefaultHysteresisBufferPoints = 5d;
        /// <summary>
        /// AssignTier steps a tier down only after the downgrade condition has held this many
        /// hours. Upgrades wait the grace-warning hours instead.
        /// </summary>
        public const int DefaultHysteresisHoldHours = 12;
        public const int DefaultUpgradeGraceWarningHours = 24;

        /// <summary>
        /// Each destroyed heart and cleared bastion removes these many points in
        /// ComputePushbackReduction, which subtracts them from the raw threat.
        /// </summary>
        public const double ThreatReductionPerHeart = 2.0d;
        public const double ThreatReductionPerBastion = 3.0d;

        /// <summary>Display names for UI parity (Neon Cosmic Fantasy).</summary>
        public static string GetTierDisplayName(ThreatTier tier)
        {
            // Any unlisted enum value falls back to the Unnoticed label.
            return tier switch
            {
                ThreatTier.Unnoticed => "Unnoticed",
                ThreatTier.Watched => "Watched",
                ThreatTier.Stirring => "Stirring",
                ThreatTier.Hunted => "Hunted",
                ThreatTier.GazeOfTheBlackStar => "Gaze of the Black Star",
                _ => "Unnoticed"
            };
        }

        /// <summary>
        /// Normalize 0-100 components using current server maxima. Missing server maxima yield 0 until data exists.
        /// </summary>
        public static (double NormP, double NormM, double NormZ, double NormC, double NormD) NormalizeComponents(
            long alliancePower,
            long serverMaxAlliancePower,
            long serverTotalAlliancePower,
            long recentPvpVictoriesScore,
            long serverMaxPvpScore,
            double allianceZoneWeightedValue,
            double serverMaxZoneWeightedValue,
            int capitalCastleLevel,
            int maxPossibleCapitalLevel = 25)
        {
            // The alliance's power as a percentage of the server's strongest: 400 of 800 gives 50.
            // A zero or negative server maximum yields 0 rather than dividing by zero.
            var normP = serverMaxAlliancePower > 0
                ? Math.Clamp((double)alliancePower / serverMaxAlliancePower * 100d, 0d, 100d)
                : 0d;

            var normM = serverMaxPvpScore > 0
                ? Math.Clamp((double)recentPvpVictoriesScore / serverMaxPvpScore * 100d, 0d, 100d)
                : 0d;

            var normZ = serverMaxZoneWeightedValue > 0
                ? Math.Clamp(allianceZoneWeightedValue / serverMaxZoneWeightedValue * 100d, 0d, 100d)
                : 0d;

            // The capital level against the level cap: level 20 of 25 gives 80. A level of 0 or
            // below gives 0.
            var normC = maxPossibleCapitalLevel > 0 && capitalCastleLevel > 0
                ? Math.Clamp((double)capitalCastleLevel / maxPossibleCapitalLevel * 100d, 0d, 100d)
                : 0d;

            var shareOfServer = serverTotalAlliancePower > 0
                ? (double)alliancePower / serverTotalAlliancePower
                : 0d;
            // Dominance reaches 100 at a 40% share of total server power. A 10% share gives 0.10 /
            // 0.40 * 100 = 25.
            var normD = Math.Clamp(shareOfServer / 0.40d * 100d, 0d, 100d);

            return (normP, normM, normZ, normC, normD);
        }

        /// <summary>
        /// Negative counts count as zero, and the total is capped at maxReduction. For example, 3
        /// hearts and 2 bastions give 6 + 6 = 12, which is under the default cap of 15.
        /// </summary>
        public static double ComputePushbackReduction(int heartsDestroyed, int bastionsCleared, double maxReduction = 15d)
        {
            var raw = Math.Max(0, heartsDestroyed) * ThreatReductionPerHeart
                      + Math.Max(0, bastionsCleared) * ThreatReductionPerBastion;
            return Math.Clamp(raw, 0d, Math.Max(0d, maxReduction));
        }

        /// <summary>Raw Threat 0-100 before leader-carry/NAP overlay.</summary>
        public static double ComputeRawThreat(
            double normP,
            double normM,
            double normZ,
            double normC,
            double normD,
            ThreatWeightsConfig? weights = null,
            double pushbackReduction = 0d)
        {
            // With a null weights object, each weight falls back to its default constant.
            var wP = weights?.PowerWeight ?? DefaultWeightPowerP;
            var wM = weights?.MilitaryWeight ?? DefaultWeightMilitaryM;
            var wZ = weights?.ZonesWeight ?? DefaultWeightZonesZ;
            var wC = weights?.CapitalWeight ?? DefaultWeightCapitalC;
            var wD = weights?.DominanceWeight ?? DefaultWeightDominanceD;

            var totalW = wP + wM + wZ + wC + wD;
            // Guards against dividing by a near-zero total. With all weights at zero, the
            // numerator is also zero, so the raw score becomes 0.
            if (totalW <= 0.0001d) totalW = 1d;

            // The weighted mean stays on the 0-100 scale. For example, if every component is 50,
            // the default weights give 50, and a pushback of 10 lowers that to 40.
            var raw = (normP * wP + normM * wM + normZ * wZ + normC * wC + normD * wD) / totalW;
            // Apply pushback as point reduction.
            return Math.Clamp(raw - Math.Max(0d, pushbackReduction), 0d, 100d);
        }

        /// <summary>
        /// Leaver effective power for migration carry: active record power, or power 7 days ago if more was earned (leave before decay).
        /// </summary>
        public static long GetLeaverEffectivePower(long currentPower, long power7DaysAgo)
        {
            // Takes the larger of current and week-old power, and floors the result at zero.
            return Math.Max(0L, Math.Max(currentPower, power7DaysAgo));
        }

        /// <summary>
        /// Decaying carry score (0-100 scale) added to the source kingdom's current Threat while the member remains absent.
        /// Uses the higher of active power or power 7 days before leaving so early leavers do not vanish their residue.
        /// </summary>
        public static double ComputeMigrationCarrySingleMember(
            long leaverCurrentPower,
            long leaverPower7DaysAgo,
            long sourceAllianceTotalPowerBeforeLeave,
            double sourceAllianceRawThreatAtLeave,
            double daysSinceLeave,
            int carryWindowDays = DefaultMigrationCarryDays)
        {
            // Carry applies only for days in [0, carryWindowDays) and only when the source had
            // positive threat. A window of zero or less therefore always returns 0, which also
            // keeps the decay division below from dividing by zero.
            if (daysSinceLeave < 0d || daysSinceLeave >= carryWindowDays || sourceAllianceRawThreatAtLeave <= 0d)
            {
                return 0d;
            }

            var effectivePower = GetLeaverEffectivePower(leaverCurrentPower, leaverPower7DaysAgo);
            // The denominator is never smaller than the leaver's own power or 1. This keeps the
            // share at most 1 even when the leaver outweighs the recorded alliance total.
            var totalPowerDenom = Math.Max(effectivePower, Math.Max(1L, sourceAllianceTotalPowerBeforeLeave));
            var memberShare = Math.Clamp((double)effectivePower / totalPowerDenom, 0d, 1d);
            // The carry shrinks linearly to zero across the window. For example, threat 60, a
            // leaver holding 200 of 1000 power (share 0.2), and 7 of 14 days elapsed (decay 0.5)
            // give 60 * 0.2 * 0.5 = 6.
            var linearDecay = Math.Clamp(1d - daysSinceLeave / carryWindowDays, 0d, 1d);

            // Contribution of the source kingdom's prior threat represented by this member.
            return sourceAllianceRawThreatAtLeave * memberShare * linearDecay;
        }

        /// <summary>
        /// Effective score: max(own, ally_boost) + 0.25 * min(own, ally_boost), capped at 100.
        /// </summary>
        public static double ComputeEffectiveThreat(
            double ownRawScore,
            IEnumerable<double>? allyRawScores,
            IEnumerable<double>? napRawScores,
            double migrationCarryScore = 0d,
            double allyCarryFactor = DefaultAllyCarryFactor,
            double napCarryFactor = DefaultNapCarryFactor)
        {
            // A null or empty sequence contributes 0. Otherwise the highest score is scaled by its
            // carry factor.
            var maxAlly = allyRawScores is not null && allyRawScores.Any() ? allyRawScores.Max() * allyCarryFactor : 0d;
            var maxNap = napRawScores is not null && napRawScores.Any() ? napRawScores.Max() * napCarryFactor : 0d;
            var carry = Math.Max(maxAlly, maxNap);

            // Worked example: ally scores {80} give 40 and NAP scores {60} give 15, so the carry
            // is 40. An own score of 30 then gives max(30, 40) + 0.25 * 30 = 47.5, plus any
            // migration carry, which is added unscaled.
            var effective = Math.Max(ownRawScore, carry) + 0.25d * Math.Min(ownRawScore, carry) + Math.Max(0d, migrationCarryScore);
            return Math.Clamp(effective, 0d, 100d);
        }

        /// <summary>EMA smoothing step: newEma = alpha * effective + (1 - alpha) * previousEma.</summary>
        public static double ComputeEma(double previousEma, double effectiveScore, double alpha = DefaultEmaAlpha)
        {
            // Alpha is clamped to [0.01, 1]. For example, a previous EMA of 40, an effective score
            // of 60 and alpha 0.25 give 0.25 * 60 + 0.75 * 40 = 45.
            var a = Math.Clamp(alpha, 0.01d, 1.0d);
            var next = a * effectiveScore + (1d - a) * previousEma;
            return Math.Clamp(next, 0d, 100d);
        }

        /// <summary>
        /// A tier needs both its score threshold and its rank gate. A score of 90 at rank 2
        /// therefore yields Hunted, and a score of 70 at rank 4 yields Watched. A rank of 0 or
        /// below counts as unranked and can only yield Unnoticed.
        /// </summary>
        public static ThreatTier GetMaxTierAllowedByRankAndScore(double score, int allianceServerRank)
        {
            var rank = allianceServerRank <= 0 ? int.MaxValue : allianceServerRank;
            if (score >= 85d && rank <= 1) return ThreatTier.GazeOfTheBlackStar;
            if (score >= 65d && rank <= 2) return ThreatTier.Hunted;
            if (score >= 45d && rank <= 3) return ThreatTier.Stirring;
            if (score >= 25d && rank <= 5) return ThreatTier.Watched;
            return ThreatTier.Unnoticed;
        }

        /// <summary>
        /// These thresholds repeat the literals in GetMaxTierAllowedByRankAndScore. AssignTier uses
        /// them for its downgrade test, so both places must change together.
        /// </summary>
        public static double GetThresholdForTier(ThreatTier tier)
        {
            return tier switch
            {
                ThreatTier.Watched => 25d,
                ThreatTier.Stirring => 45d,
                ThreatTier.Hunted => 65d,
                ThreatTier.GazeOfTheBlackStar => 85d,
                _ => 0d
            };
        }

        /// <summary>
        /// The rank gates also mirror GetMaxTierAllowedByRankAndScore. A gate of 9999 for Unnoticed
        /// means a rank can never fall outside it.
        /// </summary>
        public static int GetMaxRankGateForTier(ThreatTier tier)
        {
            return tier switch
            {
                ThreatTier.Watched => 5,
                ThreatTier.Stirring => 3,
                ThreatTier.Hunted => 2,
                ThreatTier.GazeOfTheBlackStar => 1,
                _ => 9999
            };
        }

        /// <summary>
        /// Runs one step of the tier state machine. The ideal tier is promoted only after a grace
        /// warning and demoted only after a hysteresis hold, and each returned result carries the
        /// timing fields for the next call.
        /// </summary>
        public static ThreatTierAssignmentResult AssignTier(
            double emaScore,
            int allianceServerRank,
            ThreatTier currentActiveTier,
            ThreatTier? currentPendingTier,
            DateTime? currentPendingTakesEffectUtc,
            DateTime? belowThresholdSinceUtc,
            DateTime nowUtc,
            double hysteresisDropBuffer = DefaultHysteresisBufferPoints,
            int hysteresisHoldHours = DefaultHysteresisHoldHours,
            int upgradeGraceHours = DefaultUpgradeGraceWarningHours)
        {
            var idealTier = GetMaxTierAllowedByRankAndScore(emaScore, allianceServerRank);

            // The comparison uses ThreatTier's underlying values, so this branch and the downgrade
            // branch assume that more severe tiers have larger values.
            if (idealTier > currentActiveTier)
            {
                // Upgrade path
                if (currentPendingTier.HasValue &&
                    currentPendingTier.Value == idealTier &&
                    currentPendingTakesEffectUtc.HasValue)
                {
                    // A pending warning is kept only if it targets the same ideal tier. If the
                    // ideal tier has changed, control falls through and a fresh grace window
                    // starts from now.
                    if (nowUtc >= currentPendingTakesEffectUtc.Value)
                    {
                        // Grace period elapsed
                        return new ThreatTierAssignmentResult(
                            ActiveTier: idealTier,
                            PendingUpgradeTier: null,
                            PendingUpgradeTakesEffectUtc: null,
                            BelowCurrentThresholdSinceUtc: null,
                            ReasonSummary: $"Escalated to {GetTierDisplayName(idealTier)} after {upgradeGraceHours}h grace warning.");
                    }

                    // The stored deadline is returned unchanged, so repeated calls during the
                    // grace window never push it later.
                    return new ThreatTierAssignmentResult(
                        ActiveTier: currentActiveTier,
                        PendingUpgradeTier: idealTier,
                        PendingUpgradeTakesEffectUtc: currentPendingTakesEffectUtc.Value,
                        BelowCurrentThresholdSinceUtc: null,
                        ReasonSummary: $"Approaching {GetTierDisplayName(idealTier)} (grace warning active until {currentPendingTakesEffectUtc.Value:HH:mm} UTC).");
                }

                // For example, a call at 10:00 with the default 24h grace schedules the upgrade
                // for 10:00 the next day. If a later call finds the ideal tier no longer above the
                // active one, it returns a null pending tier, which cancels the warning.
                var upgradeTakesEffectUtc = nowUtc.AddHours(Math.Max(0, upgradeGraceHours));
                // A grace of zero or less skips the warning and escalates immediately.
                if (upgradeGraceHours <= 0)
                {
                    return new ThreatTierAssignmentResult(
                        ActiveTier: idealTier,
                        PendingUpgradeTier: null,
                        PendingUpgradeTakesEffectUtc: null,
                        BelowCurrentThresholdSinceUtc: null,
                        ReasonSummary: $"Escalated to {GetTierDisplayName(idealTier)}.");
                }

                // Any upgrade result clears BelowCurrentThresholdSinceUtc, so a downgrade hold
                // clock never survives a rise.
                return new ThreatTierAssignmentResult(
                    ActiveTier: currentActiveTier,
                    PendingUpgradeTier: idealTier,
                    PendingUpgradeTakesEffectUtc: upgradeTakesEffectUtc,
                    BelowCurrentThresholdSinceUtc: null,
                    ReasonSummary: $"{GetTierDisplayName(idealTier)} warning started; takes effect in {upgradeGraceHours}h unless Threat drops.");
            }

            if (idealTier < currentActiveTier)
            {
                // Downgrade path: check hysteresis with buffer + hold time
                var currentTierThreshold = GetThresholdForTier(currentActiveTier);
                // The downgrade test is measured against the current tier's own threshold and rank
                // gate, not the ideal tier's.
                var requiredGateForCurrentTier = GetMaxRankGateForTier(currentActiveTier);
                // Losing rank alone is enough to start the hold. For example, an active Hunted
                // tier has gate 2, so rank 3 qualifies even if the score is still high.
                var rankDroppedBelowTierGate = allianceServerRank <= 0 || allianceServerRank > requiredGateForCurrentTier;
                // For Hunted, the threshold of 65 minus the default 5-point buffer means the EMA
                // must be at most 60.
                var belowBuffer = emaScore <= currentTierThreshold - hysteresisDropBuffer;

                // If neither condition holds, for example Hunted at EMA 62 and rank 1 (ideal tier
                // Stirring), the tier is kept and below-since is reset to null, so the hold clock
                // starts over.
                if (rankDroppedBelowTierGate || belowBuffer)
                {
                    // The first qualifying call starts the clock at now. The caller must pass the
                    // returned BelowCurrentThresholdSinceUtc back in for the hold time to build
                    // up.
                    var effectiveBelowSince = belowThresholdSinceUtc ?? nowUtc;
                    var heldFor = nowUtc - effectiveBelowSince;
                    // A hold of zero or less demotes at once.
                    if (heldFor.TotalHours >= hysteresisHoldHours ||
                        hysteresisHoldHours <= 0)
                    {
                        // The step goes straight to the ideal tier, which can skip several tiers
                        // in one call.
                        return new ThreatTierAssignmentResult(
                            ActiveTier: idealTier,
                            PendingUpgradeTier: null,
                            PendingUpgradeTakesEffectUtc: null,
                            BelowCurrentThresholdSinceUtc: null,
                            ReasonSummary: $"Stepped down to {GetTierDisplayName(idealTier)} after holding below threshold for {hysteresisHoldHours}h.");
                    }

                    // Returns the preserved start time so that the next call can measure the hold.
                    return new ThreatTierAssignmentResult(
                        ActiveTier: currentActiveTier,
                        PendingUpgradeTier: null,
                        PendingUpgradeTakesEffectUtc: null,
                        BelowCurrentThresholdSinceUtc: effectiveBelowSince,
                        ReasonSummary: $"Holding {GetTierDisplayName(currentActiveTier)} via hysteresis ({hysteresisHoldHours}h buffer).");
                }

                // Stay due to hysteresis
                return new ThreatTierAssignmentResult(
                    ActiveTier: currentActiveTier,
                    PendingUpgradeTier: null,
                    PendingUpgradeTakesEffectUtc: null,
                    BelowCurrentThresholdSinceUtc: null,
                    ReasonSummary: $"Maintaining {GetTierDisplayName(currentActiveTier)} (within {hysteresisDropBuffer}-point hysteresis band).");
            }

            // Stable
            return new ThreatTierAssignmentResult(
                ActiveTier: currentActiveTier,
                PendingUpgradeTier: null,
                PendingUpgradeTakesEffectUtc: null,
                BelowCurrentThresholdSinceUtc: null,
                ReasonSummary: $"Steady at {GetTierDisplayName(currentActiveTier)}.");
        }

        /// <summary>
        /// Returns (DominanceIndex, Gini) in the 0-1 range. Dominance is the top kingdom's share of total power.
        /// </summary>
        public static (double DominanceIndex, double Gini) ComputeDominanceIndexAndGini(IReadOnlyList<long> alliancePowers)
        {
            // Null or empty input yields zeros for both values.
            if (alliancePowers is null || alliancePowers.Count == 0)
            {
                return (0d, 0d);
            }

            // Negative powers count as zero. The ascending sort is what the Gini rank weights (i +
            // 1) depend on.
            var sorted = alliancePowers.Select(p => Math.Max(0L, p)).OrderBy(p => p).ToList();
            var total = sorted.Sum(p => (double)p);
            if (total <= 0d)
            {
                return (0d, 0d);
            }

            // After the ascending sort, the last element is the largest power.
            var top = sorted[^1];
            var dominance = Math.Clamp(top / total, 0d, 1d);

            // Gini
            var n = sorted.Count;
            // A single alliance holds the entire share and has no inequality among peers.
            if (n == 1)
            {
                return (1d, 0d);
            }

            double weightedSum = 0d;
            for (var i = 0; i < n; i++)
            {
                weightedSum += (i + 1) * (double)sorted[i];
            }

            // Standard rank-based Gini. For example, powers [1, 1, 2] have total 4 and a weighted
            // sum of 1 + 2 + 6 = 9, giving 18/12 − 4/3 ≈ 0.167, with dominance 0.5.
            var gini = (2d * weightedSum) / (n * total) - (n + 1d) / n;
            gini = Math.Clamp(gini, 0d, 1d);

            return (dominance, gini);
        }

        /// <summary>
        /// An empty roster or no shared members means no overlap.
        /// </summary>
        public static bool HasKinshipOverlap(int sharedMembersLast14Days, int currentRosterCount, double thresholdFraction = 0.30d)
        {
            if (currentRosterCount <= 0 || sharedMembersLast14Days <= 0)
            {
                return false;
            }

            // The check is strictly greater than the threshold. With the default of 0.30, 3 of 10
            // shared members returns false and 4 of 10 returns true.
            var shared = (double)sharedMembersLast14Days / Math.Max(1, currentRosterCount);
            return shared > thresholdFraction;
        }
    }
}
