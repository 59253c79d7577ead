/*
 * Reports a daily allotment claim's outcome: success or error, any pro-rata scaling, and the
 * amount granted per resource.
 */
namespace Kingdom.Shared.Capital;

public record ClaimDailyAllotmentResponse(
    bool Success,
    string ErrorCode,
    string Message,
    bool WasProRata,
    double ProRataRatio,
    long GrantedFood,
    long GrantedWood,
    long GrantedStone,
    long GrantedIron,
    long GrantedGold
);
