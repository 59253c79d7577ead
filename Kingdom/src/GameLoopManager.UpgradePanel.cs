/*
 * Drives the building panel of the game loop. RefreshPanel rebuilds the title, cost text and
 * button states from the selected slot's BuildingData, the last received game state and the
 * player's resource and scout fields. The click handlers send requests through
 * NetworkClient.Instance. On success they update local stock and building timers at once, then
 * call RefreshPanel and UpdateUI so the panel matches. The admin instant modes take their own
 * paths, which fetch a fresh game state instead of deducting resources locally. The move button
 * hands the selected slot to a placement mode through _movingSlot.
 */
using Godot;
using Kingdom.Shared;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using Kingdom.Shared.Alliances;

/// <summary>
/// Main scene manager for the game loop. Handles UI interactions, timers, and network communication.
/// </summary>
public partial class GameLoopManager : Node
{
    /// <summary>True while the building panel is open on this slot.</summary>
    public bool IsBuildingMenuOpenFor(BuildingSlot slot)
        => slot != null && _selectedSlot == slot && _upgradePanel != null && _upgradePanel.Visible;

    /// <summary>
    /// Recomputes everything shown in the panel for _selectedSlot. The action handlers below call
    /// it again after each successful request. Nothing happens while no slot is selected.
    /// </summary>
    private void RefreshPanel()
    {
        if (_selectedSlot == null) return;

        var b = _selectedSlot.BuildingData;
        // A Barracks above level 0 gets a taller panel (370 instead of 270) to make room for its
        // two scout buttons.
        if (_upgradePanel != null)
            _upgradePanel.Size = new Vector2(480, b.Type == BuildingType.Barracks && b.Level > 0 ? 370 : 270);

        string displayName = GameConstants.GetBuildingDisplayName(b.Type);
        // A number is added only when the player owns more than one building of this type and this
        // one has a positive id. The index is 1 plus the count of same-type buildings with a
        // smaller id. For example, with farms of ids 4, 9 and 12, the farm with id 9 becomes "#2".
        if (_lastGameState?.Buildings?.Count(x => x.Type == b.Type) > 1 && b.Id > 0)
        {
            int slotIndex = 1 + _lastGameState.Buildings.Count(x => x.Type == b.Type && x.Id < b.Id);
            displayName = $"{displayName} #{slotIndex}";
        }

        // Level 0 means the building is still under construction. Every action button is hidden,
        // and the method returns before costs are computed, so the alliance help button stays
        // hidden even though a construction timer is running.
        if (b.Level == 0)
        {
            _panelTitle!.Text = $"{displayName} (Under construction)";
            _panelCostLabel!.Text = $"🔨 Building… ({FormatDuration(b.RemainingUpgradeSeconds)} remaining)";
            if (_upgradeBtn != null) _upgradeBtn.Visible = false;
            if (_trainBtn != null) _trainBtn.Visible = false;
            if (_trainScoutsBtn != null) _trainScoutsBtn.Visible = false;
            if (_upgradeScoutLevelBtn != null) _upgradeScoutLevelBtn.Visible = false;
            if (_moveBtn != null) _moveBtn.Visible = false;
            if (_askAllianceHelpBtn != null) _askAllianceHelpBtn.Visible = false;
            return;
        }

        if (_upgradeBtn != null) _upgradeBtn.Visible = true;
        // Every building except the Castle can be moved.
        if (_moveBtn != null) _moveBtn.Visible = b.Type != BuildingType.Castle;
        _panelTitle!.Text = $"{displayName} (Level {b.Level})";
        int nextLevel = b.Level + 1;
        // The costs are for the next level. Wood, food and stone are always listed, even when they
        // are zero. Iron and gold are listed only when they are positive.
        var (foodCost, woodCost, stoneCost, ironCost, goldCost, requiredSecs) = GameConstants.GetUpgradeCost(b.Type, nextLevel);
        var costParts = new List<string>
        {
            $"🪵 {FormatMetric(woodCost)}",
            $"🌾 {FormatMetric(foodCost)}",
            $"🪨 {FormatMetric(stoneCost)}",
        };
        if (ironCost > 0) costParts.Add($"⛏️ {FormatMetric(ironCost)}");
        if (goldCost > 0) costParts.Add($"🪙 {FormatMetric(goldCost)}");

        string blockReason = "";
        bool canUpgradeTier = true;
        // The Castle level is the highest Castle level in the last game state. It defaults to 1
        // when there is no state or no Castle, and is then raised to
        // GetHighestPlayerBuildingLevel's value, so whichever source is further ahead wins, with a
        // floor of 1.
        int castleLevel = Math.Max(1, _lastGameState?.Buildings?.Where(x => x.Type == BuildingType.Castle).Select(x => x.Level).DefaultIfEmpty(1).Max() ?? 1);
        castleLevel = Math.Max(castleLevel, GetHighestPlayerBuildingLevel(BuildingType.Castle));

        // The loop breaks at the first unmet prerequisite, so only one missing requirement is
        // shown at a time, in the order GetCastlePrerequisites returns them.
        if (b.Type == BuildingType.Castle && b.Level < GameConstants.MaxLevel)
        {
            // For Castle, check all buildings that must be upgraded first
            foreach (var (prereqType, prereqLevel) in CityBuildingRules.GetCastlePrerequisites(nextLevel))
            {
                int currentPrereqLevel = GetHighestPlayerBuildingLevel(prereqType);
                if (currentPrereqLevel < prereqLevel)
                {
                    canUpgradeTier = false;
                    string prereqName = GameConstants.GetBuildingDisplayName(prereqType);
                    blockReason = $"\n⚠️ Castle Lv. {nextLevel} requires {prereqName} Lv. {prereqLevel} (Current: Lv. {currentPrereqLevel})";
                    break;
                }
            }
        }
        else if (b.Type != BuildingType.Castle && b.Level < GameConstants.MaxLevel && b.Level >= castleLevel)
        {
            // For non-Castle buildings, check Castle level requirement
            canUpgradeTier = false;
            // A non-Castle building may not pass the Castle's level. A level 5 building with a
            // level 5 Castle is blocked with "Requires Castle Lv. 6" until the Castle reaches 6.
            blockReason = $"\n⚠️ Requires Castle Lv. {b.Level + 1} (Castle is Lv. {castleLevel}). Upgrade your Castle first.";
        }

        // The builder limit is checked only when the tier rule passes, the building is idle and it
        // is below max level. A Castle's limit comes from its own level; other buildings use
        // castleLevel. For example, with a limit of 2 and two other buildings upgrading, this one
        // is blocked.
        if (canUpgradeTier && !b.IsUpgrading && b.Level < GameConstants.MaxLevel)
        {
            int builderLimit = CityBuildingRules.GetBuilderQueueCount(b.Type == BuildingType.Castle ? b.Level : castleLevel);
            int activeUpgrades = CountActiveBuildingUpgrades();
            if (activeUpgrades >= builderLimit)
            {
                canUpgradeTier = false;
                blockReason = $"\n⚠️ All builders are busy ({activeUpgrades}/{builderLimit}).";
            }
        }

        // Stores the reason without its leading newline, or null when the upgrade is allowed.
        _lastUpgradeBlockReason = canUpgradeTier ? null : blockReason.Trim();

        _panelCostLabel!.Text =
            $"Cost: {string.Join(" | ", costParts)}\n" +
            $"Duration: {FormatDuration(requiredSecs)}" +
            blockReason;

        // Upgrade button priority: an upgrade in progress comes first, then max level, then
        // instant mode, then the normal resource check. Both instant branches enable the button
        // whatever canUpgradeTier or stock say.
        if (b.IsUpgrading)
        {
            if (IsInstantLevelingEnabled)
            {
                _upgradeBtn!.Text = "⚡ Complete Now (Instant)";
                _upgradeBtn.Disabled = false;
            }
            else
            {
                _upgradeBtn!.Text = $"Upgrading... ({b.RemainingUpgradeSeconds}s)";
                _upgradeBtn.Disabled = true;
            }
        }
        else if (b.Level >= GameConstants.MaxLevel)
        {
            _upgradeBtn!.Text = "Maximum Level (Lv. 60)";
            _upgradeBtn.Disabled = true;
            // At max level the cost label is replaced entirely, so the cost, duration and any
            // block reason are dropped.
            _panelCostLabel!.Text = "Building has achieved maximum mastery (Level 60).";
        }
        else if (IsInstantLevelingEnabled)
        {
            _upgradeBtn!.Text = $"⚡ Instant Level-Up (Lv. {b.Level + 1})";
            _upgradeBtn.Disabled = false;
        }
        else
        {
            _upgradeBtn!.Text = $"Upgrade to Lv. {b.Level + 1}";
            // With infinite resources the stock check is skipped. Otherwise each of the five costs
            // must be covered, and the button also stays disabled while a tier or builder rule
            // blocks it.
            bool hasMat = IsInfiniteResourcesEnabled ||
                          (Wood >= woodCost && Food >= foodCost && Stone >= stoneCost && Iron >= ironCost && Gold >= goldCost);
            _upgradeBtn.Disabled = !hasMat || !canUpgradeTier;
        }

        // The troop type comes from the building type. The batch size comes from the building
        // level, and the food cost and duration are per batch of that size.
        if (GameConstants.IsTrainingBuilding(b.Type) && b.Level > 0)
        {
            _trainBtn!.Visible = true;

            var targetTroop = GameConstants.GetTroopTypeForBuilding(b.Type);
            string troopName = GameConstants.GetTroopDisplayName(targetTroop);
            int baseCap = GameConstants.GetTrainingCapacity(b.Level);
            int trainFoodCost = GameConstants.GetTrainingFoodCost(b.Level, baseCap, targetTroop);
            int seconds = GameConstants.GetTrainingDurationSeconds(b.Level, baseCap, targetTroop);

            if (b.IsTraining)
            {
                string activeName = GameConstants.GetTroopDisplayName(b.TrainingTroopType ?? targetTroop);
                // A scout batch is never offered instant completion on the main train button; only
                // the scout button below offers it. The label falls back to the building's own
                // troop when TrainingTroopType is null.
                if (IsInstantTrainingEnabled && b.TrainingTroopType != TroopType.Scout)
                {
                    _trainBtn.Text = $"⚡ Instant Recruit ({b.TrainingUnits} {activeName})";
                    _trainBtn.Disabled = false;
                }
                else
                {
                    _trainBtn.Text = $"Training {b.TrainingUnits} {activeName} ({b.RemainingTrainingSeconds}s)";
                    _trainBtn.Disabled = true;
                }
            }
            else
            {
                if (IsInstantTrainingEnabled)
                {
                    _trainBtn.Text = $"⚡ Instant Train ({baseCap} {troopName})";
                    _trainBtn.Disabled = false;
                }
                else
                {
                    _trainBtn.Text = $"Train {baseCap} {troopName} ({trainFoodCost} Food, {seconds}s)";
                    // The button is disabled only when resources are finite and food is below the
                    // batch cost.
                    _trainBtn.Disabled = !IsInfiniteResourcesEnabled && Food < trainFoodCost;
                }
            }

            if (b.Type == BuildingType.Barracks)
            {
                if (_trainScoutsBtn != null)
                {
                    _trainScoutsBtn.Visible = true;
                    _trainScoutsBtn.TooltipText = "Gathers intel on enemies. Cannot fight.";
                    int sFood = GameConstants.GetTrainingFoodCost(b.Level, baseCap, TroopType.Scout);
                    int sSecs = GameConstants.GetTrainingDurationSeconds(b.Level, baseCap, TroopType.Scout);
                    // Three states: scouts are training here, another batch occupies the
                    // building's training timer (shown as Busy), or the building is idle. The
                    // scout cost uses the same batch size as regular troops.
                    if (b.IsTraining && b.TrainingTroopType == TroopType.Scout)
                    {
                        if (IsInstantTrainingEnabled)
                        {
                            _trainScoutsBtn.Text = $"⚡ Instant Recruit ({b.TrainingUnits} Scouts)";
                            _trainScoutsBtn.Disabled = false;
                        }
                        else
                        {
                            _trainScoutsBtn.Text = $"🕵️ Training {b.TrainingUnits} Scouts ({b.RemainingTrainingSeconds}s)";
                            _trainScoutsBtn.Disabled = true;
                        }
                    }
                    else if (b.IsTraining)
                    {
                        _trainScoutsBtn.Text = $"🕵️ Train {baseCap} Scouts ({sFood} Food, {sSecs}s) [Busy]";
                        _trainScoutsBtn.Disabled = true;
                    }
                    else
                    {
                        if (IsInstantTrainingEnabled)
                        {
                            _trainScoutsBtn.Text = $"⚡ Instant Train {baseCap} Scouts (Have: {ScoutsCount:N0})";
                            _trainScoutsBtn.Disabled = false;
                        }
                        else
                        {
                            _trainScoutsBtn.Text = $"🕵️ Train {baseCap} Scouts ({sFood} Food, {sSecs}s · Have: {ScoutsCount:N0})";
                            _trainScoutsBtn.Disabled = !IsInfiniteResourcesEnabled && Food < sFood;
                        }
                    }
                }
                if (_upgradeScoutLevelBtn != null)
                {
                    _upgradeScoutLevelBtn.Visible = true;
                    // The tooltip shows the multiplier for the current scout level against a fixed
                    // maximum of 10.
                    double scoutMult = GameConstants.GetScoutLevelMultiplier(ScoutLevel);
                    _upgradeScoutLevelBtn.TooltipText = $"Gathers intel on enemies. Cannot fight.\nCurrent Scout Level: {ScoutLevel}/10 ({scoutMult:0.00}x strength multiplier)";
                    // Max level and a running scout upgrade both disable the button. The running
                    // case shows the remaining seconds.
                    if (ScoutLevel >= GameConstants.MaxScoutLevel)
                    {
                        _upgradeScoutLevelBtn.Text = $"🕵️ Scout Level {ScoutLevel} (MAX · {scoutMult:0.00}x)";
                        _upgradeScoutLevelBtn.Disabled = true;
                    }
                    else if (IsScoutUpgrading)
                    {
                        _upgradeScoutLevelBtn.Text = $"🕵️ Upgrading Scouts to Lv.{ScoutLevel + 1} ({RemainingScoutUpgradeSeconds}s)";
                        _upgradeScoutLevelBtn.Disabled = true;
                    }
                    else
                    {
                        var cost = GameConstants.GetScoutUpgradeCost(ScoutLevel);
                        // Gold is charged only from level 4 (GameConstants.GetScoutUpgradeCost).
                        string goldText = cost.gold > 0 ? $"/{cost.gold}G" : "";
                        _upgradeScoutLevelBtn.Text = $"🕵️ Upgrade Scouts Lv.{ScoutLevel}→{ScoutLevel + 1} ({cost.food}F/{cost.wood}W/{cost.stone}S{goldText}, {cost.seconds}s)";
                        // All four costs are compared. When the gold cost is 0, the gold test
                        // always passes.
                        _upgradeScoutLevelBtn.Disabled = !IsInfiniteResourcesEnabled &&
                            (Food < cost.food || Wood < cost.wood || Stone < cost.stone || Gold < cost.gold);
                    }
                }
            }
            else
            {
                // Training buildings other than the Barracks hide both scout buttons.
                if (_trainScoutsBtn != null) _trainScoutsBtn.Visible = false;
                if (_upgradeScoutLevelBtn != null) _upgradeScoutLevelBtn.Visible = false;
            }
        }
        else
        {
            _trainBtn!.Visible = false;
            if (_trainScoutsBtn != null) _trainScoutsBtn.Visible = false;
            if (_upgradeScoutLevelBtn != null) _upgradeScoutLevelBtn.Visible = false;
        }

        // Alliance Help Request button for active timers
        if (_askAllianceHelpBtn != null)
        {
            // The help button appears only when the player has alliance details and some timer is
            // running. A scout upgrade counts only while the Barracks is selected. The label picks
            // upgrade, then training, then scouts, in the same order as
            // OnAskAllianceHelpForBuildingClicked.
            bool inAlliance = NetworkClient.Instance?.MyAllianceDetail != null;
            bool hasTimer = b.IsUpgrading || b.IsTraining ||
                            (b.Type == BuildingType.Barracks && IsScoutUpgrading);
            
            _askAllianceHelpBtn.Visible = inAlliance && hasTimer;
            if (_askAllianceHelpBtn.Visible)
            {
                string helpCategory = b.IsUpgrading ? $"Upgrade {b.Type}" :
                                      b.IsTraining ? $"Train {b.Type}" : "Upgrade Scouts";
                _askAllianceHelpBtn.Text = $"🤝 Ask Alliance Help ({helpCategory})";
            }
        }
    }

