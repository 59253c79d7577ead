using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Response for the Dawn Exchange purchase:
/// surfaces the server error code and the updated balance so Dawn Exchange stock reflects immediately.
/// </summary>
/// <param name="Success">True on a successful purchase.</param>
/// <param name="ErrorCode">Server error code on failure.</param>
/// <param name="Message">Human-readable status or error.</param>
/// <param name="RemainingDawnmarks">Updated Dawnmarks balance for the buyer.</param>
/// <param name="GrantedItemId">Item key that was granted to the buyer on success.</param>
/// <param name="GrantedQuantity">Quantity of the granted item.</param>
/// <param name="Exchange">Refreshed Dawn Exchange snapshot when available.</param>
public record BuyDawnExchangeItemResponse(
    bool Success,
    string ErrorCode,
    string Message,
    int RemainingDawnmarks,
    string GrantedItemId,
    int GrantedQuantity,
    GetDawnExchangeResponse? Exchange = null)
{
    /// <summary>Current buyer Dawnmarks balance (alias of RemainingDawnmarks).</summary>
    public long DawnmarksBalance => RemainingDawnmarks;
}
