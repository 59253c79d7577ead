/*
 * Routes unhandled keyboard and mouse input and switches the screen between the personal city, the
 * world map and an alliance capital view. Escape closes one panel per press in a fixed priority
 * order. Building moves and new placements share one state: a left click checks bounds, terrain
 * height and overlap, then shows a confirmation popup. OnMoveConfirmed sends the request to the
 * server, OnMoveCanceled restores the slot, and both finish in EndMoveMode, which resets the
 * shared move flags. The capital view reuses the city terrain node with a capital seed, and
 * ExitCapitalView regenerates it from the last received game state.
 */
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Kingdom.Shared;

public partial class GameLoopManager : Node
{
	/// <summary>
	/// Checks run in order. Every branch that acts, except the dropdown close, marks the event
	/// handled and returns, so later checks never see that event.
	/// </summary>
	public override void _UnhandledInput(InputEvent @event)
	{
		// Echo repeats are ignored, so holding F3 toggles the overlay once.
		if (OS.IsDebugBuild() && @event is InputEventKey kEvtDbg && kEvtDbg.Pressed && !kEvtDbg.Echo)
		{
			if (kEvtDbg.Keycode == Key.F3 && _debugOverlay != null)
			{
				_debugOverlay.Visible = !_debugOverlay.Visible;
				GetViewport().SetInputAsHandled();
				return;
			}
		}

		// While the tutorial lock is on, every key press except Escape is swallowed. Mouse events
		// pass through, and Escape falls through to the handler below.
		if (IsTutorialInputLocked && @event is InputEventKey kLock && kLock.Pressed)
		{
			if (kLock.Keycode != Key.Escape)
			{
				GetViewport().SetInputAsHandled();
				return;
			}
		}

		// Only the first visible layer closes on each press. The order is alliance hub, quest
		// board, feedback, wall defense, hero detail, roster, camp preview, build menu, an active
		// move, then upgrade panel. If none applies, the event is left unhandled.
		if (@event is InputEventKey kEvt && kEvt.Pressed && kEvt.Keycode == Key.Escape)
		{
			if (_allianceHubPanel != null && _allianceHubPanel.Visible)
			{
				_allianceHubPanel.CloseTopOverlayOrModal();
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_questBoardPanel != null && _questBoardPanel.Visible)
			{
				_questBoardPanel.Visible = false;
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_feedbackPanel != null && _feedbackPanel.Visible)
			{
				_feedbackPanel.Visible = false;
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_wallDefensePanel != null && _wallDefensePanel.Visible)
			{
				_wallDefensePanel.Visible = false;
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_heroDetailPanel != null && _heroDetailPanel.Visible)
			{
				_heroDetailPanel.Visible = false;
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_rosterPanel != null && _rosterPanel.Visible)
			{
				// The returned task is not awaited, so the event is marked handled before the
				// roster finishes closing.
				_rosterPanel.ClosePanelAsync();
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_campPreviewPanel != null && _campPreviewPanel.Visible)
			{
				_campPreviewPanel.CloseTopOverlayOrModal();
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_buildMenuPanel != null && _buildMenuPanel.Visible)
			{
				_buildMenuPanel.Visible = false;
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_movingSlot != null)
			{
				// An active move ranks above the upgrade panel, so one press cancels the move and
				// a second press closes the upgrade panel.
				OnMoveCanceled();
				GetViewport().SetInputAsHandled();
				return;
			}
			else if (_upgradePanel != null && _upgradePanel.Visible)
			{
				_upgradePanel.Visible = false;
				GetViewport().SetInputAsHandled();
				return;
			}
		}

		// Close System dropdown if clicking outside it
		if (_systemDropdownPanel != null && _systemDropdownPanel.Visible && @event is InputEventMouseButton clickEvt && clickEvt.Pressed)
		{
			// Any mouse press that reaches this handler hides the dropdown. The event is not
			// consumed, so the same click still reaches the move handling below.
			_systemDropdownPanel.Visible = false;
		}

		// Move Mode Input Handling Unified for All Buildings
		if (_movingSlot != null && (!_awaitingMoveConfirmation))
		{
			if (@event is InputEventMouseButton e)
			{
				if (e.Pressed)
				{
					if (e.ButtonIndex == MouseButton.Right)
					{
						OnMoveCanceled();
						GetViewport().SetInputAsHandled();
					}
					else if (e.ButtonIndex == MouseButton.Left)
					{
						// The slot's current map position is taken as the drop target.
						var finalPos = _movingSlot.MapWorldPos;
						BuildingType activeType = GetActivePlacementType();

						// Rejected drops only log and return. The event stays unhandled and move
						// mode stays active, so the player can click elsewhere.
						if (_movingSlotOutsideBounds)
						{
							Log("Cannot place building outside city bounds.");
							return;
						}

						if (_terrain3D != null)
						{
							// Height is sampled at the footprint centre, not at the slot origin. A
							// height of 31 is rejected as mountain, −3 as water, and 0 is
							// accepted.
							var slotCenter = finalPos + CityMapCoords.GetFootprintCenterOffset(activeType);
							float fh = _terrain3D.GetHeightAt(slotCenter.X, slotCenter.Y);
							if (fh < -2.0f)
							{
								Log("Cannot place building on water.");
								return;
							}
							if (fh > 30.0f)
							{
								Log("Cannot place building on steep mountains.");
								return;
							}
						}

						// A new placement has no existing building to skip, so 0 is passed. A
						// moved building excludes its own id so its old position is not counted as
						// an overlap.
						int excludeId = _isPlacingNew ? 0 : _movingSlot.BuildingId;
						if (FindCityBuildingOverlap(activeType, finalPos, excludeId).HasValue)
						{
							Log("Too close to another building.");
							return;
						}

						// Show custom confirmation popup anchored top-left
						_awaitingMoveConfirmation = true;
						if (_isPlacingNew)
						{
							// Food, wood and stone always appear in the cost line. Ore and gold
							// appear only when greater than zero.
							var (food, wood, stone, ore, gold, buildtime) = GameConstants.GetConstructionCost(_placingType);
							var parts = new System.Collections.Generic.List<string> { $"🌾 {FormatMetric(food)}", $"🪵 {FormatMetric(wood)}", $"🪨 {FormatMetric(stone)}" };
							if (ore > 0) parts.Add($"⛏️ {FormatMetric(ore)}");
							if (gold > 0) parts.Add($"🪙 {FormatMetric(gold)}");
							string displayName = GameConstants.GetBuildingDisplayName(_placingType);
							_moveConfirmLabel.Text = $"Build {displayName} here?\nCost: {string.Join(" · ", parts)}\nTime: {FormatDuration(buildtime)}";
						}
						else
						{
							// The cost is computed from the position recorded when the move began
							// and the new position.
							var (wd, sd) = GameConstants.GetMoveCost(_originalSlotPosition.X, _originalSlotPosition.Y, finalPos.X, finalPos.Y);
							_moveConfirmLabel.Text = $"Move {_movingSlot.BuildingData.Type} here?\nCost: {wd} Wood, {sd} Stone";
						}
						// The top-left preset makes the GlobalPosition set below an absolute
						// screen position.
						_moveConfirmPanel.SetAnchorsPreset(Control.LayoutPreset.TopLeft, true);
						_moveConfirmPanel.Visible = true;

						// The popup sits 10 px below the slot's on-screen bottom edge. For
						// example, canvas origin (300, 200), slot height 64 and scale 0.5 give
						// (300, 242).
						Transform2D toCanvas = _movingSlot.GetGlobalTransformWithCanvas();
						Vector2 tileScreenPos = toCanvas.Origin;
						float slotScreenH = _movingSlot.Size.Y * toCanvas.Scale.Y;
						Vector2 popupPos = tileScreenPos + new Vector2(0, slotScreenH + 10f);
						Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
						// The clamp keeps the panel inside the viewport. For example, a 1280-wide
						// viewport and a 300-wide panel cap X at 980.
						popupPos.X = Mathf.Clamp(popupPos.X, 0f, viewportSize.X - _moveConfirmPanel.Size.X);
						popupPos.Y = Mathf.Clamp(popupPos.Y, 0f, viewportSize.Y - _moveConfirmPanel.Size.Y);
						_moveConfirmPanel.GlobalPosition = popupPos;

						// Focus defaults to No
						_moveNoBtn?.GrabFocus();
					}
				}
			}
		}
	}

