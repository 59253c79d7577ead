/*
 * Drives the tutorial's on-screen guidance. For the current step it decides which control or world
 * item to highlight, where the overlay lets clicks through, and which hint to show. It also sends
 * start, skip and advance requests to the server. ResolveTutorialTarget dispatches by step id or
 * target key to per-step resolvers; each one calls UpdateTutorialPhase and returns a
 * TutorialTargetInfo (highlight rect, allowed-click rect, allowed flag, phase key), or null when
 * nothing is highlighted. Start and advance replies go through ApplyTutorialStatusResponseAsync,
 * while skip replies are applied directly. _tutorialAdvanceInFlight keeps advance requests from
 * overlapping.
 */
using Godot;
using System;
using Kingdom.Shared;
using Kingdom.Shared.Tutorial;

public partial class GameLoopManager : Node
{
	// 关闭遮挡 overlay 点击的面板（保留当前步骤需要的建筑面板）
	private void CloseTutorialBlockingPanels(BuildingType? keepPanelType = null)
	{
		// The build menu and system dropdown are hidden whenever they are visible; only the
		// upgrade panel can be kept open.
		if (_buildMenuPanel != null && _buildMenuPanel.Visible) _buildMenuPanel.Visible = false;

		if (_systemDropdownPanel != null && _systemDropdownPanel.Visible)
			_systemDropdownPanel.Visible = false;

		if (_upgradePanel != null && _upgradePanel.Visible)
		{
			// The upgrade panel stays open only when a keep type is given and the selected slot
			// holds a building of that type. With a null keepPanelType, or no selected slot, it is
			// hidden.
			if (keepPanelType.HasValue && _selectedSlot?.BuildingData?.Type == keepPanelType.Value)
			{
				// keep
			}
			else
			{
				_upgradePanel.Visible = false;
			}
		}

	}

	//教程引导+高亮+玩法逻辑
	private TutorialTargetInfo? ResolveTutorialTarget(TutorialStepDef step)
	{
		// A null step, an empty target key or the literal "none" means no highlight. Passthrough
		// is turned off, the phase is keyed by the step id ("none" for a null step), the hint is
		// cleared and null is returned.
		if (step == null
			|| string.IsNullOrEmpty(step.TargetKey)
			|| string.Equals(step.TargetKey, "none", StringComparison.Ordinal))
		{
			_tutorialOverlay?.SetModalPassthrough(false);
			UpdateTutorialPhase(step?.Id ?? "none");
			_tutorialOverlay?.SetHint(null);
			return null;
		}

		// attack_camp is dispatched before passthrough is reset because its resolver may turn
		// passthrough on while a camp or battle panel is open.
		if (string.Equals(step.Id, "attack_camp", StringComparison.Ordinal))
		{
			return ResolveAttackCampStepTarget(step);
		}

		_tutorialOverlay?.SetModalPassthrough(false);

		// The resources highlight uses one merged rect for both the highlight and the allowed
		// area. When no resource label is visible, null is returned.
		if (string.Equals(step.TargetKey, "hud.resources", StringComparison.Ordinal))
		{
			UpdateTutorialPhase("hud.resources");
			_tutorialOverlay?.SetHint(null);
			Rect2? r = GetHudResourcesRect();
			if (!r.HasValue) return null;
			bool allowed = TutorialSteps.IsAllowed(step, "hud.resources");
			return new TutorialTargetInfo(r.Value, r.Value, allowed, "hud.resources");
		}

		// Both upgrade steps share one resolver, given the building type and the slot target key
		// that is checked against the step's allowed list.
		if (string.Equals(step.Id, "upgrade_castle", StringComparison.Ordinal))
		{
			return ResolveUpgradeStepTarget(step, BuildingType.Castle, "city.building.Castle");
		}

		if (string.Equals(step.Id, "upgrade_farm", StringComparison.Ordinal))
		{
			return ResolveUpgradeStepTarget(step, BuildingType.Farm, "city.building.Farm");
		}

		// Any other step with a target key gets no highlight and no hint.
		_tutorialOverlay?.SetHint(null);
		return null;
	}

