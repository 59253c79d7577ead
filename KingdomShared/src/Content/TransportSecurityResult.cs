namespace Kingdom.Shared.Content;

/// <summary>
/// Result of evaluating whether connection certificates satisfy the client's public-key pins.
/// </summary>
public record TransportSecurityResult(
    bool IsAllowed,
    ContentSecurityCode? SecurityCode = null,
    string? PlayerMessage = null,
    string? DiagnosticSummary = null,
    string? MatchedPinBase64 = null);
