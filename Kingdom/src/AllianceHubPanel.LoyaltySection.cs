/*
 * Builds the member's loyalty view into the given container: a one-line standing summary, an
 * auto-reinforce opt-out card, a garrison reserve editor, a training order form, a list of held
 * squads and a heal button. The garrison editor keeps unsaved choices in the _garrisonDraft
 * fields; every change sends those drafts to the server for a preview and shows the worked example
 * it returns, while only the save button stores them. The training form writes its choices into
 * the _garrisonTrain fields that the dispatch request reads. Each server action reports through
 * SetStatus and then starts RefreshAllAndRebuildAsync without awaiting it. Everything after the
 * garrison card's title is built only when _capitalGarrisonData is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Capital;

public partial class AllianceHubPanel : PanelContainer
{
    // The member's loyalty standing shown by RenderMyLoyaltySection: reliability grade letter
    // (S, A, B ...), participation points this month and alliance calls fulfilled.
    private string _myReliabilityGrade = "";
    private double _myParticipationScore;
    private int _myAllianceCalls;

    /// <summary>
    /// Appends every card to parent in display order. If the garrison overview is null the method
    /// returns right after the garrison title, so the reserve editor, metric cards, training card,
    /// squad list and heal row are not built at all in that case.
    /// </summary>
    private void RenderMyLoyaltySection(VBoxContainer parent)
    {
        // Grades S, A and B get a descriptive suffix. Any other grade, including the empty
        // default, is shown exactly as stored, so an empty grade leaves an empty bold span in the
        // summary.
        string reliabilityLabel = _myReliabilityGrade == "S" ? "S — Stalwart" :
            _myReliabilityGrade == "A" ? "A — Reliable" :
            _myReliabilityGrade == "B" ? "B — Developing" : _myReliabilityGrade;

        // Only grade A is drawn in green. S and every other grade, including the empty one, use
        // the same gold as the card titles.
        string reliabilityColor = _myReliabilityGrade == "S" ? "#d6b161" :
            _myReliabilityGrade == "A" ? "#88b458" : "#d6b161";

        RichTextLabel summary = new RichTextLabel();
        summary.BbcodeEnabled = true;
        summary.FitContent = true;
        summary.CustomMinimumSize = new Vector2(0f, 30f);
        summary.AddThemeFontSizeOverride("normal_font_size", 12);
        // The participation score is a double but is printed with the "0" format, so 12.6 is shown
        // as "13 pt" and 12.4 as "12 pt".
        summary.Text = "🏅 [color=" + reliabilityColor + "][b]" + reliabilityLabel + "[/b][/color]   ·   " +
                    "📈 Participation [b]" + _myParticipationScore.ToString("0") + " pt[/b] this month   ·   " +
                    "✅ [b]" + _myAllianceCalls + "[/b] alliance calls fulfilled";

        parent.AddChild(summary);

        // The three cards share one style recipe: a dark fill, a 2 px left border with 1 px on the
        // other sides, 4 px corners and 6/4 px content margins. Only the border colour differs
        // between them.
        PanelContainer autoReinforceCard = new PanelContainer();
        StyleBoxFlat arStyle = new StyleBoxFlat();
        arStyle.BgColor = new Godot.Color(0.055f, 0.086f, 0.129f, 0.96f);
        arStyle.BorderColor = new Godot.Color(0.96f, 0.86f, 0.5f, 0.6f);
        arStyle.BorderWidthLeft = 2;
        arStyle.BorderWidthTop = 1;
        arStyle.BorderWidthRight = 1;
        arStyle.BorderWidthBottom = 1;
        arStyle.CornerRadiusTopLeft = 4;
        arStyle.CornerRadiusTopRight = 4;
        arStyle.CornerRadiusBottomLeft = 4;
        arStyle.CornerRadiusBottomRight = 4;
        arStyle.ContentMarginLeft = 6;
        arStyle.ContentMarginRight = 6;
        arStyle.ContentMarginTop = 4;
        arStyle.ContentMarginBottom = 4;
        autoReinforceCard.AddThemeStyleboxOverride("panel", arStyle);
        parent.AddChild(autoReinforceCard);

        VBoxContainer textCol = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        textCol.AddThemeConstantOverride("separation", 2);
        autoReinforceCard.AddChild(textCol);

        Label arTitle = new Label { Text = "⚔️ Auto-Reinforce During Alliance War (24-hour opt-in)" };
        arTitle.AddThemeFontSizeOverride("font_size", 12);
        arTitle.AddThemeColorOverride("font_color", new Godot.Color("#d6b161"));
        textCol.AddChild(arTitle);

        Label arDesc = new Label { Text = "Automatically dispatches raid responses to the top rallied ally directly from all idle units in your Capital at +15% combat strength. Traveling time: 5s to 45s base arrival time." };
        arDesc.AddThemeFontSizeOverride("font_size", 11);
        arDesc.AddThemeColorOverride("font_color", new Godot.Color("#aab6c2"));
        arDesc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        textCol.AddChild(arDesc);

        // The initial state comes from the locally saved setting, not from the server, so the
        // toggle shows whatever was last saved on this machine until the server's answer
        // overwrites that setting.
        CheckButton myOptOutToggle = new CheckButton
        {
            Text = "Always Opt-Out (Alliance Council member never borrows troops)",
            ButtonPressed = GameSettings.AutoReinforceOptOut,
            FocusMode = FocusModeEnum.None
        };
        myOptOutToggle.TooltipText = "When checked, your Capital troops will never auto-reinforce allies even if you accept queued calls manually.";
        myOptOutToggle.AddThemeFontSizeOverride("font_size", 11);

        // The handler is async, so the control can be freed while it waits. The validity check
        // runs only before the request, and nothing after the await touches the toggle itself.
        myOptOutToggle.Toggled += async (pressed) =>
        {
            if (!(Godot.GodotObject.IsInstanceValid(myOptOutToggle))) return;
            // Disabling the toggle before the await stops a second flip from sending an
            // overlapping request while the first is in flight. This handler never turns it back
            // on.
            myOptOutToggle.Disabled = true;
            UpdatePlayerAutoReinforceOptOutResponse r = await NetworkClient.Instance.UpdatePlayerAutoReinforceOptOutAsync(pressed);
            // The local setting takes the server's returned OptOut value rather than the pressed
            // state, so a refused change reverts to what the server reports. It is persisted even
            // when Success is false.
            GameSettings.AutoReinforceOptOut = r.OptOut;
            GameSettings.Save();
            SetStatus(r.Message, r.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
            _ = RefreshAllAndRebuildAsync();
        };
        textCol.AddChild(myOptOutToggle);

        PanelContainer garrisonCard = new PanelContainer();
        StyleBoxFlat gStyle = new StyleBoxFlat();
        gStyle.BgColor = new Godot.Color(0.055f, 0.086f, 0.129f, 0.96f);
        gStyle.BorderColor = new Godot.Color(0.11f, 0.33f, 0.55f, 0.8f);
        gStyle.BorderWidthLeft = 2;
        gStyle.BorderWidthTop = 1;
        gStyle.BorderWidthRight = 1;
        gStyle.BorderWidthBottom = 1;
        gStyle.CornerRadiusTopLeft = 4;
        gStyle.CornerRadiusTopRight = 4;
        gStyle.CornerRadiusBottomLeft = 4;
        gStyle.CornerRadiusBottomRight = 4;
        gStyle.ContentMarginLeft = 6;
        gStyle.ContentMarginRight = 6;
        gStyle.ContentMarginTop = 4;
        gStyle.ContentMarginBottom = 4;
        garrisonCard.AddThemeStyleboxOverride("panel", gStyle);
        parent.AddChild(garrisonCard);

        VBoxContainer gVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        gVBox.AddThemeConstantOverride("separation", 10);
        garrisonCard.AddChild(gVBox);

        Label gTitle = new Label { Text = "⚙️ Capital Garrison Settings & High-Tier Officer Recruitment" };
        gTitle.AddThemeFontSizeOverride("font_size", 13);
        gTitle.AddThemeColorOverride("font_color", new Godot.Color("#2ea3ff"));
        gVBox.AddChild(gTitle);

        // The garrison overview is read once into a local, and every closure below captures that
        // snapshot rather than re-reading the field. A later assignment to _capitalGarrisonData
        // does not reach these handlers until the section is built again.
        CapitalGarrisonOverviewDto gar = _capitalGarrisonData;
        if (gar == null) { return; }

        GridContainer statsGrid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        statsGrid.AddThemeConstantOverride("hseparation", 8);
        statsGrid.AddThemeConstantOverride("vseparation", 4);
        gVBox.AddChild(statsGrid);

        Label benefitsHdr = new Label { Text = "🏅 Levy Quartermaster Benefits:" };
        benefitsHdr.AddThemeFontSizeOverride("font_size", 11);
        benefitsHdr.AddThemeColorOverride("font_color", new Godot.Color("#aab6c2"));
        statsGrid.AddChild(benefitsHdr);
        statsGrid.AddChild(new Label());

        foreach (string ben in gar.UnlockedTierBenefits)
        {
            Label lbl = new Label { Text = "  • " + ben };
            lbl.AddThemeFontSizeOverride("font_size", 10);
            lbl.AddThemeColorOverride("font_color", new Godot.Color("#90ee90"));
            statsGrid.AddChild(lbl);

            if (ben.Contains("Tier 4"))
            {
                Label tierNote = new Label { Text = "     ✦ High-Tier Vanguard and Arbalist Skirmishers hit harder, resist damage, and have superior dodge chances." };
                tierNote.AddThemeFontSizeOverride("font_size", 9);
                statsGrid.AddChild(tierNote);
            }
            else
            {
                statsGrid.AddChild(new Label { Text = "" });
            }
        }

        Label settingsHdr = new Label { Text = "🛡️ Defensive Reserve Settings:" };
        settingsHdr.AddThemeFontSizeOverride("font_size", 11);
        settingsHdr.AddThemeColorOverride("font_color", new Godot.Color("#34c6ff"));
        gVBox.AddChild(settingsHdr);

        // The drafts are reset from the server settings on every build, so any unsaved slider or
        // mode change is discarded whenever the panel is rebuilt, for example after another
        // action's refresh.
        _garrisonDraftEnabled = gar.Settings.AutoReinforceEnabled;
        _garrisonDraftIsPercent = gar.Settings.MinGarrisonIsPercent;
        _garrisonDraftMinValue = gar.Settings.MinGarrisonValue;
        _garrisonLivePreviewSettings = gar.Settings;

        // Created here, before the handlers whose preview writes it; it is added below the slider
        // row.
        Label workedExampleLbl = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        workedExampleLbl.AddThemeFontSizeOverride("font_size", 10);

        CheckButton autoToggle = new CheckButton
        {
            Text = "Auto-Borrow Untouchable Reserve Levies During Alliance War Calls",
            ButtonPressed = _garrisonDraftEnabled,
            FocusMode = FocusModeEnum.None
        };
        autoToggle.TooltipText = "Dynamically calculates and borrows reserve units within your remaining garrison reserve.";
        autoToggle.AddThemeFontSizeOverride("font_size", 11);
        autoToggle.Toggled += async (pressed) =>
        {
            _garrisonDraftEnabled = pressed;
            await RefreshLiveGarrisonPreviewAsync();
        };
        gVBox.AddChild(autoToggle);

        HBoxContainer modeRow = new HBoxContainer();
        modeRow.AddThemeConstantOverride("separation", 10);
        gVBox.AddChild(modeRow);

        Label modeLbl = new Label { Text = "Always Keep Untouchable Reserve:" };
        modeLbl.AddThemeFontSizeOverride("font_size", 11);
        modeLbl.AddThemeColorOverride("font_color", new Godot.Color("#cfd5c6"));
        modeRow.AddChild(modeLbl);

        OptionButton modeOpt = new OptionButton();
        modeOpt.AddItem("Absolute Unit Levies", 0);
        modeOpt.AddItem("Percentage of Total Garrison Cap", 1);
        modeOpt.Selected = _garrisonDraftIsPercent ? 1 : 0;
        modeRow.AddChild(modeOpt);

        HBoxContainer sliderRow = new HBoxContainer();
        sliderRow.AddThemeConstantOverride("separation", 10);
        gVBox.AddChild(sliderRow);

        Label sliderLbl = new Label { Text = "Reserve Value:" };
        sliderLbl.AddThemeFontSizeOverride("font_size", 11);
        sliderLbl.AddThemeColorOverride("font_color", new Godot.Color("#cfd5c6"));
        sliderRow.AddChild(sliderLbl);

        // In percent mode the range is 0 to 100. In absolute mode it is at least 0 to 5000: a cap
        // of 3200 still allows 5000, while a cap of 12000 allows 12000. The step is 100 levies in
        // absolute mode.
        int maxCap = _garrisonDraftIsPercent ? 100 : Math.Max(5000, gar.TotalGarrisonCap);
        // Value is set in the initializer, before any ValueChanged handler is attached, so
        // building the slider and spin box sends no preview request.
        HSlider minSlider = new HSlider
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MinValue = 0.0,
            MaxValue = maxCap,
            Step = _garrisonDraftIsPercent ? 1.0 : 100.0,
            Value = _garrisonDraftMinValue
        };
        sliderRow.AddChild(minSlider);

        SpinBox minSpin = new SpinBox
        {
            MinValue = 0.0,
            MaxValue = maxCap,
            Step = _garrisonDraftIsPercent ? 1.0 : 100.0,
            Value = _garrisonDraftMinValue,
            CustomMinimumSize = new Vector2(120f, 0f),
            Suffix = _garrisonDraftIsPercent ? "%" : "levies"
        };
        sliderRow.AddChild(minSpin);

        gVBox.AddChild(workedExampleLbl);

        // A null argument falls back to the settings captured at build time. The 1-target and
        // 2-target examples come straight from the server; the only value worked out here is the
        // remaining garrison, CurrentGarrison minus SentPerTarget. For example, 4000 minus 600 is
        // shown as "3,400".
        void RefreshWorkedExampleText(CapitalGarrisonSettingsDto sDto)
        {
            CapitalGarrisonSettingsDto settings = sDto ?? gar.Settings;
            AutoReinforcePreviewCalculation single = settings.WorkedExample1Target;
            AutoReinforcePreviewCalculation dual = settings.WorkedExample2Targets;
            // In percent mode the floor is shown both as the stored percentage and as the levy
            // count from the single-target example, so a value of 20 appears as "20% (N levies)".
            // In absolute mode only the levy count is shown.
            string floorText = settings.MinGarrisonIsPercent
                ? $"{settings.MinGarrisonValue}% ({single.MinGarrisonReserved:N0} levies)"
                : $"{single.MinGarrisonReserved:N0} levies";
            workedExampleLbl.Text =
                $"📐 Server-Computed Worked Example (Current Garrison: {single.CurrentGarrison:N0} · Untouchable Min Floor: {floorText} · Available Pool: {single.AvailableLevies:N0}):\n" +
                $"• 1 Offline Member Attacked (n=1, {single.PoolFraction * 100d:0}% pool): Sends {single.SentPerTarget:N0} Crown Levies (Remaining Garrison: {single.CurrentGarrison - single.SentPerTarget:N0} >= {single.MinGarrisonReserved:N0})\n" +
                $"• 2 Offline Members Attacked within 10m (n=2, {dual.PoolFraction * 100d:0}% pool / 2): Sends {dual.SentPerTarget:N0} Crown Levies per target";
        }

        // Sends the current drafts, not the saved settings, so the preview reflects unsaved edits.
        // Each control change sends its own request, and whichever successful response is handled
        // last decides the text.
        async Task RefreshLiveGarrisonPreviewAsync()
        {
            PreviewGarrisonSettingsResponse preview = await NetworkClient.Instance.PreviewGarrisonSettingsAsync(_garrisonDraftEnabled, _garrisonDraftMinValue, _garrisonDraftIsPercent);
            // The label is checked after the await because the panel may have been rebuilt or
            // freed while the request was in flight. A failed or empty response leaves both the
            // text and _garrisonLivePreviewSettings unchanged.
            if (preview.Success && preview.Settings != null && Godot.GodotObject.IsInstanceValid(workedExampleLbl))
            {
                _garrisonLivePreviewSettings = preview.Settings;
                RefreshWorkedExampleText(preview.Settings);
            }
        }

        // Shared by the three handlers below. Setting a slider or spin box Value in Godot emits
        // its ValueChanged signal, so without this flag updating one control would fire the
        // other's handler, which would echo back and send extra preview requests.
        bool syncingControls = false;
        // The flag stays on while the range, step and values are reset. Any ValueChanged signals
        // those assignments trigger return early, and one preview request is sent at the end.
        modeOpt.ItemSelected += async (long idx) =>
        {
            syncingControls = true;
            _garrisonDraftIsPercent = idx == 1;
            int dynamicMax = _garrisonDraftIsPercent ? 100 : Math.Max(5000, gar.TotalGarrisonCap);
            
            minSlider.MaxValue = dynamicMax;
            minSlider.Step = _garrisonDraftIsPercent ? 1.0 : 100.0;
            minSpin.MaxValue = dynamicMax;
            minSpin.Step = _garrisonDraftIsPercent ? 1.0 : 100.0;
            minSpin.Suffix = _garrisonDraftIsPercent ? "%" : "levies";

            // Switching to percent clamps the draft into 0 to 100, so 2500 levies becomes 100%.
            // Switching back clamps into 0 to dynamicMax, which keeps a percent value unchanged as
            // a levy count.
            _garrisonDraftMinValue = _garrisonDraftIsPercent ? Math.Clamp(_garrisonDraftMinValue, 0, 100) : Math.Clamp(_garrisonDraftMinValue, 0, dynamicMax);
            minSlider.Value = _garrisonDraftMinValue;
            minSpin.Value = _garrisonDraftMinValue;
            syncingControls = false;
            await RefreshLiveGarrisonPreviewAsync();
        };

        // Ignored while another handler is pushing values. Otherwise it rounds the slider value
        // into the draft and mirrors it to the spin box before requesting a preview.
        minSlider.ValueChanged += async (double val) =>
        {
            if (syncingControls) { return; }
            syncingControls = true;
            _garrisonDraftMinValue = (int)Math.Round(val);
            minSpin.Value = _garrisonDraftMinValue;
            syncingControls = false;
            await RefreshLiveGarrisonPreviewAsync();
        };

        // The mirror image of the slider handler. A typed spin box value is rounded, copied to the
        // slider and then previewed.
        minSpin.ValueChanged += async (double val) =>
        {
            if (syncingControls) { return; }
            syncingControls = true;
            _garrisonDraftMinValue = (int)Math.Round(val);
            minSlider.Value = _garrisonDraftMinValue;
            syncingControls = false;
            await RefreshLiveGarrisonPreviewAsync();
        };

        // The button is placed above the metric cards, but its handler is attached further down.
        // It is active once the method returns.
        Button saveSettingsBtn = new Button { Text = "Save Garrison Settings" };
        gVBox.AddChild(saveSettingsBtn);

        HFlowContainer milGrid = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        milGrid.AddThemeConstantOverride("h_separation", 8);
        milGrid.AddThemeConstantOverride("v_separation", 8);
        gVBox.AddChild(milGrid);

        // Each call appends one fixed-size card with a hover tip to the flow container, so the
        // cards wrap onto new rows when the panel is too narrow for all of them.
        void AddMetric(string title, string val, string tip)
        {
            PanelContainer metricCard = CreateStyledRowCard();
            metricCard.CustomMinimumSize = new Vector2(210f, 56f);
            metricCard.TooltipText = tip;

            VBoxContainer metricVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            metricVBox.AddThemeConstantOverride("separation", 2);
            metricCard.AddChild(metricVBox);

            Label lblTitle = new Label { Text = title, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            lblTitle.AddThemeFontSizeOverride("font_size", 12);
            lblTitle.AddThemeColorOverride("font_color", new Godot.Color("#f5db80"));
            metricVBox.AddChild(lblTitle);

            Label lblVal = new Label { Text = val, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            lblVal.AddThemeFontSizeOverride("font_size", 11);
            lblVal.AddThemeColorOverride("font_color", new Godot.Color("#d6ebf9"));
            metricVBox.AddChild(lblVal);

            milGrid.AddChild(metricCard);
        }

        AddMetric("📥 Elite Barracks Tier 4", gar.BarracksLevel + " / 25", "Controls Tier 4 High-Tier recruitment & maximum unit caps.");
        AddMetric("📊 Total Capital Caps", gar.TotalGarrisonCap.ToString("N0") + " Crown Levies", "Total protected garrison limit in Capital.");
        AddMetric("🛡️ Shields Total", gar.TotalShields.ToString("N0"), "Total physical armor and defense shields in Capital.");
        AddMetric("⚔️ Weapons Total", gar.TotalWeapons.ToString("N0"), "Total military weapons in Capital.");

        // Fills the worked example from the build-time settings straight away without a network
        // call. The label stays empty until this point.
        RefreshWorkedExampleText(gar.Settings);

        // Saves the three drafts. The server's returned settings, when present, replace the live
        // preview settings, and the refresh is started whether or not the save succeeded.
        saveSettingsBtn.Pressed += async () =>
        {
            // The button is disabled before the await to block a repeat press while the request is
            // pending.
            saveSettingsBtn.Disabled = true;
            UpdateGarrisonSettingsResponse r = await NetworkClient.Instance.UpdateGarrisonSettingsAsync(_garrisonDraftEnabled, _garrisonDraftMinValue, _garrisonDraftIsPercent);
            SetStatus(r.Message, r.Success ? Colors.LightGreen : Colors.Salmon);
            if (r.Settings != null)
            {
                _garrisonLivePreviewSettings = r.Settings;
            }
            _ = RefreshAllAndRebuildAsync();
        };

        PanelContainer trainCard = new PanelContainer();
        StyleBoxFlat tStyle = new StyleBoxFlat();
        tStyle.BgColor = new Godot.Color(0.055f, 0.086f, 0.129f, 0.96f);
        tStyle.BorderColor = new Godot.Color(0.83f, 0.67f, 0.22f, 0.8f);
        tStyle.BorderWidthLeft = 2;
        tStyle.BorderWidthTop = 1;
        tStyle.BorderWidthRight = 1;
        tStyle.BorderWidthBottom = 1;
        tStyle.CornerRadiusTopLeft = 4;
        tStyle.CornerRadiusTopRight = 4;
        tStyle.CornerRadiusBottomLeft = 4;
        tStyle.CornerRadiusBottomRight = 4;
        tStyle.ContentMarginLeft = 6;
        tStyle.ContentMarginRight = 6;
        tStyle.ContentMarginTop = 4;
        tStyle.ContentMarginBottom = 4;
        trainCard.AddThemeStyleboxOverride("panel", tStyle);
        parent.AddChild(trainCard);

        VBoxContainer tVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        tVBox.AddThemeConstantOverride("separation", 10);
        trainCard.AddChild(tVBox);

        Label tTitle = new Label { Text = "📥 Train Crown Levies for Defense & Inventory Raid Offense" };
        tTitle.AddThemeFontSizeOverride("font_size", 13);
        tTitle.AddThemeColorOverride("font_color", new Godot.Color("#d4af37"));
        tVBox.AddChild(tTitle);

        // The option list is filled in this order, and the handlers map a selected index back to a
        // unit type through this same array. Reordering the array changes which unit each entry
        // trains.
        TroopType[] combatTypes = {
            TroopType.CrownLevy, TroopType.CrownSkirmisher, TroopType.CrownArbalist,
            TroopType.CrownCrossbow, TroopType.CrownMedium, TroopType.CrownHeavy,
            TroopType.CrownKnight, TroopType.CrownMounted
        };

        HBoxContainer typeRow = new HBoxContainer();
        typeRow.AddThemeConstantOverride("separation", 10);
        tVBox.AddChild(typeRow);

        Label typeLbl = new Label { Text = "Unit Class:" };
        typeLbl.AddThemeFontSizeOverride("font_size", 11);
        typeLbl.AddThemeColorOverride("font_color", new Godot.Color("#cfd5c6"));
        typeRow.AddChild(typeLbl);

        OptionButton typeOpt = new OptionButton();
        foreach (TroopType tt in combatTypes)
        {
            typeOpt.AddItem(GameConstants.GetTroopDisplayName(tt), (int)tt);
        }
        typeRow.AddChild(typeOpt);

        OptionButton tierOpt = new OptionButton();
        // Each item id equals the tier number, but the handlers work from the selected index plus
        // one, so items must stay in ascending tier order starting at 1.
        tierOpt.AddItem("Tier 1 (Base Tier)", 1);
        tierOpt.AddItem("Tier 2 (+35% Stats)", 2);
        tierOpt.AddItem("Tier 3 (+72% Stats)", 3);
        tierOpt.AddItem("Tier 4 (+118% Stats)", 4);
        typeRow.AddChild(tierOpt);

        HBoxContainer cntRow = new HBoxContainer();
        cntRow.AddThemeConstantOverride("separation", 10);
        tVBox.AddChild(cntRow);

        Label cntLbl = new Label { Text = "Quantity:" };
        cntLbl.AddThemeFontSizeOverride("font_size", 11);
        cntLbl.AddThemeColorOverride("font_color", new Godot.Color("#cfd5c6"));
        cntRow.AddChild(cntLbl);

        // Quantity is limited to 1 to 5000 in steps of 50, starting at 100.
        SpinBox cntSpin = new SpinBox { MinValue = 1, MaxValue = 5000, Step = 50, Value = 100 };
        cntRow.AddChild(cntSpin);

        Label costPreviewLbl = new Label { Text = "" };
        costPreviewLbl.AddThemeFontSizeOverride("font_size", 10);
        costPreviewLbl.AddThemeColorOverride("font_color", new Godot.Color("#7a8794"));
        tVBox.AddChild(costPreviewLbl);

        // Reads the three controls directly. Barracks level is floored at 1, so a level 0 overview
        // is priced as level 1. The food cost is multiplied by the tier multiplier and rounded up:
        // a base cost of 1234 with a multiplier of 1.5 gives ceil(1851.0) = 1851. The duration is
        // never shown as less than one second.
        void UpdateTrainPreview()
        {
            // Clamping turns an unselected option (-1) into index 0, which is the first unit type,
            // and the tier clamp turns it into tier 1.
            TroopType tt = combatTypes[Math.Clamp(typeOpt.Selected, 0, combatTypes.Length - 1)];
            int tier = Math.Clamp(tierOpt.Selected + 1, 1, 4);
            int count = Math.Max(1, (int)cntSpin.Value);
            double m = Kingdom.Shared.Capital.CapitalRules.GetCrownLevyTierMultiplier(tier);
            long cost = (long)Math.Ceiling(GameConstants.GetTrainingFoodCost(Math.Max(1, gar.BarracksLevel), count, tt) * m);
            int dur = Math.Max(1, GameConstants.GetTrainingDurationSeconds(Math.Max(1, gar.BarracksLevel), count, tt));
            costPreviewLbl.Text = "🌾 Cost: " + GameLoopManager.FormatMetric(cost) + " Capital Food  ·  ⏱️ " + FormatSecondsShort(dur);
            // The tooltip compares the exact cost with the food held in _capitalData's stores. The
            // visible line uses the shortened metric format.
            costPreviewLbl.TooltipText = $"Exact Capital Food Cost: {cost:N0} (Available in Capital Stores: {_capitalData.Stores.Food:N0})\nTraining Duration: {dur:N0} seconds";
        }

        // The preview reads the controls directly, while the training order sends these fields,
        // which are set from the controls on build and then by these handlers.
        typeOpt.ItemSelected += (long idx) => { _garrisonTrainType = combatTypes[Math.Clamp((int)idx, 0, combatTypes.Length - 1)]; UpdateTrainPreview(); };
        tierOpt.ItemSelected += (long idx) => { _garrisonTrainTier = Math.Clamp((int)idx + 1, 1, 4); UpdateTrainPreview(); };
        cntSpin.ValueChanged += (double val) => { _garrisonTrainCount = Math.Max(1, (int)val); UpdateTrainPreview(); };
        // Seeds the order fields from the controls' starting state. Without these lines a dispatch
        // made before any control changes would send whatever values the fields held from an
        // earlier build.
        _garrisonTrainType = combatTypes[Math.Clamp(typeOpt.Selected, 0, combatTypes.Length - 1)];
        _garrisonTrainTier = Math.Clamp(tierOpt.Selected + 1, 1, 4);
        _garrisonTrainCount = Math.Max(1, (int)cntSpin.Value);
        UpdateTrainPreview();

        Button trainBtn = new Button { Text = "Dispatch Training Order to Capital Queue" };
        tVBox.AddChild(trainBtn);

        trainBtn.Pressed += OnTrainPressedAsync;
        // A local async void handler keeps access to the captured button and fields. The response
        // overview, when present, is stored in the shared garrison field before the refresh
        // starts, and the refresh runs whether or not the order succeeded.
        async void OnTrainPressedAsync()
        {
            trainBtn.Disabled = true;
            TrainCrownLeviesResponse r = await NetworkClient.Instance.TrainCrownLeviesAsync(_garrisonTrainType, _garrisonTrainCount, _garrisonTrainTier);
            SetStatus(r.Message, r.Success ? Colors.LightGreen : Colors.Salmon);
            if (r.Overview != null)
            {
                _capitalGarrisonData = r.Overview;
            }
            _ = RefreshAllAndRebuildAsync();
        }

        // Melee squads are the non-perishable Levy, Knight, Mounted, Medium and Heavy entries.
        // Ranged squads are the non-perishable Skirmisher, Arbalist and Crossbow entries.
        // Perishable entries appear in neither list.
        LevyTroopHit[] melee = gar.Levies.Where(h => !h.Perishable &&
            (h.Type == TroopType.CrownLevy || h.Type == TroopType.CrownKnight || h.Type == TroopType.CrownMounted || h.Type == TroopType.CrownMedium || h.Type == TroopType.CrownHeavy)).ToArray();
        LevyTroopHit[] ranged = gar.Levies.Where(h => !h.Perishable &&
            (h.Type == TroopType.CrownSkirmisher || h.Type == TroopType.CrownArbalist || h.Type == TroopType.CrownCrossbow)).ToArray();
        // Heal candidates need MinHp above zero and must be a Levy or one of the three ranged
        // types. Perishable entries are not excluded here, and Knight, Mounted, Medium and Heavy
        // squads are never picked for healing.
        LevyTroopHit[] healable = gar.Levies.Where(h => h.MinHp > 0 &&
            (h.Type == TroopType.CrownLevy || h.Type == TroopType.CrownSkirmisher || h.Type == TroopType.CrownArbalist || h.Type == TroopType.CrownCrossbow)).ToArray();

        // Tier 1 or below gives cloth, tier 2 steel and leather, tier 3 full plate, and any tier
        // from 4 up gives the last entry.
        string Mat(LevyTroopHit t) { return t.Tier <= 1 ? "Styled Cloth / Hide Padding" : (t.Tier == 2 ? "Steel Plate / Leather Armor" : (t.Tier == 3 ? "Full Steel Plate+" : "Mithril / Superior Gold-Blue Plate")); }
        // The type is checked first. Only Levy, Medium and Heavy squads fall through to the tier
        // test, where tier 3 or higher gets axe and hammer and lower tiers get spears.
        string Wep(LevyTroopHit t) { return t.Type == TroopType.CrownCrossbow ? "Heavy Crossbow / Longbow" : (t.Type == TroopType.CrownArbalist ? "Yeoman Longbow" : (t.Type == TroopType.CrownSkirmisher ? "Shortbow / Light Thrown Lances" : (t.Type == TroopType.CrownMounted ? "Standard Lance / Light Mounted Weapons" : (t.Type == TroopType.CrownKnight ? "Morningstar / Fine Plate Flail" : (t.Tier >= 3 ? "Battle Axe / Warhammer" : "Power Spear / Free Peasant Spear"))))); }
        // The three ranged types get a wooden shield. Every other type gets the heavy shield.
        string Shd(LevyTroopHit t) { return t.Type == TroopType.CrownCrossbow || t.Type == TroopType.CrownArbalist || t.Type == TroopType.CrownSkirmisher ? "Standard Wooden Shield" : "Heavy Heater / Tower Shield"; }

        // Appends one card per squad to the training card's column, after the train button. The
        // border colour c is reused at 80% opacity for the strength line.
        void DrawSquad(string title, Godot.Color c, LevyTroopHit h)
        {
            PanelContainer card = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            StyleBoxFlat s = new StyleBoxFlat { BgColor = new Godot.Color("#0c1015"), BorderColor = c, BorderWidthTop = 2, CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6 };
            card.AddThemeStyleboxOverride("panel", s);
            tVBox.AddChild(card);

            VBoxContainer vb = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            vb.AddThemeConstantOverride("separation", 3);
            card.AddChild(vb);

            Label l1 = new Label { Text = title };
            l1.AddThemeFontSizeOverride("font_size", 11);
            l1.AddThemeColorOverride("font_color", new Godot.Color("#ffffff"));
            vb.AddChild(l1);

            Label l2 = new Label { Text = $"🪖 {Wep(h)}   🛡️ {Shd(h)}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            l2.AddThemeFontSizeOverride("font_size", 10);
            l2.AddThemeColorOverride("font_color", new Godot.Color("#cfd5c6"));
            vb.AddChild(l2);

            // The strength line shows the squad's Count with the "Squads" label. It is not
            // multiplied by tier here.
            Label l3 = new Label { Text = $"🔋 Combat Strength (Attack/HP x Tier): {h.Count:N0} Squads   📦 Material: {Mat(h)}" };
            l3.AddThemeFontSizeOverride("font_size", 10);
            l3.AddThemeColorOverride("font_color", new Godot.Color(c.R, c.G, c.B, 0.8f));
            vb.AddChild(l3);
        }

        if (melee.Length > 0)
        {
            // Higher tiers come first. OrderByDescending is stable, so squads of equal tier keep
            // their order from the overview's Levies list. All melee cards are drawn before any
            // ranged card.
            foreach (var m in melee.OrderByDescending(x => x.Tier)) { DrawSquad("⚔️ Melee Vanguard / Heavy Troop", new Godot.Color("#d6b161"), m); }
        }
        if (ranged.Length > 0)
        {
            foreach (var r in ranged.OrderByDescending(x => x.Tier)) { DrawSquad("🏹 Skirmisher / Arbalist / Crossbow Marksman", new Godot.Color("#2ea3ff"), r); }
        }

        Label healHdr = new Label { Text = "🩸 High-Tier Medic Battlefield Dressing" };
        healHdr.AddThemeFontSizeOverride("font_size", 12);
        healHdr.AddThemeColorOverride("font_color", new Godot.Color("#d6b161"));
        tVBox.AddChild(healHdr);

        HBoxContainer healRow = new HBoxContainer();
        healRow.AddThemeConstantOverride("separation", 12);
        tVBox.AddChild(healRow);

        // Both figures come straight from the overview. The 4h batch time is fixed text, not a
        // value read from the server.
        Label healLbl = new Label { Text = $"Injured Wounded HP: {gar.MedicInjuredCount} squads  ·  Recovery Rate: {gar.HealBatchSize} squads/batch (4h)" };
        healLbl.AddThemeFontSizeOverride("font_size", 11);
        healLbl.AddThemeColorOverride("font_color", new Godot.Color("#cfd5c6"));
        healRow.AddChild(healLbl);

        Button healBtn = new Button { Text = $"Heal Top-Tier Wounded (+1 Batch, 100 Full Barrels)" };
        healBtn.TooltipText = "Heals tank/classic ranged wounded HP first, then skirmish wounded HP. Tracked separately from active troop layout.";
        healRow.AddChild(healBtn);

        // Defaults are used when no squad qualifies, so the button still sends a CrownLevy, tier
        // 1, count 1 request, and the server's reply decides the outcome.
        TroopType healType = TroopType.CrownLevy; int healTier = 1, healCount = 1;
        // Picks the highest-tier candidate with a positive Count. Ties go to the first one in the
        // Levies order, and that squad's whole Count is sent as the heal amount.
        var healTarget = healable.Where(h => h.Count > 0).OrderByDescending(h => h.Tier).FirstOrDefault();
        if (healTarget != null) { healType = healTarget.Type; healTier = healTarget.Tier; healCount = healTarget.Count; }

        healBtn.Pressed += OnHealPressedAsync;
        // The heal type, tier and count are captured when the section is built, so a press always
        // targets the squad chosen then until the panel is rebuilt. Like the train handler, it
        // stores any returned overview before starting the refresh.
        async void OnHealPressedAsync()
        {
            healBtn.Disabled = true;
            HealCrownLeviesResponse r = await NetworkClient.Instance.HealCrownLeviesAsync(healType, healTier, healCount);
            SetStatus(r.Message, r.Success ? Colors.LightGreen : Colors.Salmon);
            if (r.Overview != null)
            {
                _capitalGarrisonData = r.Overview;
            }
            _ = RefreshAllAndRebuildAsync();
        }
    }
}
