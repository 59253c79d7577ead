using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Request to launch troops toward an active incursion, with <see cref="IncursionId"/> as the target.
/// </summary>
/// <param name="RequestId">Client idempotency key.</param>
/// <param name="IncursionId">Database id of the active incursion being intercepted.</param>
/// <param name="Troops">Troop breakdown per type for the strike force.</param>
/// <param name="HeroIds">Heroes assigned to the march (optional).</param>
public record InterceptIncursionRequest(
    Guid RequestId,
    long IncursionId,
    Dictionary<TroopType, int> Troops,
    List<string>? HeroIds = null)
{
    /// <summary>Alias of <see cref="Troops"/> for clients that prefer the explicit breakdown name.</summary>
    public Dictionary<TroopType, int> TroopBreakdown => Troops;
}

/// <summary>
/// Response to an intercept launch.
/// </summary>
/// <param name="Success">Whether the interception was recorded.</param>
/// <param name="ErrorCode">Launch error code on failure.</param>
/// <param name="Message">Human-readable status or error.</param>
/// <param name="MarchId">Created march id when applicable.</param>
/// <param name="Incursion">Refreshed incursion when available.</param>
/// <param name="DawnmarksAwarded">Dawnmarks awarded by the intercept result.</param>
/// <param name="AetherAwarded">Aether awarded by the intercept result.</param>
/// <param name="ExpTomesAwarded">Exp tomes awarded by the intercept result.</param>
/// <param name="BattleReportId">Battle report id; 0 when not available.</param>
public record InterceptIncursionResponse(
    bool Success,
    string ErrorCode,
    string Message,
    int MarchId,
    DarkIncursionDto? Incursion,
    int DawnmarksAwarded = 0,
    int AetherAwarded = 0,
    int ExpTomesAwarded = 0,
    long BattleReportId = 0);
