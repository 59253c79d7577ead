/*
 * Renders an alliance emblem: a shield or banner shape split into two colored halves, with a
 * border and a central symbol, described by a small JSON spec. Each instance keeps the spec in
 * properties that SetFromEmblemJson or SetSpec assign, and both queue a redraw. _Draw then paints
 * vector shapes and the symbol as an emoji glyph. The static ParseEmblemSpec applies the same
 * parsing rules without an instance, and GetOrRenderEmblemTexture uses it to rasterize the emblem
 * pixel by pixel into a texture cached per key and size. String keys may be PascalCase or
 * camelCase. The numeric keys bg, symbol and border are read after them and override colors,
 * symbol and shape by indexing the preset tables.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Kingdom.Shared.Territory;

/// <summary>
/// Gemeinsamer, allianzweiter Emblem-Renderer.
/// Nutzt das Format:
/// {"Shape":"heater","PrimaryColor":"#RRGGBB","SecondaryColor":"#RRGGBB","BorderColor":"#RRGGBB","SymbolId":"crown"}.
/// </summary>
public partial class AllianceEmblemView : Control
{
	/// <summary>
	/// Order matters: a numeric "border" value picks its shape by index modulo 4, so 5 selects
	/// "round".
	/// </summary>
	public static readonly string[] AvailableShapes = { "heater", "round", "kite", "banner" };
	/// <summary>
	/// Eight presets: a numeric "bg" value b takes primary from entry b mod 8 and secondary from
	/// three slots further on, so bg 6 gives entries 6 and 1.
	/// </summary>
	public static readonly string[] PresetColorHexes = { "#1d4ed8", "#b91c1c", "#15803d", "#6d28d9", "#d97706", "#0e7490", "#334155", "#9a3412" };
	/// <summary>
	/// Order matters for numeric "symbol" indexes (modulo 12); ids are matched by GetSymbolGlyph
	/// and the texture mask, and glyphs are drawn by _Draw.
	/// </summary>
	public static readonly (string id, string label, string glyph)[] AvailableSymbols =
	{
		("crown", "Crown", "👑"), ("swords", "Swords", "⚔"), ("shield", "Shield", "🛡"), ("dragon", "Dragon", "🐉"),
		("eagle", "Eagle", "🦅"), ("lion", "Lion", "🦁"), ("wolf", "Wolf", "🐺"), ("flame", "Flame", "🔥"),
		("lightning", "Storm", "⚡"), ("star", "Star", "🌟"), ("castle", "Citadel", "🏰"), ("fleur", "Fleur", "⚜")
	};

	/// <summary>
	/// Can hold any lowercase string; _Draw and the texture renderer treat anything other than
	/// round, banner or kite as the heater shape.
	/// </summary>
	public string Shape { get; private set; } = "heater";
	public Color PrimaryColor { get; private set; } = new Color(0.11f, 0.31f, 0.85f, 1f);
	public Color SecondaryColor { get; private set; } = new Color(0.96f, 0.62f, 0.04f, 1f);
	public Color BorderColor { get; private set; } = new Color(0.98f, 0.75f, 0.14f, 1f);
	public string SymbolId { get; private set; } = "crown";

	/// <summary>
	/// Parameterless constructor uses a 56-pixel square.
	/// </summary>
	public AllianceEmblemView() : this(56f) { }

	public AllianceEmblemView(float sizePx)
	{
		CustomMinimumSize = new Vector2(sizePx, sizePx);
		SizeFlagsVertical = SizeFlags.ShrinkCenter;
		// Ignore lets mouse events pass through to controls underneath.
		MouseFilter = MouseFilterEnum.Ignore;
	}

	/// <summary>
	/// Resets every property to its default first, so fields missing from the JSON never keep
	/// values from a previous emblem; string keys are applied next and numeric keys last, so
	/// numeric keys win when both appear.
	/// </summary>
	public void SetFromEmblemJson(string emblemJson)
	{
		Shape = "heater";
		PrimaryColor = new Color(0.11f, 0.31f, 0.85f, 1f);
		SecondaryColor = new Color(0.96f, 0.62f, 0.04f, 1f);
		BorderColor = new Color(0.98f, 0.75f, 0.14f, 1f);
		SymbolId = "crown";

		if (!string.IsNullOrWhiteSpace(emblemJson))
		{
			try
			{
				// Malformed JSON throws here and the catch leaves all defaults; an exception in a
				// later step, such as GetInt32 on a number outside Int32, keeps whatever was
				// assigned before it.
				using var doc = JsonDocument.Parse(emblemJson);
				var root = doc.RootElement;
				if (root.ValueKind == JsonValueKind.Object)
				{
					if (TryGetString(root, "Shape", "shape", out var shapeStr) && !string.IsNullOrWhiteSpace(shapeStr))
						Shape = shapeStr.ToLowerInvariant();
					if (TryGetString(root, "PrimaryColor", "primaryColor", out var primaryStr) && !string.IsNullOrWhiteSpace(primaryStr))
						PrimaryColor = Color.FromHtml(primaryStr);
					if (TryGetString(root, "SecondaryColor", "secondaryColor", out var secondaryStr) && !string.IsNullOrWhiteSpace(secondaryStr))
						SecondaryColor = Color.FromHtml(secondaryStr);
					if (TryGetString(root, "BorderColor", "borderColor", out var borderStr) && !string.IsNullOrWhiteSpace(borderStr))
						BorderColor = Color.FromHtml(borderStr);
					if (TryGetString(root, "SymbolId", "symbolId", out var symbolStr) && !string.IsNullOrWhiteSpace(symbolStr))
						SymbolId = symbolStr.ToLowerInvariant();

					if (root.TryGetProperty("bg", out var bgEl) && bgEl.ValueKind == JsonValueKind.Number)
					{
						// Math.Abs makes negative indexes usable: bg -2 becomes 2, giving primary
						// entry 2 and secondary entry 5; int.MinValue makes Math.Abs throw, which
						// the catch absorbs.
						var bg = Math.Abs(bgEl.GetInt32());
						PrimaryColor = Color.FromHtml(PresetColorHexes[bg % PresetColorHexes.Length]);
						SecondaryColor = Color.FromHtml(PresetColorHexes[(bg + 3) % PresetColorHexes.Length]);
					}
					if (root.TryGetProperty("symbol", out var symbolEl) && symbolEl.ValueKind == JsonValueKind.Number)
					{
						var symbol = Math.Abs(symbolEl.GetInt32());
						// Example: symbol 13 gives 13 mod 12 = 1, the swords entry.
						SymbolId = AvailableSymbols[symbol % AvailableSymbols.Length].id;
					}
					if (root.TryGetProperty("border", out var borderEl) && borderEl.ValueKind == JsonValueKind.Number)
					{
						var border = Math.Abs(borderEl.GetInt32());
						Shape = AvailableShapes[border % AvailableShapes.Length];
						// The border color follows index parity: 5 gives round with the pale
						// second color, while 4 wraps to heater with the gold one.
						BorderColor = border % 2 == 0 ? new Color(0.98f, 0.78f, 0.22f, 1f) : new Color(0.82f, 0.88f, 0.96f, 1f);
					}
				}
			}
			catch
			{
				// Ungültige Daten werden ignoriert.
			}
		}
		// The redraw is queued even when nothing could be parsed, so the control then shows the
		// defaults.
		QueueRedraw();
	}

	/// <summary>
	/// Each color is parsed in its own try, so one bad hex resets only that color to its default; a
	/// blank shape or symbol falls back to heater and crown.
	/// </summary>
	public void SetSpec(string shape, string primaryHex, string secondaryHex, string borderHex, string symbolId)
	{
		Shape = string.IsNullOrWhiteSpace(shape) ? "heater" : shape.ToLowerInvariant();
		try { PrimaryColor = Color.FromHtml(primaryHex); } catch { PrimaryColor = new Color(0.11f, 0.31f, 0.85f, 1f); }
		try { SecondaryColor = Color.FromHtml(secondaryHex); } catch { SecondaryColor = new Color(0.96f, 0.62f, 0.04f, 1f); }
		try { BorderColor = Color.FromHtml(borderHex); } catch { BorderColor = new Color(0.98f, 0.75f, 0.14f, 1f); }
		SymbolId = string.IsNullOrWhiteSpace(symbolId) ? "crown" : symbolId.ToLowerInvariant();
		QueueRedraw();
	}

	/// <summary>
	/// Writes only the PascalCase string keys, never the numeric ones; ToHtml(false) omits alpha,
	/// so colors come out as #rrggbb and can be read back by SetFromEmblemJson or ParseEmblemSpec.
	/// </summary>
	public string ToEmblemJson()
	{
		return JsonSerializer.Serialize(new
		{
			Shape = Shape,
			PrimaryColor = "#" + PrimaryColor.ToHtml(false),
			SecondaryColor = "#" + SecondaryColor.ToHtml(false),
			BorderColor = "#" + BorderColor.ToHtml(false),
			SymbolId = SymbolId
		});
	}

	/// <summary>
	/// Tries the PascalCase key before the camelCase one; a key whose value is not a JSON string is
	/// treated as absent.
	/// </summary>
	private static bool TryGetString(JsonElement obj, string pascal, string camel, out string value)
	{
		if (obj.TryGetProperty(pascal, out var v) && v.ValueKind == JsonValueKind.String) { value = v.GetString(); return true; }
		if (obj.TryGetProperty(camel, out var v2) && v2.ValueKind == JsonValueKind.String) { value = v2.GetString(); return true; }
		value = null;
		return false;
	}

	/// <summary>
	/// Case-insensitive lookup in AvailableSymbols; null, blank and unknown ids all fall back to
	/// the crown glyph.
	/// </summary>
	public static string GetSymbolGlyph(string symbolId)
	{
		if (string.IsNullOrWhiteSpace(symbolId)) return "👑";
		foreach (var (id, label, glyph) in AvailableSymbols)
			if (string.Equals(id, symbolId, StringComparison.OrdinalIgnoreCase)) return glyph;
		return "👑";
	}

	public override void _Draw()
	{
		var size = Size;
		// Before layout, Size can still be tiny or zero, so anything under 8 pixels on either axis
		// is drawn at the minimum size instead.
		if (size.X < 8f || size.Y < 8f) size = CustomMinimumSize;
		var w = size.X;
		var h = size.Y;
		var pad = 3f;

		if (Shape == "round")
		{
			var center = new Vector2(w * 0.5f, h * 0.5f);
			var radius = Math.Min(w, h) * 0.5f - pad;
			DrawCircle(center, radius, PrimaryColor);
			// The circle is filled with primary, then a fan from the center over angles -90° to
			// +90° (17 arc points where cosine is non-negative) repaints the right half with
			// darkened secondary.
			var left = new List<Vector2> { center };
			for (int i = -8; i <= 8; i++)
			{
				var angle = i / 8f * Mathf.Pi / 2f;
				left.Add(center + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius));
			}
			DrawColoredPolygon(left.ToArray(), SecondaryColor.Darkened(0.15f));
			// A 32-segment arc draws the outline over the full circle.
			DrawArc(center, radius, 0, Mathf.Tau, 32, BorderColor, width: 2.2f);
		}
		else if (Shape == "banner")
		{
			// The bottom edge is notched: the middle point sits 8 pixels above the outer corners,
			// e.g. y 45 against 53 at the default 56-pixel size with pad 3.
			var flagEndY = h - pad - 8f;
			var left = new[] { new Vector2(pad, pad), new Vector2(w * 0.5f, pad), new Vector2(w * 0.5f, flagEndY), new Vector2(pad, h - pad) };
			var right = new[] { new Vector2(w * 0.5f, pad), new Vector2(w - pad, pad), new Vector2(w - pad, h - pad), new Vector2(w * 0.5f, flagEndY) };
			var outline = new[] { new Vector2(pad, pad), new Vector2(w - pad, pad), new Vector2(w - pad, h - pad), new Vector2(w * 0.5f, flagEndY), new Vector2(pad, h - pad), new Vector2(pad, pad) };
			DrawColoredPolygon(left, PrimaryColor);
			DrawColoredPolygon(right, SecondaryColor.Darkened(0.15f));
			DrawPolyline(outline, BorderColor, width: 2.2f);
		}
		else if (Shape == "kite")
		{
			// The kite halves meet on the vertical center line, and the side points sit at 35%
			// height, inset 2 pixels beyond the pad.
			var left = new[] { new Vector2(w * 0.5f, pad), new Vector2(w * 0.5f, h - pad), new Vector2(pad + 2f, h * 0.35f) };
			var right = new[] { new Vector2(w * 0.5f, pad), new Vector2(w - pad - 2f, h * 0.35f), new Vector2(w * 0.5f, h - pad) };
			var outline = new[] { new Vector2(w * 0.5f, pad), new Vector2(w - pad - 2f, h * 0.35f), new Vector2(w * 0.5f, h - pad), new Vector2(pad + 2f, h * 0.35f), new Vector2(w * 0.5f, pad) };
			DrawColoredPolygon(left, PrimaryColor);
			DrawColoredPolygon(right, SecondaryColor.Darkened(0.15f));
			DrawPolyline(outline, BorderColor, width: 2.2f);
		}
		else
		{
			// Heater: straight sides down to 45% height, then inset 4 pixels at 66% height,
			// closing at the bottom center; as in every branch, the right half uses secondary
			// darkened by 0.15.
			var left = new[] { new Vector2(pad, pad), new Vector2(w * 0.5f, pad), new Vector2(w * 0.5f, h - pad), new Vector2(pad + 4f, h * 0.66f), new Vector2(pad, h * 0.45f) };
			var right = new[] { new Vector2(w * 0.5f, pad), new Vector2(w - pad, pad), new Vector2(w - pad, h * 0.45f), new Vector2(w - pad - 4f, h * 0.66f), new Vector2(w * 0.5f, h - pad) };
			var outline = new[] { new Vector2(pad, pad), new Vector2(w - pad, pad), new Vector2(w - pad, h * 0.45f), new Vector2(w - pad - 4f, h * 0.66f), new Vector2(w * 0.5f, h - pad), new Vector2(pad + 4f, h * 0.66f), new Vector2(pad, h * 0.45f), new Vector2(pad, pad) };
			DrawColoredPolygon(left, PrimaryColor);
			DrawColoredPolygon(right, SecondaryColor.Darkened(0.15f));
			DrawPolyline(outline, BorderColor, width: 2.2f);
		}

		// The symbol is drawn as an emoji glyph with the theme's fallback font; without one, the
		// shape is drawn with no symbol.
		var font = ThemeDB.FallbackFont;
		if (font != null)
		{
			var glyph = GetSymbolGlyph(SymbolId);
			// Font size is 42% of the shorter side, clamped to 12..32: at 56 pixels that is 23.
			var fontSize = Mathf.Clamp((int)(Math.Min(w, h) * 0.42f), 12, 32);
			// This is the baseline position: x 0 with centering across the full width w, and y set
			// below the middle by 0.34 of the font size, e.g. 28 + 7.82 at 56 pixels.
			var textSize = new Vector2(0f, h * 0.5f + fontSize * 0.34f);
			DrawString(font, textSize, glyph, HorizontalAlignment.Center, w, fontSize, Colors.White);
		}
	}

	/// <summary>
	/// Zerlegt den emblemJson-String in Shape, PrimaryColor, SecondaryColor, BorderColor,
	/// SymbolId. Defaults: Heater-Schild in Blau mit Krone.
	/// </summary>
	public static (string shape, Color primary, Color secondary, Color border, string symbolId) ParseEmblemSpec(string emblemJson)
	{
		// Same defaults and key rules as SetFromEmblemJson, but returned as a tuple without
		// touching any instance.
		string shape = "heater";
		var primary = new Color(0.11f, 0.31f, 0.85f, 1f);
		var secondary = new Color(0.96f, 0.62f, 0.04f, 1f);
		var border = new Color(0.98f, 0.75f, 0.14f, 1f);
		string symbolId = "crown";

		if (!string.IsNullOrWhiteSpace(emblemJson))
		{
			try
			{
				using var doc = JsonDocument.Parse(emblemJson);
				var root = doc.RootElement;
				if (root.ValueKind == JsonValueKind.Object)
				{
					if (TryGetString(root, "Shape", "shape", out var shapeStr) && !string.IsNullOrWhiteSpace(shapeStr))
						shape = shapeStr.ToLowerInvariant();
					if (TryGetString(root, "PrimaryColor", "primaryColor", out var primaryStr) && !string.IsNullOrWhiteSpace(primaryStr))
						primary = Color.FromHtml(primaryStr);
					if (TryGetString(root, "SecondaryColor", "secondaryColor", out var secondaryStr) && !string.IsNullOrWhiteSpace(secondaryStr))
						secondary = Color.FromHtml(secondaryStr);
					if (TryGetString(root, "BorderColor", "borderColor", out var borderStr) && !string.IsNullOrWhiteSpace(borderStr))
						border = Color.FromHtml(borderStr);
					if (TryGetString(root, "SymbolId", "symbolId", out var symbolStr) && !string.IsNullOrWhiteSpace(symbolStr))
						symbolId = symbolStr.ToLowerInvariant();

					if (root.TryGetProperty("bg", out var bgEl) && bgEl.ValueKind == JsonValueKind.Number)
					{
						var bg = Math.Abs(bgEl.GetInt32());
						primary = Color.FromHtml(PresetColorHexes[bg % PresetColorHexes.Length]);
						secondary = Color.FromHtml(PresetColorHexes[(bg + 3) % PresetColorHexes.Length]);
					}
					if (root.TryGetProperty("symbol", out var symbolEl) && symbolEl.ValueKind == JsonValueKind.Number)
					{
						var symbol = Math.Abs(symbolEl.GetInt32());
						symbolId = AvailableSymbols[symbol % AvailableSymbols.Length].id;
					}
					if (root.TryGetProperty("border", out var borderEl) && borderEl.ValueKind == JsonValueKind.Number)
					{
						var borderIndex = Math.Abs(borderEl.GetInt32());
						shape = AvailableShapes[borderIndex % AvailableShapes.Length];
						border = borderIndex % 2 == 0 ? new Color(0.98f, 0.78f, 0.22f, 1f) : new Color(0.82f, 0.88f, 0.96f, 1f);
					}
				}
			}
			catch
			{
				// Ungültige Daten ignorieren.
			}
		}
		return (shape, primary, secondary, border, symbolId);
	}

	public static Color GetPrimaryColor(string emblemJson)
	{
		// Parses the full spec only to return its primary color, so blank or invalid JSON yields
		// the default blue.
		return ParseEmblemSpec(emblemJson).primary;
	}

	// Kleiner Textur-Cache: gleiche Heraldik nur einmal auf die CPU malen.
	private static readonly Dictionary<string, Texture2D> _emblemTextureCache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Rasterizes on the CPU into a square RGBA texture with per-pixel shape tests whose outlines
	/// differ from _Draw's polygons, e.g. a curved heater tip and a notch of 12% of size on the
	/// banner.
	/// </summary>
	public static Texture2D GetOrRenderEmblemTexture(string emblemJson, string emblemHash = null, int size = 96)
	{
		// Blank JSON returns null rather than a default emblem.
		if (string.IsNullOrWhiteSpace(emblemJson)) return null;
		// The key is the supplied hash, or ZoneRules.ComputeEmblemHash of the JSON, joined with
		// the size, so each size is rendered and cached separately; lookups ignore case.
		var key = !string.IsNullOrWhiteSpace(emblemHash) ? $"{emblemHash}_{size}" : $"{ZoneRules.ComputeEmblemHash(emblemJson)}_{size}";
		// A cached texture that has been freed fails IsInstanceValid and is rendered again.
		if (_emblemTextureCache.TryGetValue(key, out var cachedTexture) && GodotObject.IsInstanceValid(cachedTexture))
			return cachedTexture;

		var (shape, primary, secondary, border, symbol) = ParseEmblemSpec(emblemJson);
		// The right half uses secondary darkened by 15%, matching _Draw.
		var third = secondary.Darkened(0.15f);

		var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
		// The transparent fill leaves every pixel outside the shape see-through.
		image.Fill(new Color(0f, 0f, 0f, 0f));
		var center = new Vector2(size * 0.5f, size * 0.5f);
		var pad = size * 0.08f;
		// Insets scale with size: at 96, pad is 7.68 and border width 4.32, while the 2.5 floor
		// keeps the border visible on small textures.
		var borderW = Math.Max(2.5f, size * 0.045f);

		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				// Pixel centers are sampled, so pixel (0,0) is tested at (0.5,0.5).
				var p = new Vector2(x + 0.5f, y + 0.5f);
				// inside/border nach Form klären
				bool inside = false;
				bool onBorder = false;
				if (shape == "round")
				{
					// Example at 96: radius 40.32, so the border ring covers distances from 36.0
					// to 40.32 from the center.
					float radius = size * 0.5f - pad;
					var dist = Vector2.Zero.DistanceTo(new Vector2(p.X - center.X, p.Y - center.Y));
					inside = dist <= radius;
					onBorder = inside && dist >= radius - borderW;
				}
				else if (shape == "kite")
				{
					// t maps the span between top and bottom padding to 0..1; rows outside it stay
					// transparent.
					float t = (p.Y - pad) / (size - 2f * pad);
					if (t >= 0f && t <= 1f)
					{
						// Half-width grows linearly from 2 to fullHalf-2 at t 0.35, then shrinks
						// back to 2 at the tip: at 96 the widest row reaches 38.32 pixels on each
						// side.
						float half = t < 0.35f ? Mathf.Lerp(2f, size * 0.5f - pad - 2f, t / 0.35f) : Mathf.Lerp(size * 0.5f - pad - 2f, 2f, (t - 0.35f) / 0.65f);
						var absDx = Math.Abs(p.X - center.X);
						inside = absDx <= half;
						// Top and bottom rows also count as border, tested by comparing t against
						// borderW/size.
						onBorder = inside && (absDx >= half - borderW || t <= borderW / size || t >= 1f - borderW / size);
					}
				}
				else if (shape == "banner")
				{
					// Banner: oben gerade, unten zur Mitte hin eingekerbt.
					float left = pad;
					float right = size - pad;
					float top = pad;
					// frac is 0 at the center column and 1 at the side edges.
					float frac = Math.Abs(p.X - center.X) / (size * 0.5f - pad);
					// The bottom rises toward the middle by 12% of size: at 96 it lies at 88.32 on
					// the edges and 76.8 at the center.
					float bottom = size - pad - size * 0.12f + frac * (size * 0.12f);
					inside = p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom;
					onBorder = inside && (p.X - left <= borderW || right - p.X <= borderW || p.Y - top <= borderW || bottom - p.Y <= borderW);
				}
				else // heater
				{
					float t = (p.Y - pad) / (size - 2f * pad);
					if (t >= 0f && t <= 1f)
					{
						float fullHalf = size * 0.5f - pad;
						// Full width down to t 0.45, then a taper to zero at t 1 whose exponent
						// 0.72 curves the sides: at t 0.725 the half-width is about 0.607 × 40.32
						// ≈ 24.5.
						float half = t <= 0.45f ? fullHalf : fullHalf * Mathf.Pow(1f - (t - 0.45f) / 0.55f, 0.72f);
						var absDx = Math.Abs(p.X - center.X);
						inside = absDx <= half;
						// Only the top edge gets a border row; near the pointed bottom, the side
						// test marks every row as border as the width shrinks.
						onBorder = inside && (absDx >= half - borderW || (p.Y - pad) <= borderW);
					}
				}

				if (inside)
				{
					// Border wins; otherwise pixels left of center take primary and the rest take
					// the darkened secondary.
					var col = onBorder ? border : (p.X < center.X ? primary : third);
					// Symbol-Maske mittig
					var d = new Vector2(p.X - center.X, p.Y - center.Y).Length();
					var symRadius = size * 0.2f;
					// The symbol mask covers a disc with a radius of 20% of size around the center
					// and never paints over border pixels.
					if (!onBorder && d <= symRadius)
					{
						bool sym = false;
						// dx and dy are normalized so the mask disc spans -1..1.
						float dx = (p.X - center.X) / symRadius;
						float dy = (p.Y - center.Y) / symRadius;
						if (symbol == "crown" || symbol == "castle")
						{
							// Crown and castle share one mask: a box from dy -0.35 to 0.55 with
							// |dx| ≤ 0.75, whose upper part (dy < 0.1) keeps only |dx| < 0.2 or >
							// 0.5, leaving three prongs.
							sym = dy >= -0.35f && dy <= 0.55f && Math.Abs(dx) <= 0.75f && (dy >= 0.1f || Math.Abs(Math.Abs(dx) - 0.35f) > 0.15f);
						}
						else if (symbol == "swords" || symbol == "lightning" || symbol == "star")
						{
							// Two diagonal bands of half-width 0.22 form an X.
							sym = Math.Abs(dx - dy) <= 0.22f || Math.Abs(dx + dy) <= 0.22f;
						}
						else
						{
							// Every other id, unknown ones included, becomes a ring between 28%
							// and 72% of the mask radius.
							sym = d <= symRadius * 0.72f && d >= symRadius * 0.28f;
						}
						if (sym) col = Colors.White;
					}
					image.SetPixel(x, y, col);
				}
			}
		}

		var texture = ImageTexture.CreateFromImage(image);
		// Stored under the key, replacing any freed texture left there before.
		_emblemTextureCache[key] = texture;
		return texture;
	}
}
