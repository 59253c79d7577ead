using System.Linq;
using Godot;
using Kingdom.Client.Content;
using Kingdom.Shared.Heroes;

/// <summary>
/// Resolves Starwarden art: checks res://assets/starwardens/{heroId}/ for "bust" / "full" PNGs.
/// When missing, renders a rarity-tinted placeholder (engine-safe color rect with class glyph overlay).
/// Designer drops the real .png files into the folder and the client picks them up automatically.
/// </summary>
public static class StarwardenArtLoader
{
    /// <summary>
    /// Keys are normalized hero ids and the lookups ignore case. A null value is cached too, so a
    /// hero whose art is missing is not probed on disk again until the process restarts.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _bustCache = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _iconCache = new(System.StringComparer.OrdinalIgnoreCase);
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _fullCache = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "{type}_{rarity}", for example "Full_Epic". There is one placeholder per art type
    /// and rarity pair, shared by every hero.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Texture2D> _placeholderCache = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps an id or a display name to the lowercase id used in art paths. Null or whitespace input
    /// gives an empty string. Resolution order: the hero loader first, then a case-insensitive
    /// match on id or display name among HeroState definitions, and finally the trimmed input
    /// lowercased unchanged.
    /// </summary>
    public static string NormalizeHeroId(string heroIdOrName)
    {
        if (string.IsNullOrWhiteSpace(heroIdOrName))
            return string.Empty;

        var trimmed = heroIdOrName.Trim();
        var resolved = HeroDefinitionLoader.GetHero(trimmed);
        if (resolved != null)
            return resolved.Id.ToLowerInvariant();

        var definitions = HeroState.Instance?.Definitions;
        if (definitions is not null && definitions.Count > 0)
        {
            var fromState = definitions.FirstOrDefault(d =>
                string.Equals(d.Id, trimmed, System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(HeroDefinitionLoader.GetHeroDisplayName(d.Id), trimmed, System.StringComparison.OrdinalIgnoreCase));
            if (fromState != null)
                return fromState.Id.ToLowerInvariant();
        }

        // Unknown names still produce a path, so art for a hero that has no definition can be
        // found by folder name alone.
        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Returns the conventional Starwarden art asset path for a hero.
    /// Returns an empty string when <paramref name="heroId"/> is null, empty, or whitespace.
    /// </summary>
    public static string GetArtResPath(string heroId, StarwardenArtType type)
    {
        var normalized = NormalizeHeroId(heroId);
        if (string.IsNullOrEmpty(normalized))
            return string.Empty;
        // Icon has no file of its own and maps to the bust suffix. Only Full selects "full".
        var suffix = type == StarwardenArtType.Full ? "full" : "bust";
        return $"res://assets/starwardens/{normalized}/{normalized}_{suffix}.png";
    }

    /// <summary>
    /// Attempts to get (and cache) the real uploaded PNG. Falls back to a procedural
    /// rarity-tinted placeholder so the slot never shows a missing texture / giant glyph.
    /// </summary>
    public static Texture2D GetTexture(string heroId, StarwardenArtType type, HeroRarity fallbackRarity = HeroRarity.Iron)
    {
        var real = TryGetRealTexture(heroId, type);
        if (real != null)
            return real;
        return GetProceduralPlaceholderTexture(type, fallbackRarity);
    }

    /// <summary>
    /// Tries to load the real PNG for a hero by id or display name. Returns null when missing
    /// or when the resource cannot be loaded so callers can show a clean neutral placeholder.
    /// </summary>
    public static Texture2D TryGetRealTexture(string heroId, StarwardenArtType type)
    {
        var normalized = NormalizeHeroId(heroId);
        if (string.IsNullOrEmpty(normalized))
            return null;

        // Unknown enum values fall back to bust art, which matches the path suffix rule in
        // GetArtResPath.
        return type switch
        {
            StarwardenArtType.Bust => LoadBustTexture(normalized),
            StarwardenArtType.Icon => LoadOrCreateSquareIconTexture(normalized),
            StarwardenArtType.Full => LoadFullTexture(normalized),
            _ => LoadBustTexture(normalized)
        };
    }

    /// <summary>Release cached Starwarden full-body textures.</summary>
    public static void ReleaseFullArtCache() => _fullCache.Clear();

    private static Texture2D LoadBustTexture(string normalizedHeroId)
    {
        if (_bustCache.TryGetValue(normalizedHeroId, out var cached))
            return cached;

        // GetArtResPath normalizes a second time. This is harmless because an already-normalized
        // id maps to itself unless a definition's display name equals another hero's id.
        var resPath = GetArtResPath(normalizedHeroId, StarwardenArtType.Bust);
        var tex = LoadTextureFromPath(resPath, generateMipmapsOnFallback: true);
        _bustCache[normalizedHeroId] = tex;
        return tex;
    }

    private static Texture2D LoadFullTexture(string normalizedHeroId)
    {
        if (_fullCache.TryGetValue(normalizedHeroId, out var cached))
            return cached;

        // One full-size PNG at a time; evict stale entries before loading.
        _fullCache.Clear();

        var resPath = GetArtResPath(normalizedHeroId, StarwardenArtType.Full);
        var tex = LoadTextureFromPath(resPath, generateMipmapsOnFallback: false);
        _fullCache[normalizedHeroId] = tex;
        return tex;
    }

    /// <summary>
    /// Returns a square (1:1) texture suitable for Icon slots, cut from the top-left square region
    /// of the bust art. Prefers a cropped image copy; otherwise uses an AtlasTexture that
    /// *clips* to that region WITHOUT squashing or stretching the artwork.
    /// </summary>
    private static Texture2D LoadOrCreateSquareIconTexture(string normalizedHeroId)
    {
        // The icon cache stores a null entry when the bust is missing, so a missing bust is
        // remembered at both cache levels.
        if (_iconCache.TryGetValue(normalizedHeroId, out var cached))
            return cached;

        // Always read from the canonical bust path
        var src = LoadBustTexture(normalizedHeroId);
        if (src == null)
        {
            _iconCache[normalizedHeroId] = null;
            return null;
        }

        // Prefer a true top-left square Image crop
        Texture2D squared = null;
        try
        {
            var fullImg = src.GetImage();
            // Compressed or empty images cannot be cropped with GetRegion, so these cases fall
            // through to the AtlasTexture path.
            if (fullImg != null && !fullImg.IsEmpty() && !fullImg.IsCompressed())
            {
                // The crop is the largest top-left square. For a 512x768 bust, side = 512, so the
                // region is 0,0 to 512,512 and the bottom of the image is cut off.
                int side = System.Math.Min(fullImg.GetWidth(), fullImg.GetHeight());
                if (side > 0)
                {
                    var crop = fullImg.GetRegion(new Rect2I(0, 0, side, side));
                    // Mipmaps keep the downscaled icon from aliasing in small slots.
                    crop.GenerateMipmaps();
                    squared = ImageTexture.CreateFromImage(crop);
                }
            }
        }
        catch { }

        // Fallback: square AtlasTexture never stretches the underlying PNG (same image resource, clipped view only)
        if (squared == null)
        {
            int side = System.Math.Min(src.GetWidth(), src.GetHeight());
            // A zero-sized source cannot define a region, so the raw texture is used as is.
            if (side <= 0)
                squared = src;
            else
                squared = new AtlasTexture
                {
                    Atlas = src,
                    Region = new Rect2(0, 0, side, side)
                };
        }

        _iconCache[normalizedHeroId] = squared;
        return squared;
    }

    /// <summary>
    /// Tries three loaders in order and returns the first non-null result. Null means every loader
    /// failed; that result is cached upstream.
    /// </summary>
    private static Texture2D LoadTextureFromPath(string resPath, bool generateMipmapsOnFallback)
    {
        if (string.IsNullOrEmpty(resPath))
            return null;

        // Prefer StreamedContent
        try
        {
            // StreamedContent errors are logged but do not stop the ResourceLoader and file-system
            // attempts that follow.
            var streamedTex = StreamedContent.LoadTexture2D(resPath, generateMipmapsOnFallback);
            if (streamedTex != null)
                return streamedTex;
        }
        catch (System.Exception ex)
        {
            GD.PrintErr($"[StarwardenArtLoader] StreamedContent load error for {resPath}: {ex.Message}");
        }

        // Fallback to standard ResourceLoader (treats PNGs as normal image resources)
        try
        {
            // The Exists check avoids engine error spam when loading a path that has no imported
            // resource.
            if (ResourceLoader.Exists(resPath))
            {
                var tex = GD.Load<Texture2D>(resPath);
                if (tex != null)
                    return tex;
            }
        }
        catch { }

        // Last resort: globalize + raw Image.LoadFromFile (handles non-imported PNGs during development)
        try
        {
            var abs = ProjectSettings.GlobalizePath(resPath);
            if (System.IO.File.Exists(abs))
            {
                var img = Image.LoadFromFile(abs);
                if (img != null && !img.IsEmpty())
                {
                    // Mipmaps are requested for busts, which are shown scaled down, and skipped
                    // for full art to save memory on large images.
                    if (generateMipmapsOnFallback)
                        img.GenerateMipmaps();
                    return ImageTexture.CreateFromImage(img);
                }
            }
        }
        catch (System.Exception ex)
        {
            GD.PrintErr($"[StarwardenArtLoader] Failed to load {resPath}: {ex.Message}");
        }

        return null; // Caller must handle with placeholder
    }

    private static Texture2D GetProceduralPlaceholderTexture(StarwardenArtType type, HeroRarity rarity)
    {
        var key = $"{type}_{rarity}";
        if (_placeholderCache.TryGetValue(key, out var cached))
            return cached;

        // Width is 48 for every type. Height differs: Full is 48x72, Icon is 48x64, and Bust is
        // 48x48.
        int w = type switch { StarwardenArtType.Bust => 48, StarwardenArtType.Icon => 48, StarwardenArtType.Full => 48, _ => 48 };
        int h = type switch { StarwardenArtType.Full => 72, StarwardenArtType.Icon => 64, _ => 48 };

        var baseColor = GetRarityColor(rarity);
        // Blend with dark for placeholder look (dimmed frame that clearly means "art missing")
        var avg = (baseColor * new Godot.Color(0.32f, 0.34f, 0.40f, 0.92f));

        var tinted = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        tinted.Fill(avg);

        // Subtle border
        for (int x = 0; x < w; x++) { tinted.SetPixel(x, 0, baseColor); tinted.SetPixel(x, h-1, baseColor); }
        // A one-pixel frame in the full rarity color marks the tinted fill as a placeholder.
        for (int y = 0; y < h; y++) { tinted.SetPixel(0, y, baseColor); tinted.SetPixel(w-1, y, baseColor); }

        var tex = ImageTexture.CreateFromImage(tinted);
        _placeholderCache[key] = tex;
        return tex;
    }

    /// <summary>
    /// Builds a PanelContainer holding either the real art or a colored rect with a glyph label.
    /// The procedural placeholder texture is never used here.
    /// </summary>
    public static Control CreateFramedPortrait(string heroId, StarwardenArtType type, Vector2 minSize, HeroRarity rarity, HeroClass heroClass, bool dimmed = false, string customFallbackGlyph = null, string tooltipText = null, int borderWidth = 1, int cornerRadius = 5)
    {
        // Shared helper so every portrait slot uses the same framing: rounded corners, optional tooltip,
        // and either the real art or a rarity-tinted glyph placeholder.
        var rarityColor = GetRarityColor(rarity);
        // Dimming scales the border per channel and lowers its alpha to 0.85.
        var borderColor = dimmed ? rarityColor * new Color(0.55f, 0.55f, 0.6f, 0.85f) : rarityColor;

        var frame = new PanelContainer
        {
            ClipContents = true,
            CustomMinimumSize = minSize,
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        if (!string.IsNullOrEmpty(tooltipText))
            frame.TooltipText = tooltipText;

        var style = new StyleBoxFlat
        {
            BgColor = dimmed ? new Color(0.06f, 0.07f, 0.10f, 0.92f)
                : rarity == HeroRarity.Starforged ? new Color(0.16f, 0.13f, 0.08f, 0.96f)
                : new Color(0.08f, 0.10f, 0.15f, 0.96f),
            BorderWidthLeft = borderWidth,
            BorderWidthTop = borderWidth,
            BorderWidthRight = borderWidth,
            BorderWidthBottom = borderWidth,
            BorderColor = borderColor,
            CornerRadiusTopLeft = cornerRadius,
            CornerRadiusTopRight = cornerRadius,
            CornerRadiusBottomLeft = cornerRadius,
            CornerRadiusBottomRight = cornerRadius
        };
        // Inset image slightly so rounded corners don't bleed under the texture (cleaner look at small sizes)
        style.ContentMarginLeft = borderWidth;
        // Content margins equal to the border width keep the child inside the stroke.
        style.ContentMarginRight = borderWidth;
        style.ContentMarginTop = borderWidth;
        style.ContentMarginBottom = borderWidth;
        frame.AddThemeStyleboxOverride("panel", style);

        // Art is looked up only when the id is non-blank, and the lookup shares
        // TryGetRealTexture's caches. For Full, this can evict another hero's full art.
        var artTex = !string.IsNullOrWhiteSpace(heroId) ? TryGetRealTexture(heroId, type) : null;
        if (artTex != null)
        {
            // IgnoreSize lets the frame's min size govern layout instead of the texture's pixel
            // size. KeepAspectCentered letterboxes rather than stretching.
            var texRect = new TextureRect
            {
                Texture = artTex,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = Vector2.Zero,
                Modulate = dimmed ? new Color(0.55f, 0.58f, 0.65f, 0.88f) : Colors.White,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            frame.AddChild(texRect);
            return frame;
        }

        // Placeholder
        var glyphRect = new ColorRect
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Color = dimmed ? new Color(0.18f, 0.19f, 0.22f, 0.75f) : rarityColor * new Color(0.68f, 0.68f, 0.68f, 0.68f),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };

        // A non-empty custom glyph overrides the class glyph.
        var label = new Label
        {
            Text = !string.IsNullOrEmpty(customFallbackGlyph) ? customFallbackGlyph : GetClassGlyph(heroClass),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // The font size is 42% of the smaller side, clamped to 11..28. For a 64x80 frame, 64 *
        // 0.42 = 26.88, which truncates to 26. A 20px frame gives 8.4, which clamps to 11.
        int glyphFontSize = (int)System.Math.Clamp(System.Math.Min(minSize.X, minSize.Y) * 0.42f, 11f, 28f);
        label.AddThemeFontSizeOverride("font_size", glyphFontSize);
        label.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        glyphRect.AddChild(label);
        frame.AddChild(glyphRect);
        return frame;
    }

    /// <summary>
    /// Unlisted rarities render white.
    /// </summary>
    public static Godot.Color GetRarityColor(HeroRarity r) => r switch
    {
        HeroRarity.Iron => new Godot.Color(0.55f, 0.55f, 0.60f, 1f),
        HeroRarity.Bronze => new Godot.Color(0.40f, 0.65f, 0.45f, 1f),
        HeroRarity.Silver => new Godot.Color(0.55f, 0.75f, 0.95f, 1f),
        HeroRarity.Gold => new Godot.Color(0.75f, 0.55f, 0.90f, 1f),
        HeroRarity.Starforged => new Godot.Color(1f, 0.95f, 0.70f, 1f),
        _ => Godot.Colors.White
    };

    /// <summary>
    /// U+FE0F asks for emoji presentation of these symbols. Unknown classes get a plain star.
    /// </summary>
    public static string GetClassGlyph(HeroClass c) => c switch
    {
        HeroClass.Vanguard => "🛡\uFE0F",
        HeroClass.Blade => "⚔\uFE0F",
        HeroClass.Marksman => "🏹",
        HeroClass.Arcanist => "🔮",
        HeroClass.Mender => "✨",
        HeroClass.Artificer => "⚙\uFE0F",
        _ => "★"
    };
}
