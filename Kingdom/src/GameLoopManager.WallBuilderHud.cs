/*
 * Builds the wall builder HUD and the build menu panel in code, and sends HUD button presses to
 * the walls manager. Tool, tier and layer buttons each write one setting on _wallsManager and then
 * call UpdateWallBuilderButtons, which tints the buttons that match the manager's current values,
 * so the manager holds the state and the buttons only mirror it. EnterWallBuildMode hides other
 * panels, shows and centres the HUD, and turns on the manager's build mode, while
 * CloseWallBuildMode undoes both. Wall upgrades and gate moves go through the network client, and
 * on success they refetch the game state and refresh the wall modal.
 */
using Godot;
using System;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class GameLoopManager : Node
{
	/// <summary>
	/// Creates the HUD hidden, with two rows of controls, and attaches it to the "CanvasLayer"
	/// child. Unlike SetupBuildMenuPanel, it has no fallback if that child is missing.
	/// </summary>
	private void SetupWallBuilderHud()
	{
		// This position is only a starting point, because EnterWallBuildMode recomputes X every
		// time the HUD is shown and keeps Y at 52.
		_wallBuilderHud = new PanelContainer
		{
			Name = "WallBuilderHud",
			Visible = false,
			Position = new Vector2(240, 52) // Just below top bar
		};

		var hudStyle = new StyleBoxFlat
		{
			BgColor = new Color(0.08f, 0.11f, 0.16f, 1.0f),
			BorderColor = new Color(0.9f, 0.7f, 0.2f, 1.0f),
			BorderWidthLeft = 2,
			BorderWidthRight = 2,
			BorderWidthTop = 2,
			BorderWidthBottom = 2,
			CornerRadiusTopLeft = 8,
			CornerRadiusTopRight = 8,
			CornerRadiusBottomLeft = 8,
			CornerRadiusBottomRight = 8,
			ContentMarginLeft = 14,
			ContentMarginRight = 14,
			ContentMarginTop = 8,
			ContentMarginBottom = 8
		};
		_wallBuilderHud.AddThemeStyleboxOverride("panel", hudStyle);

		var hudVBox = new VBoxContainer();
		hudVBox.AddThemeConstantOverride("separation", 6);
		_wallBuilderHud.AddChild(hudVBox);

		// Row 1: Main Tool Selectors
		var row1 = new HBoxContainer();
		row1.AddThemeConstantOverride("separation", 6);
		hudVBox.AddChild(row1);

		var title = new Label { Text = "🏰 WALL BUILDER" };
		title.AddThemeFontSizeOverride("font_size", 13);
		title.Modulate = new Color(1.0f, 0.85f, 0.3f);
		row1.AddChild(title);

		row1.AddChild(new VSeparator());

		var lblTools = new Label { Text = "Tool:" };
		lblTools.AddThemeFontSizeOverride("font_size", 12);
		lblTools.Modulate = new Color(0.8f, 0.8f, 0.85f);
		row1.AddChild(lblTools);

		// These tool strings must match the ones compared in UpdateWallBuilderButtons exactly, or
		// no tool button will light up.
		_toolWallBtn = CreateHudBtn("✏️ Draw", () => SetWallTool("Wall"));
		_toolGateBtn = CreateHudBtn("🚪 Gate", () => SetWallTool("Gate"));
		_toolInspectBtn = CreateHudBtn("🔍 Inspect", () => SetWallTool("Inspect"));
		_toolDemolishBtn = CreateHudBtn("❌ Demolish", () => SetWallTool("Demolish"));

		row1.AddChild(_toolWallBtn);
		row1.AddChild(_toolGateBtn);
		row1.AddChild(_toolInspectBtn);
		row1.AddChild(_toolDemolishBtn);

		row1.AddChild(new VSeparator());

		var lblTier = new Label { Text = "Tier:" };
		lblTier.AddThemeFontSizeOverride("font_size", 12);
		lblTier.Modulate = new Color(0.8f, 0.8f, 0.85f);
		row1.AddChild(lblTier);

		// Tiers 1, 2 and 3 map to Wood, Stone and Iron, here and in UpdateWallBuilderButtons.
		_tierWoodBtn = CreateHudBtn("🪵 Wood", () => SetWallTier(1));
		_tierStoneBtn = CreateHudBtn("🪨 Stone", () => SetWallTier(2));
		_tierIronBtn = CreateHudBtn("⛓️ Iron", () => SetWallTier(3));

		row1.AddChild(_tierWoodBtn);
		row1.AddChild(_tierStoneBtn);
		row1.AddChild(_tierIronBtn);

		// Spacer
		var rSpacer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		row1.AddChild(rSpacer);

		// Close (Exit Wall Builder)
		_closeWallBuilderBtn = CreateHudBtn("✖ Exit", () => CloseWallBuildMode());
		_closeWallBuilderBtn.Modulate = new Color(1.0f, 0.4f, 0.4f);
		row1.AddChild(_closeWallBuilderBtn);

		// Row 2: Wall Selection Layers & Targeting
		var row2 = new HBoxContainer();
		row2.AddThemeConstantOverride("separation", 6);
		hudVBox.AddChild(row2);

		var lblLayer = new Label { Text = "🛡️ Layer:" };
		lblLayer.AddThemeFontSizeOverride("font_size", 12);
		lblLayer.Modulate = new Color(0.8f, 0.8f, 0.85f);
		row2.AddChild(lblLayer);

		_layerOuterBtn = CreateHudBtn("Outer (L1)", () => SetWallLayer(1));
		_layerMiddleBtn = CreateHudBtn("Middle (L2)", () => SetWallLayer(2));
		_layerInnerBtn = CreateHudBtn("Inner (L3)", () => SetWallLayer(3));

		row2.AddChild(_layerOuterBtn);
		row2.AddChild(_layerMiddleBtn);
		row2.AddChild(_layerInnerBtn);

		// Unlike the tool, tier and layer buttons, this one changes no selection, so it skips the
		// highlight refresh. It does nothing while the manager is null.
		var openPostsBtn = CreateHudBtn("⭐ Posts", () =>
		{
			if (_wallsManager != null)
				_wallsManager.OpenDefensePostsForSelected();
		});
		row2.AddChild(openPostsBtn);

		row2.AddChild(new VSeparator());

		var hudTip = new Label
		{
			Text = "🖱️ Left-Click & Drag to build. Right-Click or ESC to exit.",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		hudTip.AddThemeFontSizeOverride("font_size", 11);
		hudTip.Modulate = new Color(0.75f, 0.85f, 0.95f);
		row2.AddChild(hudTip);

		GetNode<CanvasLayer>("CanvasLayer").AddChild(_wallBuilderHud);
		
		// Sets the first highlight from whatever values the manager already holds. If the manager
		// is null this returns early and every button keeps its default white.
		UpdateWallBuilderButtons();
	}

	/// <summary>
	/// The fixed minimum size of 65×26 keeps short labels the same size as the others. The callback
	/// is subscribed straight to Pressed.
	/// </summary>
	private Button CreateHudBtn(string text, Action onClick)
	{
		var btn = new Button { Text = text };
		btn.CustomMinimumSize = new Vector2(65, 26);
		btn.AddThemeFontSizeOverride("font_size", 12);
		btn.Pressed += onClick;
		return btn;
	}

	/// <summary>
	/// When the manager is null the chosen tool is dropped, and the button refresh also returns
	/// early, so the click has no visible effect.
	/// </summary>
	private void SetWallTool(string tool)
	{
		if (_wallsManager != null)
			_wallsManager.ActiveTool = tool;
		UpdateWallBuilderButtons();
	}

	private void SetWallTier(int tier)
	{
		if (_wallsManager != null)
			_wallsManager.SelectedTier = tier;
		UpdateWallBuilderButtons();
	}

	private void SetWallLayer(int layer)
	{
		if (_wallsManager != null)
			_wallsManager.SelectedLayer = layer;
		UpdateWallBuilderButtons();
	}

	/// <summary>
	/// Each group is compared against one manager value. A value that matches no button, such as
	/// tier 4 or an unknown tool string, leaves that whole group white.
	/// </summary>
	private void UpdateWallBuilderButtons()
	{
		if (_wallsManager == null) return;

		// Highlight active tool button
		HighlightSelectedButton(_toolWallBtn, _wallsManager.ActiveTool == "Wall");
		HighlightSelectedButton(_toolGateBtn, _wallsManager.ActiveTool == "Gate");
		HighlightSelectedButton(_toolInspectBtn, _wallsManager.ActiveTool == "Inspect");
		HighlightSelectedButton(_toolDemolishBtn, _wallsManager.ActiveTool == "Demolish");

		// Highlight active tier button
		HighlightSelectedButton(_tierWoodBtn, _wallsManager.SelectedTier == 1);
		HighlightSelectedButton(_tierStoneBtn, _wallsManager.SelectedTier == 2);
		HighlightSelectedButton(_tierIronBtn, _wallsManager.SelectedTier == 3);

		// Highlight active layer button
		HighlightSelectedButton(_layerOuterBtn, _wallsManager.SelectedLayer == 1);
		HighlightSelectedButton(_layerMiddleBtn, _wallsManager.SelectedLayer == 2);
		HighlightSelectedButton(_layerInnerBtn, _wallsManager.SelectedLayer == 3);
	}

	/// <summary>
	/// Hides the defenses, wall modal and guide panels first, so the HUD is not shown over them.
	/// </summary>
	public void EnterWallBuildMode()
	{
		if (_cityDefensesPanel != null) _cityDefensesPanel.Visible = false;
		if (_wallModalPanel != null) _wallModalPanel.Visible = false;
		if (_gameGuidePanel != null) _gameGuidePanel.Visible = false;

		if (_wallBuilderHud != null)
		{
			_wallBuilderHud.Visible = true;
			
			// Re-center HUD horizontally
			var hudSize = _wallBuilderHud.GetCombinedMinimumSize();
			float viewW = GetViewport().GetVisibleRect().Size.X;
			float newHudX = Mathf.Max(10f, (viewW - hudSize.X) / 2.0f);
			_wallBuilderHud.Position = new Vector2(newHudX, 52);
		}

		if (_wallsManager != null)
			_wallsManager.SetBuildMode(true);

		UpdateWallBuilderButtons();
		Log("🏰 Entered Wall Builder Mode! Click & drag or click two points on city ground to place walls. Right-click or ESC to cancel.");
	}

	public bool IsWallBuildModeActive()
	{
		return _wallsManager != null && _wallsManager.IsBuildMode;
	}

	/// <summary>
	/// Hides the HUD, leaves the manager's build mode, and logs. OnWallBuildModeClosed below only
	/// hides the HUD: it leaves the manager's mode untouched and logs nothing.
	/// </summary>
	public void CloseWallBuildMode()
	{
		if (_wallBuilderHud != null) _wallBuilderHud.Visible = false;
		if (_wallsManager != null)
			_wallsManager.SetBuildMode(false);
		Log("Exited Wall Builder Mode.");
	}

	public void OnWallBuildModeClosed()
	{
		if (_wallBuilderHud != null) _wallBuilderHud.Visible = false;
	}

	/// <summary>
	/// Modulate multiplies the button's colours, so white draws it unchanged and the gold tint
	/// marks the selection.
	/// </summary>
	private void HighlightSelectedButton(Button btn, bool isSelected)
	{
		if (isSelected)
			btn.Modulate = new Color(1.0f, 0.85f, 0.25f);
		else
			btn.Modulate = Colors.White;
	}

	/// <summary>
	/// If the layer is missing or not yet built, no upgrade request is sent. Instead, the wall
	/// modal closes, this layer is preselected, and build mode opens so the player can draw the
	/// wall.
	/// </summary>
	private async void UpgradeWall(int layer)
	{
		var wall = CurrentDefenses?.WallLayers?.Find(w => w.Layer == layer);
		if (wall == null || !wall.IsBuilt)
		{
			if (_wallModalPanel != null) _wallModalPanel.Visible = false;
			if (_wallsManager != null)
				_wallsManager.SelectedLayer = layer;
			EnterWallBuildMode();
			return;
		}

		Log($"Upgrading Wall Layer {layer}...");
		// Only a successful reply refetches the state. A null state skips HandleStateReceived, but
		// the modal is still refreshed from the existing data.
		var resp = await NetworkClient.Instance.UpgradeWallAsync(layer);
		Log(resp.Message);
		if (resp.Success)
		{
			var state = await NetworkClient.Instance.FetchGameStateAsync();
			if (state != null) HandleStateReceived(state);
			RefreshWallModalDisplay();
		}
	}

	/// <summary>
	/// The layer comes from the _selectedWallLayer field rather than a parameter, so the request
	/// applies to whichever layer was last selected there.
	/// </summary>
	private async void SetGatePosition(string position)
	{
		Log($"Repositioning Layer {_selectedWallLayer} Gate to {position}...");
		var resp = await NetworkClient.Instance.SetGatePositionAsync(_selectedWallLayer, position);
		Log(resp.Message);
		if (resp.Success)
		{
			var state = await NetworkClient.Instance.FetchGameStateAsync();
			if (state != null) HandleStateReceived(state);
			RefreshWallModalDisplay();
		}
	}

	private async void OnRequestAllianceAidClicked()
	{
		Log("🤝 Broadcasting repair aid request to your Alliance...");
		// Sends the fixed key "CastleRepair" and only logs the reply, with no state refetch.
		var resp = await NetworkClient.Instance.RequestAllianceTimerHelpAsync("CastleRepair");
		Log(resp.Message);
	}
	/// <summary>
	/// Returns at once if the panel already exists, so repeated calls never create a second panel.
	/// </summary>
	private void SetupBuildMenuPanel()
	{
		if (_buildMenuPanel != null) return;

		// ClipContents keeps the children inside the rounded border, and ZIndex 30 draws the panel
		// above siblings with lower values.
		_buildMenuPanel = new Panel
		{
			Name = "BuildMenuPanel",
			Visible = false,
			ClipContents = true,
			ZIndex = 30
		};

		var menuStyle = new StyleBoxFlat
		{
			BgColor = new Color(0.08f, 0.11f, 0.16f, 0.98f),
			BorderColor = new Color(0.75f, 0.62f, 0.28f, 1.0f),
			BorderWidthLeft = 2,
			BorderWidthRight = 2,
			BorderWidthTop = 2,
			BorderWidthBottom = 2,
			CornerRadiusTopLeft = 10,
			CornerRadiusTopRight = 10,
			CornerRadiusBottomLeft = 10,
			CornerRadiusBottomRight = 10
		};
		_buildMenuPanel.AddThemeStyleboxOverride("panel", menuStyle);

		// A plain Panel does not arrange its children, so this margin container is placed at zero
		// and its size is not set here.
		_buildMenuMargin = new MarginContainer { Position = Vector2.Zero };
		_buildMenuMargin.AddThemeConstantOverride("margin_left", 16);
		_buildMenuMargin.AddThemeConstantOverride("margin_right", 16);
		_buildMenuMargin.AddThemeConstantOverride("margin_top", 14);
		_buildMenuMargin.AddThemeConstantOverride("margin_bottom", 14);
		_buildMenuPanel.AddChild(_buildMenuMargin);

		var vbox = new VBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill
		};
		vbox.AddThemeConstantOverride("separation", 10);
		_buildMenuMargin.AddChild(vbox);

		var header = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_buildMenuTitleLabel = new Label
		{
			Text = "🔨 Build",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_buildMenuTitleLabel.AddThemeFontSizeOverride("font_size", 16);
		_buildMenuTitleLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.45f));
		header.AddChild(_buildMenuTitleLabel);

		var closeBtn = new Button { Text = "✖" };
		closeBtn.CustomMinimumSize = new Vector2(36, 30);
		// Closing only hides the panel. The content stays until the next open rebuilds it.
		closeBtn.Pressed += () => { _buildMenuPanel.Visible = false; };
		header.AddChild(closeBtn);
		vbox.AddChild(header);

		// Horizontal scrolling is off, so content is held to the panel's width and only scrolls
		// vertically.
		var scroll = new ScrollContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
		};
		vbox.AddChild(scroll);

		_buildMenuContentVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_buildMenuContentVBox.AddThemeConstantOverride("separation", 10);
		scroll.AddChild(_buildMenuContentVBox);

		// Falls back to attaching the panel to this node when no "CanvasLayer" child exists.
		var canvasLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
		if (canvasLayer != null)
			canvasLayer.AddChild(_buildMenuPanel);
		else
			AddChild(_buildMenuPanel);
	}

	/// <summary>
	/// Creates the panel on first use, then flips its visibility. The content is rebuilt only when
	/// the panel becomes visible, so each open shows fresh entries and hiding costs nothing.
	/// </summary>
	private void ToggleBuildMenu()
	{
		if (_buildMenuPanel == null)
			SetupBuildMenuPanel();

		if (_buildMenuPanel == null) return;

		bool visible = !_buildMenuPanel.Visible;
		_buildMenuPanel.Visible = visible;
		if (visible)
			RebuildBuildMenuContent();
	}
}