	/// <summary>
	/// Sends the construct or move request and awaits the server. For a new building, move mode
	/// ends after any response, and only on success is the full game state refetched and applied
	/// through HandleStateReceived. Refetching is needed because EndMoveMode frees the placement
	/// slot.
	/// </summary>
	private async void OnMoveConfirmed()
	{
		if (_movingSlot == null) return;
		var newPos = _movingSlot.MapWorldPos;

		if (_isPlacingNew)
		{
			BuildingType t = _placingType;
			var res = await NetworkClient.Instance.ConstructBuildingAsync(t, newPos.X, newPos.Y);
			Log(res.Message);
			EndMoveMode();
			if (res.Success)
			{
				var updated = await NetworkClient.Instance.FetchGameStateAsync();
				if (updated != null) HandleStateReceived(updated);
			}
		}
		else
		{
			// The slot and its original position are copied before the await. Escape can call
			// OnMoveCanceled during the request, which nulls _movingSlot.
			var slot = _movingSlot;
			var originalPos = _originalSlotPosition;
			BuildingType type = slot.BuildingData.Type;
			var result = await NetworkClient.Instance.MoveBuildingAsync(slot.BuildingId, type, newPos.X, newPos.Y);
			Log(result.Message);

			// On failure the slot snaps back. On success it keeps the new position and draw order
			// is re-sorted.
			if (!result.Success)
			{
				slot.MapWorldPos = originalPos;
			}
			else
			{
				slot.MapWorldPos = newPos;
				ReorderBuildingSlotsByDepth();
			}
			EndMoveMode();
		}
	}

