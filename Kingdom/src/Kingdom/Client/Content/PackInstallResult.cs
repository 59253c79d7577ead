/*
 * Holds the outcome of installing a content pack as a positional record with value-based equality.
 */
namespace Kingdom.Client.Content;

using Kingdom.Shared.Content;

/// <summary>
/// SecurityCode, PlayerMessage and DiagnosticReason default to null when a caller omits them.
/// </summary>
public record PackInstallResult(
    bool Success,
    string PackId,
    int Version,
    bool ActivatedNow,
    bool StagedForNextLaunch,
    ContentSecurityCode? SecurityCode = null,
    string? PlayerMessage = null,
    string? DiagnosticReason = null);
