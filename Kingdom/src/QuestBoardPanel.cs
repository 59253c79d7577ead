/*
 * Builds a centred 680x480 board with two tabs. The Quests tab sorts quest items into chapter,
 * daily and weekly sections, each card with a progress bar and a claim button. The Hunters tab
 * shows a leaderboard table, the caller's standing and a card for last week's reward. Open draws
 * whatever data is cached and then starts RefreshAsync. RefreshAsync fetches the quest overview
 * and the leaderboard in parallel, keeps the non-null results in _overview and _hunterBoard, and
 * redraws. Every tab switch, refresh and claim ends in RebuildBody, which throws away the body and
 * rebuilds it from those two fields for _activeTab.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kingdom.Shared.Quests;

/// <summary>
/// Overworld Bounty Board (Quest Board). Renders Small (680x480) with a Quests / Hunters tab header:
///   • Quests tab: One-time Chapters + Daily/Weekly Bounties with progress + claim.
///   • Hunters tab: weekly Top 20 PvE hunters leaderboard + last week's Top 10 reward claim.
/// </summary>
public partial class QuestBoardPanel : PanelContainer
{
    private Label _headerTitleLabel;
    private Label _subtitleLabel;
    /// <summary>
    /// Hidden while its text is blank; Open clears it, and SetStatus fills it with load failures
    /// and claim results.
    /// </summary>
    private Label _statusBannerLabel;

    private Button _questsTabBtn;
    private Button _hunterTabBtn;

    private ScrollContainer _bodyScroll;
    private VBoxContainer _bodyVBox;

    private enum BoardTab { Quests, HunterBoard }
    /// <summary>
    /// Starts on Quests; UpdateSubtitle, RebuildBody and the error choice in RefreshAsync all
    /// branch on this value.
    /// </summary>
    private BoardTab _activeTab = BoardTab.Quests;

    /// <summary>
    /// Last quest overview received, from a refresh or from a claim response; a failed refresh
    /// leaves it unchanged, so stale data stays on screen rather than vanishing.
    /// </summary>
    private PlayerQuestsOverviewDto _overview;
    /// <summary>
    /// Last leaderboard received; like _overview, only a non-null fetch result replaces it.
    /// </summary>
    private HunterLeaderboardDto _hunterBoard;
    /// <summary>
    /// True only while RefreshAsync awaits the server; it blocks overlapping refreshes and picks
    /// "Loading..." over "unavailable" text in the body.
    /// </summary>
    private bool _isLoading;

    public override void _Ready()
    {
        Name = "QuestBoardPanel";
        Visible = false;
        // Draws above sibling canvas items with a lower ZIndex.
        ZIndex = 36;
        ClipContents = true;
        // Stop keeps clicks on the panel from reaching the controls behind it.
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(680, 480);

        // With centre anchors, offsets of ±340 and ±240 give a 680x480 box centred on the parent,
        // which matches the minimum size above.
        SetAnchorsPreset(LayoutPreset.Center);
        OffsetLeft = -340;
        OffsetRight = 340;
        OffsetTop = -240;
        OffsetBottom = 240;

        var rootVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        rootVBox.AddThemeConstantOverride("separation", 8);
        AddChild(rootVBox);

        // Header Title Bar
        var headerHBox = new HBoxContainer();
        headerHBox.AddThemeConstantOverride("separation", 10);
        rootVBox.AddChild(headerHBox);

        _headerTitleLabel = new Label
        {
            Text = "📜 Bounties",
            ThemeTypeVariation = "TitleLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerHBox.AddChild(_headerTitleLabel);

        var refreshBtn = new Button { Text = "🔄" };
        refreshBtn.ThemeTypeVariation = "IconButton";
        refreshBtn.CustomMinimumSize = new Vector2(48, 48);
        refreshBtn.TooltipText = "Refresh bounties from the server.";
        // The task is discarded; a press while a refresh is running does nothing because
        // RefreshAsync returns at its _isLoading check.
        refreshBtn.Pressed += () => _ = RefreshAsync();
        headerHBox.AddChild(refreshBtn);

        var closeBtn = UiStyle.CloseButton();
        closeBtn.TooltipText = "Close the Bounty Board.";
        // Closing only hides the panel, so cached data and the active tab survive until the next
        // Open.
        closeBtn.Pressed += () => Visible = false;
        headerHBox.AddChild(closeBtn);

        // Daily reset clock — only shown on the Quests tab.
        _subtitleLabel = new Label { Text = "", Visible = false, ThemeTypeVariation = "MutedLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        rootVBox.AddChild(_subtitleLabel);

        // Tab Header Bar
        var tabBar = new HBoxContainer();
        tabBar.AddThemeConstantOverride("separation", 8);
        rootVBox.AddChild(tabBar);

        _questsTabBtn = new Button { Text = "📜 Quests" };
        _questsTabBtn.CustomMinimumSize = new Vector2(150, 48);
        _questsTabBtn.TooltipText = "View one-time Chapters, Daily Bounties, and Weekly quests.";
        _questsTabBtn.Pressed += () => SwitchTab(BoardTab.Quests);
        tabBar.AddChild(_questsTabBtn);

        _hunterTabBtn = new Button { Text = "🏆 Hunters" };
        _hunterTabBtn.CustomMinimumSize = new Vector2(150, 48);
        _hunterTabBtn.TooltipText = "View this week's Top 20 PvE camp hunters and claim last week's Top 10 reward.";
        _hunterTabBtn.Pressed += () => SwitchTab(BoardTab.HunterBoard);
        tabBar.AddChild(_hunterTabBtn);
        // The Quests button is highlighted first because _activeTab starts on Quests.
        UpdateTabButtonStyles();

        _statusBannerLabel = new Label { Text = "", Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _statusBannerLabel.AddThemeFontSizeOverride("font_size", 14);
        rootVBox.AddChild(_statusBannerLabel);

        rootVBox.AddChild(new HSeparator());

        // Scrollable Body Container
        _bodyScroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        rootVBox.AddChild(_bodyScroll);

        _bodyVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _bodyVBox.AddThemeConstantOverride("separation", 10);
        // _bodyVBox is the container RebuildBody empties and refills; the header, tabs and banner
        // above it are never rebuilt.
        _bodyScroll.AddChild(_bodyVBox);
    }

    public void Open()
    {
        Visible = true;
        // This guard lets Open run before _Ready without touching a missing label; an old banner
        // message is cleared on each open.
        if (_statusBannerLabel != null)
        {
            _statusBannerLabel.Visible = false;
            _statusBannerLabel.Text = "";
        }

        // Draws the cached data at once so the board is not empty while the server replies;
        // RefreshAsync redraws when it finishes.
        RebuildBody();
        _ = RefreshAsync();
    }

    private void SwitchTab(BoardTab tab)
    {
        // Pressing the active tab again returns here, so the scroll position is not reset.
        if (_activeTab == tab) return;
        _activeTab = tab;
        UpdateTabButtonStyles();
        UpdateSubtitle();
        RebuildBody();
        // The other tab's content has a different height, so the view goes back to the top.
        if (_bodyScroll != null) _bodyScroll.ScrollVertical = 0;
    }

    private void UpdateTabButtonStyles()
    {
        if (_questsTabBtn != null) UiStyle.SetTabActive(_questsTabBtn, _activeTab == BoardTab.Quests);
        if (_hunterTabBtn != null) UiStyle.SetTabActive(_hunterTabBtn, _activeTab == BoardTab.HunterBoard);
    }

    /// <summary>The daily reset clock only applies to the Quests tab.</summary>
    private void UpdateSubtitle()
    {
        if (_subtitleLabel == null) return;
        if (_activeTab == BoardTab.HunterBoard)
        {
            // The leaderboard's week key is preferred and the overview's is the fallback; if
            // neither is present, the subtitle is hidden.
            var week = _hunterBoard?.WeekKey ?? _overview?.WeekKey;
            if (string.IsNullOrWhiteSpace(week))
            {
                _subtitleLabel.Text = "";
                _subtitleLabel.Visible = false;
            }
            else
            {
                _subtitleLabel.Text = $"🏆 Week {week} · Top 10 win";
                _subtitleLabel.Visible = true;
            }
        }
        else if (_overview != null)
        {
            // On the Quests tab the reset clock shows only once an overview has loaded.
            _subtitleLabel.Text = "⏰ Daily reset 00:00 UTC";
            _subtitleLabel.Visible = true;
        }
        else
        {
            _subtitleLabel.Text = "";
            _subtitleLabel.Visible = false;
        }
    }

    public async Task RefreshAsync()
    {
        // A call during a refresh, or with no network client, returns here without redrawing
        // anything.
        if (_isLoading || NetworkClient.Instance == null) return;

        _isLoading = true;
        try
        {
            // Fetch both views in one parallel refresh so switching tabs is instant and
            // the claim buttons always reflect the latest server state.
            var questsTask = NetworkClient.Instance.GetPlayerQuestsAsync();
            var hunterTask = NetworkClient.Instance.GetHunterLeaderboardAsync();
            // If either request throws, the exception leaves this method only after the finally
            // block has cleared _isLoading and redrawn.
            await Task.WhenAll(questsTask, hunterTask);

            // Both tasks have completed after WhenAll, so reading Result does not block.
            var overview = questsTask.Result;
            var hunterBoard = hunterTask.Result;
            if (overview != null) _overview = overview;
            if (hunterBoard != null) _hunterBoard = hunterBoard;

            // Only a failure on the visible tab gets a banner; for example, on the Hunters tab a
            // null quest overview with a good leaderboard shows nothing. A successful refresh does
            // not clear an older banner.
            if (overview == null && _activeTab == BoardTab.Quests)
                SetStatus("Unable to load quests from server.", Colors.Salmon);
            else if (hunterBoard == null && _activeTab == BoardTab.HunterBoard)
                SetStatus("Unable to load Hunter Board from server.", Colors.Salmon);

            UpdateSubtitle();
        }
        finally
        {
            // The redraw runs here so it also happens after a failure, and the body is always
            // drawn with _isLoading already false.
            _isLoading = false;
            RebuildBody();
        }
    }

    private void SetStatus(string message, Color color)
    {
        if (_statusBannerLabel == null) return;
        _statusBannerLabel.Text = message;
        _statusBannerLabel.AddThemeColorOverride("font_color", color);
        // A blank message hides the banner, so a claim result with no message leaves no empty
        // strip.
        _statusBannerLabel.Visible = !string.IsNullOrWhiteSpace(message);
    }

    private void RebuildBody()
    {
        if (_bodyVBox == null) return;

        // QueueFree deletes the old nodes at the end of the frame, so for the rest of this frame
        // they remain children next to the new ones.
        foreach (var child in _bodyVBox.GetChildren())
            child.QueueFree();

        if (_activeTab == BoardTab.HunterBoard)
        {
            BuildHunterBoardBody();
            return;
        }

        // "Loading bounties..." appears only when a rebuild happens while a refresh is in flight,
        // such as a tab switch; the rebuild in Open runs before _isLoading is set.
        if (_overview == null)
        {
            var loadingLabel = new Label
            {
                Text = _isLoading ? "Loading bounties..." : "No bounties available.",
                ThemeTypeVariation = "MutedLabel",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _bodyVBox.AddChild(loadingLabel);
            return;
        }

        // A null quest list is treated like an empty one.
        var allQuests = _overview.Quests ?? new List<PlayerQuestItemDto>();
        if (allQuests.Count == 0)
        {
            var emptyLabel = new Label
            {
                Text = "No active bounties right now.",
                ThemeTypeVariation = "MutedLabel",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _bodyVBox.AddChild(emptyLabel);
            return;
        }

        // An item is a chapter if its period is "once" in any letter case or its Chapter is above
        // 0; chapters are sorted by ascending Chapter. Because the daily and weekly filters
        // require Chapter <= 0, an item with Period "daily" and Chapter 3 lands only here, and no
        // item is listed twice. An item with another period and Chapter <= 0 appears in no
        // section.
        var chapters = allQuests
            .Where(q => string.Equals(q.Period, "once", System.StringComparison.OrdinalIgnoreCase) || q.Chapter > 0)
            .OrderBy(q => q.Chapter)
            .ToList();

        // Daily and weekly items keep the order the server sent.
        var dailies = allQuests
            .Where(q => string.Equals(q.Period, "daily", System.StringComparison.OrdinalIgnoreCase) && q.Chapter <= 0)
            .ToList();

        var weeklies = allQuests
            .Where(q => string.Equals(q.Period, "weekly", System.StringComparison.OrdinalIgnoreCase) && q.Chapter <= 0)
            .ToList();

        // Section 1: One-Time Story Chapters
        if (chapters.Count > 0)
        {
            AddSectionHeader("📖 Chapters");
            foreach (var q in chapters) AddQuestCard(q, isChapter: true);
        }

        // Section 2: Daily Bounties
        if (chapters.Count > 0 && dailies.Count > 0)
            _bodyVBox.AddChild(new HSeparator());

        if (dailies.Count > 0)
        {
            AddSectionHeader("🎯 Daily Bounties");
            foreach (var q in dailies) AddQuestCard(q, isChapter: false);
        }

        // Section 3: Weekly Bounties
        if ((chapters.Count > 0 || dailies.Count > 0) && weeklies.Count > 0)
            _bodyVBox.AddChild(new HSeparator());

        if (weeklies.Count > 0)
        {
            AddSectionHeader("🏆 Weekly Bounties");
            foreach (var q in weeklies) AddQuestCard(q, isChapter: false);
        }
    }

    private void BuildHunterBoardBody()
    {
        // The same loading or unavailable text as the Quests tab, driven by _isLoading.
        if (_hunterBoard == null)
        {
            var loadingLabel = new Label
            {
                Text = _isLoading ? "Loading Hunter Board..." : "Hunter Board unavailable.",
                ThemeTypeVariation = "MutedLabel",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _bodyVBox.AddChild(loadingLabel);
            return;
        }

        // Last week's finishing rank + (if rank <=10) the claimable exact rewards.
        if (_hunterBoard.LastWeekReward != null)
            AddLastWeekRewardCard(_hunterBoard.LastWeekReward);

        // Caller's own current-week standing.
        if (_hunterBoard.CallerEntry != null)
        {
            AddSectionHeader($"⭐ Your Standing ({_hunterBoard.WeekKey})");
            AddHunterRow(_hunterBoard.CallerEntry, highlightCaller: true);
        }

        // The separator and table header are added even when there is no reward card or standing
        // above them.
        _bodyVBox.AddChild(new HSeparator());
        AddSectionHeader($"🏆 Weekly Top 20 Hunters ({_hunterBoard.WeekKey})");
        AddHunterTableHeader();

        // A null top list is treated as empty.
        var top = _hunterBoard.TopHunters ?? new List<HunterLeaderboardEntryDto>();
        if (top.Count == 0)
        {
            var emptyLabel = new Label
            {
                Text = "No camp clears recorded yet this week. Defeat a PvE camp to claim the #1 spot!",
                ThemeTypeVariation = "MutedLabel",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _bodyVBox.AddChild(emptyLabel);
            return;
        }

        foreach (var entry in top)
            AddHunterRow(entry, highlightCaller: entry.IsCaller);
    }

    private void AddLastWeekRewardCard(WeeklyHunterRewardStatusDto reward)
    {
        // The card is highlighted only when the reward can be claimed now, which is the same
        // condition as canClaim below.
        var card = CreateQuestCard(highlight: reward.IsEligible && !reward.IsClaimed, compact: false);
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 10);
        card.AddChild(row);

        var left = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        left.AddThemeConstantOverride("separation", 3);
        row.AddChild(left);

        var title = new Label
        {
            Text = $"🎁 Last Week's Reward ({reward.PreviousWeekKey})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        title.AddThemeFontSizeOverride("font_size", 16);
        title.AddThemeColorOverride("font_color", reward.IsEligible && !reward.IsClaimed ? UiStyle.Success : UiStyle.Accent);
        left.AddChild(title);

        // Ranks 1 to 10 unlock the reward and ranks above 10 explain the requirement; 0 or any
        // negative rank reads as unranked. For example, rank 7 gives "Finished Rank #7 (… clears)
        // — Top 10 reward unlocked!" and rank 12 gives the "Top 10 required." line.
        var rankLine = reward.PreviousWeekRank switch
        {
            >= 1 and <= 10 => $"Finished Rank #{reward.PreviousWeekRank} ({GameLoopManager.FormatMetric(reward.PreviousWeekClears)} clears) — Top 10 reward unlocked!",
            > 10 => $"Finished Rank #{reward.PreviousWeekRank} ({GameLoopManager.FormatMetric(reward.PreviousWeekClears)} clears) — Top 10 required.",
            _ => "Unranked last week — Finish in Top 10 this week to claim next Monday 00:00 UTC."
        };
        var rankDesc = new Label
        {
            Text = rankLine,
            ThemeTypeVariation = "MutedLabel",
            TooltipText = reward.PreviousWeekClears > 0 ? $"Last week exact clears: {reward.PreviousWeekClears:N0}" : "",
            MouseFilter = MouseFilterEnum.Pass, // SHORT mode truncates exact values (e.g. "765.4K") — tooltip keeps exact numbers accessible.
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        left.AddChild(rankDesc);

        // The short text goes on the label and the exact text goes in its tooltip and in the claim
        // tooltip.
        var (shortRewardText, exactRewardText) = FormatRewards(reward.Rewards);
        var rewardText = new Label
        {
            Text = shortRewardText,
            TooltipText = exactRewardText,
            MouseFilter = MouseFilterEnum.Pass, // SHORT mode truncates exact amounts (Gold/Iron); tooltip keeps exact numbers accessible.
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        rewardText.AddThemeFontSizeOverride("font_size", 14);
        rewardText.AddThemeColorOverride("font_color", UiStyle.Accent);
        left.AddChild(rewardText);

        bool canClaim = reward.IsEligible && !reward.IsClaimed;
        // Claimed takes precedence over claimable, and anything else shows the locked Top 10 text.
        var btnText = reward.IsClaimed ? "✅ Claimed" : canClaim ? "🎁 Claim" : "🔒 Top 10";
        var tooltip = reward.IsClaimed ? $"You already claimed {reward.PreviousWeekKey}'s Top 10 Hunter reward."
        : canClaim ? $"Claim {exactRewardText} for finishing #{reward.PreviousWeekRank} in {reward.PreviousWeekKey}."
        : "Finish in the Top 10 by Sunday 23:59 UTC to claim next week.";
        // When the server gives no QuestId, this fixed id is used; it is copied into a local so
        // the press handler claims the id from build time.
        var capturedQuestId = string.IsNullOrWhiteSpace(reward.QuestId) ? "weekly_hunter_top10" : reward.QuestId;

        var claimBtn = new Button { Text = btnText };
        claimBtn.CustomMinimumSize = new Vector2(132, 48);
        // ShrinkCenter centres the button vertically next to the taller text column.
        claimBtn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        claimBtn.Disabled = !canClaim;
        claimBtn.TooltipText = tooltip;
        if (canClaim) claimBtn.ThemeTypeVariation = "PrimaryButton";
        // The button is disabled first so a second press cannot send a duplicate claim while the
        // request is pending. The claim's overview replaces the cache, and the refresh rebuilds
        // the body, which frees this button. If a refresh is already running, RefreshAsync returns
        // without rebuilding, and the button stays disabled.
        claimBtn.Pressed += async () =>
        {
            claimBtn.Disabled = true;
            var claim = await NetworkClient.Instance.ClaimPlayerQuestAsync(capturedQuestId);
            SetStatus(claim.Message, claim.Success ? UiStyle.Success : Colors.Salmon);
            if (claim.Overview != null) _overview = claim.Overview;
            await RefreshAsync();
        };
        row.AddChild(claimBtn);

        _bodyVBox.AddChild(card);
    }

    // Hunter Board ranking-table columns (abbreviated values + hover tooltips — SHORT mode
    // truncates huge reward totals to e.g. "5.4M" which is hard to compare at a glance).
    // Fixed-width columns keep the table aligned, while the hunter name shrinks first.
    private const float HunterRankColumnWidth = 58f;
    private const float HunterClearsColumnWidth = 68f;
    private const float HunterGoldColumnWidth = 92f;
    private const float HunterFoodColumnWidth = 92f;

    /// <summary>
    /// The header uses the same separation of 8 and the same column widths as AddHunterRow. Its
    /// 10-pixel side margins match the compact card's content margins, so the titles line up over
    /// the row cells.
    /// </summary>
    private void AddHunterTableHeader()
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);

        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddChild(row);

        row.AddChild(CreateColumnLabel("Rank", HunterRankColumnWidth, HorizontalAlignment.Left, UiStyle.TextMuted, 14));

        var nameHeader = new Label
        {
            Text = "Hunter",
            ThemeTypeVariation = "MutedLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        row.AddChild(nameHeader);

        row.AddChild(CreateColumnLabel("Clears", HunterClearsColumnWidth, HorizontalAlignment.Right, UiStyle.TextMuted, 14));
        row.AddChild(CreateColumnLabel("Gold", HunterGoldColumnWidth, HorizontalAlignment.Right, UiStyle.TextMuted, 14));
        row.AddChild(CreateColumnLabel("Food", HunterFoodColumnWidth, HorizontalAlignment.Right, UiStyle.TextMuted, 14));

        // The margin wrapper is added to the body, not the bare row, so the margins apply.
        _bodyVBox.AddChild(margin);
    }

    private void AddHunterRow(HunterLeaderboardEntryDto entry, bool highlightCaller)
    {
        var card = CreateQuestCard(highlight: highlightCaller, compact: true);
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        card.AddChild(row);

        // Ranks 1 to 3 get medals and rank 0 gets a dash; every other value is written as "#n".
        var rankText = entry.Rank switch
        {
            1 => "🥇 #1",
            2 => "🥈 #2",
            3 => "🥉 #3",
            0 => "—",
            _ => $"#{entry.Rank}"
        };
        Color rankColor = entry.Rank switch
        {
            1 => new Color(1f, 0.86f, 0.35f, 1f),
            2 => new Color(0.84f, 0.88f, 0.94f, 1f),
            3 => new Color(0.90f, 0.64f, 0.40f, 1f),
            0 => new Color(0.62f, 0.68f, 0.76f, 1f),
            _ => new Color(0.84f, 0.9f, 0.96f, 1f)
        };
        var rankLabel = CreateColumnLabel(rankText, HunterRankColumnWidth, HorizontalAlignment.Left, rankColor, 14);
        // Rank 0 is treated as having no camp wins this week.
        rankLabel.TooltipText = entry.Rank > 0 ? $"Rank #{entry.Rank}" : "Unranked (0 camp wins this week)";
        // Labels ignore the mouse by default, so Stop is needed for the tooltip to show on hover.
        rankLabel.MouseFilter = MouseFilterEnum.Stop;
        row.AddChild(rankLabel);

        var name = string.IsNullOrWhiteSpace(entry.DisplayName) ? $"Player #{entry.PlayerId}" : entry.DisplayName;
        // " (You)" is added before the tooltip is built, so the tooltip includes it.
        if (entry.IsCaller) name += " (You)";
        var nameLabel = new Label
        {
            Text = name,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            TooltipText = entry.Rank > 0 ? $"{name} — Rank #{entry.Rank}" : $"{name} — Unranked",
            MouseFilter = MouseFilterEnum.Stop
        };
        nameLabel.AddThemeFontSizeOverride("font_size", 14);
        nameLabel.AddThemeColorOverride("font_color", highlightCaller ? UiStyle.Accent : UiStyle.Text);
        row.AddChild(nameLabel);

        // Abbreviated values in the columns; the tooltip restores the precise number.
        var clearsLabel = CreateColumnLabel(GameLoopManager.FormatMetric(entry.CampClears), HunterClearsColumnWidth, HorizontalAlignment.Right, new Color(0.76f, 0.94f, 0.8f, 1f), 14);
        // N0 prints the whole number with group separators for the current culture.
        clearsLabel.TooltipText = $"Exact Camp Clears: {entry.CampClears:N0}";
        clearsLabel.MouseFilter = MouseFilterEnum.Stop;
        row.AddChild(clearsLabel);

        var goldLabel = CreateColumnLabel($"🪙 {GameLoopManager.FormatMetric(entry.TotalGoldLooted)}", HunterGoldColumnWidth, HorizontalAlignment.Right, UiStyle.Accent, 14);
        goldLabel.TooltipText = $"Exact Gold Looted: {entry.TotalGoldLooted:N0}";
        goldLabel.MouseFilter = MouseFilterEnum.Stop;
        row.AddChild(goldLabel);

        var foodLabel = CreateColumnLabel($"🌾 {GameLoopManager.FormatMetric(entry.TotalFoodLooted)}", HunterFoodColumnWidth, HorizontalAlignment.Right, new Color(0.84f, 0.9f, 0.72f, 1f), 14);
        foodLabel.TooltipText = $"Exact Food Looted: {entry.TotalFoodLooted:N0}";
        foodLabel.MouseFilter = MouseFilterEnum.Stop;
        row.AddChild(foodLabel);

        _bodyVBox.AddChild(card);
    }

    /// <summary>
    /// The minimum width pins the column to its slot, and ClipText with an ellipsis stops a long
    /// value from widening it and misaligning the table.
    /// </summary>
    private static Label CreateColumnLabel(string text, float minWidth, HorizontalAlignment align, Color color, int fontSize)
    {
        var label = new Label
        {
            Text = text,
            CustomMinimumSize = new Vector2(minWidth, 0f),
            HorizontalAlignment = align,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// Shared section header (accent-coloured title) used by both the Quest and
    /// Hunter Board tabs so the two views stay visually consistent.
    /// </summary>
    private void AddSectionHeader(string title)
    {
        var label = new Label { Text = title, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", 16);
        label.AddThemeColorOverride("font_color", UiStyle.Accent);
        _bodyVBox.AddChild(label);
    }

    private void AddQuestCard(PlayerQuestItemDto q, bool isChapter)
    {
        var card = CreateQuestCard(highlight: false, compact: false);
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 10);
        card.AddChild(row);

        var leftVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        leftVBox.AddThemeConstantOverride("separation", 4);
        row.AddChild(leftVBox);

        // Icon priority is locked, then claimed, then the chapter or bounty icon.
        var iconText = q.IsLocked ? "🔒" : q.IsClaimed ? "✅" : isChapter ? "📖" : "🎯";
        var title = new Label
        {
            Text = $"{iconText} {q.Title}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        title.AddThemeFontSizeOverride("font_size", 16);
        // Colour follows the same priority, with complete-but-unclaimed items shown in the success
        // colour before the default.
        title.AddThemeColorOverride("font_color",
            q.IsLocked ? new Color(0.62f, 0.66f, 0.72f, 1f) :
            q.IsClaimed ? new Color(0.65f, 0.72f, 0.78f, 1f) :
            q.IsComplete ? UiStyle.Success : new Color(0.98f, 0.94f, 0.80f, 1f));
        leftVBox.AddChild(title);

        var description = new Label
        {
            Text = q.Description,
            ThemeTypeVariation = "MutedLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MaxLinesVisible = 2,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            TooltipText = q.Description,  // full text reachable on hover when clipped to 2 lines
            MouseFilter = MouseFilterEnum.Pass,
        };
        // Locked descriptions are dimmed to match the greyed title.
        if (q.IsLocked)
            description.AddThemeColorOverride("font_color", new Color(0.60f, 0.66f, 0.74f, 1f));
        leftVBox.AddChild(description);

        // Show the Marked Camp target coordinates in the description when applicable.
        if (q.MarkedCamp != null)
        {
            var markerLabel = new Label
            {
                Text = $"📍 Target: {q.MarkedCamp.Name} (Lv.{q.MarkedCamp.Level}) at ({q.MarkedCamp.X}, {q.MarkedCamp.Y})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            markerLabel.AddThemeFontSizeOverride("font_size", 14);
            markerLabel.AddThemeColorOverride("font_color", new Color(0.55f, 0.88f, 1f, 1f));
            leftVBox.AddChild(markerLabel);
        }

        // Show the server-provided requirement (e.g. "Complete @Chapter 6 first") for
        // locked chapters so players understand exactly why the chapter is greyed out.
        if (q.IsLocked && !string.IsNullOrWhiteSpace(q.RequirementText))
        {
            var reqLabel = new Label
            {
                Text = $"🔒 {q.RequirementText}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            reqLabel.AddThemeFontSizeOverride("font_size", 14);
            reqLabel.AddThemeColorOverride("font_color", new Color(0.94f, 0.68f, 0.42f, 1f));
            leftVBox.AddChild(reqLabel);
        }

        var (shortRewardText, exactRewardText) = FormatRewards(q.Rewards);
        var rewardText = new Label
        {
            Text = shortRewardText,
            TooltipText = exactRewardText,
            MouseFilter = MouseFilterEnum.Pass, // SHORT mode truncates exact amounts; tooltip keeps exact numbers accessible.
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        rewardText.AddThemeFontSizeOverride("font_size", 14);
        rewardText.AddThemeColorOverride("font_color", UiStyle.Accent);
        leftVBox.AddChild(rewardText);

        // MaxValue is at least 1, so a target of 0 still gives a valid range, and the value is
        // clamped into that range. For example, target 0 and progress 3 show a full bar at 1/1,
        // and target 10 and progress 12 show a full bar at 10.
        var progress = new ProgressBar
        {
            MinValue = 0,
            MaxValue = System.Math.Max(1, q.Target),
            Value = System.Math.Clamp(q.Progress, 0, System.Math.Max(1, q.Target)),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 14),
            ShowPercentage = false
        };
        leftVBox.AddChild(progress);

        var capturedQuestId = q.Id;
        // An item can be claimed only when it is complete, not yet claimed and not locked.
        bool canClaim = q.IsComplete && !q.IsClaimed && !q.IsLocked;
        // The last case prints raw progress over target, for example "⏳ 3/10", without clamping.
        var btnText = q.IsLocked ? "🔒 Locked" : q.IsClaimed ? "✅ Claimed" : canClaim ? "🎁 Claim" : $"⏳ {q.Progress}/{q.Target}";
        // Surface the lock reason / claim state on hover for daily & weekly bounties too.
        var tooltip = q.IsLocked
            ? (q.RequirementText ?? "Complete and claim the previous chapter first.")
            : q.IsClaimed ? "You have already claimed this reward."
            : canClaim ? $"Claim {exactRewardText}"
            : $"Complete {System.Math.Max(0, q.Target - q.Progress)} more to claim.";

        var rightColumn = new VBoxContainer
        {
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        rightColumn.AddThemeConstantOverride("separation", 6);
        row.AddChild(rightColumn);

        var claimBtn = new Button { Text = btnText };
        claimBtn.CustomMinimumSize = new Vector2(136, 48);
        claimBtn.Disabled = !canClaim;
        claimBtn.TooltipText = tooltip;
        if (canClaim) claimBtn.ThemeTypeVariation = "PrimaryButton";
        // Same claim flow as the Hunter reward card: disable, claim, show the message, adopt the
        // returned overview, then refresh and redraw.
        claimBtn.Pressed += async () =>
        {
            claimBtn.Disabled = true;
            var claim = await NetworkClient.Instance.ClaimPlayerQuestAsync(capturedQuestId);
            SetStatus(claim.Message, claim.Success ? UiStyle.Success : Colors.Salmon);
            if (claim.Overview != null) _overview = claim.Overview;
            await RefreshAsync();
        };
        rightColumn.AddChild(claimBtn);

        // "Locate Target" button on the row for Marked Camp bounties — closes
        // the board and centers the World Map on the target so the player can see exactly
        // where to travel, instead of having to hunt for the coordinates.
        if (q.MarkedCamp != null)
        {
            // The coordinates are copied into locals so the handler uses the values from when the
            // card was built.
            var markedX = q.MarkedCamp.X;
            var markedY = q.MarkedCamp.Y;
            var locateBtn = new Button { Text = "📍 Locate" };
            locateBtn.CustomMinimumSize = new Vector2(136, 48);
            locateBtn.TooltipText = $"Close board and pan the World Map to ({markedX}, {markedY}).";
            locateBtn.Pressed += () =>
            {
                // The board is hidden first; if there is no GameLoopManager instance, the press
                // only closes the board.
                Visible = false;
                GameLoopManager.Instance?.CenterOnMapCoordinates(markedX, markedY);
            };
            rightColumn.AddChild(locateBtn);
        }

        _bodyVBox.AddChild(card);
    }

    /// <summary>
    /// Formats a quest reward for display.
    /// Returns (short, exact): `short` uses the same compact K/M/B abbreviations as the
    /// Hunter Board columns; `exact` carries the full comma-separated values for tooltips.
    /// </summary>
    private static (string Short, string Exact) FormatRewards(PlayerQuestRewardsDto r)
    {
        // Null rewards and all-zero rewards produce the same ("None", "No rewards") pair.
        if (r == null) return ("None", "No rewards");
        var shortParts = new List<string>();
        var exact = new List<string>();
        // Only positive amounts are listed, always in the order food, wood, stone, iron, gold,
        // hero EXP, then tome. For example, Food 1500 and HeroExp 200 give an exact text of "1,500
        // Food, 200 Hero EXP" in a culture that groups with commas.
        if (r.Food > 0) { shortParts.Add($"🌾 {GameLoopManager.FormatMetric(r.Food)}"); exact.Add($"{r.Food:N0} Food"); }
        if (r.Wood > 0) { shortParts.Add($"🪵 {GameLoopManager.FormatMetric(r.Wood)}"); exact.Add($"{r.Wood:N0} Wood"); }
        if (r.Stone > 0) { shortParts.Add($"🪨 {GameLoopManager.FormatMetric(r.Stone)}"); exact.Add($"{r.Stone:N0} Stone"); }
        if (r.Iron > 0) { shortParts.Add($"⛏️ {GameLoopManager.FormatMetric(r.Iron)}"); exact.Add($"{r.Iron:N0} Iron"); }
        if (r.Gold > 0) { shortParts.Add($"🪙 {GameLoopManager.FormatMetric(r.Gold)}"); exact.Add($"{r.Gold:N0} Gold"); }
        if (r.HeroExp > 0) { shortParts.Add($"✨ {GameLoopManager.FormatMetric(r.HeroExp)} XP"); exact.Add($"{r.HeroExp:N0} Hero EXP"); }
        // A tome is listed only with a non-blank id and a positive count; its display name comes
        // from the definition loader.
        if (!string.IsNullOrWhiteSpace(r.TomeId) && r.TomeCount > 0)
        {
            var tomeName = PlayerQuestDefinitionLoader.GetTomeDisplayName(r.TomeId);
            shortParts.Add($"📘 {r.TomeCount}× {tomeName}");
            exact.Add($"{r.TomeCount}× {tomeName}");
        }
        if (shortParts.Count == 0) return ("None", "No rewards");
        // Short parts are joined with two spaces for the label, and exact parts with a comma and
        // space for tooltips.
        return (string.Join("  ", shortParts), string.Join(", ", exact));
    }

    /// <summary>
    /// Compact cards are hunter table rows. They override the style box from
    /// UiStyle.CardBox(highlight) with a radius of 6 and margins of 10/6. Full cards use the
    /// CardPanel or CardPanelHighlight theme variation.
    /// </summary>
    private static PanelContainer CreateQuestCard(bool highlight = false, bool compact = false)
    {
        var card = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipContents = true
        };
        if (compact)
        {
            // Compact backplate for table rows: smaller corner radius and tight margins.
            var compactBox = UiStyle.CardBox(highlight);
            compactBox.CornerRadiusTopLeft = 6;
            compactBox.CornerRadiusTopRight = 6;
            compactBox.CornerRadiusBottomLeft = 6;
            compactBox.CornerRadiusBottomRight = 6;
            compactBox.ContentMarginLeft = 10;
            compactBox.ContentMarginRight = 10;
            compactBox.ContentMarginTop = 6;
            compactBox.ContentMarginBottom = 6;
            card.AddThemeStyleboxOverride("panel", compactBox);
        }
        else
        {
            card.ThemeTypeVariation = highlight ? "CardPanelHighlight" : "CardPanel";
        }

        return card;
    }
}
