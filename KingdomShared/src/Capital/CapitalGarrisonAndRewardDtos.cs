/*
 * Immutable records carry the results of previewing garrison settings and of updating a player's
 * auto-reinforce opt-out, plus per-week merit shop item state and capital milestone state, each
 * pairing a definition with status flags.
 */
using System;

namespace Kingdom.Shared.Capital;

public record PreviewGarrisonSettingsResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    CapitalGarrisonSettingsDto? Settings);

public record UpdatePlayerAutoReinforceOptOutRequest(
    Guid RequestId,
    bool OptOut);

public record UpdatePlayerAutoReinforceOptOutResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    bool OptOut);

/// <summary>
/// PurchasedThisWeek and RemainingThisWeek are stored as separate values, and LockedReason is
/// nullable.
/// </summary>
public record MeritShopItemStateDto(
    MeritShopItemDefinition Definition,
    int PurchasedThisWeek,
    int RemainingThisWeek,
    bool IsUnlocked,
    string? LockedReason);

public record CapitalMilestoneStateDto(
    CapitalMilestoneDefinition Definition,
    bool IsReached,
    bool EligibleToClaim,
    bool AlreadyClaimed,
    string StatusText);
