/*
 * Carries one player's application to join an alliance, with details of both sides, a status code,
 * and creation and expiry times.
 */
using System;

namespace Kingdom.Shared.Alliances;

public record AllianceApplicationDto(
    int Id,
    int AllianceId,
    string AllianceName,
    string AllianceTag,
    int PlayerId,
    string PlayerDisplayName,
    long PlayerPower,
    int PlayerCastleLevel,
    string? Message,
    int Status,
    DateTime CreatedUtc,
    DateTime ExpiresUtc);
