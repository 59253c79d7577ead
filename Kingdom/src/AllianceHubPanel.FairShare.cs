/*
 * Builds the Fair Share capital distribution view of the alliance hub and sends its actions to the
 * server. BuildCapitalDistributionSubView reads the cached overview in _capitalDistributionData
 * and stacks cards into _bodyVBox: the member's daily claim, capital stores and production, a
 * pending rule change banner, the allotment grid and the change log. Each button posts through
 * PostCapitalDistributionActionAsync, stores the returned overview back into
 * _capitalDistributionData, then reloads through InvokeCompositeAsync, which first waits out any
 * refresh in flight. Grid edits go into the shared _distDraftAllotments dictionary, which outlives
 * a rebuild and is checked by DistributionRules.ValidateFairShare on every change.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Appends every card to _bodyVBox in the order they are created here, so moving a block moves
    /// its card on screen. detail is dereferenced only when rules are editable.
    /// </summary>
    private void BuildCapitalDistributionSubView(AllianceDetailDto? detail, CapitalDto? cap)
    {
        var dist = _capitalDistributionData;
        // Without a cached overview only a loading label is added and nothing below runs, so cap
        // may be null on this path only.
        if (dist is null)
        {
            _bodyVBox.AddChild(new Label { Text = "Loading Fair Share Capital Distribution..." });
            return;
        }

        // Stores in the overview win, with the capital's stores as fallback. The same stores feed
        // the payout math, the stores card and the draft validation.
        var stores = dist.Stores ?? cap!.Stores;
        var alloc = dist.MyDailyAllotment;
        var validation = dist.CurrentFairShareStatus;

        // --- SECTION 1: MY DAILY ALLOTMENT CLAIM ---
        var claimCard = CreateStyledRowCard();
        var claimVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        claimVBox.AddThemeConstantOverride("separation", 6);
        claimCard.AddChild(claimVBox);

        var claimHBox = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        claimHBox.AddThemeConstantOverride("separation", 10);
        claimVBox.AddChild(claimHBox);

        // Each call turns the rank allotment, the planned total across members and the current
        // store of that resource into the amount shown as paid and a flag telling whether it was
        // scaled down; the third tuple value is not used here.
        var (foodPaid, foodPro, _) = DistributionRules.ComputeProRataResourcePayout(alloc.Food, validation.PlannedTotalDailyFood, stores.Food);
        var (woodPaid, woodPro, _) = DistributionRules.ComputeProRataResourcePayout(alloc.Wood, validation.PlannedTotalDailyWood, stores.Wood);
        var (stonePaid, stonePro, _) = DistributionRules.ComputeProRataResourcePayout(alloc.Stone, validation.PlannedTotalDailyStone, stores.Stone);
        var (ironPaid, ironPro, _) = DistributionRules.ComputeProRataResourcePayout(alloc.Iron, validation.PlannedTotalDailyIron, stores.Iron);
        var (goldPaid, goldPro, _) = DistributionRules.ComputeProRataResourcePayout(alloc.Gold, validation.PlannedTotalDailyGold, stores.Gold);
        // One scaled resource is enough to switch the stats line to the warning text and amber
        // colour.
        bool anyProRated = foodPro || woodPro || stonePro || ironPro || goldPro;

        var claimTitleLbl = new Label
        {
            Text = $"🎁 My Daily Capital Allotment — Rank: {alloc.RankDisplayName}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        claimTitleLbl.AddThemeFontSizeOverride("font_size", 14);
        claimTitleLbl.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        claimHBox.AddChild(claimTitleLbl);

        // Both Disabled and the deny-reason tooltip follow CanClaimToday, so the button can be
        // pressed only when the overview reports a claim as open.
        var claimBtn = new Button
        {
            Text = dist.CanClaimToday ? "🎁 Claim Daily Allotment" : "⏳ Allotment Claimed / Locked",
            CustomMinimumSize = new Vector2(215, 48),
            Disabled = !dist.CanClaimToday,
            TooltipText = dist.CanClaimToday
                ? $"Claim today's {alloc.RankDisplayName} resource allotment from Capital Stores (available for 48h)."
                : dist.ClaimDenyReason
        };
        // The claim uses the default claimedAllotment of true, so the game state is refetched
        // before the overview returns; on a null result nothing is stored, no toast shows and no
        // reload runs.
        claimBtn.Pressed += async () =>
        {
            var result = await PostCapitalDistributionActionAsync("CapitalDistributionClaim");
            if (result is not null)
            {
                _capitalDistributionData = result;
                GameLoopManager.Instance?.ShowActionToast("Daily allotment claimed successfully.", isError: false);
                await InvokeCompositeAsync(_loadCapitalAsync);
            }
        };
        claimHBox.AddChild(claimBtn);

        var claimStatsLbl = new Label
        {
            Text = $"🌾 Food: {foodPaid:N0}/{alloc.Food:N0}  ·  " +
                   $"🪵 Wood: {woodPaid:N0}/{alloc.Wood:N0}  ·  " +
                   $"🪨 Stone: {stonePaid:N0}/{alloc.Stone:N0}  ·  " +
                   $"⛏️ Iron: {ironPaid:N0}/{alloc.Iron:N0}  ·  " +
                   $"🪙 Gold: {goldPaid:N0}/{alloc.Gold:N0}" +
                   (anyProRated ? "  ⚠️ (Pro-Rata scaled due to low Capital Stores)" : "  ✅ (100% Full Allotment)"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        claimStatsLbl.AddThemeFontSizeOverride("font_size", 12);
        claimStatsLbl.AddThemeColorOverride("font_color", anyProRated ? new Color(1f, 0.82f, 0.45f, 1f) : Colors.LightGreen);
        claimVBox.AddChild(claimStatsLbl);

        string lastClaimStr = dist.LastClaimedUtc.HasValue
            ? $"Last claimed: {dist.LastClaimedUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
            : "No previous claim recorded";
        // The deny reason replaces the eligibility text only when claiming is blocked and the
        // reason has text; in every other case the eligibility line is shown.
        string claimGateStatus = !dist.CanClaimToday && !string.IsNullOrWhiteSpace(dist.ClaimDenyReason)
            ? $"Status: {dist.ClaimDenyReason}  ·  {lastClaimStr}"
            : $"Eligible to claim now (48h claim window · excludes members < 3d or Storehouse-sanctioned)  ·  {lastClaimStr}";
        var claimStatusLbl = new Label { Text = claimGateStatus, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        claimStatusLbl.AddThemeFontSizeOverride("font_size", 11);
        claimStatusLbl.AddThemeColorOverride("font_color", new Color(0.76f, 0.86f, 0.96f, 1f));
        claimVBox.AddChild(claimStatusLbl);

        _bodyVBox.AddChild(claimCard);

        // --- SECTION 2: CAPITAL STORES & 24H PRODUCTION ---
        var storesCard = CreateStyledRowCard();
        var storesVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        storesVBox.AddThemeConstantOverride("separation", 5);
        storesCard.AddChild(storesVBox);

        // Daily production is the hourly rate times 24, for example 125/h gives 3,000/d. These
        // five values are shown here and also passed to ValidateFairShare, so the displayed and
        // checked budgets match.
        long dailyProdFood = stores.HourlyFoodProduction * 24;
        long dailyProdWood = stores.HourlyWoodProduction * 24;
        long dailyProdStone = stores.HourlyStoneProduction * 24;
        long dailyProdIron = stores.HourlyIronProduction * 24;
        long dailyProdGold = stores.HourlyGoldProduction * 24;

        // cap is used here even when stores came from the overview, so it must be non-null
        // whenever distribution data exists.
        string unrestSuffix = cap!.IsUnderUnrest ? " (🔥 -50% Unrest Penalty Active)" : "";
        var storesTitle = new Label
        {
            Text = $"🏭 Capital Stores & 24h Production Budget{unrestSuffix}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        storesTitle.AddThemeFontSizeOverride("font_size", 14);
        storesTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        storesVBox.AddChild(storesTitle);

        // Current stores use FormatMetric while production and planned totals use N0 grouping. The
        // planned and maximum figures come from the server's CurrentFairShareStatus, not from the
        // draft below.
        var storesDetails = new Label
        {
            Text = $"• Current Stores (Cap {GameLoopManager.FormatMetric(stores.MaxCapacityPerResource)}): " +
                   $"🌾 {GameLoopManager.FormatMetric(stores.Food)}  ·  🪵 {GameLoopManager.FormatMetric(stores.Wood)}  ·  🪨 {GameLoopManager.FormatMetric(stores.Stone)}  ·  ⛏️ {GameLoopManager.FormatMetric(stores.Iron)}  ·  🪙 {GameLoopManager.FormatMetric(stores.Gold)}\n" +
                   $"• 24h Capital Production: " +
                   $"🌾 +{dailyProdFood:N0}/d ({stores.HourlyFoodProduction:N0}/h)  ·  🪵 +{dailyProdWood:N0}/d ({stores.HourlyWoodProduction:N0}/h)  ·  🪨 +{dailyProdStone:N0}/d ({stores.HourlyStoneProduction:N0}/h)  ·  ⛏️ +{dailyProdIron:N0}/d ({stores.HourlyIronProduction:N0}/h)  ·  🪙 +{dailyProdGold:N0}/d ({stores.HourlyGoldProduction:N0}/h)\n" +
                   $"• Planned Daily Distribution vs Max Allowed (24h Prod + 20% Stores): " +
                   $"🌾 {validation.PlannedTotalDailyFood:N0}/{validation.MaxAllowedDailyFood:N0}  ·  " +
                   $"🪵 {validation.PlannedTotalDailyWood:N0}/{validation.MaxAllowedDailyWood:N0}  ·  " +
                   $"🪨 {validation.PlannedTotalDailyStone:N0}/{validation.MaxAllowedDailyStone:N0}  ·  " +
                   $"⛏️ {validation.PlannedTotalDailyIron:N0}/{validation.MaxAllowedDailyIron:N0}  ·  " +
                   $"🪙 {validation.PlannedTotalDailyGold:N0}/{validation.MaxAllowedDailyGold:N0}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        storesDetails.AddThemeFontSizeOverride("font_size", 11);
        storesDetails.AddThemeColorOverride("font_color", new Color(0.82f, 0.90f, 0.98f, 1f));
        storesVBox.AddChild(storesDetails);

        _bodyVBox.AddChild(storesCard);

        // --- SECTION 2.5: PENDING MARSHAL CHANGE BANNER ---
        if (dist.PendingChange is not null)
        {
            var p = dist.PendingChange;
            var pendingCard = CreateStyledRowCard();
            var pendingVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            pendingVBox.AddThemeConstantOverride("separation", 6);
            pendingCard.AddChild(pendingVBox);

            // Remaining time is measured once, when the view is built, truncated to whole seconds
            // and floored at zero: 90.7 s left shows as 90, and an overdue change shows 0 instead
            // of a negative count.
            int secondsRemaining = Math.Max(0, (int)(p.AutoApprovesUtc - DateTime.UtcNow).TotalSeconds);
            var countdownLbl = new Label
            {
                Text = $"⏳ Pending Marshal Rule Change by {p.ProposedByDisplayName} — Auto-Approves in {FormatSecondsShort(secondsRemaining)} ({p.AutoApprovesUtc.ToLocalTime():MMM dd HH:mm})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            countdownLbl.AddThemeFontSizeOverride("font_size", 13);
            countdownLbl.AddThemeColorOverride("font_color", new Color(1f, 0.86f, 0.45f, 1f));
            pendingVBox.AddChild(countdownLbl);

            // One segment per proposed rank, in the order the server sent them, each resource
            // abbreviated by its initial letter.
            var propAllotsStr = string.Join("  ·  ", p.ProposedAllotments.Select(a => $"{a.RankDisplayName}: {a.Food:N0}F / {a.Wood:N0}W / {a.Stone:N0}S / {a.Iron:N0}I / {a.Gold:N0}G"));
            var propAllotsLbl = new Label { Text = "Proposed Daily Allotments: " + propAllotsStr, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            propAllotsLbl.AddThemeFontSizeOverride("font_size", 11);
            propAllotsLbl.AddThemeColorOverride("font_color", new Color(0.86f, 0.92f, 1f, 1f));
            pendingVBox.AddChild(propAllotsLbl);

            // Approve and veto buttons exist only when CanApproveOrVeto is set; other members see
            // the banner read-only.
            if (dist.CanApproveOrVeto)
            {
                var approveCard = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                approveCard.AddThemeConstantOverride("h_separation", 10);
                approveCard.AddThemeConstantOverride("v_separation", 6);
                pendingVBox.AddChild(approveCard);

                // The id is copied at build time so both handlers act on the change this banner
                // showed, even if _capitalDistributionData is replaced before a press.
                var changeId = p.ChangeId;
                var approveBtn = new Button
                {
                    Text = "✅ Approve Marshal Change Now",
                    CustomMinimumSize = new Vector2(220, 48),
                    TooltipText = "Immediately approve and activate the Marshal's proposed Fair Share distribution rules."
                };
                approveBtn.Pressed += async () =>
                {
                    // With claimedAllotment false, no game-state refetch follows the approval.
                    var result = await PostCapitalDistributionActionAsync("CapitalDistributionApproveChange", claimedAllotment: false, targetChangeId: changeId);
                    if (result is not null)
                    {
                        _capitalDistributionData = result;
                        // The approved change is now the active rules, so the draft is reseeded.
                        _distDraftAllotments = result.ActiveAllotments.ToDictionary(a => a.Rank, a => a);
                        GameLoopManager.Instance?.ShowActionToast("Marshal change approved and activated.", isError: false);
                        await InvokeCompositeAsync(_loadCapitalAsync);
                    }
                };
                approveCard.AddChild(approveBtn);

                var vetoBtn = new Button
                {
                    Text = "🛑 Veto Marshal Change",
                    CustomMinimumSize = new Vector2(190, 48),
                    TooltipText = "Veto and cancel the Marshal's proposed Fair Share distribution rule changes."
                };
                vetoBtn.Pressed += async () =>
                {
                    // Unlike approval, a veto leaves _distDraftAllotments as it is, so unsaved
                    // draft edits remain after the rebuild.
                    var result = await PostCapitalDistributionActionAsync("CapitalDistributionVetoChange", claimedAllotment: false, targetChangeId: changeId);
                    if (result is not null)
                    {
                        _capitalDistributionData = result;
                        GameLoopManager.Instance?.ShowActionToast("Marshal change vetoed.", isError: false);
                        await InvokeCompositeAsync(_loadCapitalAsync);
                    }
                };
                approveCard.AddChild(vetoBtn);
            }

            _bodyVBox.AddChild(pendingCard);
        }

        var gridCard = CreateStyledRowCard();
        var gridVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        gridVBox.AddThemeConstantOverride("separation", 8);
        gridCard.AddChild(gridVBox);

        // CanEditRules decides the title and, further down, whether the grid holds spin boxes or
        // plain labels and whether the save and reset buttons are created.
        var gridTitle = new Label
        {
            Text = dist.CanEditRules
                ? "⚖️ Fair Share Rank × Resource Daily Allotment Grid (Editable by King & Marshal)"
                : "⚖️ Fair Share Rank × Resource Daily Allotment Schedule (Read-Only)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        gridTitle.AddThemeFontSizeOverride("font_size", 14);
        gridTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        gridVBox.AddChild(gridTitle);

        var guardrailsLbl = new Label
        {
            Text = "📜 Fair Share Guardrails: (1) No rank > 2.5× Sworn per member · (2) Squire >= 25% of Sworn · (3) Planned daily total <= 24h production + 20% of Capital Stores · Marshal edits take 12h or King approval.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        guardrailsLbl.AddThemeFontSizeOverride("font_size", 11);
        guardrailsLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.86f, 0.96f, 1f));
        gridVBox.AddChild(guardrailsLbl);

        var now = DateTime.UtcNow;
        // All five ranks start at zero so every grid row shows a count even when no member holds
        // that rank.
        var eligibleCountsByRank = new Dictionary<AllianceRank, int>
        {
            [AllianceRank.King] = 0,
            [AllianceRank.Marshal] = 0,
            [AllianceRank.Banneret] = 0,
            [AllianceRank.Sworn] = 0,
            [AllianceRank.Squire] = 0
        };

        if (_members.Count > 0)
        {
            foreach (var m in _members)
            {
                // A member counts once the days since joining reach MinMemberDaysForDistribution;
                // fractional days are compared, so a member exactly at the threshold is included.
                if ((now - m.JoinedUtc).TotalDays >= DistributionRules.MinMemberDaysForDistribution)
                {
                    // GetValueOrDefault lets a rank outside the five preset keys be counted too,
                    // starting from zero.
                    eligibleCountsByRank[m.Rank] = eligibleCountsByRank.GetValueOrDefault(m.Rank, 0) + 1;
                }
            }
        }
        else
        {
            // With no member list, the counts become one King and zero for every other rank.
            eligibleCountsByRank[AllianceRank.King] = 1;
        }

        // The draft persists across rebuilds of this view and is seeded from the active rules here
        // only when it is empty (an approval reseeds it too). Unsaved edits therefore survive a
        // redraw, and the reset button replaces the dictionary wholesale instead of clearing it.
        if (_distDraftAllotments.Count == 0)
        {
            _distDraftAllotments = dist.ActiveAllotments.ToDictionary(a => a.Rank, a => a);
        }

        // GridContainer fills cells left to right, six per row, so each rank must add exactly one
        // label and five value cells in Food, Wood, Stone, Iron, Gold order to stay under the
        // headers.
        var grid = new GridContainer { Columns = 6, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 6);
        gridVBox.AddChild(grid);

        var headers = new[] { "Rank (Eligible)", "🌾 Food/day", "🪵 Wood/day", "🪨 Stone/day", "⛏️ Iron/day", "🪙 Gold/day" };
        for (int i = 0; i < headers.Length; i++)
        {
            // The first column is 120 wide and the resource columns 115, matching the rank labels
            // and value cells added below.
            var h = new Label { Text = headers[i], CustomMinimumSize = new Vector2(i == 0 ? 120 : 115, 24) };
            h.AddThemeFontSizeOverride("font_size", 12);
            h.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.5f, 1f));
            grid.AddChild(h);
        }

        // Created before the grid so the local functions can write to it, but added to gridVBox
        // only after the rows, which places it below the grid.
        var liveValidationLbl = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        liveValidationLbl.AddThemeFontSizeOverride("font_size", 12);

        // Declared before the local function so its closure reads whichever button is assigned
        // later; when rules are not editable it stays null and only the label changes.
        Button? saveRulesBtn = null;

        // Recomputes the draft totals from every rank row in _distDraftAllotments and checks the
        // draft with DistributionRules.ValidateFairShare against the same stores, eligible counts
        // and daily production used for display. Every spin box change calls it, and it runs once after the grid
        // is built, so the label and the save button always reflect the current draft.
        void UpdateDraftAndValidation()
        {
            // The sums cover every rank held in the draft, including any rank outside the five
            // grid rows.
            long sumF = 0, sumW = 0, sumS = 0, sumI = 0, sumG = 0;
            foreach (var a in _distDraftAllotments.Values)
            {
                sumF += a.Food; sumW += a.Wood; sumS += a.Stone; sumI += a.Iron; sumG += a.Gold;
            }

            var fairShare = DistributionRules.ValidateFairShare(
                _distDraftAllotments, eligibleCountsByRank, stores,
                dailyProdFood, dailyProdWood, dailyProdStone, dailyProdIron, dailyProdGold);

            // Pass or fail comes from the local check, while the totals are shown against the
            // server's maximums from CurrentFairShareStatus.
            if (fairShare.IsValid)
            {
                liveValidationLbl.Text = $"✅ All corporate guardrails pass. Daily draft totals: " +
                                         $"🌾 {sumF:N0}/{validation.MaxAllowedDailyFood:N0} · " +
                                         $"🪵 {sumW:N0}/{validation.MaxAllowedDailyWood:N0} · " +
                                         $"🪨 {sumS:N0}/{validation.MaxAllowedDailyStone:N0} · " +
                                         $"⛏️ {sumI:N0}/{validation.MaxAllowedDailyIron:N0} · " +
                                         $"🪙 {sumG:N0}/{validation.MaxAllowedDailyGold:N0}";
                liveValidationLbl.AddThemeColorOverride("font_color", new Color(0.45f, 0.9f, 0.5f, 1f));
                if (saveRulesBtn is not null)
                {
                    saveRulesBtn.Disabled = false;
                }
            }
            else
            {
                // Every error returned by the check is joined into one line.
                liveValidationLbl.Text = $"🛑 Guardrail Violation: {string.Join(" · ", fairShare.Errors)}";
                liveValidationLbl.AddThemeColorOverride("font_color", new Color(1f, 0.5f, 0.4f, 1f));
                if (saveRulesBtn is not null)
                {
                    saveRulesBtn.Disabled = true;
                }
            }
        }

        void AddDraftGridSpinBox(long initial, Action<long> onChanged)
        {
            // Spin boxes allow 0 to 10000 in steps of 10. Value is set in the initializer before
            // ValueChanged is connected, so building the grid fires no edits.
            var sb = new SpinBox
            {
                MinValue = 0,
                MaxValue = 10000,
                Step = 10,
                Value = initial,
                Suffix = "/day",
                CustomMinimumSize = new Vector2(115, 32)
            };
            sb.ValueChanged += (v) =>
            {
                // The spin box value is cast to long and the draft is updated before validation
                // reruns, so the check sees the new number.
                onChanged((long)v);
                UpdateDraftAndValidation();
            };
            grid.AddChild(sb);
        }

        var rowRanksOrdered = new[] { AllianceRank.King, AllianceRank.Marshal, AllianceRank.Banneret, AllianceRank.Sworn, AllianceRank.Squire };
        foreach (var r in rowRanksOrdered)
        {
            // Editors see the draft row when one exists; otherwise, and for read-only viewers, the
            // active rule for that rank, or an all-zero row named by AllianceDisplayNames when the
            // server sent none.
            var row = dist.CanEditRules && _distDraftAllotments.TryGetValue(r, out var draft)
                ? draft
                : dist.ActiveAllotments.FirstOrDefault(x => x.Rank == r) ?? new RankResourceAllotmentDto(r, AllianceDisplayNames.GetRankName(r), 0, 0, 0, 0, 0);

            int eligCount = eligibleCountsByRank.GetValueOrDefault(r, 0);
            var rankLbl = new Label
            {
                Text = $"{row.RankDisplayName} ({eligCount})",
                CustomMinimumSize = new Vector2(120, 32),
                VerticalAlignment = VerticalAlignment.Center
            };
            rankLbl.AddThemeFontSizeOverride("font_size", 12);
            grid.AddChild(rankLbl);

            if (dist.CanEditRules)
            {
                var capturedRank = r;

                // Each callback reads the rank's current record and replaces it with a copy that
                // changes one resource, so edits in the other four columns are kept. The lookup
                // indexes _distDraftAllotments directly and expects the rank to be present.
                AddDraftGridSpinBox(row.Food, (v) =>
                {
                    var rowEdit = _distDraftAllotments[capturedRank];
                    _distDraftAllotments[capturedRank] = new RankResourceAllotmentDto(rowEdit.Rank, rowEdit.RankDisplayName, v, rowEdit.Wood, rowEdit.Stone, rowEdit.Iron, rowEdit.Gold);
                });
                AddDraftGridSpinBox(row.Wood, (v) =>
                {
                    var rowEdit = _distDraftAllotments[capturedRank];
                    _distDraftAllotments[capturedRank] = new RankResourceAllotmentDto(rowEdit.Rank, rowEdit.RankDisplayName, rowEdit.Food, v, rowEdit.Stone, rowEdit.Iron, rowEdit.Gold);
                });
                AddDraftGridSpinBox(row.Stone, (v) =>
                {
                    var rowEdit = _distDraftAllotments[capturedRank];
                    _distDraftAllotments[capturedRank] = new RankResourceAllotmentDto(rowEdit.Rank, rowEdit.RankDisplayName, rowEdit.Food, rowEdit.Wood, v, rowEdit.Iron, rowEdit.Gold);
                });
                AddDraftGridSpinBox(row.Iron, (v) =>
                {
                    var rowEdit = _distDraftAllotments[capturedRank];
                    _distDraftAllotments[capturedRank] = new RankResourceAllotmentDto(rowEdit.Rank, rowEdit.RankDisplayName, rowEdit.Food, rowEdit.Wood, rowEdit.Stone, v, rowEdit.Gold);
                });
                AddDraftGridSpinBox(row.Gold, (v) =>
                {
                    var rowEdit = _distDraftAllotments[capturedRank];
                    _distDraftAllotments[capturedRank] = new RankResourceAllotmentDto(rowEdit.Rank, rowEdit.RankDisplayName, rowEdit.Food, rowEdit.Wood, rowEdit.Stone, rowEdit.Iron, v);
                });
            }
            else
            {
                // Read-only rows add five labels in the same column order as the spin boxes.
                foreach (var val in new[] { row.Food, row.Wood, row.Stone, row.Iron, row.Gold })
                {
                    var vLbl = new Label
                    {
                        Text = $"{val:N0}",
                        CustomMinimumSize = new Vector2(115, 28),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    vLbl.AddThemeFontSizeOverride("font_size", 12);
                    grid.AddChild(vLbl);
                }
            }
        }

        // Runs the check once on the draft as built, so the label has text before any edit.
        UpdateDraftAndValidation();
        gridVBox.AddChild(liveValidationLbl);

        if (dist.CanEditRules)
        {
            var actionHBox = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            actionHBox.AddThemeConstantOverride("h_separation", 10);
            actionHBox.AddThemeConstantOverride("v_separation", 6);
            gridVBox.AddChild(actionHBox);

            // A missing Me entry is treated as Squire, which selects the propose wording; only a
            // King gets the save-now wording.
            var myRankSelf = detail!.Me?.Rank ?? AllianceRank.Squire;
            string saveBtnText = myRankSelf == AllianceRank.King ? "💾 Save Fair Share Rules (Active Immediately)" : "📤 Propose Fair Share Rules (12h / King Approval)";
            saveRulesBtn = new Button
            {
                Text = saveBtnText,
                CustomMinimumSize = new Vector2(280, 48),
                TooltipText = myRankSelf == AllianceRank.King ? "Validate and immediately activate these Fair Share distribution rules." : "Submit these Fair Share distribution rules (takes effect after 12h unless vetoed by the King, or immediately when approved by the King)."
            };
            saveRulesBtn.Pressed += async () =>
            {
                // The request always lists the five grid ranks in grid order; a rank missing from
                // the draft is sent as zeros named by the enum's ToString.
                var allotmentsList = rowRanksOrdered.Select(r => _distDraftAllotments.GetValueOrDefault(r, new RankResourceAllotmentDto(r, r.ToString(), 0, 0, 0, 0, 0))).ToList();
                // A new Guid is made on every press, so two presses send two distinct request ids.
                var result = await PostCapitalDistributionActionAsync("CapitalDistributionSaveRules", claimedAllotment: false, updateRequest: new UpdateDistributionRulesRequest(Guid.NewGuid(), allotmentsList));
                if (result is not null)
                {
                    _capitalDistributionData = result;
                    // The toast follows the server's reply: a pending change means the save became
                    // a proposal, none means the rules took effect.
                    GameLoopManager.Instance?.ShowActionToast(result.PendingChange is not null ? "Marshal change submitted for 12h window / King approval." : "King sanctioned changes validated and activated instantly.", isError: false);
                    await InvokeCompositeAsync(_loadCapitalAsync);
                }
            };
            actionHBox.AddChild(saveRulesBtn);

            var resetBtn = new Button
            {
                Text = "↩️ Reset to Active Rules",
                CustomMinimumSize = new Vector2(180, 48),
                TooltipText = "Discard unsaved edits and reload the currently active Fair Share distribution rules."
            };
            resetBtn.Pressed += async () =>
            {
                // Reset rereads the dashboard from the server and replaces the draft with its
                // active rules. If the fetch returns null, the draft becomes empty and the cache
                // null, and the next build shows the loading label while the cache stays null.
                var freshDash = await FetchDashboardAsync();
                _distDraftAllotments = freshDash?.ActiveAllotments.ToDictionary(a => a.Rank, a => a) ?? new();
                _capitalDistributionData = freshDash;
                await InvokeCompositeAsync(_loadCapitalAsync);
            };
            actionHBox.AddChild(resetBtn);
        }

        _bodyVBox.AddChild(gridCard);

        // --- SECTION 4: FULL AUDIT TRANSPARENCY CHANGELOG ---
        var changeLogHeader = new Label { Text = $"📜 Fair Share Distribution Change Log ({dist.ChangeLog.Count} Entries — Visible to All Members)" };
        changeLogHeader.AddThemeFontSizeOverride("font_size", 14);
        changeLogHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        _bodyVBox.AddChild(changeLogHeader);

        if (dist.ChangeLog.Count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = "No distribution rule changes recorded yet." });
        }
        else
        {
            foreach (var evt in dist.ChangeLog)
            {
                var logRowCard = CreateStyledRowCard();
                var logLbl = new Label
                {
                    Text = $"[{evt.CreatedUtc.ToLocalTime():MMM dd HH:mm}] ({evt.ActionType}) {evt.SummaryText}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                logLbl.AddThemeFontSizeOverride("font_size", 12);
                logLbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.92f, 1f, 1f));
                logRowCard.AddChild(logLbl);
                _bodyVBox.AddChild(logRowCard);
            }
        }
    }

    // Reloads the capital composite (the capital, its works and the open sub-tab's data) and
    // rebuilds: the Capital branch of RefreshAllAndRebuildAsync.
    private Func<Task> _loadCapitalAsync => RefreshAllAndRebuildAsync;

    /// <summary>
    /// Runs a composite reload after a Fair Share action. A refresh already in flight may have read
    /// the distribution before the action changed it, and RefreshAllAndRebuildAsync drops calls
    /// made meanwhile, so this waits for it to end first.
    /// </summary>
    private async Task InvokeCompositeAsync(Func<Task> load)
    {
        // Polls once per process frame; if the panel leaves the tree the loop ends and load runs
        // anyway, and GetTree is never reached while outside the tree.
        while (_isRefreshing && IsInsideTree())
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The load is awaited, so a handler's await returns only after the rebuild has finished.
        await load();
    }

    /// <summary>
    /// The Fair Share dashboard: the distribution overview as the server has it now.
    /// </summary>
    private Task<CapitalDistributionOverviewDto?> FetchDashboardAsync()
        => NetworkClient.Instance.GetCapitalDistributionAsync();

    /// <summary>
    /// Runs one Fair Share action by name (claim, approve or veto a change, save rules) and returns
    /// the distribution overview after it, or null when the server refused it; its message then
    /// goes to the status line. claimedAllotment marks an action that pays the member's allotment
    /// out, after which the game state is refetched so the resource bar shows it.
    /// </summary>
    private async Task<CapitalDistributionOverviewDto?> PostCapitalDistributionActionAsync(
        string action, bool claimedAllotment = true, long targetChangeId = 0,
        UpdateDistributionRulesRequest? updateRequest = null)
    {
        bool success;
        string message;
        CapitalDistributionOverviewDto? overview = null;
        // Actions are chosen by their string name; approve and veto share one call and are told
        // apart by comparing the name.
        switch (action)
        {
            case "CapitalDistributionClaim":
                var claim = await NetworkClient.Instance.ClaimDailyAllotmentAsync();
                success = claim.Success;
                message = claim.Message;
                break;
            case "CapitalDistributionApproveChange":
            case "CapitalDistributionVetoChange":
                var review = await NetworkClient.Instance.ReviewCapitalDistributionChangeAsync(
                    targetChangeId, approve: action == "CapitalDistributionApproveChange");
                success = review.Success;
                message = review.Message;
                overview = review.Overview;
                break;
            case "CapitalDistributionSaveRules":
                // updateRequest is dereferenced here, so the save action must pass one; the other
                // actions ignore it.
                var update = await NetworkClient.Instance.UpdateCapitalDistributionRulesAsync(
                    updateRequest!.Allotments, updateRequest.RequestId);
                success = update.Success;
                // Only this reply's message is null-coalesced, so a refused save without a message
                // shows an empty status.
                message = update.Message ?? "";
                overview = update.Overview;
                break;
            default:
                // An unrecognised name logs an error and returns null without any network call,
                // which callers treat like a refusal.
                GD.PrintErr($"[AllianceHub] Unknown capital distribution action '{action}'.");
                return null;
        }

        // A refusal shows the server's message in the status line and returns null, so callers
        // skip storing data, the toast and the reload.
        if (!success)
        {
            SetStatus(message, Colors.Salmon);
            return null;
        }

        // The fresh game state goes to GameLoopManager; a null state is ignored and the overview
        // is still returned. If the closing dashboard fetch returns null, callers see null as they
        // would a refusal although the action ran.
        if (claimedAllotment && GameLoopManager.Instance != null)
        {
            var state = await NetworkClient.Instance.FetchGameStateAsync();
            if (state != null)
                GameLoopManager.Instance.HandleStateReceived(state);
        }

        // The claim reply carries no overview, so the distribution is read again.
        return overview ?? await FetchDashboardAsync();
    }
}