	/// <summary>
	/// Only an existing building needs its position restored. A new placement slot is freed by
	/// EndMoveMode.
	/// </summary>
	private void OnMoveCanceled()
	{
		if (_movingSlot != null && !_isPlacingNew)
		{
			_movingSlot.MapWorldPos = _originalSlotPosition;
		}
		EndMoveMode();
	}

	/// <summary>
	/// Re-sorts BuildingSlot children of the city view so a slot whose footprint bottom edge is
	/// lower on the map is drawn later. Slots are placed back into the child indices that slots
	/// already held. For example, slots at indices 2, 5 and 7 get the smallest bottom edge at index
	/// 2.
	/// </summary>
	private void ReorderBuildingSlotsByDepth()
	{
		if (_cityView == null) return;

		var slotEntries = new Godot.Collections.Array<Node>();
		int childCount = _cityView.GetChildCount();
		for (int i = 0; i < childCount; i++)
		{
			// Freed or queued-for-deletion slots are skipped so they are never moved.
			if (_cityView.GetChild(i) is BuildingSlot slot && GodotObject.IsInstanceValid(slot) && !slot.IsQueuedForDeletion())
			{
				slotEntries.Add(slot);
			}
		}

		if (slotEntries.Count > 1)
		{
			var sortedSlots = slotEntries
				.Select(e => (BuildingSlot)e)
				.OrderBy(s => s.MapWorldPos.Y + CityMapCoords.GetFootprintSize(s.BuildingData?.Type ?? s.Type).Y)
				.ToList();

			// Ascending index list, paired one-to-one with the depth-sorted slots.
			var slotIndices = slotEntries.Select(e => e.GetIndex()).OrderBy(idx => idx).ToList();

			for (int i = 0; i < sortedSlots.Count; i++)
			{
				_cityView.MoveChild(sortedSlots[i], slotIndices[i]);
			}
		}
	}

