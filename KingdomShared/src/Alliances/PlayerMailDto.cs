/*
 * One player's mail entry, with read, claimed and optional alliance links.
 */
using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Sender, recipient and deletion fields default to zero or false when omitted.
/// </summary>
public record PlayerMailDto(
    long Id,
    int PlayerId,
    string SenderName,
    string Subject,
    string Body,
    string MailType,
    int? AllianceId,
    int? ReferenceId,
    bool IsRead,
    bool IsClaimed,
    DateTime CreatedUtc,
    int FromPlayerId = 0,
    int ToPlayerId = 0,
    bool DeletedBySender = false,
    bool DeletedByRecipient = false);
