/*
 * Immutable request and response records for capital actions: claiming a castle-level milestone,
 * choosing a skin, and setting or clearing a hero on a wall slot; each response carries Success,
 * ErrorCode and Message.
 */
using System;
using Kingdom.Shared.Heroes;

namespace Kingdom.Shared.Capital;

public record ClaimCapitalMilestoneResponse(
    bool Success,
    string ErrorCode,
    string Message,
    int MilestoneCastleLevel);

public record SelectCapitalSkinRequest(
    Guid RequestId,
    string SkinId,
    bool ApplyToCapital);

public record SelectCapitalSkinResponse(
    bool Success,
    string ErrorCode,
    string Message,
    string SelectedSkinId,
    bool AppliedToCapital);

public record SetCapitalWallPostRequest(
    Guid RequestId,
    WallLayer Layer,
    int SlotIndex,
    string HeroDefId);

public record RemoveCapitalWallPostRequest(
    Guid RequestId,
    WallLayer Layer,
    int SlotIndex);

/// <summary>
/// Returns a whole CapitalDto, not just the changed slot.
/// </summary>
public record CapitalWallPostOpResponse(
    bool Success,
    string ErrorCode,
    string Message,
    CapitalDto Capital);
