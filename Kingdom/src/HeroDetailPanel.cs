/*
 * Shows one hero's details in a centered Godot panel: stats, leveling with tomes, ascension, skill
 * upgrades, shard unlocking and shard distillation. OpenFor records the hero id, refreshes the
 * roster and definitions from the server into HeroState, then calls RebuildUI, which clears the
 * five tab pages and rebuilds them from HeroState. The tome and distill selections live in fields,
 * so they survive the many rebuilds. Every mutation handler shares the _inFlight flag, calls the
 * server, refetches the roster on success, shows a status message and rebuilds in a finally block,
 * so the buttons come back enabled even after an exception.
 */
using Godot;
using Kingdom.Shared.Heroes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class HeroDetailPanel : Panel
{
    // ── UI nodes ──
    private Label _statsLabel;
    private Label _voidbaneLabel;
    private Label _expLabel;
    private Label _assignmentLabel;
    private Label _ascendCost;
    private Label _statusLabel;
    private ProgressBar _expBar;
    private Button _levelUpBtn;
    private Button _ascendBtn;
    private Button _distillBtn;
    private Button _closeBtn;
    private Button _backToRosterBtn;

    // Tome selection controls
    private Button _minorMinus;
    private Button _minorPlus;
    private Button _majorMinus;
    private Button _majorPlus;
    private Button _grandMinus;
    private Button _grandPlus;
    private Label _minorLbl;
    private Label _majorLbl;
    private Label _grandLbl;
    private SpinBox _distillCount;

    private VBoxContainer _skillsList;
    /// <summary>
    /// Definition id of the hero on display, set by OpenFor. RebuildUI and every server call use
    /// it, and it is matched against definitions and owned heroes without regard to case.
    /// </summary>
    private string _currentHeroId;

    /// <summary>
    /// Tome counts chosen for the next level-up. OpenFor resets them to zero, BuildLevelUpTab
    /// clamps them to the owned counts on each rebuild, and a successful level-up sets them back to
    /// zero.
    /// </summary>
    private int _tomeMinor = 0;
    private int _tomeMajor = 0;
    private int _tomeGrand = 0;
    /// <summary>
    /// Shard count chosen for distillation. BuildAdvancedTab keeps it between 1 and the owned shard
    /// count, with a floor of 1 even when no shards are owned.
    /// </summary>
    private int _selectedDistillCount = 1;
    /// <summary>
    /// True while a server request is pending. Each mutation handler returns at once when it is
    /// set, and the tab builders disable or relabel their action buttons from it. The finally
    /// blocks clear it before they rebuild.
    /// </summary>
    private bool _inFlight;

    /// <summary>
    /// The owned hero record from the current roster, or null when the player does not own the
    /// hero. Null switches RebuildUI to the unowned preview and changes the defaults that several
    /// helpers return.
    /// </summary>
    private PlayerHeroDto _current;
    /// <summary>
    /// Static definition of the hero, taken from HeroState first and then from
    /// HeroDefinitionLoader. Every tab builder needs it non-null, and RebuildUI stops before
    /// building anything when it cannot be resolved.
    /// </summary>
    private HeroDefinition _def;

    // ── Tabs ──
    private TabContainer _tabContainer;
    private VBoxContainer _overviewTab;
    private VBoxContainer _levelTab;
    private VBoxContainer _ascendTab;
    private VBoxContainer _skillsTab;
    private VBoxContainer _advancedTab;

    public override void _Ready()
    {
        // Clips child drawing to the panel's rect so that wide portraits or long rows cannot paint
        // outside the centered frame.
        ClipContents = true;
        // GetNode needs every one of these paths to exist in the scene. _statusLabel in particular
        // must be fetched before SetupTabs runs, because SetupTabs uses its index to place the tab
        // container.
        _statsLabel = GetNode<Label>("VBox/StatsScroll/StatsVBox/StatsLabel");
        _voidbaneLabel = GetNode<Label>("VBox/StatsScroll/StatsVBox/VoidbaneLabel");
        _expBar = GetNode<ProgressBar>("VBox/StatsScroll/StatsVBox/ExpBar");
        _expLabel = GetNode<Label>("VBox/StatsScroll/StatsVBox/ExpLabel");
        _assignmentLabel = GetNode<Label>("VBox/StatsScroll/StatsVBox/AssignmentLabel");
        _ascendCost = GetNode<Label>("VBox/StatsScroll/StatsVBox/AscendBox/AscendCost");
        _statusLabel = GetNode<Label>("VBox/StatusLabel");

        _levelUpBtn = GetNode<Button>("VBox/StatsScroll/StatsVBox/LevelUpBox/LevelUpBtn");
        _ascendBtn = GetNode<Button>("VBox/StatsScroll/StatsVBox/AscendBox/AscendBtn");
        _distillBtn = GetNode<Button>("VBox/StatsScroll/StatsVBox/DistillBox/DistillBtn");
        _closeBtn = GetNode<Button>("VBox/TopBar/CloseBtn");

        _minorMinus = GetNode<Button>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/MinorBox/MinorBtns/MinorMinus");
        _minorPlus = GetNode<Button>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/MinorBox/MinorBtns/MinorPlus");
        _majorMinus = GetNode<Button>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/MajorBox/MajorBtns/MajorMinus");
        _majorPlus = GetNode<Button>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/MajorBox/MajorBtns/MajorPlus");
        _grandMinus = GetNode<Button>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/GrandBox/GrandBtns/GrandMinus");
        _grandPlus = GetNode<Button>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/GrandBox/GrandBtns/GrandPlus");
        _minorLbl = GetNode<Label>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/MinorBox/MinorLbl");
        _majorLbl = GetNode<Label>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/MajorBox/MajorLbl");
        _grandLbl = GetNode<Label>("VBox/StatsScroll/StatsVBox/LevelUpBox/TomeHBox/GrandBox/GrandLbl");
        _distillCount = GetNode<SpinBox>("VBox/StatsScroll/StatsVBox/DistillBox/DistillCount");

        _skillsList = GetNode<VBoxContainer>("VBox/StatsScroll/StatsVBox/SkillsList");

        // Builds the top bar before the close handler is attached. SetupTopBar only inserts its
        // own children at indexes 0 and 1, so the existing CloseBtn keeps working.
        SetupTopBar();

        _closeBtn.Pressed += () =>
        {
            Visible = false;
            // Closing frees the full-size art cache, since the header portrait is loaded as Full
            // art while the panel is visible.
            StarwardenArtLoader.ReleaseFullArtCache();
        };
        // Must run after _statusLabel is assigned so that the tab container lands above the status
        // line.
        SetupTabs();

        var viewport = GetViewport();
        if (viewport != null)
        {
            // Recomputes the panel size whenever the window resizes, so the panel stays centered
            // and fits the viewport.
            viewport.SizeChanged += UpdateResponsiveBounds;
        }
        UpdateResponsiveBounds();

        // The panel starts hidden and only appears through OpenFor.
        Visible = false;
    }

    private void SetupTopBar()
    {
        // The top bar is optional. Without it there is no back button and no title, and the close
        // button fetched in _Ready is the only way out.
        var topBar = GetNodeOrNull<HBoxContainer>("VBox/TopBar");
        if (topBar == null)
        {
            return;
        }
        topBar.AddThemeConstantOverride("separation", 8);

        _backToRosterBtn = new Button { Text = "← Roster" };
        _backToRosterBtn.CustomMinimumSize = new Vector2(88, 28);
        _backToRosterBtn.Pressed += () =>
        {
            Visible = false;
            StarwardenArtLoader.ReleaseFullArtCache();
            // Finds the game manager through its singleton, or failing that through a root child
            // named Main. It is only used when no sibling RosterPanel exists.
            var game = GameLoopManager.Instance ?? GetTree()?.Root?.GetNodeOrNull<Node>("Main") as GameLoopManager;
            var root = GetParent();
            // Prefers a RosterPanel that is a sibling of this panel. Otherwise it asks the game
            // manager by method name through Call to open the roster, and does nothing if neither
            // one is found.
            var rosterPanel = root?.GetNodeOrNull<RosterPanel>("RosterPanel");
            if (rosterPanel != null)
                rosterPanel.Open();
            else
                game?.Call("OpenStarwardensRoster");
        };
        topBar.AddChild(_backToRosterBtn);
        // Moves the back button to the far left, before the scene's own top bar children.
        topBar.MoveChild(_backToRosterBtn, 0);

        var titleLabel = new Label
        {
            Text = "⭐ STARWARDEN DETAILS",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 15);
        titleLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.92f, 0.75f));
        topBar.AddChild(titleLabel);
        // Places the title at index 1, between the back button and the scene-defined controls. Its
        // ExpandFill pushes those controls to the right.
        topBar.MoveChild(titleLabel, 1);
    }

    public void UpdateResponsiveBounds()
    {
        // Before the node enters the tree GetViewport is not usable, so sizing is deferred.
        // OpenFor calls this method again before showing the panel.
        if (!IsInsideTree())
        {
            return;
        }

        Vector2 visible = GetViewport().GetVisibleRect().Size;
        // A zero or negative visible size is replaced with 1280x720. That fallback yields a panel
        // of about 716.8 by 561.6.
        if (visible.X <= 0 || visible.Y <= 0)
        {
            visible = new Vector2(1280, 720);
        }

        // Width is 56% of the viewport clamped to 640–780 and never wider than the viewport less a
        // 24 px margin. For example, at 1920 the 1075.2 clamps to 780. At 800 the 448 rises to
        // 640, which is still under 776.
        float targetWidth = Mathf.Min(visible.X - 24f, Mathf.Clamp(visible.X * 0.56f, 640f, 780f));
        // Height follows the same scheme with 78% clamped to 520–660. At 1080 the 842.4 clamps to
        // 660, and at 600 the 468 rises to 520, which is under 576.
        float targetHeight = Mathf.Min(visible.Y - 24f, Mathf.Clamp(visible.Y * 0.78f, 520f, 660f));

        // The final floors of 320 by 420 win over the margin rule, so on very small windows the
        // panel can be larger than the viewport.
        targetWidth = Mathf.Max(320f, targetWidth);
        targetHeight = Mathf.Max(420f, targetHeight);

        // Anchors all four edges at the center and then sets symmetric offsets of half the target
        // size, so the panel stays centered at exactly the target size.
        SetAnchorsPreset(Control.LayoutPreset.Center, keepOffsets: false);
        OffsetLeft = -targetWidth * 0.5f;
        OffsetRight = targetWidth * 0.5f;
        OffsetTop = -targetHeight * 0.5f;
        OffsetBottom = targetHeight * 0.5f;
    }

    /// <summary>Creates a vertically scrollable VBox tab container page.</summary>
    private VBoxContainer CreateScrollableTab(string tabTitle, int tabIndex)
    {
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };

        var vbox = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        vbox.AddThemeConstantOverride("separation", 6);

        scroll.AddChild(vbox);
        _tabContainer.AddChild(scroll);
        // The title is set by index, so tabIndex must equal the position of this scroll among the
        // container's children. SetupTabs keeps this true by creating the pages in order starting
        // at 0.
        _tabContainer.SetTabTitle(tabIndex, tabTitle);

        return vbox;
    }

    /// <summary>Sets up the TabContainer with Overview, Level Up, Ascend, Skills, and Distill tabs.</summary>
    private void SetupTabs()
    {
        // Hide the original embedded stats scroll; the tabs replace it.
        var originalScroll = GetNodeOrNull<ScrollContainer>("VBox/StatsScroll");
        // The scene's own stats subtree is hidden rather than freed. Its nodes, fetched in _Ready,
        // stay valid, but they no longer show anything.
        if (originalScroll != null) originalScroll.Visible = false;

        var vbox = GetNode<VBoxContainer>("VBox");

        // Create TabContainer
        _tabContainer = new TabContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        vbox.AddChild(_tabContainer);
        if (_statusLabel != null)
        {
            // Moving the tab container to the status label's current index pushes the status label
            // below it, so messages appear under the tabs.
            vbox.MoveChild(_tabContainer, _statusLabel.GetIndex());
        }

        // The creation order fixes the tab order and indexes. The Distill page is kept in the
        // _advancedTab field.
        _overviewTab = CreateScrollableTab("Overview", 0);
        _levelTab = CreateScrollableTab("Level Up", 1);
        _ascendTab = CreateScrollableTab("Ascend", 2);
        _skillsTab = CreateScrollableTab("Skills", 3);
        _advancedTab = CreateScrollableTab("Distill", 4);
    }

    // ── Public entry point ──

    public async void OpenFor(string heroDefId)
    {
        // Resets the tome and distill selections for each open, so picks made for another hero do
        // not carry over.
        _currentHeroId = heroDefId;
        _tomeMinor = _tomeMajor = _tomeGrand = 0;
        _selectedDistillCount = 1;
        // Resizes and shows the panel before the network wait, so the panel appears right away
        // with the refreshing message.
        UpdateResponsiveBounds();
        Visible = true;

        // This async void method has no caller that awaits it. The rebuild runs once the refresh
        // completes, and any exception from the refresh is not caught here.
        await RefreshDataAsync();
        RebuildUI();
    }

    private async Task RefreshDataAsync()
    {
        // Without HeroState there is nowhere to store data. RebuildUI returns early in the same
        // case.
        if (HeroState.Instance == null) return;
        _statusLabel.Text = "Refreshing from server...";

        // A null roster result keeps whatever roster HeroState already holds, so the panel can
        // still show cached data.
        var roster = await NetworkClient.Instance.GetHeroRosterAsync();
        if (roster != null)
        {
            HeroState.Instance.UpdateRoster(roster);
        }

        // Definitions are fetched only when none are cached. The first element of the returned
        // tuple holds the definition list.
        if (HeroState.Instance.Definitions.Count == 0)
        {
            var page = await NetworkClient.Instance.GetHeroDefinitionsAsync();
            HeroState.Instance.UpdateDefinitions(page.Item1, null);
        }

        _statusLabel.Text = "";
    }

    // ── Main rebuild ──

    private void RebuildUI()
    {
        // Does nothing if no hero was opened. The previous contents stay in place.
        if (HeroState.Instance == null || string.IsNullOrEmpty(_currentHeroId)) return;

        // The definition comes from the server-provided list, matched without regard to case, and
        // falls back to the locally loaded HeroDefinitionLoader data.
        _def = HeroState.Instance.Definitions.FirstOrDefault(d =>
                   d.Id.Equals(_currentHeroId, StringComparison.OrdinalIgnoreCase))
               ?? HeroDefinitionLoader.GetHero(_currentHeroId);

        // A null OwnedHeroes list, or no matching id, leaves _current null, which marks the hero
        // as unowned for every builder below.
        _current = HeroState.Instance.CurrentRoster.OwnedHeroes?.FirstOrDefault(h =>
            h.Id.Equals(_currentHeroId, StringComparison.OrdinalIgnoreCase));

        // Returns before clearing, so an unknown id leaves the previous tab contents visible along
        // with this message.
        if (_def == null)
        {
            _statusLabel.Text = "Unknown hero definition.";
            return;
        }

        // Clear all tabs
        foreach (Node child in _overviewTab.GetChildren()) child.QueueFree();
        foreach (Node child in _levelTab.GetChildren()) child.QueueFree();
        foreach (Node child in _ascendTab.GetChildren()) child.QueueFree();
        foreach (Node child in _skillsTab.GetChildren()) child.QueueFree();
        foreach (Node child in _advancedTab.GetChildren()) child.QueueFree();

        // The header is added to the Overview page first, so BuildOverviewTab or
        // BuildUnownedPreview append below it.
        BuildHeaderInfo();

        // Owned heroes get every working tab. Unowned heroes get a preview with an unlock path,
        // read-only skills and the Distill page, since shards can exist before the hero is
        // unlocked.
        if (_current != null)
        {
            BuildOverviewTab();
            BuildLevelUpTab();
            BuildAscendTab();
            BuildSkillsTab();
            BuildAdvancedTab();
        }
        else
        {
            BuildUnownedPreview();
        }
    }

    private void BuildHeaderInfo()
    {
        // Horizontal layout: portrait on left, info on right
        var headerHBox = new HBoxContainer();
        headerHBox.AddThemeConstantOverride("separation", 12);

        string displayName = HeroDefinitionLoader.GetHeroDisplayName(_def.Id);

        // Portrait frame
        var portraitWrap = StarwardenArtLoader.CreateFramedPortrait(
            _def.Id,
            Visible ? StarwardenArtType.Full : StarwardenArtType.Bust,
            new Vector2(120f, 180f),
            _def.Rarity,
            _def.Class,
            dimmed: _current == null,
            tooltipText: $"{displayName} ({_def.Rarity} · {_def.Class})",
            borderWidth: 6);
        headerHBox.AddChild(portraitWrap);

        var textVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        textVBox.AddThemeConstantOverride("separation", 2);

        // Hero name
        string title = HeroDefinitionLoader.GetHeroTitle(_def.Id);
        var nameLabel = new Label
        {
            Text = string.IsNullOrEmpty(title) ? displayName : displayName + " — " + title,
            TooltipText = $"{displayName} ({_def.NameKey})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        nameLabel.AddThemeFontSizeOverride("font_size", 14);
        nameLabel.AddThemeColorOverride("font_color", GetRarityColor(_def.Rarity));
        textVBox.AddChild(nameLabel);

        // Meta line
        string oath = (_current != null && _current.Oathbreak) ? "  ·  🔥 Oathbreak" : "";
        var metaLbl = new Label
        {
            Text = $"{_def.Rarity}  ·  {GetClassGlyph(_def.Class)} {_def.Class}  ·  Lv.{_current?.Level ?? 1}  ★{_current?.Stars ?? 0}  ·  Power: {GetCurrentPower()}{oath}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        metaLbl.AddThemeFontSizeOverride("font_size", 11);
        textVBox.AddChild(metaLbl);

        // Description
        string desc = HeroDefinitionLoader.GetHeroDescription(_def.Id);
        if (!string.IsNullOrEmpty(desc))
        {
            var descLbl = new Label
            {
                Text = desc,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            descLbl.AddThemeFontSizeOverride("font_size", 10);
            descLbl.AddThemeColorOverride("font_color", new Color(0.82f, 0.88f, 0.95f));
            textVBox.AddChild(descLbl);
        }

        headerHBox.AddChild(textVBox);
        _overviewTab.AddChild(headerHBox);

        _overviewTab.AddChild(new HSeparator());
    }

    private void BuildUnownedPreview()
    {
        // Null at any point in the chain, or no shard entry for this hero, counts as zero shards.
        var rosterShards = HeroState.Instance?.CurrentRoster?.ShardCounts?.GetValueOrDefault(_def.Id, 0) ?? 0;
        int shardNeed = ShardRules.GetUnlockShards(_def.Rarity);
        // Unlocking needs the shard count to reach the rarity's threshold. With 30 needed and 30
        // owned, the button appears.
        bool canUnlock = rosterShards >= shardNeed;

        var statusLbl = new Label
        {
            Text = canUnlock
                ? $"Ready to Unlock! ({rosterShards} / {shardNeed} shards)"
                : $"Unowned Starwarden — Collect {shardNeed} shards to unlock ({rosterShards} / {shardNeed})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        statusLbl.AddThemeFontSizeOverride("font_size", 11);
        statusLbl.AddThemeColorOverride("font_color", canUnlock ? new Color(0.55f, 0.95f, 0.65f) : new Color(0.85f, 0.8f, 0.65f));
        _overviewTab.AddChild(statusLbl);

        var progressBar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = shardNeed,
            Value = Math.Min(rosterShards, shardNeed),
            CustomMinimumSize = new Vector2(0, 16)
        };
        _overviewTab.AddChild(progressBar);

        // The unlock button exists only when enough shards are held. When the count falls short,
        // the progress bar and message are all that show.
        if (canUnlock)
        {
            var unlockBtn = new Button
            {
                Text = _inFlight ? "Unlocking..." : $"✨ Unlock ({shardNeed} Shards)",
                CustomMinimumSize = new Vector2(0, 32),
                Disabled = _inFlight
            };
            // The button is passed in so the handler can disable and relabel it at once, before
            // the rebuild replaces it.
            unlockBtn.Pressed += async () => await DoUnlockFromDetailAsync(unlockBtn);
            _overviewTab.AddChild(unlockBtn);
        }

        _overviewTab.AddChild(new HSeparator());

        var statsHeader = new Label { Text = "Base Stats (Level 1, ★0)" };
        statsHeader.AddThemeFontSizeOverride("font_size", 11);
        _overviewTab.AddChild(statsHeader);

        // Stats are computed at level 1 and 0 stars with the definition's base stats and rarity.
        // This matches the header's power estimate for unowned heroes.
        var baseStats = HeroStatCalculator.CalculateStats(_def.BaseStats, _def.Rarity, 1, 0);
        var statsGrid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        statsGrid.AddThemeConstantOverride("h_separation", 16);
        statsGrid.AddThemeConstantOverride("v_separation", 6);

        AddStatRow(statsGrid, "Might", baseStats.Might, "Physical damage output");
        AddStatRow(statsGrid, "Arcana", baseStats.Arcana, "Magic damage output");
        AddStatRow(statsGrid, "Guard", baseStats.Guard, "Defense against attacks");
        AddStatRow(statsGrid, "Vitality", baseStats.Vitality, "Health and survivability");
        AddStatRow(statsGrid, "Swiftness", baseStats.Swiftness, "Acts first in combat");
        AddStatRow(statsGrid, "Command", baseStats.Command, "More troops led in marches");
        // Voidbane comes straight from the definition because an unowned hero has no stars to
        // adjust it.
        AddStatRow(statsGrid, "Voidbane", _def.VoidbaneRating, "Bonus vs Dark Realm foes");
        _overviewTab.AddChild(statsGrid);

        _levelTab.AddChild(new Label { Text = "Unlock this Starwarden first to level up." });
        _ascendTab.AddChild(new Label { Text = "Unlock this Starwarden first to ascend." });

        BuildSkillsTabForUnowned();
        // The Distill page is built for unowned heroes too, so shards from duplicates can be
        // converted before the hero is unlocked.
        BuildAdvancedTab();
    }

    private async Task DoUnlockFromDetailAsync(Button btn)
    {
        // The same in-flight guard as the other mutation handlers, so a second click cannot send a
        // second unlock while the first is pending.
        if (_inFlight || string.IsNullOrEmpty(_currentHeroId)) return;
        _inFlight = true;
        btn.Disabled = true;
        btn.Text = "Unlocking...";
        _statusLabel.Text = "Sending unlock request...";

        try
        {
            var res = await NetworkClient.Instance.UnlockHeroAsync(_currentHeroId);
            if (res.Success)
            {
                // A successful unlock refetches the roster so that RebuildUI finds the new owned
                // record and switches from the preview to the owned tabs.
                var latestData = await NetworkClient.Instance.GetHeroRosterAsync();
                if (latestData != null)
                {
                    HeroState.Instance?.UpdateRoster(latestData);
                }
                // RebuildUI writes to the status label only when the definition is missing, so
                // this message survives the rebuild in finally.
                _statusLabel.Text = res.Message;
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
            _inFlight = false;
            // Rebuilding in finally restores the buttons with _inFlight cleared, whether the call
            // succeeded, failed or threw.
            RebuildUI();
        }
    }

    // ── Helpers ──

    private string GetCurrentPower()
    {
        // Returns the power as a string with group separators from the N0 format, such as
        // "12,345".
        if (_def == null) return "0";
        if (_current == null)
        {
            // Unowned heroes get the level 1, 0 star estimate built from base stats. Owned heroes
            // use the server-reported stats, level and stars.
            var ps = HeroStatCalculator.CalculateStats(_def.BaseStats, _def.Rarity, 1, 0);
            return HeroStatCalculator.CalculatePower(ps, 1, 0, _def.Rarity).ToString("N0");
        }
        return HeroStatCalculator.CalculatePower(_current.Stats, _current.Level, _current.Stars, _def.Rarity).ToString("N0");
    }

    /// <summary>
    /// Maps rarity to the name color in the header. Any value not listed falls back to white.
    /// </summary>
    private Color GetRarityColor(HeroRarity r) => r switch
    {
        HeroRarity.Iron => new Color(0.55f, 0.55f, 0.60f),
        HeroRarity.Bronze => new Color(0.40f, 0.65f, 0.45f),
        HeroRarity.Silver => new Color(0.55f, 0.75f, 0.95f),
        HeroRarity.Gold => new Color(0.75f, 0.55f, 0.90f),
        HeroRarity.Starforged => new Color(1.00f, 0.95f, 0.70f),
        _ => Colors.White
    };

    /// <summary>
    /// Emoji prefix shown before the class name on the meta line. Unlisted classes get a star.
    /// </summary>
    private string GetClassGlyph(HeroClass c) => c switch
    {
        HeroClass.Vanguard => "🛡️",
        HeroClass.Blade => "⚔️",
        HeroClass.Marksman => "🏹",
        HeroClass.Arcanist => "🔮",
        HeroClass.Mender => "✨",
        HeroClass.Artificer => "⚙️",
        _ => "★"
    };

    private int GetKeepLevel()
    {
        // Without a GameLoopManager the keep level is taken as 10. Any result below 1 is raised to
        // 1 before it feeds the level-cap rule.
        int lvl = GameLoopManager.Instance?.GetCastleLevel() ?? 10;
        return Math.Max(1, lvl);
    }

    private bool IsAtLevelCap()
    {
        // Unowned heroes are never at the cap.
        if (_current == null) return false;
        int cap = GetLevelCapForUI();
        return _current.Level >= cap;
    }

    private int GetLevelCapForUI()
    {
        // Unowned heroes get a fixed display cap of 20. Owned heroes get a cap that depends on
        // both the keep level and the star count.
        if (_current == null) return 20;
        return HeroLevelRules.GetLevelCap(GetKeepLevel(), _current.Stars);
    }

    private int GetEffectiveVoidbane()
    {
        if (_def == null) return 0;
        if (_current == null) return _def.VoidbaneRating;
        // A server value of zero or less means none was reported, so the rating is derived from
        // the definition's base rating and the current stars. A positive server value is used as
        // is.
        if (_current.VoidbaneRating <= 0)
        {
            return AscensionRules.GetEffectiveVoidbaneRating(_def.VoidbaneRating, _current.Stars);
        }
        return _current.VoidbaneRating;
    }

    // ── Tab builders ──

    private void BuildOverviewTab()
    {
        // EXP bar
        int capLevel = GetLevelCapForUI();
        // expToNext is the EXP needed for the next level. The level cap does not change it.
        int expToNext = HeroLevelRules.ExpToNext(_current.Level);
        var expInfo = new Label
        {
            Text = $"Level {_current.Level} / {capLevel}   ·   EXP: {_current.Exp:N0} / {expToNext:N0}"
        };
        expInfo.AddThemeFontSizeOverride("font_size", 11);
        _overviewTab.AddChild(expInfo);

        var expBarNode = new ProgressBar
        {
            MinValue = 0,
            MaxValue = Math.Max(1, expToNext),
            Value = Math.Min(_current.Exp, Math.Max(1, expToNext)),
            CustomMinimumSize = new Vector2(0, 14)
        };
        _overviewTab.AddChild(expBarNode);

        // Stat grid with tooltips
        var statsGrid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        statsGrid.AddThemeConstantOverride("h_separation", 16);
        statsGrid.AddThemeConstantOverride("v_separation", 6);

        // Owned heroes show server-computed stats, while Voidbane goes through
        // GetEffectiveVoidbane to cover a zero server value.
        AddStatRow(statsGrid, "Might", _current.Stats.Might, "Physical damage output");
        AddStatRow(statsGrid, "Arcana", _current.Stats.Arcana, "Magic damage output");
        AddStatRow(statsGrid, "Guard", _current.Stats.Guard, "Defense against attacks");
        AddStatRow(statsGrid, "Vitality", _current.Stats.Vitality, "Health and survivability");
        AddStatRow(statsGrid, "Swiftness", _current.Stats.Swiftness, "Acts first in combat");
        AddStatRow(statsGrid, "Command", _current.Stats.Command, "More troops led in marches");
        AddStatRow(statsGrid, "Voidbane", GetEffectiveVoidbane(), "Bonus vs Dark Realm foes");
        _overviewTab.AddChild(statsGrid);

        // Preferred troop types
        if (_def.PreferredTroopTypes != null && _def.PreferredTroopTypes.Count > 0)
        {
            var prefLbl = new Label
            {
                Text = "Preferred Troops: " + string.Join(", ", _def.PreferredTroopTypes),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            prefLbl.AddThemeFontSizeOverride("font_size", 10);
            prefLbl.AddThemeColorOverride("font_color", new Color(0.78f, 0.88f, 0.98f));
            _overviewTab.AddChild(prefLbl);
        }

        // Assignment status
        string assignStr = _current.AssignmentState == HeroAssignmentState.Marching
            ? "Assignment: ⚔️ Marching (currently on a campaign)"
            : _current.WallPostLayer.HasValue
                ? $"Assignment: 🛡️ Wall Post ({_current.WallPostLayer})"
                : "Assignment: ⛺ Idle (available for march or wall post)";

        var assignLbl = new Label
        {
            Text = assignStr,
            HorizontalAlignment = HorizontalAlignment.Left,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        assignLbl.AddThemeFontSizeOverride("font_size", 11);
        // Orange marks a marching hero, and green covers both wall post and idle.
        assignLbl.AddThemeColorOverride("font_color", _current.AssignmentState == HeroAssignmentState.Marching
            ? new Color(1.0f, 0.78f, 0.4f)
            : new Color(0.75f, 0.92f, 0.8f));
        _overviewTab.AddChild(assignLbl);
    }

    private void AddStatRow(GridContainer parent, string stat, int val, string tip)
    {
        // Each stat becomes one cell of the two-column grid, an icon followed by a colored "Name:
        // value" label with a tooltip.
        var hb = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };

        var iconLbl = new Label
        {
            Text = GetStatIcon(stat),
            CustomMinimumSize = new Vector2(22, 0)
        };
        iconLbl.AddThemeFontSizeOverride("font_size", 14);

        var valLbl = new Label { Text = $"{stat}:  {val:N0}" };
        valLbl.AddThemeFontSizeOverride("font_size", 13);

        // Colors are chosen by exact stat name, so a name not listed here keeps the theme's
        // default color.
        if (stat == "Might" || stat == "Arcana")
            valLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.85f, 0.60f));
        else if (stat == "Guard" || stat == "Vitality")
            valLbl.AddThemeColorOverride("font_color", new Color(0.60f, 0.95f, 0.70f));
        else if (stat == "Swiftness")
            valLbl.AddThemeColorOverride("font_color", new Color(0.90f, 0.95f, 0.60f));
        else if (stat == "Command")
            valLbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.50f));
        else if (stat == "Voidbane")
            valLbl.AddThemeColorOverride("font_color", new Color(0.70f, 0.60f, 0.90f));

        valLbl.TooltipText = tip;

        hb.AddChild(iconLbl);
        hb.AddChild(valLbl);
        parent.AddChild(hb);
    }

    /// <summary>
    /// Keys must match the stat names passed to AddStatRow. Any other name gets a bullet.
    /// </summary>
    private string GetStatIcon(string s) => s switch
    {
        "Might" => "⚔",
        "Arcana" => "🔮",
        "Guard" => "🛡",
        "Vitality" => "❤",
        "Swiftness" => "⚡",
        "Command" => "👑",
        "Voidbane" => "☠",
        _ => "•"
    };

    private void BuildLevelUpTab()
    {
        int level = _current.Level;
        int capLevel = GetLevelCapForUI();
        int toNext = HeroLevelRules.ExpToNext(level);
        int curExp = _current.Exp;
        // At or above the cap, the EXP text switches to a cap notice, and the apply and auto-fill
        // buttons are disabled.
        bool atCap = level >= capLevel;

        var expInfo = new Label
        {
            Text = atCap
                ? $"Level {level} / {capLevel} (At Current Level Cap)"
                : $"Level {level} / {capLevel}   ·   EXP to Lv.{level + 1}: {curExp:N0} / {toNext:N0}"
        };
        expInfo.AddThemeFontSizeOverride("font_size", 12);
        _levelTab.AddChild(expInfo);

        var expBar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = Math.Max(1, toNext),
            Value = Math.Min(curExp, Math.Max(1, toNext)),
            CustomMinimumSize = new Vector2(0, 16)
        };
        _levelTab.AddChild(expBar);

        // When HeroState is missing, an empty case-insensitive dictionary stands in, which makes
        // all owned tome counts zero.
        var items = HeroState.Instance?.CurrentRoster.ItemCounts
                    ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        int haveMinor = items.GetValueOrDefault("tome_minor", 0);
        int haveMajor = items.GetValueOrDefault("tome_major", 0);
        int haveGrand = items.GetValueOrDefault("tome_grand", 0);

        // Clamping here lowers a stale selection after tomes are spent or lost. Selecting 5 minor
        // tomes and then owning only 3 leaves 3 selected.
        _tomeMinor = Math.Clamp(_tomeMinor, 0, haveMinor);
        _tomeMajor = Math.Clamp(_tomeMajor, 0, haveMajor);
        _tomeGrand = Math.Clamp(_tomeGrand, 0, haveGrand);

        _levelTab.AddChild(BuildTomeSelectorRow(
            "📘 Minor Tome",
            HeroLevelRules.GetTomeExp("tome_minor"),
            haveMinor,
            _tomeMinor,
            val => { _tomeMinor = Math.Clamp(val, 0, haveMinor); RebuildUI(); }));

        _levelTab.AddChild(BuildTomeSelectorRow(
            "📙 Major Tome",
            HeroLevelRules.GetTomeExp("tome_major"),
            haveMajor,
            _tomeMajor,
            val => { _tomeMajor = Math.Clamp(val, 0, haveMajor); RebuildUI(); }));

        _levelTab.AddChild(BuildTomeSelectorRow(
            "📕 Grand Tome",
            HeroLevelRules.GetTomeExp("tome_grand"),
            haveGrand,
            _tomeGrand,
            val => { _tomeGrand = Math.Clamp(val, 0, haveGrand); RebuildUI(); }));

        // Combined EXP of the selected tomes. The apply button stays disabled while this is zero.
        int selectedExp = HeroLevelRules.CalculateTotalTomeExp(_tomeMinor, _tomeMajor, _tomeGrand);

        var selectLbl = new Label
        {
            Text = $"Selected Tomes: Minor x{_tomeMinor}, Major x{_tomeMajor}, Grand x{_tomeGrand}  (+{selectedExp:N0} EXP)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        selectLbl.AddThemeFontSizeOverride("font_size", 11);
        selectLbl.AddThemeColorOverride("font_color", selectedExp > 0 ? new Color(1.0f, 0.92f, 0.55f) : new Color(0.7f, 0.75f, 0.82f));
        _levelTab.AddChild(selectLbl);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 8);

        var clearBtn = new Button { Text = "Clear" };
        clearBtn.CustomMinimumSize = new Vector2(80, 28);
        // Clear is disabled when nothing is selected or a request is pending.
        clearBtn.Disabled = _inFlight || (_tomeMinor + _tomeMajor + _tomeGrand) == 0;
        clearBtn.Pressed += () =>
        {
            _tomeMinor = _tomeMajor = _tomeGrand = 0;
            RebuildUI();
        };
        hbox.AddChild(clearBtn);

        var autoFillBtn = new Button { Text = "Auto-Fill (+1 Level)" };
        autoFillBtn.CustomMinimumSize = new Vector2(140, 28);
        autoFillBtn.Disabled = _inFlight || atCap || (haveMinor + haveMajor + haveGrand) == 0;
        autoFillBtn.Pressed += () =>
        {
            // The remaining EXP to the next level has a floor of 1, so auto-fill always asks for
            // at least one point.
            AutoFillTomesForOneLevel(Math.Max(1, toNext - curExp), haveMinor, haveMajor, haveGrand);
        };
        hbox.AddChild(autoFillBtn);

        var applyBtn = new Button
        {
            Text = _inFlight ? "Leveling Up..." : "⬆️ Level Up with Selected Tomes",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(180, 30)
        };

        // Level-up is blocked while a request is pending, at the cap, with no tomes selected, or
        // while the hero is marching. The server reports the same marching case as HERO_MARCHING.
        applyBtn.Disabled = (_inFlight || atCap || selectedExp <= 0 || _current.AssignmentState == HeroAssignmentState.Marching);
        // Selected counts are read from the fields when the handler runs, not captured here.
        applyBtn.Pressed += async () => await DoLevelUpAsync(applyBtn);
        hbox.AddChild(applyBtn);

        _levelTab.AddChild(hbox);

        var notesLbl = new Label
        {
            Text = atCap
                ? $"At current level cap (Lv.{capLevel}). Ascend stars or upgrade Keep (Lv.{GetKeepLevel()}) to raise cap."
                : $"Current level cap: Lv.{capLevel} (Keep Lv.{GetKeepLevel()}, ★{_current.Stars}). Gold is charged per level gained.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        notesLbl.AddThemeFontSizeOverride("font_size", 10);
        notesLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f));
        _levelTab.AddChild(notesLbl);

        // The hint appears only when all three tome counts are zero.
        if (haveMinor + haveMajor + haveGrand == 0)
        {
            var noneLbl = new Label
            {
                Text = "No tomes owned. Obtain tomes from camp victories, daily rewards, or summon bonuses.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            noneLbl.AddThemeFontSizeOverride("font_size", 10);
            noneLbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.75f, 0.55f));
            _levelTab.AddChild(noneLbl);
        }
    }

    private Control BuildTomeSelectorRow(string label, int expValue, int ownedCount, int selectedCount, Action<int> onCountChanged)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 6);

        // The row shows the per-tome EXP and the owned count next to the minus, count, plus and +5
        // controls.
        var txt = new Label
        {
            Text = $"{label} (+{expValue:N0} EXP) — Owned: {ownedCount}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        txt.AddThemeFontSizeOverride("font_size", 11);
        row.AddChild(txt);

        var minus = new Button { Text = "-1" };
        minus.CustomMinimumSize = new Vector2(36, 26);
        // Each lambda captures selectedCount as it was at build time. This works because every
        // change triggers RebuildUI, which builds new rows holding the new counts.
        minus.Disabled = _inFlight || selectedCount <= 0;
        // Minus is disabled at zero, and the callbacks clamp to 0..owned anyway, so the count
        // cannot go below zero.
        minus.Pressed += () => onCountChanged(selectedCount - 1);
        row.AddChild(minus);

        var cnt = new Label
        {
            Text = $"x{selectedCount}",
            CustomMinimumSize = new Vector2(44, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        cnt.AddThemeFontSizeOverride("font_size", 12);
        cnt.AddThemeColorOverride("font_color", selectedCount > 0 ? new Color(1.0f, 0.95f, 0.6f) : Colors.White);
        row.AddChild(cnt);

        var plus = new Button { Text = "+1" };
        plus.CustomMinimumSize = new Vector2(36, 26);
        plus.Disabled = _inFlight || selectedCount >= ownedCount;
        plus.Pressed += () => onCountChanged(selectedCount + 1);
        row.AddChild(plus);

        var plus5 = new Button { Text = "+5" };
        plus5.CustomMinimumSize = new Vector2(38, 26);
        plus5.Disabled = _inFlight || selectedCount >= ownedCount;
        // +5 stops at the owned count. With 8 owned and 6 selected it sets 8, not 11.
        plus5.Pressed += () => onCountChanged(Math.Min(ownedCount, selectedCount + 5));
        row.AddChild(plus5);

        return row;
    }

    private void AutoFillTomesForOneLevel(int neededExp, int haveM, int haveJ, int haveG)
    {
        // Replaces any current selection instead of adding to it.
        _tomeMinor = _tomeMajor = _tomeGrand = 0;

        int vg = HeroLevelRules.GetTomeExp("tome_grand");
        int vj = HeroLevelRules.GetTomeExp("tome_major");
        int vm = HeroLevelRules.GetTomeExp("tome_minor");

        // Greedy descending fit
        int gUse = Math.Min(haveG, neededExp / Math.Max(1, vg));
        neededExp -= gUse * vg;
        _tomeGrand = gUse;

        int jUse = Math.Min(haveJ, neededExp / Math.Max(1, vj));
        neededExp -= jUse * vj;
        _tomeMajor = jUse;

        // Minor tomes round up, so they may overshoot slightly and cover the remainder. In the
        // example, ceil(150/100) is 2 minor tomes. If too few minors are owned, the fill falls
        // short of a full level.
        int mUse = Math.Min(haveM, (neededExp + vm - 1) / Math.Max(1, vm));
        _tomeMinor = mUse;

        // Rebuilds so that the new counts appear in the selector rows and the total label.
        RebuildUI();
    }

    private void BuildAscendTab()
    {
        // At the rarity's maximum star count the tab shows only the summary line and a notice,
        // with no cost or button.
        int maxStars = AscensionRules.GetMaxStars(_def.Rarity);
        int capLevel = GetLevelCapForUI();
        bool atCap = IsAtLevelCap();

        var starInfo = new Label
        {
            Text = $"Ascension Stars: ★{_current.Stars} / ★{maxStars}   ·   Level: {_current.Level} / {capLevel}"
        };
        starInfo.AddThemeFontSizeOverride("font_size", 12);
        _ascendTab.AddChild(starInfo);

        if (_current.Stars >= maxStars)
        {
            _ascendTab.AddChild(new Label { Text = "Maximum stars reached for this rarity." });
            return;
        }

        int nextStar = _current.Stars + 1;
        // Costs are those of the next star, from the rules for this star number and rarity. A zero
        // Aether cost hides the Aether part of the cost line.
        var (reqShards, goldCost, aetherCost) = AscensionRules.GetAscensionCost(nextStar, _def.Rarity);

        var rosterShards = HeroState.Instance?.CurrentRoster?.ShardCounts?.GetValueOrDefault(_def.Id, 0) ?? 0;
        var items = HeroState.Instance?.CurrentRoster?.ItemCounts
                    ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int haveAether = items.GetValueOrDefault("aether", 0);

        // Milestone text depends on the next star number. Star 1 names the Battle skill only for
        // Iron and Bronze, and other rarities at star 1, like every unlisted star, fall back to
        // the generic cap and multiplier text.
        string milestone = nextStar switch
        {
            1 when (_def.Rarity == HeroRarity.Iron || _def.Rarity == HeroRarity.Bronze) => "Unlocks Battle Skill",
            3 => "Unlocks Aura Skill",
            5 => "Unlocks Oathbreak",
            6 => "Grants +1 Voidbane Rating",
            _ => "Raises star level cap & +10% star stat multiplier"
        };

        var ms = new Label { Text = $"Next Star (★{nextStar}): {milestone}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        ms.AddThemeFontSizeOverride("font_size", 11);
        ms.AddThemeColorOverride("font_color", new Color(0.95f, 0.88f, 0.55f));
        _ascendTab.AddChild(ms);

        var costLbl = new Label 
        {
            Text = $"Cost: Shards {rosterShards} / {reqShards}   ·   Gold {goldCost:N0}{(aetherCost > 0 ? $"   ·   Aether {haveAether} / {aetherCost}" : "")}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        costLbl.AddThemeFontSizeOverride("font_size", 11);
        _ascendTab.AddChild(costLbl);

        var progress = new ProgressBar
        {
            MinValue = 0,
            MaxValue = Math.Max(1, reqShards),
            Value = Math.Min(rosterShards, reqShards),
            CustomMinimumSize = new Vector2(0, 14)
        };
        _ascendTab.AddChild(progress);

        // Ascending needs the hero at the level cap. The warning names both the cap and the
        // current level.
        if (!atCap)
        {
            var capWarn = new Label
            {
                Text = $"Requires Level Cap (Lv. {capLevel}) before ascending (currently Lv. {_current.Level}).",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            capWarn.AddThemeFontSizeOverride("font_size", 10);
            capWarn.AddThemeColorOverride("font_color", new Color(1.0f, 0.72f, 0.45f));
            _ascendTab.AddChild(capWarn);
        }

        var hint = new Label
        {
            Text = "Acquire Starwarden shards by summoning duplicates on Muster or Starfall banners.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        hint.AddThemeFontSizeOverride("font_size", 10);
        hint.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f));
        _ascendTab.AddChild(hint);

        // The button mirrors the conditions checked on the client: nothing pending, at cap, enough
        // shards, enough Aether when any is needed, and not marching. Gold is not checked here. A
        // shortfall comes back as INSUFFICIENT_GOLD from the server.
        bool canAscend = !_inFlight
                         && atCap
                         && rosterShards >= reqShards
                         && (aetherCost <= 0 || haveAether >= aetherCost)
                         && _current.AssignmentState != HeroAssignmentState.Marching;

        var ascendBtn = new Button
        {
            Text = _inFlight ? "Ascending..." : $"⭐ Ascend to ★{nextStar}",
            CustomMinimumSize = new Vector2(0, 32),
            Disabled = !canAscend
        };
        ascendBtn.Pressed += async () => await DoAscendAsync(ascendBtn);
        _ascendTab.AddChild(ascendBtn);
    }

    private SkillDefinition ResolveSkillDef(string skillId)
    {
        // A null or empty id returns null, which makes both skill builders skip that slot.
        // Definitions without, for example, a Rampart skill show three entries.
        if (string.IsNullOrEmpty(skillId)) return null;
        
        // Server-provided skills are searched first, without regard to case, and the local loader
        // is the fallback.
        var skillDef = HeroState.Instance?.Skills?.FirstOrDefault(s => 
            s.Id.Equals(skillId, StringComparison.OrdinalIgnoreCase));
            
        return skillDef ?? HeroDefinitionLoader.GetSkill(skillId);
    }

    private void BuildSkillsTab()
    {
        // sIds, sTypes and sReqs are parallel arrays indexed by the same i, so all three must keep
        // the Oath, Battle, Aura, Rampart order.
        string[] sIds = new[] { _def.OathSkillId, _def.BattleSkillId, _def.AuraSkillId, _def.RampartSkillId };
        string[] sTypes = new[] { "Oath", "Battle", "Aura", "Rampart" };
        string[] sReqs = new[]
        {
            "Unlocked at ★0",
            "Unlocked at ★1 (★0 for Silver+)",
            "Unlocked at ★3",
            "Unlocked at ★0"
        };

        // Relic codices are the upgrade currency. Their owned count drives each skill's upgrade
        // button.
        int skillItemCount = HeroState.Instance?.CurrentRoster?.ItemCounts?.GetValueOrDefault("relic_codex", 0) ?? 0;

        var skillHeader = new Label 
        { 
            Text = $"Owned Relic Codices: {skillItemCount}   ·   Max Skill Level at ★{_current.Stars}: Lv.{HeroLevelRules.GetMaxSkillLevel(_current.Stars)}",
        };
        skillHeader.AddThemeFontSizeOverride("font_size", 11);
        skillHeader.AddThemeColorOverride("font_color", new Color(0.82f, 0.9f, 1.0f));
        _skillsTab.AddChild(skillHeader);
        _skillsTab.AddChild(new HSeparator());

        for (int i = 0; i < sIds.Length; i++)
        {
            var sId = sIds[i];
            var skillDef = ResolveSkillDef(sId);
            if (skillDef == null) continue;

            // A skill counts as unlocked when the star rules allow it or when the server already
            // reports a level for it, so server data can unlock a skill the local rules would keep
            // locked.
            bool unlocked = AscensionRules.IsSkillUnlocked(_def, sId, _current.Stars)
                            || (_current.SkillLevels != null && _current.SkillLevels.ContainsKey(sId));

            // The level comes from the server's entry. Without one, an unlocked skill is shown as
            // level 1 and a locked one as 0.
            int cur = (_current.SkillLevels != null && _current.SkillLevels.TryGetValue(sId, out var lvl))
                ? lvl
                : unlocked ? 1 : 0;
            int maxAtStars = HeroLevelRules.GetMaxSkillLevel(_current.Stars);
            // The max level is the star-based limit, lowered to the skill's own MaxLevel when that
            // is positive. With a star limit of 5 and a MaxLevel of 3, the limit is 3.
            if (skillDef.MaxLevel > 0) maxAtStars = Math.Min(maxAtStars, skillDef.MaxLevel);

            var panel = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            panel.AddThemeConstantOverride("separation", 2);

            var nameHbox = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var nameLbl = new Label
            {
                Text = HeroDefinitionLoader.GetSkillDisplayName(sId) + " [" + sTypes[i] + "]",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            nameLbl.AddThemeFontSizeOverride("font_size", 12);
            nameLbl.AddThemeColorOverride("font_color", unlocked ? new Color(1.0f, 0.92f, 0.6f) : new Color(0.6f, 0.62f, 0.68f));
            nameHbox.AddChild(nameLbl);

            var lvlLbl = new Label 
            { 
                Text = unlocked ? $"Lv. {cur} / {maxAtStars}" : "🔒 Locked (" + sReqs[i] + ")" 
            };
            lvlLbl.AddThemeFontSizeOverride("font_size", 11);
            nameHbox.AddChild(lvlLbl);
            panel.AddChild(nameHbox);

            var descLbl = new Label { Text = HeroDefinitionLoader.GetSkillDescription(sId), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            descLbl.AddThemeFontSizeOverride("font_size", 10);
            descLbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.88f, 0.94f));
            panel.AddChild(descLbl);

            var actionHbox = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            actionHbox.AddThemeConstantOverride("separation", 8);

            // Costs use a level of at least 1, so the cost line still has sensible values for a
            // skill at level 0.
            int relicCost = HeroLevelRules.GetSkillUpgradeRelicCost(Math.Max(1, cur));
            int goldCost = HeroLevelRules.GetSkillUpgradeGoldCost(Math.Max(1, cur));
            bool isMax = unlocked && cur >= maxAtStars;

            var costLbl = new Label
            {
                Text = !unlocked
                    ? sReqs[i]
                    : isMax ? "Max level for current stars"
                        : $"Cost: {relicCost} Relic Codex + {goldCost:N0} Gold",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center
            };
            costLbl.AddThemeFontSizeOverride("font_size", 10);
            costLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.82f, 0.9f));
            actionHbox.AddChild(costLbl);

            // Upgrade needs nothing pending, an unlocked skill below its max, enough codices and a
            // hero that is not marching. Gold is left to the server check.
            bool canUpgrade = !_inFlight 
                              && unlocked 
                              && !isMax 
                              && skillItemCount >= relicCost 
                              && _current.AssignmentState != HeroAssignmentState.Marching;

            var btn = new Button { Text = isMax ? "Maxed" : "Upgrade" };
            btn.CustomMinimumSize = new Vector2(96, 26);
            btn.Disabled = !canUpgrade;
            // The lambda keeps this iteration's skill id, so each button upgrades its own skill.
            string capturedSid = sId;
            btn.Pressed += async () => await DoSkillUpgradeAsync(capturedSid, btn);
            actionHbox.AddChild(btn);

            panel.AddChild(actionHbox);
            _skillsTab.AddChild(panel);
            _skillsTab.AddChild(new HSeparator());
        }
    }

    private void BuildSkillsTabForUnowned()
    {
        // Read-only list for unowned heroes, with names and descriptions only and no levels, costs
        // or buttons. It uses the same slot order as BuildSkillsTab.
        string[] sIds = new[] { _def.OathSkillId, _def.BattleSkillId, _def.AuraSkillId, _def.RampartSkillId };
        string[] sTypes = new[] { "Oath", "Battle", "Aura", "Rampart" };

        for (int i = 0; i < sIds.Length; i++)
        {
            var sId = sIds[i];
            if (ResolveSkillDef(sId) == null) continue;

            var nameLbl = new Label { Text = HeroDefinitionLoader.GetSkillDisplayName(sId) + " [" + sTypes[i] + "]" };
            nameLbl.AddThemeFontSizeOverride("font_size", 11);
            nameLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.92f, 0.6f));
            _skillsTab.AddChild(nameLbl);

            var descLbl = new Label { Text = HeroDefinitionLoader.GetSkillDescription(sId), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            descLbl.AddThemeFontSizeOverride("font_size", 10);
            _skillsTab.AddChild(descLbl);

            _skillsTab.AddChild(new HSeparator());
        }
    }

    // ── Mutation handlers ──

    private async Task DoLevelUpAsync(Button btn)
    {
        // Besides the shared guards, a level-up needs an owned hero.
        if (_inFlight || string.IsNullOrEmpty(_currentHeroId) || _current == null) return;
        
        if ((_tomeMinor + _tomeMajor + _tomeGrand) <= 0)
        {
            _statusLabel.Text = "Choose at least one tome.";
            return;
        }

        _inFlight = true;
        // The button may already be freed by an earlier rebuild, so it is touched only while still
        // valid.
        if (IsInstanceValid(btn))
        {
            btn.Disabled = true;
            btn.Text = "Leveling Up...";
        }
        _statusLabel.Text = "Calling server level-up...";

        try
        {
            // Sends the selected tome counts. Success needs both the Success flag and a returned
            // hero record.
            var res = await NetworkClient.Instance.LevelUpHeroAsync(_currentHeroId, _tomeMinor, _tomeMajor, _tomeGrand);
            if (res.Success && res.UpdatedHero != null)
            {
                var latestData = await NetworkClient.Instance.GetHeroRosterAsync();
                if (latestData != null)
                {
                    HeroState.Instance.UpdateRoster(latestData);
                }

                // The selection is cleared only on success. A failed call keeps the picks so the
                // user can retry.
                _tomeMinor = _tomeMajor = _tomeGrand = 0;
                _statusLabel.Text = res.Message;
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
            _inFlight = false;
            // The rebuild reads the refreshed roster, so the EXP, owned tome counts and clamped
            // selections all update together.
            RebuildUI();
        }
    }

    private async Task DoAscendAsync(Button btn)
    {
        if (_inFlight || string.IsNullOrEmpty(_currentHeroId) || _current == null) return;
        _inFlight = true;
        if (IsInstanceValid(btn))
        {
            btn.Disabled = true;
            btn.Text = "Ascending...";
        }
        _statusLabel.Text = "Calling server ascend...";

        try
        {
            var res = await NetworkClient.Instance.AscendHeroAsync(_currentHeroId);
            // Like level-up, success needs a returned hero record before the roster is refetched.
            if (res.Success && res.UpdatedHero != null)
            {
                var latestData = await NetworkClient.Instance.GetHeroRosterAsync();
                if (latestData != null)
                {
                    HeroState.Instance.UpdateRoster(latestData);
                }
                _statusLabel.Text = res.Message;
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
            _inFlight = false;
            RebuildUI();
        }
    }

    private async Task DoSkillUpgradeAsync(string skillId, Button btn)
    {
        // This guard does not check _current. The skills tab only offers enabled upgrade buttons
        // for owned heroes.
        if (_inFlight || string.IsNullOrEmpty(_currentHeroId)) return;
        _inFlight = true;
        if (IsInstanceValid(btn))
        {
            btn.Text = "Upgrading...";
            btn.Disabled = true;
        }
        _statusLabel.Text = "Upgrading skill...";

        try
        {
            var res = await NetworkClient.Instance.UpgradeHeroSkillAsync(_currentHeroId, skillId);
            // Unlike level-up and ascend, success here depends on the Success flag alone.
            if (res.Success)
            {
                var latestData = await NetworkClient.Instance.GetHeroRosterAsync();
                if (latestData != null)
                {
                    HeroState.Instance.UpdateRoster(latestData);
                }
                _statusLabel.Text = res.Message;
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
            _inFlight = false;
            RebuildUI();
        }
    }

    private string FriendlyError(string code, string fallback)
    {
        // Known server codes map to fixed messages. For any other code the server's message is
        // used, then the raw code, and "Server error." only when both are empty.
        return code switch
        {
            "NOT_OWNED" => "You do not own this Starwarden.",
            "AT_LEVEL_CAP" => "At current level cap. Ascend or upgrade your Keep to raise the cap.",
            "INSUFFICIENT_ITEMS" => "Insufficient items (tomes, shards, Aether, or Relic Codices) for this action.",
            "INSUFFICIENT_GOLD" => "Not enough Gold (Diamonds) for this action.",
            "NOT_AT_CAP_FOR_ASCEND" => "Reach the current level cap before ascending.",
            "MAX_STARS" => "Maximum stars reached for this rarity.",
            "SKILL_LOCKED" => "Skill is locked. Ascend to higher stars to unlock it.",
            "SKILL_MAX" => "Skill is already at maximum level for current stars.",
            "HERO_MARCHING" => "Cannot modify a Starwarden while they are marching.",
            _ => string.IsNullOrEmpty(fallback) ? (string.IsNullOrEmpty(code) ? "Server error." : code) : fallback
        };
    }

    // ── Distillation ──

    private void BuildAdvancedTab()
    {
        // Shards of this hero and the Aether balance are read with zero defaults at each null
        // step.
        var rosterShardsCount = HeroState.Instance?.CurrentRoster?.ShardCounts?.GetValueOrDefault(_def.Id, 0) ?? 0;
        var items = HeroState.Instance?.CurrentRoster?.ItemCounts
                    ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int aetherCount = items.GetValueOrDefault("aether", 0);

        int aetherPerShard = ShardRules.GetDistillAetherPerShard(_def.Rarity);
        // Keeps the chosen count inside the spin box's range of 1 to max(1, shards), so a stale
        // choice larger than the current shards is cut down.
        _selectedDistillCount = Math.Clamp(_selectedDistillCount, 1, Math.Max(1, rosterShardsCount));

        var distillHeader = new Label { Text = "⚗️ Distill Excess Shards into Aether" };
        distillHeader.AddThemeFontSizeOverride("font_size", 12);
        distillHeader.AddThemeColorOverride("font_color", new Color(0.9f, 0.85f, 1.0f));
        _advancedTab.AddChild(distillHeader);

        var hint = new Label
        {
            Text = $"Convert extra {HeroDefinitionLoader.GetHeroDisplayName(_def.Id)} shards into Aether for high-star ascensions.\nRate: 1 {_def.Rarity} Shard = {aetherPerShard} Aether",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        hint.AddThemeFontSizeOverride("font_size", 10);
        hint.AddThemeColorOverride("font_color", new Color(0.78f, 0.85f, 0.95f));
        _advancedTab.AddChild(hint);

        var balanceLbl = new Label { Text = $"Owned Shards: {rosterShardsCount}   ·   Owned Aether: {aetherCount}" };
        balanceLbl.AddThemeFontSizeOverride("font_size", 11);
        _advancedTab.AddChild(balanceLbl);

        var hbox = new HBoxContainer();
        hbox.AddThemeConstantOverride("separation", 8);

        var spin = new SpinBox
        {
            MinValue = 1,
            MaxValue = Math.Max(1, rosterShardsCount),
            Value = _selectedDistillCount,
            CustomMinimumSize = new Vector2(110, 28),
            Editable = !_inFlight && rosterShardsCount > 0
        };

        // Yield is computed by the shard rules for this rarity and the chosen count.
        int totalYield = ShardRules.CalculateDistillAether(_def.Rarity, _selectedDistillCount);
        var yieldLbl = new Label 
        { 
            Text = $"→ Yields +{totalYield} Aether",
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        yieldLbl.AddThemeFontSizeOverride("font_size", 11);
        yieldLbl.AddThemeColorOverride("font_color", new Color(0.65f, 0.95f, 0.85f));

        // Value changes update the field and the yield label in place without RebuildUI, so typing
        // in the spin box does not recreate it. The field keeps the choice for the next rebuild.
        spin.ValueChanged += (double val) =>
        {
            _selectedDistillCount = Math.Max(1, (int)val);
            int currentYield = ShardRules.CalculateDistillAether(_def.Rarity, _selectedDistillCount);
            yieldLbl.Text = $"→ Yields +{currentYield} Aether";
        };

        hbox.AddChild(spin);
        hbox.AddChild(yieldLbl);
        _advancedTab.AddChild(hbox);

        var distBtn = new Button
        {
            Text = _inFlight ? "Distilling..." : "⚗️ Distill Shards",
            CustomMinimumSize = new Vector2(0, 32),
            Disabled = _inFlight || rosterShardsCount <= 0
        };

        distBtn.Pressed += async () =>
        {
            // The count is read from the spin box at press time, with a floor of 1.
            int count = Math.Max(1, (int)spin.Value);
            await DoDistillAsyncFor(count, distBtn);
        };
        _advancedTab.AddChild(distBtn);
    }

    private async Task DoDistillAsyncFor(int count, Button btn)
    {
        if (_inFlight || string.IsNullOrEmpty(_currentHeroId)) return;
        _inFlight = true;
        if (IsInstanceValid(btn))
        {
            btn.Disabled = true;
            btn.Text = "Distilling...";
        }
        _statusLabel.Text = "Distilling shards on server...";

        try
        {
            // The server performs the conversion for the given count. Its result message or mapped
            // error becomes the status text.
            var res = await NetworkClient.Instance.DistillHeroAsync(_currentHeroId, count);
            if (res.Success)
            {
                var latestData = await NetworkClient.Instance.GetHeroRosterAsync();
                if (latestData != null)
                {
                    HeroState.Instance.UpdateRoster(latestData);
                }
                _statusLabel.Text = res.Message;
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
            _inFlight = false;
            // Rebuilding after the refetched roster updates the shard and Aether balances and
            // re-clamps the chosen distill count to the remaining shards.
            RebuildUI();
        }
    }
}
