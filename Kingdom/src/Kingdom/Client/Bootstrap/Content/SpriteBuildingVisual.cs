using Godot;
using Kingdom.Shared;

namespace Kingdom.Client.Bootstrap.Content;

/// <summary>
/// Flat fallback visual: one billboarded Sprite3D sized from the texture and the building
/// footprint; the sprite itself is the root node.
/// </summary>
public sealed class SpriteBuildingVisual : IBuildingVisual
{
    private readonly Sprite3D _sprite;
    private readonly Texture2D _texture;

    // UV of the flag anchor (centre of the top-most opaque row of the texture).
    // Computed lazily on first lookup and cached per texture.
    private static readonly System.Collections.Generic.Dictionary<ulong, Vector2> _spireUvCache = new();
    private readonly Vector2 _texSize;
    public Node3D Root => _sprite;

    internal static void ClearSpireUvCache()
    {
        _spireUvCache.Clear();
    }

    public SpriteBuildingVisual(Texture2D texture, BuildingType type, float tierScaleMult = 1f)
    {
        _texture = texture;
        _texSize = texture.GetSize();
        _sprite = new Sprite3D
        {
            Name = "BuildingSprite3D",
            // Billboard so the sprite always faces the isometric camera regardless
            // of the world-space rotation of the container Node3D. This is what
            // keeps the 2D building images readable in the 3D scene.
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            // Transparent so PNGs with alpha (buildings on transparent backgrounds)
            // composite correctly without a white matte.
            Transparent = true,
            // DoubleSided so the flat quad remains visible from any isometric angle.
            DoubleSided = true,
            PixelSize = 1.0f,
        };
        _sprite.Texture = texture;
        // Offset shifts the quad by half its own height relative to the
        // container node's position.
        _sprite.Offset = new Vector2(0f, _texSize.Y * 0.5f);

        // A zero-sized texture would divide by zero, so the sprite keeps unit scale.
        if (_texSize.X > 0f && _texSize.Y > 0f)
        {
            Vector2 desiredWorld = CityMapCoords.GetFootprintSize(type);   // world units the building should occupy
            // Fits the texture inside the footprint on both axes, then enlarges by 1.35 and the
            // tier factor; e.g. footprint 4x4 over a 200x100 texture gives min(0.02, 0.04) = 0.02,
            // times 1.35 = 0.027.
            float s = Mathf.Min(desiredWorld.X / _texSize.X, desiredWorld.Y / _texSize.Y) * 1.35f * tierScaleMult;
            _sprite.Scale = new Vector3(s, s, s);
        }
    }

    public void Place(Vector3 groundWorld)
    {
        if (GodotObject.IsInstanceValid(_sprite))
            _sprite.Position = groundWorld;
    }

    public void SetVisible(bool v)
    {
        if (GodotObject.IsInstanceValid(_sprite))
            _sprite.Visible = v;
    }

    public void SetTint(Color c)
    {
        if (GodotObject.IsInstanceValid(_sprite))
            _sprite.Modulate = c;
    }

    public Rect2 GetScreenRect(Camera3D cam)
    {
        if (cam == null || !cam.IsInsideTree() || !GodotObject.IsInstanceValid(_sprite) || !_sprite.IsInsideTree())
        {
            return default;
        }
        Vector3 origin = _sprite.GlobalPosition;
        if (cam.IsPositionBehind(origin))
        {
            return default;
        }
        // Build the rect from the scaled texture size (NOT texture.GetSize())
        // projected as a billboard around the sprite origin.
        Vector2 worldSize = new Vector2(_texSize.X * _sprite.Scale.X, _texSize.Y * _sprite.Scale.Y);
        return CityMapCoords.ProjectBillboardRect(origin, worldSize);
    }

    public bool TryGetFlagAnchorScreen(Camera3D cam, out Vector2 screen)
    {
        screen = Vector2.Zero;
        Rect2 r = GetScreenRect(cam);
        // An empty rect means the camera is missing, off tree, or behind the sprite; no anchor is
        // reported then.
        if (r.Size.X <= 0f || r.Size.Y <= 0f) return false;
        // UV of the flag anchor, cached per texture, mapped into the screen rect.
        Vector2 uv = GetOrComputeSpireUv();
        screen = r.Position + uv * r.Size;
        return true;
    }

    /// <summary>
    /// Scans the texture once for the top-most opaque row and returns its span centre as UV;
    /// results, including the fallback, are cached so failures are not rescanned.
    /// </summary>
    private Vector2 GetOrComputeSpireUv()
    {
        ulong key = _texture.GetRid().Id;
        if (_spireUvCache.TryGetValue(key, out Vector2 cached)) return cached;
        // Default: top-center.
        Vector2 fallback = new Vector2(0.5f, 0.05f);
        Vector2 result = fallback;
        try
        {
            Image img = _texture.GetImage();
            if (img != null)
            {
                // GetPixel needs uncompressed data.
                if (img.IsCompressed()) img.Decompress();
                int w = img.GetWidth();
                int h = img.GetHeight();
                if (w > 0 && h > 0)
                {
                    const float alphaThreshold = 0.6f;
                    // Halves the pixel reads; the found row may sit up to one row below the true
                    // top.
                    int scanStep = 2; // skip every other row
                    for (int y = 0; y < h; y += scanStep)
                    {
                        int xLeft = -1;
                        int xRight = -1;
                        for (int x = 0; x < w; x++)
                        {
                            if (img.GetPixel(x, y).A > alphaThreshold)
                            {
                                if (xLeft < 0) xLeft = x;
                                xRight = x;
                            }
                        }
                        // Rows with no pixel above the alpha threshold are skipped; a texture with
                        // none keeps the fallback.
                        if (xLeft < 0) continue;
                        // First row with opaque pixels: centre of its opaque span.
                        float topX = (xLeft + xRight) * 0.5f;
                        // UV is normalised to 0..1, e.g. span 40..60 in row 10 of a 100x200 image
                        // gives (0.5, 0.05).
                        result = new Vector2(topX / w, y / (float)h);
                        break;
                    }
                }
            }
        }
        catch
        {
            result = fallback;
        }
        _spireUvCache[key] = result;
        return result;
    }

    public void Dispose()
    {
        if (GodotObject.IsInstanceValid(_sprite))
        {
            _sprite.QueueFree();
        }
    }
}
