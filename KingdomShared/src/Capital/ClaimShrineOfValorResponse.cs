/*
 * Reports success, optional error code and message, experience granted and an optional hero id.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

public record ClaimShrineOfValorResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    int ExpGranted,
    string? TargetHeroDefId
);