	private TutorialTargetInfo? ResolveAttackCampStepTarget(TutorialStepDef step)
	{
		// While the camp preview or a battle report panel is open, and the step allows
		// ui.campAttack, clicks pass through to that panel and no rect is returned. If the step
		// does not allow it, the world-map checks below still run.
		if ((_campPreviewPanel != null && _campPreviewPanel.Visible)
			|| (_battleReportDetailPanel != null && _battleReportDetailPanel.Visible)
			|| (_battleReportPanel != null && _battleReportPanel.Visible))
		{
			if (TutorialSteps.IsAllowed(step, "ui.campAttack"))
			{
				UpdateTutorialPhase("camp.modal");
				_tutorialOverlay?.SetModalPassthrough(true);
				return null;
			}
		}

		_tutorialOverlay?.SetModalPassthrough(false);

		// Outside the world map, or inside the capital, the player is pointed at the view-switch
		// control. Clearing _tutorialCampAutoFocused lets the camera recenter on a camp once the
		// map is shown again.
		if (!IsWorldMapView || IsInCapitalView)
		{
			_tutorialCampAutoFocused = false;
			UpdateTutorialPhase("camp.openWorldMap");
			_tutorialOverlay?.SetActionRetryButton(false, "Check");
			_tutorialOverlay?.SetHint("Open the World Map (bottom bar) to find a nearby camp.");

			// In the capital the enter-capital button is used if it is showing; otherwise the
			// bottom-bar switch button is used. A missing or hidden control yields null.
			Control switchTarget = (IsInCapitalView && _enterCapitalBtn != null && _enterCapitalBtn.IsVisibleInTree())
				? _enterCapitalBtn
				: _switchViewBtn;
			if (switchTarget == null || !switchTarget.IsVisibleInTree())
				return null;

			Rect2 bg = switchTarget.GetGlobalRect();
			bool allowed = TutorialSteps.IsAllowed(step, "hud.switchView");
			return new TutorialTargetInfo(bg, bg, allowed, "camp.openWorldMap");
		}

		WorldNodeButton target = PickNearestTutorialCampButton();
		if (target == null)
		{
			UpdateTutorialPhase("camp.waitingForCamps");
			_tutorialOverlay?.SetActionRetryButton(true, "Retry");
			_tutorialOverlay?.SetHint("No camps are nearby yet — wait a moment or move the map.");
			return null;
		}

		// The camera is focused on the camp once per visit to the map, so later refreshes do not
		// pull the view back while the player pans.
		if (!_tutorialCampAutoFocused && target.NodeData != null)
		{
			_tutorialCampAutoFocused = true;
			_camera?.FocusOn(new Vector2(target.NodeData.WorldX, target.NodeData.WorldY), 0.35f);
		}

		UpdateTutorialPhase("camp.select");
		_tutorialOverlay?.SetActionRetryButton(true, "Check");

		// The screen rect comes from the canvas transform: the origin is the top-left corner and
		// the size is scaled by the absolute scale. For example, a 64×32 button at scale 0.5 gives
		// a 32×16 rect.
		Transform2D xf = target.GetGlobalTransformWithCanvas();
		Vector2 origin = xf.Origin;
		Vector2 size = new Vector2(
			target.Size.X * Mathf.Abs(xf.Scale.X),
			target.Size.Y * Mathf.Abs(xf.Scale.Y));
		Rect2 r = new Rect2(origin, size);
		Vector2 viewport = GetViewport().GetVisibleRect().Size;
		// Clamping to the viewport measures the visible part. On a 1920-wide viewport, a 64-wide
		// rect starting at x=1900 keeps 20 px and counts as on-screen. One starting at 1915 keeps
		// 5 px, which is under 8, so it counts as off-screen.
		float rx = Mathf.Clamp(r.Position.X, 0f, viewport.X);
		float ry = Mathf.Clamp(r.Position.Y, 0f, viewport.Y);
		float rx2 = Mathf.Clamp(r.End.X, rx, viewport.X);
		float ry2 = Mathf.Clamp(r.End.Y, ry, viewport.Y);
		if (rx2 - rx < 8f || ry2 - ry < 8f)
		{
			_tutorialOverlay?.SetHint(
				"The highlighted camp is off-screen. Drag with the right mouse button or use W/A/S/D to find it.");
			// An off-screen camp is still returned with its unclamped rect, but with allowed set
			// to false.
			return new TutorialTargetInfo(r, r, false, "camp.select");
		}

		_tutorialOverlay?.SetHint("Click the highlighted camp to inspect and attack it.");
		bool campAllowed = TutorialSteps.IsAllowed(step, "world.camp");
		return new TutorialTargetInfo(r, r, campAllowed, "camp.select");
	}

