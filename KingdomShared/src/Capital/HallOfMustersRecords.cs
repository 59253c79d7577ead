/*
 * Pairs a claim request holding only a Guid with a response reporting success, optional error
 * details and writs granted.
 */
using System;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

public record ClaimHallOfMustersRequest(
    Guid RequestId
);

public record ClaimHallOfMustersResponse(
    bool Success,
    string? ErrorCode,
    string? Message,
    int MusterWritsGranted
);
