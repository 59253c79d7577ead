/*
 * Builds one Godot Theme from the UiStyle palette and box helpers and gives it to overlay
 * controls. Get creates the Theme on its first call and stores it in a static field that every
 * later call returns. All Controls therefore share one instance, and a change to it shows
 * everywhere. ApplyToCanvas sets that Theme on the current Control children of a CanvasLayer. It
 * also subscribes to the canvas's ChildEnteredTree, so Controls added later receive the Theme
 * through OnCanvasChildEnteredTree. The set of hooked canvas ids keeps that subscription to one
 * per canvas while the canvas stays in the tree.
 */
using System.Collections.Generic;
using Godot;
using static UiStyle;

/// <summary>
/// Builds the shared game UI Theme once (cached after the first call) and applies it to the
/// gameplay overlay CanvasLayers.
/// </summary>
public static class UiTheme
{
	/// <summary>
	/// Null until Get first runs; after that it holds the Theme that every call returns.
	/// </summary>
	private static Theme _cached;

	/// <summary>
	/// Instance ids of canvases ApplyToCanvas has already subscribed to. Storing ids means the set
	/// holds no reference to the nodes themselves. An entry is removed when its canvas starts
	/// leaving the tree.
	/// </summary>
	private static readonly HashSet<ulong> _hookedCanvases = new();