	/// <summary>
	/// Returns null when the container is missing or no visible camp button exists.
	/// </summary>
	private WorldNodeButton PickNearestTutorialCampButton()
	{
		if (_nodesContainer == null) return null;
		WorldNodeButton best = null;
		float bestDist = float.MaxValue;
		Vector2 origin = PlayerCityCoord;
		foreach (Node child in _nodesContainer.GetChildren())
		{
			if (child is not WorldNodeButton btn || btn.NodeData == null || !btn.IsVisibleInTree())
				continue;
			if (!IsCampWorldNode(btn.NodeData)) continue;
			float dx = btn.NodeData.WorldX - origin.X;
			float dy = btn.NodeData.WorldY - origin.Y;
			// Squared distance is enough for ordering and needs no square root; dx 3 and dy 4 give
			// 25. Distances within 0.01 of the best count as ties and go to the lower node id, so
			// the pick does not flip between near-equal camps.
			float dist = dx * dx + dy * dy;
			if (best == null
				|| dist < bestDist - 0.01f
				|| (Mathf.Abs(dist - bestDist) <= 0.01f && btn.NodeData.Id < best.NodeData.Id))
			{
				best = btn;
				bestDist = dist;
			}
		}
		return best;
	}

	private TutorialTargetInfo? ResolveUpgradeStepTarget(
		TutorialStepDef step, BuildingType type, string slotTargetKey)
	{
		// Phase keys come from the lowercase enum name. For example, BuildingType.Farm gives
		// farm.returnToCity, farm.upgrade and farm.select.
		string key = type.ToString().ToLowerInvariant();
		string phaseReturn = key + ".returnToCity";
		string phaseUpgrade = key + ".upgrade";
		string phaseSelect = key + ".select";

		// 1) 世界地图
		if ((_worldMapView != null && _worldMapView.Visible) || IsInCapitalView || _cityView == null || !_cityView.Visible)
		{
			// Any state other than a visible city view sends the player back to the city through
			// the same switch control the camp step uses. This includes a visible world map, the
			// capital, or a hidden or missing city view.
			UpdateTutorialPhase(phaseReturn, type);
			_tutorialOverlay?.SetHint("Return to your city (bottom bar) to continue.");
			Control switchTarget = (IsInCapitalView && _enterCapitalBtn != null && _enterCapitalBtn.IsVisibleInTree())
				? _enterCapitalBtn
				: _switchViewBtn;
			if (switchTarget == null || !switchTarget.IsVisibleInTree())
				return null;
			Rect2 bg = switchTarget.GetGlobalRect();
			bool allowed = TutorialSteps.IsAllowed(step, "hud.switchView");
			return new TutorialTargetInfo(bg, bg, allowed, phaseReturn);
		}

		// 2) 已打开升级面板（复用已有 UpgradePanel）
		if (_upgradePanel != null && _upgradePanel.Visible &&
			_selectedSlot?.BuildingData?.Type == type)
		{
			// The panel only counts when it shows a building of the requested type. The highlight
			// is the Upgrade button, but clicks are allowed anywhere in the panel merged with the
			// button.
			UpdateTutorialPhase(phaseUpgrade, type);
			if (_upgradeBtn == null || !_upgradeBtn.IsVisibleInTree())
				return null;
			Rect2 btnRect = _upgradeBtn.GetGlobalRect();
			Rect2 panelRect = _upgradePanel.GetGlobalRect();
			Rect2 allowedUnion = panelRect.Merge(btnRect);
			if (_upgradeBtn.Disabled)
			{
				_tutorialOverlay?.SetHint(GetDisabledUpgradeTutorialHint(type));
			}
			else
			{
				_tutorialOverlay?.SetHint(null);
			}

			bool allowed = TutorialSteps.IsAllowed(step, "ui.upgradeConfirm");
			return new TutorialTargetInfo(btnRect, allowedUnion, allowed, phaseUpgrade);
		}

		// 3) 未打开：高亮建筑槽
		UpdateTutorialPhase(phaseSelect, type);
		// A non-upgrading slot is preferred. A null slot leaves no highlight and no hint.
		BuildingSlot slot = PickTutorialBuildingSlot(type);
		if (slot == null)
		{
			_tutorialOverlay?.SetHint(null);
			return null;
		}

		var xf = slot.GetGlobalTransformWithCanvas();
		var origin = xf.Origin;
		var size = new Vector2(
			slot.Size.X * Mathf.Abs(xf.Scale.X),
			slot.Size.Y * Mathf.Abs(xf.Scale.Y));
		Rect2 r = new Rect2(origin, size);

		// 建筑槽可能在视口外（需要相机平移）
		var viewport = GetViewport().GetVisibleRect().Size;
		float rx = Mathf.Clamp(r.Position.X, 0f, viewport.X);
		float ry = Mathf.Clamp(r.Position.Y, 0f, viewport.Y);
		float rx2 = Mathf.Clamp(r.End.X, rx, viewport.X);
		float ry2 = Mathf.Clamp(r.End.Y, ry, viewport.Y);
		if (rx2 - rx < 8f || ry2 - ry < 8f)
		{
			// 不在视口：用 camera 提示，且本帧不让进入升级面板
			string bname = GameConstants.GetBuildingDisplayName(type);
			_tutorialOverlay?.SetHint($"Your {bname} is off-screen. Drag with the right mouse button or use W/A/S/D to find it.");
			return new TutorialTargetInfo(r, r, false, phaseSelect);
		}

		_tutorialOverlay?.SetHint(null);
		// The slot click is allowed only if the step lists this building's slot key.
		bool slotAllowed = TutorialSteps.IsAllowed(step, slotTargetKey);
		return new TutorialTargetInfo(r, r, slotAllowed, phaseSelect);
	}

