/*
 * Builds the Capital Works part of the alliance hub panel: a card for each capital project, a
 * contribute dialog with a live merit estimate, and a ledger view of member merit and recent
 * contributions. A card's contribute button opens the dialog. The dialog resets a set of
 * per-dialog fields, then builds sliders and a spin box whose change handlers write those fields
 * and call RecalcContributionPreview. That method passes the fields to
 * ShowContributionMeritPreview, which does the merit math through
 * CapitalRules.CalculateContributionMerit. The confirm button sends the stored project id to
 * ExecuteContributeCapitalProject. Data is read from _capitalProjectsData and _capitalLedgerData
 * as they stand when each view is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

/// <summary>
/// AllianceHubPanel — Capital Works UI
/// </summary>
public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Returns a card with a title row, action buttons for projects that are not completed, a
    /// funding progress bar, a line of remaining resource needs and, when present, the top
    /// contributors. The caller decides where the card is placed.
    /// </summary>
    private PanelContainer CreateCapitalProjectCard(CapitalProjectDto proj, bool isCompleted)
    {
        PanelContainer card = CreateStyledRowCard();
        VBoxContainer vbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 6);
        card.AddChild(vbox);

        HBoxContainer topRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        topRow.AddThemeConstantOverride("separation", 10);
        vbox.AddChild(topRow);

        // Picks the status suffix by project status. For example, Funding at 42.56 shows "📦
        // Funding (42.6%)", because the "0.#" format keeps at most one decimal. A Completed
        // project with no CompletedUtc leaves the parentheses empty. Any other status falls back
        // to StatusName.
        string statusStr = proj.Status switch
        {
            CapitalProjectStatus.Funding => $"📦 Funding ({proj.FundingProgressPercent:0.#}%)",
            CapitalProjectStatus.Building => $"🔨 Building ({FormatSecondsShort(proj.SecondsRemaining)} left · 🤝 Helps: {proj.HelpsReceived}/{proj.MaxHelps})",
            CapitalProjectStatus.Completed => $"✅ Completed ({proj.CompletedUtc?.ToLocalTime():MMM dd HH:mm})",
            _ => proj.StatusName
        };

        Label lblTitle = new Label
        {
            Text = $"🏰 {proj.BuildingDisplayName} (Lv.{proj.CurrentLevel} → Lv.{proj.TargetLevel})  ·  {statusStr}\n" +
                   $"✨ Next Effect: {proj.NextEffectText}  ·  Started by {proj.StartedByName}",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        lblTitle.AddThemeFontSizeOverride("font_size", 13);
        lblTitle.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.45f));
        topRow.AddChild(lblTitle);

        // Completed projects get no contribute or help buttons, so the card is display-only.
        if (!isCompleted)
        {
            // Contribute Button
            var capturedProj = proj;
            // Funding projects get the resource wording. Every other status that is not completed,
            // including Building, gets the speedup wording, while the same handler opens the
            // dialog in both cases.
            Button btnContribute = new Button
            {
                Text = proj.Status == CapitalProjectStatus.Funding ? "🤝 Contribute Resources" : "⏩ Contribute Speedups"
            };
            btnContribute.CustomMinimumSize = new Vector2(170f, 34f);
            btnContribute.TooltipText = proj.Status == CapitalProjectStatus.Funding
                ? "Contribute Food, Wood, Stone, Iron, Gold, or Alliance Funds to earn Merit and fund this project."
                : "Contribute Speedup time to accelerate construction and earn Merit.";
            btnContribute.Pressed += () => OpenContributeCapitalProjectSubModal(capturedProj);
            topRow.AddChild(btnContribute);

            if (proj.Status == CapitalProjectStatus.Building)
            {
                var btnHelp = new Button
                {
                    Text = $"🤝 Alliance Help ({proj.HelpsReceived}/{proj.MaxHelps})"
                };
                btnHelp.CustomMinimumSize = new Vector2(170f, 34f);
                // The button is disabled once HelpsReceived reaches MaxHelps, so a card built at
                // the limit cannot send a help. The count only refreshes when the card is rebuilt.
                btnHelp.Disabled = proj.HelpsReceived >= proj.MaxHelps;
                btnHelp.TooltipText = "Send or request Alliance Help on this Capital construction timer (up to 30 helps, -1% or min 60s per help).";
                btnHelp.Pressed += () => ExecuteSendCapitalProjectHelp(proj.Id);
                topRow.AddChild(btnHelp);
            }
        }

        // Resource Requirements Row
        var resParts = new List<string>();
        var tipParts = new List<string>();
        // Adds one segment for each resource that has a requirement; resources with required <= 0
        // are left out of both the row and its tooltip. For example, required 10,000 with 12,500
        // contributed clamps remaining to 0 and shows "✔️ / 10,000", while the tooltip keeps the
        // raw 12,500.
        void AddResReq(string icon, long contributed, long required)
        {
            if (required <= 0) return;
            long remaining = Math.Max(0, required - contributed);
            string status = remaining <= 0 ? "✔️" : $"{remaining:N0} left";
            resParts.Add($"{icon} {status} / {required:N0}");
            tipParts.Add($"{icon}: Contributed {contributed:N0} / Required {required:N0}");
        }

        AddResReq("🌾 Food", proj.FoodContributed, proj.FoodRequired);
        AddResReq("🪵 Wood", proj.WoodContributed, proj.WoodRequired);
        AddResReq("🪨 Stone", proj.StoneContributed, proj.StoneRequired);
        AddResReq("⛏️ Iron", proj.IronContributed, proj.IronRequired);
        AddResReq("🪙 Gold", proj.GoldContributed, proj.GoldRequired);

   // Completed cards show a full bar. Otherwise the bar shows FundingProgressPercent, including
   // during Building, so it tracks funding and not the construction timer.
   ProgressBar progBar = new ProgressBar { MinValue = 0, MaxValue = 100, Value = isCompleted ? 100 : proj.FundingProgressPercent, CustomMinimumSize = new Vector2(0f, 18f), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
      vbox.AddChild(progBar);

      Label lblReqs = new Label
      {
          Text = string.Join("   ·   ", resParts),
          AutowrapMode = TextServer.AutowrapMode.WordSmart,
          MouseFilter = Control.MouseFilterEnum.Stop,
          TooltipText = string.Join("\n", tipParts)
      };
      lblReqs.AddThemeFontSizeOverride("font_size", 12);
      lblReqs.AddThemeColorOverride("font_color", new Color(0.82f, 0.92f, 1f));
      vbox.AddChild(lblReqs);

      // Ranks are taken from list order (#1 is index 0), so the displayed order is whatever order
      // the DTO supplies.
      if (proj.TopContributors != null && proj.TopContributors.Count > 0)
      {
          string topStr = string.Join("  ·  ", proj.TopContributors.Select((c, i) => $"#{i + 1} {c.DisplayName} ({c.TotalMeritEarned:N0} Merit)"));
          Label lblTop = new Label { Text = $"🏅 Top Contributors: {topStr}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
          lblTop.AddThemeFontSizeOverride("font_size", 11);
          lblTop.AddThemeColorOverride("font_color", new Color(0.95f, 0.86f, 0.55f));
          vbox.AddChild(lblTop);
      }

        return card;
    }

    /// <summary>
    /// Builds the contribute dialog inside _subModalBody after ClearSubModal is called with the
    /// dialog title. The dialog's state lives in the fields declared below, so only one contribute
    /// dialog's selections are tracked at a time.
    /// </summary>
    private void OpenContributeCapitalProjectSubModal(CapitalProjectDto proj)
    {
        var capturedProj = proj;
        ClearSubModal($"🤝 Contribute — {capturedProj.BuildingDisplayName} Lv.{capturedProj.TargetLevel}");
        
        var data = _capitalProjectsData;
        // When _capitalProjectsData is null, food, wood, stone and iron fall back to
        // GameLoopManager's counts, or 0 without an instance. Gold, alliance funds and speedups
        // fall back to 0, and fund contribution is off. When the data is present, its values are
        // used even if they are zero.
        long localFood = data?.MyFood ?? (long)(GameLoopManager.Instance?.Food ?? 0);
        long localWood = data?.MyWood ?? (long)(GameLoopManager.Instance?.Wood ?? 0);
        long localStone = data?.MyStone ?? (long)(GameLoopManager.Instance?.Stone ?? 0);
        long localIron = data?.MyIron ?? (long)(GameLoopManager.Instance?.Iron ?? 0);
        long localGold = data?.MyGold ?? 0L;
        long localAllianceFunds = data?.AllianceFunds ?? 0L;
        int localSpeedupSeconds = data?.MySpeedupSeconds ?? 0;
        bool canContributeFunds = data?.CanContributeAllianceFunds ?? false;
        // These estimator inputs are stored in fields so that every later recalculation from a
        // slider or spin box uses the same daily totals.
        _dailyEarnedForEstimator = data?.MyDailyMeritEarned ?? 0L;
        _dailyCapForEstimator = data?.DailyMeritSoftCap ?? CapitalRules.DailyMeritSoftCap;

        long remFood = capturedProj.FoodRemaining;
        long remWood = capturedProj.WoodRemaining;
        long remStone = capturedProj.StoneRemaining;
        long remIron = capturedProj.IronRemaining;
        long remGold = capturedProj.GoldRemaining;
        // The sum of the five remaining needs is the bound for the Alliance Funds slider. For
        // example, 3,000 food and 2,000 stone remaining gives a funds "Max Needed" of min(held
        // funds, 5,000).
        long totalRem = remFood + remWood + remStone + remIron + remGold;

        Label lblHint = new Label { Text = "Contribute personal resources, Alliance Funds (leaders), or Speedups to earn Merit (never Gems). Contributions cannot exceed the project's remaining need.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        lblHint.AddThemeFontSizeOverride("font_size", 11);
        lblHint.AddThemeColorOverride("font_color", new Color(0.8f, 0.88f, 0.96f));
        _subModalBody!.AddChild(lblHint);

        // The banner starts empty and gets its text and colour from the RecalcContributionPreview
        // call made after the controls are built.
        _softCapBanner = new Label { Text = "", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _softCapBanner.AddThemeFontSizeOverride("font_size", 12);
        _subModalBody!.AddChild(_softCapBanner);

        _previewMeritLbl = new Label { Text = "🎖️ You'll earn 0 Merit", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _previewMeritLbl.AddThemeFontSizeOverride("font_size", 14);
        _previewMeritLbl.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.4f));
        _subModalBody!.AddChild(_previewMeritLbl);

        // selections
        _selFood = 0L; _selWood = 0L; _selStone = 0L; _selIron = 0L; _selGold = 0L; _selFunds = 0L; _selSpeedupMins = 0;
        // Selections and the fill list are reset on every open, so amounts and sliders from an
        // earlier dialog do not carry into this one's preview or Fill Max.
        _slidersToFill = new List<(HSlider, long)>();

        // Adds a slider for one resource, or nothing when the project needs none of it or the
        // player holds none. The slider runs up to what the player holds, while the recorded fill
        // amount is min(held, remaining). For example, holding 50,000 wood with 12,000 needed
        // gives a 0–50,000 slider, a "Max Needed: 12,000" label and a fill value of 12,000.
        void CreateResSlider(string icon, long max, long remaining, Action<long> onChange)
        {
            if (remaining <= 0 || max <= 0) return;
            var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            box.AddThemeConstantOverride("separation", 2);

            var header = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            header.AddThemeConstantOverride("separation", 6);
            Label lbl = new Label { Text = $"{icon} {max:N0}", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            lbl.AddThemeFontSizeOverride("font_size", 12);
            header.AddChild(lbl);
            Label lblOpt = new Label { Text = $"Max Needed: {Math.Min(max, remaining):N0}" };
            lblOpt.AddThemeFontSizeOverride("font_size", 10); lblOpt.AddThemeColorOverride("font_color", new Color(0.6f, 0.8f, 1f));
            header.AddChild(lblOpt);
            box.AddChild(header);

            var slider = new HSlider { MinValue = 0, MaxValue = Math.Max(0, max), Step = 1, Value = 0 };
            slider.CustomMinimumSize = new Vector2(0, 12);
            // Each move first stores the amount through onChange, then refreshes the preview, so
            // the preview always reads the updated field. Step 1 keeps the (long) cast from losing
            // a fraction.
            slider.ValueChanged += (double val) =>
            {
                onChange((long)val);
                RecalcContributionPreview();
            };
            box.AddChild(slider);
            _slidersToFill!.Add((slider, Math.Min(max, remaining)));
            _subModalBody!.AddChild(box);
        }

        // Resource and fund sliders appear only while funding. The speedup box below appears only
        // while building with time left, so a dialog can end up with no inputs at all.
        if (capturedProj.Status == CapitalProjectStatus.Funding)
        {
            CreateResSlider("🌾 Food (1 Merit / 1K)", localFood, remFood, v => _selFood = v);
            CreateResSlider("🪵 Wood (1 Merit / 1K)", localWood, remWood, v => _selWood = v);
            CreateResSlider("🪨 Stone (2 Merit / 1K)", localStone, remStone, v => _selStone = v);
            CreateResSlider("⛏️ Iron (4 Merit / 1K)", localIron, remIron, v => _selIron = v);
            CreateResSlider("🪙 Gold (10 Merit / 1K)", localGold, remGold, v => _selGold = v);
            if (canContributeFunds)
            {
                CreateResSlider("🏛️ Alliance Funds (5 Merit / 1K · Leader)", localAllianceFunds, totalRem, v => _selFunds = v);
            }
        }

        if (capturedProj.Status == CapitalProjectStatus.Building && capturedProj.SecondsRemaining > 0)
        {
            var wrap = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            wrap.AddThemeConstantOverride("separation", 8);
            Label lbl = new Label { Text = $"⏩ Speedup Minutes (2 Merit/min · Available: {localSpeedupSeconds / 60:N0}m · Remaining: {FormatSecondsShort(capturedProj.SecondsRemaining)}):", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            lbl.AddThemeFontSizeOverride("font_size", 12);
            wrap.AddChild(lbl);
            // The maximum is the smaller of whole available minutes and remaining minutes rounded
            // up. For example, 3,725 s available floors to 62 minutes, while 61 s remaining gives
            // (61+59)/60 = 2, so the maximum is 2. A maximum of 0 also makes the box non-editable.
            var spin = new SpinBox { MinValue = 0, MaxValue = Math.Max(0, Math.Min(localSpeedupSeconds / 60, (capturedProj.SecondsRemaining + 59) / 60)), Step = 1, Value = 0 };
            spin.Editable = spin.MaxValue > 0;
            spin.CustomMinimumSize = new Vector2(100, 32);
            // The selection is kept in minutes, and ShowContributionMeritPreview converts it to
            // seconds for the merit rules.
            spin.ValueChanged += (double v) => { _selSpeedupMins = (int)v; RecalcContributionPreview(); };
            wrap.AddChild(spin);
            _subModalBody!.AddChild(wrap);
        }

        // The first preview runs with every selection at zero, so the merit label and soft-cap
        // banner show today's standing before any input.
        RecalcContributionPreview();

        HBoxContainer footer = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        footer.AddThemeConstantOverride("separation", 10);
        _subModalBody!.AddChild(footer);

        // The fill button is added only when at least one slider was created, since the speedup
        // box is not part of the fill list.
        if (_slidersToFill.Count > 0)
        {
            Button btnFill = new Button { Text = "⚡ Fill Max Needed" };
            btnFill.CustomMinimumSize = new Vector2(150f, 36f);
            btnFill.TooltipText = "Set all resource sliders to the maximum you can contribute toward remaining project needs.";
            btnFill.Pressed += () =>
            {
                // Setting Value raises ValueChanged on each slider whose value changes, which
                // writes the selection fields. The extra recalc afterwards refreshes the preview
                // even when no value changed.
                foreach (var (sl, fillAmount) in _slidersToFill) sl.Value = fillAmount;
                RecalcContributionPreview();
            };
            footer.AddChild(btnFill);
        }

        // The confirm handler reads this field when pressed, not when it is created, so it sends
        // whatever project id the most recent dialog stored.
        _capturedContributeProjectId = capturedProj.Id;
        _submitContributeBtn = new Button { Text = "✅ Confirm Contribution" };
        _submitContributeBtn.CustomMinimumSize = new Vector2(190f, 36f);
        _submitContributeBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _submitContributeBtn.Pressed += () => ExecuteContributeCapitalProject(_capturedContributeProjectId);
        footer.AddChild(_submitContributeBtn);
    }

    // State of the open contribute dialog (OpenContributeCapitalProjectSubModal): the amounts
    // picked, the merit estimator inputs, the preview labels and the sliders Fill Max sets.
    private long _selFood;
    private long _selWood;
    private long _selStone;
    private long _selIron;
    private long _selGold;
    private long _selFunds;
    private int _selSpeedupMins;
    private long _dailyEarnedForEstimator;
    private long _dailyCapForEstimator;
    private Label? _softCapBanner;
    private Label? _previewMeritLbl;
    private List<(HSlider slider, long fillAmount)> _slidersToFill = new();
    private long _capturedContributeProjectId;
    private Button? _submitContributeBtn;

    /// <summary>
    /// Called by every slider, spin box and fill action. It forwards the current selection fields
    /// and the stored daily totals, so the preview reflects the full selection rather than just the
    /// control that changed.
    /// </summary>
    private void RecalcContributionPreview()
    {
        ShowContributionMeritPreview(_previewMeritLbl, _softCapBanner,
            _selFood, _selWood, _selStone, _selIron, _selGold, _selFunds, _selSpeedupMins,
            _dailyEarnedForEstimator, _dailyCapForEstimator);
    }

    /// <summary>
    /// Estimates the merit of a contribution with the shared merit rules, and shows where today's
    /// merit stands against the daily soft cap.
    /// </summary>
    private static void ShowContributionMeritPreview(Label meritLbl, Label softCapBanner,
        long food, long wood, long stone, long iron, long gold, long funds, int speedupMins,
        long dailyEarned, long dailyCap)
    {
        // Speedup minutes are converted to seconds here. The returned merit, raw merit and
        // soft-cap flag decide which texts are shown below.
        var (meritEarned, rawMerit, isSoftCapHit) = CapitalRules.CalculateContributionMerit(
            food, wood, stone, iron, gold, funds, speedupMins * 60, dailyEarned);

        // Raw merit is shown only when the soft cap changed the result, so the player can see the
        // difference the 50% rate made.
        meritLbl.Text = isSoftCapHit
            ? $"🎖️ You'll earn {meritEarned:N0} Merit (Raw: {rawMerit:N0} · 50% Daily Soft Cap applied)"
            : $"🎖️ You'll earn {meritEarned:N0} Merit";

        // The warning banner shows when today's merit has already reached the cap or when this
        // contribution crosses it. Otherwise a green progress line shows today's full-rate total.
        if (dailyEarned >= dailyCap || isSoftCapHit)
        {
            softCapBanner.Text = $"⚠️ Daily Merit Soft Cap ({dailyEarned:N0} / {dailyCap:N0} today): Merit above {dailyCap:N0}/day is earned at 50% rate.";
            softCapBanner.AddThemeColorOverride("font_color", new Color(1.00f, 0.78f, 0.35f));
        }
        else
        {
            softCapBanner.Text = $"📊 Daily Merit: {dailyEarned:N0} / {dailyCap:N0} full-rate Merit earned today (50% soft cap after {dailyCap:N0}).";
            softCapBanner.AddThemeColorOverride("font_color", new Color(0.72f, 0.95f, 0.78f));
        }
    }

    /// <summary>
    /// Appends the merit standings and then the contribution ledger to _bodyVBox. While
    /// _capitalLedgerData is null, it shows only a loading line and returns, so the view has to be
    /// rebuilt once the ledger arrives.
    /// </summary>
    private void BuildCapitalLedgerSubView(AllianceDetailDto detail, CapitalDto cap)
    {
        var ledger = _capitalLedgerData;
        if (ledger == null)
        {
            _bodyVBox!.AddChild(new Label { Text = "Loading Contribution Ledger & Member Merit Standings..." });
            return;
        }

        // The header count is the number of standings rows drawn below, one card per member in the
        // order the ledger supplies.
        Label lblHeader = new Label { Text = $"🎖️ Member Merit Standings ({ledger.MemberStandings.Count}) — New members (< 3 days) are locked from Tribute claims" };
        lblHeader.AddThemeFontSizeOverride("font_size", 14);
        lblHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        _bodyVBox!.AddChild(lblHeader);

        foreach (var m in ledger.MemberStandings)
        {
            PanelContainer row = CreateStyledRowCard();
            HBoxContainer hbox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            hbox.AddThemeConstantOverride("separation", 10);
            row.AddChild(hbox);

            // The lock text and the amber name colour both follow IsUnderNewMemberTributeLock, so
            // locked members stand out in the list.
            string tributeStatus = m.IsUnderNewMemberTributeLock
                ? $"⏳ Tribute Lock ({m.NewMemberTributeLockHoursLeft:0.#}h left · <3d member)"
                : "✅ Tribute Eligible";

            // The row shows the merit totals inline, while the tooltip adds the join time
            // converted to local time and today's merit. MouseFilter Stop lets the label receive
            // hover so the tooltip can appear.
            Label nameLbl = new Label
            {
                Text = $"[{m.RankName}] {m.DisplayName}  ·  🏆 Lifetime: {m.LifetimeMerit:N0}  ·  🍂 Season: {m.SeasonMerit:N0}  ·  📅 Month: {m.MonthlyMerit:N0}  ·  📆 Week: {m.WeeklyMerit:N0}  ·  💰 Spendable: {m.SpendableMerit:N0}  ·  {tributeStatus}",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = 
                    $"{m.DisplayName} ({m.RankName})\n" +
                    $"Joined Alliance: {m.JoinedUtc.ToLocalTime():yyyy-MM-dd HH:mm}\n" +
                    $"Lifetime Merit: {m.LifetimeMerit:N0}\n" +
                    $"Season Merit: {m.SeasonMerit:N0}\n" +
                    $"Monthly Merit: {m.MonthlyMerit:N0}\n" +
                    $"Weekly Merit: {m.WeeklyMerit:N0}\n" +
                    $"Today's Merit: {m.DailyMeritEarned:N0} / {20000L:N0}\n" +
                    $"Spendable Merit: {m.SpendableMerit:N0}\n" +
                    $"Tribute Eligibility: {tributeStatus}"
            };
            nameLbl.AddThemeFontSizeOverride("font_size", 12);
            nameLbl.AddThemeColorOverride("font_color", m.IsUnderNewMemberTributeLock ? new Color(1f, 0.82f, 0.52f) : Colors.White);
            hbox.AddChild(nameLbl);

            _bodyVBox.AddChild(row);
        }

        Label lblHistoryHeader = new Label { Text = $"📜 Public Capital Contribution Ledger ({ledger.Entries.Count} Recent Entries)" };
        lblHistoryHeader.AddThemeFontSizeOverride("font_size", 14);
        lblHistoryHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        _bodyVBox.AddChild(lblHistoryHeader);

        // With no entries, a placeholder line replaces the list and the method ends after the
        // header.
        if (ledger.Entries.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "No Capital Works contributions recorded yet." });
            return;
        }

        foreach (var entry in ledger.Entries)
        {
            PanelContainer row = CreateStyledRowCard();
            var parts = new List<string>();
            // Only positive amounts are listed, so an entry with none leaves the amounts part of
            // the line empty while still showing its merit.
            if (entry.Food > 0) parts.Add($"🌾 {entry.Food:N0} Food");
            if (entry.Wood > 0) parts.Add($"🪵 {entry.Wood:N0} Wood");
            if (entry.Stone > 0) parts.Add($"🪨 {entry.Stone:N0} Stone");
            if (entry.Iron > 0) parts.Add($"⛏️ {entry.Iron:N0} Iron");
            if (entry.Gold > 0) parts.Add($"🪙 {entry.Gold:N0} Gold");
            if (entry.AllianceFunds > 0) parts.Add($"🏛️ {entry.AllianceFunds:N0} Alliance Funds");
            if (entry.SpeedupSeconds > 0) parts.Add($"⏩ {FormatSecondsShort(entry.SpeedupSeconds)} Speedups");

            // Entries where the daily soft cap reduced merit get a suffix after the merit figure.
            string softStr = entry.SoftCapApplied ? " (50% daily soft cap)" : "";
            Label lbl = new Label
            {
                Text = $"[{entry.CreatedUtc.ToLocalTime():MMM dd HH:mm}] {entry.DisplayName} ➔ {entry.BuildingDisplayName} Lv.{entry.TargetLevel}: {string.Join(", ", parts)}  (+{entry.MeritEarned:N0} Merit{softStr})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lbl.AddThemeFontSizeOverride("font_size", 12);
            lbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.92f, 1f));
            row.AddChild(lbl);
            _bodyVBox.AddChild(row);
        }
    }
}