	public static Theme Get()
	{
		if (_cached != null)
		{
			return _cached;
		}
		// Type variations registered below, such as PrimaryButton or CardPanel, inherit every
		// entry of their base type that they do not override. Each variation therefore sets only
		// the items it changes.
		Theme theme = new Theme { DefaultFontSize = FontBody };
		Color pressedBg = new(0.12f, 0.17f, 0.24f, 1f);
		Color focusBorder = new(0.28f, 0.31f, 0.36f, 0.7f);
		Color disabledBorder = new(0.55f, 0.6f, 0.68f, 0.85f);

		// One outline-only box shared by the focus state of every button type. It has no padding
		// and no fill, so only its 2 px Accent border is drawn over the button's own style.
		StyleBoxFlat focus = Box(Colors.Transparent, Accent, RadiusButton, 2, 0, 0);
		focus.DrawCenter = false;

		theme.SetStylebox("normal", "Button", Box(ButtonBg, CardBorder, RadiusButton, 1, 14, 13));
		theme.SetStylebox("hover", "Button", Box(ButtonHover, PanelBorder, RadiusButton, 1, 14, 13));
		theme.SetStylebox("pressed", "Button", Box(pressedBg, PanelBorder, RadiusButton, 1, 14, 13));
		theme.SetStylebox("disabled", "Button", Box(Disabled, focusBorder, RadiusButton, 1, 14, 13));
		theme.SetStylebox("focus", "Button", focus);
		theme.SetColor("font_color", "Button", Text);
		theme.SetColor("font_hover_color", "Button", Colors.White);
		theme.SetColor("font_pressed_color", "Button", Text);
		theme.SetColor("font_disabled_color", "Button", disabledBorder);
		theme.SetColor("font_focus_color", "Button", Text);

		theme.SetStylebox("panel", "Panel", PanelBox());
		theme.SetStylebox("panel", "PanelContainer", PanelBox());

		theme.SetColor("font_color", "Label", Text);

		// Both progress bar boxes use radius 6 and no padding, so the track adds no content margin
		// around the fill.
		StyleBoxFlat barBg = Box(new Color(0.06f, 0.09f, 0.14f, 0.95f), CardBorder, 6, 1, 0, 0);
		StyleBoxFlat barFill = Box(Success, Colors.Transparent, 6, 0, 0, 0);
		theme.SetStylebox("background", "ProgressBar", barBg);
		theme.SetStylebox("fill", "ProgressBar", barFill);

		// Scrollbars: dark translucent track with a thin rounded muted thumb that brightens on
		// hover/drag.
		Color barTrack = new(0.06f, 0.09f, 0.14f, 0.75f);
		Color thumb = new(0.30f, 0.44f, 0.60f, 0.85f);
		Color thumbHover = new(0.45f, 0.66f, 0.88f, 0.95f);
		Color thumbPressed = new(0.55f, 0.76f, 0.96f, 1f);
		// The vertical bar's boxes pad 6 px left and right, and the horizontal bar's boxes pad 6
		// px top and bottom. This gives each bar thickness across its own axis.
		theme.SetStylebox("scroll", "VScrollBar", Box(barTrack, Colors.Transparent, 6, 0, 6, 0));
		theme.SetStylebox("grabber", "VScrollBar", Box(thumb, Colors.Transparent, 6, 0, 6, 0));
		theme.SetStylebox("grabber_highlight", "VScrollBar", Box(thumbHover, Colors.Transparent, 6, 0, 6, 0));
		theme.SetStylebox("grabber_pressed", "VScrollBar", Box(thumbPressed, Colors.Transparent, 6, 0, 6, 0));
		theme.SetStylebox("scroll", "HScrollBar", Box(barTrack, Colors.Transparent, 6, 0, 0, 6));
		theme.SetStylebox("grabber", "HScrollBar", Box(thumb, Colors.Transparent, 6, 0, 0, 6));
		theme.SetStylebox("grabber_highlight", "HScrollBar", Box(thumbHover, Colors.Transparent, 6, 0, 0, 6));
		theme.SetStylebox("grabber_pressed", "HScrollBar", Box(thumbPressed, Colors.Transparent, 6, 0, 0, 6));

		theme.SetStylebox("panel", "TooltipPanel", CardBox());
		theme.SetFontSize("font_size", "TooltipLabel", FontSmall);
		theme.SetColor("font_color", "TooltipLabel", Text);

		// CheckBox/CheckButton variants of the Button font colors.
		theme.SetColor("font_color", "CheckBox", Text);
		theme.SetColor("font_hover_color", "CheckBox", Colors.White);
		theme.SetColor("font_pressed_color", "CheckBox", Text);
		theme.SetColor("font_focus_color", "CheckBox", Text);
		theme.SetColor("font_disabled_color", "CheckBox", disabledBorder);

		theme.SetColor("font_color", "CheckButton", Text);
		theme.SetColor("font_hover_color", "CheckButton", Colors.White);
		theme.SetColor("font_pressed_color", "CheckButton", Text);
		theme.SetColor("font_focus_color", "CheckButton", Text);
		theme.SetColor("font_disabled_color", "CheckButton", disabledBorder);

		// Separators as a single muted line in the same colour as the card borders.
		theme.SetStylebox("separator", "HSeparator", new StyleBoxLine { Color = CardBorder, Thickness = 1 });

		// PrimaryButton: green-filled call-to-action.
		theme.SetTypeVariation("PrimaryButton", "Button");
		theme.SetStylebox("normal", "PrimaryButton", Box(PrimaryBg, new Color(0.35f, 0.78f, 0.48f, 1f), RadiusButton, 1, 14, 13));
		theme.SetStylebox("hover", "PrimaryButton", Box(new Color(0.26f, 0.66f, 0.39f, 1f), Success, RadiusButton, 1, 14, 13));
		theme.SetStylebox("pressed", "PrimaryButton", Box(new Color(0.15f, 0.44f, 0.25f, 1f), new Color(0.35f, 0.78f, 0.48f, 1f), RadiusButton, 1, 14, 13));
		theme.SetStylebox("disabled", "PrimaryButton", Box(Disabled, focusBorder, RadiusButton, 1, 14, 13));
		theme.SetStylebox("focus", "PrimaryButton", focus);
		theme.SetColor("font_color", "PrimaryButton", Colors.White);
		theme.SetColor("font_hover_color", "PrimaryButton", Colors.White);
		theme.SetColor("font_pressed_color", "PrimaryButton", Colors.White);
		theme.SetColor("font_focus_color", "PrimaryButton", Colors.White);
		theme.SetColor("font_outline_color", "PrimaryButton", new Color(0.05f, 0.16f, 0.08f, 0.65f));
		theme.SetConstant("outline_size", "PrimaryButton", 1);

		// DangerButton: red-filled destructive action.
		theme.SetTypeVariation("DangerButton", "Button");
		theme.SetStylebox("normal", "DangerButton", Box(Danger, new Color(0.96f, 0.45f, 0.45f, 1f), RadiusButton, 1, 14, 13));
		theme.SetStylebox("hover", "DangerButton", Box(new Color(0.95f, 0.30f, 0.30f, 1f), new Color(1f, 0.58f, 0.58f, 1f), RadiusButton, 1, 14, 13));
		theme.SetStylebox("pressed", "DangerButton", Box(new Color(0.70f, 0.16f, 0.16f, 1f), new Color(0.96f, 0.45f, 0.45f, 1f), RadiusButton, 1, 14, 13));
		theme.SetStylebox("disabled", "DangerButton", Box(Disabled, focusBorder, RadiusButton, 1, 14, 13));
		theme.SetStylebox("focus", "DangerButton", focus);
		theme.SetColor("font_color", "DangerButton", Colors.White);
		theme.SetColor("font_hover_color", "DangerButton", Colors.White);
		theme.SetColor("font_pressed_color", "DangerButton", Colors.White);
		theme.SetColor("font_focus_color", "DangerButton", Colors.White);

		// TabButton: muted rounded tab. The active variation uses the gold accent border with a
		// thicker bottom edge as the active-tab cue.
		theme.SetTypeVariation("TabButton", "Button");
		theme.SetStylebox("normal", "TabButton", Box(ButtonBg, CardBorder, RadiusButton, 1, 14, 10));
		theme.SetStylebox("hover", "TabButton", Box(ButtonHover, PanelBorder, RadiusButton, 1, 14, 10));
		theme.SetStylebox("pressed", "TabButton", Box(ButtonHover, PanelBorder, RadiusButton, 1, 14, 10));
		theme.SetStylebox("focus", "TabButton", focus);
		theme.SetColor("font_color", "TabButton", TextMuted);
		theme.SetColor("font_hover_color", "TabButton", Text);
		theme.SetColor("font_pressed_color", "TabButton", Text);
		theme.SetColor("font_focus_color", "TabButton", Text);

		theme.SetTypeVariation("TabButtonActive", "Button");
		StyleBoxFlat tabActive = Box(new Color(0.20f, 0.30f, 0.44f, 1f), Accent, RadiusButton, 1, 14, 10);
		// The active tab's normal and hover boxes get a 2 px bottom edge while the other three
		// sides keep the 1 px border from Box. This works only because Box returns a fresh object
		// for each call.
		tabActive.BorderWidthBottom = 2;
		StyleBoxFlat tabActiveHover = Box(new Color(0.24f, 0.35f, 0.50f, 1f), Accent, RadiusButton, 1, 14, 10);
		tabActiveHover.BorderWidthBottom = 2;
		theme.SetStylebox("normal", "TabButtonActive", tabActive);
		theme.SetStylebox("hover", "TabButtonActive", tabActiveHover);
		// Pressed reuses the normal active box, so an active tab does not darken when clicked. No
		// disabled entry is set, so a disabled active tab falls back to Button's disabled style.
		theme.SetStylebox("pressed", "TabButtonActive", tabActive);
		theme.SetStylebox("focus", "TabButtonActive", focus);
		theme.SetColor("font_color", "TabButtonActive", Accent);
		theme.SetColor("font_hover_color", "TabButtonActive", Accent);
		theme.SetColor("font_pressed_color", "TabButtonActive", Accent);
		theme.SetColor("font_focus_color", "TabButtonActive", Accent);

		// IconButton: the little rounded ✕ close button.
		theme.SetTypeVariation("IconButton", "Button");
		// With zero padding, the glyph gets the full TouchMin square that CloseButton requests.
		theme.SetStylebox("normal", "IconButton", Box(ButtonBg, CardBorder, RadiusButton, 1, 0, 0));
		theme.SetStylebox("hover", "IconButton", Box(ButtonHover, PanelBorder, RadiusButton, 1, 0, 0));
		theme.SetStylebox("pressed", "IconButton", Box(pressedBg, PanelBorder, RadiusButton, 1, 0, 0));
		theme.SetStylebox("disabled", "IconButton", Box(Disabled, focusBorder, RadiusButton, 1, 0, 0));
		theme.SetStylebox("focus", "IconButton", focus);

		// CardPanel/CardPanelHighlight: PanelContainer variants for plain and highlighted cards.
		theme.SetTypeVariation("CardPanel", "PanelContainer");
		theme.SetStylebox("panel", "CardPanel", CardBox(false));
		theme.SetTypeVariation("CardPanelHighlight", "PanelContainer");
		theme.SetStylebox("panel", "CardPanelHighlight", CardBox(true));

		// TitleLabel/MutedLabel: section headers (gold, 22px) and secondary/hint text (14px).
		theme.SetTypeVariation("TitleLabel", "Label");
		theme.SetFontSize("font_size", "TitleLabel", FontTitle);
		theme.SetColor("font_color", "TitleLabel", Accent);
		theme.SetTypeVariation("MutedLabel", "Label");
		theme.SetFontSize("font_size", "MutedLabel", FontSmall);
		theme.SetColor("font_color", "MutedLabel", TextMuted);

		// The Theme is stored only after every entry is set, so a later Get never returns a partly
		// built Theme.
		_cached = theme;
		return _cached;
	}

