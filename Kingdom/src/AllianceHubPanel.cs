/*
 * Implements the alliance hub window as a Godot panel. _Ready builds a fixed frame of header,
 * wrapping tab strip, status banner, scrolling body and a sub-modal overlay, then subscribes to
 * NetworkClient push events. Server data is cached in per-tab fields. RefreshAllAndRebuildAsync
 * fetches only what the active tab and sub-tab need, then calls RebuildUI to redraw from those
 * caches. Push handlers either redraw from the cache or start a full refresh. The _isRefreshing
 * flag lets only one refresh run at a time and blocks push-driven redraws while data is half
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.DarkRealm;
using Kingdom.Shared.Territory;

public partial class AllianceHubPanel : PanelContainer
{
    // ─── READABLE UI CONTAINERS ──────────────────────────────────────────────
    private Label? _headerTitleLabel;
    /// <summary>
    /// Written only through SetStatus, which defers the change and hides the label whenever the
    /// text is blank.
    /// </summary>
    private Label? _statusBannerLabel;
    private HFlowContainer? _navTabsBox;
    private ScrollContainer? _bodyScroll;
    private VBoxContainer? _bodyVBox;

    /// <summary>
    /// CloseTopOverlayOrModal hides this overlay before it hides the whole panel, so one back
    /// action closes only the innermost layer.
    /// </summary>
    private PanelContainer? _subModalPanel;
    private Label? _subModalTitle;
    private VBoxContainer? _subModalBody;

    // ─── DATA MODELS ──────────────────────────────────────────────────────────
    private bool _isRefreshing = false;
    /// <summary>
    /// Tab keys are compared by exact string match throughout the refresh. Open maps "Dispatches"
    /// to "Notices" before storing a key here.
    /// </summary>
    private string _activeTab = "Overview";
    private AllianceStorehouseDto? _treasuryData;
    /// <summary>
    /// Shared by several tabs: the Members list, Treasury, reward Titles and Gifts, Discipline, and
    /// the Capital Distribution sub-tab. Each of them reloads it, so it reflects whichever of those
    /// tabs was refreshed last.
    /// </summary>
    private List<MemberDto>? _members = null;
    /// <summary>
    /// Any value other than Applications, InviteMembers, Logs or Succession falls through to
    /// loading the member list, so the default "List" loads members.
    /// </summary>
    private string _membersSubTab = "List";
    private InviteCandidatePageDto? _inviteData = null;
    /// <summary>
    /// Sent together with _inviteQuery and _inviteSort to the invite candidate query, which always
    /// asks for 20 rows per page.
    /// </summary>
    private int _invitePage = 1;
    private string _inviteQuery = "";
    private string _inviteSort = "power";
    private Label? _inviteSentLabel = null;
    private VBoxContainer? _inviteListHost = null;
    private AllianceHelpOverviewDto? _helpOverview;
    private AllianceDisciplineOverviewDto? _disciplineData;
    private AllianceGiftsOverviewDto? _giftsData;
    private AllianceRankingsOverviewDto? _rankingsData;
    private AllianceTitlesOverviewDto? _titlesData;
    private AllianceTechOverviewDto? _techData;
    private AllianceShopOverviewDto? _shopData;
    private AllianceRalliesOverviewDto? _ralliesData;
    private AllianceQuestsOverviewDto? _questsData;
    private AllianceTerritoryOverviewDto? _territoryData;
    private AllianceDiplomacyWarOverviewDto? _diplomacyData;
    /// <summary>
    /// Rankings and Titles have their own branches, and every other value, including this default
    /// "Members", loads gift data in the refresh.
    /// </summary>
    private string _rewardsSubTab = "Members";
    /// <summary>
    /// Filled by two paths: the Members tab's Succession sub-tab, and the Overview and Settings
    /// tabs.
    /// </summary>
    private AllianceSuccessionAndActivityOverviewDto? _successionData;
    private AllianceThreatStatusDto? _threatData = null;
    private PlayerVoidShieldStatusDto? _voidShieldStatus = null;
    private GetDawnExchangeResponse? _dawnExchangeData = null;
    private GetDawnCoalitionOverviewResponse? _coalitionOverviewData = null;
    private BannerPlacementPreviewDto? _bannerPreview = null;
    /// <summary>
    /// These browse filters are read only when a player without an alliance refreshes the Browse
    /// tab. The language value "All" is sent as null.
    /// </summary>
    private bool _browseOpenOnly = false;
    private string _browseSearchQuery = "";
    private string _browseLanguageFilter = "All";
    private bool _mailViewSent = false;
    /// <summary>
    /// Also reused by the Diplomacy tab, which overwrites it with an unfiltered search. Browse
    /// results and diplomacy results therefore replace each other.
    /// </summary>
    private List<AllianceSummaryDto>? _searchResults = new();
    private List<AllianceApplicationDto>? _applications = new();
    private List<AllianceInviteDto>? _myInvites;
    private List<AllianceLogDto>? _logs;
    private List<NoticeDto>? _notices = new();
    private List<PlayerMailDto>? _mailList;
    private List<DarkIncursionDto>? _activeIncursions;

    // Preview coordinates
    private int _bannerPreviewX = 0;
    /// <summary>
    /// The banner preview coordinates are seeded from the player's city position during a Territory
    /// or Capital refresh, but only while _bannerPreview is still null.
    /// </summary>
    private int _bannerPreviewY = 0;
    /// <summary>
    /// The capital preview point starts 200 units right and down of the first owned banner. For
    /// example, a banner at (300, 450) gives a preview at (500, 650).
    /// </summary>
    private int _capitalPreviewX = 0;
    private int _capitalPreviewY = 0;
    private CapitalDto? _capitalData = null;
    private CapitalPreviewResponse? _capitalPreview = null;
    /// <summary>
    /// Zero or less means no zone is chosen yet. A Capital refresh then picks the zone of the first
    /// banner in the list.
    /// </summary>
    private int _capitalSelectedZoneId = 0;
    private CapitalPlacementDock? _placementDock = null;
    /// <summary>
    /// Chooses which extra capital payload is loaded. Project data is loaded for every sub-tab once
    /// a capital exists.
    /// </summary>
    private string _capitalSubTab = "BuildMenu";
    private CapitalBuildMenuResponse? _capitalBuildMenuData = null;
    private GetCapitalProjectsResponse? _capitalProjectsData = null;
    private GetCapitalLedgerResponse? _capitalLedgerData = null;
    /// <summary>
    /// Passed as is to the ledger query. Null is a valid value.
    /// </summary>
    private long? _capitalLedgerSelectedProjectId = null;

    // Capital tabs state
    private CapitalDistributionOverviewDto? _capitalDistributionData = null;
    private CapitalTributeOverviewDto? _capitalTributeData = null;
    private CapitalRewardsHubDto? _capitalRewardsHubData = null;
    private CapitalGarrisonOverviewDto? _capitalGarrisonData = null;
    /// <summary>
    /// The garrison draft fields hold the player's unsaved edits. They are copied from server
    /// settings only on the first load or when the alliance id changes, so a routine refresh does
    /// not erase edits in progress.
    /// </summary>
    private bool _garrisonDraftInitialized = false;
    private int _garrisonDraftAllianceId = 0;
    private bool _garrisonDraftEnabled = false;
    private int _garrisonDraftMinValue = 0;
    private bool _garrisonDraftIsPercent = false;
    private CapitalGarrisonSettingsDto? _garrisonLivePreviewSettings = null;
    private TroopType _garrisonTrainType = TroopType.CrownLevy;
    /// <summary>
    /// Reset to the larger of 1 and the highest unlocked levy tier whenever the garrison draft is
    /// re-initialised. A reported tier of 0 still yields 1.
    /// </summary>
    private int _garrisonTrainTier = 1;
    /// <summary>
    /// The distribution draft is keyed by rank. It is rebuilt from the server's active allotments
    /// only when the alliance changes or the draft is empty.
    /// </summary>
    private int _distDraftAllianceId = 0;
    private Dictionary<AllianceRank, RankResourceAllotmentDto> _distDraftAllotments = new();

    // Edit Emblem draft state
    private int _editEmblemAllianceId = 0;
    /// <summary>
    /// Index-based emblem draft, tied to _editEmblemAllianceId so a draft belongs to one alliance.
    /// </summary>
    private int _editShapeIdx = 0;
    private int _editPrimaryColorIdx = 0;
    private int _editSymbolIdx = 0;

    /// <summary>
    /// Draft values for the alliance creation form. They persist while the panel is only hidden, so
    /// a reopened form keeps earlier choices.
    /// </summary>
    private RecruitmentMode _createRecruitment = RecruitmentMode.Open;
    private long _createMinPower = 0;
    private bool _createUseCharter = false;
    private int _createEmblemBg = 0;
    private int _createEmblemSymbol = 0;
    private int _createEmblemBorder = 0;

    /// <summary>
    /// Builds the whole widget tree in code and leaves the panel hidden until Open or
    /// OpenCapitalSubTab shows it.
    /// </summary>
    public override void _Ready()
    {
        Name = "AllianceHubPanel";
        Visible = false;
        ClipContents = true;
        // The raised z-index draws the hub above sibling UI that uses lower z-indices.
        ZIndex = 26;

        // Each offset is half the minimum size (860/2 = 430 and 580/2 = 290), so with the Center
        // preset the panel sits exactly centred at its minimum size.
        CustomMinimumSize = new Vector2(860, 580);
        SetAnchorsPreset(LayoutPreset.Center);
        OffsetLeft = -430;
        OffsetRight = 430;
        OffsetTop = -290;
        OffsetBottom = 290;

        var panelStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.98f),
            BorderColor = new Color(0.40f, 0.62f, 0.86f, 1.0f),
            BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 12, CornerRadiusTopRight = 12,
            CornerRadiusBottomLeft = 12, CornerRadiusBottomRight = 12,
            ContentMarginLeft = 18, ContentMarginRight = 18,
            ContentMarginTop = 14, ContentMarginBottom = 14
        };
        AddThemeStyleboxOverride("panel", panelStyle);

        var rootVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        rootVBox.AddThemeConstantOverride("separation", 8);
        AddChild(rootVBox);

        var headerRow = new HBoxContainer();
        headerRow.AddThemeConstantOverride("separation", 10);
        rootVBox.AddChild(headerRow);

        _headerTitleLabel = new Label
        {
            Text = "🏰 ALLIANCE HUB",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        _headerTitleLabel.AddThemeFontSizeOverride("font_size", 18);
        _headerTitleLabel.AddThemeColorOverride("font_color", new Color(0.96f, 0.85f, 0.42f));
        headerRow.AddChild(_headerTitleLabel);

        var refreshHeaderBtn = new Button
        {
            Text = "🔄 Refresh",
            CustomMinimumSize = new Vector2(96, 36),
            TooltipText = "Refresh alliance data from the server."
        };
        // The returned task is discarded. A click during a running refresh does nothing, because
        // the refresh returns at once while _isRefreshing is set.
        refreshHeaderBtn.Pressed += () => RefreshAllAndRebuildAsync();
        headerRow.AddChild(refreshHeaderBtn);

        var closeHeaderBtn = new Button
        {
            Text = "✖ Close",
            CustomMinimumSize = new Vector2(88, 36),
            TooltipText = "Close the Alliance Hub."
        };
        // Closing only hides the panel. Cached data and the active tab stay, so the next Open
        // resumes on the same tab unless a new one is given.
        closeHeaderBtn.Pressed += () => Visible = false;
        headerRow.AddChild(closeHeaderBtn);

        // A flow container wraps tab buttons onto extra rows when they exceed the panel width,
        // instead of scrolling them sideways.
        _navTabsBox = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _navTabsBox.AddThemeConstantOverride("h_separation", 6);
        _navTabsBox.AddThemeConstantOverride("v_separation", 6);
        rootVBox.AddChild(_navTabsBox);

        // Starts hidden with empty text and appears only when SetStatus supplies non-blank text.
        _statusBannerLabel = new Label { Text = "", Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _statusBannerLabel.AddThemeFontSizeOverride("font_size", 12);
        rootVBox.AddChild(_statusBannerLabel);

        rootVBox.AddChild(new HSeparator());

        // Horizontal scrolling is off, so body content must fit the panel width and only vertical
        // scrolling is possible.
        _bodyScroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        rootVBox.AddChild(_bodyScroll);

        _bodyVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _bodyVBox.AddThemeConstantOverride("separation", 10);
        _bodyScroll.AddChild(_bodyVBox);

        // Built after the main frame, so the sub-modal fields are set before any handler or
        // refresh can use them.
        BuildSubModalOverlay();

        // Capital changes share the alliance-state handler, so both just redraw from cached data.
        // Each subscription here is removed again in _ExitTree.
        if (NetworkClient.Instance != null)
        {
            NetworkClient.Instance.OnAllianceStateUpdated += OnServerAllianceStateUpdated;
            NetworkClient.Instance.OnCapitalChanged += OnServerAllianceStateUpdated;
            NetworkClient.Instance.OnDarkRealmThreatUpdated += OnServerDarkRealmThreatUpdated;
            NetworkClient.Instance.OnDarkRealmCorruptionEvent += OnServerDarkRealmCorruptionEvent;
            NetworkClient.Instance.OnDarkRealmIncursionEvent += OnServerDarkRealmIncursionEvent;
            NetworkClient.Instance.OnCapitalProjectEvent += OnServerCapitalProjectEvent;
        }
    }

    /// <summary>
    /// Removes the same six handlers added in _Ready, so the singleton's events do not keep calling
    /// into a node that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (NetworkClient.Instance != null)
        {
            NetworkClient.Instance.OnAllianceStateUpdated -= OnServerAllianceStateUpdated;
            NetworkClient.Instance.OnCapitalChanged -= OnServerAllianceStateUpdated;
            NetworkClient.Instance.OnDarkRealmThreatUpdated -= OnServerDarkRealmThreatUpdated;
            NetworkClient.Instance.OnDarkRealmCorruptionEvent -= OnServerDarkRealmCorruptionEvent;
            NetworkClient.Instance.OnDarkRealmIncursionEvent -= OnServerDarkRealmIncursionEvent;
            NetworkClient.Instance.OnCapitalProjectEvent -= OnServerCapitalProjectEvent;
        }
    }

    /// <summary>
    /// Redraws from cached fields without fetching. It skips while hidden, and skips during a
    /// refresh because that refresh ends with its own RebuildUI.
    /// </summary>
    private void OnServerAllianceStateUpdated()
    {
        if (Visible && IsInsideTree() && !_isRefreshing)
        {
            RebuildUI();
        }
    }

    /// <summary>
    /// Only the Overview tab shows threat data. The client's cached threat snapshot is copied in
    /// rather than refetched.
    /// </summary>
    private void OnServerDarkRealmThreatUpdated()
    {
        if (!Visible || !IsInsideTree() || _isRefreshing) return;

        if (_activeTab == "Overview" && NetworkClient.Instance != null)
        {
            _threatData = NetworkClient.Instance.CurrentAllianceThreat;
            RebuildUI();
        }
    }

    /// <summary>
    /// A blank payload is replaced with "{}", so it produces an object with no message and no
    /// banner. Malformed JSON is swallowed by the empty catch, and the refresh after it still runs.
    /// </summary>
    private async void OnServerDarkRealmCorruptionEvent(string payloadJson)
    {
        if (!Visible || !IsInsideTree()) return;
        try
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var push = JsonSerializer.Deserialize<DarkRealmCorruptionPushDto>(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson, opts);
            if (push != null && !string.IsNullOrWhiteSpace(push.Message))
            {
                // Only a transition to Clean is shown in green; every other corruption state
                // uses the violet warning colour.
                bool isPositive = push.NewState == ZoneCorruptionState.Clean;
                SetStatus(push.Message, isPositive ? Colors.LightGreen : new Color(0.88f, 0.58f, 1f, 1f));
            }
        }
        catch { }
        // Runs whether or not the payload parsed, so the view catches up with the server even when
        // no message was shown.
        await RefreshAllAndRebuildAsync();
    }

    private async void OnServerDarkRealmIncursionEvent(string payloadJson)
    {
        if (!Visible || !IsInsideTree()) return;
        try
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Same parsing pattern as the corruption handler, but it reads WarningText and always
            // uses the violet warning colour.
            var push = JsonSerializer.Deserialize<DarkRealmIncursionPushDto>(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson, opts);
            if (push != null && !string.IsNullOrWhiteSpace(push.WarningText))
            {
                SetStatus(push.WarningText, new Color(0.95f, 0.62f, 1f, 1f));
            }
        }
        catch { }
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// The status message is shown on any tab, but the costly refresh happens only when the Capital
    /// tab is open.
    /// </summary>
    private async void OnServerCapitalProjectEvent(string payloadJson)
    {
        if (!Visible || !IsInsideTree()) return;
        try
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var push = JsonSerializer.Deserialize<CapitalProjectWsEventDto>(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson, opts);
            if (push != null && !string.IsNullOrWhiteSpace(push.Message))
            {
                SetStatus(push.Message, Colors.LightGreen);
            }
        }
        catch { }
        if (_activeTab == "Capital")
        {
            await RefreshAllAndRebuildAsync();
        }
    }

    /// <summary>
    /// A null or empty initialTab keeps the previously active tab. The refresh may still move the
    /// player to another tab depending on alliance membership.
    /// </summary>
    public async void Open(string? initialTab = null)
    {
        Visible = true;
        MoveToFront();
        if (!string.IsNullOrEmpty(initialTab))
        {
            _activeTab = initialTab;
            // Replaces the value set on the line above, turning the alias "Dispatches" into the
            // "Notices" tab key.
            _activeTab = (initialTab == "Dispatches") ? "Notices" : initialTab;
        }
        // Clears any banner left from the last session before new data arrives.
        SetStatus("", Colors.White);
        await RefreshAllAndRebuildAsync();
    }

    public void OpenDispatchesTab()
    {
        Open("Notices");
    }

    /// <summary>
    /// Passes an explicit default(long?) so the call binds to the two-parameter overload rather
    /// than to itself.
    /// </summary>
    public void OpenCapitalSubTab(string subTab)
    {
        OpenCapitalSubTab(subTab, default(long?));
    }

    /// <summary>
    /// After the refresh, an optional project id opens its contribute dialog, but only if that id
    /// is among the active projects. An unknown id does nothing. If the refresh returned early
    /// because another one was running, the lookup uses whatever project data is already cached.
    /// </summary>
    public async void OpenCapitalSubTab(string subTab, long? autoOpenContributeProjectId = null)
    {
        Visible = true;
        MoveToFront();
        _activeTab = "Capital";
        _capitalSubTab = subTab;
        SetStatus("", Colors.White);
        
        await RefreshAllAndRebuildAsync();
        
        if (autoOpenContributeProjectId.HasValue && _capitalProjectsData?.ActiveProjects != null)
        {
            var target = _capitalProjectsData.ActiveProjects.FirstOrDefault(p => p.Id == autoOpenContributeProjectId.Value);
            if (target != null)
            {
                OpenContributeCapitalProjectSubModal(target);
            }
        }
    }

    /// <summary>
    /// Returns true when it closed something, so a caller can stop handling a back or escape
    /// action. It returns false only when both the overlay and the panel are already hidden.
    /// </summary>
    public bool CloseTopOverlayOrModal()
    {
        if (_subModalPanel != null && _subModalPanel.Visible)
        {
            _subModalPanel.Visible = false;
            return true;
        }
        if (Visible)
        {
            Visible = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The label update is deferred to the idle phase, so calls made after awaits apply on the main
    /// loop. The validity check covers a label freed before the deferred call runs. Null text
    /// becomes empty, and blank text hides the banner.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        Callable.From(() =>
        {
            if (_statusBannerLabel == null || !GodotObject.IsInstanceValid(_statusBannerLabel)) return;
            _statusBannerLabel.Text = text ?? "";
            _statusBannerLabel.Modulate = color;
            _statusBannerLabel.Visible = !string.IsNullOrWhiteSpace(text);
        }).CallDeferred();
    }

    /// <summary>
    /// Does nothing when unauthenticated. A second call made while one is running is dropped, not
    /// queued.
    /// </summary>
    public async Task RefreshAllAndRebuildAsync()
    {
        if (NetworkClient.Instance == null || !NetworkClient.Instance.IsAuthenticated) return;
        if (_isRefreshing) return;

        // Set before the first await, so push handlers and repeat calls see the refresh as running
        // for its whole duration.
        _isRefreshing = true;
        try
        {
            var details = await NetworkClient.Instance.GetMyAllianceAsync();
            // A null response or a summary id of zero or less is treated as having no alliance,
            // which switches to the non-member tab set below.
            if (details != null && details.Summary.Id > 0)
            {
                // These three tabs only make sense without an alliance, so a member sitting on one
                // of them is moved to Overview.
                if (_activeTab == "Browse" || _activeTab == "Create" || _activeTab == "Invites")
                {
                    _activeTab = "Overview";
                }

                // Notices are always read from page 1, up to 50 at a time.
                if (_activeTab == "Overview" || _activeTab == "Notices")
                {
                    _notices = await NetworkClient.Instance.GetNoticesAsync(page: 1, pageSize: 50);
                }

                if (_activeTab == "Overview")
                {
                    // Requests the last 24 threat history entries for the Overview summary.
                    _threatData = await NetworkClient.Instance.GetDarkRealmThreatAsync(historyLimit: 24);
                    _activeIncursions = await NetworkClient.Instance.GetDarkRealmIncursionsAsync();
                    _voidShieldStatus = await NetworkClient.Instance.GetVoidShieldStatusAsync();
                    _dawnExchangeData = await NetworkClient.Instance.GetDawnExchangeAsync();
                }

                // Exactly one member sub-tab payload is loaded per refresh. Data for the other
                // sub-tabs keeps its old cached value.
                if (_activeTab == "Members")
                {
                    if (_membersSubTab == "Applications")
                    {
                        _applications = await NetworkClient.Instance.GetApplicationsAsync();
                    }
                    else if (_membersSubTab == "InviteMembers")
                    {
                        _inviteData = await NetworkClient.Instance.GetInviteCandidatesAsync(_inviteQuery, _inviteSort, _invitePage, 20);
                    }
                    else if (_membersSubTab == "Logs")
                    {
                        _logs = await NetworkClient.Instance.GetAllianceLogsAsync(null, 80);
                    }
                    else if (_membersSubTab == "Succession")
                    {
                        _successionData = await NetworkClient.Instance.GetSuccessionAndActivityOverviewAsync();
                    }
                    else
                    {
                        _members = await NetworkClient.Instance.GetAllianceMembersAsync();
                    }
                }

                if (_activeTab == "Overview" || _activeTab == "Settings")
                {
                    _successionData = await NetworkClient.Instance.GetSuccessionAndActivityOverviewAsync();
                }

                // Treasury also reloads the member list alongside the storehouse data.
                if (_activeTab == "Treasury")
                {
                    _treasuryData = await NetworkClient.Instance.GetAllianceTreasuryAsync();
                    _members = await NetworkClient.Instance.GetAllianceMembersAsync();
                }

                if (_activeTab == "Help" || _activeTab == "Overview")
                {
                    _helpOverview = await NetworkClient.Instance.GetAllianceHelpOverviewAsync();
                }

                // Rankings loads no member list, while Titles and the Gifts fallback both refresh
                // _members too.
                if (_activeTab == "Rewards")
                {
                    if (_rewardsSubTab == "Rankings")
                    {
                        _rankingsData = await NetworkClient.Instance.GetAllianceRankingsAsync();
                    }
                    else if (_rewardsSubTab == "Titles")
                    {
                        _titlesData = await NetworkClient.Instance.GetAllianceTitlesAsync();
                        _members = await NetworkClient.Instance.GetAllianceMembersAsync();
                    }
                    else // Gifts
                    {
                        _giftsData = await NetworkClient.Instance.GetAllianceGiftsAsync();
                        _members = await NetworkClient.Instance.GetAllianceMembersAsync();
                    }
                }

                if (_activeTab == "Discipline")
                {
                    _disciplineData = await NetworkClient.Instance.GetAllianceDisciplineAsync();
                    _members = await NetworkClient.Instance.GetAllianceMembersAsync();
                }

                if (_activeTab == "Tech")
                {
                    _techData = await NetworkClient.Instance.GetAllianceTechAsync();
                }

                if (_activeTab == "Shop")
                {
                    _shopData = await NetworkClient.Instance.GetAllianceShopAsync();
                    _dawnExchangeData = await NetworkClient.Instance.GetDawnExchangeAsync();
                }

                if (_activeTab == "Rallies" || _activeTab == "Overview")
                {
                    _ralliesData = await NetworkClient.Instance.GetAllianceRalliesAsync();
                }

                if (_activeTab == "Quests")
                {
                    _questsData = await NetworkClient.Instance.GetAllianceQuestsAsync();
                }

                // Runs before the Capital block below, which reads _territoryData to pick a
                // default zone. That is why Capital is part of this condition.
                if (_activeTab == "Territory" || _activeTab == "Capital")
                {
                    _territoryData = await NetworkClient.Instance.GetAllianceTerritoryAsync();
                    if (GameLoopManager.Instance != null && _bannerPreview == null)
                    {
                        // Math.Round rounds halves to even by default. For example, 120.6 becomes
                        // 121, but 120.5 becomes 120.
                        _bannerPreviewX = (int)System.Math.Round(GameLoopManager.Instance.PlayerCityCoord.X);
                        _bannerPreviewY = (int)System.Math.Round(GameLoopManager.Instance.PlayerCityCoord.Y);
                    }
                }

                // Overview needs only the capital summary. The zone defaults and sub-tab payloads
                // below load only on the Capital tab itself.
                if (_activeTab == "Capital" || _activeTab == "Overview")
                {
                    _capitalData = await NetworkClient.Instance.GetCapitalAsync();
                    if (_activeTab == "Capital")
                    {
                        if (_capitalSelectedZoneId <= 0 && _territoryData?.MyBanners != null && _territoryData.MyBanners.Count > 0)
                        {
                            var firstBanner = _territoryData.MyBanners[0];
                            // A banner whose zone id is zero or less falls back to zone 1.
                            _capitalSelectedZoneId = firstBanner.ZoneId > 0 ? firstBanner.ZoneId : 1;
                            _capitalPreviewX = firstBanner.WorldX + 200;
                            _capitalPreviewY = firstBanner.WorldY + 200;
                        }

                        // Load tab-specific query payloads on tab switch or data refresh
                        if (_capitalData != null && _capitalData.CapitalId > 0)
                        {
                            // Project data loads for every sub-tab, because OpenCapitalSubTab
                            // looks up a project here after the refresh.
                            _capitalProjectsData = await NetworkClient.Instance.GetCapitalProjectsAsync();
                            if (_capitalSubTab == "BuildMenu")
                            {
                                _capitalBuildMenuData = await NetworkClient.Instance.GetCapitalBuildMenuAsync();
                            }
                            else if (_capitalSubTab == "Distribution")
                            {
                                _capitalDistributionData = await NetworkClient.Instance.GetCapitalDistributionAsync();
                                _members = await NetworkClient.Instance.GetAllianceMembersAsync();
                                if (_capitalDistributionData != null)
                                {
                                    // ToDictionary needs unique ranks. A duplicate rank throws,
                                    // which skips RebuildUI, and the finally block still clears
                                    // the refresh flag.
                                    if (_distDraftAllianceId != _capitalDistributionData.AllianceId || _distDraftAllotments.Count == 0)
                                    {
                                        _distDraftAllianceId = _capitalDistributionData.AllianceId;
                                        _distDraftAllotments = _capitalDistributionData.ActiveAllotments.ToDictionary(a => a.Rank, a => a);
                                    }
                                }
                            }
                            else if (_capitalSubTab == "Tribute")
                            {
                                _capitalTributeData = await NetworkClient.Instance.GetCapitalTributeAsync();
                                _capitalRewardsHubData = await NetworkClient.Instance.GetCapitalRewardsHubAsync();
                            }
                            else if (_capitalSubTab == "Garrison")
                            {
                                _capitalGarrisonData = await NetworkClient.Instance.GetCapitalGarrisonOverviewAsync();
                                if (_capitalGarrisonData != null)
                                {
                                    // A new alliance id forces the draft to be rebuilt even if it
                                    // was already initialised, so edits never carry over between
                                    // alliances.
                                    if (!_garrisonDraftInitialized || _garrisonDraftAllianceId != _capitalGarrisonData.AllianceId)
                                    {
                                        _garrisonDraftInitialized = true;
                                        _garrisonDraftAllianceId = _capitalGarrisonData.AllianceId;
                                        _garrisonDraftEnabled = _capitalGarrisonData.Settings.AutoReinforceEnabled;
                                        _garrisonDraftMinValue = _capitalGarrisonData.Settings.MinGarrisonValue;
                                        _garrisonDraftIsPercent = _capitalGarrisonData.Settings.MinGarrisonIsPercent;
                                        _garrisonLivePreviewSettings = _capitalGarrisonData.Settings;
                                        _garrisonTrainTier = System.Math.Max(1, _capitalGarrisonData.MaxUnlockedLevyTier);
                                    }
                                }
                            }
                            else if (_capitalSubTab == "Ledger")
                            {
                                // A null selected project is passed through unchanged.
                                _capitalLedgerData = await NetworkClient.Instance.GetCapitalLedgerAsync(_capitalLedgerSelectedProjectId);
                            }
                        }
                    }
                }

                // Diplomacy also runs an alliance search with an empty query, no language and no
                // open-only filter, which replaces any browse results.
                if (_activeTab == "Diplomacy" || _activeTab == "Coalition" || _activeTab == "Overview")
                {
                    _diplomacyData = await NetworkClient.Instance.GetAllianceDiplomacyAsync();
                    if (_activeTab == "Diplomacy")
                    {
                        _searchResults = await NetworkClient.Instance.SearchAlliancesAsync("", null, false);
                    }
                }

                // On Coalition, the rallies payload is fetched only when none is cached yet.
                // Overview and the Rallies tab already load it above.
                if (_activeTab == "Coalition" || _activeTab == "Overview" || _activeTab == "Rallies")
                {
                    _coalitionOverviewData = await NetworkClient.Instance.GetDawnCoalitionOverviewAsync();
                    if (_activeTab == "Coalition" && _ralliesData == null)
                    {
                        _ralliesData = await NetworkClient.Instance.GetAllianceRalliesAsync();
                    }
                }

                if (_activeTab == "Mail")
                {
                    _mailList = await NetworkClient.Instance.GetPlayerMailAsync(false);
                    _mailList = await NetworkClient.Instance.GetPlayerMailAsync(_mailViewSent);
                }
            }
            else
            {
                // Players without an alliance may stay on Browse, Create, Invites or Mail. Any
                // other tab is replaced by Browse.
                if (_activeTab != "Browse" && _activeTab != "Create" && _activeTab != "Invites" && _activeTab != "Mail")
                {
                    _activeTab = "Browse";
                }

                if (_activeTab == "Browse")
                {
                    // Uses the stored browse filters, and also reloads the player's own
                    // applications so each result can show its application state.
                    _searchResults = await NetworkClient.Instance.SearchAlliancesAsync(_browseSearchQuery, _browseLanguageFilter == "All" ? null : _browseLanguageFilter, _browseOpenOnly);
                    _applications = await NetworkClient.Instance.GetMyApplicationsAsync();
                }
                else if (_activeTab == "Invites")
                {
                    // Create is missing from this chain, so it loads nothing and simply redraws
                    // from the existing drafts.
                    _myInvites = await NetworkClient.Instance.GetMyInvitesAsync();
                }
                else if (_activeTab == "Mail")
                {
                    _mailList = await NetworkClient.Instance.GetPlayerMailAsync(false);
                    _mailList = await NetworkClient.Instance.GetPlayerMailAsync(_mailViewSent);
                }
            }

            // Runs inside the try, so it is reached only if every fetch above finished. An
            // exception from any await skips the redraw.
            RebuildUI();
        }
        finally
        {
            // Always cleared, even when a fetch throws, so a failed refresh does not block all
            // later refreshes and push redraws.
            _isRefreshing = false;
        }
    }
}
