/*
 * Builds a Godot modal panel with two tabs: a roster grid that shows a card for every hero
 * definition, with stats for owned heroes and shard progress for the rest, and a groups tab that
 * lists four-slot march groups and edits them in place. Data comes from NetworkClient calls and is
 * cached in HeroState (roster, definitions) and in this panel's own fields (groups, limits,
 * working editor slots). Each request path returns early while _requestInFlight is set, and its
 * finally block clears the flag and rebuilds the visible view. Views are never patched:
 * RebuildGrid and RebuildGroupsView free all children and rebuild them from current state, and
 * _editingGroupId decides between the group list and the editor. Callers learn of changes through
 * OnGroupsUpdated and OnModalClosed, which both carry the id of the last group saved or created
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;

public partial class RosterPanel : Panel
{
    /// <summary>
    /// Scene nodes looked up by fixed paths under VBox in _Ready; most later methods use them
    /// without null checks, so Open, OpenGroupsTab and SwitchTab should only run after _Ready.
    /// </summary>
    private VBoxContainer _mainVBox = null!;
    private Control _filterHBox = null!;
    private Control _sortHBox = null!;
    private ScrollContainer _rosterScroll = null!;
    private GridContainer _grid = null!;
    private Label _statusLabel = null!;
    private Button _closeBtn = null!;
    private Button _topCloseBtn = null!;
    private Button _sortPowerBtn = null!;
    private Button _sortRarityBtn = null!;
    private Button _refreshBtn = null!;

    /// <summary>
    /// Maps each class filter name, "All" included, to its scene button; a name is only added when
    /// its button exists.
    /// </summary>
    private readonly Dictionary<string, Button> _classFilterBtns = new();
    /// <summary>
    /// _filterClass holds a HeroClass name or "All", and _sortMode holds "Power" or "Rarity"; both
    /// persist across rebuilds and are read by RebuildGrid.
    /// </summary>
    private string _filterClass = "All";
    private string _sortMode = "Power";

    private Button _rosterTabBtn = null!;
    private Button _groupsTabBtn = null!;
    /// <summary>
    /// Either "Roster" or "Groups"; OnRosterChanged and the refresh finally blocks read it to
    /// decide which view to rebuild.
    /// </summary>
    private string _activeTab = "Roster";
    private VBoxContainer _groupsContainer = null!;
    /// <summary>
    /// _groups, _maxGroups and _castleLevel mirror the last presets received and are written only
    /// by ApplyPresetsDto; 3 and 1 are also what it uses when the server sends zero or less.
    /// </summary>
    private List<StarwardenGroupDto> _groups = new();
    private int _maxGroups = 3;
    private int _castleLevel = 1;
    /// <summary>
    /// Non-null while the group editor is open; RebuildGroupsView uses it to pick editor over list,
    /// and ClosePanelAsync saves the group it names.
    /// </summary>
    private int? _editingGroupId = null;
    private string _editingGroupName = string.Empty;
    /// <summary>
    /// Working copy of the edited group's hero ids, index-aligned with SlotOrderLabels (Front-1,
    /// Front-2, Back-1, Back-2); an empty string is an empty slot. Every assignment replaces it
    /// with a four-item list, so it always has four entries, and changes stay local until
    /// SaveEditingGroupAsync sends them.
    /// </summary>
    private List<string> _editorSlots = new() { "", "", "", "" };
    private static readonly string[] SlotOrderLabels = new[] { "Front-1", "Front-2", "Back-1", "Back-2" };
    /// <summary>
    /// Index into _editorSlots that picker buttons write to; only 0–3 are ever assigned.
    /// </summary>
    private int _activeEditorSlotIndex = 0;
    /// <summary>
    /// True while a server request runs; every request path returns early when it is set, and card
    /// buttons built meanwhile are created disabled.
    /// </summary>
    private bool _requestInFlight;
    /// <summary>
    /// True only when OpenGroupsTab was called with openedFromCampModal; it suppresses the
    /// first-open tip and adds the Save &amp; Return button, and ClosePanelAsync resets it.
    /// </summary>
    private bool _openedFromCampModal;
    /// <summary>
    /// Id of the group most recently created, saved or renamed here, passed to both events;
    /// OpenGroupsTab resets it to null and deleting that group clears it.
    /// </summary>
    public int? LastSavedOrCreatedGroupId { get; private set; }

    /// <summary>
    /// OnGroupsUpdated fires after a successful create, save, rename or delete; OnModalClosed fires
    /// when a visible panel is closed through ClosePanelAsync.
    /// </summary>
    public event Action<int?>? OnGroupsUpdated;
    public event Action<int?>? OnModalClosed;

    /// <summary>
    /// Order matters: the header row is inserted at index 0 before the tab row goes to index 1, and
    /// the groups container is placed relative to the status label resolved here. The panel starts
    /// hidden until Open or OpenGroupsTab shows it.
    /// </summary>
    public override void _Ready()
    {
        // Keeps child controls from drawing outside the panel's rectangle.
        ClipContents = true;

        _mainVBox = GetNode<VBoxContainer>("VBox");
        _filterHBox = GetNode<Control>("VBox/FilterHBox");
        _sortHBox = GetNode<Control>("VBox/SortHBox");
        _rosterScroll = GetNode<ScrollContainer>("VBox/Scroll");
        _grid = GetNode<GridContainer>("VBox/Scroll/Grid");
        _statusLabel = GetNode<Label>("VBox/StatusLabel");
        _closeBtn = GetNode<Button>("VBox/CloseBtn");
        _sortPowerBtn = GetNode<Button>("VBox/SortHBox/SortPower");
        _sortRarityBtn = GetNode<Button>("VBox/SortHBox/SortRarity");
        _refreshBtn = GetNode<Button>("VBox/SortHBox/RefreshBtn");

        SetupTopHeaderWithCloseButton();

        // Both close buttons go through ClosePanelAsync, so a group being edited is saved before
        // the panel hides.
        _closeBtn.Pressed += async () => await ClosePanelAsync();
        // Sort buttons only reorder cached data; no server request is made.
        _sortPowerBtn.Pressed += () => { _sortMode = "Power"; HighlightSortButtons(); RebuildGrid(); };
        _sortRarityBtn.Pressed += () => { _sortMode = "Rarity"; HighlightSortButtons(); RebuildGrid(); };
        _refreshBtn.Pressed += async () => await RefreshFromServerAsync();

        SetupTabsAndGroupsContainer();

        SetupClassFilters();
        HighlightSortButtons();

        // RosterChanged is unsubscribed when the panel is deleted. Unsubscribing from SizeChanged
        // is never done here, so that handler keeps this panel referenced while the viewport lives.
        if (HeroState.Instance != null)
        {
            HeroState.Instance.RosterChanged += OnRosterChanged;
        }
        if (GetViewport() != null)
        {
            GetViewport().SizeChanged += UpdateResponsiveBounds;
        }
        UpdateResponsiveBounds();

        Visible = false;
    }

    /// <summary>
    /// Pairs with the RosterChanged subscription in _Ready so HeroState stops calling into a panel
    /// that is being freed.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationPredelete && HeroState.Instance != null)
        {
            HeroState.Instance.RosterChanged -= OnRosterChanged;
        }
    }

    /// <summary>
    /// Takes the scene's VBox/Title label, if present, out of the VBox and puts it in a new row
    /// next to an extra close button, then makes that row the VBox's first child. Without a title
    /// the row holds only the close button.
    /// </summary>
    private void SetupTopHeaderWithCloseButton()
    {
        Label? existingTitle = GetNodeOrNull<Label>("VBox/Title");
        HBoxContainer headerRow = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        headerRow.AddThemeConstantOverride("separation", 8);
        if (existingTitle != null)
        {
            _mainVBox.RemoveChild(existingTitle);
            existingTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            existingTitle.VerticalAlignment = VerticalAlignment.Center;
            existingTitle.AddThemeFontSizeOverride("font_size", 18);
            headerRow.AddChild(existingTitle);
        }

        // Second close button in the header; the VBox/CloseBtn at the bottom does the same thing.
        _topCloseBtn = new Button { Text = "✕" };
        _topCloseBtn.CustomMinimumSize = new Vector2(36, 32);
        _topCloseBtn.TooltipText = "Close (X)";
        _topCloseBtn.AddThemeFontSizeOverride("font_size", 15);
        _topCloseBtn.Pressed += async () => await ClosePanelAsync();
        headerRow.AddChild(_topCloseBtn);

        _mainVBox.AddChild(headerRow);
        _mainVBox.MoveChild(headerRow, 0);
    }

    /// <summary>
    /// Sizes the panel and centres it in the visible viewport. Called from _Ready, on every
    /// viewport resize, and from Open before showing.
    /// </summary>
    public void UpdateResponsiveBounds()
    {
        if (!IsInsideTree()) return;

        Vector2 vp = GetViewport().GetVisibleRect().Size;
        // A zero or negative visible rect falls back to 1280x720 so the clamps below still produce
        // a usable size.
        if (vp.X <= 0 || vp.Y <= 0)
        {
            vp = new Vector2(1280, 720);
        }

        // Width is 72% of the viewport clamped to 760–1040 and height 78% clamped to 540–740, each
        // capped at the viewport minus 20, then floored at 320 by 420. For 1920x1080 this gives
        // 1040x740; for 800x600 it gives 760x540; for 300x400 the floors win and give 320x420,
        // larger than the viewport.
        float targetWidth = Mathf.Min(vp.X - 20, Mathf.Clamp(vp.X * 0.72f, 760f, 1040f));
        float targetHeight = Mathf.Min(vp.Y - 20, Mathf.Clamp(vp.Y * 0.78f, 540f, 740f));

        targetWidth = Mathf.Max(320f, targetWidth);
        targetHeight = Mathf.Max(420f, targetHeight);

        // The Center preset puts all four anchors at the middle, so offsets of plus and minus half
        // the size centre the panel.
        SetAnchorsPreset(LayoutPreset.Center);
        OffsetLeft = -targetWidth / 2f;
        OffsetRight = targetWidth / 2f;
        OffsetTop = -targetHeight / 2f;
        OffsetBottom = targetHeight / 2f;
    }

    /// <summary>
    /// Saves a pending edit first unless a request is running, in which case the edit is dropped.
    /// Editing state is cleared either way, and OnModalClosed fires only if the panel was visible,
    /// so a second close does not report again.
    /// </summary>
    public async Task ClosePanelAsync()
    {
        if (_editingGroupId != null && !_requestInFlight)
        {
            await SaveEditingGroupAsync();
        }

        _editingGroupId = null;
        bool wasVisible = Visible;
        Visible = false;
        // Captured before the event fires so listeners receive the id as it stood when the panel
        // closed.
        int? savedId = LastSavedOrCreatedGroupId;
        _openedFromCampModal = false;

        if (wasVisible)
        {
            OnModalClosed?.Invoke(savedId);
        }
    }

    /// <summary>
    /// Builds the tab row (roster, groups, and a button that closes the panel and asks
    /// GameLoopManager to open the summon screen) and the groups container, which is created hidden
    /// and placed just above the status label.
    /// </summary>
    private void SetupTabsAndGroupsContainer()
    {
        HBoxContainer tabHBox = new HBoxContainer();
        tabHBox.Alignment = BoxContainer.AlignmentMode.Center;
        tabHBox.AddThemeConstantOverride("separation", 10);

        _rosterTabBtn = new Button { Text = "⭐ Starwardens Roster", CustomMinimumSize = new Vector2(160, 32) };
        _rosterTabBtn.Pressed += () => SwitchTab("Roster");
        tabHBox.AddChild(_rosterTabBtn);

        _groupsTabBtn = new Button { Text = "🛡️ Starwarden Groups", CustomMinimumSize = new Vector2(160, 32) };
        _groupsTabBtn.Pressed += () => SwitchTab("Groups");
        tabHBox.AddChild(_groupsTabBtn);

        Button summonBtn = new Button { Text = "🌟 Starfall Sanctum", CustomMinimumSize = new Vector2(160, 32) };
        summonBtn.TooltipText = "Open Starfall Sanctum to summon Starwardens";
        summonBtn.Pressed += async () =>
        {
            await ClosePanelAsync();
            // Falls back to a node named Main under the root when the singleton is unset; if
            // neither exists, the press only closes the panel.
            GameLoopManager? gm = GameLoopManager.Instance ?? GetTree()?.Root?.GetNodeOrNull<GameLoopManager>("Main");
            if (gm == null) return;
            gm.OpenSummon();
        };
        tabHBox.AddChild(summonBtn);

        _mainVBox.AddChild(tabHBox);
        // Index 1 puts the tabs directly under the header row that SetupTopHeaderWithCloseButton
        // moved to index 0.
        _mainVBox.MoveChild(tabHBox, 1);

        _groupsContainer = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            Visible = false
        };
        _groupsContainer.AddThemeConstantOverride("separation", 8);
        _mainVBox.AddChild(_groupsContainer);

        // Moving the container to the status label's current index pushes the label down one, so
        // the groups view sits above it.
        int statusIdx = _statusLabel.GetIndex();
        _mainVBox.MoveChild(_groupsContainer, statusIdx);

        HighlightTabs();
    }

    /// <summary>
    /// Roster mode shows the filter row, sort row and grid and rebuilds the grid from cache; Groups
    /// mode hides them and reloads groups from the server, whose finally block rebuilds the groups
    /// view if the panel is visible.
    /// </summary>
    public async void SwitchTab(string tab)
    {
        _activeTab = tab;
        // Switching to any tab other than "Groups" discards an open edit without saving it.
        if (_activeTab != "Groups") _editingGroupId = null;
        HighlightTabs();

        bool rosterMode = _activeTab == "Roster";
        _filterHBox.Visible = rosterMode;
        _sortHBox.Visible = rosterMode;
        _rosterScroll.Visible = rosterMode;
        _groupsContainer.Visible = !rosterMode;

        if (rosterMode)
        {
            RebuildGrid();
        }
        else
        {
            await RefreshGroupsFromServerAsync();
        }
    }

    /// <summary>
    /// The active tab gets a pale-yellow font override; the other's override is removed so it goes
    /// back to the theme colour.
    /// </summary>
    private void HighlightTabs()
    {
        if (_rosterTabBtn != null)
        {
            if (_activeTab == "Roster") _rosterTabBtn.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
            else _rosterTabBtn.RemoveThemeColorOverride("font_color");
        }
        if (_groupsTabBtn != null)
        {
            if (_activeTab == "Groups") _groupsTabBtn.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
            else _groupsTabBtn.RemoveThemeColorOverride("font_color");
        }
    }

    /// <summary>
    /// Wires only the filter buttons found under VBox/FilterHBox as "FilterAll" or "Filter" plus
    /// the class name; a missing button is skipped silently. The names must match HeroClass
    /// members, because RebuildGrid parses them with Enum.TryParse.
    /// </summary>
    private void SetupClassFilters()
    {
        string[] classes = new[] { "All", "Vanguard", "Blade", "Marksman", "Arcanist", "Mender", "Artificer" };
        foreach (string cls in classes)
        {
            string btnName = cls == "All" ? "FilterAll" : $"Filter{cls}";
            Button? btn = GetNodeOrNull<Button>($"VBox/FilterHBox/{btnName}");
            if (btn != null)
            {
                _classFilterBtns[cls] = btn;
                // Copied into a local so each button's handler keeps its own class name.
                string currentClass = cls;
                btn.Pressed += () =>
                {
                    _filterClass = currentClass;
                    HighlightFilters();
                    RebuildGrid();
                };
            }
        }
        HighlightFilters();
    }

    /// <summary>
    /// Same highlight scheme as the tabs: only the button whose key equals _filterClass gets the
    /// yellow font.
    /// </summary>
    private void HighlightFilters()
    {
        foreach (KeyValuePair<string, Button> kvp in _classFilterBtns)
        {
            bool isActive = kvp.Key == _filterClass;
            if (isActive)
            {
                kvp.Value.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
            }
            else
            {
                kvp.Value.RemoveThemeColorOverride("font_color");
            }
        }
    }

    private void HighlightSortButtons()
    {
        if (_sortPowerBtn != null)
        {
            if (_sortMode == "Power") _sortPowerBtn.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
            else _sortPowerBtn.RemoveThemeColorOverride("font_color");
        }
        if (_sortRarityBtn != null)
        {
            if (_sortMode == "Rarity") _sortRarityBtn.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
            else _sortRarityBtn.RemoveThemeColorOverride("font_color");
        }
    }

    /// <summary>
    /// A hidden panel ignores roster changes, since Open refreshes and rebuilds anyway; otherwise
    /// only the active tab's view is rebuilt.
    /// </summary>
    private void OnRosterChanged()
    {
        if (!Visible) return;
        if (_activeTab == "Roster")
        {
            RebuildGrid();
        }
        else
        {
            RebuildGroupsView();
        }
    }

    /// <summary>
    /// Shows the panel, then awaits a full refresh (roster, definitions if none are cached, group
    /// presets) before building the active tab. In Groups mode a second groups fetch follows; it
    /// starts after the first request's finally block has cleared _requestInFlight, so it is not
    /// skipped.
    /// </summary>
    public async void Open()
    {
        UpdateResponsiveBounds();
        Visible = true;
        // The tip is shown at most until the settings flag is set, and never when opened from the
        // camp modal; the flag is saved right away.
        if (!GameSettings.SeenRosterTip && !_openedFromCampModal)
        {
            ShowTip("Starwardens Roster: Browse and manage your heroes. Owned show level/stars/Power. Locked need shards from summons to unlock.");
            GameSettings.SeenRosterTip = true;
            GameSettings.Save();
        }
        await RefreshFromServerAsync();
        if (_activeTab == "Groups")
        {
            await RefreshGroupsFromServerAsync();
        }
        else
        {
            RebuildGrid();
        }
    }

    /// <summary>
    /// Applies the Groups-tab layout directly rather than through SwitchTab, leaving all loading to
    /// Open. Open is not awaited, so this returns as soon as Open reaches its first await.
    /// </summary>
    public void OpenGroupsTab(bool openedFromCampModal = false)
    {
        _openedFromCampModal = openedFromCampModal;
        // Resetting the id means OnModalClosed reports only a group saved or created during this
        // visit.
        LastSavedOrCreatedGroupId = null;
        _activeTab = "Groups";
        _editingGroupId = null;
        HighlightTabs();
        _filterHBox.Visible = false;
        _sortHBox.Visible = false;
        _rosterScroll.Visible = false;
        _groupsContainer.Visible = true;
        Open();
    }

    /// <summary>
    /// Adds an AcceptDialog as a child, shows it centred, and frees it when confirmed.
    /// </summary>
    private void ShowTip(string msg)
    {
        AcceptDialog dlg = new AcceptDialog { DialogText = msg };
        dlg.Title = "Tip";
        dlg.MinSize = new Vector2I(420, 100);
        AddChild(dlg);
        dlg.PopupCentered();
        dlg.Confirmed += () => dlg.QueueFree();
    }

    /// <summary>
    /// Loads the roster, the definitions (only when none are cached) and the group presets in
    /// sequence. A null roster or null presets leaves the cached values unchanged; an exception
    /// stops the sequence and puts its message in the status label, but the finally block still
    /// rebuilds the active view.
    /// </summary>
    private async Task RefreshFromServerAsync()
    {
        if (_requestInFlight || HeroState.Instance == null) return;
        _requestInFlight = true;

        // IsInstanceValid covers a refresh button that was freed while a request awaited.
        if (_refreshBtn != null && GodotObject.IsInstanceValid(_refreshBtn))
        {
            _refreshBtn.Disabled = true;
            _refreshBtn.Text = "Loading...";
        }
        _statusLabel.Text = "Loading roster from server...";

        try
        {
            HeroRosterDto? roster = await NetworkClient.Instance.GetHeroRosterAsync();
            if (roster != null)
            {
                HeroState.Instance.UpdateRoster(roster);
            }

            // Definitions are fetched once per session cache; later refreshes reuse them.
            if (HeroState.Instance.Definitions.Count == 0)
            {
                (List<HeroDefinition> defs, _) = await NetworkClient.Instance.GetHeroDefinitionsAsync();
                HeroState.Instance.UpdateDefinitions(defs);
            }

            MarchPresetsDto? presets = await NetworkClient.Instance.GetStarwardenGroupsAsync();
            if (presets != null)
            {
                ApplyPresetsDto(presets);
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Error: " + ex.Message;
        }
        finally
        {
            _requestInFlight = false;
            if (_refreshBtn != null && GodotObject.IsInstanceValid(_refreshBtn))
            {
                _refreshBtn.Disabled = false;
                _refreshBtn.Text = "⟳ Refresh";
            }
            // In roster mode RebuildGrid rewrites the status label, replacing any error text set
            // above.
            if (Visible)
            {
                if (_activeTab == "Groups") RebuildGroupsView();
                else RebuildGrid();
            }
        }
    }

    /// <summary>
    /// Shows every hero definition, owned or not, as a card. Old cards are queued for freeing, so
    /// they leave the grid at the end of the frame rather than immediately.
    /// </summary>
    private void RebuildGrid()
    {
        if (_grid == null || HeroState.Instance == null) return;

        foreach (Node child in _grid.GetChildren())
        {
            child.QueueFree();
        }

        IReadOnlyList<HeroDefinition> defs = HeroState.Instance.Definitions;
        HeroRosterDto roster = HeroState.Instance.CurrentRoster;
        List<PlayerHeroDto> ownedList = roster.OwnedHeroes ?? new List<PlayerHeroDto>();
        // Case-insensitive keys let definition ids match owned ids that differ only in case; two
        // owned entries with the same id under that comparison make ToDictionary throw.
        Dictionary<string, PlayerHeroDto> ownedMap = ownedList.ToDictionary(o => o.Id, o => o, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> shardCounts = roster.ShardCounts ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<HeroDefinition> filtered = defs.AsEnumerable();
        // A filter name that does not parse as a HeroClass shows all definitions, the same as
        // "All".
        if (_filterClass != "All" && Enum.TryParse(_filterClass, out HeroClass cls))
        {
            filtered = filtered.Where(d => d.Class == cls);
        }

        List<HeroDefinition> sorted = filtered.ToList();
        // Both modes put owned heroes first. Unowned heroes are ranked by the power of their base
        // stats at level 1 and 0 stars. Rarity mode orders by rarity then power, Power mode by
        // power then rarity, and display name breaks remaining ties. Example in Power mode: an
        // owned hero with power 900 comes before one with 500, and both come before any unowned
        // hero whatever its power.
        if (_sortMode == "Rarity")
        {
            sorted = sorted
                .OrderByDescending(d => ownedMap.ContainsKey(d.Id))
                .ThenByDescending(d => (int)d.Rarity)
                .ThenByDescending(d => ownedMap.TryGetValue(d.Id, out PlayerHeroDto? o)
                    ? HeroStatCalculator.CalculatePower(o.Stats, o.Level, o.Stars, d.Rarity)
                    : HeroStatCalculator.CalculatePower(d.BaseStats, 1, 0, d.Rarity))
                .ThenBy(d => HeroDefinitionLoader.GetHeroDisplayName(d.Id))
                .ToList();
        }
        else
        {
            sorted = sorted
                .OrderByDescending(d => ownedMap.ContainsKey(d.Id))
                .ThenByDescending(d => ownedMap.TryGetValue(d.Id, out PlayerHeroDto? o)
                    ? HeroStatCalculator.CalculatePower(o.Stats, o.Level, o.Stars, d.Rarity)
                    : HeroStatCalculator.CalculatePower(d.BaseStats, 1, 0, d.Rarity))
                .ThenByDescending(d => (int)d.Rarity)
                .ThenBy(d => HeroDefinitionLoader.GetHeroDisplayName(d.Id))
                .ToList();
        }

        foreach (HeroDefinition def in sorted)
        {
            // TryGetValue leaves owned null for heroes not in the roster, which selects the locked
            // layout in CreateHeroCard.
            ownedMap.TryGetValue(def.Id, out PlayerHeroDto? owned);
            int shardCount = shardCounts.GetValueOrDefault(def.Id, 0);
            Control card = CreateHeroCard(def, owned, shardCount);
            _grid.AddChild(card);
        }

        // The count is after the class filter, while total power is the roster's own figure, not a
        // sum of the shown cards.
        _statusLabel.Text = $"Showing {sorted.Count} Starwardens (Sort: {_sortMode}) | Total Power: {roster.TotalHeroPower:N0}";
    }

    /// <summary>
    /// Builds one 170x218 card. Owned heroes get a rarity-coloured border with level, stars, power,
    /// voidbane rating and assignment plus a Details button; others get a grey border, a dimmed
    /// portrait, shard progress, and either an Unlock or a Preview button.
    /// </summary>
    private Control CreateHeroCard(HeroDefinition def, PlayerHeroDto? owned, int shardCount)
    {
        VBoxContainer card = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(170, 218)
        };
        card.AddThemeConstantOverride("separation", 4);

        PanelContainer bg = new PanelContainer();
        bool isOwned = owned != null;
        StyleBoxFlat style = new StyleBoxFlat
        {
            BgColor = isOwned ? new Color(0.08f, 0.10f, 0.14f, 0.95f) : new Color(0.05f, 0.05f, 0.07f, 0.9f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            BorderColor = isOwned ? GetRarityColor(def.Rarity) : new Color(0.3f, 0.3f, 0.3f, 1f),
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6
        };
        style.ContentMarginLeft = 4;
        style.ContentMarginTop = 4;
        style.ContentMarginRight = 4;
        style.ContentMarginBottom = 4;
        bg.AddThemeStyleboxOverride("panel", style);

        card.AddChild(bg);

        VBoxContainer internalVBox = new VBoxContainer();
        internalVBox.AddThemeConstantOverride("separation", 2);
        bg.AddChild(internalVBox);

        Control portrait = StarwardenArtLoader.CreateFramedPortrait(
            def.Id,
            StarwardenArtType.Bust,
            new Vector2(64, 68),
            def.Rarity,
            def.Class,
            dimmed: !isOwned,
            tooltipText: $"{HeroDefinitionLoader.GetHeroDisplayName(def.Id)} ({def.Rarity} · {def.Class})");
        internalVBox.AddChild(portrait);

        Label name = new Label
        {
            Text = HeroDefinitionLoader.GetHeroDisplayName(def.Id),
            TooltipText = HeroDefinitionLoader.GetHeroDisplayName(def.Id) + $" ({def.NameKey})",
            HorizontalAlignment = HorizontalAlignment.Center,
            ClipText = true
        };
        name.AddThemeFontSizeOverride("font_size", 11);
        name.AddThemeColorOverride("font_color", GetRarityColor(def.Rarity));
        internalVBox.AddChild(name);

        Label rarityClass = new Label
        {
            Text = $"{def.Rarity} · {GetClassGlyph(def.Class)} {def.Class}",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        rarityClass.AddThemeFontSizeOverride("font_size", 9);
        internalVBox.AddChild(rarityClass);

        if (owned != null)
        {
            long power = HeroStatCalculator.CalculatePower(owned.Stats, owned.Level, owned.Stars, def.Rarity);
            Label stats = new Label
            {
                Text = $"Lv.{owned.Level} ★{owned.Stars}  Pwr:{power:N0}",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stats.AddThemeFontSizeOverride("font_size", 10);
            internalVBox.AddChild(stats);

            // A positive rating stored on the owned hero wins; zero or less falls back to
            // AscensionRules, computed from the definition's base rating and the current stars.
            int currentVoidbane = owned.VoidbaneRating > 0 ? owned.VoidbaneRating : AscensionRules.GetEffectiveVoidbaneRating(def.VoidbaneRating, owned.Stars);
            Label voidbane = new Label
            {
                Text = $"Voidbane: {currentVoidbane}",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            voidbane.AddThemeFontSizeOverride("font_size", 9);
            internalVBox.AddChild(voidbane);

            // Marching takes priority over a wall post. A hero with neither shows "Idle".
            string assignText = owned.AssignmentState != HeroAssignmentState.Marching
                ? (owned.WallPostLayer != null ? $"🛡️ Wall {owned.WallPostLayer}" : "Idle")
                : "⚔️ Marching";
            Label assign = new Label
            {
                Text = assignText,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            assign.AddThemeFontSizeOverride("font_size", 9);
            internalVBox.AddChild(assign);

            Button detailBtn = new Button { Text = "Details", CustomMinimumSize = new Vector2(0, 26) };
            // Disabled while a request runs; the rebuild after the request creates fresh, enabled
            // buttons.
            detailBtn.Disabled = _requestInFlight;
            detailBtn.Pressed += () => OpenDetail(owned.Id);
            internalVBox.AddChild(detailBtn);
        }
        else
        {
            // When shardCount is at least the rarity's unlock cost, locked is true: the label
            // reads "Ready to unlock!" in green and an Unlock button replaces Preview.
            int unlockCost = ShardRules.GetUnlockShards(def.Rarity);
            bool locked = shardCount >= unlockCost;
            Label lockLabel = new Label
            {
                Text = locked ? "Ready to unlock!" : "Locked: summon for shards",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            lockLabel.AddThemeFontSizeOverride("font_size", 9);
            lockLabel.AddThemeColorOverride("font_color", locked ? new Color(0.55f, 0.95f, 0.65f) : new Color(0.6f, 0.6f, 0.6f));
            internalVBox.AddChild(lockLabel);

            // The bar value is capped at the cost while the text below shows the raw count, so 45
            // shards against a cost of 30 gives a full bar and "45/30 shards".
            ProgressBar shardBar = new ProgressBar
            {
                MinValue = 0,
                MaxValue = unlockCost,
                Value = Math.Min(shardCount, unlockCost),
                CustomMinimumSize = new Vector2(0, 14)
            };
            internalVBox.AddChild(shardBar);

            Label shardLabel = new Label
            {
                Text = $"{shardCount}/{unlockCost} shards",
                HorizontalAlignment = HorizontalAlignment.Center
            };
            shardLabel.AddThemeFontSizeOverride("font_size", 9);
            internalVBox.AddChild(shardLabel);

            if (locked)
            {
                Button unlockBtn = new Button { Text = "✨ Unlock", CustomMinimumSize = new Vector2(0, 26) };
                unlockBtn.Disabled = _requestInFlight;
                // The handler gets this id and this button so DoUnlockAsync can relabel exactly
                // this button while it works.
                string defId = def.Id;
                unlockBtn.Pressed += async () => await DoUnlockAsync(defId, unlockBtn);
                internalVBox.AddChild(unlockBtn);
            }
            else
            {
                Button detailBtn = new Button { Text = "Preview", CustomMinimumSize = new Vector2(0, 26) };
                detailBtn.Disabled = _requestInFlight;
                string defId = def.Id;
                // Unowned heroes open the same detail screen as owned ones, keyed by definition
                // id.
                detailBtn.Pressed += () => OpenDetail(defId);
                internalVBox.AddChild(detailBtn);
            }
        }

        return card;
    }

    /// <summary>
    /// Rarity values not listed fall back to white.
    /// </summary>
    private Color GetRarityColor(HeroRarity r)
    {
        return r switch
        {
            HeroRarity.Iron => new Color(0.55f, 0.55f, 0.6f, 1f),
            HeroRarity.Bronze => new Color(0.4f, 0.65f, 0.45f, 1f),
            HeroRarity.Silver => new Color(0.55f, 0.75f, 0.95f, 1f),
            HeroRarity.Gold => new Color(0.75f, 0.55f, 0.9f, 1f),
            HeroRarity.Starforged => new Color(1f, 0.95f, 0.7f, 1f),
            _ => Colors.White
        };
    }

    /// <summary>
    /// Class values not listed show a plain star.
    /// </summary>
    private string GetClassGlyph(HeroClass c)
    {
        return c switch
        {
            HeroClass.Vanguard => "🛡️",
            HeroClass.Blade => "⚔️",
            HeroClass.Marksman => "🏹",
            HeroClass.Arcanist => "🔮",
            HeroClass.Mender => "✨",
            HeroClass.Artificer => "⚙️",
            _ => "★"
        };
    }

    /// <summary>
    /// Sends the unlock request; on success it refetches the roster and rebuilds, and on failure it
    /// shows a friendly message for known error codes. The grid is rebuilt again in finally after
    /// _requestInFlight is cleared, because cards built during the request have their buttons
    /// disabled.
    /// </summary>
    private async Task DoUnlockAsync(string defId, Button btn)
    {
        if (_requestInFlight || HeroState.Instance == null) return;
        _requestInFlight = true;
        string orig = btn.Text;
        btn.Text = "Unlocking...";
        btn.Disabled = true;
        _statusLabel.Text = "Sending unlock request...";

        try
        {
            var res = await NetworkClient.Instance.UnlockHeroAsync(defId);
            if (res.Success)
            {
                _statusLabel.Text = res.Message;
                HeroRosterDto? fresh = await NetworkClient.Instance.GetHeroRosterAsync();
                if (fresh != null) HeroState.Instance.UpdateRoster(fresh);
                RebuildGrid();
            }
            else
            {
                _statusLabel.Text = FriendlyError(res.ErrorCode, res.Message);
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Error: " + ex.Message;
        }
        finally
        {
            _requestInFlight = false;
            // The button's text and state are restored only if it has not been freed.
            if (GodotObject.IsInstanceValid(btn))
            {
                btn.Text = orig;
                btn.Disabled = false;
            }
            RebuildGrid();
        }
    }

    /// <summary>
    /// Hides the panel directly rather than through ClosePanelAsync, so OnModalClosed is not
    /// raised.
    /// </summary>
    private void OpenDetail(string heroId)
    {
        Visible = false;
        GameLoopManager? gm = GameLoopManager.Instance ?? GetTree()?.Root?.GetNodeOrNull<GameLoopManager>("Main");
        if (gm == null) return;
        gm.OpenHeroDetail(heroId);
    }

    /// <summary>
    /// Zero or negative limits become 3 groups and castle level 1; a null or empty group list
    /// becomes a new empty list.
    /// </summary>
    private void ApplyPresetsDto(MarchPresetsDto dto)
    {
        _maxGroups = dto.MaxGroups > 0 ? dto.MaxGroups : 3;
        _castleLevel = dto.CastleLevel > 0 ? dto.CastleLevel : 1;
        _groups = dto.Groups != null && dto.Groups.Count > 0 ? dto.Groups : new List<StarwardenGroupDto>();
    }

    /// <summary>
    /// When HeroState exists, refetches the roster (and definitions if none are cached) before the
    /// presets, so slot boxes and power totals use current hero data. The groups view is rebuilt
    /// only if the panel is still visible on the Groups tab when the request ends.
    /// </summary>
    private async Task RefreshGroupsFromServerAsync()
    {
        if (_requestInFlight) return;
        _requestInFlight = true;
        _statusLabel.Text = "Loading Starwarden groups...";

        try
        {
            if (HeroState.Instance != null)
            {
                if (HeroState.Instance.Definitions.Count == 0)
                {
                    (List<HeroDefinition> defs, _) = await NetworkClient.Instance.GetHeroDefinitionsAsync();
                    HeroState.Instance.UpdateDefinitions(defs);
                }
                HeroRosterDto? roster = await NetworkClient.Instance.GetHeroRosterAsync();
                if (roster != null) HeroState.Instance.UpdateRoster(roster);
            }

            MarchPresetsDto? presets = await NetworkClient.Instance.GetStarwardenGroupsAsync();
            if (presets != null)
            {
                ApplyPresetsDto(presets);
            }
            // Example: 2 groups, a maximum of 3 and castle level 5 read "Loaded 2 / 3 Starwarden
            // groups (Castle Lv. 5).".
            _statusLabel.Text = $"Loaded {_groups.Count} / {_maxGroups} Starwarden groups (Castle Lv. {_castleLevel}).";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Error loading groups: " + ex.Message;
        }
        finally
        {
            _requestInFlight = false;
            if (Visible && _activeTab == "Groups")
            {
                RebuildGroupsView();
            }
        }
    }

    /// <summary>
    /// Empties the groups container, then builds the editor when a group is being edited and the
    /// list otherwise; each group action ends by calling this.
    /// </summary>
    private void RebuildGroupsView()
    {
        if (_groupsContainer == null) return;

        foreach (Node child in _groupsContainer.GetChildren())
        {
            child.QueueFree();
        }

        if (_editingGroupId != null)
        {
            BuildGroupEditorView();
            return;
        }

        BuildGroupsListView();
    }

    /// <summary>
    /// A header with the group count and New/Refresh buttons, then a scrolling list of group cards
    /// or a hint when there are none.
    /// </summary>
    private void BuildGroupsListView()
    {
        HBoxContainer topHBox = new HBoxContainer();
        topHBox.AddThemeConstantOverride("separation", 8);

        Label infoLbl = new Label
        {
            Text = $"Starwarden Groups ({_groups.Count} / {_maxGroups}) — Castle Lv. {_castleLevel}",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoLbl.AddThemeFontSizeOverride("font_size", 13);
        infoLbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.92f, 1.0f, 1.0f));
        topHBox.AddChild(infoLbl);

        // OnCreateNewGroupAsync checks the same limit again, since this button's state only
        // reflects the groups at build time.
        bool canAdd = _groups.Count < _maxGroups;
        Button newBtn = new Button
        {
            Text = "➕ New Group",
            CustomMinimumSize = new Vector2(124, 30),
            Disabled = !canAdd,
            TooltipText = canAdd ? $"Create a new Starwarden group ({_groups.Count}/{_maxGroups} used at Castle Lv {_castleLevel})" : $"Max {_maxGroups} groups at Castle Lv {_castleLevel}"
        };
        newBtn.Pressed += async () => await OnCreateNewGroupAsync();
        topHBox.AddChild(newBtn);

        Button refreshBtn = new Button { Text = "⟳ Refresh", CustomMinimumSize = new Vector2(92, 30) };
        refreshBtn.Pressed += async () => await RefreshGroupsFromServerAsync();
        topHBox.AddChild(refreshBtn);

        _groupsContainer.AddChild(topHBox);

        ScrollContainer scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _groupsContainer.AddChild(scroll);

        VBoxContainer vbox = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        vbox.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(vbox);

        if (_groups.Count == 0)
        {
            Label empty = new Label
            {
                Text = "No Starwarden groups configured yet.\nClick \"➕ New Group\" above to create your first march group!",
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(0, 80),
                VerticalAlignment = VerticalAlignment.Center
            };
            empty.AddThemeFontSizeOverride("font_size", 12);
            empty.AddThemeColorOverride("font_color", new Color(0.7f, 0.78f, 0.88f, 1.0f));
            vbox.AddChild(empty);
            return;
        }

        foreach (StarwardenGroupDto grp in _groups)
        {
            vbox.AddChild(CreateGroupCard(grp));
        }
    }

    /// <summary>
    /// One card per group: name, summed power, Edit/Rename/Delete buttons, and four slot summaries.
    /// </summary>
    private Control CreateGroupCard(StarwardenGroupDto grp)
    {
        PanelContainer card = new PanelContainer { ClipContents = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        StyleBoxFlat style = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.96f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            BorderColor = new Color(0.32f, 0.48f, 0.68f, 0.9f),
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6
        };
        style.ContentMarginLeft = 10;
        style.ContentMarginTop = 8;
        style.ContentMarginRight = 10;
        style.ContentMarginBottom = 8;
        card.AddThemeStyleboxOverride("panel", style);

        VBoxContainer vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 6);
        card.AddChild(vbox);

        HBoxContainer titleRow = new HBoxContainer();
        titleRow.AddThemeConstantOverride("separation", 8);

        Label titleLbl = new Label { Text = $"🛡️ {grp.Name}", VerticalAlignment = VerticalAlignment.Center };
        titleLbl.AddThemeFontSizeOverride("font_size", 14);
        titleLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.92f, 0.55f, 1.0f));
        titleRow.AddChild(titleLbl);

        // Sums every id in HeroIds, including any past the fourth, while only the first four are
        // drawn below.
        long groupPower = CalculateGroupPower(grp.HeroIds);
        Label powerLbl = new Label
        {
            Text = $"  |  ⚔️ Total Power: {groupPower:N0}",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        powerLbl.AddThemeFontSizeOverride("font_size", 12);
        powerLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.90f, 1.0f, 1.0f));
        titleRow.AddChild(powerLbl);

        Button editBtn = new Button
        {
            Text = "Edit",
            CustomMinimumSize = new Vector2(64, 26),
            TooltipText = "Edit the 4 Starwarden slots in this group."
        };
        // The handlers capture this group object and act on its id and name as they were when the
        // card was built.
        editBtn.Pressed += () => OpenGroupEditor(grp);
        titleRow.AddChild(editBtn);

        Button renameBtn = new Button
        {
            Text = "Rename",
            CustomMinimumSize = new Vector2(74, 26),
            TooltipText = "Rename this Starwarden group."
        };
        renameBtn.Pressed += () => PromptRenameGroup(grp);
        titleRow.AddChild(renameBtn);

        Button deleteBtn = new Button
        {
            Text = "Delete",
            CustomMinimumSize = new Vector2(68, 26),
            TooltipText = "Delete this Starwarden group."
        };
        deleteBtn.Pressed += () => PromptDeleteGroup(grp);
        titleRow.AddChild(deleteBtn);

        vbox.AddChild(titleRow);

        HBoxContainer slotsRow = new HBoxContainer();
        slotsRow.AddThemeConstantOverride("separation", 6);

        for (int i = 0; i < 4; i++)
        {
            string slotLabel = SlotOrderLabels[i];
            // Missing or null entries show as empty, so a list shorter than four still draws four
            // boxes.
            string heroId = (grp.HeroIds != null && i < grp.HeroIds.Count) ? (grp.HeroIds[i] ?? "") : "";
            slotsRow.AddChild(CreateGroupSlotSummaryBox(slotLabel, heroId));
        }

        vbox.AddChild(slotsRow);

        return card;
    }

    /// <summary>
    /// A slot counts as filled only when the id has both a definition and an owned entry; an id the
    /// player does not own renders as "(Empty)" with a "—" placeholder.
    /// </summary>
    private Control CreateGroupSlotSummaryBox(string slotLabel, string heroId)
    {
        HeroDefinition? def = !string.IsNullOrEmpty(heroId) ? GetHeroDef(heroId) : null;
        PlayerHeroDto? owned = !string.IsNullOrEmpty(heroId) ? GetOwnedHero(heroId) : null;
        bool filled = def != null && owned != null;

        PanelContainer panel = new PanelContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(150, 54)
        };
        StyleBoxFlat style = new StyleBoxFlat
        {
            BgColor = filled ? new Color(0.06f, 0.08f, 0.12f, 0.95f) : new Color(0.05f, 0.06f, 0.09f, 0.80f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            BorderColor = filled ? GetRarityColor(def!.Rarity) : new Color(0.25f, 0.28f, 0.34f, 1f),
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomLeft = 4,
            CornerRadiusBottomRight = 4
        };
        style.ContentMarginLeft = 6;
        style.ContentMarginTop = 4;
        style.ContentMarginRight = 6;
        style.ContentMarginBottom = 4;
        panel.AddThemeStyleboxOverride("panel", style);

        HBoxContainer hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 6);
        panel.AddChild(hbox);

        Control mini = filled
            ? StarwardenArtLoader.CreateFramedPortrait(heroId, StarwardenArtType.Bust, new Vector2(36, 44), def!.Rarity, def.Class)
            : StarwardenArtLoader.CreateFramedPortrait("", StarwardenArtType.Icon, new Vector2(36, 44), HeroRarity.Iron, HeroClass.Vanguard, dimmed: true, customFallbackGlyph: "—");
        hbox.AddChild(mini);

        VBoxContainer textCol = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        textCol.AddThemeConstantOverride("separation", 1);

        Label slotLbl = new Label { Text = slotLabel, ClipText = true };
        slotLbl.AddThemeFontSizeOverride("font_size", 9);
        slotLbl.AddThemeColorOverride("font_color", new Color(0.65f, 0.75f, 0.88f, 1.0f));
        textCol.AddChild(slotLbl);

        Label heroLbl = new Label
        {
            Text = filled ? HeroDefinitionLoader.GetHeroDisplayName(heroId) : "(Empty)",
            ClipText = true
        };
        heroLbl.AddThemeFontSizeOverride("font_size", 11);
        heroLbl.AddThemeColorOverride("font_color", filled ? GetRarityColor(def!.Rarity) : new Color(0.5f, 0.52f, 0.56f, 1f));
        textCol.AddChild(heroLbl);

        if (filled)
        {
            long pwr = CalculateHeroPower(owned!, def!);
            Label detailLbl = new Label
            {
                Text = $"Lv.{owned!.Level} ★{owned.Stars} · Pwr {pwr:N0}",
                ClipText = true
            };
            detailLbl.AddThemeFontSizeOverride("font_size", 9);
            detailLbl.AddThemeColorOverride("font_color", new Color(0.8f, 0.84f, 0.9f, 1f));
            textCol.AddChild(detailLbl);
        }

        hbox.AddChild(textCol);

        return panel;
    }

    /// <summary>
    /// Copies the group's first four ids into a fresh list so edits do not touch grp until saved;
    /// null entries become empty and ids past the fourth are not carried into the editor. Editing
    /// starts on slot 0 (Front-1).
    /// </summary>
    private void OpenGroupEditor(StarwardenGroupDto grp)
    {
        _editingGroupId = grp.Id;
        _editingGroupName = grp.Name;
        _editorSlots = new List<string> { "", "", "", "" };
        if (grp.HeroIds != null)
        {
            for (int i = 0; i < Math.Min(4, grp.HeroIds.Count); i++)
            {
                _editorSlots[i] = grp.HeroIds[i] ?? "";
            }
        }
        _activeEditorSlotIndex = 0;
        _statusLabel.Text = $"Editing '{grp.Name}': tap a slot box above, then tap an owned Starwarden below.";
        RebuildGroupsView();
    }

    /// <summary>
    /// Editor layout: a header with Back, the power of the working slots, Save and optionally Save
    /// &amp; Return; a row of four slot boxes; then owned heroes sorted by power as picker cards.
    /// </summary>
    private void BuildGroupEditorView()
    {
        HBoxContainer headerRow = new HBoxContainer();
        headerRow.AddThemeConstantOverride("separation", 8);

        Button backBtn = new Button { Text = "← Back to Groups", CustomMinimumSize = new Vector2(130, 30) };
        // Back leaves the editor without saving; OpenGroupEditor overwrites _editorSlots the next
        // time a group is opened.
        backBtn.Pressed += () =>
        {
            _editingGroupId = null;
            _statusLabel.Text = $"Showing {_groups.Count} / {_maxGroups} Starwarden groups.";
            RebuildGroupsView();
        };
        headerRow.AddChild(backBtn);

        long groupPower = CalculateGroupPower(_editorSlots);
        Label titleLbl = new Label
        {
            Text = $"Editing {_editingGroupName}  |  ⚔️ Total Power: {groupPower:N0}",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleLbl.AddThemeFontSizeOverride("font_size", 13);
        titleLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.92f, 0.55f, 1.0f));
        headerRow.AddChild(titleLbl);

        Button saveBtn = new Button { Text = "💾 Save", CustomMinimumSize = new Vector2(100, 30) };
        saveBtn.Pressed += async () => await SaveEditingGroupAsync();
        headerRow.AddChild(saveBtn);

        // Offered only when opened from the camp modal; SaveEditingGroupAsync(true) then closes
        // the panel after a successful save.
        if (_openedFromCampModal)
        {
            Button saveCloseBtn = new Button
            {
                Text = "✅ Save & Return",
                CustomMinimumSize = new Vector2(136, 30),
                TooltipText = "Save this Starwarden group and return to Prepare Attack with it selected."
            };
            saveCloseBtn.Pressed += async () => await SaveEditingGroupAsync(true);
            headerRow.AddChild(saveCloseBtn);
        }

        _groupsContainer.AddChild(headerRow);

        Label tapHint = new Label { Text = "1. Tap a slot box to select it (Front-1, Front-2, Back-1, Back-2):" };
        tapHint.AddThemeFontSizeOverride("font_size", 11);
        tapHint.AddThemeColorOverride("font_color", new Color(0.78f, 0.88f, 0.98f, 1.0f));
        _groupsContainer.AddChild(tapHint);

        HBoxContainer slotsRow = new HBoxContainer();
        slotsRow.AddThemeConstantOverride("separation", 8);
        for (int i = 0; i < 4; i++)
        {
            int index = i;
            slotsRow.AddChild(CreateEditorSlotBox(index));
        }
        _groupsContainer.AddChild(slotsRow);

        // The clamp keeps the label lookup inside the four slot names.
        string activeSlotName = SlotOrderLabels[Math.Clamp(_activeEditorSlotIndex, 0, 3)];
        Label pickHint = new Label { Text = $"2. Pick from Owned Starwardens for [{activeSlotName}]:" };
        pickHint.AddThemeFontSizeOverride("font_size", 11);
        pickHint.AddThemeColorOverride("font_color", new Color(0.78f, 0.88f, 0.98f, 1.0f));
        _groupsContainer.AddChild(pickHint);

        ScrollContainer heroListScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _groupsContainer.AddChild(heroListScroll);

        GridContainer heroGrid = new GridContainer
        {
            Columns = 3,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        heroGrid.AddThemeConstantOverride("h_separation", 8);
        heroGrid.AddThemeConstantOverride("v_separation", 8);
        heroListScroll.AddChild(heroGrid);

        // A missing HeroState or roster counts as no owned heroes, which shows a hint instead of
        // picker cards.
        List<PlayerHeroDto> allOwned = HeroState.Instance?.CurrentRoster?.OwnedHeroes ?? new List<PlayerHeroDto>();
        if (allOwned.Count == 0)
        {
            Label empty = new Label
            {
                Text = "You do not own any Starwardens yet. Summon or unlock Starwardens first!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(640, 48)
            };
            empty.AddThemeFontSizeOverride("font_size", 11);
            heroGrid.AddChild(empty);
            return;
        }

        // Owned heroes without a known definition are left out and the rest are ordered by power,
        // highest first; the trailing ! only tells the compiler that nulls were already filtered.
        List<(PlayerHeroDto Owned, HeroDefinition Def)> ordered = allOwned
            .Select(o => (Owned: o, Def: GetHeroDef(o.Id)))
            .Where(x => x.Def != null)
            .OrderByDescending(x => CalculateHeroPower(x.Owned, x.Def!))
            .ToList()!;

        foreach ((PlayerHeroDto owned, HeroDefinition def) in ordered)
        {
            heroGrid.AddChild(CreateEditorHeroPickerCard(owned, def));
        }
    }

    /// <summary>
    /// Draws slot slotIdx of _editorSlots. The active slot gets a thicker yellow border and a ▶
    /// marker; other slots use the hero's rarity colour, or grey when empty.
    /// </summary>
    private Control CreateEditorSlotBox(int slotIdx)
    {
        string slotLabel = SlotOrderLabels[slotIdx];
        string heroId = slotIdx < _editorSlots.Count ? (_editorSlots[slotIdx] ?? "") : "";
        HeroDefinition? def = !string.IsNullOrEmpty(heroId) ? GetHeroDef(heroId) : null;
        PlayerHeroDto? owned = !string.IsNullOrEmpty(heroId) ? GetOwnedHero(heroId) : null;
        bool filled = def != null && owned != null;
        bool isActive = _activeEditorSlotIndex == slotIdx;

        PanelContainer panel = new PanelContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(158, 92)
        };
        StyleBoxFlat style = new StyleBoxFlat
        {
            BgColor = isActive ? new Color(0.14f, 0.18f, 0.26f, 0.98f) : new Color(0.07f, 0.09f, 0.14f, 0.95f),
            BorderWidthLeft = isActive ? 2 : 1,
            BorderWidthTop = isActive ? 2 : 1,
            BorderWidthRight = isActive ? 2 : 1,
            BorderWidthBottom = isActive ? 2 : 1,
            BorderColor = isActive ? new Color(1f, 0.88f, 0.35f, 1f) : (filled ? GetRarityColor(def!.Rarity) : new Color(0.3f, 0.35f, 0.42f, 1f)),
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6
        };
        style.ContentMarginLeft = 6;
        style.ContentMarginTop = 5;
        style.ContentMarginRight = 6;
        style.ContentMarginBottom = 5;
        panel.AddThemeStyleboxOverride("panel", style);

        VBoxContainer vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 3);
        panel.AddChild(vbox);

        HBoxContainer headerRow = new HBoxContainer();

        Label slotLbl = new Label
        {
            Text = isActive ? "▶ " + slotLabel : slotLabel,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        slotLbl.AddThemeFontSizeOverride("font_size", 10);
        slotLbl.AddThemeColorOverride("font_color", isActive ? new Color(1f, 0.92f, 0.45f, 1f) : new Color(0.7f, 0.8f, 0.92f, 1f));
        headerRow.AddChild(slotLbl);

        if (filled)
        {
            Button clearBtn = new Button { Text = "✕", CustomMinimumSize = new Vector2(22, 20) };
            clearBtn.TooltipText = "Remove Starwarden from " + slotLabel;
            clearBtn.AddThemeFontSizeOverride("font_size", 9);
            // Clearing also makes this slot the active one, so the next picked hero lands in it.
            clearBtn.Pressed += () =>
            {
                _editorSlots[slotIdx] = "";
                _activeEditorSlotIndex = slotIdx;
                RebuildGroupsView();
            };
            headerRow.AddChild(clearBtn);
        }

        vbox.AddChild(headerRow);

        HBoxContainer itemRow = new HBoxContainer();
        itemRow.AddThemeConstantOverride("separation", 6);

        Control mini = filled
            ? StarwardenArtLoader.CreateFramedPortrait(heroId, StarwardenArtType.Bust, new Vector2(32, 40), def!.Rarity, def.Class)
            : StarwardenArtLoader.CreateFramedPortrait("", StarwardenArtType.Icon, new Vector2(32, 40), HeroRarity.Iron, HeroClass.Vanguard, dimmed: true, customFallbackGlyph: "+");
        itemRow.AddChild(mini);

        VBoxContainer col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 1);

        Label nameLbl = new Label
        {
            Text = filled ? HeroDefinitionLoader.GetHeroDisplayName(heroId) : "(Empty)",
            ClipText = true
        };
        nameLbl.AddThemeFontSizeOverride("font_size", 11);
        nameLbl.AddThemeColorOverride("font_color", filled ? GetRarityColor(def!.Rarity) : new Color(0.52f, 0.55f, 0.6f, 1f));
        col.AddChild(nameLbl);

        Label subLbl = new Label
        {
            Text = filled ? $"Lv.{owned!.Level} ★{owned.Stars} · Pwr {CalculateHeroPower(owned, def!):N0}" : "Tap below to select",
            ClipText = true
        };
        subLbl.AddThemeFontSizeOverride("font_size", 9);
        subLbl.AddThemeColorOverride("font_color", new Color(0.78f, 0.82f, 0.88f, 1f));
        col.AddChild(subLbl);

        itemRow.AddChild(col);
        vbox.AddChild(itemRow);

        Button selectBtn = new Button
        {
            Text = isActive ? "Selected Slot" : "Select " + slotLabel,
            CustomMinimumSize = new Vector2(0, 22),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        selectBtn.AddThemeFontSizeOverride("font_size", 10);
        // Selecting only changes the target slot; the rebuild redraws the picker cards with
        // Assign, Move or Remove for that slot.
        selectBtn.Pressed += () =>
        {
            _activeEditorSlotIndex = slotIdx;
            RebuildGroupsView();
        };
        vbox.AddChild(selectBtn);

        return panel;
    }

    /// <summary>
    /// Picker card for one owned hero. Its button depends on where the hero sits in _editorSlots
    /// relative to the active slot: Remove if already there, Move if in another slot, otherwise
    /// Assign.
    /// </summary>
    private Control CreateEditorHeroPickerCard(PlayerHeroDto owned, HeroDefinition def)
    {
        // Case-insensitive match; -1 when the hero is in no slot, which leaves both flags below
        // false.
        int currentSlotIndex = _editorSlots.FindIndex(s => string.Equals(s, owned.Id, StringComparison.OrdinalIgnoreCase));
        bool inThisSlot = (currentSlotIndex == _activeEditorSlotIndex);
        bool inOtherSlot = (currentSlotIndex >= 0 && currentSlotIndex != _activeEditorSlotIndex);
        // Marching only changes this card's label text and colour; the action button still assigns
        // the hero.
        bool onMarch = owned.AssignmentState == HeroAssignmentState.Marching;
        long power = CalculateHeroPower(owned, def);

        PanelContainer card = new PanelContainer
        {
            ClipContents = true,
            CustomMinimumSize = new Vector2(222, 86),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        StyleBoxFlat style = new StyleBoxFlat
        {
            BgColor = inThisSlot ? new Color(0.14f, 0.20f, 0.16f, 0.96f) : new Color(0.08f, 0.10f, 0.15f, 0.95f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            BorderColor = inThisSlot ? new Color(0.45f, 0.95f, 0.55f, 1f) : GetRarityColor(def.Rarity),
            CornerRadiusTopLeft = 5,
            CornerRadiusTopRight = 5,
            CornerRadiusBottomLeft = 5,
            CornerRadiusBottomRight = 5
        };
        style.ContentMarginLeft = 6;
        style.ContentMarginTop = 5;
        style.ContentMarginRight = 6;
        style.ContentMarginBottom = 5;
        card.AddThemeStyleboxOverride("panel", style);

        VBoxContainer vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 3);
        card.AddChild(vbox);

        HBoxContainer mainRow = new HBoxContainer();
        mainRow.AddThemeConstantOverride("separation", 6);

        Control portrait = StarwardenArtLoader.CreateFramedPortrait(owned.Id, StarwardenArtType.Bust, new Vector2(36, 44), def.Rarity, def.Class);
        mainRow.AddChild(portrait);

        VBoxContainer col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 1);

        Label nameLbl = new Label
        {
            Text = HeroDefinitionLoader.GetHeroDisplayName(owned.Id),
            ClipText = true
        };
        nameLbl.AddThemeFontSizeOverride("font_size", 11);
        nameLbl.AddThemeColorOverride("font_color", GetRarityColor(def.Rarity));
        col.AddChild(nameLbl);

        Label lvLbl = new Label
        {
            Text = $"Lv.{owned.Level}  ★{owned.Stars}  ·  {def.Class}",
            ClipText = true
        };
        lvLbl.AddThemeFontSizeOverride("font_size", 9);
        lvLbl.AddThemeColorOverride("font_color", new Color(0.82f, 0.86f, 0.92f, 1f));
        col.AddChild(lvLbl);

        string powerLine = $"Power: {power:N0}";
        // In the label, "On march" takes precedence over slot membership.
        string assignmentLine = onMarch ? " · On march" : inThisSlot ? " · In " + SlotOrderLabels[_activeEditorSlotIndex] : (inOtherSlot ? " · In " + SlotOrderLabels[currentSlotIndex] : "");
        Label pwrLbl = new Label
        {
            Text = powerLine + assignmentLine,
            ClipText = true
        };
        pwrLbl.AddThemeFontSizeOverride("font_size", 9);
        pwrLbl.AddThemeColorOverride("font_color", onMarch ? new Color(1.0f, 0.72f, 0.35f, 1f) : new Color(0.72f, 0.88f, 1.0f, 1f));
        col.AddChild(pwrLbl);

        mainRow.AddChild(col);
        vbox.AddChild(mainRow);

        string slotName = SlotOrderLabels[Math.Clamp(_activeEditorSlotIndex, 0, 3)];
        string actionLabel;
        if (inThisSlot) actionLabel = "Remove from " + slotName;
        else if (inOtherSlot) actionLabel = "Move to " + slotName;
        else actionLabel = "Assign to " + slotName;

        Button actionBtn = new Button
        {
            Text = actionLabel,
            CustomMinimumSize = new Vector2(0, 22),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        actionBtn.AddThemeFontSizeOverride("font_size", 10);
        // The handler uses flags computed when the card was built; every press ends in a rebuild,
        // so they match the current slots.
        actionBtn.Pressed += () =>
        {
            if (inThisSlot)
            {
                _editorSlots[_activeEditorSlotIndex] = "";
                _statusLabel.Text = $"Removed {HeroDefinitionLoader.GetHeroDisplayName(owned.Id)} from {slotName}.";
            }
            else
            {
                // Every slot holding this hero is cleared before it is placed, so a hero is in at
                // most one slot. Example: slots [A, "", "", ""] with slot 1 active; picking A
                // gives ["", A, "", ""] and the active slot moves to 0, the first empty one.
                for (int i = 0; i < 4; i++)
                {
                    if (string.Equals(_editorSlots[i], owned.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        _editorSlots[i] = "";
                    }
                }
                _editorSlots[_activeEditorSlotIndex] = owned.Id;
                _statusLabel.Text = $"Assigned {HeroDefinitionLoader.GetHeroDisplayName(owned.Id)} to {slotName}.";

                // When all four slots are filled, the active slot stays where it is.
                int nextEmpty = _editorSlots.FindIndex(s => string.IsNullOrEmpty(s));
                if (nextEmpty >= 0)
                {
                    _activeEditorSlotIndex = nextEmpty;
                }
            }
            RebuildGroupsView();
        };
        vbox.AddChild(actionBtn);

        return card;
    }

    /// <summary>
    /// Creates a group named "Group N" with four empty slots, where N starts at the group count
    /// plus one and steps past names already used (case-insensitive). Example: with "Group 1" and
    /// "Group 3", N starts at 3, which is taken, so the name is "Group 4". On success, the returned
    /// group opens in the editor and OnGroupsUpdated fires with its id.
    /// </summary>
    private async Task OnCreateNewGroupAsync()
    {
        if (_requestInFlight) return;
        if (_groups.Count >= _maxGroups)
        {
            _statusLabel.Text = $"Max {_maxGroups} groups at Castle Lv {_castleLevel}";
            return;
        }
        _requestInFlight = true;
        _statusLabel.Text = "Creating new Starwarden group...";
        try
        {
            int newIdx = _groups.Count + 1;
            HashSet<string> existingNames = new HashSet<string>(_groups.Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
            while (existingNames.Contains($"Group {newIdx}"))
            {
                newIdx++;
            }
            string newName = $"Group {newIdx}";
            StarwardenGroupActionResponse res = await NetworkClient.Instance.CreateStarwardenGroupAsync(
                newName, new List<string> { "", "", "", "" });

            if (res.Success)
            {
                if (res.Presets != null)
                {
                    ApplyPresetsDto(res.Presets);
                }
                else
                {
                    await RefreshGroupsFromServerAsync();
                }

                _statusLabel.Text = res.Message;
                if (res.Group != null)
                {
                    LastSavedOrCreatedGroupId = res.Group.Id;
                    OnGroupsUpdated?.Invoke(LastSavedOrCreatedGroupId);
                    OpenGroupEditor(res.Group);
                }
            }
            else
            {
                _statusLabel.Text = res.Message;
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Error: " + ex.Message;
        }
        finally
        {
            // The rebuild after clearing the flag redraws the editor if one was opened above,
            // since _editingGroupId stays set.
            _requestInFlight = false;
            RebuildGroupsView();
        }
    }

    /// <summary>
    /// Sends the four working slot ids along with the current name. On success the editor closes
    /// and OnGroupsUpdated fires; on failure the editor stays open and shows the server message.
    /// With closeIfStacked, the panel also closes, but only when opened from the camp modal.
    /// </summary>
    private async Task SaveEditingGroupAsync(bool closeIfStacked = false)
    {
        if (_editingGroupId == null || _requestInFlight) return;
        _requestInFlight = true;
        // Copied before the await so the id is still available after _editingGroupId is cleared on
        // success.
        int groupId = _editingGroupId.Value;
        bool shouldCloseAfterSave = false;
        _statusLabel.Text = $"Saving '{_editingGroupName}'...";
        try
        {
            StarwardenGroupActionResponse res = await NetworkClient.Instance.UpdateStarwardenGroupSlotsAsync(groupId, _editorSlots, _editingGroupName);
            if (res.Success)
            {
                if (res.Presets != null)
                {
                    ApplyPresetsDto(res.Presets);
                }
                // Leaving edit mode before the finally rebuild returns the view to the group list.
                _editingGroupId = null;
                LastSavedOrCreatedGroupId = groupId;
                _statusLabel.Text = res.Message;
                OnGroupsUpdated?.Invoke(LastSavedOrCreatedGroupId);

                if (closeIfStacked && _openedFromCampModal)
                {
                    shouldCloseAfterSave = true;
                }
            }
            else
            {
                _statusLabel.Text = res.Message;
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Save error: " + ex.Message;
        }
        finally
        {
            _requestInFlight = false;
            RebuildGroupsView();
        }

        // Closing runs after finally has cleared _requestInFlight, and _editingGroupId is already
        // null, so ClosePanelAsync does not save again.
        if (shouldCloseAfterSave)
        {
            await ClosePanelAsync();
        }
    }

    /// <summary>
    /// A dialog with a LineEdit set to the current name, limited to 40 characters, focused and
    /// fully selected so typing replaces it.
    /// </summary>
    private void PromptRenameGroup(StarwardenGroupDto grp)
    {
        ConfirmationDialog dlg = new ConfirmationDialog();
        dlg.Title = "Rename Starwarden Group";
        dlg.MinSize = new Vector2I(360, 130);

        LineEdit input = new LineEdit
        {
            Text = grp.Name,
            MaxLength = 40,
            PlaceholderText = "Enter group name...",
            CustomMinimumSize = new Vector2(300, 32)
        };
        dlg.AddChild(input);

        AddChild(dlg);
        dlg.PopupCentered();
        input.GrabFocus();
        input.SelectAll();

        dlg.Confirmed += async () =>
        {
            // The text is read before the dialog is queued for freeing; a name that is blank after
            // trimming, or a request already running, ends the handler without a request.
            string name = input.Text.Trim();
            dlg.QueueFree();
            if (string.IsNullOrEmpty(name) || _requestInFlight) return;

            _requestInFlight = true;
            _statusLabel.Text = $"Renaming group to '{name}'...";
            try
            {
                StarwardenGroupActionResponse res = await NetworkClient.Instance.RenameStarwardenGroupAsync(grp.Id, name);
                // Cached groups and OnGroupsUpdated change only when the server succeeds and
                // returns presets; the status shows the server message either way.
                if (res.Success && res.Presets != null)
                {
                    ApplyPresetsDto(res.Presets);
                    LastSavedOrCreatedGroupId = grp.Id;
                    OnGroupsUpdated?.Invoke(LastSavedOrCreatedGroupId);
                }
                _statusLabel.Text = res.Message;
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Rename error: " + ex.Message;
            }
            finally
            {
                _requestInFlight = false;
                RebuildGroupsView();
            }
        };

        dlg.Canceled += () => dlg.QueueFree();
    }

    /// <summary>
    /// Asks for confirmation, then deletes the group on the server and reloads the cached presets
    /// from the response.
    /// </summary>
    private void PromptDeleteGroup(StarwardenGroupDto grp)
    {
        ConfirmationDialog dlg = new ConfirmationDialog();
        dlg.Title = "Delete Starwarden Group";
        dlg.DialogText = $"Are you sure you want to delete \"{grp.Name}\"?";
        dlg.MinSize = new Vector2I(360, 120);
        AddChild(dlg);
        dlg.PopupCentered();

        dlg.Confirmed += async () =>
        {
            // The dialog is freed before the request so it closes at once; the captured grp still
            // supplies the id and name.
            dlg.QueueFree();
            if (_requestInFlight) return;

            _requestInFlight = true;
            _statusLabel.Text = $"Deleting '{grp.Name}'...";
            try
            {
                StarwardenGroupActionResponse res = await NetworkClient.Instance.DeleteStarwardenGroupAsync(grp.Id);
                if (res.Success && res.Presets != null)
                {
                    ApplyPresetsDto(res.Presets);
                    // Clears the remembered id if it named the deleted group, so OnModalClosed
                    // does not report a removed group.
                    if (LastSavedOrCreatedGroupId == grp.Id) LastSavedOrCreatedGroupId = null;
                    OnGroupsUpdated?.Invoke(LastSavedOrCreatedGroupId);
                }
                _statusLabel.Text = res.Message;
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Delete error: " + ex.Message;
            }
            finally
            {
                _requestInFlight = false;
                RebuildGroupsView();
            }
        };

        dlg.Canceled += () => dlg.QueueFree();
    }

    /// <summary>
    /// Prefers HeroState's cached definitions (case-insensitive id match) and falls back to
    /// HeroDefinitionLoader when the cache is empty or lacks the id.
    /// </summary>
    private HeroDefinition? GetHeroDef(string heroId)
    {
        if (string.IsNullOrEmpty(heroId)) return null;
        IReadOnlyList<HeroDefinition>? defs = HeroState.Instance?.Definitions;
        if (defs != null && defs.Count > 0)
        {
            HeroDefinition? fromState = defs.FirstOrDefault(d => string.Equals(d.Id, heroId, StringComparison.OrdinalIgnoreCase));
            if (fromState != null) return fromState;
        }
        return HeroDefinitionLoader.GetHero(heroId);
    }

    /// <summary>
    /// Returns null for an empty id or when HeroState, its roster or its owned list is absent.
    /// </summary>
    private PlayerHeroDto? GetOwnedHero(string heroId)
    {
        if (string.IsNullOrEmpty(heroId)) return null;
        HeroRosterDto? roster = HeroState.Instance?.CurrentRoster;
        if (roster == null) return null;
        List<PlayerHeroDto>? owned = roster.OwnedHeroes;
        if (owned == null) return null;
        return owned.FirstOrDefault(h => string.Equals(h.Id, heroId, StringComparison.OrdinalIgnoreCase));
    }

    private long CalculateHeroPower(PlayerHeroDto owned, HeroDefinition def)
    {
        return HeroStatCalculator.CalculatePower(owned.Stats, owned.Level, owned.Stars, def.Rarity);
    }

    /// <summary>
    /// Skips empty ids and any id without both an owned entry and a definition. Example: [A with
    /// power 800, "", unowned B, C with power 450] totals 1250.
    /// </summary>
    private long CalculateGroupPower(IReadOnlyList<string>? heroIds)
    {
        if (heroIds == null) return 0;
        long total = 0;
        foreach (string? id in heroIds)
        {
            if (string.IsNullOrEmpty(id)) continue;
            PlayerHeroDto? owned = GetOwnedHero(id);
            HeroDefinition? def = GetHeroDef(id);
            if (owned != null && def != null)
            {
                total += CalculateHeroPower(owned, def);
            }
        }
        return total;
    }

    /// <summary>
    /// Maps known server error codes to readable messages; any other code shows the server message,
    /// or the code itself when that message is empty.
    /// </summary>
    private string FriendlyError(string? code, string? fallback)
    {
        return code switch
        {
            "NOT_OWNED" => "You do not own this Starwarden.",
            "AT_LEVEL_CAP" => "Hero is at current level cap.",
            "INSUFFICIENT_ITEMS" => "Not enough tomes or shards.",
            "INSUFFICIENT_GOLD" => "Not enough gold (diamonds).",
            "NOT_AT_CAP_FOR_ASCEND" => "Must reach level cap before ascend.",
            "MAX_STARS" => "At max stars for this rarity.",
            "SKILL_LOCKED" => "Skill not unlocked or locked.",
            "SKILL_MAX" => "Skill already at max level.",
            "HERO_MARCHING" => "Hero is currently marching.",
            _ => string.IsNullOrEmpty(fallback) ? code! : fallback
        };
    }
}
