/*
 * Fills the world-map action modal for the selected node and routes its buttons to march, scout or
 * view changes. Map clicks in OnWorldNodeSelected and banner jumps in OpenBannerNodeForReinforce
 * set _activeSelectedNode, clear the error label, redraw through UpdateActiveNodeModalDisplay and
 * then show and centre the panel. The gather and attack handlers read that same field, so a node
 * must be selected before they act. Whether a city counts as the player's own is worked out from
 * cached NetworkClient identity and PlayerCityCoord. Banner lookups refetch world data once when
 * the cached node list lacks the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Capital;

public partial class GameLoopManager : Node
{
	// ============ Node Action Modal Methods ============
	private void UpdateActiveNodeModalDisplay()
	{
		// The handlers read this same field, so with nothing selected the modal keeps its previous
		// text and buttons.
		if (_activeSelectedNode == null) return;
		var node = _activeSelectedNode;
		// Camp name and level fall back to the plain node name and level, and the camp branch at
		// the end reuses them.
		var campName = !string.IsNullOrEmpty(node.CampDisplayName) ? node.CampDisplayName : node.Name;
		var campLv = node.CampLevel ?? node.Level;
		_nodeTitleLabel.Text = IsCampWorldNode(node)
			? $"{campName} (Lv.{campLv} · Zone Lv.{node.ZoneLevel})"
			: $"{node.Name} (Zone Lv.{node.ZoneLevel})";

		// Every button is reset to enabled and the scout controls are hidden before the branches
		// run, because each branch sets only the controls it needs and would otherwise keep state
		// left over from the last node shown.
		if (_pvpScoutContainer != null) _pvpScoutContainer.Visible = false;
		if (_nodeScoutBtn != null) _nodeScoutBtn.Visible = false;
		_nodeGatherBtn.Disabled = false;
		_nodeAttackBtn.Disabled = false;
		_nodeRallyBtn.Disabled = false;

		// The node with id 99999 gets a fixed city panel: army pickers and combat buttons are
		// hidden, and the gather button is relabelled so OnNodeGatherClicked treats it as leaving
		// the map.
		if (node.Id == 99999)
		{
			var myCity = _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle);
			int castleLv = myCity?.BuildingData.Level ?? 1;
			_nodeDetailsLabel.Text = $"Your Royal Capital (Castle Lv.{castleLv}) located in Emerald Sanctuary.\n\nClick 'Enter City' to manage buildings, train armies, and collect resources.";
			if (_nodeTroopTypeOption != null) _nodeTroopTypeOption.Visible = false;
			if (_singleTroopContainer != null) _singleTroopContainer.Visible = false;
			if (_multiTroopContainer != null) _multiTroopContainer.Visible = false;
			if (_marchHeroPicker != null) _marchHeroPicker.Visible = false;
			_nodeGatherBtn.Visible = true;
			_nodeGatherBtn.Text = "🏰 Enter City";
			_nodeAttackBtn.Visible = false;
			_nodeRallyBtn.Visible = false;
			return;
		}

		// Setup launcher army selector display
		if (_nodeTroopTypeOption != null) _nodeTroopTypeOption.Visible = true;
		if (_marchHeroPicker != null)
		{
			_marchHeroPicker.Visible = true;
			_marchHeroPicker.RefreshFromState();
		}
		// When the troop type option is missing, the id 99 is used, which selects the combined
		// multi-troop mode below.
		int selectedTypeId = _nodeTroopTypeOption != null ? _nodeTroopTypeOption.GetItemId(_nodeTroopTypeOption.Selected) : 99;
		var castleBuilding = _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle);
		int castleLevel = castleBuilding?.BuildingData.Level ?? 1;
		int heroCapacityBonus = _marchHeroPicker?.GetCapacityBonus() ?? 0;
		// March cap is the castle-level cap plus the picked hero's bonus. For example, a castle
		// cap of 5,000 with a hero bonus of 500 gives 5,500.
		int maxMarchCap = GameConstants.GetMaxMarchCapacity(castleLevel) + heroCapacityBonus;

		if (selectedTypeId == 99) // All Troops Combined
		{
			if (_singleTroopContainer != null) _singleTroopContainer.Visible = false;
			if (_multiTroopContainer != null) _multiTroopContainer.Visible = true;

			// Update max values of individual type sliders
			foreach (var kvp in _troopBreakdownSliders)
			{
				var tType = kvp.Key;
				var tSlider = kvp.Value;
				int availCount = GetAvailableTroopCount(tType);
				// In combined mode each slider is limited only by the stock of its own type, and a
				// value above that stock is pulled back down.
				tSlider.MaxValue = availCount;
				if (tSlider.Value > availCount)
				{
					tSlider.Value = availCount;
				}
			}
			UpdateMultiTroopLabels();
		}
		else
		{
			if (_singleTroopContainer != null) _singleTroopContainer.Visible = true;
			if (_multiTroopContainer != null) _multiTroopContainer.Visible = false;

			TroopType selectedTroopType = (TroopType)selectedTypeId;
			int availCount = GetAvailableTroopCount(selectedTroopType);
			// The slider top is the smaller of cap and stock. With cap 5,500 and 3,000 ready, the
			// range is 1 to 3,000, and a value of 0 or above 3,000 resets to 3,000. With 0 ready,
			// the range becomes 0 to 1 and the value resets to 0.
			int maxVal = Math.Min(maxMarchCap, availCount);

			_nodeTroopSlider.MinValue = availCount > 0 ? 1 : 0;
			_nodeTroopSlider.MaxValue = Math.Max(1, maxVal);
			if (_nodeTroopSlider.Value <= 0 || _nodeTroopSlider.Value > maxVal)
			{
				_nodeTroopSlider.Value = Math.Min(maxVal, availCount);
			}

			string troopDisplayName = GameConstants.GetTroopDisplayName(selectedTroopType);
			string boostLabel = heroCapacityBonus > 0 ? $" (+{heroCapacityBonus:N0})" : "";
			_nodeTroopCountLabel.Text = $"Deploy {troopDisplayName}: {(int)_nodeTroopSlider.Value} / {availCount:N0} Ready (Castle Lv.{castleLevel} Cap: {maxMarchCap:N0}{boostLabel})";
		}

		// Customize labels and buttons based on action target type!
		if (node.NodeType == WorldNodeType.ResourceNode)
		{
			int myPlayerId = NetworkClient.Instance.PlayerId;
			string myName = NetworkClient.Instance.DisplayName ?? "";
			// Counts as mine if my id or my display name (case-insensitive) is among the
			// occupiers, or if one of my marches targets this node and is gathering or completed.
			// The march test covers cases where the node's occupier lists do not yet name me.
			bool iAmHarvesting = (myPlayerId > 0 && node.OccupyingPlayerIds != null && node.OccupyingPlayerIds.Contains(myPlayerId)) ||
			                     (!string.IsNullOrEmpty(myName) && node.OccupyingPlayerNames != null && node.OccupyingPlayerNames.Any(name => string.Equals(name, myName, StringComparison.OrdinalIgnoreCase))) ||
			                     _cachedMarches.Any(m => m.IsPlayerMarch && m.TargetId == node.Id && (m.State == MarchState.Gathering || m.State == MarchState.Completed));

			bool anyoneIsHarvesting = (node.OccupyingPlayerNames != null && node.OccupyingPlayerNames.Count > 0) ||
			                          (node.OccupyingPlayerIds != null && node.OccupyingPlayerIds.Count > 0);

			// True when at least one occupier name differs from mine or an occupier id differs
			// from mine, so an ally sharing the node also counts here.
			bool isEnemyHarvesting = anyoneIsHarvesting && 
			                         ((node.OccupyingPlayerNames != null && node.OccupyingPlayerNames.Any(name => !string.Equals(name, myName, StringComparison.OrdinalIgnoreCase))) ||
			                          (myPlayerId > 0 && node.OccupyingPlayerIds != null && node.OccupyingPlayerIds.Any(id => id != myPlayerId)));

			bool isMyAlliance = _myAllianceId.HasValue && node.OccupyingAllianceId.HasValue && _myAllianceId.Value == node.OccupyingAllianceId.Value;

			// A MaxResources of zero or less falls back to 10,000. For example, 2,500 remaining
			// then shows as 25%, and the percentage is clamped to 0–100.
			double totalCap = (node.MaxResources > 0) ? node.MaxResources : 10000.0;
			double resources = Math.Max(0, node.CurrentResources);
			double resPct = Math.Clamp((resources / totalCap) * 100.0, 0, 100.0);

			string occupierStr;
			// The order of these branches matters: unclaimed comes first, then mine alone, then
			// mine shared, then my alliance's without me, and any other case is shown as enemy
			// farming.
			if (!anyoneIsHarvesting && !iAmHarvesting)
			{
				occupierStr = "✅ Node is unclaimed and ready for harvest.";
			}
			else if (iAmHarvesting && !isEnemyHarvesting)
			{
				occupierStr = $"🌾 You are harvesting this node ({node.DefendingArmyCount} troops deployed).\nYou can send more troops to harvest faster or reinforce.";
			}
			else if (iAmHarvesting && isEnemyHarvesting)
			{
				occupierStr = $"🌾 Allied Farming in progress ({string.Join(", ", node.OccupyingPlayerNames ?? Enumerable.Empty<string>())} - {node.DefendingArmyCount} total troops).\nYou can send more troops to harvest faster or reinforce.";
			}
			else if (!iAmHarvesting && isMyAlliance)
			{
				occupierStr = $"🤝 Alliance members farming: {string.Join(", ", node.OccupyingPlayerNames ?? Enumerable.Empty<string>())} ({node.DefendingArmyCount} troops).\nYou can join harvest to gather resources together.";
			}
			else
			{
				occupierStr = $"⚠️ FARMING IN PROGRESS by enemy Lord(s): {string.Join(", ", node.OccupyingPlayerNames ?? Enumerable.Empty<string>())}\nDefending Coalition: {node.DefendingArmyCount} troops.";
			}

			_nodeDetailsLabel.Text = $"Type: {node.ResourceType} | Biome: {node.BiomeType}\n" +
				$"Reserves: {resources:N0} / {totalCap:N0} ({resPct:F0}% capacity remaining)\n" +
				$"{occupierStr}\n\n" +
				$"Allies can farm together until node runs dry.\nEnemies can attack to fight all farming armies!";

			if (iAmHarvesting)
			{
				_nodeGatherBtn.Visible = true;
				_nodeGatherBtn.Text = "🌾 Send More Troops";
			}
			else if (isEnemyHarvesting)
			{
				_nodeGatherBtn.Visible = isMyAlliance;
				_nodeGatherBtn.Text = "🌾 Join Harvest";
			}
			else
			{
				_nodeGatherBtn.Visible = true;
				_nodeGatherBtn.Text = "🌾 Harvest";
			}

			// Attack button: Allow attacking farmers to claim node, as long as target is not already your own alliance members or you!
			bool showAttackBtn = isEnemyHarvesting && !isMyAlliance;
			_nodeAttackBtn.Visible = showAttackBtn;
			_nodeAttackBtn.Text = "⚔️ Attack Farmers";

			_nodeRallyBtn.Visible = showAttackBtn;
			_nodeRallyBtn.Text = "🚩 Rally (30s)";
		}
		else if (node.NodeType == WorldNodeType.PlayerCity && node.IsCapital)
		{
			bool isMyAlliance = _myAllianceId.HasValue && node.OccupyingAllianceId.HasValue && _myAllianceId.Value == node.OccupyingAllianceId.Value;
			// The tier is clamped to 1–5 before the cast, so out-of-range server values still map
			// to a named tier.
			var rankName = Kingdom.Shared.Capital.CapitalRules.GetVisualTierName((Kingdom.Shared.Capital.CapitalVisualTier)Math.Clamp(node.CapitalVisualTier, 1, 5));
			var shieldStatus = node.IsShielded ? "🛡️ 12h Peace Shield Active (Immune to Attacks)" : (node.IsUnderUnrest ? "🔥 Under Unrest (-50% Capital production for 24h)" : "⚔️ Fortified & Active");
			_nodeDetailsLabel.Text = $"🏰 Alliance Capital: {node.Name} (Castle Lv.{node.Level} · {rankName} Tier)\n" +
				$"Alliance: [{node.OccupyingAllianceTag}] {node.OccupyingAllianceName}\n" +
				$"Status: {shieldStatus}\n" +
				$"Coordinates: ({node.WorldX}, {node.WorldY})\n\n" +
				$"Alliance Capitals are never ruined or destroyed. Defeating the capital garrison plunders 5% of unprotected Capital Stores and inflicts 24h Unrest (-50% production). After 3 defeats in 24h, a 12h Peace Shield activates.";

			// Own-alliance capitals offer only the capital view. Other capitals offer attack and
			// rally, and both are disabled while the shield is up.
			_nodeGatherBtn.Visible = isMyAlliance;
			_nodeGatherBtn.Text = "🏰 Enter Capital View";
			_nodeGatherBtn.Disabled = false;

			_nodeAttackBtn.Visible = !isMyAlliance;
			_nodeAttackBtn.Text = node.IsShielded ? "🛡️ Shielded (12h)" : "⚔️ Attack Capital";
			_nodeAttackBtn.Disabled = node.IsShielded;

			_nodeRallyBtn.Visible = !isMyAlliance;
			_nodeRallyBtn.Text = "🚩 Rally (30s)";
			_nodeRallyBtn.Disabled = node.IsShielded;
		}
		else if (node.NodeType == WorldNodeType.PlayerCity)
		{
			// Check if this city belongs to me directly or alternative names (like Town Hall ID 99999)
			int myPlayerId = NetworkClient.Instance?.PlayerId ?? 0;
			string myDisplayName = NetworkClient.Instance?.DisplayName ?? "";
			string myUsername = NetworkClient.Instance?.Username ?? "";
			string nodeOwner = node.OwnerName ?? "";

			// Ownership is matched by the fixed id, the exact player id, a name equal to my display
			// name or username, or a city within 15 world units of my own city on both axes. A
			// city can therefore count as mine by being nearby.
			bool isMine =
				(node.Id == 99999) ||
				(myPlayerId > 0 && node.OwnerPlayerId.HasValue && node.OwnerPlayerId.Value == myPlayerId) ||
				(!string.IsNullOrEmpty(myDisplayName) && !string.IsNullOrEmpty(nodeOwner) && 
				 string.Equals(nodeOwner, myDisplayName, StringComparison.OrdinalIgnoreCase)) ||
				(!string.IsNullOrEmpty(myUsername) && !string.IsNullOrEmpty(nodeOwner) && 
				 string.Equals(nodeOwner, myUsername, StringComparison.OrdinalIgnoreCase)) ||
				(Math.Abs(node.WorldX - (int)PlayerCityCoord.X) < 15 && Math.Abs(node.WorldY - (int)PlayerCityCoord.Y) < 15);

			// This check mirrors IsMyPlayerCityNode, except that it also runs for non-capital
			// cities only because capitals are caught by the earlier branch.
			if (isMine)
			{
				_nodeDetailsLabel.Text = $"👑 Your Royal Capital: {node.Name}\nLord: {node.OwnerName} (Lv.{node.Level})\nCoordinates: ({node.WorldX}, {node.WorldY})\n\nThis is your royal sanctuary and seat of power. Fortify your defenses and train your garrisons!";
				_nodeGatherBtn.Visible = false;
				_nodeAttackBtn.Visible = false;
				_nodeRallyBtn.Visible = false;
			}
			else
			{
				_nodeDetailsLabel.Text = $"Lord: {node.OwnerName}\nCity: {node.Name} (Lv.{node.Level})\nCoordinates: ({node.WorldX}, {node.WorldY})\n\nTarget city is fortified. Prepare your troops for battle, rally your alliance, or send Scouts to gather intelligence!";
				_nodeGatherBtn.Visible = false;
				_nodeAttackBtn.Visible = true;
				_nodeAttackBtn.Text = "⚔️ Attack City";
				_nodeRallyBtn.Visible = true;
				_nodeRallyBtn.Text = "🚩 Rally (30s)";

				// Sync PvP pre-scout slider and button state!
				if (_pvpScoutContainer != null && _pvpScoutSlider != null && _pvpScoutCountLabel != null)
				{
					_pvpScoutContainer.Visible = true;
					int availScouts = Math.Max(0, ScoutsCount);
					_pvpScoutSlider.MinValue = availScouts > 0 ? 1 : 0;
					_pvpScoutSlider.MaxValue = Math.Max(1, availScouts);
					if (_pvpScoutSlider.Value <= 0 || _pvpScoutSlider.Value > availScouts)
					{
						// Defaults to half the ready scouts, with at least one. For example, 7
						// ready gives 3 and 1 ready gives 1. The default is applied only when the
						// current value is 0 or above the stock.
						_pvpScoutSlider.Value = availScouts > 0 ? Math.Min(availScouts, Math.Max(1, availScouts / 2)) : 0;
					}
					double multiplier = GameConstants.GetScoutLevelMultiplier(ScoutLevel);
					int selectedCount = availScouts > 0 ? (int)_pvpScoutSlider.Value : 0;
					// Strength is the scout count times the level multiplier. For example, 4
					// scouts at 1.25x show Str 5.
					_pvpScoutCountLabel.Text = $"🕵️ Scouts to Send: {selectedCount:N0} / {availScouts:N0} (Lv.{ScoutLevel} · {multiplier:0.00}x · Str {selectedCount * multiplier:0.#})";
				}

				if (_nodeScoutBtn != null)
				{
					_nodeScoutBtn.Visible = true;
					// The scout button stays visible with no scouts but is disabled.
					// ExecuteScoutCityFromModalAsync still re-checks the counts.
					_nodeScoutBtn.Disabled = ScoutsCount <= 0;
				}
			}
		}
		else if (node.NodeType == WorldNodeType.AllianceBanner)
		{
			bool isMyAlliance = _myAllianceId.HasValue && node.OccupyingAllianceId.HasValue && _myAllianceId.Value == node.OccupyingAllianceId.Value;
			var territory = WorldMapGenerator.GetTerritoryAt(node.WorldX, node.WorldY);
			string regionName = territory != null ? $"{territory.Name} (Zone #{territory.Id} · Tier {Kingdom.Shared.Territory.ZoneRules.GetZoneTierFromLevel(territory.ZoneLevel)})" : $"Zone #{node.ZoneId.GetValueOrDefault()}";
			string status = "Active (Established)";
			// BannerState 0 with an end time counts down to establishment, state 2 shows as under
			// attack, and any other state keeps the default active text.
			if (node.BannerState == 0 && node.BannerEstablishEndUtc.HasValue)
			{
				var serverNow = NetworkClient.Instance?.GetServerNowUtc() ?? DateTime.UtcNow;
				var timeLeft = node.BannerEstablishEndUtc.Value - serverNow;
				// Time left is measured against server time when available. For example, 125
				// seconds left shows "2m 05s". Once the time passes, the text shows completion
				// until the server updates the state.
				status = timeLeft.TotalSeconds > 0
					? $"⏳ Establishing ({(int)timeLeft.TotalMinutes}m {Math.Max(0, timeLeft.Seconds):D2}s left)"
					: $"⏳ Completing Establishment...";
			}
			else if (node.BannerState == 2)
			{
				status = "🔥 Under Attack";
			}

			int occupierCount = node.OccupyingPlayerNames?.Count ?? 0;
			// When names exist the list is non-null, so the join is safe to call. The reinforce
			// button is disabled once 5 occupiers are listed.
			string garrisonStr = occupierCount > 0
				? $"🛡️ Garrison: {node.DefendingArmyCount:N0} troops across {occupierCount}/5 marches ({string.Join(", ", node.OccupyingPlayerNames)})"
				: $"🛡️ Garrison: Unreinforced (Base Banner Guard only)";

			_nodeDetailsLabel.Text = $"🚩 Alliance Zone Banner: {node.Name}\n" +
				$"Territory: {regionName}\n" +
				$"Status: {status} · HP: {node.CurrentResources:N0} / {node.MaxResources:N0}\n" +
				$"{garrisonStr}\n\n" +
				(isMyAlliance ? "Select your troops below to reinforce this banner (up to 5 marches max)." : "Defeating an establishing banner cancels the claim and refunds 50% of its cost to the defender's Alliance Funds.");

			_nodeGatherBtn.Visible = isMyAlliance;
			_nodeGatherBtn.Text = "🛡️ Reinforce Banner";
			_nodeGatherBtn.Disabled = occupierCount >= 5;

			_nodeAttackBtn.Visible = !isMyAlliance;
			_nodeAttackBtn.Text = "⚔️ Attack Banner";

			_nodeRallyBtn.Visible = !isMyAlliance;
			_nodeRallyBtn.Text = "🚩 Rally (30s)";
		}
		else
		{
			// Camp / Monster displays
			string campLevelBand = WorldNodeButton.GetCampLevelBandText(node);
			_nodeDetailsLabel.Text = $"Target Camp: {campName} (Level {campLv} · {campLevelBand})\n" +
				$"Select your army below, then click Dispatch March.";

			_nodeGatherBtn.Visible = false;

			_nodeAttackBtn.Visible = true;
			_nodeAttackBtn.Text = "⚔️ Dispatch March";

			// Player-created camps reject rallies on the server; system monsters are eligible.
			_nodeRallyBtn.Visible = string.IsNullOrEmpty(node.CampTypeId);
			_nodeRallyBtn.Text = "🚩 Rally (30s)";
		}
	}

	/// <summary>
	/// Used as a jump target from outside the map: it hides the alliance hub, switches to the world
	/// map if it is not showing, and focuses the camera before looking up the node.
	/// </summary>
	public async void OpenBannerNodeForReinforce(int nodeId, int worldX, int worldY)
	{
		if (_allianceHubPanel != null)
		{
			_allianceHubPanel.Visible = false;
		}
		if (_worldMapView != null && !_worldMapView.Visible)
		{
			ToggleView();
		}
		_camera?.FocusOn(new Vector2(worldX, worldY), 0.18f);

		// A node missing from the cache triggers one refetch. If it is still missing, only the
		// camera move has happened and no modal opens.
		var node = _cachedWorldNodes.Find(n => n.Id == nodeId);
		if (node == null && NetworkClient.Instance != null)
		{
			await RefreshWorldZonesAndNodesAsync();
			node = _cachedWorldNodes.Find(n => n.Id == nodeId);
		}

		if (node != null)
		{
			_activeSelectedNode = node;
			if (_nodeActionErrorLabel != null)
			{
				_nodeActionErrorLabel.Text = "";
				_nodeActionErrorLabel.Visible = false;
			}
			// The error label is cleared before redrawing so a failure from an earlier node is not
			// shown on this one.
			UpdateActiveNodeModalDisplay();
			_nodeActionPanel.Visible = true;
			CenterNodeActionModal();
			_nodeCloseBtn?.GrabFocus();
		}
	}

	/// <summary>
	/// Moves the world map to a zone spot and opens the reinforce modal on the alliance banner
	/// there. Without a node id the banner is the player's alliance banner nearest the spot among
	/// the cached nodes, fetched once more when none is cached; with no banner at all the map is
	/// only centred on the spot.
	/// </summary>
	public async Task MoveToZoneAndOpenReinforceAsync(int worldX, int worldY, int? bannerNodeId)
	{
		// An explicit id is used as given. With no id, or an id of 0 or less, the nearest cached
		// own-alliance banner is searched, then searched again after one world refresh.
		int nodeId = bannerNodeId ?? FindOwnAllianceBannerNear(worldX, worldY)?.Id ?? 0;
		if (nodeId <= 0 && NetworkClient.Instance != null)
		{
			await RefreshWorldZonesAndNodesAsync();
			nodeId = FindOwnAllianceBannerNear(worldX, worldY)?.Id ?? 0;
		}

		// OpenBannerNodeForReinforce is async void, so this method returns before that modal
		// finishes opening.
		if (nodeId > 0)
			OpenBannerNodeForReinforce(nodeId, worldX, worldY);
		else
			FlyToWorldCoordinates(worldX, worldY);
	}

	/// <summary>
	/// Returns null when the player has no alliance.
	/// </summary>
	private WorldNodeDto FindOwnAllianceBannerNear(int worldX, int worldY)
	{
		if (!_myAllianceId.HasValue) return null;
		// Ranks banners by squared distance, computed in long so large coordinate gaps do not
		// overflow int. For example, an offset of (3,4) ranks as 25. On a tie, the first banner in
		// cache order wins.
		return _cachedWorldNodes
			.Where(n => n.NodeType == WorldNodeType.AllianceBanner && n.OccupyingAllianceId == _myAllianceId)
			.OrderBy(n => (long)(n.WorldX - worldX) * (n.WorldX - worldX) + (long)(n.WorldY - worldY) * (n.WorldY - worldY))
			.FirstOrDefault();
	}

	private bool IsMyPlayerCityNode(WorldNodeDto node)
	{
		// Capitals are never treated as the player's city here, whoever holds them.
		if (node == null || node.NodeType != WorldNodeType.PlayerCity || node.IsCapital) return false;
		int myPlayerId = NetworkClient.Instance?.PlayerId ?? 0;
		string myDisplayName = NetworkClient.Instance?.DisplayName ?? "";
		string myUsername = NetworkClient.Instance?.Username ?? "";
		// This uses the same fixed-id, player-id, name and 15-unit proximity rules as the modal's
		// player-city branch.
		bool isBaseCoordCity = Math.Abs(node.WorldX - (int)PlayerCityCoord.X) < 15 && Math.Abs(node.WorldY - (int)PlayerCityCoord.Y) < 15;
		return (node.Id == 99999) ||
			(myPlayerId > 0 && node.OwnerPlayerId.HasValue && node.OwnerPlayerId.Value == myPlayerId) ||
			(!string.IsNullOrEmpty(myDisplayName) && !string.IsNullOrEmpty(node.OwnerName) &&
			 string.Equals(node.OwnerName, myDisplayName, StringComparison.OrdinalIgnoreCase)) ||
			(!string.IsNullOrEmpty(myUsername) && !string.IsNullOrEmpty(node.OwnerName) &&
			 string.Equals(node.OwnerName, myUsername, StringComparison.OrdinalIgnoreCase)) ||
			isBaseCoordCity;
	}

	private void OnWorldNodeSelected(int nodeId)
	{
		// Selection is ignored while another modal menu is open, so the active node is not
		// replaced underneath it.
		if (IsModalMenuOpen()) return;
		var node = _cachedWorldNodes.Find(n => n.Id == nodeId);
		if (node == null) return;

		_activeSelectedNode = node;

		// A capital held by my alliance skips the modal and opens the capital view directly.
		if (node.IsCapital && _myAllianceId.HasValue && node.OccupyingAllianceId.HasValue && _myAllianceId.Value == node.OccupyingAllianceId.Value)
		{
			_ = EnterCapitalViewAsync();
			return;
		}

		// Camps and other players' non-capital cities open the camp preview instead. Resource
		// nodes, banners, my own city and other alliances' capitals fall through to the action
		// modal.
		if (IsCampWorldNode(node)
			|| (node.NodeType == WorldNodeType.PlayerCity && !node.IsCapital && !IsMyPlayerCityNode(node)))
		{
			OpenCampPreview(node);
			return;
		}

		if (_nodeActionErrorLabel != null)
		{
			_nodeActionErrorLabel.Text = "";
			_nodeActionErrorLabel.Visible = false;
		}
		UpdateActiveNodeModalDisplay();
		_nodeActionPanel.Visible = true;
		CenterNodeActionModal();
		_nodeCloseBtn?.GrabFocus();
	}

	/// <summary>
	/// Selected-node Scout panel: send scouts to espionage the currently selected player city / player capital.
	/// Returns (success, server message) so the modal can show inline errors.
	/// </summary>
	public async Task<(bool Success, string Message)> ExecuteScoutCityFromModalAsync(WorldNodeDto node, int scoutCount)
	{
		// Checks run in order: valid city, not my own, scouts available, enough scouts. The first
		// failing check supplies the returned message.
		if (node == null || node.NodeType != WorldNodeType.PlayerCity || NetworkClient.Instance == null)
		{
			return (false, "Invalid target city.");
		}

		if (IsMyPlayerCityNode(node))
		{
			return (false, "You cannot scout your own city!");
		}

		if (ScoutsCount <= 0 || scoutCount <= 0)
		{
			return (false, "You have no Scouts available in your city! Train Scouts at the Barracks first.");
		}

		if (scoutCount > ScoutsCount)
		{
			return (false, $"Not enough Scouts available in your city ({ScoutsCount:N0} ready, {scoutCount:N0} requested).");
		}

		var res = await NetworkClient.Instance.ScoutCityAsync(node.Id, scoutCount);
		if (!res.Success)
		{
			Log("⚠️ " + res.Message);
			return (false, res.Message);
		}

		// Local optimistic deduct
		ScoutsCount = Math.Max(0, ScoutsCount - scoutCount);
		Log("🕵️ " + res.Message);

		// Dispatch visual spy squadron indicator march to the target city
		Vector2 cityCoord = PlayerCityCoord;
		Vector2 targetCoord = new Vector2(node.WorldX, node.WorldY);
		// The visual march runs from my city coordinate to the target and is launched only when a
		// march controller exists.
		_marchController?.LaunchMarchVisual(cityCoord, targetCoord, 5, scoutCount, MarchType.Scout, node.Name, false, null);

		UpdateUI();
		return (true, res.Message);
	}

	private void OnNodeGatherClicked()
	{
		if (_activeSelectedNode == null) return;

		// For the fixed-id city this button means leaving the map: it closes the panel and toggles
		// the view when the world map is showing.
		if (_activeSelectedNode.Id == 99999)
		{
			_nodeActionPanel.Visible = false;
			if (_worldMapView.Visible) ToggleView();
			return;
		}

		if (_activeSelectedNode.IsCapital)
		{
			_nodeActionPanel.Visible = false;
			_ = EnterCapitalViewAsync();
			return;
		}

		// Banners receive reinforce marches and every other node receives a gather march. The
		// panel closes after the dispatch call returns.
		if (_activeSelectedNode.NodeType == WorldNodeType.AllianceBanner)
		{
			DispatchMarchOnNode(_activeSelectedNode, MarchType.Reinforce);
			_nodeActionPanel.Visible = false;
		}
		else
		{
			DispatchMarchOnNode(_activeSelectedNode, MarchType.Gather);
			_nodeActionPanel.Visible = false;
		}
	}

	private void OnNodeAttackClicked()
	{
		if (_activeSelectedNode == null) return;

		if (_activeSelectedNode.NodeType == WorldNodeType.PlayerCity)
		{
			// Self-targeting is refused by the fixed id, the exact player id or the 15-unit
			// proximity to my city. Name matching is not part of this check.
			int myPlayerId = NetworkClient.Instance.PlayerId;
			bool isBaseCoordCity = Math.Abs(_activeSelectedNode.WorldX - (int)PlayerCityCoord.X) < 15 && Math.Abs(_activeSelectedNode.WorldY - (int)PlayerCityCoord.Y) < 15;
			if (_activeSelectedNode.Id == 99999 || (myPlayerId > 0 && _activeSelectedNode.OwnerPlayerId.HasValue && _activeSelectedNode.OwnerPlayerId.Value == myPlayerId) || isBaseCoordCity)
			{
				Log("⚠️ You cannot attack your own city!");
				_nodeActionPanel.Visible = false;
				return;
			}
		}

		// Every other node type, and cities that pass the check, go straight to an attack
		// dispatch, and the panel stays open.
		DispatchMarchOnNode(_activeSelectedNode, MarchType.Attack);
	}
}
