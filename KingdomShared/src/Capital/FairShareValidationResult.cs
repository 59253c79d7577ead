/*
 * Carries the outcome of ValidateFairShare: validity, the error and warning messages, and each
 * resource's planned daily total alongside its allowed daily maximum.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Capital;

public record FairShareValidationResult(
    bool IsValid,
    List<string> Errors,
    List<string> Warnings,
    long PlannedTotalDailyFood,
    long PlannedTotalDailyWood,
    long PlannedTotalDailyStone,
    long PlannedTotalDailyIron,
    long PlannedTotalDailyGold,
    long MaxAllowedDailyFood,
    long MaxAllowedDailyWood,
    long MaxAllowedDailyStone,
    long MaxAllowedDailyIron,
    long MaxAllowedDailyGold);
