/*
 * Holds the panel's default filter and draft state, plus fixed emblem colours and symbols. Tab and
 * crown-transfer handlers set the active tab or send a yes/no reply through the network client,
 * then await RefreshAllAndRebuildAsync. AddQuestSection appends quest cards to the shared body
 * container, and each card's claim button can replace the cached quest overview before the
 * rebuild. A static helper turns a merit list into a single ranked line.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// TechNodeFilterMatches compares against this value, ignoring case.
    /// </summary>
    private string _techBranchFilter = "Stewardship";
    private string _noticeCategoryFilter = "All";

    private string _coalitionDraftName = "";
    private HashSet<int> _coalitionDraftAllyIds = new HashSet<int>();

    private string _capitalBuildMenuCatFilter = "All";
    private int _garrisonTrainCount = 500;

    // Emblem drafts
    private int _editSecondaryColorIdx = 4;
    private int _editBorderColorIdx = 4;

    // Create draft
    private string _createName = "";
    private string _createTag = "";
    private string _createDesc = "";
    private string _createLang = "English";
    private int _createMinCastle = 1;

    // Preset emblem arrays
    private static readonly Color[] EmblemBgPalette = new[] {
        new Color(0.16f, 0.28f, 0.52f), new Color(0.52f, 0.14f, 0.16f), new Color(0.14f, 0.42f, 0.24f), new Color(0.38f, 0.18f, 0.48f),
        new Color(0.55f, 0.42f, 0.12f), new Color(0.12f, 0.42f, 0.46f), new Color(0.22f, 0.24f, 0.28f), new Color(0.45f, 0.22f, 0.12f)
    };
    /// <summary>
    /// These are strings rather than chars because each emoji needs more than one UTF-16 code unit,
    /// and some also carry a variation selector.
    /// </summary>
    private static readonly string[] EmblemSymbols = new[] { "🦁", "🦅", "🐉", "⚔️", "🛡️", "👑", "🌟", "🐺" };

    // --- Tab and crown transfer handlers ---
    private async void OnTabDiplomacy() { _activeTab = "Diplomacy"; await RefreshAllAndRebuildAsync(); }
    private async void OnTabTreasury() { _activeTab = "Treasury"; await RefreshAllAndRebuildAsync(); }
    /// <summary>
    /// This handler opens the same "Treasury" tab as OnTabTreasury.
    /// </summary>
    private async void OnTabAllianceTreasury() { _activeTab = "Treasury"; await RefreshAllAndRebuildAsync(); }
    private async void OnTabHelp() { _activeTab = "Help"; await RefreshAllAndRebuildAsync(); }
    /// <summary>
    /// Passing true accepts the transfer. The status turns green on success and salmon otherwise,
    /// and the panel rebuilds either way.
    /// </summary>
    private async void OnCrownTransferYes() { AllianceOpResponse res = await NetworkClient.Instance.RespondCrownTransferAsync(true); SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon); await RefreshAllAndRebuildAsync(); }
    private async void OnCrownTransferNo() { AllianceOpResponse res = await NetworkClient.Instance.RespondCrownTransferAsync(false); SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon); await RefreshAllAndRebuildAsync(); }


    private bool TechNodeFilterMatches(AllianceTechNodeDto n)
    {
        // A node whose Branch is null never matches the non-null filter.
        return string.Equals(n.Branch, _techBranchFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds a header, then one card per quest in list order, to _bodyVBox. An empty list leaves
    /// only the header.
    /// </summary>
    private void AddQuestSection(string sectionTitle, List<AllianceQuestItemDto> list)
    {
        var sectionHeader = new Label { Text = sectionTitle };
        sectionHeader.AddThemeFontSizeOverride("font_size", 14);
        sectionHeader.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        _bodyVBox.AddChild(sectionHeader);

        foreach (var q in list)
        {
            // Build each quest row as a styled card
            var card = CreateStyledRowCard();

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            card.AddChild(row);

            var infoVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            infoVBox.AddThemeConstantOverride("separation", 3);
            row.AddChild(infoVBox);

            var titleLabel = new Label { Text = $"🎯 {q.Title}  ({q.CurrentCount} / {q.TargetCount})", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            titleLabel.AddThemeFontSizeOverride("font_size", 13);
            infoVBox.AddChild(titleLabel);

            var descLabel = new Label { Text = $"{q.Description}  ·  Rewards: +{q.RewardHonor:N0} Honor, +{q.RewardAllianceXp:N0} Alliance XP, +{q.RewardAllianceFunds:N0} Funds", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            descLabel.AddThemeFontSizeOverride("font_size", 11);
            descLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.85f, 0.95f));
            infoVBox.AddChild(descLabel);

            // Quest progress bar
            var progressBar = new ProgressBar
            {
                MinValue = 0d,
                MaxValue = Math.Max(1, q.TargetCount),
                Value = Math.Clamp(q.CurrentCount, 0, Math.Max(1, q.TargetCount)),
                CustomMinimumSize = new Vector2(200, 14),
                ShowPercentage = false
            };
            // The maximum is floored at 1 so a target of 0 still gives the bar a range. The value
            // is clamped into that range: current 7 of target 5 shows a full bar, and current 3 of
            // target 0 shows 1 of 1.
            infoVBox.AddChild(progressBar);

            var capturedQuestId = q.Id;
            // A claimed quest takes priority over a claimable one. A quest at 3 of 10 that cannot
            // be claimed reads "⏳ 3/10".
            var claimBtnText = q.IsClaimed ? "✅ Claimed" : (q.CanClaim ? "🎁 Claim Reward" : $"⏳ {q.CurrentCount}/{q.TargetCount}");
            var claimBtnTip = q.IsClaimed ? "You have already claimed this quest reward for the current period." : (q.CanClaim ? $"Claim +{q.RewardHonor:N0} Honor, +{q.RewardAllianceXp:N0} Alliance XP, and +{q.RewardAllianceFunds:N0} Alliance Funds." : $"Complete {q.TargetCount - q.CurrentCount} more to unlock this reward.");
            var claimBtn = new Button { Text = claimBtnText, CustomMinimumSize = new Vector2(140, 36) };
            // The button is enabled only when the quest can be claimed and has not been claimed
            // yet.
            claimBtn.Disabled = !q.CanClaim || q.IsClaimed;
            claimBtn.TooltipText = claimBtnTip;
            claimBtn.Pressed += async () =>
            {
                // The button is disabled before the await so repeated presses cannot send a second
                // claim while the request is in flight.
                claimBtn.Disabled = true;
                AllianceQuestOpResponse resp = await NetworkClient.Instance.ClaimAllianceQuestAsync(capturedQuestId);
                SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                // If the response carries no overview, the previous _questsData is kept.
                if (resp.Overview != null)
                {
                    _questsData = resp.Overview;
                }
                await RefreshAllAndRebuildAsync();
            };
            row.AddChild(claimBtn);

            _bodyVBox.AddChild(card);
        }
    }

    /// <summary>
    /// Ranks follow the list's existing order, since nothing here sorts it, and the selector picks
    /// which number is shown. For members A=1500 and B=300, the result is "#1 A (1,500) · #2 B
    /// (300)", with digit grouping set by the current culture.
    /// </summary>
    internal static string FormatMeritLeaderLine(List<CapitalMemberMeritDto> list, Func<CapitalMemberMeritDto, long> selector)
    {
        if (list.Count == 0) return "No contributions yet";
        return string.Join(" · ", list.Select((m, i) => $"#{i + 1} {m.DisplayName} ({selector(m):N0})"));
    }
}