    /// <summary>
    /// Maps the active timer to a request type in the same priority as the panel label. The method
    /// returns without a request when no timer is running.
    /// </summary>
    private async void OnAskAllianceHelpForBuildingClicked()
    {
        if (_selectedSlot == null || NetworkClient.Instance == null) return;
        var b = _selectedSlot.BuildingData;

        string requestType;
        if (b.IsUpgrading)
            requestType = "BuildingUpgrade";
        else if (b.IsTraining)
            requestType = "TroopTraining";
        else if (b.Type == BuildingType.Barracks && IsScoutUpgrading)
            requestType = "ScoutUpgrade";
        else
            return; // No active timer to request help for

        Log($"🤝 Requesting Alliance Help for {b.Type}...");
        // A scout upgrade belongs to the player rather than to a building, so it sends a timer id
        // of 0. The other types send the building id. The reply message is logged whether or not
        // the request succeeded.
        var response = await NetworkClient.Instance.RequestAllianceTimerHelpAsync(
            requestType,
            timerId: requestType == "ScoutUpgrade" ? 0 : b.Id
        );

        Log(response.Message);
    }

    /// <summary>Counts buildings that are currently upgrading, keyed by building id.</summary>
    private int CountActiveBuildingUpgrades()
    {
        // Merges two sources keyed by building id. Each building is counted once, even when it
        // appears in both the game state and the slots. Slot data is written second and overrides
        // the state, so an upgrade started locally with StartUpgrade counts before the next state
        // arrives. Slots with id 0 or no data are skipped.
        var isUpgradingById = new Dictionary<int, bool>();
        if (_lastGameState?.Buildings != null)
        {
            foreach (var dto in _lastGameState.Buildings)
                isUpgradingById[dto.Id] = dto.IsUpgrading;
        }

        if (_slots != null)
        {
            foreach (var slot in _slots)
            {
                if (slot == null || slot.BuildingId == 0 || slot.BuildingData == null)
                    continue;
                isUpgradingById[slot.BuildingId] = slot.BuildingData.IsUpgrading;
            }
        }

        int n = 0;
        foreach (var active in isUpgradingById.Values)
        {
            if (active)
                n++;
        }

        return n;
    }

