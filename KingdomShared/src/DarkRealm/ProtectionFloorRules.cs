using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.DarkRealm
{
    /// <summary>
    /// Pure, serverless rules for Dark Realm player protection, castle-based troop floors, void warding, and raid Dawnmark interception.
    /// </summary>
    public static class ProtectionFloorRules
    {
        /// <summary>Minimum fraction of starter troop count that counts as protected force (Dark Realm).</summary>
        public const double MinProtectedTroopFraction = 0.30d;

        /// <summary>Base characters troops per castle level minimum reserve.</summary>
        public const int BaseMinimumTroopsPerCastleLevel = 250;

        /// <summary>Max fraction of unprotected vault lost per successful Dark Realm defeat.</summary>
        public const double MaxUnprotectedResourceLossPerDefeat = 0.05d;

        /// <summary>Max fraction of unprotected vault lost per day from Dark Realm incursions.</summary>
        public const double MaxUnprotectedResourceLossPerDay = 0.10d;

        /// <summary>Void ward grants limited shield-like escape window in hours.</summary>
        public const int VoidWardShieldDurationHours = 8;

        /// <summary>Battle report notice when protected troops saved from casualty.</summary>
        public const string BattleReportProtectionNotice = "Your protected troops cannot be lost to the Dark Realm";

        /// <summary>Max player-initiated Dark Realm incursions per player per calendar day.</summary>
        public const int MaxPlayerIncursionsPerDay = 2;

        /// <summary>Dawnmarks awarded on successful defence / interception of a human kingdom or alliance host (anti-farm gate).</summary>
        public const int InterceptionBonusDawnmarks = 150;

        /// <summary>
        /// Level is clamped to 1..30, so the floor ranges from 250 to 7500 troops; level 0 or below
        /// still yields 250.
        /// </summary>
        public static int GetCastleMinimumTroopFloor(int castleLevel)
        {
            var level = Math.Clamp(castleLevel, 1, 30);
            return level * BaseMinimumTroopsPerCastleLevel;
        }

        /// <summary>
        /// Protected count is the larger of 30% of the starting total (rounded up) and the castle
        /// floor, never above the starting total. Example: 1000 troops at castle 2 gives max(300,
        /// 500) = 500.
        /// </summary>
        public static int GetMinimumProtectedTroops(int startingTotalTroops, int castleLevel)
        {
            // Zero or negative starting troops protect nothing, which also keeps the castle floor
            // from exceeding an empty army.
            if (startingTotalTroops <= 0) return 0;
            var percentageFloor = (int)Math.Ceiling(startingTotalTroops * MinProtectedTroopFraction);
            var castleFloor = GetCastleMinimumTroopFloor(castleLevel);
            // Never protect more than the starting total.
            return Math.Min(startingTotalTroops, Math.Max(percentageFloor, castleFloor));
        }

        /// <summary>
        /// Enforce the 30% + castle-based casualty floor after battle resolution. Protected troops are returned as wounded (not dead, not captured).
        /// Preserves wounded totals from the base battle engine and re-routes only the excess raw losses into wounded up to the floor.
        /// </summary>
        public static ProtectedCasualtyAdjustmentResult ApplyTroopProtectionFloor(
            IReadOnlyDictionary<TroopType, int> initialTroops,
            IReadOnlyDictionary<TroopType, int> rawWoundedByType,
            IReadOnlyDictionary<TroopType, int> rawDeadByType,
            int castleLevel)
        {
            // Negative per-type counts are treated as zero; a null dictionary gives a total of 0,
            // so nothing is protected and raw losses pass through unchanged.
            var initialTotal = initialTroops?.Sum(v => Math.Max(0, v.Value)) ?? 0;
            var minProtected = GetMinimumProtectedTroops(initialTotal, castleLevel);

            // Only positive entries are copied, so zero or negative raw counts never appear in the
            // adjusted maps.
            var adjWounded = new Dictionary<TroopType, int>();
            var adjDead = new Dictionary<TroopType, int>();

            if (rawWoundedByType != null)
            {
                foreach (var kv in rawWoundedByType)
                {
                    if (kv.Value > 0) adjWounded[kv.Key] = kv.Value;
                }
            }

            if (rawDeadByType != null)
            {
                foreach (var kv in rawDeadByType)
                {
                    if (kv.Value > 0) adjDead[kv.Key] = kv.Value;
                }
            }

            var preservedWounded = adjWounded.Values.Sum();
            var rawDeadTotal = adjDead.Values.Sum();

            // Reported as-is for the result; it is not used to decide how many deaths move into
            // wounded.
            var rawSurvivingBeforeWound = Math.Max(0, initialTotal - preservedWounded - rawDeadTotal);
            // Only deaths count against the floor; wounded from the battle engine are kept and may
            // already exceed it.
            var maxDeadPermitted = Math.Max(0, initialTotal - minProtected);
            // Example: 1000 initial, 500 protected, 700 raw dead gives 200 to move from dead to
            // wounded.
            var excessDead = Math.Max(0, rawDeadTotal - maxDeadPermitted);

            if (excessDead > 0 && rawDeadTotal > 0)
            {
                var remainingToMove = excessDead;
                // Types with the most dead go first, so the Math.Max(1, ...) minimum and rounding
                // drift land on the largest groups.
                var deadTypesDescending = adjDead.Keys.OrderByDescending(k => adjDead[k]).ToList();

                // Pass 1: proportional migration preserves composition scalability.
                foreach (var type in deadTypesDescending)
                {
                    if (remainingToMove <= 0) break;
                    var rawD = adjDead[type];
                    if (rawD <= 0) continue;

                    var proportion = (double)rawD / rawDeadTotal;
                    // Each type moves its rounded share, at least 1 and never more than its own
                    // dead. Example: 200 excess and 420 of 700 dead gives 120 moved.
                    var toMove = Math.Min(rawD, Math.Max(1, (int)Math.Round(excessDead * proportion)));
                    // Rounding up across types can overshoot the excess, so each step is capped by
                    // what is still left to move.
                    toMove = Math.Min(toMove, remainingToMove);

                    adjDead[type] = rawD - toMove;

                    adjWounded[type] = (adjWounded.TryGetValue(type, out var wExisting) ? wExisting : 0) + toMove;

                    remainingToMove -= toMove;
                }

                // Pass 2: deterministic sweep for rounding remainder.
                foreach (var type in deadTypesDescending)
                {
                    if (remainingToMove <= 0) break;
                    var rawD = adjDead[type];
                    if (rawD <= 0) continue;

                    // Takes any remainder left by rounding down in pass 1 from the same descending
                    // order, so the total moved always equals excessDead when enough dead exist.
                    var toMove = Math.Min(rawD, remainingToMove);
                    adjDead[type] -= toMove;
                    adjWounded[type] = (adjWounded.TryGetValue(type, out var wExisting) ? wExisting : 0) + toMove;
                    remainingToMove -= toMove;
                }
            }

            var updatedWounded = adjWounded.Values.Sum();
            var updatedDead = adjDead.Values.Sum();

            return new ProtectedCasualtyAdjustmentResult(
                initialTotal,
                minProtected,
                rawSurvivingBeforeWound,
                updatedWounded,
                updatedDead,
                excessDead,
                adjWounded,
                adjDead);
        }

        /// <summary>
        /// Losses are taken only from resources above the vault capacity. A single defeat may take
        /// at most 5% of that amount, and the day's total at most 10% of the baseline.
        /// </summary>
        public static ProtectedResourceLossResult CalculateCappedResourceLoss(
            long currentTotalResource,
            long protectedVaultCapacity,
            long alreadyLostToIncursionsToday,
            long dailyUnprotectedBaseline = 0)
        {
            var unprotected = Math.Max(0, currentTotalResource - Math.Max(0, protectedVaultCapacity));
            if (unprotected <= 0)
            {
                return new ProtectedResourceLossResult(0, 0, false);
            }

            var perDefeatCap = (long)Math.Floor(unprotected * MaxUnprotectedResourceLossPerDefeat);
            // A caller-supplied baseline keeps the daily cap from shrinking as earlier losses
            // reduce the unprotected amount. Example: baseline 10000 gives a 1000 cap even when
            // 8000 remains.
            var dailyBaseline = Math.Max(unprotected, dailyUnprotectedBaseline);
            var perDayCap = (long)Math.Floor(dailyBaseline * MaxUnprotectedResourceLossPerDay);
            var remainingDay = Math.Max(0, perDayCap - Math.Max(0, alreadyLostToIncursionsToday));

            var allowedLoss = Math.Min(perDefeatCap, remainingDay);
            // True only when the day's remainder, not the per-defeat cap, limited this loss.
            var capped = remainingDay <= perDefeatCap && allowedLoss < perDefeatCap;
            return new ProtectedResourceLossResult(unprotected, Math.Max(0, allowedLoss), capped);
        }

        public static int GetCastleMinimumTroopCount(int castleLevel) => GetCastleMinimumTroopFloor(castleLevel);

        public static bool IsPlayerEligibleForIncursionTarget(
            int castleLevel,
            double accountAgeDays,
            int minCastleLevel = 10,
            int minAccountAgeDays = 7)
        {
            // Both limits are inclusive; account age is compared as a fractional day count.
            return castleLevel >= minCastleLevel && accountAgeDays >= minAccountAgeDays;
        }

        public static double GetIncursionStrengthFactor(
            ThreatTier tier,
            bool isVoidHerald,
            double tier2Factor = 0.70d,
            double tier3Factor = 1.0d,
            double heraldFactor = 1.5d)
        {
            // The herald factor takes precedence over any tier.
            if (isVoidHerald) return heraldFactor;
            // Tiers below Stirring fall through to the Stirring factor.
            return tier switch
            {
                ThreatTier.Stirring => tier2Factor,
                ThreatTier.Hunted => tier3Factor,
                ThreatTier.GazeOfTheBlackStar => tier3Factor,
                _ => tier2Factor
            };
        }

        public static long CalculateIncursionHostPower(long targetDefensivePower, double strengthFactor)
        {
            // Target power is raised to at least 1000 and the factor to at least 0.10, then the
            // host is raised to at least 5000. Example: 20000 at 0.70 gives 14000.
            return Math.Max(5000L, (long)Math.Round(Math.Max(1000L, targetDefensivePower) * Math.Max(0.10d, strengthFactor)));
        }

        /// <summary>
        /// Apply the 30% + castle-derived protected floor to casualties (current engine deltas).
        /// floor size = max(ceil(0.30 * initial), BaseMinimumTroopsPerCastleLevel * castleLevel) capped by initial.
        /// Returns (finalCount, actualLoss, protectedSaved).
        /// </summary>
        public static (int FinalCount, int ActualLoss, int ProtectedSaved) ApplyTroopProtectionFloor(
            int initialCount,
            int rawLosses,
            double floorFraction = MinProtectedTroopFraction,
            int castleMinimumFloor = 0)
        {
            if (initialCount <= 0) return (0, 0, 0);

            // The fraction is clamped to 0..1, so the percentage floor never exceeds the count.
            var percentageFloor = (int)Math.Ceiling(initialCount * Math.Clamp(floorFraction, 0d, 1d));
            var protectedFloor = Math.Min(initialCount, Math.Max(percentageFloor, Math.Max(0, castleMinimumFloor)));
            var maxLosses = Math.Max(0, initialCount - protectedFloor);
            // Negative raw losses count as none, and losses never dip into the protected floor.
            // Example: 100 initial, 60 raw, castle floor 0 leaves 70 protected so 30 are lost.
            var actualLoss = Math.Clamp(rawLosses, 0, maxLosses);
            var finalCount = initialCount - actualLoss;
            // The third value is the raw losses (capped at the initial count) that the floor kept alive.
            var protectedSaved = Math.Max(0, Math.Min(rawLosses, initialCount) - actualLoss);
            return (finalCount, actualLoss, protectedSaved);
        }

        /// <summary>
        /// Per-defeat vault cap 5% of unprotected resources, per-day cap 10% of unprotected baseline.
        /// Returns the allowed loss this event.
        /// </summary>
        public static double CalculateCappedResourceLoss(
            double unprotectedAvailable,
            double desiredLoss,
            double alreadyLostToday,
            double maxFractionPerHit = MaxUnprotectedResourceLossPerDefeat,
            double maxFractionPerDay = MaxUnprotectedResourceLossPerDay)
        {
            if (unprotectedAvailable <= 0) return 0d;
            var perHitCap = Math.Floor(unprotectedAvailable * Math.Max(0d, maxFractionPerHit));
            // Adding back today's losses rebuilds the start-of-day unprotected amount, so the
            // daily cap does not shrink as losses accrue. Example: 9000 left, 500 lost gives
            // baseline 9500, cap 950, 450 remaining.
            var dailyBaseline = Math.Max(unprotectedAvailable, unprotectedAvailable + Math.Max(0d, alreadyLostToday));
            var dayCap = Math.Floor(dailyBaseline * Math.Max(0d, maxFractionPerDay));
            var dayRemaining = Math.Max(0d, dayCap - Math.Max(0d, alreadyLostToday));
            // A negative desired loss returns 0.
            return Math.Max(0d, Math.Min(Math.Min(desiredLoss, perHitCap), dayRemaining));
        }

        /// <summary>
        /// Tier 3 Waystone relocation guard: blocked while a Gaze-of-the-Black-Star struck kingdom may have an inbound raid that has not been repelled/interspersed.
        /// Pass local UTC timestamps from the client; server UTC from the authority clock when enforcing.
        /// </summary>
        public static bool IsWaystoneBlockedByInboundIncursionCooldown(
            DateTime? lastRelocatedUtc,
            DateTime nowUtc,
            bool hasActiveInboundIncursion,
            int cooldownHoursDuringInbound = 4)
        {
            // Blocking applies only while an inbound raid is active and a prior relocation exists.
            if (!hasActiveInboundIncursion || !lastRelocatedUtc.HasValue) return false;
            // The cooldown is at least 1 hour; a relocation timestamp in the future gives a
            // negative span and stays blocked.
            return (nowUtc - lastRelocatedUtc.Value).TotalHours < Math.Max(1, cooldownHoursDuringInbound);
        }
    }
}
