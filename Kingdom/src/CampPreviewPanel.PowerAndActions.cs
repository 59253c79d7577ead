/*
 * Refreshes the camp or city preview modal as the player changes troop sliders and hero group, and
 * sends the march, rally and scout requests from it. March power is the selected group's hero
 * power plus 12 per troop. It is compared with the enemy power (from the server preview, the camp
 * rules or a city scout estimate) to pick a colored verdict, and the stamina label and action
 * buttons are set from the camp data. Dispatch, rally and scout share _requestInFlight, so only
 * one of these runs at a time. Dispatch and scout keep an idempotency key across retries. The
 * helpers below read slider values, the selected index into _groups and hero state to derive troop
 * totals, march capacity, hero power and counter or void aura text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;

public partial class CampPreviewPanel : Panel
{
    // ─────────────────────────────────────────────────────────────────────────
    // Live power re-evaluation
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Recalculates your power from the current slider setup and group selection,
    /// then refreshes the comparison + verdict labels with the latest server preview data.
    /// </summary>
    private void RecalculateLivePowerAndVerdict()
    {
        // Sums every slider rounded to an int, zero values included, so it can be 0.
        int totalTroops = GetSelectedTroopsTotal();
        long groupPower = GetSelectedGroupPower();
        // Worked example: group power 5,000 with 300 troops gives 5,000 + 300 × 12 = 8,600.
        double myPower = groupPower + totalTroops * 12.0;

        bool isCampNode = IsCampWorldNode(_currentNode);
        // The two flags are used separately. The verdict branch below checks isCityNode and the
        // stamina/button branch checks isCampNode, so a node that is neither gets the camp-style
        // verdict but the non-camp button setup.
        bool isCityNode = _currentNode != null && _currentNode.NodeType == WorldNodeType.PlayerCity;

        if (isCityNode)
        {
            // --- OFFENSIVE SIMULATION LOGIC FOR HUMAN CITIES ---
            if (IsValidRecentCityScoutReport(_currentCityScoutReport) && _currentCityScoutReport != null)
            {
                // Enemy power for a player city comes only from a recent scout report. Without
                // one, the else branch shows "Unknown" and hides the verdict.
                double estimatedEnemyPower = CalculateEstimatedCityPower(_currentCityScoutReport, _currentNode);
                // Recommended power is the estimate plus 10%, e.g. an estimate of 10,000 gives
                // 11,000.
                double recommendedPower = estimatedEnemyPower * 1.10;
                var (verdictText, verdictColor, verdictTooltip) = GetVerdict(myPower, recommendedPower, estimatedEnemyPower);

                _powerComparisonLabel.Text = $"⚔️ Your Power: {myPower:N0}   vs   🛡️ Estimated Enemy Power: {estimatedEnemyPower:N0}";
                _powerComparisonLabel.TooltipText = $"Your Power ({myPower:N0}) = Starwarden Group Power ({groupPower:N0}) + Army Troop Power ({(totalTroops * 12.0):N0}). Estimated Enemy Power is calculated from your recent scout report.";

                _verdictBadgeLabel.Visible = true;
                _verdictBadgeLabel.Text = $"Verdict: [{verdictText}]";
                _verdictBadgeLabel.AddThemeColorOverride("font_color", verdictColor);
                _verdictBadgeLabel.TooltipText = verdictTooltip;
            }
            else
            {
                _powerComparisonLabel.Text = $"⚔️ Your Power: {myPower:N0}   vs   🛡️ Estimated Enemy Power: Unknown";
                _powerComparisonLabel.TooltipText = $"Your Power ({myPower:N0}) = Starwarden Group Power ({groupPower:N0}) + Army Troop Power ({(totalTroops * 12.0):N0}). Scout this city first to estimate enemy power and see a battle verdict.";
                // No verdict is shown without scout data, because there is no enemy number to
                // compare against.
                _verdictBadgeLabel.Visible = false;
            }
        }
        else
        {
            // Fallback chain: the server preview's value, else the camp rules for the node level
            // clamped to at least 1, else a flat 100 when no node is set.
            double enemyPower = _currentPreview?.EnemyPower ?? (_currentNode != null ? CampRules.EnemyPower(Math.Max(1, _currentNode.Level)) : 100.0);
            // When the preview gives no recommendation, it uses enemy power + 10%, matching the
            // city branch.
            double recommendedPower = _currentPreview?.RecommendedPower ?? (enemyPower * 1.10);

            var (verdictText, verdictColor, verdictTooltip) = GetVerdict(myPower, recommendedPower, enemyPower);

            _powerComparisonLabel.Text = $"⚔️ Your Power: {myPower:N0}   ·   💀 Enemy Power: {enemyPower:N0}   ·   🛡️ Recommended: {recommendedPower:N0}";
            _powerComparisonLabel.TooltipText =
                $"Your Power ({myPower:N0}) = Starwarden Group Power ({groupPower:N0}) + Army Troop Power ({(totalTroops * 12.0):N0}). Enemy Power: {enemyPower:N0}, Recommended Power: {recommendedPower:N0}.";

            _verdictBadgeLabel.Visible = true;
            _verdictBadgeLabel.Text = $"Verdict: [{verdictText}]";
            _verdictBadgeLabel.AddThemeColorOverride("font_color", verdictColor);
            _verdictBadgeLabel.TooltipText = verdictTooltip;
        }

        // --- Bottom Action Area Stamina Cost & Button requirement check ---
        if (isCampNode)
        {
            var campDef = _currentPreview != null 
                ? CampDefinitionLoader.GetCamp(_currentPreview.CampTypeId)
                : null;

            // The cost comes from the camp definition's attack cost if it is positive, else the
            // preview's attack cost if positive, else 10. A definition cost of 0 therefore falls
            // through to the preview.
            int cost = (campDef?.Stamina?.AttackCost is { } defCost && defCost > 0) 
                       ? campDef.Stamina.AttackCost 
                       : (_currentPreview?.Stamina?.AttackCost is { } previewCost && previewCost > 0 
                          ? _currentPreview.Stamina.AttackCost 
                          : 10);
            // Current stamina prefers the preview, then the network client's latest stamina, then
            // 100 when neither is available.
            int current = _currentPreview?.Stamina?.Current ?? NetworkClient.Instance?.LatestStamina?.Current ?? 100;

            _staminaCostBottomLabel.Visible = true;
            _staminaCostBottomLabel.Text = $"⚡ Stamina Cost: {cost} (You have {current})";
            // Green when current stamina covers the cost, orange-red when it is short. The label
            // only warns; the dispatch button is not disabled for low stamina here.
            _staminaCostBottomLabel.AddThemeColorOverride("font_color", current >= cost ? new Color(0.55f, 0.95f, 0.65f, 1f) : new Color(1f, 0.6f, 0.45f, 1f));

            // Show/Hide Rally button & hide Dispatch March or disable it if Tier 3+ Corruption Heart Lair
            string typeId = _currentPreview?.CampTypeId ?? _currentNode?.CampTypeId ?? "";
            // The type id falls back to the node's id and then to an empty string, so a missing id
            // never matches the corruption-heart comparison.
            bool isCorruptionHeart = string.Equals(typeId, "corruption_heart", StringComparison.OrdinalIgnoreCase);
            // A missing preview or rules text gives -1, so isRallyOnly is false unless the text
            // contains "Rally Only".
            bool isRallyOnly = (_currentPreview?.SpecialRulesText?.IndexOf("Rally Only", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;

            // The direct march is locked only when both conditions hold. A corruption heart
            // without the rally-only text can still be attacked directly.
            if (isCorruptionHeart && isRallyOnly)
            {
                _dispatchMarchBtn.Text = "🚩 Rally Only (Tier 3+)";
                _dispatchMarchBtn.Disabled = true;
            }
            else
            {
                _dispatchMarchBtn.Text = $"⚔️ Dispatch March ({cost} Stamina)";
                _dispatchMarchBtn.Disabled = false;
            }

            // Within camps, the rally button appears only for corruption hearts. Non-camp nodes
            // always show it, as the else branch sets.
            _rallyBtn.Visible = isCorruptionHeart;
        }
        else
        {
            _staminaCostBottomLabel.Visible = false;
            _dispatchMarchBtn.Text = "⚔️ Dispatch March";
            _dispatchMarchBtn.Disabled = false;
            _rallyBtn.Visible = true;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Attack from camp modal
    // ─────────────────────────────────────────────────────────────────────────

    private async Task HandleDispatchMarchAsync()
    {
        // Bails out silently while another request is pending, or when there is no target or game
        // loop to send through.
        if (_requestInFlight || _currentNode == null || GameLoopManager.Instance == null) return;
        // Camps need a server preview before attacking, because the cost and enemy data come from
        // it.
        if (IsCampWorldNode(_currentNode) && _currentPreview == null)
        {
            _statusLabel.Text = "⚠️ Cannot attack camp without a valid server preview.";
            _statusLabel.Modulate = Colors.Salmon;
            return;
        }

        var breakdown = GetSelectedTroopBreakdown();
        int totalTroops = breakdown.Values.Sum();

        // Minimum march size is 20 troops. Zero-value sliders are dropped from the breakdown, so
        // this sum equals the slider total.
        if (totalTroops < 20)
        {
            _statusLabel.Text = "⚠️ You need at least 20 total troops to dispatch a march.";
            _statusLabel.Modulate = Colors.Salmon;
            return;
        }

        // Capacity is the castle-level maximum plus the selected group's hero bonus, so changing
        // group can change whether the same troops fit.
        int maxCapacity = GetEffectiveMaxMarchCapacity();
        if (totalTroops > maxCapacity)
        {
            _statusLabel.Text = $"⚠️ Selected troops ({totalTroops:N0}) exceed your march capacity ({maxCapacity:N0}).";
            _statusLabel.Modulate = Colors.Salmon;
            return;
        }

        var heroIds = GetSelectedGroupHeroIds();
        int? groupId = GetSelectedGroupId();

        // Locks the panel before the await so a second click cannot start a parallel dispatch.
        _requestInFlight = true;
        _dispatchMarchBtn.Disabled = true;
        _statusLabel.Text = "Dispatching march...";
        _statusLabel.Modulate = Colors.Yellow;

        // stable idempotency key
        if (_attackRequestId == Guid.Empty || _attackTargetId != _currentNode.Id)
        {
            // The key is kept across failed retries against the same node, so a repeated send
            // carries the same id. A new key is made only when none exists or the target changed.
            _attackRequestId = Guid.NewGuid();
            _attackTargetId = _currentNode.Id;
        }

        // The selected group's hero ids, the troop breakdown and the optional group id go with the
        // key. A null group id means no valid group is selected.
        var (ok, err) = await GameLoopManager.Instance.ExecuteAttackFromCampModalAsync(_currentNode, breakdown, heroIds, _attackRequestId, groupId);
        // Both flags are cleared before the result is checked, so any failure leaves the button
        // usable for a retry.
        _requestInFlight = false;
        _dispatchMarchBtn.Disabled = false;

        if (ok)
        {
            // After a success a new key is made at once, so the next dispatch is never treated as
            // a repeat of this one.
            _attackRequestId = Guid.NewGuid(); // reset so next attack gets a fresh key
            _statusLabel.Text = "";
            CloseModal();
        }
        else
        {
            // Camp-gone handling — same auto-close path as scout's "camp_gone" branch.
            bool campGone =
                (!string.IsNullOrEmpty(err)
                 && (err.Contains("camp has been cleared", StringComparison.OrdinalIgnoreCase)
                     || err.Contains("camp_gone", StringComparison.OrdinalIgnoreCase)));

            // The camp-gone test matches either the error code text or the human message,
            // mirroring the scout handler's test.
            if (campGone)
            {
                // Lock the modal first — nothing valid to do here anymore.
                _dispatchMarchBtn.Disabled = true;
                _statusLabel.Text = "This camp has been cleared. Refreshing map...";
                _statusLabel.Modulate = new Color(1f, 0.85f, 0.4f, 1f);

                // The id is captured before the await because _currentNode may point to another
                // node when the timer fires.
                int goneNodeId = _currentNode.Id;

                // Let GameLoopManager handle the cleared camp.
                GameLoopManager.Instance?.HandleCampGone(goneNodeId);

                // Give the refresh a brief visible beat, then close if this panel
                // is still showing the same node.
                await ToSignal(GetTree().CreateTimer(1.2f), SceneTreeTimer.SignalName.Timeout);
                // After the 1.2 s pause the panel may be freed, hidden or showing another node. It
                // closes only if it still shows the cleared one.
                if (GodotObject.IsInstanceValid(this)
                    && Visible
                    && _currentNode != null
                    && _currentNode.Id == goneNodeId)
                {
                    CloseModal();
                }
                // Returning here keeps the raw error text from overwriting the cleared-camp
                // message.
                return;
            }

            // Any other failure shows the error text as given and leaves the modal open.
            _statusLabel.Text = $"⚠️ {err}";
            _statusLabel.Modulate = Colors.Salmon;
        }
    }

    /// <summary>
    /// Unlike dispatch, the rally sends only the node and troop breakdown. It checks no march
    /// capacity and sends no hero ids, group id or idempotency key.
    /// </summary>
    private async Task HandleRallyPressedAsync()
    {
        if (_requestInFlight || _currentNode == null || GameLoopManager.Instance == null) return;

        var breakdown = GetSelectedTroopBreakdown();
        int totalTroops = breakdown.Values.Sum();

        if (totalTroops < 20)
        {
            _statusLabel.Text = "⚠️ Minimum 20 total troops required to initiate a rally.";
            _statusLabel.Modulate = Colors.Salmon;
            return;
        }

        _requestInFlight = true;
        _rallyBtn.Disabled = true;
        // The rally duration in this text is fixed; it is not read from the server.
        _statusLabel.Text = "Initiating 30s Alliance Rally...";
        _statusLabel.Modulate = Colors.Yellow;

        // Uses the same in-flight flag as dispatch and scout, so a rally cannot overlap them.
        var (ok, err) = await GameLoopManager.Instance.ExecuteRallyFromCampModalAsync(_currentNode, breakdown);
        _requestInFlight = false;
        _rallyBtn.Disabled = false;

        if (ok)
        {
            _statusLabel.Text = "";
            CloseModal();
        }
        else
        {
            _statusLabel.Text = $"⚠️ {err}";
            _statusLabel.Modulate = Colors.Salmon;
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Scout from camp modal
    // ─────────────────────────────────────────────────────────────────────────

    private async Task HandleScoutPressedAsync()
    {
        // Scouting goes straight through the network client, so it needs that instance rather than
        // the game loop manager.
        if (_requestInFlight || _currentNode == null || NetworkClient.Instance == null) return;

        if (_currentNode.NodeType == WorldNodeType.PlayerCity)
        {
            // Player cities open a separate picker instead of scouting directly, and no request
            // state is touched.
            OpenScoutPickerPopup();
            return;
        }

        _requestInFlight = true;
        _scoutBtn.Disabled = true;

        // Stable idempotency key — reuse on retries within this modal session.
        if (_scoutRequestId == Guid.Empty)
            _scoutRequestId = Guid.NewGuid();

        _statusLabel.Text = "Dispatching scouts...";
        _statusLabel.Modulate = Colors.Yellow;

        // The same key is reused if the previous scout failed, so a retried request carries the
        // same id.
        var result = await NetworkClient.Instance.ScoutCampAsync(_currentNode.Id, _scoutRequestId);
        _requestInFlight = false;

        if (result.Success)
        {
            // Clearing to Empty makes the next press generate a new key, while retries after
            // failure keep the old one.
            _scoutRequestId = Guid.Empty; // reset so next Scout gets a fresh key
            _statusLabel.Text = "Scout report received! Exact enemy forces revealed.";
            _statusLabel.Modulate = Colors.LightGreen;

            // Use the preview returned directly — no second round-trip needed.
            // Falls back to re-fetch only if the server didn't include a preview.
            if (result.Preview != null)
            {
                _currentPreview = result.Preview;
                // The returned preview replaces the cached one before re-rendering, so later power
                // checks use the scouted enemy data.
                RenderStep1CampTarget(result.Preview);
            }
            else
            {
                // Without an embedded preview it re-fetches one. The in-flight flag is already
                // cleared at this point.
                await RefreshPreviewAsync();
            }
        }
        else if (
            string.Equals(result.ErrorCode, "camp_gone", StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrEmpty(result.Message)
                && result.Message.Contains("camp has been cleared", StringComparison.OrdinalIgnoreCase)))
        {
            // Camp was cleared — nothing valid to do here anymore.
            // Lock the modal, show the message, then close so the map refreshes.
            _scoutBtn.Disabled = true;
            // Both the scout and attack buttons are disabled since the target no longer exists.
            _attackBtn.Disabled = true;
            _statusLabel.Text = "This camp has been cleared. Refreshing map...";
            _statusLabel.Modulate = new Color(1f, 0.85f, 0.4f, 1f);

            // The id is captured before the wait for the same reason as in dispatch: the panel may
            // switch nodes meanwhile.
            int goneNodeId = _currentNode.Id;

            // Let GameLoopManager handle the cleared camp.
            GameLoopManager.Instance?.HandleCampGone(goneNodeId);

            // Give the refresh a brief visible beat, then close if this panel
            // is still showing the same node.
            await ToSignal(GetTree().CreateTimer(1.2f), SceneTreeTimer.SignalName.Timeout);
            // Closes only if the panel is still alive, visible and showing the cleared node.
            if (GodotObject.IsInstanceValid(this)
                && Visible
                && _currentNode != null
                && _currentNode.Id == goneNodeId)
            {
                CloseModal();
            }
        }
        else
        {
            _statusLabel.Text = result.Message;
            _statusLabel.Modulate = Colors.Salmon;
            // Only this branch re-enables the scout button within this method. The success and
            // camp-gone branches leave it disabled.
            _scoutBtn.Disabled = false; // allow retry on transient errors
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Gating: did the player scout this specific target?
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns true when the current preview was grounded by a real scout
    /// (i.e. either a scout report id or at least one enemy group).
    /// Returns false when ScoutedReportId == null and Enemies is empty.
    /// </summary>
    private static bool HasValidScout(CampPreviewDto p)
    {
        // A null preview counts as unscouted.
        if (p == null) return false;
        // Either a report id or a non-empty enemy list is enough. A null enemy list with no report
        // id gives false.
        return p.ScoutedReportId.HasValue || (p.Enemies != null && p.Enemies.Count > 0);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Counter helpers
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the single best-in-slot counter for a given enemy troop type:
    ///   Bowmen → Knight, Cavalry → Spearmen, Knight → Cavalry,
    ///   Spearmen → Bowmen, Mages → Cavalry.
    /// </summary>
    public static TroopType GetPrimaryCounterTroop(TroopType enemyTroopType)
    {
        // Any type not listed, such as Scout, falls back to Knights as the counter.
        return enemyTroopType switch
        {
            TroopType.Bowmen   => TroopType.Knights,    // Knight   beats Bowmen
            TroopType.Cavalry  => TroopType.Spearmen,  // Spearmen beats Cavalry
            TroopType.Knights   => TroopType.Cavalry,   // Cavalry  beats Knight
            TroopType.Spearmen => TroopType.Bowmen,    // Bowmen   beats Spearmen
            TroopType.Mages    => TroopType.Cavalry,   // Cavalry  beats Mages
            _                  => TroopType.Knights,
        };
    }

    /// <summary>Short counter badge shown next to each slider row.</summary>
    private static string GetShortCounterText(TroopType attacker) => attacker switch
    {
        TroopType.Knights   => "Counters: Bowmen",
        TroopType.Spearmen => "Counters: Cavalry",
        TroopType.Cavalry  => "Counters: Knights & Mages",
        TroopType.Bowmen   => "Counters: Spearmen & Mages",
        TroopType.Mages    => "Counters: Knights & Spearmen",
        _                  => "Balanced unit"
    };

    /// <summary>
    /// Full tooltip for a troop type: its description + exactly who it beats
    /// and who it is weak against.
    /// </summary>
    private static string GetTroopCounterTooltip(TroopType attacker)
    {
        // Strong-against lists targets where this type's multiplier against them is above 1.
        var strongAgainst = AllTroopTypes
            .Where(target => CombatEngine.GetTroopMultiplier(attacker, target) > 1.0f)
            .Select(d => GameConstants.GetTroopDisplayName(d))
            .ToList();

        // The argument order is reversed here: these are enemy types whose multiplier against this
        // type is above 1.
        var weakAgainst = AllTroopTypes
            .Where(enemy => CombatEngine.GetTroopMultiplier(enemy, attacker) > 1.0f)
            .Select(e => GameConstants.GetTroopDisplayName(e))
            .ToList();

        // Empty lists read "None" rather than leaving a blank after the colon.
        string strongText = strongAgainst.Count > 0 ? string.Join(", ", strongAgainst) : "None";
        string weakText   = weakAgainst.Count   > 0 ? string.Join(", ", weakAgainst)   : "None";

        return $"{GameConstants.GetTroopDisplayName(attacker)}: {GameConstants.GetTroopDescription(attacker)}\n" +
               $"• Strong against (+15% dmg): {strongText}\n" +
               $"• Vulnerable to: {weakText}";
    }

    private static string GetTroopIcon(TroopType tt)
    {
        // Scout has its own icon, and unknown types get a generic sword.
        return tt switch
        {
            TroopType.Knights   => "🛡️",
            TroopType.Spearmen => "🔱",
            TroopType.Cavalry  => "🐎",
            TroopType.Bowmen   => "🏹",
            TroopType.Mages    => "✨",
            TroopType.Scout    => "🕵️",
            _                  => "⚔️"
        };
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Selection / capacity helpers
    // ─────────────────────────────────────────────────────────────────────────

    private Dictionary<TroopType, int> GetSelectedTroopBreakdown()
    {
        // Only sliders that exist and round to more than zero are added, so the result can be
        // empty and has no zero entries.
        var breakdown = new Dictionary<TroopType, int>();
        foreach (var tt in AllTroopTypes)
        {
            if (_troopSliders.TryGetValue(tt, out var slider))
            {
                // Slider values are doubles, so they are rounded; e.g. 19.6 counts as 20.
                int val = (int)Math.Round(slider.Value);
                if (val > 0) breakdown[tt] = val;
            }
        }
        return breakdown;
    }

    private int GetSelectedTroopsTotal()
    {
        int total = 0;
        foreach (var tt in AllTroopTypes)
        {
            if (_troopSliders.TryGetValue(tt, out var slider))
                total += (int)Math.Round(slider.Value);
        }
        return total;
    }

    private int? GetSelectedGroupId()
    {
        // Any out-of-range index, such as -1 for no selection, gives null rather than throwing.
        if (_selectedGroupIndex < 0 || _selectedGroupIndex >= _groups.Count) return null;
        return _groups[_selectedGroupIndex].Id;
    }

    private List<string> GetSelectedGroupHeroIds()
    {
        if (_selectedGroupIndex < 0 || _selectedGroupIndex >= _groups.Count) return new List<string>();
        // A null hero list becomes empty, and blank ids are filtered out so they are never looked
        // up or sent.
        return (_groups[_selectedGroupIndex].HeroIds ?? new List<string>())
               .Where(id => !string.IsNullOrEmpty(id))
               .ToList();
    }

    private long GetSelectedGroupPower()
    {
        // With no valid group, group power is 0, so march power is troops × 12 alone.
        if (_selectedGroupIndex < 0 || _selectedGroupIndex >= _groups.Count) return 0L;
        return CalculateGroupPower(_groups[_selectedGroupIndex].HeroIds);
    }

    /// <summary>Sum of March Capacity bonuses from Starwardens equipped in the currently selected march group.</summary>
    private int GetSelectedGroupMarchCapacityBonus()
    {
        // Uses the filtered id list, so blank slots contribute nothing.
        var heroIds = GetSelectedGroupHeroIds();
        if (heroIds.Count == 0) return 0;

        var stats = new List<HeroStats>();
        foreach (var heroId in heroIds)
        {
            var owned = GetOwnedHero(heroId);
            var def = GetHeroDef(heroId);
            // Heroes that are not owned or have no definition are skipped and add no capacity.
            if (owned != null && def != null)
            {
                stats.Add(HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, owned.Level, owned.Stars));
            }
        }

        // The bonus comes from the combined stat list, not from per-hero bonuses summed here.
        return HeroStatCalculator.CalculateMarchCapacityBonus(stats);
    }

    private int GetEffectiveMaxMarchCapacity()
    {
        // Without a game loop manager, capacity falls back to castle level 1.
        int castleLevel = GameLoopManager.Instance?.GetCastleLevel() ?? 1;
        return GameConstants.GetMaxMarchCapacity(castleLevel) + GetSelectedGroupMarchCapacityBonus();
    }

    private HeroDefinition? GetHeroDef(string heroId)
    {
        // Blank ids return null before any lookup.
        if (string.IsNullOrEmpty(heroId)) return null;
        var definitions = HeroState.Instance?.Definitions;
        if (definitions != null && definitions.Count > 0)
        {
            // The loaded definitions are searched first with a case-insensitive id match. The
            // static loader is used only when that list is missing, empty or has no match.
            var found = definitions.FirstOrDefault(d => string.Equals(d.Id, heroId, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
        }
        return HeroDefinitionLoader.GetHero(heroId);
    }

    private PlayerHeroDto? GetOwnedHero(string heroId)
    {
        // Returns null whenever the roster or its owned list is not loaded, so callers treat the
        // hero as not owned.
        if (string.IsNullOrEmpty(heroId)) return null;
        var roster = HeroState.Instance?.CurrentRoster;
        if (roster == null) return null;
        var owned = roster.OwnedHeroes;
        if (owned == null) return null;
        return owned.FirstOrDefault(h => string.Equals(h.Id, heroId, StringComparison.OrdinalIgnoreCase));
    }

    private static long CalculateHeroPower(PlayerHeroDto owned, HeroDefinition def)
    {
        // Power is computed from the same level, star and rarity stats that the capacity bonus
        // uses.
        var stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, owned.Level, owned.Stars);
        return HeroStatCalculator.CalculatePower(stats, owned.Level, owned.Stars, def.Rarity);
    }

    private long CalculateGroupPower(IReadOnlyList<string>? heroIds)
    {
        // A null list gives 0. Blank ids and heroes that are not owned or lack a definition are
        // skipped rather than failing the total.
        if (heroIds == null) return 0L;
        long total = 0L;
        foreach (var hid in heroIds)
        {
            if (string.IsNullOrEmpty(hid)) continue;
            var owned = GetOwnedHero(hid);
            var def   = GetHeroDef(hid);
            if (owned != null && def != null)
                total += CalculateHeroPower(owned, def);
        }
        return total;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Verdict helpers
    // ─────────────────────────────────────────────────────────────────────────

    private static (string, Color, string) GetVerdict(double myPower, double recommendedPower, double enemyPower)
    {
        // Worked example with enemy 10,000 and recommended 11,000: 11,000 or more is "Likely win",
        // 8,000 to 10,999 is "Risky", below 8,000 is "Very likely to lose".
        if (myPower >= recommendedPower)
        {
            return ("Likely win", new Color(0.35f, 0.95f, 0.45f, 1f), "Likely win: Your march power meets or exceeds the recommended power for this target.");
        }
        else if (myPower >= enemyPower * 0.8)
        {
            return ("Risky", new Color(1f, 0.82f, 0.3f, 1f), "Risky: Your power is close to the enemy's strength, so victory is uncertain and casualties may be higher.");
        }
        else
        {
            return ("Very likely to lose", new Color(1f, 0.42f, 0.42f, 1f), "Very likely to lose: Your march power is well below the recommended strength for this target.");
        }
    }

    /// <summary>
    /// Without roster data it returns a generic rule text. Otherwise each owned hero is split by
    /// Voidbane rating against the aura level.
    /// </summary>
    private static string BuildVoidAuraWeakenedHeroesText(int auraLevel)
    {
        var roster = HeroState.Instance?.CurrentRoster?.OwnedHeroes;
        if (roster == null || roster.Count == 0)
            return $"Starwardens with Voidbane Rating below {auraLevel} are weakened (-15% damage dealt, +10% damage taken per missing point).";

        var weakened = new List<string>();
        var safe = new List<string>();

        foreach (var h in roster)
        {
            // Uses the static loader only, not the loaded definitions searched by GetHeroDef.
            var def = HeroDefinitionLoader.GetHero(h.Id);
            // A hero without a definition counts as rating 0, so it shows as weakened whenever the
            // aura level is above 0.
            int vb = def?.VoidbaneRating ?? 0;
            string name = HeroDefinitionLoader.GetHeroDisplayName(h.Id);

            // The comparison is strict: a rating equal to the aura level resists.
            if (vb < auraLevel)
            {
                weakened.Add($"{name} (Voidbane {vb})");
            }
            else
            {
                safe.Add($"{name} (Voidbane {vb})");
            }
        }

        // When no hero is weakened it says all resist. When none resist, the second line becomes a
        // tip instead.
        string weakText = weakened.Count > 0
            ? "⚠️ Weakened Roster Heroes: " + string.Join(", ", weakened)
            : "✅ All of your unlocked Starwardens resist this Void Aura!";

        string safeText = safe.Count > 0
            ? "🛡️ Attuned (Resists Aura): " + string.Join(", ", safe)
            : "Tip: Assign Starwardens with higher Voidbane Rating to avoid Void Aura penalties.";

        return weakText + "\n" + safeText;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // UI Factory Helpers
    // ─────────────────────────────────────────────────────────────────────────

    private static VBoxContainer CreateSectionContainer(string headerTitle)
    {
        // The PanelContainer is reachable only as the returned box's parent, so a caller must add
        // that parent to the tree to show the styled frame and header.
        var panel = new PanelContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        var panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.96f),
            BorderWidthLeft   = 1,
            BorderWidthTop    = 1,
            BorderWidthRight  = 1,
            BorderWidthBottom = 1,
            BorderColor       = new Color(0.28f, 0.42f, 0.62f, 0.85f),
            CornerRadiusTopLeft     = 8,
            CornerRadiusTopRight    = 8,
            CornerRadiusBottomLeft  = 8,
            CornerRadiusBottomRight = 8,
            ContentMarginLeft   = 14f,
            ContentMarginRight  = 14f,
            ContentMarginTop    = 10f,
            ContentMarginBottom = 10f,
        };
        // The flat style gives a dark fill, a 1 px blue border, 8 px corners and inner margins
        // around the content.
        panel.AddThemeStyleboxOverride("panel", panelStyle);

        var vbox = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // 8 px spacing between the header and any rows the caller adds to the returned box.
        vbox.AddThemeConstantOverride("separation", 8);
        panel.AddChild(vbox);

        var headerLabel = new Label
        {
            Text = headerTitle,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        headerLabel.AddThemeFontSizeOverride("font_size", 14);
        headerLabel.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.5f, 1f));
        // The header is added first, so any rows added later by the caller appear below it.
        vbox.AddChild(headerLabel);

        return vbox;
    }
}