	/// <summary>
	/// Common exit for confirm and cancel. A placement slot is freed, if still valid. A moved
	/// building gets its input, move flag and tint back. The marker, popup and all move flags are
	/// then reset, and _movingSlot is cleared last because the branch above still reads it.
	/// </summary>
	private void EndMoveMode()
	{
		if (_movingSlot != null)
		{
			if (_isPlacingNew)
			{
				if (GodotObject.IsInstanceValid(_movingSlot))
					_movingSlot.QueueFree();
			}
			else
			{
				_movingSlot.IsBeingMoved = false;
				_movingSlot.MouseFilter = Control.MouseFilterEnum.Stop;
				_movingSlot.SetVisualTint(null);
			}
		}
		if (_footprintMarker3D != null)
			_footprintMarker3D.Visible = false;
		_movingSlotOutsideBounds = false;
		_movingSlot = null;
		_isPlacingNew = false;
		_awaitingMoveConfirmation = false;
		_moveConfirmPanel.Visible = false;
	}

	/// <summary>
	/// From the capital it exits straight to the world map. Otherwise it toggles only when the
	/// world map is hidden, so repeated calls change nothing once the map is showing.
	/// </summary>
	public void EnsureWorldMapView()
	{
		if (IsInCapitalView)
		{
			ExitCapitalView(returnToWorldMap: true);
			return;
		}
		if (_worldMapView != null && !_worldMapView.Visible)
			ToggleView();
	}

	/// <summary>
	/// isCityView is read before flipping, so isWorld means the world map is now being shown.
	/// Inside the capital view this returns to the city instead.
	/// </summary>
	public void ToggleView()
	{
		if (IsInCapitalView)
		{
			ExitCapitalView(returnToWorldMap: false);
			return;
		}
		bool isCityView = _cityView.Visible;
		_cityView.Visible = !isCityView;
		_worldMapView.Visible = isCityView;
		_switchViewBtn.Text = isCityView ? "🏰 Return to City" : "🗺️ World Map";

		bool isWorld = isCityView;
		if (_buildMenuBtn != null) _buildMenuBtn.Visible = !isWorld;
		if (isWorld && _buildMenuPanel != null) _buildMenuPanel.Visible = false;
		if (_coordLabel != null) _coordLabel.Visible = isWorld;
		if (_locateCityBtn != null) _locateCityBtn.Visible = isWorld;
		if (_darkRealmBtn != null) _darkRealmBtn.Visible = isWorld;
		if (_mapLegendBtn != null) _mapLegendBtn.Visible = isWorld;
		// Reroll is offered only in the city, and only with the CanRerollTerrain permission.
		if (_rerollTerrainBtn != null) _rerollTerrainBtn.Visible = !isWorld && NetworkClient.Instance.HasPermission("CanRerollTerrain");
		if (_landmarks3D != null) _landmarks3D.Visible = !isWorld && City3DLandmarkLayer.LandmarksEnabled;
		if (_terrain3D != null) _terrain3D.Visible = !isWorld;
		if (_worldMapTerrain3D != null)
		{
			_worldMapTerrain3D.Visible = isWorld;
			if (isWorld) _worldMapTerrain3D.EnsureInitialized();
		}
		if (_camera3D != null)
		{
			_camera3D.Current = true;
			// The world map uses a far plane of 160000. The city uses CityMapCoords.CameraFar.
			_camera3D.Far = isWorld ? 160000f : CityMapCoords.CameraFar;
		}
		_wallsManager?.SetWalls3DVisible(!isWorld);

		if (isWorld)
		{
			// Entering the world map ends wall building, centres the camera on the player's city
			// and requests world nodes.
			CloseWallBuildMode();
			_camera.SetViewMode(true, PlayerCityCoord);
			Log($"Viewing World Map ({48000f:N0} x {27000f:N0}). Scroll with W/A/S/D or Mouse Drag.");
			FetchAndDisplayWorldNodes();
		}
		else
		{
			_camera.SetViewMode(false, new Vector2(640f, 360f));
			Log("Returned to City view.");
		}
		UpdateSystemDropdownContext();
	}

