/*
 * Reply record with a success flag, nullable error code, message and capital, plus an optional
 * failure-reason list that defaults to null.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Capital;

public record FoundCapitalResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    CapitalDto? Capital,
    List<string>? FailedReasons = null
);