    /// <summary>
    /// Checks run in this order: max level, then the instant admin path, then local stock, then the
    /// server request. Resources are deducted only after the request succeeds.
    /// </summary>
    private async void OnUpgradeConfirmed()
    {
        if (_selectedSlot == null)
        {
            GD.Print("[Upgrade] ignored: no selected slot");
            return;
        }
        var b = _selectedSlot.BuildingData;
        GD.Print($"[Upgrade] click id={b.Id} type={b.Type} lvl={b.Level} upgrading={b.IsUpgrading} btnDisabled={_upgradeBtn?.Disabled}");

        if (b.Level >= GameConstants.MaxLevel)
        {
            ShowActionToast($"⚠️ {b.Type} is already at maximum level (Level 60).", isError: true);
            return;
        }

        var (foodCost, woodCost, stoneCost, ironCost, goldCost, _) =
            GameConstants.GetUpgradeCost(b.Type, b.Level + 1);

        if (IsInstantLevelingEnabled)
        {
            Log($"⚡ [Admin] Instant upgrading {b.Type} to Level {b.Level + 1}...");
            // On success the upgrade is completed locally and the panel redrawn at once. Then a
            // full state is fetched and applied through HandleStateReceived, which replaces the
            // local guess. On failure a toast shows the reply message, or a generic text when it
            // is empty.
            var instResp = await NetworkClient.Instance.AdminInstantUpgradeBuildingAsync(b.Id, b.Type);
            if (instResp.Success)
            {
                Log(instResp.Message);
                b.InstantCompleteUpgrade();
                _selectedSlot.UpdateDisplay();
                RefreshPanel();
                var refreshedState = await NetworkClient.Instance.FetchGameStateAsync();
                if (refreshedState != null)
                    HandleStateReceived(refreshedState);
            }
            else
            {
                ShowActionToast(string.IsNullOrWhiteSpace(instResp.Message) ? "Upgrade failed." : instResp.Message, isError: true);
            }
            return;
        }

        if (!IsInfiniteResourcesEnabled)
        {
            // This mirrors the button's hasMat check, so a click that reaches this point while
            // short of stock sends no request.
            if (Wood < woodCost || Food < foodCost || Stone < stoneCost || Iron < ironCost || Gold < goldCost)
            {
                ShowActionToast("Not enough resources to upgrade building!", isError: true);
                return;
            }
        }

        var response = await NetworkClient.Instance.UpgradeBuildingAsync(b.Id, b.Type);
        GD.Print($"[Upgrade] result success={response.Success} msg={response.Message}");
        if (response.Success)
        {
            Log(response.Message);
            if (!IsInfiniteResourcesEnabled)
            {
                // Deducting locally makes the displayed stock drop without waiting for a state
                // fetch. StartUpgrade marks the building as upgrading, which
                // CountActiveBuildingUpgrades then counts.
                Food -= foodCost; Wood -= woodCost; Stone -= stoneCost; Iron -= ironCost; Gold -= goldCost;
            }
            b.StartUpgrade();
            _selectedSlot.UpdateDisplay();
            RefreshPanel();
            UpdateUI();
            // The tutorial check is deferred until after this frame's panel and UI updates have
            // been applied.
            CallDeferred(nameof(TryAutoAdvanceTutorial));
        }
        else
        {
            ShowActionToast(string.IsNullOrWhiteSpace(response.Message) ? "Upgrade failed." : response.Message, isError: true);
            // On failure the panel is redrawn so the button and block reason reflect the current
            // data.
            RefreshPanel();
        }
    }

