using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Client.World;

public partial class BattleReportListPanel : Godot.Panel
{
    public event Action<ClientBattleReportSummary>? OnReportSelected;
    public event Action<int>? OnUnreadCountChanged;

    private Label? _iconLabel;
    private Label? _titleLabel;
    private Label? _unreadSummaryLabel;
    private Button? _markAllReadBtn;
    private Button? _clearAllBtn;
    private Button? _refreshBtn;
    private Button? _closeBtn;

    // Tabs & Filtering
    private HBoxContainer? _tabsBar;
    private Button? _tabAllBtn;
    private Label? _tabAllBadge;
    private Button? _tabFavoritesBtn;
    private Label? _tabFavoritesBadge;
    private OptionButton? _categoryFilterOption;

    private VBoxContainer? _rowsVBox;
    private Label? _statusLabel;
    private Button? _prevBtn;
    private Label? _pageLabel;
    private Button? _nextBtn;

    private int _currentPage = 1;
    private bool _favoritesOnly = false;
    private int _categoryFilterIndex = 0;

    private Vector2 _rowDragStartPos = Vector2.Zero;
    private int? _pendingDeleteReportId = null;
    private int? _draggingReportId = null;
    private bool _isLoading = false;

    // Clear All Confirmation State
    private PanelContainer? _clearAllConfirmModal;
    private Label? _clearAllConfirmLabel;
    private Button? _clearAllConfirmYesBtn;
    private Button? _clearAllConfirmNoBtn;

    private List<ClientBattleReportSummary> _currentReports = new();

    public override void _Ready()
    {
        // Popup bounds
        ClipContents = true;
        OffsetLeft = -330f;
        OffsetRight = 330f;
        OffsetTop = -270f;
        OffsetBottom = 270f;

        VBoxContainer vbox = GetNode<VBoxContainer>("VBox");
        HBoxContainer topBar = GetNode<HBoxContainer>("VBox/TopBar");
        topBar.AddThemeConstantOverride("separation", 6);

        _iconLabel          = GetNode<Label>("VBox/TopBar/IconLabel");
        _titleLabel         = GetNode<Label>("VBox/TopBar/TitleLabel");
        _unreadSummaryLabel = GetNode<Label>("VBox/TopBar/UnreadSummaryLabel");
        _refreshBtn         = GetNode<Button>("VBox/TopBar/RefreshBtn");
        _closeBtn           = GetNode<Button>("VBox/TopBar/CloseBtn");

        _rowsVBox     = GetNode<VBoxContainer>("VBox/Scroll/RowsVBox");
        _statusLabel  = GetNode<Label>("VBox/StatusLabel");
        _prevBtn      = GetNode<Button>("VBox/PagerRow/PrevBtn");
        _pageLabel    = GetNode<Label>("VBox/PagerRow/PageLabel");
        _nextBtn      = GetNode<Button>("VBox/PagerRow/NextBtn");

        _titleLabel.AddThemeFontSizeOverride("font_size", 15);
        _unreadSummaryLabel.AddThemeFontSizeOverride("font_size", 11);
        _unreadSummaryLabel.AddThemeColorOverride("font_color", new Color(0.45f, 0.90f, 1.00f, 1f));
        _unreadSummaryLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        _unreadSummaryLabel.TooltipText = "Number of unread battle reports.";

        _markAllReadBtn = new Button { Name = "MarkAllReadBtn", Text = "✓ Mark all read", CustomMinimumSize = new Vector2(104, 28), TooltipText = "Mark all battle reports as read." };
        _markAllReadBtn.AddThemeFontSizeOverride("font_size", 11);
        _markAllReadBtn.Pressed += async () => await HandleMarkAllReadAsync();

        _clearAllBtn = new Button { Name = "ClearAllBtn", Text = "🗑️ Clear all", CustomMinimumSize = new Vector2(86, 28), TooltipText = "Delete all battle reports except favorites." };
        _clearAllBtn.AddThemeFontSizeOverride("font_size", 11);
        _clearAllBtn.Pressed += ShowClearAllConfirmDialog;

        // The index is taken before inserting, so Mark all read and Clear all land immediately
        // left of Refresh, in that order.
        int refreshIndex = _refreshBtn.GetIndex();
        topBar.AddChild(_markAllReadBtn);
        topBar.MoveChild(_markAllReadBtn, refreshIndex);
        topBar.AddChild(_clearAllBtn);
        topBar.MoveChild(_clearAllBtn, refreshIndex + 1);

        _refreshBtn.Text = "🔄";
        _refreshBtn.CustomMinimumSize = new Vector2(36, 28);

        BuildTabsRow(vbox);
        BuildClearAllConfirmModal();

        _iconLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        _iconLabel.TooltipText = "Battle Reports: Review your recent PvE camp victories, casualties, and rewards.";
        _refreshBtn.TooltipText = "Refresh battle reports from the server.";
        _closeBtn.TooltipText = "Close Battle Reports.";
        _prevBtn.TooltipText = "View newer battle reports (previous page).";
        _nextBtn.TooltipText = "View older battle reports (next page).";

        _closeBtn.Pressed += () => Visible = false;
        _refreshBtn.Pressed += async () => await LoadPageAsync(_currentPage);
        _prevBtn.Pressed += async () => { if (_currentPage > 1) await LoadPageAsync(_currentPage - 1); };
        _nextBtn.Pressed += async () => await LoadPageAsync(_currentPage + 1);
    }

