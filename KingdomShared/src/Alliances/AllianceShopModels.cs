/*
 * Request and response records for buying and restocking alliance shop items; both requests
 * default Quantity to one.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances;

public record BuyAllianceShopItemRequest(System.Guid RequestId, string ItemId, int Quantity = 1);

public record RestockAllianceShopItemRequest(System.Guid RequestId, string ItemId, int Quantity = 1);

/// <summary>
/// Only Success is required; ErrorCode and Message default to empty strings and Overview to null.
/// </summary>
public record AllianceShopOpResponse(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    AllianceShopOverviewDto? Overview = null
);
