/*
 * Request and response records for buying a merit shop item identified by its string id.
 */
using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Quantity defaults to 1 when the caller leaves it out.
/// </summary>
public record BuyMeritShopItemRequest(
    Guid RequestId,
    string ShopItemId,
    int Quantity = 1
);

public record BuyMeritShopItemResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    long RemainingSpendableMerit,
    string? GrantedItemOrHeroId,
    int GrantedQuantity
);
