/*
 * Runs the summon screen in Godot. It loads hero definitions, the roster and the banners through
 * NetworkClient into the shared HeroState. It then shows the selected banner's name, pity progress
 * and costs, and sends pull requests. A pull gets its costs from GetBannerCostInfo, asks for
 * confirmation when Gems will be spent, and tags the request with a Guid that is reused when a
 * network failure is retried; it then refreshes roster, game state and banners before opening the
 * reveal panel. The shared _requestInFlight flag blocks tab switches, new pulls, retries and
 * event-driven redraws while a request runs. The reveal, odds and history popups are created on
 * first use beside this panel, not inside it.
 */
using Godot;
using Kingdom.Shared.Heroes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class SummonPanel : Panel
{
    /// <summary>
    /// True when any of the three popups exists, has not been freed and is showing. A popup that
    /// was never loaded, or has been freed, counts as hidden. The panel's own visibility is not
    /// checked here.
    /// </summary>
    public bool IsAnySubModalVisible
    {
        get
        {
            if (_revealPanel != null && GodotObject.IsInstanceValid(_revealPanel) && _revealPanel.Visible) return true;
            if (_oddsPopup != null && GodotObject.IsInstanceValid(_oddsPopup) && _oddsPopup.Visible) return true;
            if (_historyPopup != null && GodotObject.IsInstanceValid(_historyPopup) && _historyPopup.Visible) return true;
            return false;
        }
    }

    /// <summary>
    /// The popups are parented beside the panel, so the panel's own rect does not cover them. Each
    /// visible one is therefore tested separately against the global mouse position, and the first
    /// rect that contains the point returns true.
    /// </summary>
    public bool ContainsScreenPoint(Vector2 mousePos)
    {
        if (Visible && GetGlobalRect().HasPoint(mousePos)) return true;
        if (_revealPanel != null && GodotObject.IsInstanceValid(_revealPanel) && _revealPanel.Visible && _revealPanel.GetGlobalRect().HasPoint(mousePos)) return true;
        if (_oddsPopup != null && GodotObject.IsInstanceValid(_oddsPopup) && _oddsPopup.Visible && _oddsPopup.GetGlobalRect().HasPoint(mousePos)) return true;
        if (_historyPopup != null && GodotObject.IsInstanceValid(_historyPopup) && _historyPopup.Visible && _historyPopup.GetGlobalRect().HasPoint(mousePos)) return true;
        return false;
    }

    private Button _musterTab;
    private Button _starfallTab;
    private Button _closeBtn;
    private Button _summon1Btn;
    private Button _summon10Btn;
    private Button _oddsBtn;
    private Button _rosterBtn;
    private Button _historyBtn;
    private Button _retryBtn;
    private Label _title;
    private Label _artName;
    private Label _artDesc;
    private Label _pityLabel;
    private Label _costIcon;
    private Label _costLabel;
    private Label _errorLabel;
    private ProgressBar _pityBar;
    private HBoxContainer _errorBox;
    private CheckBox _gemConfirmCheck;

    /// <summary>
    /// Compared case-insensitively everywhere. It selects both the HeroState banner from the server
    /// and the local SummonOddsTable config.
    /// </summary>
    private string _currentBannerId = "muster";
    /// <summary>
    /// Set only by DoPullAsync around the network call. While it is true, SelectBanner, DoPullAsync
    /// and OnRetryPressedAsync return at once, and the HeroState handlers skip their redraw.
    /// </summary>
    private bool _requestInFlight = false;
    /// <summary>
    /// The pending fields describe the last pull that neither succeeded nor failed with a
    /// non-retryable error. Guid.Empty means nothing is pending. A later pull with the same banner,
    /// count and gem flag sends this same request id again.
    /// </summary>
    private Guid _pendingRequestId = Guid.Empty;
    private string _pendingBannerId = string.Empty;
    private int _pendingCount = 0;
    private bool _pendingUseGem = false;
    /// <summary>
    /// Tells OnRetryPressedAsync what Retry does: true resends the pending summon, false reloads
    /// banners and roster.
    /// </summary>
    private bool _retryIsForSummon = false;

    private SummonRevealPanel? _revealPanel;
    private OddsPopup? _oddsPopup;
    private HistoryPopup? _historyPopup;

    /// <summary>
    /// Node paths must match the scene. The roster button and the gem checkbox are fetched with
    /// GetNodeOrNull and may be absent; every other lookup uses GetNode and expects its node to
    /// exist.
    /// </summary>
    public override void _Ready()
    {
        // Clip content inside the panel boundaries so child text cannot overflow parents
        ClipContents = true;

        _title = GetNode<Label>("MainVBox/TopBar/Title");
        _closeBtn = GetNode<Button>("MainVBox/TopBar/CloseBtn");

        _musterTab = GetNode<Button>("MainVBox/Tabs/MusterTab");
        _starfallTab = GetNode<Button>("MainVBox/Tabs/StarfallTab");

        _artName = GetNode<Label>("MainVBox/ArtPanel/ArtContent/ArtName");
        _artDesc = GetNode<Label>("MainVBox/ArtPanel/ArtContent/ArtDesc");
        _artDesc.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        _pityLabel = GetNode<Label>("MainVBox/PityBox/PityLabel");
        _pityLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _pityBar = GetNode<ProgressBar>("MainVBox/PityBox/PityBar");

        _costIcon = GetNode<Label>("MainVBox/CostBox/CostIcon");
        _costLabel = GetNode<Label>("MainVBox/CostBox/CostLabel");
        _costLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _gemConfirmCheck = GetNodeOrNull<CheckBox>("MainVBox/GemConfirmBox/GemConfirmCheck");

        _summon1Btn = GetNode<Button>("MainVBox/SummonBox/Summon1Btn");
        _summon10Btn = GetNode<Button>("MainVBox/SummonBox/Summon10Btn");

        _oddsBtn = GetNode<Button>("MainVBox/BottomBar/OddsBtn");
        _rosterBtn = GetNodeOrNull<Button>("MainVBox/BottomBar/RosterBtn");
        _historyBtn = GetNode<Button>("MainVBox/BottomBar/HistoryBtn");

        _errorBox = GetNode<HBoxContainer>("MainVBox/ErrorBox");
        _errorLabel = GetNode<Label>("MainVBox/ErrorBox/ErrorLabel");
        _errorLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _retryBtn = GetNode<Button>("MainVBox/ErrorBox/RetryBtn");

        // Typography: golden banner name and smaller description
        _artName.AddThemeFontSizeOverride("font_size", 18);
        _artName.AddThemeColorOverride("font_color", new Color(1.0f, 0.95f, 0.72f, 1.0f));
        _artDesc.AddThemeFontSizeOverride("font_size", 12);

        // Connect signals
        _musterTab.Pressed += () => SelectBanner("muster");
        _starfallTab.Pressed += () => SelectBanner("starfall");

        // These async lambdas are attached to a void event, so nothing awaits them. Re-entry is
        // blocked by the _requestInFlight check inside DoPullAsync, not by the caller.
        _summon1Btn.Pressed += async () => await DoPullAsync(1, false);
        _summon10Btn.Pressed += async () => await DoPullAsync(10, false);

        _oddsBtn.Pressed += ShowOdds;
        if(_rosterBtn != null)
            _rosterBtn.Pressed += () => { ClosePanel(); (GameLoopManager.Instance ?? GetTree()?.Root?.GetNodeOrNull<Node>("Main") as GameLoopManager)?.Call("OpenStarwardensRoster"); };
        _historyBtn.Pressed += ShowHistory;
        _closeBtn.Pressed += ClosePanel;
        _retryBtn.Pressed += async () => await OnRetryPressedAsync();

        if (_gemConfirmCheck != null)
        {
            _gemConfirmCheck.Toggled += _ => UpdateDisplays();
        }

        // Subscriptions are made only if HeroState exists when _Ready runs.
        if (HeroState.Instance != null)
        {
            HeroState.Instance.BannersChanged += OnBannersChanged;
            HeroState.Instance.RosterChanged += OnRosterChanged;
        }

        // Handle viewport resize for responsive design
        if (GetViewport() != null)
        {
            GetViewport().SizeChanged += UpdateResponsiveBounds;
        }

        // Sizes the panel once so it is centred before its first Open, then hides it. SelectBanner
        // draws loading text until the server banners arrive.
        UpdateResponsiveBounds();
        Visible = false;
        SelectBanner("muster");
    }

    /// <summary>
    /// Centres the panel using anchors and symmetric offsets. Width is 56% of the viewport clamped
    /// to 640–740, capped 12 px inside each edge, and never below 320. Height is 78% clamped to
    /// 520–620, with the same cap and a floor of 420. Example at 1280x720: width = min(1256, 716.8)
    /// = 716.8 and height = min(696, 561.6) = 561.6. At 800x480: width = min(776, 640) = 640 and
    /// height = min(456, 520) = 456.
    /// </summary>
    public void UpdateResponsiveBounds()
    {
        // GetViewport needs the node to be in the tree. A zero-sized viewport falls back to
        // 1280x720.
        if (!IsInsideTree()) return;
        var viewSize = GetViewport().GetVisibleRect().Size;
        if (viewSize.X <= 0 || viewSize.Y <= 0) viewSize = new Vector2(1280, 720);

        // Professional dashboard width clamps
        float targetWidth = Mathf.Min(viewSize.X - 24f, Mathf.Clamp(viewSize.X * 0.56f, 640f, 740f));
        float targetHeight = Mathf.Min(viewSize.Y - 24f, Mathf.Clamp(viewSize.Y * 0.78f, 520f, 620f));

        // The floors apply after the margin cap, so a viewport narrower than 344 px still gets a
        // 320 px-wide panel.
        targetWidth = Mathf.Max(320f, targetWidth);
        targetHeight = Mathf.Max(420f, targetHeight);

        SetAnchorsPreset(Control.LayoutPreset.Center);
        OffsetLeft = -targetWidth / 2f;
        OffsetRight = targetWidth / 2f;
        OffsetTop = -targetHeight / 2f;
        OffsetBottom = targetHeight / 2f;
    }

    /// <summary>
    /// The odds and history popups are closed whenever they were ever created. The reveal panel is
    /// closed only while it is valid and visible.
    /// </summary>
    public void ClosePanel()
    {
        Visible = false;
        _oddsPopup?.ClosePopup();
        _historyPopup?.ClosePopup();
        if (_revealPanel != null && GodotObject.IsInstanceValid(_revealPanel) && _revealPanel.Visible)
        {
            _revealPanel.ClosePanel();
        }
    }

    /// <summary>
    /// Redraws are skipped during a request because DoPullAsync redraws in its finally block once
    /// the request ends.
    /// </summary>
    private void OnBannersChanged()
    {
        if (Visible && !_requestInFlight) UpdateDisplays();
    }

    private void OnRosterChanged()
    {
        if (Visible && !_requestInFlight) UpdateDisplays();
    }

    /// <summary>
    /// Raises and fronts the panel before the network refresh, so it appears at once with cached or
    /// loading content. The first-open tip flag is saved before the refresh. SelectBanner
    /// afterwards redraws the current tab.
    /// </summary>
    public async void Open()
    {
        UpdateResponsiveBounds();
        ZIndex = 26;
        Visible = true;
        MoveToFront();

        if (!GameSettings.SeenSummonTip)
        {
            ShowTip("Starfall Sanctum: Summon Starwardens using Muster Writs or Starstones. New whole pulls unlock the Starwarden; duplicates or shard pulls grant shards toward unlocking or ascending.");
            GameSettings.SeenSummonTip = true;
            GameSettings.Save();
        }

        await RefreshBannersAndRosterAsync(silent: false);
        SelectBanner(_currentBannerId);
    }

    /// <summary>
    /// Creates a one-off AcceptDialog as a child of this panel and frees it when the user presses
    /// OK.
    /// </summary>
    private void ShowTip(string msg)
    {
        var d = new AcceptDialog { DialogText = msg, Title = "Starfall Sanctum", MinSize = new Vector2I(420, 110) };
        AddChild(d);
        d.PopupCentered();
        d.Confirmed += () => d.QueueFree();
    }

    /// <summary>
    /// Fetches definitions only when HeroState has none, then the roster, then the banners. A null
    /// roster keeps the cached one. A null or empty banner list shows a retryable error and keeps
    /// the old banners. With silent true, an existing error stays visible at the start, which
    /// preserves a failed pull's retry message; a successful banner load still hides it.
    /// </summary>
    private async Task RefreshBannersAndRosterAsync(bool silent = false)
    {
        if (HeroState.Instance == null) return;
        if (!silent) HideError();
        try
        {
            if (HeroState.Instance.Definitions.Count == 0)
            {
                var (defs, defsErr) = await NetworkClient.Instance.GetHeroDefinitionsAsync();
                HeroState.Instance.UpdateDefinitions(defs, defsErr);
            }

            var roster = await NetworkClient.Instance.GetHeroRosterAsync();
            if (roster != null) HeroState.Instance.UpdateRoster(roster);

            var banners = await NetworkClient.Instance.GetSummonBannersAsync();
            if (banners is null || banners.Count == 0)
            {
                // Retry after a loading failure reloads data instead of resending a summon.
                _retryIsForSummon = false;
                ShowError("Failed to load banners from server.", showRetry: true);
                return;
            }

            HeroState.Instance.UpdateBanners(banners);
            HideError();
        }
        catch (Exception ex)
        {
            _retryIsForSummon = false;
            ShowError("Error loading banners: " + ex.Message, showRetry: true);
        }
        finally
        {
            // Runs on every exit, including the early return for missing banners, so the display
            // always reflects the latest HeroState.
            if (Visible) UpdateDisplays();
        }
    }

    /// <summary>
    /// Does nothing while a request is in flight. Otherwise it resends the pending summon, or
    /// reloads data when no summon is pending.
    /// </summary>
    private async Task OnRetryPressedAsync()
    {
        if (_requestInFlight) return;

        // Example: a starfall 10-pull failed with NETWORK_ERROR and the user then switched to
        // muster. Retry selects starfall again, so DoPullAsync finds a matching pending request
        // (same banner, count and gem flag) and resends the same Guid.
        if (_retryIsForSummon && _pendingRequestId != Guid.Empty && _pendingCount > 0)
        {
            if (!string.IsNullOrEmpty(_pendingBannerId) && !_currentBannerId.Equals(_pendingBannerId, StringComparison.OrdinalIgnoreCase))
            {
                SelectBanner(_pendingBannerId);
            }
            await DoPullAsync(_pendingCount, isRetry: true);
        }
        else
        {
            await RefreshBannersAndRosterAsync(silent: false);
        }
    }

    /// <summary>
    /// Retry button visibility is set on each error. HideError hides only the box and leaves the
    /// label and button for the next ShowError.
    /// </summary>
    private void ShowError(string msg, bool showRetry)
    {
        _errorLabel.Text = msg;
        _errorBox.Visible = true;
        _retryBtn.Visible = showRetry;
    }

    private void HideError()
    {
        _errorBox.Visible = false;
    }

    /// <summary>
    /// Ignored during a request so the banner cannot change under a running pull. Any id other than
    /// "muster" highlights the Starfall tab.
    /// </summary>
    private void SelectBanner(string id)
    {
        if (_requestInFlight) return;

        _currentBannerId = id;
        bool isMuster = id.Equals("muster", StringComparison.OrdinalIgnoreCase);

        // Highlight active tab
        _musterTab.Modulate = isMuster ? new Color(1f, 0.95f, 0.55f, 1f) : Colors.White;
        _starfallTab.Modulate = isMuster ? Colors.White : new Color(1f, 0.95f, 0.55f, 1f);

        UpdateDisplays();
    }

    /// <summary>
    /// Returns the first server banner whose Id matches case-insensitively. It returns null when
    /// HeroState is absent or banners are not loaded yet; UpdateDisplays treats that as loading,
    /// and DoPullAsync as a no-op.
    /// </summary>
    private SummonBannerDto? GetCurrentBanner()
    {
        if (HeroState.Instance == null) return null;
        return HeroState.Instance.Banners.FirstOrDefault(b => b.Id.Equals(_currentBannerId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Merges the local config with the server banner. Item id comes from the config, or a default
    /// per banner type; labels depend only on the banner type. cost1 is the config's ItemAmount
    /// when positive, else 1. cost10 is ItemAmount10 when positive, else 10 on muster and 9
    /// elsewhere.
    /// </summary>
    private (string itemId, string itemLabel, string itemLabelPlural, int cost1, int cost10, int gemFallback1, int gemFallback10)
        GetBannerCostInfo(SummonBannerDto? banner)
    {
        bool isMuster = _currentBannerId.Equals("muster", StringComparison.OrdinalIgnoreCase);
        var config = SummonOddsTable.GetBanner(_currentBannerId);

        string itemId = !string.IsNullOrWhiteSpace(config?.Cost?.ItemId)
            ? config.Cost.ItemId
            : (isMuster ? "muster_writ" : "starstone");

        string label = isMuster ? "Muster Writ" : "Starstone";
        string labelPlural = isMuster ? "Muster Writs" : "Starstones";

        int cost1 = config?.Cost != null && config.Cost.ItemAmount > 0 ? config.Cost.ItemAmount : 1;
        int cost10 = config?.Cost != null && config.Cost.ItemAmount10 > 0 ? config.Cost.ItemAmount10 : (isMuster ? 10 : 9);

        // Base Gem price per pull: the server's CostDiamonds, or CostGold when diamonds are not
        // positive, or 0 without a banner.
        int fallback1_base = banner != null ? (banner.CostDiamonds > 0 ? banner.CostDiamonds : banner.CostGold) : 0;
        // The x1 fallback tries the config's GemFallback, then GoldFallback, then the base price.
        // The x10 chain ends in gemFallback1 * cost10. Example: starfall with no config cost and
        // CostDiamonds 150 gives gemFallback1 150, cost10 9 and gemFallback10 1350.
        int gemFallback1 = config?.Cost != null
            ? (config.Cost.GemFallback > 0 ? config.Cost.GemFallback : (config.Cost.GoldFallback > 0 ? config.Cost.GoldFallback : fallback1_base))
            : fallback1_base;

        int gemFallback10 = config?.Cost != null
            ? (config.Cost.GemFallback10 > 0 ? config.Cost.GemFallback10 : (config.Cost.GoldFallback10 > 0 ? config.Cost.GoldFallback10 : (gemFallback1 * cost10)))
            : (gemFallback1 * cost10);

        return (itemId, label, labelPlural, cost1, cost10, gemFallback1, gemFallback10);
    }

    /// <summary>
    /// Each text prefers the server banner, then the config, then a built-in default. Without a
    /// server banner it shows loading text, disables both pull buttons and returns before the pity
    /// and cost sections.
    /// </summary>
    private void UpdateDisplays()
    {
        bool isMuster = _currentBannerId.Equals("muster", StringComparison.OrdinalIgnoreCase);
        var banner = GetCurrentBanner();
        var config = SummonOddsTable.GetBanner(_currentBannerId);

        // Banner Visuals & Featured
        string name = !string.IsNullOrEmpty(banner?.DisplayName) ? banner.DisplayName
                    : (!string.IsNullOrEmpty(config?.DisplayName) ? config.DisplayName
                    : (isMuster ? "Muster Banner" : "Starfall Banner"));

        string desc = !string.IsNullOrEmpty(banner?.Description) ? banner.Description
                    : (!string.IsNullOrEmpty(config?.Description) ? config.Description
                    : (isMuster ? "Common recruits using Muster Writs." : "Rare Starwardens with higher odds for Gold+."));

        // The featured id comes from the banner, else from the config; the non-empty check proves
        // banner is not null here.
        string featId = !string.IsNullOrEmpty(banner?.FeaturedHeroId) ? banner!.FeaturedHeroId : (config?.FeaturedHeroId ?? string.Empty);
        if (!string.IsNullOrEmpty(featId))
        {
            string featName = HeroDefinitionLoader.GetHeroDisplayName(featId);
            desc += $"\nFeatured Starwarden: ★ {featName}";
        }

        _artName.Text = name;
        _artDesc.Text = desc;

        // Optional node looked up by path on each redraw; the tint depends only on the banner
        // type.
        var artPanel = GetNodeOrNull<PanelContainer>("MainVBox/ArtPanel");
        if (artPanel != null)
            artPanel.SelfModulate = isMuster ? new Color(0.85f, 0.95f, 0.82f, 1f) : new Color(0.88f, 0.82f, 1.0f, 1f);

        // Pity & Cost
        if (banner is null)
        {
            _pityLabel.Text = "Loading banner pity & rates from server...";
            _pityBar.Value = 0;
            _costLabel.Text = $"Loading balances...";
            _summon1Btn.Disabled = true;
            _summon10Btn.Disabled = true;
            return;
        }

        var (itemId, itemLabel, itemLabelPlural, cost1, cost10, gemFallback1, gemFallback10) = GetBannerCostInfo(banner);
        // A missing roster or item map becomes an empty case-insensitive dictionary, so the owned
        // count reads 0. Gems read 0 without a GameLoopManager.
        var roster = HeroState.Instance?.CurrentRoster;
        var itemCounts = roster?.ItemCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        int ownedItems = itemCounts.GetValueOrDefault(itemId, 0);
        double gems = GameLoopManager.Instance?.Diamonds ?? 0;

        _costIcon.Text = isMuster ? "📜" : "💎";
        _costLabel.Text = $"Owned: {ownedItems:N0} {itemLabelPlural}  ·  💎 Gems: {GameLoopManager.FormatMetric(gems)} (Fallback: {gemFallback1:N0} / {gemFallback10:N0} Gems)";
        _costLabel.TooltipText = $"{itemLabelPlural}: {ownedItems:N0} | Gems: {gems:N0}\nFallback cost when out of {itemLabelPlural}: {gemFallback1:N0} Gems (x1) / {gemFallback10:N0} Gems (x10)";

        // Defaults apply when the config has no values: hard pity 0 on muster and 80 elsewhere, a
        // guarantee every 10 pulls, and a minimum of Silver on muster or Gold elsewhere. Server
        // counters are clamped to zero or above.
        int hardPity = config?.Pity?.HardPity ?? (isMuster ? 0 : 80);
        var topRarity = config?.Pity?.PityRarity ?? HeroRarity.Starforged;
        int guarPity = config?.Guarantee?.EveryN ?? 10;
        string minNonLegendary = !string.IsNullOrWhiteSpace(config?.Guarantee?.MinRarity)
            ? config.Guarantee.MinRarity
            : (isMuster ? "Silver" : "Gold");

        int pitySinceTop = Math.Max(0, banner.PitySinceTopTier);
        int pitySinceG = Math.Max(0, banner.PitySinceGuarantee);

        // Shows hard pity, guarantee-only or none. Example with hardPity 80, pitySinceTop 75,
        // guarPity 10 and pitySinceG 3: "within 5 pulls (75/80) · Gold+ guaranteed within 7
        // (3/10)". Remaining counts never drop below 1, and the bar value is capped at its
        // maximum.
        if (hardPity > 0)
        {
            int remain = Math.Max(1, hardPity - pitySinceTop);
            string extra = guarPity > 0 ? $"  ·  {minNonLegendary}+ guaranteed within {Math.Max(1, guarPity - pitySinceG)} ({pitySinceG}/{guarPity})" : string.Empty;
            _pityLabel.Text = $"{topRarity} guaranteed within {remain} pull{(remain == 1 ? "" : "s")} ({pitySinceTop}/{hardPity}){extra}";
            _pityBar.MaxValue = hardPity;
            _pityBar.Value = Math.Min(pitySinceTop, hardPity);
        }
        else if (guarPity > 0)
        {
            int remain = Math.Max(1, guarPity - pitySinceG);
            _pityLabel.Text = $"{minNonLegendary}+ guaranteed within {remain} pull{(remain == 1 ? "" : "s")} ({pitySinceG}/{guarPity})";
            _pityBar.MaxValue = guarPity;
            _pityBar.Value = Math.Min(pitySinceG, guarPity);
        }
        else
        {
            _pityLabel.Text = "No active pity counter on this banner.";
            _pityBar.MaxValue = 1;
            _pityBar.Value = 0;
        }

        // Availability
        bool has1Item = ownedItems >= cost1;
        bool has10Items = ownedItems >= cost10;

        bool can1 = has1Item || (gemFallback1 > 0 && gems >= gemFallback1);
        bool can10 = has10Items || (gemFallback10 > 0 && gems >= gemFallback10);

        // The buttons are also disabled during a request or when the server marks the banner
        // inactive.
        _summon1Btn.Disabled = !(!_requestInFlight && banner.IsActive && can1);
        _summon10Btn.Disabled = !(!_requestInFlight && banner.IsActive && can10);

        // When items are short, the label shows the Gem price even if it cannot be afforded; the
        // tooltip then states both requirements.
        string label1 = has1Item ? $"{cost1} {(cost1 == 1 ? itemLabel : itemLabelPlural)}" : $"💎 {gemFallback1:N0} Gems";
        string label10 = has10Items ? $"{cost10} {itemLabelPlural}" : $"💎 {gemFallback10:N0} Gems";

        _summon1Btn.Text = $"Pull x1\n{label1}";
        _summon10Btn.Text = $"Pull x10\n{label10}";

        _summon1Btn.TooltipText = _summon1Btn.Disabled ? $"Requires {cost1} {itemLabel} or {gemFallback1:N0} Gems" : (has1Item ? $"Spend {cost1} {itemLabel}" : $"Fallback: Spend {gemFallback1:N0} Gems (requires confirmation)");
        _summon10Btn.TooltipText = _summon10Btn.Disabled ? $"Requires {cost10} {itemLabelPlural} or {gemFallback10:N0} Gems" : (has10Items ? $"Spend {cost10} {itemLabelPlural}" : $"Fallback: Spend {gemFallback10:N0} Gems (requires confirmation)");
    }

    /// <summary>
    /// Recomputes costs from current state instead of trusting the button label. willUseGem is true
    /// only when items are short and the fallback price is positive. With items short and a zero
    /// price, the request is still sent with willUseGem false.
    /// </summary>
    private async Task DoPullAsync(int count, bool isRetry)
    {
        if (_requestInFlight || HeroState.Instance == null) return;

        var banner = GetCurrentBanner();
        if (banner == null) return;

        var (itemId, itemLabel, itemLabelPlural, cost1, cost10, gemFallback1, gemFallback10) = GetBannerCostInfo(banner);
        var itemCounts = HeroState.Instance.CurrentRoster.ItemCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int ownedItems = itemCounts.GetValueOrDefault(itemId, 0);

        int requiredItems = count == 1 ? cost1 : cost10;
        int requiredGems = count == 1 ? gemFallback1 : gemFallback10;

        bool willUseGem = ownedItems < requiredItems && requiredGems > 0;

        // Computed for fresh presses too, so a new press that matches a failed pending request
        // also reuses its Guid. Any change in banner, count or gem flag starts a new id and
        // overwrites the pending fields.
        bool hasMatchingPending = _pendingRequestId != Guid.Empty
            && string.Equals(_pendingBannerId, _currentBannerId, StringComparison.OrdinalIgnoreCase)
            && _pendingCount == count
            && _pendingUseGem == willUseGem;

        if (willUseGem)
        {
            // Confirmation is skipped only when retrying a matching pending gem pull. Cancelling
            // returns before any pending state changes or any request is sent. The checkbox is set
            // without emitting Toggled, so no redraw is triggered.
            if (!(isRetry && hasMatchingPending))
            {
                string reqTxt = count == 1 ? $"{requiredItems} {itemLabel}" : $"{requiredItems} {itemLabelPlural}";
                bool confirmed = await ShowGemConfirmDialogAsync(requiredGems, count, bannerName: banner.DisplayName, ownedItems: ownedItems, requiredItemsText: reqTxt);
                if (!confirmed) return;

                if (_gemConfirmCheck != null)
                {
                    _gemConfirmCheck.SetPressedNoSignal(true);
                }
            }
        }

        // Pending state is written before the network call, so a failure or exception leaves it
        // ready for Retry.
        Guid requestId;
        if (hasMatchingPending)
        {
            requestId = _pendingRequestId;
        }
        else
        {
            requestId = Guid.NewGuid();
            _pendingRequestId = requestId;
            _pendingBannerId = _currentBannerId;
            _pendingCount = count;
            _pendingUseGem = willUseGem;
        }

        _requestInFlight = true;
        SetButtonsDisabled(true);
        HideError();

        try
        {
            var result = await NetworkClient.Instance.PerformSummonAsync(_currentBannerId, count, willUseGem, requestId);

            // NETWORK_ERROR, any code starting with HTTP_5, and HTTP_408 keep the pending request
            // for Retry. Other failures clear it, so the next press gets a new id. A thrown
            // exception also keeps it, through the catch block.
            string lastErr = NetworkClient.Instance.LastHeroErrorCode ?? string.Empty;
            bool isNetworkError = !result.Success && (lastErr == "NETWORK_ERROR" || lastErr.StartsWith("HTTP_5", StringComparison.OrdinalIgnoreCase) || lastErr == "HTTP_408");

            // Clears the pending request, notifies HeroState, and awaits a fresh roster, game
            // state and banners before the reveal opens.
            if (result.Success)
            {
                _pendingRequestId = Guid.Empty;
                _pendingBannerId = string.Empty;
                _pendingCount = 0;
                _retryIsForSummon = false;

                HeroState.Instance.NotifySummonCompleted(result);
                await RefreshAfterSummonAsync();
                ShowReveal(result);
            }
            else
            {
                if (isNetworkError)
                {
                    _retryIsForSummon = true;
                    ShowError("Network error during summon (" + FriendlyError(result.Message) + "). Click Retry to safely resend without double-charging.", showRetry: true);
                }
                else
                {
                    _pendingRequestId = Guid.Empty;
                    _pendingBannerId = string.Empty;
                    _pendingCount = 0;
                    _retryIsForSummon = false;

                    ShowError(FriendlyError(result.Message), showRetry: false);
                }
            }
        }
        catch (Exception ex)
        {
            _retryIsForSummon = true;
            ShowError("Network error: " + ex.Message + ". Click Retry to safely resend.", showRetry: true);
        }
        finally
        {
            // The flag is cleared first because UpdateDisplays reads it. SetButtonsDisabled(false)
            // enables every control. The silent refresh then keeps any error message, and
            // UpdateDisplays resets the pull buttons by affordability. The IsInstanceValid checks
            // cover the panel being freed during the awaits.
            _requestInFlight = false;
            if (IsInstanceValid(this)) SetButtonsDisabled(false);
            if (IsInstanceValid(this) && Visible)
            {
                await RefreshBannersAndRosterAsync(silent: true);
                UpdateDisplays();
            }
        }
    }

    /// <summary>
    /// Turns the dialog's signals into a Task with a TaskCompletionSource. Confirm, cancel and
    /// close each complete it and free the dialog; TrySetResult lets the first one win. A blank
    /// banner name falls back to the current banner id.
    /// </summary>
    private async Task<bool> ShowGemConfirmDialogAsync(int gemCost, int count, string bannerName, int ownedItems, string requiredItemsText)
    {
        string safeBanner = string.IsNullOrWhiteSpace(bannerName) ? _currentBannerId : bannerName;
        var dialog = new ConfirmationDialog
        {
            Title = "Confirm Gem Spend",
            DialogText = $"You have {ownedItems} summon items (need {requiredItemsText}).\n\nSpend 💎 {gemCost:N0} Gems for Pull x{count} on {safeBanner}?",
            OkButtonText = $"Spend {gemCost:N0} Gems",
            CancelButtonText = "Cancel",
            MinSize = new Vector2I(420, 140)
        };

        var tcs = new TaskCompletionSource<bool>();
        dialog.Confirmed += () => { tcs.TrySetResult(true); dialog.QueueFree(); };
        dialog.Canceled += () => { tcs.TrySetResult(false); dialog.QueueFree(); };
        dialog.CloseRequested += () => { tcs.TrySetResult(false); dialog.QueueFree(); };

        AddChild(dialog);
        dialog.PopupCentered();
        return await tcs.Task;
    }

    /// <summary>
    /// Toggles every interactive control, tabs and Retry included; the optional nodes are
    /// null-checked.
    /// </summary>
    private void SetButtonsDisabled(bool disabled)
    {
        _summon1Btn.Disabled = disabled;
        _summon10Btn.Disabled = disabled;
        _oddsBtn.Disabled = disabled;
        if (_rosterBtn != null) _rosterBtn.Disabled = disabled;
        _historyBtn.Disabled = disabled;
        _musterTab.Disabled = disabled;
        _starfallTab.Disabled = disabled;
        _retryBtn.Disabled = disabled;
        if (_gemConfirmCheck != null) _gemConfirmCheck.Disabled = disabled;
    }

    /// <summary>
    /// Refreshes in order: roster, game state (only when a GameLoopManager exists), then banners.
    /// Any exception is swallowed, so the reveal still opens with cached data. A null or empty
    /// banner list keeps the old banners.
    /// </summary>
    private async Task RefreshAfterSummonAsync()
    {
        try
        {
            // Pull summon items first (the newly pulled summon item may not be in the HeroState cache yet!)
            var roster = await NetworkClient.Instance.GetHeroRosterAsync();
            if (roster != null && HeroState.Instance != null) HeroState.Instance.UpdateRoster(roster);

            // Pull Gold/Diamonds next
            if (GameLoopManager.Instance is GameLoopManager gm)
            {
                var freshState = await NetworkClient.Instance.FetchGameStateAsync();
                if (freshState != null) gm.HandleStateReceived(freshState);
            }

            // Now refresh banner pity/cost
            var banners = await NetworkClient.Instance.GetSummonBannersAsync();
            if (banners != null && banners.Count > 0 && HeroState.Instance != null)
            {
                HeroState.Instance.UpdateBanners(banners);
            }
        }
        catch { }
    }

    /// <summary>
    /// Loads the scene once and reuses the panel while it is valid. OnClosed is subscribed only on
    /// creation, so the handler is never attached twice. The parent is this panel's parent, or the
    /// current scene; if the scene fails to load, nothing is shown.
    /// </summary>
    private void ShowReveal(SummonResponse result)
    {
        if (_revealPanel == null || !GodotObject.IsInstanceValid(_revealPanel))
        {
            var scene = GD.Load<PackedScene>("res://SummonRevealPanel.tscn");
            if (scene != null)
            {
                _revealPanel = scene.Instantiate<SummonRevealPanel>();
                _revealPanel.OnClosed += () =>
                {
                    if (IsInstanceValid(this) && Visible)
                    {
                        UpdateDisplays();
                    }
                };
                var parentNode = GetParent() ?? GetTree().CurrentScene;
                parentNode.AddChild(_revealPanel);
            }
        }
        _revealPanel?.ShowResults(result);
    }

    /// <summary>
    /// Needs a loaded server banner, whose DTO is passed to the popup. Created on first use like
    /// the reveal panel.
    /// </summary>
    private void ShowOdds()
    {
        var banner = GetCurrentBanner();
        if (banner == null) return;
        if (_oddsPopup == null || !GodotObject.IsInstanceValid(_oddsPopup))
        {
            var scene = GD.Load<PackedScene>("res://OddsPopup.tscn");
            if (scene != null)
            {
                _oddsPopup = scene.Instantiate<OddsPopup>();
                var parentNode = GetParent() ?? GetTree().CurrentScene;
                parentNode.AddChild(_oddsPopup);
            }
        }
        _oddsPopup?.ShowForBanner(banner);
    }

    /// <summary>
    /// Needs no server banner; it passes only the current banner id.
    /// </summary>
    private void ShowHistory()
    {
        if (_historyPopup == null || !GodotObject.IsInstanceValid(_historyPopup))
        {
            var scene = GD.Load<PackedScene>("res://HistoryPopup.tscn");
            if (scene != null)
            {
                _historyPopup = scene.Instantiate<HistoryPopup>();
                var parentNode = GetParent() ?? GetTree().CurrentScene;
                parentNode.AddChild(_historyPopup);
            }
        }
        _historyPopup?.ShowFor(_currentBannerId);
    }

    /// <summary>
    /// Matches case-insensitive substrings in order, so a message containing both "insufficient"
    /// and "unknown" gets the not-enough text. Null or empty gives "Server error."; anything else
    /// is returned unchanged.
    /// </summary>
    private string FriendlyError(string? msg)
    {
        if (string.IsNullOrEmpty(msg)) return "Server error.";
        if (msg.Contains("insufficient", StringComparison.OrdinalIgnoreCase)) return "Not enough summon items or Gems.";
        if (msg.Contains("unknown", StringComparison.OrdinalIgnoreCase)) return "Unknown summon banner.";
        return msg;
    }
}