	/// <summary>
	/// Assigns the shared <see cref="UiTheme.Get"/> Theme to every Control child of a CanvasLayer,
	/// and hooks <c>ChildEnteredTree</c> once per canvas so Controls added later get it too.
	/// </summary>
	public static void ApplyToCanvas(CanvasLayer canvas)
	{
		// A null canvas is ignored, and the Theme is not built.
		if (canvas == null)
		{
			return;
		}
		Theme theme = Get();
		// Only direct children are assigned here. Deeper Controls inherit the Theme from their
		// nearest themed ancestor unless they set their own.
		foreach (Node child in canvas.GetChildren())
		{
			if (child is Control control)
			{
				control.Theme = theme;
			}
		}
		ulong canvasId = canvas.GetInstanceId();
		// HashSet.Add returns false for an id already present. Repeated calls on the same canvas
		// therefore re-theme its children but add no second handler.
		if (_hookedCanvases.Add(canvasId))
		{
			canvas.ChildEnteredTree += OnCanvasChildEnteredTree;
			// Dropping the id when the canvas leaves the tree lets a later ApplyToCanvas on that
			// canvas subscribe again.
			canvas.TreeExiting += () => _hookedCanvases.Remove(canvasId);
		}
	}

	private static void OnCanvasChildEnteredTree(Node node)
	{
		// Nodes that are not Controls are left unchanged. Get returns the cached Theme here rather
		// than building a new one.
		if (node is Control control)
		{
			control.Theme = Get();
		}
	}
}
