/*
 * Reports the outcome of reviewing a distribution change, together with a distribution overview.
 */
namespace Kingdom.Shared.Capital;

public record ReviewDistributionChangeResponse(
    bool Success,
    string ErrorCode,
    string Message,
    CapitalDistributionOverviewDto Overview
);