    /// <summary>
    /// The guard matches RefreshPanel's condition for showing the train button. A batch is always
    /// the level's full training capacity.
    /// </summary>
    private async void OnTrainTroopsConfirmed()
    {
        if (_selectedSlot == null) return;
        var b = _selectedSlot.BuildingData;
        if (!GameConstants.IsTrainingBuilding(b.Type) || b.Level <= 0) return;

        var targetTroop = GameConstants.GetTroopTypeForBuilding(b.Type);
        string troopName = GameConstants.GetTroopDisplayName(targetTroop);
        int baseCap = GameConstants.GetTrainingCapacity(b.Level);
        int foodCost = GameConstants.GetTrainingFoodCost(b.Level, baseCap, targetTroop);

        if (IsInstantTrainingEnabled)
        {
            Log($"⚡ [Admin] Instant training {baseCap} {troopName}...");
            var instResp = await NetworkClient.Instance.AdminInstantTrainAsync(b.Type, baseCap, targetTroop);
            Log(instResp.Message);
            if (instResp.Success)
            {
                var refreshedState = await NetworkClient.Instance.FetchGameStateAsync();
                if (refreshedState != null) HandleStateReceived(refreshedState);
                UpdateUI();
                RefreshPanel();
            }
            return;
        }

        // Food is the only cost checked and deducted for troop training. Failures here are logged,
        // not shown as toasts.
        if (!IsInfiniteResourcesEnabled && Food < foodCost)
        {
            Log("Not enough food to train " + troopName + "!");
            return;
        }

        var response = await NetworkClient.Instance.TrainTroopsAsync(b.Id, b.Type, baseCap, targetTroop);
        Log(response.Message);
        if (response.Success)
        {
            if (!IsInfiniteResourcesEnabled)
            {
                Food -= foodCost;
            }
            // After success the food is deducted locally and the building starts its training
            // timer for the batch, so RefreshPanel shows the countdown.
            b.StartTraining(baseCap, 0, targetTroop);
            _selectedSlot.UpdateDisplay();
            RefreshPanel();
            UpdateUI();
        }
    }

