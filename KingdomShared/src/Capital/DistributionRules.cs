/*
 * Checks a planned per-rank daily resource distribution against fair-share limits and a budget,
 * and also computes single payouts and claim eligibility. ValidateFairShare makes three passes
 * over the rank allotments. First it caps each rank relative to the Sworn amount, then it applies
 * a floor to the Squire amount relative to Sworn. Last, it compares each resource's total across
 * eligible members with projected production plus a slice of the stores. The private helpers
 * append to shared error and warning lists, and the result is valid only if no error was added.
 * The payout and eligibility methods stand alone and keep no state.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared.Alliances;

namespace Kingdom.Shared.Capital;

public static class DistributionRules
{
    /// <summary>
    /// Upper bound of any rank's per-member allotment as a multiple of Sworn, applied with floor:
    /// Sworn 1,000 allows at most 2,500.
    /// </summary>
    public const double MaxRankToSwornMultiplier = 2.5;
    /// <summary>
    /// Lower bound for Squire relative to Sworn, applied with ceiling: Sworn 1,001 needs at least
    /// 251 (250.25 rounded up).
    /// </summary>
    public const double MinSquireToSwornMultiplier = 0.25;
    /// <summary>
    /// Share of current stores that may be drawn per day on top of projected production.
    /// </summary>
    public const double MaxDailyStoresDrawdownFraction = 0.20;
    public const int MarshalChangeAutoApproveHours = 12;
    public const int AllotmentClaimWindowHours = 48;
    /// <summary>
    /// Compared against fractional days of membership, so 3 means 72 hours elapsed, not three
    /// calendar days.
    /// </summary>
    public const int MinMemberDaysForDistribution = 3;

    public static FairShareValidationResult ValidateFairShare(
        IReadOnlyDictionary<AllianceRank, RankResourceAllotmentDto> rankAllotments,
        IReadOnlyDictionary<AllianceRank, int> eligibleMemberCountsByRank,
        CapitalStoresDto currentStores,
        long projectedDailyFood,
        long projectedDailyWood,
        long projectedDailyStone,
        long projectedDailyIron,
        long projectedDailyGold)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        // A missing Sworn entry counts as all zeros, which makes every positive allotment of any
        // rank fail the cap and skips the Squire floor.
        var swornAllotment = rankAllotments.TryGetValue(AllianceRank.Sworn, out var sworn)
            ? sworn
            : new RankResourceAllotmentDto(AllianceRank.Sworn, "Sworn", 0L, 0L, 0L, 0L, 0L);

        // A missing Squire entry counts as zero, so it fails the floor for every resource where
        // Sworn is positive.
        var squireAllotment = rankAllotments.TryGetValue(AllianceRank.Squire, out var squire)
            ? squire
            : new RankResourceAllotmentDto(AllianceRank.Squire, "Squire", 0L, 0L, 0L, 0L, 0L);

        // Sworn is checked too, against its own amount, which passes whenever it is positive.
        foreach (var (rank, allotment) in rankAllotments)
        {
            var rankName = AllianceDisplayNames.GetRankName(rank);
            ValidateRankCap(rankName, "Food", allotment.Food, swornAllotment.Food, errors);
            ValidateRankCap(rankName, "Wood", allotment.Wood, swornAllotment.Wood, errors);
            ValidateRankCap(rankName, "Stone", allotment.Stone, swornAllotment.Stone, errors);
            ValidateRankCap(rankName, "Iron", allotment.Iron, swornAllotment.Iron, errors);
            ValidateRankCap(rankName, "Gold Coins", allotment.Gold, swornAllotment.Gold, errors);
        }

        ValidateSquireFloor("Food", squireAllotment.Food, swornAllotment.Food, errors);
        ValidateSquireFloor("Wood", squireAllotment.Wood, swornAllotment.Wood, errors);
        ValidateSquireFloor("Stone", squireAllotment.Stone, swornAllotment.Stone, errors);
        ValidateSquireFloor("Iron", squireAllotment.Iron, swornAllotment.Iron, errors);
        ValidateSquireFloor("Gold Coins", squireAllotment.Gold, swornAllotment.Gold, errors);

        long plannedTotalFood = 0L;
        long plannedTotalWood = 0L;
        long plannedTotalStone = 0L;
        long plannedTotalIron = 0L;
        long plannedTotalGold = 0L;

        foreach (var (rank, allotment) in rankAllotments)
        {
            // Ranks with no member count, or a negative one, add nothing, and counts for ranks
            // absent from the allotments are never read. Negative allotments are clamped here
            // because the cap pass already reported them.
            var memberCount = eligibleMemberCountsByRank.TryGetValue(rank, out var count) ? Math.Max(0, count) : 0;
            plannedTotalFood += Math.Max(0L, allotment.Food) * memberCount;
            plannedTotalWood += Math.Max(0L, allotment.Wood) * memberCount;
            plannedTotalStone += Math.Max(0L, allotment.Stone) * memberCount;
            plannedTotalIron += Math.Max(0L, allotment.Iron) * memberCount;
            plannedTotalGold += Math.Max(0L, allotment.Gold) * memberCount;
        }

        // Example: production 5,000 and stores 12,345 give 5,000 + floor(2,469) = 7,469. Negative
        // stores add nothing.
        var maxAllowedFood = projectedDailyFood + (long)Math.Floor(Math.Max(0L, currentStores.Food) * MaxDailyStoresDrawdownFraction);
        var maxAllowedWood = projectedDailyWood + (long)Math.Floor(Math.Max(0L, currentStores.Wood) * MaxDailyStoresDrawdownFraction);
        var maxAllowedStone = projectedDailyStone + (long)Math.Floor(Math.Max(0L, currentStores.Stone) * MaxDailyStoresDrawdownFraction);
        var maxAllowedIron = projectedDailyIron + (long)Math.Floor(Math.Max(0L, currentStores.Iron) * MaxDailyStoresDrawdownFraction);
        var maxAllowedGold = projectedDailyGold + (long)Math.Floor(Math.Max(0L, currentStores.Gold) * MaxDailyStoresDrawdownFraction);

        ValidateBudget("Food", plannedTotalFood, maxAllowedFood, projectedDailyFood, errors, warnings);
        ValidateBudget("Wood", plannedTotalWood, maxAllowedWood, projectedDailyWood, errors, warnings);
        ValidateBudget("Stone", plannedTotalStone, maxAllowedStone, projectedDailyStone, errors, warnings);
        ValidateBudget("Iron", plannedTotalIron, maxAllowedIron, projectedDailyIron, errors, warnings);
        ValidateBudget("Gold Coins", plannedTotalGold, maxAllowedGold, projectedDailyGold, errors, warnings);

        // Only errors decide validity; warnings never do.
        return new FairShareValidationResult(
            IsValid: errors.Count == 0,
            Errors: errors,
            Warnings: warnings,
            PlannedTotalDailyFood: plannedTotalFood,
            PlannedTotalDailyWood: plannedTotalWood,
            PlannedTotalDailyStone: plannedTotalStone,
            PlannedTotalDailyIron: plannedTotalIron,
            PlannedTotalDailyGold: plannedTotalGold,
            MaxAllowedDailyFood: maxAllowedFood,
            MaxAllowedDailyWood: maxAllowedWood,
            MaxAllowedDailyStone: maxAllowedStone,
            MaxAllowedDailyIron: maxAllowedIron,
            MaxAllowedDailyGold: maxAllowedGold);
    }

    private static void ValidateRankCap(
        string rankName,
        string resourceName,
        long rankAmount,
        long swornAmount,
        List<string> errors)
    {
        // Returning here keeps a negative amount from also being reported as a cap breach.
        if (rankAmount < 0L)
        {
            errors.Add($"{rankName} {resourceName} allotment cannot be negative.");
            return;
        }

        // Zero is allowed even when Sworn is zero or missing.
        if (rankAmount == 0L)
        {
            return;
        }

        var maxAllowed = (long)Math.Floor(swornAmount * MaxRankToSwornMultiplier);
        // With a zero or negative Sworn amount the cap is zero or below, so any positive amount is
        // rejected.
        if (swornAmount <= 0L || rankAmount > maxAllowed)
        {
            errors.Add(
                $"Fair Share rule: {rankName} {resourceName} ({rankAmount:N0}/day) cannot exceed 2.5x the Sworn allotment ({swornAmount:N0}/day; max {maxAllowed:N0}).");
        }
    }

    private static void ValidateSquireFloor(
        string resourceName,
        long squireAmount,
        long swornAmount,
        List<string> errors)
    {
        // No floor applies when Sworn gets nothing of this resource.
        if (swornAmount <= 0L)
        {
            return;
        }

        var minAllowed = (long)Math.Ceiling(swornAmount * MinSquireToSwornMultiplier);
        if (squireAmount < minAllowed)
        {
            errors.Add(
                $"Fair Share rule: Squire {resourceName} ({squireAmount:N0}/day) must be at least 25% of the Sworn allotment ({swornAmount:N0}/day; min {minAllowed:N0}).");
        }
    }

    private static void ValidateBudget(
        string resourceName,
        long plannedTotal,
        long maxAllowed,
        long projectedProduction,
        List<string> errors,
        List<string> warnings)
    {
        // Going over the cap is an error and suppresses the warning. A plan within the cap but
        // above production only warns, and only when production is positive.
        if (plannedTotal > maxAllowed)
        {
            errors.Add(
                $"Fair Share budget: Planned daily {resourceName} ({plannedTotal:N0}/day) exceeds projected daily production plus 20% of Capital Stores ({maxAllowed:N0}/day).");
        }
        else if (plannedTotal > projectedProduction && projectedProduction > 0L)
        {
            warnings.Add(
                $"Planned daily {resourceName} ({plannedTotal:N0}/day) draws from Capital Stores (daily production is {projectedProduction:N0}/day).");
        }
    }

    /// <summary>
    /// Scales one member's allotment down when the store can't cover the day's total planned
    /// demand, so each member is cut by the same fraction.
    /// </summary>
    public static (long PayoutAmount, bool IsProRata, double ProRataRatio) ComputeProRataResourcePayout(
        long memberRankAllotment,
        long totalPlannedDailyDemand,
        long currentAvailableInStore)
    {
        // IsProRata is true here only if the member was owed something, which marks the zero
        // payout as a shortage rather than an empty allotment.
        if (memberRankAllotment <= 0L || currentAvailableInStore <= 0L)
        {
            return (0L, memberRankAllotment > 0L, 0d);
        }

        // Taking the larger of allotment and demand keeps the ratio at most 1 even if the demand
        // figure is below one allotment. Example: allotment 300, demand 1,000 and store 600 give
        // ratio 0.6 and a payout of 180; a store of 1,000 or more pays the full 300.
        var budgetBasis = Math.Max(memberRankAllotment, totalPlannedDailyDemand);
        if (currentAvailableInStore >= budgetBasis)
        {
            return (memberRankAllotment, false, 1d);
        }

        var ratio = Math.Clamp((double)currentAvailableInStore / budgetBasis, 0d, 1d);
        var payout = Math.Min(currentAvailableInStore, (long)Math.Floor(memberRankAllotment * ratio));
        return (payout, true, ratio);
    }

    /// <summary>
    /// The sanction is checked before tenure, so a banned new member gets the ban reason.
    /// </summary>
    public static (bool IsEligible, string DenialReason) CheckMemberClaimEligibility(
        DateTime memberJoinedUtc,
        DateTime nowUtc,
        bool isStorehouseBanned)
    {
        if (isStorehouseBanned)
        {
            return (false, "Your Storehouse distribution access is currently restricted by an active alliance sanction.");
        }

        var memberDays = (nowUtc - memberJoinedUtc).TotalDays;
        if (memberDays < MinMemberDaysForDistribution)
        {
            // Remaining hours are rounded up and are at least 1: a member who joined 2.5 days ago
            // gets 12h.
            var hoursRemaining = Math.Max(1, (int)Math.Ceiling((MinMemberDaysForDistribution - memberDays) * 24d));
            return (false, $"New members become eligible for daily Capital allotments after {MinMemberDaysForDistribution} days in the alliance ({hoursRemaining}h remaining).");
        }

        // Eligible members get an empty reason rather than null.
        return (true, string.Empty);
    }
}