	private string GetDisabledUpgradeTutorialHint(BuildingType type)
	{
		// For the farm step, an upgrading Castle is reported with its remaining time. Otherwise
		// the last recorded block reason is shown, falling back to a generic message.
		if (type == BuildingType.Farm && _slots != null)
		{
			foreach (var slot in _slots)
			{
				// The property pattern binds castle only for a non-null building, so empty slots
				// are skipped. The first upgrading Castle found decides the text.
				if (slot?.BuildingData is not { } castle
					|| castle.Type != BuildingType.Castle
					|| !castle.IsUpgrading)
					continue;

				string eta = FormatDuration(castle.RemainingUpgradeSeconds);
				return $"Your Castle finishes in {eta}. Then press Upgrade.";
			}
		}

		if (!string.IsNullOrWhiteSpace(_lastUpgradeBlockReason))
			return _lastUpgradeBlockReason;

		return "Upgrade isn't available yet (not enough resources or already upgrading). Skip the tutorial or try again shortly.";
	}

	private BuildingSlot PickTutorialBuildingSlot(BuildingType type)
	{
		// Only visible buildings of the type at level 1 or above are considered. bestBuildable
		// tracks the best non-upgrading one and bestAny the best of all, so an upgrading building
		// is picked only when no other candidate exists.
		if (_slots == null) return null;
		BuildingSlot bestBuildable = null;
		BuildingSlot bestAny = null;
		foreach (var s in _slots)
		{
			if (s?.BuildingData == null) continue;
			if (s.BuildingData.Type != type) continue;
			if (!s.IsVisibleInTree()) continue;
			if (s.BuildingData.Level < 1) continue;
			if (!s.BuildingData.IsUpgrading && IsBetterBuildingCandidate(s, bestBuildable))
				bestBuildable = s;
			if (IsBetterBuildingCandidate(s, bestAny))
				bestAny = s;
		}
		return bestBuildable ?? bestAny;
	}