    /// <summary>
    /// Scouts train only in a Barracks above level 0. The batch size matches regular troops, but
    /// the food cost is computed for TroopType.Scout.
    /// </summary>
    private async void OnTrainScoutsConfirmed()
    {
        if (_selectedSlot == null) return;
        var b = _selectedSlot.BuildingData;
        if (b.Type != BuildingType.Barracks || b.Level <= 0) return;

        int baseCap = GameConstants.GetTrainingCapacity(b.Level);
        int foodCost = GameConstants.GetTrainingFoodCost(b.Level, baseCap, TroopType.Scout);

        if (IsInstantTrainingEnabled)
        {
            Log($"⚡ [Admin] Instant training {baseCap} Scouts...");
            var instResp = await NetworkClient.Instance.AdminInstantTrainAsync(b.Type, baseCap, TroopType.Scout);
            Log(instResp.Message);
            if (instResp.Success)
            {
                var refreshedState = await NetworkClient.Instance.FetchGameStateAsync();
                if (refreshedState != null) HandleStateReceived(refreshedState);
                UpdateUI();
                RefreshPanel();
            }
            return;
        }

        if (!IsInfiniteResourcesEnabled && Food < foodCost)
        {
            Log("Not enough food to train Scouts!");
            return;
        }

        // As with regular troops, food is deducted and training starts locally only after a
        // successful reply.
        var response = await NetworkClient.Instance.TrainTroopsAsync(b.Id, b.Type, baseCap, TroopType.Scout);
        Log(response.Message);
        if (response.Success)
        {
            if (!IsInfiniteResourcesEnabled)
            {
                Food -= foodCost;
            }
            b.StartTraining(baseCap, 0, TroopType.Scout);
            _selectedSlot.UpdateDisplay();
            RefreshPanel();
            UpdateUI();
        }
    }

