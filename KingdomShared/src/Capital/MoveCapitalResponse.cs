/*
 * Same shape as FoundCapitalResponse, except that ErrorCode and Message are declared non-nullable
 * here.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Capital;

public record MoveCapitalResponse(
    bool Success,
    string ErrorCode,
    string Message,
    CapitalDto? Capital,
    List<string>? FailedReasons = null
);
