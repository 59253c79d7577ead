/*
 * Both recipient fields are nullable, and SendToAllAlliance defaults to false when omitted.
 */
using System;

namespace Kingdom.Shared.Alliances;

public record SendMailRequest(
    Guid RequestId,
    int? ToPlayerId,
    string? ToPlayerName,
    string Subject,
    string Body,
    bool SendToAllAlliance = false);