	/// <summary>
	/// Needs an authenticated client. A failed response, a null capital or an id of 0 or less only
	/// logs a warning.
	/// </summary>
	public async Task EnterCapitalViewAsync()
	{
		if (NetworkClient.Instance == null || !NetworkClient.Instance.IsAuthenticated) return;
		var res = await NetworkClient.Instance.EnterCapitalAsync();
		if (!res.Success || res.Capital == null || res.Capital.CapitalId <= 0)
		{
			Log("⚠️ Cannot enter Alliance Capital: " + res.Message);
			return;
		}
		DisplayCapitalDirect(res.Capital);
	}

	/// <summary>
	/// Stores the capital, sets IsInCapitalView and hides generic panels, both views and the HUD
	/// tools. It then rebuilds the shared city terrain node for the capital.
	/// </summary>
	public void DisplayCapitalDirect(Kingdom.Shared.Capital.CapitalDto cap)
	{
		_currentCapitalData = cap;
		IsInCapitalView = true;

		// Hide all distracting generic modals and panels
		if (_allianceHubPanel != null) _allianceHubPanel.Visible = false;
		if (_nodeActionPanel != null) _nodeActionPanel.Visible = false;
		if (_upgradePanel != null) _upgradePanel.Visible = false;
		if (_loginPanel != null) _loginPanel.Visible = false;
		if (_loginBackdrop != null) _loginBackdrop.Visible = false;
		CloseWallBuildMode();

		// Hide normal City and World Map views
		if (_cityView != null) _cityView.Visible = false;
		if (_worldMapView != null) _worldMapView.Visible = false;
		_switchViewBtn.Text = "🏰 Return to My City";

		// Hide normal HUD tools
		if (_buildMenuBtn != null) _buildMenuBtn.Visible = false;
		if (_buildMenuPanel != null) _buildMenuPanel.Visible = false;
		if (_coordLabel != null) _coordLabel.Visible = false;
		if (_locateCityBtn != null) _locateCityBtn.Visible = false;
		if (_darkRealmBtn != null) _darkRealmBtn.Visible = false;
		if (_mapLegendBtn != null) _mapLegendBtn.Visible = false;
		// Here the reroll button depends only on permission, unlike the city and world map rules.
		if (_rerollTerrainBtn != null) _rerollTerrainBtn.Visible = NetworkClient.Instance.HasPermission("CanRerollTerrain");

		if (_worldMapTerrain3D != null) _worldMapTerrain3D.Visible = false;
		_wallsManager?.SetWalls3DVisible(false);

		// A seed of 0 falls back to the capital id times 7919, normalised by CapitalRules. For
		// example, id 3 gives 23757 before normalisation.
		int capSeed = cap.TerrainSeed != 0 ? cap.TerrainSeed
			: Kingdom.Shared.Capital.CapitalRules.NormalizeTerrainSeed(cap.CapitalId * 7919, 1, 1);

		// Apply 3D Terrain for Capital
		if (_terrain3D != null)
		{
			// Capital plot cells become terrain exclusions, set before SetSeed, which is the same
			// order used when restoring the personal city.
			var flatCells = Kingdom.Shared.Capital.CapitalRules.GenerateCapitalPlots(capSeed)
				.Select(p => new Godot.Vector2(p.LocalX, p.LocalY)).ToList();
			_terrain3D.SetExclusions(flatCells);
			_terrain3D.SetSeed(capSeed, false, true);
			_terrain3D.Visible = true;
		}
		if (_landmarks3D != null)
		{
			_landmarks3D.Visible = City3DLandmarkLayer.LandmarksEnabled;
			// The null-forgiving access requires _terrain3D to exist whenever landmarks do.
			_landmarks3D.SpawnLandmarksForTerrain(_terrain3D!.CurrentTerrain);
		}
		if (_capitalTerrain3D != null)
		{
			_capitalTerrain3D.Visible = true;
			// The capital overlay receives the DTO together with the shared terrain node.
			_capitalTerrain3D.Setup(cap, _terrain3D);
		}
		if (_camera3D != null)
		{
			_camera3D.Current = true;
			_camera3D.Far = CityMapCoords.CameraFar;
		}

		_camera.SetViewMode(false, new Vector2(640f, 360f));
		_camera.FocusOn(new Vector2(640f, 360f), 0.7f);

		SetupCapitalViewOverlays();
		RefreshCapitalTopBanner();
		if (_capitalTopBanner != null) _capitalTopBanner.Visible = true;

		string terrainName = Kingdom.Shared.Capital.CapitalRules.GetVisualTierDisplayName(cap.VisualTier);
		Log($"🏰 Entered Alliance Capital View: [{cap.AllianceTag}] {cap.AllianceName} Capital (Castle Lv.{cap.CastleLevel} · {terrainName}).");

		UpdateEnterCapitalHudButton();
		UpdateSystemDropdownContext();
	}

