/*
 * Shared records carry Dark Realm shield status and Dawnmark exchange data: a player's shield and
 * incursion limits, exchange entries with weekly progress, the exchange listing and a purchase
 * request. Each record adds read-only alias properties marked [JsonInclude] that return a
 * positional value, so serialized output carries both names. The records hold no shared state and
 * need no call order.
 */
namespace Kingdom.Shared.DarkRealm;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Transparency on the current player's Void Ward and Void Shield protection.
/// </summary>
/// <param name="IsExemptByNewPlayerProtection">True when new-player protection exempts this castle from shield/incursion effects.</param>
public record PlayerVoidShieldStatusDto(
    bool HasVoidWardShield,
    DateTime? ShieldEndsUtc,
    int IncursionsReceivedToday,
    int MaxDailyIncursions,
    int RewardWinsToday,
    int MaxDailyRewardWins,
    double UnprotectedResourceLostTodayFraction,
    double MaxDailyUnprotectedResourceLossFraction,
    int ProtectedTroopFloorPercent,
    bool IsExemptByNewPlayerProtection = false,
    int CastleLevel = 1,
    double AccountAgeDays = 0,
    string ProtectionSummary = "")
{
    // Aliases for client code
    [JsonInclude]
    public bool HasActiveVoidShield => HasVoidWardShield;
    /// <summary>
    /// Stays null whenever ShieldEndsUtc is null.
    /// </summary>
    [JsonInclude]
    public DateTime? VoidShieldUntilUtc => ShieldEndsUtc;
    [JsonInclude]
    public int IncursionHitsToday => IncursionsReceivedToday;
    [JsonInclude]
    public bool IsExemptNewOrLowCastle => IsExemptByNewPlayerProtection;
}

/// <summary>One Dawnmark exchange catalog entry with the player's weekly progress.</summary>
public record DawnExchangeItemStateDto(
    DawnExchangeItemDefinition Definition,
    int PurchasedThisWeek,
    int RemainingThisWeek,
    bool CanBuy,
    string DenyReason)
{
    /// <summary>
    /// With a null Definition these aliases fall back to an empty string or 0 instead of throwing.
    /// </summary>
    [JsonInclude] public string ItemId => Definition?.Id ?? "";
    [JsonInclude] public string Name => Definition?.DisplayName ?? "";
    [JsonInclude] public string Description => Definition?.Description ?? "";
    [JsonInclude] public int DawnmarkCost => Definition?.DawnmarkCost ?? 0;
    /// <summary>
    /// Unlike the other fallbacks, a missing Definition yields a weekly limit of 1, not 0.
    /// </summary>
    [JsonInclude] public int WeeklyLimit => Definition?.WeeklyLimit ?? 1;
}

public record GetDawnExchangeResponse(
    int PlayerDawnmarks,
    System.Collections.Generic.List<DawnExchangeItemStateDto> Items,
    string WeekKey = "",
    long LifetimeDawnmarksEarned = 0)
{
    /// <summary>
    /// The int balance is widened to long, so the value is unchanged.
    /// </summary>
    [JsonInclude] public long DawnmarksBalance => PlayerDawnmarks;
}

public record BuyDawnExchangeItemRequest(
    Guid RequestId,
    string ExchangeItemId,
    int Quantity = 1)
{
    /// <summary>
    /// Both aliases echo the request's own values; Count is 1 when Quantity is omitted.
    /// </summary>
    [JsonInclude] public string ItemId => ExchangeItemId;
    [JsonInclude] public int Count => Quantity;
}
