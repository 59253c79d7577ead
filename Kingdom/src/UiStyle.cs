/*
 * Holds the shared sizes and colours of the game UI and builds StyleBoxFlat objects from them.
 * UiTheme.Get builds its Theme with these helpers. CloseButton and SetTabActive select type
 * variations by name, and UiTheme.Get registers those variations.
 */
using Godot;

/// <summary>
/// Palette, font sizes, and StyleBoxFlat factories for the game UI.
/// </summary>
public static class UiStyle
{
	/// <summary>
	/// Smallest side of a touchable control in pixels. CloseButton uses it for both sides, giving a
	/// 48 by 48 square.
	/// </summary>
	public const int TouchMin = 48;
	public const int FontSmall = 14;
	public const int FontBody = 16;
	public const int FontTitle = 22;
	public const int RadiusPanel = 14;
	public const int RadiusButton = 10;
	public const int RadiusCard = 10;
	public const int Gap = 10;

	/// <summary>
	/// Each call returns a new box with one border width and radius on all four sides, padH as the
	/// left and right margin and padV as the top and bottom margin. A caller can change one edge
	/// afterwards without affecting other boxes. For example, Box(bg, border, 10) gives a 1 px
	/// border with 12 px side margins and 8 px vertical margins.
	/// </summary>
	public static StyleBoxFlat Box(Color bg, Color border, int radius, int borderWidth = 1, int padH = 12, int padV = 8)
	{
		return new StyleBoxFlat
		{
			BgColor = bg,
			BorderColor = border,
			BorderWidthLeft = borderWidth,
			BorderWidthRight = borderWidth,
			BorderWidthTop = borderWidth,
			BorderWidthBottom = borderWidth,
			CornerRadiusTopLeft = radius,
			CornerRadiusTopRight = radius,
			CornerRadiusBottomLeft = radius,
			CornerRadiusBottomRight = radius,
			ContentMarginLeft = padH,
			ContentMarginRight = padH,
			ContentMarginTop = padV,
			ContentMarginBottom = padV
		};
	}

	public static StyleBoxFlat PanelBox()
	{
		return Box(PanelBg, PanelBorder, RadiusPanel, 2, 18, 14);
	}

	/// <summary>
	/// A highlighted card uses a lighter fill and a 2 px Accent border instead of the 1 px
	/// CardBorder.
	/// </summary>
	public static StyleBoxFlat CardBox(bool highlight = false)
	{
		Color bg = highlight ? new Color(0.18f, 0.22f, 0.30f, 0.96f) : CardBg;
		Color border = highlight ? Accent : CardBorder;
		int width = highlight ? 2 : 1;
		return Box(bg, border, RadiusCard, width, 12, 10);
	}

	public static Button CloseButton()
	{
		Button close = new Button { Text = "✕" };
		close.CustomMinimumSize = new Vector2(TouchMin, TouchMin);
		close.ThemeTypeVariation = "IconButton";
		close.TooltipText = "Close";
		return close;
	}

	public static void SetTabActive(Button b, bool active)
	{
		if (b == null)
		{
			return;
		}
		// Both names must match variations registered in UiTheme.Get, or the button keeps plain
		// Button styling.
		b.ThemeTypeVariation = active ? "TabButtonActive" : "TabButton";
	}

	public static readonly Color PanelBg = new(0.08f, 0.11f, 0.16f, 0.98f);
	public static readonly Color PanelBorder = new(0.45f, 0.66f, 0.88f, 1f);
	public static readonly Color CardBg = new(0.12f, 0.16f, 0.23f, 0.94f);
	public static readonly Color CardBorder = new(0.28f, 0.42f, 0.58f, 0.85f);
	public static readonly Color Accent = new(0.96f, 0.85f, 0.42f, 1f);
	public static readonly Color Text = new(0.94f, 0.96f, 1f, 1f);
	public static readonly Color TextMuted = new(0.76f, 0.85f, 0.94f, 1f);
	public static readonly Color Success = new(0.55f, 0.96f, 0.62f, 1f);
	public static readonly Color Danger = new(0.88f, 0.22f, 0.22f, 1f);
	public static readonly Color PrimaryBg = new(0.20f, 0.55f, 0.32f, 1f);
	public static readonly Color ButtonBg = new(0.16f, 0.22f, 0.31f, 1f);
	public static readonly Color ButtonHover = new(0.22f, 0.30f, 0.42f, 1f);
	public static readonly Color Disabled = new(0.20f, 0.22f, 0.26f, 0.80f);
}
