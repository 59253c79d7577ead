using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Scouts the selected enemy city. It rejects a bad target or scout count before any network
    /// call, and only after the server accepts the scout does it deduct scouts, hide the action
    /// panel and draw the march.
    /// </summary>
    private async void OnNodeScoutCityClicked()
    {
        // Only player cities can be scouted; any other node type, or no selection, returns without
        // showing an error.
        if (_activeSelectedNode == null || _activeSelectedNode.NodeType != WorldNodeType.PlayerCity) return;

        var myId = NetworkClient.Instance.PlayerId;
        // A node counts as the player's own city when it lies within 14 units of PlayerCityCoord
        // on both axes. For example, with the city at (100, 100), a node at (105, 88) gives
        // differences 5 and 12, both under 15, so it is treated as the player's own city.
        bool isMyCoord = Math.Abs(_activeSelectedNode.WorldX - (int)PlayerCityCoord.X) < 15 &&
                         Math.Abs(_activeSelectedNode.WorldY - (int)PlayerCityCoord.Y) < 15;

        // The own-city test passes on any one of three conditions: the special id, a matching
        // owner id (checked only once a player id above zero is known), or the coordinate
        // proximity above.
        if (_activeSelectedNode.Id == 99999 || (myId > 0 && _activeSelectedNode.OwnerPlayerId == myId) || isMyCoord)
        {
            ShowNodeActionError("You cannot scout your own city!");
            return;
        }

        // Without a slider the count defaults to 1. The slider value is truncated to an int.
        int scoutCount = _pvpScoutSlider != null ? (int)_pvpScoutSlider.Value : 1;

        // An empty scout pool is reported before an oversized request, so a player with zero
        // scouts sees the "train scouts" hint rather than "not enough".
        if (ScoutsCount <= 0 || scoutCount <= 0)
        {
            ShowNodeActionError("You have no Scouts available in your city! Train Scouts at the Barracks first.");
            return;
        }
        if (scoutCount > ScoutsCount)
        {
            ShowNodeActionError("Not enough Scouts available in your city!");
            return;
        }

        // The selected node is captured before the await so the later visual targets the node that
        // was actually scouted, even if the selection changes while the request is in flight.
        var node = _activeSelectedNode;
        var response = await NetworkClient.Instance.ScoutCityAsync(node.Id, scoutCount);
        if (!response.Success)
        {
            ShowNodeActionError(response.Message);
            return;
        }

        // Scouts are subtracted directly here, not through DeductLocalTroops, so AvailableTroops
        // is left unchanged. The result is clamped at zero.
        ScoutsCount = Math.Max(0, ScoutsCount - scoutCount);

        Log($"🕵️ {response.Message}");
        if (_nodeActionErrorLabel != null) _nodeActionErrorLabel.Visible = false;
        _nodeActionPanel.Visible = false;

        Vector2 startPos = PlayerCityCoord;
        Vector2 targetPos = new Vector2(node.WorldX, node.WorldY);

        _marchController?.LaunchMarchVisual(startPos, targetPos, (int)TroopType.Scouts, scoutCount, MarchType.Scout, node.Name, false, null);
        UpdateUI();
    }

    /// <summary>
    /// Starts a rally against the selected node. It validates the troops locally against the
    /// castle-level cap and city stock, then calls CreateRallyAsync and deducts troops only if the
    /// server reports success.
    /// </summary>
    private async void OnNodeRallyClicked()
    {
        if (_activeSelectedNode == null) return;

        // The own-city guard applies only to player-city targets and uses the same id, owner and
        // 15-unit proximity rules as scouting.
        if (_activeSelectedNode.NodeType == WorldNodeType.PlayerCity)
        {
            var myIdRally = NetworkClient.Instance.PlayerId;
            bool isSelfRally = Math.Abs(_activeSelectedNode.WorldX - (int)PlayerCityCoord.X) < 15 &&
                               Math.Abs(_activeSelectedNode.WorldY - (int)PlayerCityCoord.Y) < 15;
            if (_activeSelectedNode.Id == 99999 || (myIdRally > 0 && _activeSelectedNode.OwnerPlayerId == myIdRally) || isSelfRally)
            {
                Log("⚠️ You cannot launch a rally against your own city!");
                _nodeActionPanel.Visible = false;
                return;
            }
        }

        // A missing troop-type option defaults to 99. The value 99 selects the mixed-breakdown
        // path; any other id is cast straight to a TroopType.
        int targetTroopType = _nodeTroopTypeOption != null ? _nodeTroopTypeOption.GetItemId(_nodeTroopTypeOption.Selected) : 99;

        // The rally cap comes from the first slot holding a Castle, or level 1 if none is found.
        // Unlike DispatchMarchOnNode, no hero bonus is added here.
        int castleLevelVal = _slots.Find(s => s.BuildingData?.Type == BuildingType.Castle)?.BuildingData?.Level ?? 1;
        int maxMarchCapacity = GameConstants.GetMaxMarchCapacity(castleLevelVal);

        if (targetTroopType == 99)
        {
            var troopBreakdown = new Dictionary<TroopType, int>();
            // Sliders at zero are left out, so the breakdown holds only the troop types actually
            // being sent.
            foreach (var kv in _troopBreakdownSliders)
            {
                var t = kv.Key;
                int cnt = (int)kv.Value.Value;
                if (cnt > 0) troopBreakdown[t] = cnt;
            }

            // Checks run in this order: a minimum of 20 total, then the castle cap, then the
            // per-type stock. The first failure logs a message and returns with the panel still
            // open.
            int totalDeploy = troopBreakdown.Values.Sum();
            if (totalDeploy < 20)
            {
                Log("Minimum 20 total troops required to initiate a rally.");
                return;
            }

            if (totalDeploy > maxMarchCapacity)
            {
                Log($"Your Castle (Level {castleLevelVal}) can only deploy up to {maxMarchCapacity:N0} total troops per rally.");
                return;
            }

            foreach (var kv in troopBreakdown)
            {
                var t = kv.Key;
                int cnt = kv.Value;
                if (GetAvailableTroopCount(t) < cnt)
                {
                    Log($"Not enough {GameConstants.GetTroopDisplayName(t)} available in city!");
                    return;
                }
            }

            // The type with the largest count becomes the rally's headline troop type. For
            // {Knights: 30, Bowmen: 50} that is Bowmen. The 20-troop minimum guarantees the
            // breakdown is not empty at this point.
            var dominantTroopRally = troopBreakdown.OrderByDescending(kv => kv.Value).FirstOrDefault().Key;

            var rallyResponse = await NetworkClient.Instance.CreateRallyAsync(_activeSelectedNode.Id, totalDeploy, troopType: dominantTroopRally, troopBreakdown: troopBreakdown);
            Log(rallyResponse.Message);

            // Troops are deducted only after the server accepts the rally, so a failed request
            // leaves the local counts untouched.
            if (rallyResponse.Success)
            {
                foreach (var kv in troopBreakdown)
                {
                    DeductLocalTroops(kv.Key, kv.Value);
                }
                UpdateUI();
            }
            // The panel closes after any server reply, success or failure, because the message has
            // already been logged.
            _nodeActionPanel.Visible = false;
        }
        else
        {
            // In single-type mode the minimum of 20 is checked before stock, so a request of 10
            // reports the minimum even when stock is lower.
            var selectedTroop = (TroopType)targetTroopType;
            int availableCount = GetAvailableTroopCount(selectedTroop);
            int deployCount = (int)_nodeTroopSlider.Value;

            string troopName = GameConstants.GetTroopDisplayName(selectedTroop);
            if (deployCount < 20)
            {
                Log($"Minimum 20 {troopName} required to initiate a rally.");
                return;
            }
            if (availableCount < deployCount)
            {
                Log($"Not enough {troopName} available!");
                return;
            }

            if (deployCount > maxMarchCapacity)
            {
                Log($"Your Castle (Level {castleLevelVal}) can only deploy up to {maxMarchCapacity:N0} troops per rally.");
                return;
            }

            var breakdown = new Dictionary<TroopType, int> { { selectedTroop, deployCount } };
            var rallyResponse = await NetworkClient.Instance.CreateRallyAsync(_activeSelectedNode.Id, deployCount, troopType: selectedTroop, troopBreakdown: breakdown);
            Log(rallyResponse.Message);

            if (rallyResponse.Success)
            {
                DeductLocalTroops(selectedTroop, deployCount);
                UpdateUI();
            }
            _nodeActionPanel.Visible = false;
        }
    }

    /// <summary>
    /// Reports an error both to the log and, when the label exists, inline on the node action
    /// panel. Success paths hide that label again.
    /// </summary>
    private void ShowNodeActionError(string msg)
    {
        Log("⚠️ " + msg);
        if (_nodeActionErrorLabel != null)
        {
            _nodeActionErrorLabel.Text = "⚠️ " + msg;
            _nodeActionErrorLabel.Visible = true;
        }
    }

    /// <summary>
    /// Sends an expedition of the given MarchType to a world node. It resolves the hero-boosted
    /// march cap and builds the troop breakdown, then routes to the camp attack or the general
    /// march endpoint. On success it deducts troops, draws the march and reloads the hero roster.
    /// </summary>
    private async void DispatchMarchOnNode(WorldNodeDto node, MarchType type)
    {
        int targetTroopType = _nodeTroopTypeOption != null ? _nodeTroopTypeOption.GetItemId(_nodeTroopTypeOption.Selected) : 99;

        int castleLevelVal = _slots.Find(s => s.BuildingData?.Type == BuildingType.Castle)?.BuildingData?.Level ?? 1;
        int maxMarchCap = GameConstants.GetMaxMarchCapacity(castleLevelVal);

        // Selected hero ids are matched against the owned roster ignoring case. A hero adds to the
        // cap only if it is owned and has a definition, and its stats are computed from its own
        // level and stars.
        var selectedHeroes = _marchHeroPicker?.GetSelectedHeroIds() ?? new List<string>();
        int heroBonus = 0;
        if (selectedHeroes.Count > 0 && HeroState.Instance?.CurrentRoster != null)
        {
            // ToDictionary throws if the roster holds two ids that differ only by case.
            var ownedLookup = HeroState.Instance.CurrentRoster.OwnedHeroes.ToDictionary(h => h.Id, h => h, StringComparer.OrdinalIgnoreCase);
            var heroStatsList = new List<HeroStats>();
            foreach (var id in selectedHeroes)
            {
                if (ownedLookup.TryGetValue(id, out var entry))
                {
                    var def = HeroDefinitionLoader.GetHero(id);
                    if (def != null)
                    {
                        var stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, entry.Level, entry.Stars);
                        heroStatsList.Add(stats);
                    }
                }
            }
            heroBonus = HeroStatCalculator.CalculateMarchCapacityBonus(heroStatsList);
        }
        // The effective cap is the castle-level cap plus the hero bonus. For example, a castle cap
        // of 5,000 plus a hero bonus of 500 allows 5,500 troops.
        int maxMarchCapacity = maxMarchCap + heroBonus;

        Dictionary<TroopType, int> troopBreakdown;
        int totalDeploy;
        TroopType dominantTroop;

        if (targetTroopType == 99)
        {
            troopBreakdown = new Dictionary<TroopType, int>();
            foreach (var kv in _troopBreakdownSliders)
            {
                var t = kv.Key;
                int cnt = (int)kv.Value.Value;
                if (cnt > 0) troopBreakdown[t] = cnt;
            }

            totalDeploy = troopBreakdown.Values.Sum();
            if (totalDeploy < 20)
            {
                ShowNodeActionError("You need at least 20 total troops to dispatch an expedition!");
                return;
            }

            if (totalDeploy > maxMarchCapacity)
            {
                ShowNodeActionError($"Your Castle (Level {castleLevelVal}) can only deploy up to {maxMarchCapacity:N0} troops per march.");
                return;
            }

            foreach (var kv in troopBreakdown)
            {
                var t = kv.Key;
                int cnt = kv.Value;
                if (GetAvailableTroopCount(t) < cnt)
                {
                    ShowNodeActionError($"Not enough {GameConstants.GetTroopDisplayName(t)} available in city!");
                    return;
                }
            }

            // The dominant type picks the march's visual and is sent to LaunchMarchAsync. Ties go
            // to whichever tied type the dictionary enumerates first.
            dominantTroop = troopBreakdown.OrderByDescending(kv => kv.Value).FirstOrDefault().Key;
        }
        else
        {
            var selectedTroop = (TroopType)targetTroopType;
            int availableCount = GetAvailableTroopCount(selectedTroop);
            int deployCount = (int)_nodeTroopSlider.Value;

            string troopName = GameConstants.GetTroopDisplayName(selectedTroop);
            // Stock below 20 or a deploy below 20 both produce the same minimum message, and that
            // check runs before the stock-versus-deploy check.
            if (availableCount < 20 || deployCount < 20)
            {
                ShowNodeActionError($"You need at least 20 {troopName} to dispatch an expedition!");
                return;
            }
            if (availableCount < deployCount)
            {
                ShowNodeActionError($"Not enough {troopName} available in city!");
                return;
            }

            if (deployCount > maxMarchCapacity)
            {
                ShowNodeActionError($"Your Castle (Level {castleLevelVal}) can only deploy up to {maxMarchCapacity:N0} troops per march.");
                return;
            }

            troopBreakdown = new Dictionary<TroopType, int> { { selectedTroop, deployCount } };
            totalDeploy = deployCount;
            dominantTroop = selectedTroop;
        }

        bool success;
        string message;

        // Only Attack marches on camps use the camp endpoint. Any other march type against a camp
        // is refused further down.
        if (type == MarchType.Attack && IsCampWorldNode(node))
        {
            // The request id is kept across failed attempts on the same camp, so a retry resends
            // it. A new id is made when the target changes, the field is empty, or an attack
            // succeeds.
            if (_pendingCampAttackRequestId == Guid.Empty || _pendingCampAttackTargetId != node.Id)
            {
                _pendingCampAttackRequestId = Guid.NewGuid();
                _pendingCampAttackTargetId = node.Id;
            }

            var campResult = await NetworkClient.Instance.AttackCampAsync(node.Id, troopBreakdown, selectedHeroes, _pendingCampAttackRequestId);
            bool campSuccess = campResult.Success;
            string campMessage = campResult.Message;
            if (!campSuccess)
            {
                // A vanished camp is recognised either by the error code or by the message text.
                // It is then removed via HandleCampGone and the panel is closed instead of showing
                // a plain error.
                if (string.Equals(campResult.ErrorCode, "camp_gone", StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(campMessage) && campMessage.Contains("camp has been cleared", StringComparison.OrdinalIgnoreCase)))
                {
                    campMessage = "This camp has been cleared. Refreshing map...";
                    HandleCampGone(node.Id);
                    ShowNodeActionError(campMessage);
                    _nodeActionPanel.Visible = false;
                    return;
                }
            }

            // A success records the camp name, heroes and troops as copies, so later edits to the
            // caller's lists don't change what was stored.
            if (campSuccess)
            {
                _pendingCampAttackRequestId = Guid.NewGuid();
                _lastDispatchedCampName = !string.IsNullOrEmpty(node.CampDisplayName) ? node.CampDisplayName : node.Name;
                _lastDispatchedHeroIds = selectedHeroes != null ? new List<string>(selectedHeroes) : new List<string>();
                _lastDispatchedTroops = new Dictionary<TroopType, int>(troopBreakdown);
            }
            success = campSuccess;
            message = campMessage;
        }
        else if (IsCampWorldNode(node))
        {
            ShowNodeActionError("Camp targets must be attacked using the Camp Attack screen.");
            return;
        }
        else
        {
            // Non-camp targets go through LaunchMarchAsync with the full breakdown and the chosen
            // heroes.
            var response = await NetworkClient.Instance.LaunchMarchAsync(node.Id, totalDeploy, type, dominantTroop, troopBreakdown, selectedHeroes);
            success = response.Success;
            message = response.Message;
        }

        if (!success)
        {
            ShowNodeActionError(message);
            return;
        }

        Log(message);
        if (_nodeActionErrorLabel != null) _nodeActionErrorLabel.Visible = false;
        // Only Attack marches close the panel on success; other march types leave it open.
        if (type == MarchType.Attack) _nodeActionPanel.Visible = false;

        // Every type in the breakdown is deducted locally, and the same total is taken off
        // AvailableTroops once per type.
        foreach (var kv in troopBreakdown)
        {
            DeductLocalTroops(kv.Key, kv.Value);
        }

        Vector2 startPos = PlayerCityCoord;
        Vector2 targetPos = new Vector2(node.WorldX, node.WorldY);

        string targetCampNameFull = !string.IsNullOrEmpty(node.CampDisplayName) ? node.CampDisplayName : node.Name;
        // The visual starts at the player's city and uses the camp display name when it has one,
        // otherwise the node name.
        _marchController.LaunchMarchVisual(startPos, targetPos, (int)dominantTroop, totalDeploy, type, targetCampNameFull, IsCampWorldNode(node), selectedHeroes);
        UpdateUI();

        // Refresh hero roster after dispatch
        if (HeroState.Instance != null)
        {
            // The roster is fetched after the march is drawn. A null result keeps the current
            // roster.
            var roster = await NetworkClient.Instance.GetHeroRosterAsync();
            if (roster != null)
            {
                HeroState.Instance.UpdateRoster(roster);
            }
        }
    }

    /// <summary>
    /// Troops of one type in the city: the count from the last state sync, less what was sent out
    /// since.
    /// </summary>
    public int GetAvailableTroopCount(TroopType type)
    {
        // Types outside the six listed count as zero, so a breakdown containing such a type with a
        // positive count fails every availability check.
        return type switch
        {
            TroopType.Knights => KnightsCount,
            TroopType.Spearmen => SpearmenCount,
            TroopType.Cavalry => CavalryCount,
            TroopType.Bowmen => BowmenCount,
            TroopType.Mages => MagesCount,
            TroopType.Scout => ScoutsCount,
            _ => 0,
        };
    }

    /// <summary>
    /// Lowers the matching per-type count, and AvailableTroops in every case, clamping each at
    /// zero. A type not in the switch reduces only AvailableTroops.
    /// </summary>
    private void DeductLocalTroops(TroopType type, int count)
    {
        switch (type)
        {
            case TroopType.Knights: KnightsCount = Math.Max(0, KnightsCount - count); break;
            case TroopType.Spearmen: SpearmenCount = Math.Max(0, SpearmenCount - count); break;
            case TroopType.Cavalry: CavalryCount = Math.Max(0, CavalryCount - count); break;
            case TroopType.Bowmen: BowmenCount = Math.Max(0, BowmenCount - count); break;
            case TroopType.Mages: MagesCount = Math.Max(0, MagesCount - count); break;
        }
        AvailableTroops = Math.Max(0, AvailableTroops - count);
    }

    /// <summary>
    /// Runs an attack for the camp attack screen and returns a success flag and message for that
    /// screen to show, instead of writing to the node action panel. The caller supplies the request
    /// id.
    /// </summary>
    public async Task<(bool Success, string Message)> ExecuteAttackFromCampModalAsync(WorldNodeDto node, Dictionary<TroopType, int> troopBreakdown, List<string> selectedHeroes, Guid requestId, int? presetIndex = null)
    {
        if (node == null || NetworkClient.Instance == null)
            return (false, "Invalid target.");

        bool isCampTarg = IsCampWorldNode(node);
        // The own-city refusal is skipped for camp nodes and relies on IsMyPlayerCityNode rather
        // than the proximity test.
        if (!isCampTarg && node.NodeType == WorldNodeType.PlayerCity && IsMyPlayerCityNode(node))
            return (false, "You cannot attack your own city!");

        // Only the 20-troop minimum and the per-type stock are checked here; no march cap is
        // applied in this method.
        int totalDeploy = troopBreakdown.Values.Sum();
        if (totalDeploy < 20)
            return (false, "You need at least 20 total troops to dispatch a march.");

        foreach (var kv in troopBreakdown)
        {
            var t = kv.Key;
            int cnt = kv.Value;
            if (GetAvailableTroopCount(t) < cnt)
                return (false, $"Not enough {GameConstants.GetTroopDisplayName(t)} available in city!");
        }

        var dominantTroop = troopBreakdown.OrderByDescending(kv => kv.Value).FirstOrDefault().Key;

        bool success;
        string message;

        if (isCampTarg)
        {
            var campResult = await NetworkClient.Instance.AttackCampAsync(node.Id, troopBreakdown, selectedHeroes, requestId);
            success = campResult.Success;
            message = campResult.Message;
            // A vanished camp only returns a refresh message here; HandleCampGone is not called
            // and the stored last-dispatch data is left unchanged.
            if (!success)
            {
                if (string.Equals(campResult.ErrorCode, "camp_gone", StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(message) && message.Contains("camp has been cleared", StringComparison.OrdinalIgnoreCase)))
                {
                    return (false, "This camp has been cleared. Refreshing map...");
                }
            }

            if (success)
            {
                _lastDispatchedCampName = !string.IsNullOrEmpty(node.CampDisplayName) ? node.CampDisplayName : node.Name;
                _lastDispatchedHeroIds = selectedHeroes != null ? new List<string>(selectedHeroes) : new List<string>();
                _lastDispatchedTroops = new Dictionary<TroopType, int>(troopBreakdown);
            }
        }
        else if (node.NodeType == WorldNodeType.PlayerCity || node.NodeType == WorldNodeType.ResourceNode || node.NodeType == WorldNodeType.DarkCitadel)
        {
            // Player cities, resource nodes and the Dark Citadel take the general march endpoint,
            // which is the only call that receives presetIndex.
            var response = await NetworkClient.Instance.LaunchMarchAsync(node.Id, totalDeploy, MarchType.Attack, dominantTroop, troopBreakdown, selectedHeroes, presetIndex);
            success = response.Success;
            message = response.Message;
        }
        else
        {
            // Any other non-camp node type is refused without a network call.
            return (false, "Invalid target type for attack.");
        }

        // Failures are logged with a warning prefix and returned with nothing deducted.
        if (!success)
        {
            Log($"⚠️ {message}");
            return (false, message);
        }

        Log(message);

        // The same deduct, draw, refresh-UI and roster-reload sequence as DispatchMarchOnNode
        // follows a success, except the march controller may be null here.
        foreach (var kv in troopBreakdown)
        {
            DeductLocalTroops(kv.Key, kv.Value);
        }

        Vector2 startPos = PlayerCityCoord;
        Vector2 targetPos = new Vector2(node.WorldX, node.WorldY);

        string targetCampNameFull = !string.IsNullOrEmpty(node.CampDisplayName) ? node.CampDisplayName : node.Name;
        _marchController?.LaunchMarchVisual(startPos, targetPos, (int)dominantTroop, totalDeploy, MarchType.Attack, targetCampNameFull, IsCampWorldNode(node), selectedHeroes);
        UpdateUI();

        if (HeroState.Instance != null)
        {
            var roster = await NetworkClient.Instance.GetHeroRosterAsync();
            if (roster != null)
            {
                HeroState.Instance.UpdateRoster(roster);
            }
        }
        return (true, message);
    }

    /// <summary>
    /// Starts a rally for the camp screen. It returns the server's own success flag and message, so
    /// a server failure comes back unchanged.
    /// </summary>
    public async Task<(bool Success, string Message)> ExecuteRallyFromCampModalAsync(WorldNodeDto node, Dictionary<TroopType, int> troopBreakdown)
    {
        if (node == null || NetworkClient.Instance == null)
            return (false, "Invalid target.");

        // Only the owner check is applied; there is no castle or hero march cap on this path.
        if (node.NodeType == WorldNodeType.PlayerCity && IsMyPlayerCityNode(node))
            return (false, "You cannot launch a rally against your own city!");

        // Reusing the 20-troop minimum also guarantees that the dominant-type lookup below sees a
        // non-empty breakdown.
        int troopsCount = troopBreakdown.Values.Sum();
        if (troopsCount < 20)
            return (false, "Minimum 20 total troops required to initiate a rally.");

        foreach (var kv in troopBreakdown)
        {
            var t = kv.Key;
            int cnt = kv.Value;
            if (GetAvailableTroopCount(t) < cnt)
                return (false, $"Not enough {GameConstants.GetTroopDisplayName(t)} available in city!");
        }

        var dominantRallyTroop = troopBreakdown.OrderByDescending(kv => kv.Value).FirstOrDefault().Key;

        var rallyResponse = await NetworkClient.Instance.CreateRallyAsync(node.Id, troopsCount, troopType: dominantRallyTroop, troopBreakdown: troopBreakdown);
        Log(rallyResponse.Message);

        // Troops are deducted and the UI refreshed only when the server creates the rally.
        if (rallyResponse.Success)
        {
            foreach (var kv in troopBreakdown)
            {
                DeductLocalTroops(kv.Key, kv.Value);
            }
            UpdateUI();
        }

        return (rallyResponse.Success, rallyResponse.Message);
    }
}
