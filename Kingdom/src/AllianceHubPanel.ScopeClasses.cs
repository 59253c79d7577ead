/*
 * Nested scope classes carry the state that alliance hub UI callbacks need, so sliders, spin boxes
 * and buttons bind to instance methods. In the contribution dialog, each slider clamps its value
 * and pushes it into the dialog scope through a callback, then re-runs the merit preview; submit
 * sends the selected amounts to the server. On the distribution tab, per-rank spin boxes edit the
 * panel's _distDraftAllotments through RankAllotmentScope, and every edit re-validates fair share.
 * Claim, save, approve and veto each call the server, post the message through SetStatus, then
 * await RefreshAllAndRebuildAsync.
 */
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AllianceHubPanel : PanelContainer
{
    private sealed partial class ContributionDialogScope
    {
        public AllianceHubPanel panel;
        public long capturedProjectId;
        public long selFood;
        public long selWood;
        public long selStone;
        public long selIron;
        public long selGold;
        public long selFunds;
        /// <summary>
        /// Held in minutes while the dialog is open and converted to seconds only at submit.
        /// </summary>
        public int selSpeedupMins;
        public long dailyEarned;
        public long dailyCap;
        public Label previewMeritLbl;
        public Label softCapBanner;
        public Button submitBtn;

        /// <summary>
        /// Runs after every slider change, so the label and soft-cap banner always reflect the
        /// current selection against the daily earned and cap figures.
        /// </summary>
        internal void UpdatePreview()
        {
            ShowContributionMeritPreview(previewMeritLbl, softCapBanner,
                selFood, selWood, selStone, selIron, selGold, selFunds, selSpeedupMins, dailyEarned, dailyCap);
        }

        /// <summary>
        /// The submit button is disabled before the request and is not re-enabled here; the refresh
        /// and rebuild at the end follow every response.
        /// </summary>
        internal async void SubmitContribution()
        {
            submitBtn.Disabled = true;
            // Speedup minutes go out as seconds: 15 selected minutes are sent as 900.
            var response = await NetworkClient.Instance.ContributeToCapitalProjectAsync(
                capturedProjectId, selFood, selWood, selStone, selIron, selGold, selFunds, selSpeedupMins * 60);

            // The sub-modal is hidden whether the contribution succeeded or failed, so the status
            // text is the only feedback.
            panel._subModalPanel.Visible = false;
            panel.SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);

            // Only a successful contribution triggers a full game-state fetch, so local resource
            // totals show the spent amounts; a null state is ignored.
            if (response.Success && GameLoopManager.Instance != null)
            {
                var state = await NetworkClient.Instance.FetchGameStateAsync();
                if (state != null)
                    GameLoopManager.Instance.HandleStateReceived(state);
            }

            await panel.RefreshAllAndRebuildAsync();
        }
    }

    private sealed class ContributionSliderScope
    {
        public long maxAllowed;
        public Label valLbl;
        public Action<long> onValChanged;
        public ContributionDialogScope dialog;

        internal void OnSliderValueChanged(double v)
        {
            // With maxAllowed 5000, a slider value of 5200.4 becomes 5000 and -3 becomes 0; a
            // maxAllowed of zero or less forces 0.
            long value = maxAllowed > 0L ? Math.Clamp((long)Math.Round(v), 0L, maxAllowed) : 0L;
            valLbl.Text = $"{value:N0}";
            // The value is stored through the callback before the preview runs, so UpdatePreview
            // reads the new amount.
            onValChanged(value);
            dialog.UpdatePreview();
        }
    }

    private sealed class DistributionTabScope
    {
        public Button claimBtn;
        public AllianceHubPanel panel;
        public Dictionary<AllianceRank, int> eligibleCountsByRank;
        public CapitalStoresDto stores;
        public long dailyProdFood;
        public long dailyProdWood;
        public long dailyProdStone;
        public long dailyProdIron;
        public long dailyProdGold;
        public Label liveValidationLbl;
        public GridContainer grid;
        public Button saveRulesBtn;
        public CapitalDistributionOverviewDto dist;

        internal async void ClaimDailyAllotment()
        {
            claimBtn.Disabled = true;
            var response = await NetworkClient.Instance.ClaimDailyAllotmentAsync();
            panel.SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);

            if (response.Success && GameLoopManager.Instance != null)
            {
                var state = await NetworkClient.Instance.FetchGameStateAsync();
                if (state != null)
                    GameLoopManager.Instance.HandleStateReceived(state);
            }

            await panel.RefreshAllAndRebuildAsync();
        }

        /// <summary>
        /// Gives one of three outcomes: errors show in red and stop, warnings only show in amber,
        /// otherwise planned daily totals show in green.
        /// </summary>
        internal void ValidateDraft()
        {
            var result = DistributionRules.ValidateFairShare(
                panel._distDraftAllotments, eligibleCountsByRank, stores,
                dailyProdFood, dailyProdWood, dailyProdStone, dailyProdIron, dailyProdGold);

            if (!result.IsValid)
            {
                // Each error gets its own bullet line.
                liveValidationLbl.Text = "❌ Fair Share Violation:\n• " + string.Join("\n• ", result.Errors);
                liveValidationLbl.AddThemeColorOverride("font_color", new Color(1f, 0.58f, 0.52f, 1f));
                return;
            }

            if (result.Warnings.Count > 0)
            {
                liveValidationLbl.Text = "✅ Fair Share Valid (with Stores Drawdown Warning):\n⚠\uFE0F " + string.Join("\n⚠\uFE0F ", result.Warnings);
                liveValidationLbl.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.45f, 1f));
                return;
            }

            liveValidationLbl.Text = $"✅ Fair Share Valid — Planned Daily Total: 🌾 {result.PlannedTotalDailyFood:N0} · 🪵 {result.PlannedTotalDailyWood:N0} · 🪨 {result.PlannedTotalDailyStone:N0} · ⛏\uFE0F {result.PlannedTotalDailyIron:N0} · 🪙 {result.PlannedTotalDailyGold:N0}";
            liveValidationLbl.AddThemeColorOverride("font_color", Colors.LightGreen);
        }

        internal void AddAllotmentSpinBox(long initialVal, Action<long> onValueUpdated)
        {
            // Allowed range is 0 to 10,000,000 in steps of 250.
            var spin = new SpinBox
            {
                MinValue = 0d,
                MaxValue = 10_000_000,
                Step = 250d,
                Value = initialVal,
                CustomMinimumSize = new Vector2(115f, 32f)
            };
            // Each change is rounded, written into the draft through the callback, then the whole
            // draft is re-validated.
            spin.ValueChanged += v =>
            {
                onValueUpdated((long)Math.Round(v));
                ValidateDraft();
            };
            grid.AddChild(spin);
        }

        internal async void SaveRules()
        {
            saveRulesBtn.Disabled = true;
            // Allotments are sent ordered by the numeric rank value, highest first.
            var allotments = panel._distDraftAllotments.Values.OrderByDescending(a => (int)a.Rank).ToList();
            var response = await NetworkClient.Instance.UpdateCapitalDistributionRulesAsync(allotments);
            panel.SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);

            if (response.Overview != null)
            {
                panel._capitalDistributionData = response.Overview;
                // A change awaiting king approval leaves the draft as edited, so the proposed
                // values stay visible; only an applied, successful change resets the draft to the
                // active allotments.
                if (!response.IsPendingKingApproval && response.Success)
                    panel._distDraftAllotments = response.Overview.ActiveAllotments.ToDictionary(a => a.Rank, a => a);
            }

            await panel.RefreshAllAndRebuildAsync();
        }

        internal void ResetDraft()
        {
            // Discards unsaved edits by rebuilding the draft from the last overview's active
            // allotments, then redraws.
            panel._distDraftAllotments = dist.ActiveAllotments.ToDictionary(a => a.Rank, a => a);
            panel.RebuildUI();
        }
    }

    private sealed class PendingChangeScope
    {
        public Button approveBtn;
        public long capturedChangeId;
        public Button vetoBtn;
        public DistributionTabScope distribution;

        /// <summary>
        /// Approval replaces both the overview and the draft with the server's active allotments.
        /// </summary>
        internal async void Approve()
        {
            approveBtn.Disabled = true;
            var response = await NetworkClient.Instance.ReviewCapitalDistributionChangeAsync(capturedChangeId, true);
            var panel = distribution.panel;
            panel.SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);

            if (response.Overview != null)
            {
                panel._capitalDistributionData = response.Overview;
                panel._distDraftAllotments = response.Overview.ActiveAllotments.ToDictionary(a => a.Rank, a => a);
            }

            await panel.RefreshAllAndRebuildAsync();
        }

        /// <summary>
        /// Unlike Approve, a veto updates only the overview and leaves the draft dictionary
        /// untouched.
        /// </summary>
        internal async void Veto()
        {
            vetoBtn.Disabled = true;
            var response = await NetworkClient.Instance.ReviewCapitalDistributionChangeAsync(capturedChangeId, false);
            var panel = distribution.panel;
            panel.SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);

            if (response.Overview != null)
                panel._capitalDistributionData = response.Overview;

            await panel.RefreshAllAndRebuildAsync();
        }
    }

    private sealed class RankFilterScope
    {
        public AllianceRank rank;
        public DistributionTabScope distribution;

        /// <summary>
        /// Predicate for picking the one allotment whose rank equals this scope's rank.
        /// </summary>
        internal bool MatchesRank(RankResourceAllotmentDto a)
        {
            return a.Rank == rank;
        }
    }

    private sealed class RankAllotmentScope
    {
        public AllianceRank capturedRank;
        public RankFilterScope rankScope;

        /// <summary>
        /// Allotments are records replaced through a with copy, so only the named resource changes;
        /// capturedRank must already be a key, because the dictionary indexer throws
        /// KeyNotFoundException on a missing key.
        /// </summary>
        internal void SetFood(long v)
        {
            var drafts = rankScope.distribution.panel._distDraftAllotments;
            drafts[capturedRank] = drafts[capturedRank] with { Food = v };
        }

        internal void SetWood(long v)
        {
            var drafts = rankScope.distribution.panel._distDraftAllotments;
            drafts[capturedRank] = drafts[capturedRank] with { Wood = v };
        }

        internal void SetStone(long v)
        {
            var drafts = rankScope.distribution.panel._distDraftAllotments;
            drafts[capturedRank] = drafts[capturedRank] with { Stone = v };
        }

        internal void SetIron(long v)
        {
            var drafts = rankScope.distribution.panel._distDraftAllotments;
            drafts[capturedRank] = drafts[capturedRank] with { Iron = v };
        }

        internal void SetGold(long v)
        {
            var drafts = rankScope.distribution.panel._distDraftAllotments;
            drafts[capturedRank] = drafts[capturedRank] with { Gold = v };
        }
    }

    private sealed partial class GarrisonTabScope
    {
        /// <summary>
        /// Groups the garrison tab's controls and data so its handlers share one instance and one
        /// panel reference.
        /// </summary>
        public HFlowContainer milGrid;
        public CapitalGarrisonOverviewDto gar;
        public CapitalDto cap;
        public AllianceHubPanel panel;
        public CheckButton myOptOutToggle;
        public Label workedExampleLbl;
        public bool syncingControls;
        public HSlider minSlider;
        public SpinBox minSpin;
    }
}
