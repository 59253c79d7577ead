using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Kingdom.Client.Content;
using Kingdom.Shared.Territory;

namespace Kingdom.Client.UI;

/// <summary>
/// Caches alliance emblem data and renders/caches emblem textures by emblem_hash.
///
/// Flow:
///   1. RegisterEmblem(json, hash) — store JSON from bundle/alliance data
///   2. GetOrRender(hash) — return cached texture or render from stored JSON
///   3. RequestMissingHashesAsync(hashes) — fire-and-forget fetch missing JSON from server
/// </summary>
public static class EmblemTextureCache
{
    // hash → compact emblem JSON (lowercase hash key)
    private static readonly Dictionary<string, string> _hashToJson = new(StringComparer.OrdinalIgnoreCase);

    // "{hash}_{size}" → rendered texture
    private static readonly Dictionary<string, Texture2D> _hashSizeToTexture = new(StringComparer.OrdinalIgnoreCase);

    // Hashes currently being fetched (prevents duplicate concurrent requests)
    private static readonly HashSet<string> _pendingFetches = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised after a batch fetch injects new emblems so that renderers can re-render.</summary>
    public static event Action? OnEmblemsUpdated;

    /// <summary>
    /// Register an emblem hash + JSON. If hash is non-empty and JSON valid, stores both.
    /// Returns the normalized hash.
    /// </summary>
    public static string RegisterEmblem(string emblemJson, string? emblemHash = null)
    {
        // With no JSON nothing is stored, and the caller's hash comes back untrimmed and in its
        // original case.
        if (string.IsNullOrWhiteSpace(emblemJson))
            return emblemHash ?? string.Empty;

        // A supplied hash wins over the content, so JSON registered under a wrong hash is kept
        // under that hash rather than its computed one.
        var normalized = !string.IsNullOrWhiteSpace(emblemHash)
            ? emblemHash.Trim().ToLowerInvariant()
            : ZoneRules.ComputeEmblemHash(emblemJson);

        // An empty computed hash would become a key every unhashable emblem shares, so it is
        // skipped.
        if (!string.IsNullOrWhiteSpace(normalized))
            _hashToJson[normalized] = emblemJson;

        return normalized;
    }

    /// <summary>Check if the hash already has JSON stored.</summary>
    public static bool HasEmblemJson(string? emblemHash)
    {
        if (string.IsNullOrWhiteSpace(emblemHash)) return false;
        return _hashToJson.ContainsKey(emblemHash.Trim().ToLowerInvariant());
    }

    /// <summary>Return the stored JSON for this hash, or null if not cached.</summary>
    public static string? GetEmblemJson(string? emblemHash)
    {
        if (string.IsNullOrWhiteSpace(emblemHash)) return null;
        return _hashToJson.TryGetValue(emblemHash.Trim().ToLowerInvariant(), out var json) ? json : null;
    }

    /// <summary>
    /// Get or render an emblem texture for a hash. Checks in order:
    /// 1. Pre-rendered PNG: res://assets/emblems/{hash}.png
    /// 2. Runtime-rendered from stored JSON via AllianceEmblemView
    /// Returns null if neither source is available (caller should add to missing set).
    /// </summary>
    public static Texture2D? GetOrRender(string? emblemHash, string? emblemJson = null, int size = 96)
    {
        // Inline JSON is registered first, so a caller passing only JSON still gets a hash to
        // cache the texture under.
        if (!string.IsNullOrWhiteSpace(emblemJson))
            emblemHash = RegisterEmblem(emblemJson, emblemHash);

        if (string.IsNullOrWhiteSpace(emblemHash))
            return null;

        var normalized = emblemHash.Trim().ToLowerInvariant();
        // Textures are cached per size, so "ab12" at 96 and at 48 are two separate entries.
        var cacheKey = $"{normalized}_{size}";

        // Check instance cache first
        if (_hashSizeToTexture.TryGetValue(cacheKey, out var cached) && GodotObject.IsInstanceValid(cached))
            return cached;

        // Try pre-rendered PNG (bundled at build time)
        // Only attempt if the hash looks like a valid filename (lowercase alphanumeric or underscore)
        var isValidFilename = normalized.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_');
        // The character check keeps hashes with dots or slashes out of the resource path.
        if (isValidFilename)
        {
            var pngTex = StreamedContent.LoadTexture2D($"res://assets/emblems/{normalized}.png");
            if (pngTex is not null)
            {
                // A bundled PNG is cached under the requested size even though it is not resized
                // here.
                _hashSizeToTexture[cacheKey] = pngTex;
                return pngTex;
            }
        }

        // Render from stored JSON
        var jsonToUse = emblemJson;
        // Inline JSON, when given, takes precedence over the stored copy for this render.
        if (string.IsNullOrWhiteSpace(jsonToUse))
            _hashToJson.TryGetValue(normalized, out jsonToUse);

        if (string.IsNullOrWhiteSpace(jsonToUse))
        {
            // Best-effort prefetch only for missing/truly unresolved emblems.
            _ = RequestMissingHashesAsync([normalized]);
            // The fetch is not awaited; when it succeeds OnEmblemsUpdated fires and callers must
            // ask again.
            return null;
        }

        var rendered = AllianceEmblemView.GetOrRenderEmblemTexture(jsonToUse, normalized, size);
        if (rendered is not null)
            _hashSizeToTexture[cacheKey] = rendered;

        return rendered;
    }

    /// <summary>
    /// Request JSON for hashes we don't have locally. Fetches from server via
    /// NetworkClient.GetAllianceEmblemsAsync and injects into cache. Fire-and-forget.
    /// </summary>
    public static async Task RequestMissingHashesAsync(IEnumerable<string> hashes)
    {
        // Without a network client nothing is marked pending, so a later call can still fetch.
        if (NetworkClient.Instance is null) return;

        var missing = new List<string>();
        foreach (var h in hashes)
        {
            if (string.IsNullOrWhiteSpace(h)) continue;
            var normalized = h.Trim().ToLowerInvariant();
            // Hashes already stored or already in flight are skipped, so repeated misses during
            // one frame send one request.
            if (_hashToJson.ContainsKey(normalized) || _pendingFetches.Contains(normalized)) continue;
            _pendingFetches.Add(normalized);
            missing.Add(normalized);
        }

        if (missing.Count == 0) return;

        try
        {
            var results = await NetworkClient.Instance.GetAllianceEmblemsAsync(missing);
            var anyNew = false;
            foreach (var entry in results)
            {
                if (string.IsNullOrWhiteSpace(entry.EmblemHash) || string.IsNullOrWhiteSpace(entry.EmblemJson))
                    continue;
                var normalized = entry.EmblemHash.Trim().ToLowerInvariant();
                // Server entries overwrite any local JSON for the same hash, and they may include
                // hashes that were never requested.
                _hashToJson[normalized] = entry.EmblemJson;
                anyNew = true;
            }

            // Listeners are told only when at least one usable entry arrived, so an empty reply
            // causes no re-render.
            if (anyNew)
                OnEmblemsUpdated?.Invoke();
        }
        catch
        {
            // Non-fatal: emblems stay as fallback
        }
        finally
        {
            // Pending marks are cleared even after a failure, which lets the next miss retry the
            // fetch.
            foreach (var h in missing)
                _pendingFetches.Remove(h);
        }
    }
}