    private void BuildTabsRow(VBoxContainer parentVBox)
    {
        _tabsBar = new HBoxContainer { Name = "TabsBar" };
        _tabsBar.AddThemeConstantOverride("separation", 8);

        // Tab All group
        var tabAllGroup = new HBoxContainer();
        tabAllGroup.AddThemeConstantOverride("separation", 4);
        _tabAllBtn = new Button { Name = "TabAllBtn", Text = "📋 All", CustomMinimumSize = new Vector2(90, 30), TooltipText = "View all battle reports." };
        _tabAllBtn.AddThemeFontSizeOverride("font_size", 12);
        _tabAllBtn.Pressed += async () => {
            // Pressing the already-active tab does nothing, so it does not trigger a reload.
            if (!_favoritesOnly) return;
            _favoritesOnly = false;
            _pendingDeleteReportId = null;
            UpdateTabVisuals();
            await LoadPageAsync(1);
        };
        tabAllGroup.AddChild(_tabAllBtn);
        _tabAllBadge = CreateTabUnreadBadge();
        tabAllGroup.AddChild(_tabAllBadge);
        _tabsBar.AddChild(tabAllGroup);

        // Tab Favorites group
        var tabFavGroup = new HBoxContainer();
        tabFavGroup.AddThemeConstantOverride("separation", 4);
        _tabFavoritesBtn = new Button { Name = "TabFavoritesBtn", Text = "⭐ Favorites", CustomMinimumSize = new Vector2(110, 30), TooltipText = "View favorited battle reports (protected from Clear All and 30-day auto-cleanup)." };
        _tabFavoritesBtn.AddThemeFontSizeOverride("font_size", 12);
        _tabFavoritesBtn.Pressed += async () => {
            if (_favoritesOnly) return;
            _favoritesOnly = true;
            _pendingDeleteReportId = null;
            UpdateTabVisuals();
            await LoadPageAsync(1);
        };
        tabFavGroup.AddChild(_tabFavoritesBtn);
        _tabFavoritesBadge = CreateTabUnreadBadge();
        tabFavGroup.AddChild(_tabFavoritesBadge);
        _tabsBar.AddChild(tabFavGroup);

        // Spacer control
        var spacer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _tabsBar.AddChild(spacer);

        // Filter label
        var filterLabel = new Label { Text = "Filter:", VerticalAlignment = VerticalAlignment.Center };
        filterLabel.AddThemeFontSizeOverride("font_size", 11);
        filterLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.92f, 1f));
        _tabsBar.AddChild(filterLabel);

        _categoryFilterOption = new OptionButton { Name = "CategoryFilterOption", CustomMinimumSize = new Vector2(135, 28), TooltipText = "Filter reports by battle outcome." };
        _categoryFilterOption.AddThemeFontSizeOverride("font_size", 11);
        _categoryFilterOption.AddItem("All Outcomes", 0);
        _categoryFilterOption.AddItem("🏆 Victories", 1);
        _categoryFilterOption.AddItem("💀 Defeats", 2);
        _categoryFilterOption.Selected = 0;
        // Changing the outcome filter re-renders the loaded page without fetching from the server.
        _categoryFilterOption.ItemSelected += (idx) => {
            _categoryFilterIndex = (int)idx;
            RenderRows();
        };
        _tabsBar.AddChild(_categoryFilterOption);

        parentVBox.AddChild(_tabsBar);
        // Index 1 places the tabs row directly under the top bar.
        parentVBox.MoveChild(_tabsBar, 1);

        UpdateTabVisuals();
    }

    internal static Label CreateTabUnreadBadge()
    {
        var badge = new Label { Text = "0" };
        badge.Visible = false;
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.VerticalAlignment = VerticalAlignment.Center;
        badge.CustomMinimumSize = new Vector2(22, 20);
        badge.AddThemeFontSizeOverride("font_size", 10);
        badge.AddThemeColorOverride("font_color", Colors.White);

        var badgeStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.88f, 0.22f, 0.22f, 0.98f),
            CornerRadiusTopLeft = 9,
            CornerRadiusTopRight = 9,
            CornerRadiusBottomLeft = 9,
            CornerRadiusBottomRight = 9
        };
        badgeStyle.ContentMarginLeft = 5f;
        badgeStyle.ContentMarginRight = 5f;
        badgeStyle.ContentMarginTop = 1f;
        badgeStyle.ContentMarginBottom = 1f;
        badge.AddThemeStyleboxOverride("normal", badgeStyle);
        return badge;
    }

    private void BuildClearAllConfirmModal()
    {
        _clearAllConfirmModal = new PanelContainer
        {
            Name = "ClearAllConfirmModal",
            Visible = false,
            ClipContents = true,
            CustomMinimumSize = new Vector2(360, 130),
            ZIndex = 10
        };
        // Anchor center
        _clearAllConfirmModal.SetAnchorsPreset(Control.LayoutPreset.Center);
        _clearAllConfirmModal.OffsetLeft = -180f;
        _clearAllConfirmModal.OffsetRight = 180f;
        _clearAllConfirmModal.OffsetTop = -65f;
        _clearAllConfirmModal.OffsetBottom = 65f;

        var modalStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.99f),
            BorderColor = new Color(0.95f, 0.55f, 0.30f, 1f),
            BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8, CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8
        };
        modalStyle.ContentMarginLeft = 16f;
        modalStyle.ContentMarginRight = 16f;
        modalStyle.ContentMarginTop = 14f;
        modalStyle.ContentMarginBottom = 14f;
        _clearAllConfirmModal.AddThemeStyleboxOverride("panel", modalStyle);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 12);
        _clearAllConfirmModal.AddChild(vbox);

        _clearAllConfirmLabel = new Label
        {
            Text = "Delete all reports except favorites?",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _clearAllConfirmLabel.AddThemeFontSizeOverride("font_size", 13);
        _clearAllConfirmLabel.AddThemeColorOverride("font_color", new Color(1f, 0.92f, 0.75f, 1f));
        vbox.AddChild(_clearAllConfirmLabel);

        var hbox = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        hbox.AddThemeConstantOverride("separation", 12);

        _clearAllConfirmYesBtn = new Button { Text = "🗑️ Delete" };
        _clearAllConfirmYesBtn.CustomMinimumSize = new Vector2(110, 32);
        _clearAllConfirmYesBtn.Pressed += async () => await ConfirmClearAllAsync();
        hbox.AddChild(_clearAllConfirmYesBtn);

        _clearAllConfirmNoBtn = new Button { Text = "Cancel" };
        _clearAllConfirmNoBtn.CustomMinimumSize = new Vector2(95, 32);
        // Cancel only hides the dialog; no request is made.
        _clearAllConfirmNoBtn.Pressed += () => _clearAllConfirmModal!.Visible = false;
        hbox.AddChild(_clearAllConfirmNoBtn);

        vbox.AddChild(hbox);
        AddChild(_clearAllConfirmModal);
    }

    private void UpdateTabVisuals()
    {
        if (_tabAllBtn != null)
        {
            _tabAllBtn.Modulate = !_favoritesOnly ? new Color(1f, 0.95f, 0.65f, 1f) : new Color(0.75f, 0.80f, 0.88f, 0.85f);
        }
        if (_tabFavoritesBtn != null)
        {
            _tabFavoritesBtn.Modulate = _favoritesOnly ? new Color(1f, 0.95f, 0.65f, 1f) : new Color(0.75f, 0.80f, 0.88f, 0.85f);
        }
    }

    private void UpdateUnreadBadgesAndSummary()
    {
        var counts = NetworkClient.Instance?.LatestReportCounts;
        int localUnreadAll = _currentReports.Count(r => !r.IsRead);
        int localUnreadFav = _currentReports.Count(r => !r.IsRead && r.IsFavorite);

        // Server counts are trusted for the All badge once the server reports any reports, or
        // while the Favorites tab is showing (the local page then holds only favourites and would
        // undercount All). Otherwise the unread count on the loaded page is used. Example:
        // counts.TotalAll = 0 on the All tab gives the local count.
        int unreadAll = (counts != null && (counts.TotalAll > 0 || _favoritesOnly)) ? counts.UnreadAll : localUnreadAll;
        // Mirror of the rule above. Server favourite counts are used unless the server total is
        // zero while on the Favorites tab, where the local page is exactly the favourites list.
        int unreadFav = (counts != null && (counts.TotalAll > 0 || !_favoritesOnly)) ? counts.UnreadFavorites : localUnreadFav;

        if (_tabAllBadge != null)
        {
            _tabAllBadge.Visible = unreadAll > 0;
            _tabAllBadge.Text = unreadAll > 99 ? "99+" : unreadAll.ToString();
            _tabAllBadge.TooltipText = $"{unreadAll} unread report(s) in All.";
        }
        if (_tabFavoritesBadge != null)
        {
            _tabFavoritesBadge.Visible = unreadFav > 0;
            _tabFavoritesBadge.Text = unreadFav > 99 ? "99+" : unreadFav.ToString();
            _tabFavoritesBadge.TooltipText = $"{unreadFav} unread report(s) in Favorites.";
        }

        int activeUnread = _favoritesOnly ? unreadFav : unreadAll;
        if (_unreadSummaryLabel != null)
        {
            _unreadSummaryLabel.Text = activeUnread > 0 ? $"● {activeUnread} Unread" : "All Read";
            // Passing a new override each call replaces the colour set in _Ready, so the summary
            // turns grey once everything is read.
            _unreadSummaryLabel.AddThemeColorOverride("font_color", activeUnread > 0 ? new Color(0.35f, 0.92f, 1.00f, 1f) : new Color(0.65f, 0.72f, 0.80f, 1f));
        }
        if (_markAllReadBtn != null)
        {
            // Mark-all is disabled from the All-tab unread count even on the Favorites tab,
            // because the server call marks every report, not only favourites.
            _markAllReadBtn.Disabled = _isLoading || unreadAll <= 0;
        }
        if (_clearAllBtn != null)
        {
            // Clear All stays enabled when the page is empty but the server still holds
            // non-favourites (TotalAll > TotalFavorites). Example: 5 total and 5 favourites with
            // an empty page disables it, since nothing would be deleted.
            _clearAllBtn.Disabled = _isLoading || (_currentReports.Count == 0 && (counts == null || counts.TotalAll <= counts.TotalFavorites));
        }

        // Listeners always receive the All unread count, regardless of the active tab.
        OnUnreadCountChanged?.Invoke(unreadAll);
    }

    public async void Open(int page = 1)
    {
        Visible = true;
        _pendingDeleteReportId = null;
        // Any open Clear All confirmation is dismissed when the panel reopens.
        if (_clearAllConfirmModal != null) _clearAllConfirmModal!.Visible = false;
        UpdateTabVisuals();
        await LoadPageAsync(Math.Max(1, page));
    }

    /// <summary>
    /// Runs without any UI lock. It replaces _currentReports with page 1 only when page 1 of the
    /// same tab is shown and no page load is in flight; otherwise only the badges are updated.
    /// </summary>
    public async Task RefreshUnreadBadgeSilentAsync()
    {
        if (NetworkClient.Instance == null || !NetworkClient.Instance.IsAuthenticated)
            return;
        
        // Fetch global counts
        await NetworkClient.Instance.GetBattleReportCountsAsync();
        
        // Refresh page 1 of current filter tab to get latest unread summary
        bool favoritesOnly = _favoritesOnly;
        var reports = await NetworkClient.Instance.GetBattleReportsAsync(1, favoritesOnly);
        bool pageOneShown = _currentPage == 1 && !_isLoading && favoritesOnly == _favoritesOnly;
        if (pageOneShown)
            _currentReports = reports ?? new List<ClientBattleReportSummary>();
        
        UpdateUnreadBadgesAndSummary();
        if (Visible && pageOneShown)
        {
            RenderRows();
        }
    }

    /// <summary>
    /// Only one load runs at a time. A call made while a load is in flight is dropped, not queued,
    /// so a tab switch during loading can leave the old tab's rows showing. Pages below 1 are
    /// clamped to 1.
    /// </summary>
    public async Task LoadPageAsync(int page)
    {
        if (_isLoading || NetworkClient.Instance == null) return;
        _isLoading = true;
        _currentPage = Math.Max(1, page);
        _pageLabel!.Text = $"Page {_currentPage}";
        // The pager buttons stay disabled until RenderRows recomputes them from the new page size
        // and _isLoading.
        _prevBtn!.Disabled = true;
        _nextBtn!.Disabled = true;
        _refreshBtn!.Disabled = true;
        _statusLabel!.Text = _favoritesOnly ? "Loading favorite reports..." : "Loading battle reports...";
        _statusLabel.Modulate = new Color(0.75f, 0.85f, 0.95f, 1f);

        var reports = await NetworkClient.Instance.GetBattleReportsAsync(_currentPage, _favoritesOnly);
        _currentReports = reports ?? new List<ClientBattleReportSummary>();
        // _isLoading must be cleared before UpdateUnreadBadgesAndSummary and RenderRows, because
        // both read it to re-enable buttons.
        _isLoading = false;
        _refreshBtn.Disabled = false;

        UpdateUnreadBadgesAndSummary();
        RenderRows();
    }

    /// <summary>
    /// Updates every matching row and decrements the cached server counts at most once, and only if
    /// the row was unread here. A report not on the current page leaves the counts unchanged.
    /// </summary>
    public void MarkLocalReportRead(int reportId)
    {
        bool changed = false;
        bool wasFavorite = false;
        foreach (var r in _currentReports)
        {
            if (r.Id == reportId)
            {
                if (!r.IsRead)
                {
                    changed = true;
                    wasFavorite = r.IsFavorite;
                }
                r.IsRead = true;
            }
        }
        if (changed)
        {
            if (NetworkClient.Instance?.LatestReportCounts != null)
            {
                // Clamped at zero so a stale cached count cannot go negative.
                NetworkClient.Instance.LatestReportCounts.UnreadAll = Math.Max(0, NetworkClient.Instance.LatestReportCounts.UnreadAll - 1);
                if (wasFavorite)
                {
                    NetworkClient.Instance.LatestReportCounts.UnreadFavorites = Math.Max(0, NetworkClient.Instance.LatestReportCounts.UnreadFavorites - 1);
                }
            }
        }
        UpdateUnreadBadgesAndSummary();
        if (Visible) RenderRows();
    }

    /// <summary>
    /// Updates the local page only. Unread favourite counts are not adjusted here, so the Favorites
    /// badge may lag until counts are next fetched.
    /// </summary>
    public void UpdateLocalReportFavorite(int reportId, bool isFavorite)
    {
        foreach (var r in _currentReports)
        {
            if (r.Id == reportId)
            {
                r.IsFavorite = isFavorite;
            }
        }

        // If viewing favorites-only tab and we just unfavorited it, remove it from active page immediately
        if (_favoritesOnly && !isFavorite)
        {
            _currentReports.RemoveAll(r => r.Id == reportId);
        }

        UpdateUnreadBadgesAndSummary();
        if (Visible) RenderRows();
    }

    public void RemoveLocalReport(int reportId)
    {
        _currentReports.RemoveAll(r => r.Id == reportId);
        UpdateUnreadBadgesAndSummary();
        if (Visible) RenderRows();
    }

    private async Task HandleMarkAllReadAsync()
    {
        if (_isLoading || NetworkClient.Instance == null) return;
        _markAllReadBtn!.Disabled = true;
        // Only the success flag of the returned tuple is used. Each request carries a fresh Guid.
        bool ok = (await NetworkClient.Instance.MarkAllBattleReportsReadAsync(false, Guid.NewGuid())).Item1;
        if (ok)
        {
            // Only rows on the loaded page are flipped locally. Badge counts still come from the
            // cached server counts, which are not changed here.
            foreach (var r in _currentReports) r.IsRead = true;
            UpdateUnreadBadgesAndSummary();
            RenderRows();
            _statusLabel!.Text = "All battle reports marked as read.";
            _statusLabel.Modulate = new Color(0.55f, 0.95f, 0.65f, 1f);
        }
        else
        {
            // Re-enabled only on failure. On success the button state follows the recomputed
            // unread count.
            _markAllReadBtn.Disabled = false;
        }
    }

    private void ShowClearAllConfirmDialog()
    {
        if (_clearAllConfirmModal == null) return;
        _clearAllConfirmModal.Visible = true;
        // Focus goes to Cancel so that an accidental Enter does not delete reports.
        _clearAllConfirmNoBtn?.GrabFocus();
    }

    private async Task ConfirmClearAllAsync()
    {
        // The modal is hidden before the guard, so a press during loading closes the dialog
        // without deleting anything.
        if (_clearAllConfirmModal != null) _clearAllConfirmModal.Visible = false;
        if (_isLoading || NetworkClient.Instance == null) return;
        
        _clearAllBtn!.Disabled = true;
        var (ok, deletedCount) = await NetworkClient.Instance.ClearAllNonFavoriteBattleReportsAsync(Guid.NewGuid());
        if (ok)
        {
            // Reloading page 1 overwrites the status label, so the result message must be set
            // after the load completes.
            await LoadPageAsync(1);
            _statusLabel!.Text = deletedCount > 0 ? $"Cleared {deletedCount} non-favorite report(s). Favorites were kept." : "No non-favorite reports to clear.";
            _statusLabel.Modulate = new Color(0.55f, 0.95f, 0.65f, 1f);
        }
        else
        {
            _clearAllBtn.Disabled = false;
        }
    }

    private async Task HandleToggleFavoriteRowAsync(ClientBattleReportSummary rep)
    {
        if (rep == null || rep.Id <= 0 || NetworkClient.Instance == null) return;
        bool newState = !rep.IsFavorite;
        var (ok, isFav) = await NetworkClient.Instance.ToggleBattleReportFavoriteAsync(rep.Id, newState, Guid.NewGuid());
        if (ok)
        {
            // Takes the state returned by the server rather than newState, so the row shows what
            // the server actually stored.
            rep.IsFavorite = isFav;
            if (_favoritesOnly && !isFav)
                _currentReports.Remove(rep);
            
            UpdateUnreadBadgesAndSummary();
            RenderRows();
        }
    }

    private async Task HandleDeleteSingleReportAsync(ClientBattleReportSummary rep)
    {
        if (rep == null || rep.Id <= 0 || NetworkClient.Instance == null) return;
        // The pending-delete state is cleared before the request, so a failed delete returns the
        // row to its normal View and trash buttons.
        _pendingDeleteReportId = null;
        bool ok = await NetworkClient.Instance.DeleteBattleReportAsync(rep.Id, Guid.NewGuid());
        if (ok)
        {
            _currentReports.RemoveAll(r => r.Id == rep.Id);
            UpdateUnreadBadgesAndSummary();
            RenderRows();
        }
    }

    /// <summary>
    /// Rebuilds every row from _currentReports. The outcome filter is applied here on the current
    /// page only, so a filtered page can be empty while other pages still have matches.
    /// </summary>
    private void RenderRows()
    {
        // QueueFree defers removal, so old rows stay children until the end of the frame while new
        // rows are appended after them.
        foreach (Node child in _rowsVBox!.GetChildren())
            child.QueueFree();

        UpdateUnreadBadgesAndSummary();
        _pageLabel!.Text = $"Page {_currentPage}";
        _prevBtn!.Disabled = _isLoading || _currentPage <= 1;
        // A page shorter than 20 rows is treated as the last one, so Next is disabled. A page of
        // exactly 20 still allows Next, which may then load an empty page.
        _nextBtn!.Disabled = _isLoading || _currentReports.Count < 20;

        // Apply local filter by category outcome
        IEnumerable<ClientBattleReportSummary> filtered = _currentReports;
        if (_categoryFilterIndex == 1)
        {
            filtered = filtered.Where(r => r.Victory);
        }
        else if (_categoryFilterIndex == 2)
        {
            filtered = filtered.Where(r => !r.Victory);
        }

        var filteredList = filtered.ToList();
        if (filteredList.Count == 0)
        {
            if (_favoritesOnly)
                _statusLabel!.Text = "No favorite reports yet. Click the ☆ star on any battle report to save it here!";
            else if (_categoryFilterIndex != 0)
                _statusLabel!.Text = "No battle reports match the selected filter on this page.";
            else
                _statusLabel!.Text = _currentPage == 1
                    ? "No battle reports yet. Dispatch a march to attack a PvE camp on the World Map!"
                    : "No more battle reports on this page.";
            _statusLabel!.Modulate = new Color(0.78f, 0.84f, 0.92f, 1f);
            return;
        }

        _statusLabel!.Text = "";
        // Falls back to the local UTC clock when there is no network client, so relative times may
        // drift from server time.
        DateTime now = NetworkClient.Instance != null ? NetworkClient.Instance.GetServerNowUtc() : DateTime.UtcNow;

        foreach (var rep in filteredList)
        {
            var row = BuildReportRow(rep, now);
            _rowsVBox.AddChild(row);
        }
    }

    private Control BuildReportRow(ClientBattleReportSummary rep, DateTime serverNow)
    {
        bool isUnread = !rep.IsRead;

        var rowContainer = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Click to open the full battle report (or swipe left on mobile to delete)."
        };

        var style = new StyleBoxFlat
        {
            BgColor = isUnread ? new Color(0.16f, 0.23f, 0.34f, 0.98f) : new Color(0.11f, 0.14f, 0.20f, 0.92f),
            BorderColor = isUnread ? (rep.Victory ? new Color(0.35f, 0.88f, 0.52f, 0.95f) : new Color(0.92f, 0.42f, 0.42f, 0.95f)) : (rep.Victory ? new Color(0.24f, 0.52f, 0.34f, 0.70f) : new Color(0.55f, 0.26f, 0.26f, 0.70f)),
            BorderWidthLeft = isUnread ? 4 : 2,
            BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6
        };
        style.ContentMarginLeft = 8f;
        style.ContentMarginRight = 8f;
        style.ContentMarginTop = 7f;
        style.ContentMarginBottom = 7f;
        rowContainer.AddThemeStyleboxOverride("panel", style);

        // Each lambda gets a stable reference to this row's report.
        ClientBattleReportSummary capturedRep = rep;
        rowContainer.GuiInput += (@event) =>
        {
            // A touch swipe deletes after 45 px left, shorter than the mouse threshold of 60 px. A
            // touch tap does not open the report; only a mouse click, moving less than 10 px,
            // does.
            if (@event is InputEventScreenTouch st)
            {
                if (st.Pressed)
                {
                    _rowDragStartPos = st.Position;
                    // Records which row the press started on, so releasing over a different row is
                    // ignored.
                    _draggingReportId = capturedRep.Id;
                }
                else if (_draggingReportId == capturedRep.Id)
                {
                    float deltaX = st.Position.X - _rowDragStartPos.X;
                    _draggingReportId = null;
                    if (deltaX < -45f)
                    {
                        _pendingDeleteReportId = capturedRep.Id;
                        // Re-rendering the rows swaps View and trash for the Delete? and ✕ pair on
                        // the pending row. Only one row can be pending at a time.
                        RenderRows();
                    }
                }
            }
            else if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed)
                {
                    _rowDragStartPos = mb.Position;
                    _draggingReportId = capturedRep.Id;
                }
                else if (_draggingReportId == capturedRep.Id)
                {
                    float deltaX = mb.Position.X - _rowDragStartPos.X;
                    _draggingReportId = null;
                    if (deltaX < -60f)
                    {
                        _pendingDeleteReportId = capturedRep.Id;
                        RenderRows();
                    }
                    else if (Math.Abs(deltaX) < 10f)
                    {
                        HandleSelectReport(capturedRep);
                    }
                }
            }
        };

        var rowHbox = new HBoxContainer();
        rowHbox.AddThemeConstantOverride("separation", 6);
        rowContainer.AddChild(rowHbox);

        var dotLbl = new Label
        {
            Text = isUnread ? "●" : "○",
            CustomMinimumSize = new Vector2(16, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = isUnread ? "Unread battle report" : "Read report"
        };
        dotLbl.AddThemeFontSizeOverride("font_size", 13);
        dotLbl.AddThemeColorOverride("font_color", isUnread ? new Color(0.30f, 0.92f, 1.00f, 1f) : new Color(0.42f, 0.48f, 0.56f, 1f));
        rowHbox.AddChild(dotLbl);

        var favBtn = new Button
        {
            Text = rep.IsFavorite ? "★" : "☆",
            CustomMinimumSize = new Vector2(30, 28),
            TooltipText = rep.IsFavorite ? "Favorited (click to unfavorite)" : "Click to favorite this report"
        };
        favBtn.AddThemeFontSizeOverride("font_size", 14);
        favBtn.AddThemeColorOverride("font_color", rep.IsFavorite ? new Color(1f, 0.85f, 0.22f, 1f) : new Color(0.62f, 0.68f, 0.78f, 1f));
        favBtn.Pressed += async () => await HandleToggleFavoriteRowAsync(capturedRep);
        rowHbox.AddChild(favBtn);

        var detailsVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass };
        detailsVBox.AddThemeConstantOverride("separation", 2);

        string newBadge = isUnread ? "[NEW] " : "";
        string txtMain = $"{newBadge}{rep.CampDisplayName} (Lv. {rep.Level})";
        var mainLbl = new Label
        {
            Text = txtMain,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = $"Target Camp: {rep.CampDisplayName} (Level {rep.Level})"
        };
        mainLbl.AddThemeFontSizeOverride("font_size", 13);
        mainLbl.AddThemeColorOverride("font_color", isUnread ? Colors.White : new Color(0.80f, 0.85f, 0.92f, 1f));
        detailsVBox.AddChild(mainLbl);

        // Ages are measured against server time so a skewed client clock does not distort them.
        string timeStr = NetworkClient.FormatMinutesAgo(rep.CreatedUtc, serverNow);
        var timeLbl = new Label
        {
            Text = $"🕒 {timeStr}  ·  Lost: {rep.PlayerTroopsLost:N0}",
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = $"Battle occurred at {rep.CreatedUtc:yyyy-MM-dd HH:mm:ss} UTC ({timeStr})."
        };
        timeLbl.AddThemeFontSizeOverride("font_size", 11);
        timeLbl.AddThemeColorOverride("font_color", isUnread ? new Color(0.78f, 0.88f, 0.98f, 1f) : new Color(0.62f, 0.70f, 0.80f, 1f));
        detailsVBox.AddChild(timeLbl);

        rowHbox.AddChild(detailsVBox);

        var rewardsHbox = new HBoxContainer();
        rewardsHbox.AddThemeConstantOverride("separation", 4);
        if (rep.Rewards != null && rep.Rewards.Count > 0)
        {
            // At most four rewards are shown per row. EXP appears only when the report has no
            // rewards.
            foreach (var rw in rep.Rewards.Take(4))
            {
                var valLbl = new Label
                {
                    Text = rw.Icon + GameLoopManager.FormatMetric(rw.Count),
                    VerticalAlignment = VerticalAlignment.Center,
                    MouseFilter = Control.MouseFilterEnum.Pass,
                    TooltipText = !string.IsNullOrEmpty(rw.Tooltip) ? rw.Tooltip : $"{rw.DisplayName}: +{rw.Count:N0}"
                };
                valLbl.AddThemeFontSizeOverride("font_size", 11);
                valLbl.AddThemeColorOverride("font_color", new Color(1f, 0.90f, 0.55f, 1f));
                rewardsHbox.AddChild(valLbl);
            }
        }
        else if (rep.ExpGained > 0)
        {
            var expLbl = new Label
            {
                Text = $"⭐+{rep.ExpGained:N0}",
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Pass,
                TooltipText = $"Starwarden EXP earned: +{rep.ExpGained:N0}"
            };
            expLbl.AddThemeFontSizeOverride("font_size", 11);
            expLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.90f, 1f, 1f));
            rewardsHbox.AddChild(expLbl);
        }
        rowHbox.AddChild(rewardsHbox);

        // An Unknown outcome (a safe retreat) that is not a victory gets a neutral label instead of DEFEAT. The outcome
        // filter still counts it under Defeats, since that filter checks only Victory.
        bool isRetreat = rep.Outcome == BattleOutcome.Unknown && !rep.Victory;
        var statusLbl = new Label
        {
            Text = rep.Victory ? "🏆 VICTORY" : (isRetreat ? "⚔️ REPORT" : "💀 DEFEAT"),
            CustomMinimumSize = new Vector2(80, 26),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = rep.Victory ? "Victory: Your march defeated the camp defenders!" : (isRetreat ? "Battle report available." : "Defeat: Your march was forced to retreat.")
        };
        statusLbl.AddThemeFontSizeOverride("font_size", 11);
        statusLbl.AddThemeColorOverride("font_color", rep.Victory ? new Color(0.40f, 0.98f, 0.52f, 1f) : (isRetreat ? new Color(0.8f, 0.88f, 1.0f, 1f) : new Color(1f, 0.48f, 0.48f, 1f)));
        rowHbox.AddChild(statusLbl);

        if (_pendingDeleteReportId == rep.Id)
        {
            var confirmBtn = new Button { Text = "Delete?" };
            confirmBtn.CustomMinimumSize = new Vector2(62, 28);
            confirmBtn.TooltipText = "Confirm deleting this battle report.";
            confirmBtn.AddThemeFontSizeOverride("font_size", 11);
            confirmBtn.AddThemeColorOverride("font_color", new Color(1f, 0.45f, 0.45f, 1f));
            confirmBtn.Pressed += async () => await HandleDeleteSingleReportAsync(capturedRep);
            rowHbox.AddChild(confirmBtn);

            var cancelBtn = new Button { Text = "✕" };
            cancelBtn.CustomMinimumSize = new Vector2(26, 28);
            cancelBtn.TooltipText = "Cancel delete.";
            cancelBtn.AddThemeFontSizeOverride("font_size", 11);
            cancelBtn.Pressed += () => { _pendingDeleteReportId = null; RenderRows(); };
            rowHbox.AddChild(cancelBtn);
        }
        else
        {
            var viewBtn = new Button { Text = "View" };
            viewBtn.CustomMinimumSize = new Vector2(52, 28);
            viewBtn.TooltipText = "Open full battle report details.";
            viewBtn.AddThemeFontSizeOverride("font_size", 11);
            viewBtn.Pressed += () => HandleSelectReport(capturedRep);
            rowHbox.AddChild(viewBtn);

            var trashBtn = new Button { Text = "🗑️" };
            trashBtn.CustomMinimumSize = new Vector2(30, 28);
            trashBtn.TooltipText = "Delete this battle report.";
            trashBtn.AddThemeFontSizeOverride("font_size", 12);
            trashBtn.Pressed += () => { _pendingDeleteReportId = capturedRep.Id; RenderRows(); };
            rowHbox.AddChild(trashBtn);
        }

        return rowContainer;
    }

    private void HandleSelectReport(ClientBattleReportSummary rep)
    {
        // The row is marked read locally before listeners are told. No server call is made here.
        MarkLocalReportRead(rep.Id);
        OnReportSelected?.Invoke(rep);
    }
}
