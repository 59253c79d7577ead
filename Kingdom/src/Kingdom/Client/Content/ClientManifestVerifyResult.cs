/*
 * Holds the outcome of a manifest check as a validity flag; every other field is optional and
 * defaults to null.
 */
using System.Runtime.Versioning;
using Kingdom.Shared;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content{
    /// <summary>
    /// As a record, two results are equal when all six values match.
    /// </summary>
    public record ClientManifestVerifyResult(
        bool IsValid,
        ContentSecurityCode? SecurityCode = null,
        string PlayerMessage = null,
        string DiagnosticReason = null,
        ContentManifestDto Manifest = null,
        string PayloadSha256 = null);
}
