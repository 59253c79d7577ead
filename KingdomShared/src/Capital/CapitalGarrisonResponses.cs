/*
 * Immutable records carry capital garrison requests and replies; each response pairs a success
 * flag, error code and message with the resulting garrison overview or settings.
 */
using System;

namespace Kingdom.Shared.Capital;

public record TrainCrownLeviesResponse(bool Success, string ErrorCode, string Message, CapitalGarrisonOverviewDto Overview);

public record HealCrownLeviesRequest(Guid RequestId, TroopType TroopType, int Tier, int Count);
public record HealCrownLeviesResponse(bool Success, string ErrorCode, string Message, CapitalGarrisonOverviewDto Overview);

public record UpdateGarrisonSettingsRequest(Guid RequestId, bool AutoReinforceEnabled, int MinGarrisonValue, bool MinGarrisonIsPercent);
public record UpdateGarrisonSettingsResponse(bool Success, string ErrorCode, string Message, CapitalGarrisonSettingsDto Settings);

/// <summary>
/// Holds the same settings fields as the update request but carries no RequestId.
/// </summary>
public record PreviewGarrisonSettingsRequest(bool AutoReinforceEnabled, int MinGarrisonValue, bool MinGarrisonIsPercent);
