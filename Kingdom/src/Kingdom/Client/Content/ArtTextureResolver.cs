/*
 * Loads textures through StreamedContent and keeps successful results in a static cache keyed by
 * path and usage until InvalidateAll clears it and raises Invalidated for subscribers.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Kingdom.Client.Content;

/// <summary>Simple in-memory cache for streamed textures.</summary>
public static class ArtTextureResolver
{
    private static readonly Dictionary<string, Texture2D> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Texture2D? Load(string resPath, ArtUsage usage)
    {
        if (string.IsNullOrWhiteSpace(resPath)) return null;
        // Path matching ignores case, and the usage number gives each usage of one path its own
        // entry.
        string key = $"{resPath}|{(int)usage}";
        if (Cache.TryGetValue(key, out Texture2D? cached) && cached != null)
            return cached;
        bool art = usage is ArtUsage.HeroArt or ArtUsage.EventArt;
        bool icon = usage is ArtUsage.HeroPortrait or ArtUsage.Icon;
        Texture2D? tex = StreamedContent.LoadTexture2D(
            resPath,
            art,
            null,
            null,
            icon);
        // Failed loads are not cached, so the next call retries them.
        if (tex != null)
            Cache[key] = tex;
        return tex;
    }

    public static event Action? Invalidated;

    public static void InvalidateAll()
    {
        Cache.Clear();
        Invalidated?.Invoke();
    }
}