	private static bool IsBetterBuildingCandidate(BuildingSlot candidate, BuildingSlot currentBest)
	{
		// Any candidate beats a null best. After that, the lower level wins, then the lower
		// building id. For example, levels 2 and 1 pick the level-1 slot, and two level-3 slots
		// pick the smaller id.
		if (currentBest == null)
			return true;

		if (candidate.BuildingData.Level != currentBest.BuildingData.Level)
			return candidate.BuildingData.Level < currentBest.BuildingData.Level;

		return candidate.BuildingData.Id < currentBest.BuildingData.Id;
	}

	private Rect2? GetHudResourcesRect()
	{
		// Merges the visible resource label rects into one bounding rect. Returns null when all
		// four labels are missing or hidden.
		Control[] arr = new Control[] { _foodLabel, _woodLabel, _stoneLabel, _ironLabel };
		Rect2? acc = null;
		foreach (Control c in arr)
		{
			if (c == null) continue;
			if (!c.IsVisibleInTree()) continue;
			Rect2 r = c.GetGlobalRect();
			acc = acc.HasValue ? acc.Value.Merge(r) : r;
		}
		return acc;
	}

	// 教程 UI 回调
	private void OnTutorialStartPressed()
	{
		// The returned task is discarded; starting and restarting run the same flow.
		_ = StartTutorialFlowAsync();
	}

	private void OnRestartTutorialClicked()
	{
		_ = StartTutorialFlowAsync();
	}

	private async System.Threading.Tasks.Task StartTutorialFlowAsync()
	{
		if (NetworkClient.Instance == null) return;
		// Busy is shown only around the network call; the reply is then applied with one
		// stale-step refetch allowed.
		_tutorialOverlay?.SetBusy(true);
		TutorialStatusResponse resp = await NetworkClient.Instance.StartTutorialAsync();
		_tutorialOverlay?.SetBusy(false);
		await ApplyTutorialStatusResponseAsync(resp, true);
	}

	private void OnTutorialSkipConfirmed()
	{
		_ = SkipTutorialFlowAsync();
	}

	private async System.Threading.Tasks.Task SkipTutorialFlowAsync()
	{
		if (NetworkClient.Instance == null) return;
		_tutorialOverlay?.SetBusy(true);
		TutorialStatusResponse resp = await NetworkClient.Instance.SkipTutorialAsync();
		_tutorialOverlay?.SetBusy(false);
		// On success the state and step are stored, and the displayed step and phase key are
		// cleared so the next display starts fresh. On failure the server message is shown.
		if (resp.Success)
		{
			_tutorialState = (TutorialState)resp.State;
			_tutorialStepId = resp.StepId;
			_displayedTutorialStepId = null;
			_tutorialPhaseKey = null;
			_tutorialOverlay?.HideAll();
		}
		else
		{
			_tutorialOverlay?.ShowStatusMessage(resp.Message);
		}
	}

	private void NotifyTutorialCampBattleFinished(bool victory)
	{
		// Only a win during the attack_camp step advances it; a loss leaves the step unchanged.
		if (!victory) return;
		if (_tutorialState == TutorialState.InProgress
			&& string.Equals(_tutorialStepId, "attack_camp", StringComparison.Ordinal))
		{
			_ = AdvanceTutorialStepAsync(_tutorialStepId);
		}
	}

	/// <summary>Advances the tutorial past the current step once its goal is met.</summary>
	private void TutorialProceed()
	{
		if (_tutorialState != TutorialState.InProgress || string.IsNullOrEmpty(_tutorialStepId)) return;
		_ = AdvanceTutorialStepAsync(_tutorialStepId);
	}

	private void OnTutorialNextPressed()
	{
		if (_tutorialState != TutorialState.InProgress
			|| string.IsNullOrEmpty(_tutorialStepId))
		{
			return;
		}
		_ = AdvanceTutorialStepAsync(_tutorialStepId);
	}

