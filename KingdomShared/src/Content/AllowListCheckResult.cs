namespace Kingdom.Shared.Content;

/// <summary>
/// Outcome of a single allow-list probe: whether the content is allowed,
/// its category and content type, and, when rejected, an optional
/// security code and reason.
/// </summary>
public record AllowListCheckResult(
    bool IsAllowed,
    ContentAssetCategory Category,
    string ContentType,
    ContentSecurityCode? SecurityCode = null,
    string? Reason = null);
