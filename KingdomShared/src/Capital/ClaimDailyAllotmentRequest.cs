/*
 * Asks to claim the daily allotment, carrying only a Guid request identifier.
 */
using System;

namespace Kingdom.Shared.Capital;

public record ClaimDailyAllotmentRequest(Guid RequestId);
