using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Kingdom.Shared.Content;

namespace Kingdom.Shared.Versioning;

/// <summary>
/// Host-free rules for authenticated native client release manifests.
///
/// Release manifests are carried as signed content envelopes and verified
/// with the Ed25519 envelope format under a dedicated client-release
/// domain prefix:
///
/// <code>
/// rk-client-release-v1\n
/// </code>
///
/// The launcher can only consume a manifest that passes
/// <see cref="VerifyAndParse"/> and <see cref="ValidateManifest"/>.
/// </summary>
public static class ClientReleaseRules
{
    /// <summary>
    /// The domain prefix used when signing native client release manifests.
    /// </summary>
    public const string DomainPrefix = "rk-client-release-v1\n";

    /// <summary>
    /// Client build assumed for legacy launchers that do not report one.
    /// </summary>
    public const int LegacyAssumedBuild = 114;

    /// <summary>Maximum allowed length of an individual relative path.</summary>
    public const int MaxRelativePathLength = 240;

    /// <summary>
    /// Required top-level entry points that a manifest must include.
    /// A manifest missing any of these is never accepted, so the
    /// launcher cannot replace itself with a payload that lacks a
    /// way to even start the game after install.
    /// </summary>
    public const string RequiredExePath = "RichKingdoms.exe";
    public const string RequiredPckPath = "RichKingdoms.pck";
    public const string RequiredLauncherPath = "RichKingdomsLauncher.exe";

    /// <summary>Required runtime data subtree.</summary>
    public const string RequiredDataDirPrefix = "data_RichKingdoms_windows_x86_64/";

    /// <summary>
    /// Allows only ASCII letters, digits, underscore, dot, slash, space, plus and hyphen, so any
    /// other character, including control characters and non-ASCII letters, fails before segments
    /// are checked.
    /// </summary>
    private static readonly Regex SafeRelativePathRegex = new(
        @"^[A-Za-z0-9_./ +-]+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Sha256HexRegex = new(
        @"^[0-9a-fA-F]{64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Case-insensitive set, so "EXE" and "Exe" pass; IsValidKind trims before lookup, so
    /// surrounding whitespace is accepted too.
    /// </summary>
    private static readonly HashSet<string> ValidKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe",
        "pck",
        "runtime",
        "assembly",
        "launcher",
        "other",
    };

    private static readonly JsonSerializerOptions ParseOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Validates a relative path used inside a manifest. Paths are
    /// always relative to the install root and must be forward-slash
    /// normalised. We deliberately reject drive letters, absolute
    /// paths, and segments that would escape the install root.
    /// </summary>
    public static bool IsSafeRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (path.Length > MaxRelativePathLength)
            return false;

        // Cheap textual rejections run before the regex; ".." anywhere fails, so even a name like
        // "a..b" is refused, not only parent segments.
        if (path.StartsWith("/", StringComparison.Ordinal) ||
            path.EndsWith("/", StringComparison.Ordinal) ||
            path.Contains("..", StringComparison.Ordinal) ||
            path.Contains(":", StringComparison.Ordinal) ||
            path.Contains("\\", StringComparison.Ordinal) ||
            path.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (!SafeRelativePathRegex.IsMatch(path))
            return false;

        // Splitting without removing empties keeps any empty segment visible, so "a//b" would also
        // fail here if the earlier check changed.
        var segments = path.Split('/', StringSplitOptions.None);
        foreach (var segment in segments)
        {
            if (string.IsNullOrWhiteSpace(segment))
                return false;
            // A lone "." segment is rejected, but dots inside a name such as "data.pck" or
            // ".hidden" are allowed.
            if (segment == ".")
                return false;
            if (segment == ".." )
                return false;
        }

        return true;
    }