	/// <summary>
	/// Builds a CapitalDto locally from the given id, seed, castle level, tag and name, with every
	/// other field fixed, and displays it without a server call. The visual tier and its display
	/// name come from the castle level.
	/// </summary>
	public void DisplayCapitalSeedDirect(int capitalId, int terrainSeed, int castleLevel, string tag, string name)
	{
		var tier = Kingdom.Shared.Capital.CapitalRules.GetVisualTier(castleLevel);
		var cap = new Kingdom.Shared.Capital.CapitalDto(
			capitalId, 22, tag, name, string.Empty,
			37043, 49, "Ironveil Ridge", 4463, 20028, castleLevel, tier,
			Kingdom.Shared.Capital.CapitalRules.GetVisualTierDisplayName(tier),
			100, Kingdom.Shared.Capital.SeasonCrownType.None, "default",
			false, null, false, null, 0, null, 0, 1,
			new Kingdom.Shared.Capital.CapitalStoresDto(100000, 100000, 100000, 100000, 100000, 500000, 200000, 0, 0, 0, 0, 0, System.DateTime.UtcNow),
			new System.Collections.Generic.List<Kingdom.Shared.Capital.CapitalBuildingStateDto>
			{
				new(Kingdom.Shared.Capital.CapitalBuildingId.CapitalCastle, "Capital Castle", "Core", castleLevel, 20, "", null, 0)
			},
			new System.Collections.Generic.List<Kingdom.Shared.Capital.CapitalWallLayerDto>(),
			null, false, 0, terrainSeed);
		DisplayCapitalDirect(cap);
	}

