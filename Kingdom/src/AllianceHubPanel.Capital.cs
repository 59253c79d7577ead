/*
 * Builds the Capital Garrison sub-view of the alliance hub panel from the cached
 * `_capitalGarrisonData`, appending cards to `_bodyVBox` in this order: military building bonuses,
 * the Crown Levies garrison with training and heal controls, Waystone auto-reinforce settings with
 * a live worked-example preview, and the recent dispatch log. Training choices and garrison
 * settings are held in panel fields (`_garrisonTrain*`, `_garrisonDraft*`), and each build seeds
 * its controls from them, so edits are kept when the view is built again. Actions such as train,
 * heal, opt-out and save go straight to `NetworkClient` and change no garrison values locally.
 * `GarrisonDraftSettings` turns the draft fields into a settings DTO through the shared
 * `AutoReinforceRules`, and both the preview and the save button use it.
 */
using System;
using System.Text.Json;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

public partial class AllianceHubPanel
{
    // =================================================================================
    // SUB-VIEW: CAPITAL GARRISON
    // =================================================================================
    private void BuildCapitalGarrisonSubView(AllianceDetailDto detail, CapitalDto cap)
    {
        // With no garrison data yet, only the loading card is added and the method returns, so
        // none of the cards below is built and none of their handlers is attached.
        var gar = _capitalGarrisonData;
        if (gar is null)
        {
            var loadCard = CreateStyledRowCard();
            var loadLbl = new Label { Text = "⏳ Loading Capital Garrison, Crown Levies & Waystone Auto-Reinforce...", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            loadCard.AddChild(loadLbl);
            _bodyVBox.AddChild(loadCard);
            return;
        }

        // ── 1. MILITARY BUILDING CARDS GRID ──────────────────────────────────────────
        var milCard = CreateStyledRowCard();
        var milMain = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        milMain.AddThemeConstantOverride("separation", 6);
        milCard.AddChild(milMain);

        var milHeader = new Label { Text = "⚔️ CAPITAL MILITARY STRUCTURES & ALLIANCE BONUSES", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        milHeader.AddThemeFontSizeOverride("font_size", 14);
        milHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        milMain.AddChild(milHeader);

        // Each bonus comes from its building level through the shared `CapitalRules`. `healDisc`
        // is computed once here and reused further down for every group's heal cost and heal
        // tooltip.
        double smithBonus = CapitalRules.GetBlacksmithAttackDefenseBonusPercent(gar.BlacksmithLevel);
        double healDisc = CapitalRules.GetHouseOfMendingHealDiscountPercent(gar.HouseOfMendingLevel);
        int hospCap = CapitalRules.GetHouseOfMendingHospitalCap(gar.HouseOfMendingLevel);
        double warRoomDef = CapitalRules.GetWarRoomCapitalDefensePercent(gar.WarRoomLevel);
        int warRoomRally = CapitalRules.GetWarRoomExtraRallySlots(gar.WarRoomLevel);
        int warRoomBanner = CapitalRules.GetWarRoomExtraBannerGarrisonSlots(gar.WarRoomLevel);

        var milGrid = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        milGrid.AddThemeConstantOverride("h_separation", 10);
        milGrid.AddThemeConstantOverride("v_separation", 8);
        milMain.AddChild(milGrid);

        // The second argument is the live value from `CapitalRules`, while the tooltip states the
        // per-level rule as fixed text. The format "0.#" drops a trailing zero, so 7.5 shows as
        // "+7.5%" and 10.0 shows as "+10%".
        AddMilitaryBuildingCard(milGrid, $"⚒️ Blacksmith (Lv. {gar.BlacksmithLevel})", $"+{smithBonus:0.#}% Member Troop Atk & Def", "Capital Blacksmith grants +0.5% troop Attack and Defense per level (max +10% at Lv. 20) to all alliance members while in the alliance.");
        AddMilitaryBuildingCard(milGrid, $"🏥 House of Mending (Lv. {gar.HouseOfMendingLevel})", $"-{healDisc:0.#}% Heal Cost · {GameLoopManager.FormatMetric(hospCap)} Hosp Cap", $"Reduces member & levy troop heal resource cost by -2% per level (max -40% at Lv. 20) and provides {hospCap:N0} wounded Crown Levy beds (+1,500 per level).");
        AddMilitaryBuildingCard(milGrid, $"🗺️ War Room (Lv. {gar.WarRoomLevel})", $"+{warRoomDef:0.#}% Cap Def · +{warRoomRally} Rally · +{warRoomBanner} Banner Slot", "Grants +1% Defense per level (max +20%) when defending the Capital (Crown Levies & member reinforcements), +1/+2/+3 extra Alliance Rally slots at Lv. 5/10/15, and +1 Banner Garrison slot (5 -> 6 marches) at Lv. 10.");
        AddMilitaryBuildingCard(milGrid, $"🛡️ Capital Barracks (Lv. {gar.BarracksLevel})", $"Cap: {GameLoopManager.FormatMetric(gar.TotalAvailableLevies)} / {GameLoopManager.FormatMetric(gar.TotalGarrisonCap)} · Tier 1–{gar.MaxUnlockedLevyTier}", $"Garrison Cap: {gar.TotalGarrisonCap:N0} (5,000 + 2,500 per level). Unlocks Tier 1–{gar.MaxUnlockedLevyTier} Crown Levies (60% of equal-tier player stats).");

        _bodyVBox.AddChild(milCard);

        // ── 2. CROWN LEVIES GARRISON & TRAINING CARD ────────────────────────────────
        var levyCard = CreateStyledRowCard();
        var levyMain = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        levyMain.AddThemeConstantOverride("separation", 8);
        levyCard.AddChild(levyMain);

        var levyHeader = new Label
        {
            Text = $"🏰 CROWN LEVIES GARRISON ({GameLoopManager.FormatMetric(gar.TotalAvailableLevies)} / {GameLoopManager.FormatMetric(gar.TotalGarrisonCap)})  ·  🏥 HOSPITAL ({GameLoopManager.FormatMetric(gar.TotalWoundedLevies)} / {GameLoopManager.FormatMetric(gar.TotalHospitalCap)})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            TooltipText = $"Available Crown Levies: {gar.TotalAvailableLevies:N0} / {gar.TotalGarrisonCap:N0}\nWounded Crown Levies in House of Mending: {gar.TotalWoundedLevies:N0} / {gar.TotalHospitalCap:N0}"
        };
        levyHeader.AddThemeFontSizeOverride("font_size", 14);
        levyHeader.AddThemeColorOverride("font_color", new Color(0.95f, 0.9f, 0.55f));
        levyMain.AddChild(levyHeader);

        var levyInfo = new Label
        {
            Text = "Crown Levies have 60% of equal-tier player troop stats, are paid from Capital Stores Food, and only defend (Capital defense, Banner garrisons, and Waystone Auto-Reinforce).",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        levyInfo.AddThemeFontSizeOverride("font_size", 11);
        levyInfo.AddThemeColorOverride("font_color", new Color(0.76f, 0.84f, 0.94f));
        levyMain.AddChild(levyInfo);

        // Training In Progress Display
        if (gar.IsTraining && gar.TrainingEndsUtc.HasValue)
        {
            // Remaining time is measured against the server clock so the countdown agrees with the
            // server-issued end time. It is floored at 0, so a batch that has ended before fresh
            // data arrives shows 0 and not a negative time. While a batch is training, this branch
            // replaces the training controls, so no second batch can be started from this view.
            int trainSecs = Math.Max(0, (int)(gar.TrainingEndsUtc.Value - NetworkClient.Instance.GetServerNowUtc()).TotalSeconds);
            var trainInfo = new Label
            {
                Text = $"⏳ Currently Training: {gar.TrainingCount:N0} Tier {gar.TrainingTier} {gar.TrainingTroopType} — Completes in {FormatSecondsShort(trainSecs)} ({gar.TrainingEndsUtc.Value:HH:mm:ss} UTC)",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            trainInfo.AddThemeFontSizeOverride("font_size", 12);
            trainInfo.AddThemeColorOverride("font_color", new Color(0.55f, 0.95f, 0.68f));
            levyMain.AddChild(trainInfo);
        }
        else if (gar.BarracksLevel <= 0)
        {
            // This branch is reached only when nothing is training and the barracks level is 0 or
            // below; the controls are replaced by a hint to build the barracks.
            var barrackLockLbl = new Label { Text = "🔒 Construct the Capital Barracks (unlocks at Capital Castle Lv. 5) in the Build Menu to train Crown Levies.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            barrackLockLbl.AddThemeFontSizeOverride("font_size", 12);
            barrackLockLbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.72f, 0.45f));
            levyMain.AddChild(barrackLockLbl);
        }
        else
        {
            var trainRow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            trainRow.AddThemeConstantOverride("h_separation", 8);
            trainRow.AddThemeConstantOverride("v_separation", 6);
            levyMain.AddChild(trainRow);

            // The dropdown lists exactly these five types, in this order, and both
            // `UpdateCostPreview` and the train button read the selected index back through this
            // array.
            var combatTypes = new[] { TroopType.CrownLevy, TroopType.CrownMedium, TroopType.CrownArbalist, TroopType.CrownCrossbow, TroopType.CrownMounted };
            var typeOpt = new OptionButton { CustomMinimumSize = new Vector2(165, 48), TooltipText = "Select which combat troop type of Crown Levies to train." };
            int typeIdx = 0;
            for (int i = 0; i < combatTypes.Length; i++)
            {
                typeOpt.AddItem($"⚔️ {combatTypes[i]}");
                // The stored type selects its index in combatTypes. If it is missing, the first
                // entry (CrownLevy) is selected. Item order must match combatTypes, because indices
                // map straight back to it.
                if (combatTypes[i] == _garrisonTrainType) typeIdx = i;
            }
            typeOpt.Selected = typeIdx;
            trainRow.AddChild(typeOpt);

            var tierOpt = new OptionButton { CustomMinimumSize = new Vector2(130, 48), TooltipText = $"Capital Barracks Lv. {gar.BarracksLevel} unlocks Tier 1 to Tier {gar.MaxUnlockedLevyTier} Crown Levies." };
            // The stored tier is clamped to 1..max unlocked tier, with that maximum raised to at
            // least 1 so the dropdown always has one item. For example, a stored tier 4 with max
            // tier 2 becomes 2, so `Selected` is set to index 1.
            int tierIdx = Math.Clamp(_garrisonTrainTier, 1, Math.Max(1, gar.MaxUnlockedLevyTier));
            for (int t = 1; t <= Math.Max(1, gar.MaxUnlockedLevyTier); t++)
            {
                tierOpt.AddItem($"Tier {t} Levies");
            }
            tierOpt.Selected = tierIdx - 1;
            trainRow.AddChild(tierOpt);

            // Remaining garrison space is the cap minus available and wounded levies. For example,
            // 10,000 − 7,000 − 2,500 = 500. It is floored at 1 so the spin box range stays valid
            // when the garrison is full.
            int maxTrainable = Math.Max(1, gar.TotalGarrisonCap - gar.TotalAvailableLevies - gar.TotalWoundedLevies);
            // The initial value is the stored count clamped into 1..remaining space, so a count
            // left over from a larger cap shrinks to fit.
            var cntSpin = new SpinBox
            {
                MinValue = 1,
                MaxValue = Math.Max(1, maxTrainable),
                Step = 50,
                Value = Math.Clamp(_garrisonTrainCount, 1, Math.Max(1, maxTrainable)),
                Prefix = "Qty:",
                CustomMinimumSize = new Vector2(135, 48),
                TooltipText = $"Number of Crown Levies to train (Remaining Garrison Space: {maxTrainable:N0})."
            };
            trainRow.AddChild(cntSpin);

            var costPreviewLbl = new Label { SizeFlagsVertical = SizeFlags.ShrinkCenter, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            costPreviewLbl.AddThemeFontSizeOverride("font_size", 12);
            costPreviewLbl.AddThemeColorOverride("font_color", new Color(0.88f, 0.92f, 0.98f));
            trainRow.AddChild(costPreviewLbl);

            // Recomputes the cost and time label from the controls' current state. It clamps the
            // type index, the tier (index + 1) and the count into their valid ranges before
            // passing them to `CapitalRules`, so a stray selection cannot index past
            // `combatTypes`.
            void UpdateCostPreview()
            {
                int idx = Math.Clamp(typeOpt.Selected, 0, combatTypes.Length - 1);
                var selType = combatTypes[idx];
                int t = Math.Clamp((int)tierOpt.Selected + 1, 1, Math.Max(1, gar.MaxUnlockedLevyTier));
                int c = Math.Clamp((int)cntSpin.Value, 1, Math.Max(1, (int)cntSpin.MaxValue));
                double timeSecs = CapitalRules.GetCrownLevyTrainingTimeSeconds(c, t, gar.BarracksLevel);
                var cost = CapitalRules.GetCrownLevyTrainingCost(selType, t, c);
                costPreviewLbl.Text = $"Cost: {cost:N0} Capital Food\nTime: {FormatSecondsShort((int)timeSecs)}";
            }

            // Each handler writes the choice back to its panel field, so it survives a rebuild,
            // and then refreshes the preview. The tier is stored as index + 1 because item 0 is
            // Tier 1.
            typeOpt.ItemSelected += idx =>
            {
                _garrisonTrainType = combatTypes[(int)idx];
                UpdateCostPreview();
            };
            tierOpt.ItemSelected += idx =>
            {
                _garrisonTrainTier = (int)idx + 1;
                UpdateCostPreview();
            };
            cntSpin.ValueChanged += val =>
            {
                _garrisonTrainCount = (int)val;
                UpdateCostPreview();
            };

            // This first call fills the label before any control is touched; otherwise it would
            // stay empty until the first change.
            UpdateCostPreview();

            // The button is still shown when the player lacks the rank, but it is disabled, and
            // the tooltip explains the rank requirement.
            var trainBtn = new Button
            {
                Text = "⚔️ Train Crown Levies",
                CustomMinimumSize = new Vector2(180, 48),
                Disabled = !gar.CanTrainOrHealLevies,
                TooltipText = gar.CanTrainOrHealLevies ? "Train a batch of Crown Levies paid from Capital Stores Food." : "Requires King, Warlord, or Officer rank to train Crown Levies."
            };
            trainBtn.Pressed += () =>
            {
                // The values are read from the controls at press time, not from the panel fields.
                // The count is clamped to 1..1,000,000 here, not to the spin box maximum.
                int idx = Math.Clamp(typeOpt.Selected, 0, combatTypes.Length - 1);
                var selType = combatTypes[idx];
                int t = Math.Clamp((int)tierOpt.Selected + 1, 1, Math.Max(1, gar.MaxUnlockedLevyTier));
                int c = Math.Clamp((int)cntSpin.Value, 1, 1_000_000);
                NetworkClient.Instance.TrainCapitalLevies(selType, t, c);
            };
            trainRow.AddChild(trainBtn);
        }

        // Per-tier group detail list
        if (gar.LevyGroups.Count == 0)
        {
            var empLbl = new Label { Text = "No Crown Levies are currently stationed in the Capital. Train levies above to build your standing garrison.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            empLbl.AddThemeFontSizeOverride("font_size", 12);
            empLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.88f));
            levyMain.AddChild(empLbl);
        }
        else
        {
            // Each levy group gets one row. A heal button is added only when that group has
            // wounded levies, so groups with none show just the label.
            foreach (var grp in gar.LevyGroups)
            {
                var grpBox = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                grpBox.AddThemeConstantOverride("separation", 12);
                levyMain.AddChild(grpBox);

                var grpLbl = new Label
                {
                    Text = $"• {grp.TroopDisplayName}:  🛡️ Available: {GameLoopManager.FormatMetric(grp.AvailableCount)}   ·   🚶 Deployed (Returning): {GameLoopManager.FormatMetric(grp.DeployedCount)}   ·   🏥 Wounded: {GameLoopManager.FormatMetric(grp.WoundedCount)}",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    SizeFlagsVertical = SizeFlags.ShrinkCenter,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    TooltipText = $"{grp.TroopDisplayName}\nAvailable in Garrison: {grp.AvailableCount:N0}\nDeployed (Waystone / Returning in 20m): {grp.DeployedCount:N0}\nWounded in House of Mending: {grp.WoundedCount:N0}"
                };
                grpLbl.AddThemeFontSizeOverride("font_size", 12);
                grpBox.AddChild(grpLbl);

                if (grp.WoundedCount > 0)
                {
                    // The heal cost uses the group's wounded count and tier, with the House of
                    // Mending discount percent computed above, and returns food, wood and iron.
                    // The button text shows only food; the tooltip lists all three.
                    var (healFood, healWood, healIron) = CapitalRules.GetCrownLevyHealCost(grp.WoundedCount, grp.Tier, healDisc);
                    var healBtn = new Button
                    {
                        Text = $"💚 Heal {GameLoopManager.FormatMetric(grp.WoundedCount)} ({GameLoopManager.FormatMetric(healFood)} F)",
                        CustomMinimumSize = new Vector2(180, 48),
                        Disabled = !gar.CanTrainOrHealLevies,
                        TooltipText = $"Heal all {grp.WoundedCount:N0} wounded {grp.TroopDisplayName} from Capital Stores:\n• Food: {healFood:N0}\n• Wood: {healWood:N0}\n• Iron: {healIron:N0}\n(Includes -{healDisc:0.#}% House of Mending Lv.{gar.HouseOfMendingLevel} discount)"
                    };
                    // The group's type, tier and wounded count are copied into locals, so the
                    // press handler heals the whole wounded count of this group as it was when the
                    // view was built.
                    var capTt = grp.TroopType;
                    var capTr = grp.Tier;
                    var capCnt = grp.WoundedCount;
                    healBtn.Pressed += () => NetworkClient.Instance.HealCapitalLevies(capTt, capTr, capCnt);
                    grpBox.AddChild(healBtn);
                }
            }
        }

        _bodyVBox.AddChild(levyCard);

        // ── 3. WAYSTONE AUTO-REINFORCE & DISPATCH LOG CARD ──────────────────────────
        var reinCard = CreateStyledRowCard();
        var reinMain = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        reinMain.AddThemeConstantOverride("separation", 8);
        reinCard.AddChild(reinMain);

        var reinHeader = new Label { Text = "⚡ WAYSTONE AUTO-REINFORCE & MINIMUM GARRISON FLOOR", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        reinHeader.AddThemeFontSizeOverride("font_size", 14);
        reinHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        reinMain.AddChild(reinHeader);

        var reinInfo = new Label
        {
            Text = "When an alliance member's city inside an owned territory zone is attacked while they have been offline 10+ minutes, the Capital Waystone automatically deploys Crown Levies to help defend. Losses come from the Capital garrison, wounded go to the House of Mending, survivors return in 20m, and levies never add to attacker loot. Cooldowns: 30m per target city, max 6 dispatches/hr per Capital.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        reinInfo.AddThemeFontSizeOverride("font_size", 11);
        reinInfo.AddThemeColorOverride("font_color", new Color(0.80f, 0.88f, 0.96f));
        reinMain.AddChild(reinInfo);

        // 3a. Per-player opt-out toggle
        var optRow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        optRow.AddThemeConstantOverride("h_separation", 10);
        reinMain.AddChild(optRow);

        // The toggle starts from the server-reported opt-out flag and sends each change at once,
        // with no draft or save step. It is not gated by `CanManageGarrisonSettings`, because it
        // applies only to the player's own city.
        var myOptOutToggle = new CheckButton { Text = "🚫 Opt Out of Waystone Auto-Reinforce for My City", ButtonPressed = gar.PlayerAutoReinforceOptOut, CustomMinimumSize = new Vector2(280, 48), TooltipText = "If enabled, the Capital will NOT automatically dispatch Crown Levies to your city when you are attacked while offline 10+ minutes." };
        myOptOutToggle.Toggled += on =>
        {
            NetworkClient.Instance.SetCapitalAutoReinforceOptOut(cap.CapitalId, on);
        };
        optRow.AddChild(myOptOutToggle);

        // 3b. Capital Garrison Settings
        var settingsRow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        settingsRow.AddThemeConstantOverride("h_separation", 10);
        settingsRow.AddThemeConstantOverride("v_separation", 6);
        reinMain.AddChild(settingsRow);

        // Unlike the opt-out toggle, this one starts from the draft field, not from
        // `gar.Settings`. Its changes stay local until the save button sends them.
        var enableToggle = new CheckButton
        {
            Text = "⚡ Enable Capital Auto-Reinforce",
            ButtonPressed = _garrisonDraftEnabled,
            Disabled = !gar.CanManageGarrisonSettings,
            CustomMinimumSize = new Vector2(230, 48),
            TooltipText = gar.CanManageGarrisonSettings ? "Toggle Waystone Auto-Reinforce for the entire alliance." : "Only the Alliance King (R5) can change Capital Auto-Reinforce settings."
        };
        settingsRow.AddChild(enableToggle);

        var floorModeDropdown = new OptionButton { CustomMinimumSize = new Vector2(175, 48), Disabled = !gar.CanManageGarrisonSettings, TooltipText = "Choose whether the Minimum Garrison Floor is set as a fixed levy count or a percentage of the current garrison." };
        floorModeDropdown.AddItem("Floor Mode: Count (#)");
        floorModeDropdown.AddItem("Floor Mode: Percent (%)");
        floorModeDropdown.Selected = _garrisonDraftIsPercent ? 1 : 0;
        settingsRow.AddChild(floorModeDropdown);

        // In percent mode the floor range is 0–100. In count mode it runs up to the garrison cap
        // but at least 5,000, so a cap of 3,000 gives 5,000 and a cap of 12,500 gives 12,500.
        int maxMin = _garrisonDraftIsPercent ? 100 : Math.Max(5000, gar.TotalGarrisonCap);

        // The slider and the spin box share range, step and starting value, so the two controls
        // always show the same floor.
        var minSlider = new HSlider { MinValue = 0, MaxValue = maxMin, Step = _garrisonDraftIsPercent ? 1 : 100, Value = Math.Clamp(_garrisonDraftMinValue, 0, maxMin), Editable = gar.CanManageGarrisonSettings, CustomMinimumSize = new Vector2(180, 32), SizeFlagsVertical = SizeFlags.ShrinkCenter, TooltipText = "Drag to adjust the Minimum Garrison Floor that Waystone Auto-Reinforce will never touch." };
        settingsRow.AddChild(minSlider);

        var minSpin = new SpinBox { MinValue = 0, MaxValue = maxMin, Step = _garrisonDraftIsPercent ? 1 : 100, Value = Math.Clamp(_garrisonDraftMinValue, 0, maxMin), Editable = gar.CanManageGarrisonSettings, Suffix = _garrisonDraftIsPercent ? "%" : "levies", CustomMinimumSize = new Vector2(140, 48), TooltipText = "Minimum Garrison Floor value." };
        settingsRow.AddChild(minSpin);

        // Live Preview Card
        var previewCard = CreateStyledRowCard();
        var workedExampleLbl = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        workedExampleLbl.AddThemeFontSizeOverride("font_size", 12);
        workedExampleLbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.95f, 0.88f));
        previewCard.AddChild(workedExampleLbl);
        reinMain.AddChild(previewCard);

        // Shows the worked example of the given settings, or of the unsaved drafts when null.
        void RefreshCapitalGarrisonPreview(CapitalGarrisonSettingsDto? settings)
        {
            // A null argument means "show the unsaved drafts", which are rebuilt through
            // `GarrisonDraftSettings` on every refresh.
            var s = settings ?? GarrisonDraftSettings(gar);
            var single = s.WorkedExample1Target;
            var dual = s.WorkedExample2Targets;
            // In percent mode the text shows both the percent and the levy count it resolves to,
            // because the auto-reinforce rules act on the computed count.
            string floorText = s.MinGarrisonIsPercent
                ? $"{s.MinGarrisonValue}% ({s.ComputedMinGarrisonCount:N0} levies)"
                : $"{s.ComputedMinGarrisonCount:N0} levies";
            // `PoolFraction` is a fraction formatted with no decimals after ×100, so 0.5 reads
            // "50% pool". The two-target line divides its pool between both targets.
            workedExampleLbl.Text =
                (s.AutoReinforceEnabled ? "⚡ Auto-Reinforce ON" : "⏸️ Auto-Reinforce OFF (no Crown Levies are dispatched)") + $"  ·  Minimum Garrison Floor: {floorText}\n" +
                $"📐 Worked Example (Garrison: {single.CurrentGarrison:N0} · Available above the floor: {single.AvailableLevies:N0}):\n" +
                $"• 1 offline member attacked (n=1, {single.PoolFraction * 100d:0}% pool): sends {single.SentPerTarget:N0} Crown Levies\n" +
                $"• 2 offline members attacked within 10m (n=2, {dual.PoolFraction * 100d:0}% pool / 2): sends {dual.SentPerTarget:N0} Crown Levies per target";
        }

        // The first render shows the last saved settings when any were saved in this panel, or
        // else the server's settings. The controls meanwhile show the drafts, and the first edit
        // switches the preview to the drafts.
        RefreshCapitalGarrisonPreview(_garrisonLivePreviewSettings ?? gar.Settings);
        // This guard is shared by the closures below. While code sets one control's value to
        // mirror the other, the guard makes the mirrored control's handler return early instead of
        // echoing the change back.
        bool syncingControls = false;

        enableToggle.Toggled += on =>
        {
            _garrisonDraftEnabled = on;
            RefreshCapitalGarrisonPreview(null);
        };
        // Switching mode converts the draft floor against `TotalGarrisonCap` with integer
        // truncation. For example, with a cap of 10,000, a count of 3,333 becomes 33%, and
        // switching back gives 3,300. With a cap of 0 the percent is 0.
        floorModeDropdown.ItemSelected += idx =>
        {
            bool isPct = idx == 1;
            if (_garrisonDraftIsPercent != isPct)
            {
                _garrisonDraftIsPercent = isPct;
                int newMax = isPct ? 100 : Math.Max(5000, gar.TotalGarrisonCap);
                int newStep = isPct ? 1 : 100;
                int convertedVal;
                if (isPct)
                {
                    long totalUnits = _garrisonDraftMinValue;
                    if (gar.TotalGarrisonCap > 0)
                        convertedVal = Math.Clamp((int)((totalUnits * 100.0) / gar.TotalGarrisonCap), 0, 100);
                    else
                        convertedVal = 0;
                }
                else
                {
                    // Percent to count scales by the cap and clamps to the new count range. For
                    // example, 25% of 10,000 gives 2,500.
                    convertedVal = Math.Clamp((int)((_garrisonDraftMinValue * gar.TotalGarrisonCap) / 100.0), 0, newMax);
                }
                _garrisonDraftMinValue = convertedVal;
                // `MaxValue` and `Step` are set before `Value` because Godot ranges clamp to the
                // current maximum. Setting 2,500 while the maximum is still 100 would store 100.
                syncingControls = true;
                minSpin.MaxValue = newMax;
                minSpin.Step = newStep;
                minSpin.Suffix = isPct ? "%" : "levies";
                minSpin.Value = _garrisonDraftMinValue;
                minSlider.MaxValue = newMax;
                minSlider.Step = newStep;
                minSlider.Value = _garrisonDraftMinValue;
                syncingControls = false;
            }
            RefreshCapitalGarrisonPreview(null);
        };
        // The slider and the spin box each update the draft and then mirror the value into the
        // other under the guard, so dragging one moves the other without a feedback loop.
        minSlider.ValueChanged += val =>
        {
            if (syncingControls) return;
            _garrisonDraftMinValue = (int)val;
            syncingControls = true;
            minSpin.Value = val;
            syncingControls = false;
            RefreshCapitalGarrisonPreview(null);
        };
        minSpin.ValueChanged += val =>
        {
            if (syncingControls) return;
            _garrisonDraftMinValue = (int)val;
            syncingControls = true;
            minSlider.Value = val;
            syncingControls = false;
            RefreshCapitalGarrisonPreview(null);
        };

        // The save button exists only for players who can manage the settings. For everyone else
        // the settings controls above are disabled or not editable, so drafts cannot change.
        if (gar.CanManageGarrisonSettings)
        {
            var saveSettingsBtn = new Button
            {
                Text = "💾 Save Garrison Settings (King)",
                CustomMinimumSize = new Vector2(220, 48),
                TooltipText = "Save the Capital Waystone Auto-Reinforce enable flag and Minimum Garrison Floor."
            };
            saveSettingsBtn.Pressed += () =>
            {
                // The draft that is sent is also kept as `_garrisonLivePreviewSettings`, so the
                // next build of this view previews what was just saved.
                var draft = GarrisonDraftSettings(gar);
                _garrisonLivePreviewSettings = draft;
                NetworkClient.Instance.SetCapitalGarrisonSettings(cap.CapitalId, draft);
            };
            settingsRow.AddChild(saveSettingsBtn);
        }

        _bodyVBox.AddChild(reinCard);

        // 3c. Dispatch Log
        var logCard = CreateStyledRowCard();
        var logMain = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        logMain.AddThemeConstantOverride("separation", 6);
        logCard.AddChild(logMain);

        // The header shows how many dispatches the Capital has used in the last hour out of its
        // hourly maximum, as reported in the garrison data.
        var logHeader = new Label { Text = $"📜 RECENT WAYSTONE AUTO-REINFORCE DISPATCHES (Last Hour: {gar.DispatchesLastHour} / {gar.MaxDispatchesPerHour})", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        logHeader.AddThemeFontSizeOverride("font_size", 14);
        logHeader.AddThemeColorOverride("font_color", new Color(0.96f, 0.88f, 0.50f));
        logMain.AddChild(logHeader);

        if (gar.RecentDispatches.Count == 0)
        {
            var noLogsLbl = new Label { Text = "No Waystone auto-reinforce dispatches recorded yet.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            noLogsLbl.AddThemeFontSizeOverride("font_size", 12);
            noLogsLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.8f, 0.88f));
            logMain.AddChild(noLogsLbl);
        }
        else
        {
            foreach (var ent in gar.RecentDispatches)
            {
                // Survivors are sent minus wounded minus lost, floored at 0. For example, 1,000 −
                // 300 − 200 = 500 survivors.
                int surv = Math.Max(0, ent.LeviesSent - ent.LeviesWounded - ent.LeviesLost);
                string returnInfo = "";
                if (surv > 0 && ent.SurvivorsReturnUtc.HasValue)
                {
                    // The return suffix is added only when some levies survived and a return time
                    // is known. A time that has already passed reads as returned; otherwise the
                    // suffix shows the remaining time.
                    int rSecs = (int)(ent.SurvivorsReturnUtc.Value - NetworkClient.Instance.GetServerNowUtc()).TotalSeconds;
                    returnInfo = rSecs > 0 ? $" · Returns in {FormatSecondsShort(rSecs)}" : " · Returned to Garrison";
                }
                var entLbl = new Label
                {
                    Text = $"• [{ent.DispatchedUtc:MM-dd HH:mm} UTC] Defended {ent.TargetPlayerName} vs {ent.AttackerDescription} (n={ent.ConcurrentTargetsN}): Sent {ent.LeviesSent:N0} Crown Levies ({surv:N0} survived, {ent.LeviesWounded:N0} wounded, {ent.LeviesLost:N0} lost{returnInfo})",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                entLbl.AddThemeFontSizeOverride("font_size", 12);
                entLbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.90f, 0.98f));
                logMain.AddChild(entLbl);
            }
        }

        _bodyVBox.AddChild(logCard);
    }

    /// <summary>
    /// One card of the military structures grid: the building and level, its current bonus, and
    /// the per-level rules as tooltip.
    /// </summary>
    private void AddMilitaryBuildingCard(HFlowContainer grid, string title, string bonusText, string tooltip)
    {
        // The minimum size gives every card the same footprint, so the flow container wraps them
        // into an even grid.
        var card = CreateStyledRowCard();
        card.CustomMinimumSize = new Vector2(210, 60);
        card.TooltipText = tooltip;

        var vbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 2);
        card.AddChild(vbox);

        var titleLbl = new Label { Text = title, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        titleLbl.AddThemeFontSizeOverride("font_size", 12);
        titleLbl.AddThemeColorOverride("font_color", new Color(0.96f, 0.86f, 0.50f));
        vbox.AddChild(titleLbl);

        var bonusLbl = new Label { Text = bonusText, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        bonusLbl.AddThemeFontSizeOverride("font_size", 11);
        bonusLbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.92f, 0.98f));
        vbox.AddChild(bonusLbl);

        grid.AddChild(card);
    }

    /// <summary>
    /// The garrison drafts as settings, with the minimum floor and both worked examples computed
    /// by the shared auto-reinforce rules against the garrison's available levies.
    /// </summary>
    private CapitalGarrisonSettingsDto GarrisonDraftSettings(CapitalGarrisonOverviewDto gar)
    {
        // The worked examples use the levies available now, while the floor is resolved against
        // the cap. The two examples differ only in the number of concurrent targets, 1 or 2.
        int current = gar.TotalAvailableLevies;
        int cap = gar.TotalGarrisonCap;
        return new CapitalGarrisonSettingsDto(
            _garrisonDraftEnabled,
            _garrisonDraftMinValue,
            _garrisonDraftIsPercent,
            AutoReinforceRules.ComputeMinGarrisonCount(cap, _garrisonDraftMinValue, _garrisonDraftIsPercent),
            AutoReinforceRules.ComputeWorkedExample(current, cap, _garrisonDraftMinValue, _garrisonDraftIsPercent, 1),
            AutoReinforceRules.ComputeWorkedExample(current, cap, _garrisonDraftMinValue, _garrisonDraftIsPercent, 2));
    }
}
