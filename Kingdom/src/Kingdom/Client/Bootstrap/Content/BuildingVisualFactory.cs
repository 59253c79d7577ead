/*
 * Maps a building type and level to an art asset name, then builds a visual for it. GetAssetName
 * reads a JSON art map that is loaded once and kept in static state. When the map gives no name,
 * it falls back to a fixed name for each type. Create then tries a 3D scene with that name and,
 * failing that, a PNG sprite. When the texture resolver raises Invalidated, the cached map, the
 * set of warned keys and the sprite flag-anchor cache are all cleared, so the next lookup reloads
 * the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Bootstrap.Content;

using GD = Godot.GD;

public static class BuildingVisualFactory
{
    /// <summary>
    /// Null until the first GetOrLoadArtMap call, and set back to null by the Invalidated handler.
    /// </summary>
    private static BuildingArtMapDto? _cachedArtMap;
    /// <summary>
    /// Ordinal set, so each unknown map key is warned about once per load rather than on every
    /// validation pass.
    /// </summary>
    private static readonly HashSet<string> _warnedUnknownArtKeys =
        new HashSet<string>(StringComparer.Ordinal);

    static BuildingVisualFactory()
    {
        // The static constructor runs before any member is first used, so this handler is attached
        // before any map can be cached.
        Kingdom.Client.Content.ArtTextureResolver.Invalidated += () =>
        {
            _cachedArtMap = null;
            _warnedUnknownArtKeys.Clear();
            SpriteBuildingVisual.ClearSpireUvCache();
        };
    }

    private static string ResourceArtName(string baseName, int level)
    {
        // Example: tier 2 gives "building_farm_tier_2", while tier 4 or higher gives the bare
        // "building_farm".
        int t = BuildingSlot.GetResourceArtTier(level);
        // Tiers 0–3 carry a tier suffix; higher tiers use the base name.
        return t < 4 ? $"{baseName}_tier_{t}" : baseName;
    }

    /// <summary>
    /// Logical PNG key (e.g. building_farm_tier_1) before model fallbacks. Resource buildings follow
    /// <see cref="BuildingSlot.GetResourceArtTier"/>.
    /// </summary>
    public static string? GetBaseAssetName(BuildingType type, int level)
    {
        // Types not listed here return null, so Create returns null for them unless the art map
        // supplies a name.
        switch (type)
        {
            case BuildingType.Castle:
                // Castle art always carries a tier suffix from GetCastleTier, unlike resource
                // buildings, which drop it at the top tier.
                return $"castle_tier_{BuildingSlot.GetCastleTier(level)}";
            case BuildingType.Barracks:
                return "building_barracks";
            case BuildingType.BowmanBarracks:
                return "building_bowman_barracks";
            case BuildingType.CavalryBarracks:
                return "building_cavalry_barracks";
            case BuildingType.SpearmanBarracks:
                return "building_spearman_barracks";
            case BuildingType.Academy:
                return "building_academy";
            case BuildingType.MageTower:
                // Borrows the Academy art.
                return "building_academy";
            case BuildingType.Farm:
                return ResourceArtName("building_farm", level);
            case BuildingType.LumberMill:
                return ResourceArtName("building_lumber_mill", level);
            case BuildingType.Quarry:
                return ResourceArtName("building_quarry", level);
            case BuildingType.IronMine:
                return ResourceArtName("building_iron_mine", level);
            case BuildingType.Vault:
                return "building_vault";
            case BuildingType.Hospital:
                return "building_hospital";
            case BuildingType.HallOfStarwardens:
                return "building_hall_of_starwardens";
            case BuildingType.Embassy:
                return "building_embassy";
            case BuildingType.DrillGrounds:
                return "building_drill_grounds";
            case BuildingType.TradingPost:
                return "building_trading_post";
            case BuildingType.Mint:
                return "building_mint";
            default:
                return null;
        }
    }

    private static BuildingArtMapDto GetOrLoadArtMap()
    {
        // Later calls return the cached map, so only the first call after start-up or invalidation
        // reads the file.
        if (_cachedArtMap != null) return _cachedArtMap;
        // Reads data/building_art.json, with the built-in default map as the fallback factory and
        // a validation step that reports unknown type keys through the callback below.
        _cachedArtMap = Kingdom.Client.Content.StreamedContent.LoadJson(
            "data/building_art.json",
            () => BuildingArtMapDefaults.BuildDefaultMap(),
            dto => BuildingArtMapDefaults.Validate(dto, unknownKey =>
            {
                // HashSet.Add returns false for a key already seen, so a repeated unknown key is
                // warned about only once.
                if (_warnedUnknownArtKeys.Add(unknownKey))
                    GD.PushWarning($"[BuildingVisualFactory] Ignoring unknown BuildingType key '{unknownKey}' in data/building_art.json.");
            }),
            true,
            null);
        return _cachedArtMap;
    }

    /// <summary>
    /// Resolve an asset name for a (type, level) using the runtime art map.
    /// Falls back to the legacy ladder if the map has no entry.
    /// </summary>
    public static string? GetAssetName(BuildingType type, int level)
    {
        string? resolved = BuildingArtMapDefaults.ResolveAssetName(GetOrLoadArtMap(), type, level);
        // A null or empty entry from the map counts as missing, and the fixed per-type name is
        // used instead.
        if (string.IsNullOrEmpty(resolved)) return GetBaseAssetName(type, level);
        return resolved;
    }

    public static IBuildingVisual? Create(BuildingType type, int level, float tierScaleMult = 1f)
    {
        string? name = GetAssetName(type, level);
        // No name means no art is known for this type, and the caller gets no visual.
        if (string.IsNullOrEmpty(name)) return null;

        // Prefer 3D building scenes
        string scenePath = "res://assets/buildings3d/" + name + ".tscn";
        // The existence check comes first, so a missing scene goes straight to the sprite path
        // without throwing.
        if (ResourceLoader.Exists(scenePath))
        {
            try
            {
                var packed = GD.Load<PackedScene>(scenePath);
                if (packed != null)
                    return new ModelBuildingVisual(packed, type, tierScaleMult);
            }
            catch (System.Exception ex)
            {
                // A failed load is logged, and control falls through to the PNG lookup under the
                // same name.
                GD.PrintErr("[BuildingVisualFactory] Error loading 3D scene " + scenePath + ": " + ex.Message);
            }
        }

        // Fall back to 2D sprite
        var tex = LoadTexture("res://assets/buildings/" + name + ".png");
        if (tex == null) return null;
        return new SpriteBuildingVisual(tex, type, tierScaleMult);
    }

    public static Texture2D? LoadTexture(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var tex = Kingdom.Client.Content.ArtTextureResolver.Load(path, Kingdom.Client.Content.ArtUsage.Sprite);
        if (tex != null) return tex;
        // Retry with the bare file name under assets/buildings.
        string? fileName = System.IO.Path.GetFileName(path);
        if (!string.IsNullOrEmpty(fileName))
        {
            string flat = "res://assets/buildings/" + fileName;
            // Skips the second lookup when the flat path equals the original, ignoring case, since
            // it would only repeat the failed load.
            if (!string.Equals(flat, path, System.StringComparison.OrdinalIgnoreCase))
                tex = Kingdom.Client.Content.ArtTextureResolver.Load(flat, Kingdom.Client.Content.ArtUsage.Sprite);
        }
        return tex;
    }
}