	/// <summary>
	/// Does nothing outside the capital. Otherwise it clears capital state and overlays,
	/// regenerates the personal terrain from _lastGameState, then shows either the world map or the
	/// city.
	/// </summary>
	public void ExitCapitalView(bool returnToWorldMap = false)
	{
		if (!IsInCapitalView) return;
		IsInCapitalView = false;
		_currentCapitalData = null;

		if (_capitalTopBanner != null) _capitalTopBanner.Visible = false;
		if (_capitalBuildingModal != null) _capitalBuildingModal.Visible = false;
		if (_capitalTerrain3D != null) _capitalTerrain3D.Visible = false;

		if (_buildMenuBtn != null) _buildMenuBtn.Visible = !returnToWorldMap;
		if (returnToWorldMap && _buildMenuPanel != null) _buildMenuPanel.Visible = false;
		if (_rerollTerrainBtn != null) _rerollTerrainBtn.Visible = !returnToWorldMap && NetworkClient.Instance.HasPermission("CanRerollTerrain");

		// Restore personal city 3D terrain seed exclusions
		if (_lastGameState?.City != null && _terrain3D != null)
		{
			// A seed of 0 falls back to the absolute value of id, X and Y, each multiplied by a
			// constant and XORed together. For example, id 1 at (0, 0) gives 73856093.
			int personalSeed = _lastGameState.City.TerrainSeed != 0
				? _lastGameState.City.TerrainSeed
				: Math.Abs((_lastGameState.City.Id * 73856093) ^ (_lastGameState.City.WorldX * 19349663) ^ (_lastGameState.City.WorldY * 83492791));
			var flatCells = new System.Collections.Generic.List<Godot.Vector2>();
			if (_lastGameState.Buildings != null)
			{
				foreach (var b in _lastGameState.Buildings)
				{
					// Every building position in the last game state becomes an exclusion cell.
					flatCells.Add(new Godot.Vector2(b.PosX, b.PosY));
				}
			}
			_terrain3D.SetExclusions(flatCells);
			_terrain3D.SetSeed(personalSeed, false, false);
		}
		if (_landmarks3D != null)
		{
			_landmarks3D.Visible = City3DLandmarkLayer.LandmarksEnabled;
			_landmarks3D.SpawnLandmarksForTerrain(_terrain3D!.CurrentTerrain);
		}

		if (returnToWorldMap)
		{
			_cityView.Visible = false;
			_worldMapView.Visible = true;
			_switchViewBtn.Text = "🏰 Return to City";

			if (_coordLabel != null) _coordLabel.Visible = true;
			if (_locateCityBtn != null) _locateCityBtn.Visible = true;
			if (_darkRealmBtn != null) _darkRealmBtn.Visible = true;
			if (_mapLegendBtn != null) _mapLegendBtn.Visible = true;

			// For the world map, the landmarks shown just above are hidden again along with the
			// city terrain.
			if (_landmarks3D != null) _landmarks3D.Visible = false;
			if (_terrain3D != null) _terrain3D.Visible = false;
			if (_worldMapTerrain3D != null)
			{
				_worldMapTerrain3D.Visible = true;
				_worldMapTerrain3D.EnsureInitialized();
			}
			if (_camera3D != null) _camera3D.Far = 160000f;
			_wallsManager?.SetWalls3DVisible(false);
			
			_camera.SetViewMode(true, PlayerCityCoord);
			FetchAndDisplayWorldNodes();
			Log("Returned to World Map from Alliance Capital.");
		}
		else
		{
			_cityView.Visible = true;
			_worldMapView.Visible = false;
			_switchViewBtn.Text = "🗺️ World Map";

			if (_terrain3D != null) _terrain3D.Visible = true;
			if (_worldMapTerrain3D != null)
			{
				_worldMapTerrain3D.Visible = false;
			}
			if (_camera3D != null) _camera3D.Far = CityMapCoords.CameraFar;
			_wallsManager?.SetWalls3DVisible(true);
			_camera.SetViewMode(false, new Vector2(640f, 360f));
			Log("Returned to your personal City view.");
		}

		UpdateEnterCapitalHudButton();
		UpdateSystemDropdownContext();
	}

	/// <summary>
	/// The returned task is discarded, so failures surface only through the method's own log.
	/// </summary>
	public void EnterCapitalDirect() => EnterCapitalViewAsync();
	public void ExitCapitalDirect(bool returnToWorldMap = false) => ExitCapitalView(returnToWorldMap);

	public void SetCapitalCastleLevelDirect(int targetLevel)
	{
		// The request is not awaited, and nothing here refreshes the view afterwards.
		NetworkClient.Instance.AdminSetCapitalCastleLevelAsync(targetLevel);
	}

	public void OpenCapitalBuildMenuDirect()
	{
		// The hub panel is created on first use, then opened on the capital BuildMenu sub-tab.
		if (_allianceHubPanel == null) SetupAllianceHubPanel();
		if (_allianceHubPanel != null)
		{
			_allianceHubPanel.Visible = true;
			_allianceHubPanel.OpenCapitalSubTab("BuildMenu");
		}
	}
}
