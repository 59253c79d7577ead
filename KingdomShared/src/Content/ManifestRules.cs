/*
 * Holds client-side rules for a content manifest before its packs are used: path and id formats
 * checked by regular expression, a base-URL scheme check, environment, version and expiry checks
 * against state the caller remembers, and a dependency-ordered pack list.
 * EvaluateSequenceAndExpiry runs its checks in a fixed order and returns the first failure, so a
 * manifest from the wrong environment reports ENV_MISMATCH even if it has also expired. No state
 * is kept between calls; the caller supplies the highest accepted version and its payload hash
 * each time. TopologicalSortPacks throws InvalidOperationException on bad dependency data instead
 * of returning a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdom.Shared.Content;

/// <summary>
/// IsValid is true with no code or reason on success; every failure built in this file sets both.
/// </summary>
public record ManifestValidationResult(bool IsValid, ContentSecurityCode? SecurityCode = null, string? Reason = null);

public static class ManifestRules
{
    // Domain separation context strings
    public const string ManifestDomainPrefix = "rk-manifest-v1\n";
    public const string KeyringDomainPrefix = "rk-keyring-v1\n";

    /// <summary>
    /// Anchored at both ends and case-sensitive, so a path must have the form
    /// packs/id/digits/name.zip with no leading slash, query or extra segment;
    /// packs/core_ui/3/core_ui.zip matches, while Packs/core_ui/3/core_ui.zip does not.
    /// </summary>
    public static readonly Regex PackUrlPathRegex = new Regex("^packs/[a-z0-9_]+/\\d+/[a-z0-9_]+\\.zip$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValidPackUrlPath(string? urlPath)
    {
        if (string.IsNullOrEmpty(urlPath)) return false;
        return PackUrlPathRegex.IsMatch(urlPath);
    }

    /// <summary>
    /// Allows only lowercase ASCII letters, digits and underscore, with at least one character.
    /// </summary>
    private static readonly Regex PackIdRegex = new Regex("^[a-z0-9_]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValidPackId(string? packId)
    {
        if (string.IsNullOrEmpty(packId)) return false;
        return PackIdRegex.IsMatch(packId);
    }

    /// <summary>
    /// Unlike ContentTransportPolicy.ValidateEndpointUrl, the dev flag here admits http for any
    /// host, and no other scheme than https or http is accepted.
    /// </summary>
    public static ManifestValidationResult ValidateBaseUrl(string? baseUrl, bool allowHttpForDev = false)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.TLS_PLAINTEXT_REFUSED, "Content base URL is empty.");
        }

        if (!Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.TLS_PLAINTEXT_REFUSED, $"Content base URL '{baseUrl}' is not a valid absolute URI.");
        }

        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return new ManifestValidationResult(true);
        }

        if (allowHttpForDev && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
        {
            return new ManifestValidationResult(true);
        }

        return new ManifestValidationResult(false, ContentSecurityCode.TLS_PLAINTEXT_REFUSED, $"Plaintext scheme '{uri.Scheme}://' is refused; HTTPS is required.");
    }

    public static ManifestValidationResult EvaluateSequenceAndExpiry(
        int manifestVersion,
        string? payloadSha256,
        string? manifestEnvironment,
        string? expectedEnvironment,
        DateTime issuedUtc,
        DateTime expiresUtc,
        int highestAcceptedVersion,
        string? highestAcceptedPayloadSha256,
        DateTime deviceClockUtc,
        DateTime? serverDateHeaderUtc = null,
        bool requireStrictlyGreaterSequence = false,
        TimeSpan? clockSkewTolerance = null)
    {
        // Expiry allows five minutes of skew by default, so a manifest that expired at 12:00 still
        // passes at 12:04 and fails at 12:06.
        var skew = clockSkewTolerance ?? TimeSpan.FromMinutes(5);

        // 1. Backend mismatch refusal: ENV_MISMATCH
        if (string.IsNullOrWhiteSpace(manifestEnvironment) || !string.Equals(manifestEnvironment.Trim(), expectedEnvironment?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Comparison is trimmed and case-insensitive; a blank manifest environment fails even
            // when the expected one is also blank, and a null expected value fails every nonblank
            // manifest.
            return new ManifestValidationResult(false, ContentSecurityCode.ENV_MISMATCH, $"Manifest environment '{manifestEnvironment}' does not match expected environment '{expectedEnvironment}'.");
        }

        // Zero and negative versions are refused before any comparison, so the lowest acceptable
        // version is 1.
        if (manifestVersion <= 0)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SEQ_ROLLBACK, $"Manifest version ({manifestVersion}) must be a positive integer.");
        }

        // 2. Monotonic sequence based rollback/equivocation detection: SEQ_ROLLBACK
        if (manifestVersion < highestAcceptedVersion)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SEQ_ROLLBACK, $"Manifest version {manifestVersion} is older than the highest accepted version {highestAcceptedVersion} (rollback refused).");
        }

        // An equal version passes only when the stored version is positive and the payload hashes
        // match after trimming, ignoring case; with 0 stored, any positive version is already
        // greater. Example: stored 7 with hash H accepts 7 with H unless strictly greater is
        // required, and refuses 7 with any other hash.
        if (manifestVersion == highestAcceptedVersion && highestAcceptedVersion > 0)
        {
            if (requireStrictlyGreaterSequence)
            {
                return new ManifestValidationResult(false, ContentSecurityCode.SEQ_ROLLBACK, $"New manifest version ({manifestVersion}) must be strictly greater than current active version ({highestAcceptedVersion}).");
            }

            if (string.IsNullOrWhiteSpace(payloadSha256) || string.IsNullOrWhiteSpace(highestAcceptedPayloadSha256) ||
                !string.Equals(payloadSha256.Trim(), highestAcceptedPayloadSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return new ManifestValidationResult(false, ContentSecurityCode.SEQ_ROLLBACK, $"Manifest version {manifestVersion} matches highest accepted version but has a different payload hash (equivocation refused).");
            }
        }

        // 3. Clock/Expiry validation: MANIFEST_EXPIRED
        var deviceUtc = deviceClockUtc.Kind == DateTimeKind.Utc ? deviceClockUtc : deviceClockUtc.ToUniversalTime();
        // Starts from the device clock; the server time below can only move the reference later,
        // never earlier, so a server clock behind the device is ignored.
        var effectiveClockUtc = deviceUtc;

        // Combine with server HTTP Date header to detect clock manipulation where device clock is rolled back.
        if (serverDateHeaderUtc.HasValue)
        {
            var serverUtc = serverDateHeaderUtc.Value.Kind == DateTimeKind.Utc ? serverDateHeaderUtc.Value : serverDateHeaderUtc.Value.ToUniversalTime();
            if (serverUtc > effectiveClockUtc)
            {
                effectiveClockUtc = serverUtc;
            }
        }

        // ToUniversalTime treats an Unspecified kind as local time, so a UTC value passed with
        // Unspecified kind is shifted by the local offset.
        var expiresUtcKindSafe = expiresUtc.Kind == DateTimeKind.Utc ? expiresUtc : expiresUtc.ToUniversalTime();
        var issuedUtcKindSafe = issuedUtc.Kind == DateTimeKind.Utc ? issuedUtc : issuedUtc.ToUniversalTime();

        // A zero-length or inverted validity window is refused whatever the clock says.
        if (expiresUtcKindSafe <= issuedUtcKindSafe)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.MANIFEST_EXPIRED, $"Manifest expiresUtc ({expiresUtcKindSafe:O}) must be after issuedUtc ({issuedUtcKindSafe:O}).");
        }

        // Only expiry is checked against the clock; an issuedUtc later than the reference clock is
        // not refused here.
        if (effectiveClockUtc > expiresUtcKindSafe + skew)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.MANIFEST_EXPIRED, $"Manifest version {manifestVersion} expired at {expiresUtcKindSafe:O} (reference clock {effectiveClockUtc:O}, skew tolerance {skew.TotalMinutes:F0}m).");
        }

        return new ManifestValidationResult(true);
    }

    public static List<ContentPackEntryDto> TopologicalSortPacks(IEnumerable<ContentPackEntryDto>? packs)
    {
        if (packs == null)
        {
            return new List<ContentPackEntryDto>();
        }

        var packList = packs.ToList();
        // Lists of zero or one pack return as given, without the id and dependency checks below.
        if (packList.Count <= 1)
        {
            return packList;
        }

        // 1. Build index map and validate uniqueness
        var packById = new Dictionary<string, ContentPackEntryDto>(StringComparer.OrdinalIgnoreCase);
        // Ids are compared case-insensitively, so 'Core' and 'core' count as duplicates and throw.
        foreach (var p in packList)
        {
            if (string.IsNullOrWhiteSpace(p.PackId)) throw new InvalidOperationException("Pack entry has an empty PackId.");
            if (!packById.TryAdd(p.PackId, p))
            {
                throw new InvalidOperationException($"Duplicate packId '{p.PackId}' in manifest.");
            }
        }

        // 2. Compute in-degrees (number of prerequisites for each pack)
        var inDegree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var dependentsOf = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in packList)
        {
            inDegree[p.PackId] = 0;
            dependentsOf[p.PackId] = new List<string>();
        }

        foreach (var p in packList)
        {
            if (p.DependsOn == null) continue;

            // A dependency listed twice, in any case, is counted once in the in-degree and once in
            // the dependents list.
            var deps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var depId in p.DependsOn)
            {
                if (string.IsNullOrWhiteSpace(depId)) continue;
                // Dependency ids are trimmed before lookup but pack ids are not, so a PackId with
                // surrounding spaces cannot be matched by any dependency.
                var target = depId.Trim();
                if (!packById.ContainsKey(target))
                {
                    throw new InvalidOperationException($"Pack '{p.PackId}' depends on unknown pack '{target}'.");
                }
                if (string.Equals(target, p.PackId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Pack '{p.PackId}' cannot depend on itself.");
                }
                if (deps.Add(target))
                {
                    dependentsOf[target].Add(p.PackId);
                    inDegree[p.PackId]++;
                }
            }
        }

        // 3. Standard Kahn's algorithm with stable ordering
        var ready = packList.Where(p => inDegree[p.PackId] == 0)
                            .OrderBy(p => (int)p.Priority)
                            .ThenBy(p => p.PackId, StringComparer.Ordinal)
                            .ToList();

        var sorted = new List<ContentPackEntryDto>(packList.Count);

        // Each round takes the lowest Priority value, then the ordinally smallest PackId, among
        // packs with no unfinished prerequisites, and re-sorts after releasing its dependents.
        // Example: core (priority 0), ui (priority 0, depends on core), extra (priority 1): ready
        // starts as [core, extra], core goes first, ui is released and sorts ahead of extra,
        // giving core, ui, extra.
        while (ready.Count > 0)
        {
            var current = ready[0];
            ready.RemoveAt(0);
            sorted.Add(current);

            foreach (var depId in dependentsOf[current.PackId])
            {
                inDegree[depId]--;
                if (inDegree[depId] == 0)
                {
                    ready.Add(packById[depId]);
                }
            }

            // Maintain stable order within the queue based on Priority and PackId
            ready.Sort((a, b) =>
            {
                int priCompare = ((int)a.Priority).CompareTo((int)b.Priority);
                if (priCompare != 0) return priCompare;
                return StringComparer.Ordinal.Compare(a.PackId, b.PackId);
            });
        }

        // Packs in a cycle never reach in-degree zero, so fewer packs come out than went in; the
        // call then throws rather than returning a partial order.
        if (sorted.Count != packList.Count)
        {
            throw new InvalidOperationException("Circular dependency detected among content packs.");
        }

        return sorted;
    }
}
