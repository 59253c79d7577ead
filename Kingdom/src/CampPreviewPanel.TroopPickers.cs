/*
 * Builds and runs two pickers in the camp preview panel: a modal for choosing how many scouts to
 * send against a city, and the step-2 troop allocation controls for a march. Each value is shown
 * by a slider and a spin box. Handlers set a guard flag (_updatingScoutPickerControls or
 * _updatingTroopControls) while writing to both controls, so the ValueChanged callbacks those
 * writes trigger return early; the flag is cleared before the labels are refreshed. Troop counts
 * are bounded by each type's availability from GameLoopManager and by a shared march capacity,
 * which is handed out in AllTroopTypes order. Dispatching scouts awaits GameLoopManager, and
 * _requestInFlight blocks a second dispatch until that call returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;

public partial class CampPreviewPanel : Panel
{
	// ── City Scouts picker popup ─────────────────────────────────────────
	private void BuildScoutPickerPopup()
	{
		// The modal is built hidden and is only shown by OpenScoutPickerPopup, after that method
		// has set the slider and spin box ranges.
		_scoutPickerModal = new PanelContainer
		{
			ClipContents = true,
			Visible = false,
			ZIndex = 42
		};
		// The centre anchor combined with offsets of ±240 and ±160 gives a fixed 480×320 box
		// centred on this panel.
		_scoutPickerModal.SetAnchorsPreset(Control.LayoutPreset.Center);
		_scoutPickerModal.OffsetLeft = -240; _scoutPickerModal.OffsetRight = 240;
		_scoutPickerModal.OffsetTop = -160; _scoutPickerModal.OffsetBottom = 160;

		var sb = new StyleBoxFlat
		{
			BgColor = new Color(0.06f, 0.09f, 0.14f, 0.99f),
			BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
			BorderColor = new Color(0.55f, 0.78f, 0.98f),
			CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10,
			CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
			ContentMarginLeft = 16, ContentMarginRight = 16,
			ContentMarginTop = 14, ContentMarginBottom = 14
		};
		_scoutPickerModal.AddThemeStyleboxOverride("panel", sb);

		var mainVBox = new VBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill
		};
		mainVBox.AddThemeConstantOverride("separation", 10);
		_scoutPickerModal.AddChild(mainVBox);

		var header = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		var titleLbl = new Label
		{
			Text = "🕵️ Send Scouts",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			VerticalAlignment = VerticalAlignment.Center
		};
		titleLbl.AddThemeFontSizeOverride("font_size", 17);
		titleLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.92f, 0.55f));
		header.AddChild(titleLbl);

		var closeBtn = new Button { Text = "✕", CustomMinimumSize = new Vector2(34, 30) };
		// Closing only hides the modal and keeps the slider value; the next OpenScoutPickerPopup
		// call resets it.
		closeBtn.Pressed += () => { _scoutPickerModal.Visible = false; };
		header.AddChild(closeBtn);
		mainVBox.AddChild(header);

		_scoutPickerInfoLabel = new Label
		{
			Text = "Available Scouts: 0 (Scout Lv.1)",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_scoutPickerInfoLabel.AddThemeFontSizeOverride("font_size", 13);
		_scoutPickerInfoLabel.AddThemeColorOverride("font_color", new Color(0.84f, 0.91f, 0.98f));
		mainVBox.AddChild(_scoutPickerInfoLabel);

		var sliderHBox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		sliderHBox.AddThemeConstantOverride("separation", 10);

		// The 1–10 range holds only until OpenScoutPickerPopup sets min and max from the player's
		// current scout count.
		_scoutPickerSlider = new HSlider
		{
			MinValue = 1,
			MaxValue = 10,
			Step = 1,
			Value = 1,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
			CustomMinimumSize = new Vector2(80, 24)
		};
		// Both controls feed OnScoutPickerValueChanged, which writes the same clamped value back
		// to both, so they stay in sync. Rounding turns the double into a whole scout count.
		_scoutPickerSlider.ValueChanged += (double val) => OnScoutPickerValueChanged((int)Math.Round(val), true);
		sliderHBox.AddChild(_scoutPickerSlider);

		_scoutPickerSpinBox = new SpinBox
		{
			MinValue = 1,
			MaxValue = 10,
			Step = 1,
			Value = 1,
			CustomMinimumSize = new Vector2(86, 30)
		};
		_scoutPickerSpinBox.ValueChanged += (double val) => OnScoutPickerValueChanged((int)Math.Round(val), false);
		sliderHBox.AddChild(_scoutPickerSpinBox);

		mainVBox.AddChild(sliderHBox);

		_scoutPickerChanceLabel = new Label
		{
			Text = "🎯 Estimated Success Chance: --%",
			AutowrapMode = TextServer.AutowrapMode.WordSmart
		};
		_scoutPickerChanceLabel.AddThemeFontSizeOverride("font_size", 14);
		_scoutPickerChanceLabel.AddThemeColorOverride("font_color", new Color(0.55f, 0.95f, 0.68f));
		mainVBox.AddChild(_scoutPickerChanceLabel);

		// Hidden by default, this label shows the no-scouts warning, the dispatch progress
		// message, or the failure message from the server.
		_scoutPickerStatusLabel = new Label
		{
			Text = "",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			Visible = false
		};
		_scoutPickerStatusLabel.AddThemeFontSizeOverride("font_size", 12);
		mainVBox.AddChild(_scoutPickerStatusLabel);

		var footerHBox = new HBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.End,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
		};
		footerHBox.AddThemeConstantOverride("separation", 10);

		var cancelBtn = new Button { Text = "Cancel", CustomMinimumSize = new Vector2(96, 34) };
		cancelBtn.AddThemeFontSizeOverride("font_size", 13);
		cancelBtn.Pressed += () => { _scoutPickerModal.Visible = false; };
		footerHBox.AddChild(cancelBtn);

		_scoutPickerSendBtn = new Button { Text = "🕵️ Dispatch Scouts", CustomMinimumSize = new Vector2(150, 34) };
		_scoutPickerSendBtn.AddThemeFontSizeOverride("font_size", 13);
		// HandleSendCityScoutsAsync returns at once while _requestInFlight is set, so repeated
		// clicks do not send twice.
		_scoutPickerSendBtn.Pressed += async () => await HandleSendCityScoutsAsync();
		footerHBox.AddChild(_scoutPickerSendBtn);

		mainVBox.AddChild(footerHBox);

		AddChild(_scoutPickerModal);
	}

	private void OpenScoutPickerPopup()
	{
		// Both a target node and an already built modal are needed; otherwise the popup does not
		// open.
		if (_currentNode == null || _scoutPickerModal == null) return;

		int scoutsCount = Math.Max(0, GameLoopManager.Instance?.ScoutsCount ?? 0);
		// The level is kept at 1 or higher so the multiplier lookup never gets level 0; a missing
		// GameLoopManager counts as 0 scouts at level 1.
		int scoutLevel = Math.Max(1, GameLoopManager.Instance?.ScoutLevel ?? 1);
		double scoutMultiplier = GameConstants.GetScoutLevelMultiplier(scoutLevel);

		// The guard stops the Min, Max and Value assignments below from running
		// OnScoutPickerValueChanged while the ranges are only half updated.
		_updatingScoutPickerControls = true;
		if (scoutsCount > 0)
		{
			// The default is half the scouts, but at least 1. For example, 7 scouts gives 3, and 1
			// scout gives 0, which is raised to 1.
			int defaultVal = Math.Clamp(Math.Max(1, scoutsCount / 2), 1, scoutsCount);
			_scoutPickerSlider.MinValue = 1;
			_scoutPickerSlider.MaxValue = scoutsCount;
			_scoutPickerSlider.Value = defaultVal;
			_scoutPickerSlider.Editable = true;

			_scoutPickerSpinBox.MinValue = 1;
			_scoutPickerSpinBox.MaxValue = scoutsCount;
			_scoutPickerSpinBox.Value = defaultVal;
			_scoutPickerSpinBox.Editable = true;

			_scoutPickerInfoLabel.Text = $"Available Scouts: {scoutsCount:N0}   ·   Scout Lv.{scoutLevel} ({scoutMultiplier:0.00}x strength)";
			_scoutPickerStatusLabel.Visible = false;
			// With scouts available, Send is enabled unless an earlier dispatch is still awaiting
			// its result.
			_scoutPickerSendBtn.Disabled = _requestInFlight;
		}
		else
		{
			// With no scouts, both ranges collapse to 0. A value of 0 is what
			// UpdateScoutPickerChanceDisplay and HandleSendCityScoutsAsync read as "nothing to
			// send".
			_scoutPickerSlider.MinValue = 0;
			_scoutPickerSlider.MaxValue = 0;
			_scoutPickerSlider.Value = 0;
			_scoutPickerSlider.Editable = false;

			_scoutPickerSpinBox.MinValue = 0;
			_scoutPickerSpinBox.MaxValue = 0;
			_scoutPickerSpinBox.Value = 0;
			_scoutPickerSpinBox.Editable = false;

			_scoutPickerInfoLabel.Text = $"Available Scouts: 0   ·   Scout Lv.{scoutLevel}";
			_scoutPickerStatusLabel.Text = "⚠️ You have no Scouts available in your city. Train Scouts at the Barracks first.";
			_scoutPickerStatusLabel.Modulate = Colors.Salmon;
			_scoutPickerStatusLabel.Visible = true;
			_scoutPickerSendBtn.Disabled = true;
		}
		_updatingScoutPickerControls = false;
		// The chance is computed once, after the guard is cleared, from the final slider value.
		UpdateScoutPickerChanceDisplay();
		_scoutPickerModal.Visible = true;
	}

	private void OnScoutPickerValueChanged(int requestedVal, bool fromSlider)
	{
		// Writing to both controls below fires their ValueChanged again; the flag makes those
		// nested calls return.
		if (_updatingScoutPickerControls) return;
		_updatingScoutPickerControls = true;

		int scoutsCount = Math.Max(0, GameLoopManager.Instance?.ScoutsCount ?? 0);
		// The live scout count is read again, so the value cannot go above the current scouts. For
		// example, a request of 12 with 8 scouts becomes 8; with 0 scouts everything becomes 0.
		int clamped = scoutsCount > 0 ? Math.Clamp(requestedVal, 1, scoutsCount) : 0;

		_scoutPickerSlider.Value = clamped;
		_scoutPickerSpinBox.Value = clamped;

		_updatingScoutPickerControls = false;
		UpdateScoutPickerChanceDisplay();
	}

	private void UpdateScoutPickerChanceDisplay()
	{
		// The slider value is the source of truth here; the spin box always mirrors it.
		int selectedScoutsCount = (int)Math.Round(_scoutPickerSlider.Value);
		if (selectedScoutsCount <= 0)
		{
			_scoutPickerChanceLabel.Text = "🎯 Estimated Success Chance: 0% (No Scouts available)";
			_scoutPickerChanceLabel.AddThemeColorOverride("font_color", Colors.Salmon);
			return;
		}

		int scoutLevel = Math.Max(1, GameLoopManager.Instance?.ScoutLevel ?? 1);
		double scoutMultiplier = GameConstants.GetScoutLevelMultiplier(scoutLevel);
		// Player strength is the scout count times the level multiplier.
		double playerScoutStrength = selectedScoutsCount * scoutMultiplier;

		// The defender strength from the last city scout attempt is used when it is above 0.01.
		// Otherwise it is estimated as max(5, node level × 6): level 3 gives 18, and level 0 gives
		// 5.
		double defenderScoutStrength = _lastCityScoutAttempt != null && _lastCityScoutAttempt.DefenderStrength > 0.01
			? _lastCityScoutAttempt.DefenderStrength
			: Math.Max(5.0, (_currentNode?.Level ?? 1) * 6.0);

		double superiorityRatio = defenderScoutStrength <= 0.01 ? Math.Max(3.0, playerScoutStrength) : playerScoutStrength / defenderScoutStrength;
		
		// The chance is piecewise linear. A ratio of 1 gives 50%, and each extra unit of ratio
		// adds 20%, so ratio 2 gives 70%. Below 1 it scales down linearly, so ratio 0.5 gives 25%.
		double successChance = superiorityRatio >= 1.0
			? 0.50 + 0.20 * (superiorityRatio - 1.0)
			: 0.50 * superiorityRatio;
			
		// The chance is clamped to 5–95%. For example, ratio 3 gives 0.90 unchanged, while ratio 4
		// gives 1.10, which is clamped to 0.95.
		successChance = Math.Clamp(successChance, 0.05, 0.95);
		double successPct = successChance * 100.0;

		// The exact-intel hint needs a ratio above 2, which means a chance above 70%.
		string intelHint = superiorityRatio > 2.0 ? " (High chance of Exact Troop Intel)" : " (Estimated ±25% Troop Ranges on success)";

		string defenseWallsHint = "";
		if (_lastCityScoutAttempt != null)
		{
			// The tower line is added only when the last attempt reported towers or tower
			// capacity.
			if (_lastCityScoutAttempt.TotalTowerCapacity > 0 || _lastCityScoutAttempt.TowersCount > 0)
			{
				defenseWallsHint = $"\n🗼 Estimated Tower Defense: ~{_lastCityScoutAttempt.TotalTowerCapacity:N0} capacity ({_lastCityScoutAttempt.TowersCount} towers)";
			}
		}

		_scoutPickerChanceLabel.Text = $"🎯 Estimated Success Chance: ~{successPct:0}%{intelHint}{defenseWallsHint}";

		// Colour bands: 70% and up is green, 45–70% is amber, and anything lower is salmon. For
		// example, ratio 0.9 gives 45%, which is amber.
		if (successPct >= 70.0)
		{
			_scoutPickerChanceLabel.AddThemeColorOverride("font_color", new Color(0.45f, 0.96f, 0.58f));
		}
		else if (successPct >= 45.0)
		{
			_scoutPickerChanceLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.85f, 0.40f));
		}
		else
		{
			_scoutPickerChanceLabel.AddThemeColorOverride("font_color", Colors.Salmon);
		}
	}

	private async Task HandleSendCityScoutsAsync()
	{
		// The method returns silently if a request is pending, there is no target, or
		// GameLoopManager is missing.
		if (_requestInFlight || _currentNode == null || GameLoopManager.Instance == null) return;

		int selectedScoutsCount = (int)Math.Round(_scoutPickerSlider.Value);
		// The no-scout state leaves the slider at 0, so nothing is sent.
		if (selectedScoutsCount <= 0) return;

		// The flag and both buttons are set before the await, so clicks made during the call are
		// ignored.
		_requestInFlight = true;
		_scoutPickerSendBtn.Disabled = true;
		_scoutBtn.Disabled = true;
		_scoutPickerStatusLabel.Text = "Dispatching Scouts...";
		_scoutPickerStatusLabel.Modulate = Colors.Yellow;
		_scoutPickerStatusLabel.Visible = true;

		var (success, message) = await GameLoopManager.Instance.ExecuteScoutCityFromModalAsync(_currentNode, selectedScoutsCount);

		_requestInFlight = false;
		_scoutBtn.Disabled = false;
		// After the call, Send stays disabled if the player has no scouts left. The slider range
		// is not recomputed until the popup is opened again.
		_scoutPickerSendBtn.Disabled = (GameLoopManager.Instance?.ScoutsCount ?? 0) <= 0;

		if (success)
		{
			// On success the modal closes and the message goes to the panel's main status label.
			// On failure the modal stays open and shows the message inside it.
			_scoutPickerModal.Visible = false;
			_statusLabel.Text = "🕵️ " + message + " Target intel will update automatically when your Scouts arrive.";
			_statusLabel.Modulate = Colors.LightGreen;
		}
		else
		{
			_scoutPickerStatusLabel.Text = "⚠️ " + message;
			_scoutPickerStatusLabel.Modulate = Colors.Salmon;
			_scoutPickerStatusLabel.Visible = true;
		}
	}

	// ── Army Configuration in Step 2 ─────────────────────────────────────
	private void InitializeStep2Troops()
	{
		// The guard is held for the whole method, so setting values does not run
		// OnTroopQuantityChanged's clamping while setup is only partly done.
		_updatingTroopControls = true;
		int maxCapacity = GetEffectiveMaxMarchCapacity();

		// Update sliders/spinners limits
		foreach (var type in AllTroopTypes)
		{
			int available = GameLoopManager.Instance?.GetAvailableTroopCount(type) ?? 0;
			_troopAvailLabels[type].Text = $"Available: {available:N0}";
			// Control maximums are set from availability alone; capacity is enforced when values
			// are allocated or edited.
			_troopSliders[type].MaxValue = Math.Max(0, available);
			_troopSpinBoxes[type].MaxValue = Math.Max(0, available);
			_troopSliders[type].Value = 0;
			_troopSpinBoxes[type].Value = 0;
		}

		// Every type starts at 0, so the apply loop below can read any type without a missing key.
		Dictionary<TroopType, int> targetAllocation = new();
		foreach (var type in AllTroopTypes)
			targetAllocation[type] = 0;
		bool bannerShown = false;

		// Sources are tried in priority order: explicit override counts, then scout intel on the
		// camp preview, then a recent scout report for a player city.
		if (_overrideTroops != null && _overrideTroops.Count > 0)
		{
			// Explicit unit counts supplied by the caller
			foreach (var (type, count) in _overrideTroops)
			{
				if (targetAllocation.ContainsKey(type))
					targetAllocation[type] = Math.Max(0, count);
			}
			// The override is used once, so the next initialisation falls back to intel or zeros.
			_overrideTroops = null;
		}
		else if (_currentPreview != null && HasValidScout(_currentPreview))
		{
			// Auto-calculate counters based on Scout intel
			Dictionary<TroopType, int> estimatedCounters = new();
			foreach (var e in _currentPreview.Enemies)
			{
				if (e.Count > 0)
				{
					TroopType counter = GetPrimaryCounterTroop(e.TroopType);
					// The suggestion is 1.5 times the enemy count, rounded up; for example, 7
					// enemies gives 11. When several enemy types share the same counter, their
					// suggestions are added together.
					int suggested = (int)Math.Ceiling(e.Count * 1.5);
					estimatedCounters[counter] = estimatedCounters.GetValueOrDefault(counter, 0) + suggested;
				}
			}

			// Capacity is handed out greedily in AllTroopTypes order, each type getting
			// min(wanted, available, remaining). For example, with capacity 100 and wants of 80
			// and 50 (with enough stock), the result is 80 and 20.
			int remaining = maxCapacity;
			foreach (var type in AllTroopTypes)
			{
				if (estimatedCounters.TryGetValue(type, out int wanted) && wanted > 0)
				{
					int available = GameLoopManager.Instance?.GetAvailableTroopCount(type) ?? 0;
					int allocated = Math.Min(wanted, Math.Min(available, remaining));
					targetAllocation[type] = allocated;
					remaining = Math.Max(0, remaining - allocated);
				}
			}
			// The banner is shown whenever this branch is taken, even if no enemy count was
			// positive.
			bannerShown = true;
		}
		else if (_currentNode?.NodeType == WorldNodeType.PlayerCity && IsValidRecentCityScoutReport(_currentCityScoutReport))
		{
			// Recent Scout Report of the target city
			Dictionary<TroopType, int> estimatedCounters = new();
			if (_currentCityScoutReport.Troops != null)
			{
				foreach (var troop in _currentCityScoutReport.Troops)
				{
					// Scouts in the report are skipped, so they get no counter suggestion.
					if (troop.TroopType == TroopType.Scout) continue;
					int estimatedCount = GetScoutedTroopEstimatedCount(troop);
					if (estimatedCount > 0)
					{
						TroopType counter = GetPrimaryCounterTroop(troop.TroopType);
						int suggested = (int)Math.Ceiling(estimatedCount * 1.5);
						estimatedCounters[counter] = estimatedCounters.GetValueOrDefault(counter, 0) + suggested;
					}
				}
			}

			int remaining = maxCapacity;
			foreach (var type in AllTroopTypes)
			{
				if (estimatedCounters.TryGetValue(type, out int wanted) && wanted > 0)
				{
					int available = GameLoopManager.Instance?.GetAvailableTroopCount(type) ?? 0;
					int allocated = Math.Min(wanted, Math.Min(available, remaining));
					targetAllocation[type] = allocated;
					remaining = Math.Max(0, remaining - allocated);
				}
			}
			// Unlike the preview branch, the banner here appears only if at least one counter was
			// suggested.
			bannerShown = estimatedCounters.Count > 0;
		}

		// Show the auto-fill banner only when intel was used
		if (_autoFillBannerPanel != null)
		{
			// The banner panel may be null and is checked; the label is set either way.
			_autoFillBannerPanel.Visible = bannerShown;
		}
		_autoFillBannerLabel.Visible = bannerShown;

		// Apply values to UI
		foreach (var type in AllTroopTypes)
		{
			int val = targetAllocation[type];
			_troopSliders[type].Value = val;
			_troopSpinBoxes[type].Value = val;
		}

		_updatingTroopControls = false;
		UpdateArmyCapacityDisplay();
	}

	private void OnTroopQuantityChanged(TroopType changedType, int requestedVal, bool fromSlider)
	{
		// Writes to both controls below would re-enter this handler; the flag makes those calls
		// return.
		if (_updatingTroopControls) return;
		_updatingTroopControls = true;

		int maxCapacity = GetEffectiveMaxMarchCapacity();
		int available = GameLoopManager.Instance?.GetAvailableTroopCount(changedType) ?? 0;

		// The sliders of all other types are summed to find how much capacity they already use.
		int currentTotalOtherTypes = 0;
		foreach (var type in AllTroopTypes)
		{
			if (type == changedType) continue;
			currentTotalOtherTypes += (int)Math.Round(_troopSliders[type].Value);
		}

		// Example: capacity 500, other types at 420, and 200 available gives 80 allowed, so a
		// request of 150 becomes 80.
		int spaceRemaining = Math.Max(0, maxCapacity - currentTotalOtherTypes);
		int maxAllowed = Math.Min(available, spaceRemaining);

		int clamped = Math.Clamp(requestedVal, 0, maxAllowed);

		_troopSliders[changedType].Value = clamped;
		_troopSpinBoxes[changedType].Value = clamped;

		_updatingTroopControls = false;
		UpdateArmyCapacityDisplay();
		RecalculateLivePowerAndVerdict();
	}

	/// <summary>
	/// Re-applies availability and capacity to the current values in type order, so earlier types
	/// keep priority. For example, capacity 100 with values 70 and 50 becomes 70 and 30.
	/// </summary>
	private void UpdateTroopBoundsForCapacity()
	{
		_updatingTroopControls = true;
		int maxCapacity = GetEffectiveMaxMarchCapacity();

		int totalCurrent = 0;
		foreach (var type in AllTroopTypes)
		{
			int available = GameLoopManager.Instance?.GetAvailableTroopCount(type) ?? 0;
			_troopAvailLabels[type].Text = $"Available: {available:N0}";
			_troopSliders[type].MaxValue = Math.Max(0, available);
			_troopSpinBoxes[type].MaxValue = Math.Max(0, available);

			int val = (int)Math.Round(_troopSliders[type].Value);
			int maxAllowed = Math.Min(available, Math.Max(0, maxCapacity - totalCurrent));
			int clamped = Math.Clamp(val, 0, maxAllowed);

			_troopSliders[type].Value = clamped;
			_troopSpinBoxes[type].Value = clamped;

			totalCurrent += clamped;
		}
		_updatingTroopControls = false;
		UpdateArmyCapacityDisplay();
	}

	/// <summary>
	/// Fills types greedily in AllTroopTypes order until capacity runs out. For example, capacity
	/// 100 with 60 and 80 available gives 60, then 40, and 0 for any later types.
	/// </summary>
	private void HandleFillMaxTroops()
	{
		_updatingTroopControls = true;
		int maxCapacity = GetEffectiveMaxMarchCapacity();
		int fillRemaining = maxCapacity;

		foreach (var type in AllTroopTypes)
		{
			int available = GameLoopManager.Instance?.GetAvailableTroopCount(type) ?? 0;
			int toAdd = Math.Min(available, Math.Max(0, fillRemaining));
			
			_troopSliders[type].Value = toAdd;
			_troopSpinBoxes[type].Value = toAdd;
			// toAdd never exceeds fillRemaining, so fillRemaining never goes below 0.
			fillRemaining -= toAdd;
		}
		_updatingTroopControls = false;
		UpdateArmyCapacityDisplay();
		RecalculateLivePowerAndVerdict();
	}

	private void HandleClearTroops()
	{
		_updatingTroopControls = true;
		foreach (var type in AllTroopTypes)
		{
			_troopSliders[type].Value = 0;
			_troopSpinBoxes[type].Value = 0;
		}
		_updatingTroopControls = false;
		UpdateArmyCapacityDisplay();
		RecalculateLivePowerAndVerdict();
	}

	private void UpdateArmyCapacityDisplay()
	{
		// The maximum shown is built here from castle level plus group bonus, not from
		// GetEffectiveMaxMarchCapacity, which the clamping methods use. Without a GameLoopManager
		// the castle level is 1.
		int castleLevel = GameLoopManager.Instance?.GetCastleLevel() ?? 1;
		int baseCapacity = GameConstants.GetMaxMarchCapacity(castleLevel);
		int groupBonus = GetSelectedGroupMarchCapacityBonus();
		int maxCapacity = baseCapacity + groupBonus;
		
		int selectedTotal = GetSelectedTroopsTotal();

		string bonusHint = groupBonus > 0 ? $" (+{groupBonus:N0} from Group)" : "";
		_armyCapacityLabel.Text = $"Total Army: {selectedTotal:N0} / {maxCapacity:N0} (Castle Lv.{castleLevel}{bonusHint})";
	}
}