	private void TryAutoAdvanceTutorial()
	{
		if (_tutorialAdvanceInFlight) return;
		if (_tutorialState != TutorialState.InProgress) return;
		if (string.IsNullOrEmpty(_tutorialStepId)) return;

		// Only the two upgrade steps auto-advance; any other step id maps to null and returns.
		BuildingType? expected = _tutorialStepId switch
		{
			"upgrade_castle" => BuildingType.Castle,
			"upgrade_farm" => BuildingType.Farm,
			_ => null,
		};
		if (!expected.HasValue) return;

		bool ok = false;
		if (_slots != null)
		{
			foreach (var s in _slots)
			{
				if (s?.BuildingData?.Type != expected.Value) continue;
				// One building of the expected type that is already upgrading, or at level 2 or
				// above, satisfies the step.
				if (s.BuildingData.IsUpgrading || s.BuildingData.Level >= 2)
				{
					ok = true;
					break;
				}
			}
		}
		if (ok)
		{
			_ = AdvanceTutorialStepAsync(_tutorialStepId);
		}
	}

	private async System.Threading.Tasks.Task AdvanceTutorialStepAsync(string fromStepId)
	{
		// The in-flight flag drops a second advance while one is pending. The finally block clears
		// the flag and the busy state even if the request or apply throws.
		if (_tutorialAdvanceInFlight || NetworkClient.Instance == null) return;
		_tutorialAdvanceInFlight = true;
		_tutorialOverlay?.SetBusy(true);
		try
		{
			TutorialStatusResponse resp = await NetworkClient.Instance.AdvanceTutorialAsync(fromStepId);
			await ApplyTutorialStatusResponseAsync(resp, true);
		}
		finally
		{
			_tutorialAdvanceInFlight = false;
			_tutorialOverlay?.SetBusy(false);
		}
	}

	private async System.Threading.Tasks.Task ApplyTutorialStatusResponseAsync(TutorialStatusResponse resp, bool allowStaleRefresh)
	{
		if (resp == null) return;

		// STALE_STEP triggers one fresh status fetch, applied with allowStaleRefresh false, so a
		// second STALE_STEP reply does not refetch again.
		if (string.Equals(resp.Code, "STALE_STEP", StringComparison.Ordinal) && allowStaleRefresh)
		{
			// 命中"过期步骤"——重新拉取教程状态再应用
			if (NetworkClient.Instance != null)
			{
				var fresh = await NetworkClient.Instance.GetTutorialAsync();
				await ApplyTutorialStatusResponseAsync(fresh, false);
			}
			return;
		}

		// NOT_DONE shows the server message and leaves state and step unchanged.
		if (string.Equals(resp.Code, "NOT_DONE", StringComparison.Ordinal))
		{
			_tutorialOverlay?.ShowStatusMessage(resp.Message);
			return;
		}

		if (!resp.Success)
		{
			// Other failures show a message only when the reply carries one.
			if (!string.IsNullOrEmpty(resp.Message))
			{
				_tutorialOverlay?.ShowStatusMessage(resp.Message);
			}
			return;
		}

		_tutorialState = (TutorialState)resp.State;
		_tutorialStepId = resp.StepId;

		// InProgress shows the step, Completed the closing card; any other state hides the overlay.
		// Auto-advance is deferred so it runs after the new step is shown.
		if (_tutorialState == TutorialState.InProgress)
		{
			ShowCurrentTutorialStep();
			CallDeferred(nameof(TryAutoAdvanceTutorial));
		}
		else if (_tutorialState == TutorialState.Completed)
		{
			_displayedTutorialStepId = null;
			_tutorialPhaseKey = null;
			_tutorialOverlay?.ShowCompleted("Tutorial complete! Open ☰ → Game Guide any time for details.");
		}
		else
		{
			_displayedTutorialStepId = null;
			_tutorialPhaseKey = null;
			_tutorialOverlay?.HideAll();
		}
	}

	private void HideTutorialOnDisconnect()
	{
		// Resets the client-side tutorial flags and hides the overlay; _tutorialState and
		// _tutorialStepId keep their values.
		_tutorialSessionActive = false;
		_tutorialOfferScheduled = false;
		_tutorialAdvanceInFlight = false;
		_displayedTutorialStepId = null;
		_tutorialPhaseKey = null;
		_tutorialCampAutoFocused = false;
		_tutorialOverlay?.HideAll();
	}
}