    /// <summary>Returns true when <paramref name="sha256"/> is a valid lowercase/uppercase hex SHA-256.</summary>
    public static bool IsValidSha256Hex(string? sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256))
            return false;
        // Trimming lets padded hashes pass, but the caller keeps the untrimmed string, so a
        // consumer comparing hashes must trim too.
        return Sha256HexRegex.IsMatch(sha256.Trim());
    }

    /// <summary>Returns true when <paramref name="kind"/> matches a known client file kind.</summary>
    public static bool IsValidKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return false;
        return ValidKinds.Contains(kind.Trim());
    }


    /// <summary>Effective minimum build for a patchpack manifest: never below its declared build floor.</summary>
    public static int EffectiveMinBuild(int manifestMinBuild, int buildFloor)
        => Math.Max(manifestMinBuild, buildFloor);
    /// <summary>
    /// Resolves a manifest file/patch <c>url</c> against the envelope
    /// <c>base_url</c>. Absolute URLs must use https; relative paths (e.g.
    /// <c>RichKingdoms.exe</c>) resolve against an https base folder url.
    /// </summary>
    public static bool TryResolveHttpsUrl(string? baseUrl, string? fileUrl, out string resolvedUrl)
    {
        // Callers must check the return value; on every false path resolvedUrl is left null
        // despite the non-nullable type.
        resolvedUrl = null!;
        if (string.IsNullOrWhiteSpace(fileUrl))
            return false;

        var trimmed = fileUrl.Trim();
        // An absolute https url is accepted as is and ignores base_url, so a file may point at any
        // https host.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var absolute))
        {
            if (!string.Equals(absolute.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;
            resolvedUrl = absolute.AbsoluteUri;
            return true;
        }

        if (string.IsNullOrWhiteSpace(baseUrl))
            return false;

        var baseTrim = baseUrl.Trim().TrimEnd('/') + "/";
        if (!Uri.TryCreate(baseTrim, UriKind.Absolute, out var baseUri)
            || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        // Leading slashes are stripped so a relative url like "/x.exe" stays under the base folder
        // instead of resolving to the host root.
        var relative = trimmed.TrimStart('/');
        if (!Uri.TryCreate(baseUri, relative, out var combined)
            || !string.Equals(combined.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return false;

        resolvedUrl = combined.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Validates the structure of a manifest independently of any
    /// signature. Apply this even after signature verification so the
    /// client still rejects malformed signed payloads.
    /// </summary>
    public static bool ValidateManifest(ClientReleaseManifestDto? manifest, out string? error)
    {
        error = null;

        if (manifest is null)
        {
            error = "Client release manifest is null.";
            return false;
        }

        // Platform is trimmed and compared case-insensitively, so " Windows " is accepted; null
        // platform fails.
        if (!string.Equals(manifest.Platform?.Trim(), "windows", StringComparison.OrdinalIgnoreCase))
        {
            error = $"Unsupported platform '{manifest.Platform}'. Expected 'windows'.";
            return false;
        }

        if (manifest.Build <= 0)
        {
            error = $"Build must be positive (got {manifest.Build}).";
            return false;
        }

        // MinBuild must lie in 1..Build; for example Build 120 allows MinBuild 1 to 120 and
        // rejects 121.
        if (manifest.MinBuild <= 0 || manifest.MinBuild > manifest.Build)
        {
            error = $"MinBuild ({manifest.MinBuild}) must satisfy 0 < MinBuild <= Build ({manifest.Build}).";
            return false;
        }

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            error = "Version is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(manifest.BaseUrl)
            || !Uri.TryCreate(manifest.BaseUrl.Trim(), UriKind.Absolute, out var baseUri)
            || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            error = $"BaseUrl '{manifest.BaseUrl}' must be a valid https:// URL.";
            return false;
        }

        if (manifest.Files is null || manifest.Files.Count == 0)
        {
            error = "Manifest Files list is empty.";
            return false;
        }

        // Paths are compared case-insensitively because install paths are on Windows, so "A.exe"
        // and "a.exe" count as duplicates. This set is reused for patch packs below.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sawExe = false;
        var sawPck = false;
        var sawLauncher = false;
        var sawDataSubtree = false;

        foreach (var file in manifest.Files)
        {
            if (file is null)
            {
                error = "Manifest contains a null file entry.";
                return false;
            }

            // Path safety is checked before the duplicate check and before any other use of
            // file.Path, so later steps can rely on it being non-null and well formed.
            if (!IsSafeRelativePath(file.Path))
            {
                error = $"Unsafe relative path '{file.Path}'.";
                return false;
            }

            if (!seenPaths.Add(file.Path))
            {
                error = $"Duplicate file path '{file.Path}' in manifest.";
                return false;
            }

            if (!IsValidSha256Hex(file.Sha256))
            {
                error = $"Invalid SHA-256 hex for '{file.Path}'.";
                return false;
            }

            if (file.SizeBytes <= 0)
            {
                error = $"SizeBytes must be > 0 for '{file.Path}' (got {file.SizeBytes}).";
                return false;
            }

            if (!IsValidKind(file.Kind))
            {
                error = $"Invalid file kind '{file.Kind}' for '{file.Path}'.";
                return false;
            }

            if (!TryResolveHttpsUrl(manifest.BaseUrl, file.Url, out _))
            {
                error = $"File '{file.Path}' URL '{file.Url}' does not resolve to an https:// URL.";
                return false;
            }

            // Each file can set at most one flag, and matching is case-insensitive; an exact path
            // match is required for the three top-level entries.
            if (string.Equals(file.Path, RequiredExePath, StringComparison.OrdinalIgnoreCase))
                sawExe = true;
            else if (string.Equals(file.Path, RequiredPckPath, StringComparison.OrdinalIgnoreCase))
                sawPck = true;
            else if (string.Equals(file.Path, RequiredLauncherPath, StringComparison.OrdinalIgnoreCase))
                sawLauncher = true;
            else if (file.Path.StartsWith(RequiredDataDirPrefix, StringComparison.OrdinalIgnoreCase))
                sawDataSubtree = true;
        }

        // Required-file checks run only after every entry has passed, so a bad entry is reported
        // before a missing one.
        if (!sawExe)
        {
            error = $"Manifest is missing required file '{RequiredExePath}'.";
            return false;
        }

        if (!sawPck)
        {
            error = $"Manifest is missing required file '{RequiredPckPath}'.";
            return false;
        }

        if (!sawLauncher)
        {
            error = $"Manifest is missing required file '{RequiredLauncherPath}'.";
            return false;
        }

        if (!sawDataSubtree)
        {
            error = $"Manifest must include files under '{RequiredDataDirPrefix}'.";
            return false;
        }
        // PatchPacks is optional; null skips all patch checks, while an empty list is also
        // accepted.
        if (manifest.PatchPacks is not null)
        {
            var seenPatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var patch in manifest.PatchPacks)
            {
                if (patch is null)
                {
                    error = "Manifest PatchPacks contains a null entry.";
                    return false;
                }
                if (!IsSafeRelativePath(patch.Path))
                {
                    error = $"Unsafe patch path '{patch.Path}'.";
                    return false;
                }
                if (!patch.Path.StartsWith("patches/", StringComparison.OrdinalIgnoreCase)
                    || !patch.Path.EndsWith(".pck", StringComparison.OrdinalIgnoreCase))
                {
                    error = $"Patch pack path '{patch.Path}' must be under patches/ and end with .pck.";
                    return false;
                }
                // A patch path must be unique among patches and among regular files, since both
                // sets share case-insensitive comparison.
                if (!seenPatch.Add(patch.Path) || !seenPaths.Add(patch.Path))
                {
                    error = $"Duplicate patch pack path '{patch.Path}'.";
                    return false;
                }
                if (!IsValidSha256Hex(patch.Sha256))
                {
                    error = $"Invalid SHA-256 hex for patch '{patch.Path}'.";
                    return false;
                }
                if (patch.SizeBytes <= 0)
                {
                    error = $"SizeBytes must be > 0 for patch '{patch.Path}'.";
                    return false;
                }
                if (!TryResolveHttpsUrl(manifest.BaseUrl, patch.Url, out _))
                {
                    error = $"Patch '{patch.Path}' URL '{patch.Url}' does not resolve to an https:// URL.";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Verifies the Ed25519 signature of a client release envelope
    /// against an explicitly-supplied trust set, then deserialises and
    /// validates the inner manifest.
    ///
    /// This is the single entry point the launcher should use; it
    /// encapsulates:
    /// - domain prefixing (so a signature in another domain can never
    ///   fool this verifier),
    /// - trusted-key lookup by KeyId,
    /// - signature verification,
    /// - manifest validation rules,
    /// - strict result reporting.
    /// </summary>
    public static bool VerifyAndParse(
        string? envelopeJson,
        IReadOnlyDictionary<string, string>? trustedKeys,
        out ClientReleaseManifestDto? manifest,
        out string? error)
        => VerifyAndParse(envelopeJson, trustedKeys, out manifest, out error, revokedKeyIds: null);

    /// <summary>
    /// Variant that additionally rejects envelopes signed with a key
    /// in <paramref name="revokedKeyIds"/>.
    /// </summary>
    public static bool VerifyAndParse(
        string? envelopeJson,
        IReadOnlyDictionary<string, string>? trustedKeys,
        out ClientReleaseManifestDto? manifest,
        out string? error,
        IReadOnlyCollection<string>? revokedKeyIds)
    {
        manifest = null;
        error = null;

        if (string.IsNullOrWhiteSpace(envelopeJson))
        {
            error = "Release envelope JSON is empty.";
            return false;
        }

        // An empty or null trust set fails before any parsing, so there is no path that accepts a
        // manifest without a pinned key.
        if (trustedKeys is null || trustedKeys.Count == 0)
        {
            error = "No trusted public keys are available.";
            return false;
        }

        ContentEnvelopeDto? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ContentEnvelopeDto>(envelopeJson, ParseOptions);
        }
        catch (Exception ex)
        {
            error = $"Failed to deserialize release envelope: {ex.Message}";
            return false;
        }

        // KeyId is required and trimmed before lookup, so padded ids match their pinned entry.
        if (envelope is null || string.IsNullOrWhiteSpace(envelope.KeyId))
        {
            error = "Release envelope is null or missing KeyId.";
            return false;
        }

        var keyId = envelope.KeyId.Trim();

        // Revocation is checked before trust lookup, so a revoked id is refused even when it is
        // still pinned.
        if (revokedKeyIds is not null && revokedKeyIds.Contains(keyId, StringComparer.OrdinalIgnoreCase))
        {
            error = $"Signing key '{keyId}' has been revoked.";
            return false;
        }

        string? publicKeyBase64 = null;
        // Linear scan with case-insensitive comparison matches regardless of the dictionary's own
        // comparer.
        foreach (var entry in trustedKeys)
        {
            if (string.Equals(entry.Key, keyId, StringComparison.OrdinalIgnoreCase))
            {
                publicKeyBase64 = entry.Value;
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            error = $"Signing key '{keyId}' is not trusted.";
            return false;
        }

        // The client-release domain prefix is passed here so only signatures made for this domain
        // verify.
        var signatureResult = ContentSignature.VerifyEnvelope(envelope, publicKeyBase64, DomainPrefix);
        if (!signatureResult.IsValid)
        {
            error = signatureResult.Reason ?? "Signature verification failed.";
            return false;
        }

        // The payload is parsed only after the signature verifies, so unsigned bytes never reach
        // the deserializer.
        ClientReleaseManifestDto? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<ClientReleaseManifestDto>(envelope.PayloadJson, ParseOptions);
        }
        catch (Exception ex)
        {
            error = $"Failed to parse release manifest payload: {ex.Message}";
            return false;
        }

        // Structural validation still runs on signed payloads; any failure leaves manifest null.
        if (!ValidateManifest(parsed, out var validationError))
        {
            error = validationError;
            return false;
        }

        manifest = parsed;
        return true;
    }

    /// <summary>
    /// Formats a byte count into a friendly string for the launcher
    /// UI (<c>123 KB</c>, <c>3.2 MB</c>, etc.). This API never throws.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        // Negative counts are clamped to zero, so FormatBytes(-5) returns "0 B".
        if (bytes < 0)
            bytes = 0;
        // Thresholds use 1024-based units; for example 3,355,443 bytes gives "3.2 MB".
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
        if (bytes >= 1024L * 1024)
            return $"{bytes / (1024.0 * 1024):0.##} MB";
        // From 10 KB upward one decimal is shown, so 15,872 bytes gives "15.5 KB"; below that two
        // decimals, so 1,536 gives "1.5 KB".
        if (bytes >= 10L * 1024L)
            return $"{bytes / 1024.0:0.#} KB";
        if (bytes >= 1024L)
            return $"{bytes / 1024.0:0.##} KB";
        return $"{bytes:N0} B";
    }
}