    /// <summary>
    /// The scout level belongs to the player, not to a building. The guards repeat the button's max
    /// level and in-progress states, so a stale click is logged instead of sent.
    /// </summary>
    private async void OnUpgradeScoutLevelConfirmed()
    {
        if (ScoutLevel >= GameConstants.MaxScoutLevel)
        {
            Log("⚠️ Scouts are already at maximum level (10).");
            return;
        }
        if (IsScoutUpgrading)
        {
            Log($"⚠️ Scout level upgrade is already in progress ({RemainingScoutUpgradeSeconds}s remaining).");
            return;
        }

        var cost = GameConstants.GetScoutUpgradeCost(ScoutLevel);
        if (!IsInfiniteResourcesEnabled)
        {
            if (Food < cost.food || Wood < cost.wood || Stone < cost.stone || Gold < cost.gold)
            {
                Log("Not enough resources to upgrade Scout level!");
                return;
            }
        }

        var response = await NetworkClient.Instance.UpgradeScoutLevelAsync();
        Log(response.Message);
        if (response.Success)
        {
            if (!IsInfiniteResourcesEnabled)
            {
                Food -= cost.food;
                Wood -= cost.wood;
                Stone -= cost.stone;
                Gold -= cost.gold;
            }
            IsScoutUpgrading = true;
            // The end time is measured in seconds on the engine's tick clock. For example, at
            // 120000 ms of ticks and a 90 s cost, the end time is 210.0.
            ScoutUpgradeEndTime = Time.GetTicksMsec() / 1000.0 + cost.seconds;
            RefreshPanel();
            UpdateUI();
        }
    }

    /// <summary>
    /// Tutorial input lock blocks moving. Otherwise the slot is flagged as being moved, its map
    /// position is saved in _originalSlotPosition and the panel is hidden.
    /// </summary>
    private void OnMoveButtonClicked()
    {
        if (IsTutorialInputLocked)
        {
            Log("Finish or skip the tutorial to move buildings.");
            return;
        }

        // Enter free-placement mode until the player clicks a new tile.
        if (_selectedSlot == null) return;

        _movingSlot = _selectedSlot;
        _movingSlot.IsBeingMoved = true;
        _originalSlotPosition = _movingSlot.MapWorldPos;

        if (_upgradePanel != null)
            _upgradePanel.Visible = false;

        // With MouseFilter set to Ignore, the slot no longer takes mouse events, so the next click
        // passes through to whatever lies beneath it.
        _movingSlot.MouseFilter = Control.MouseFilterEnum.Ignore;

        Log($"Click anywhere to place {_movingSlot.BuildingData.Type}.");
    }
}
