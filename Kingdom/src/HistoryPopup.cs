/*
 * Shows a popup listing past summon pulls fetched from the network client, filtered by banner.
 * _Ready looks up the scene nodes, moves the title into a new header row with a second close
 * button, inserts a row of three filter buttons, sizes the panel and hides it. ShowFor resizes the
 * panel, shows a dimming backdrop behind it and loads the unfiltered history. Each filter press
 * reloads the list the same way. A request counter ensures that when loads overlap, only the most
 * recent one writes rows or status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared.Heroes;
using Kingdom.Client.Content;

/// <summary>
/// Pull History timeline popup.
/// </summary>
public partial class HistoryPopup : Panel
{
    private VBoxContainer _mainVBox = null!;
    private ScrollContainer _scroll = null!;
    private VBoxContainer _list = null!;
    private Label _status = null!;
    private Button _closeBtn = null!;
    private Button _topCloseBtn = null!;
    private Button _filterAllBtn = null!;
    private Button _filterMusterBtn = null!;
    private Button _filterStarfallBtn = null!;
    private ColorRect? _dimBg;

    // "" = all, otherwise "muster" or "starfall"
    private string _activeFilter = string.Empty;

    // Incremented per history load so only the latest request updates the list.
    private int _historyRequestId;

    public override void _Ready()
    {
        ClipContents = true;
        _mainVBox = GetNode<VBoxContainer>("VBox");
        _scroll = GetNode<ScrollContainer>("VBox/Scroll");
        _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        _scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        _list = GetNode<VBoxContainer>("VBox/Scroll/List");
        _status = GetNode<Label>("VBox/Status");
        _closeBtn = GetNode<Button>("VBox/CloseBtn");

        SetupTopHeaderAndFilters();

        _closeBtn.Pressed += ClosePopup;

        // Re-runs the sizing on every window resize so the popup stays centred and within bounds.
        if (GetViewport() != null)
            GetViewport().SizeChanged += UpdateResponsiveBounds;

        UpdateResponsiveBounds();
        Visible = false;
    }

    private void SetupTopHeaderAndFilters()
    {
        // Find existing title
        Label? titleLabel = GetNodeOrNull<Label>("VBox/Title");

        // Header row
        var headerRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        headerRow.AddThemeConstantOverride("separation", 6);

        if (titleLabel != null)
        {
            // The title is detached from the VBox and reparented into the header row so it sits
            // beside the top close button. If no Title node exists, the header holds only that
            // button.
            _mainVBox.RemoveChild(titleLabel);
            titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            titleLabel.VerticalAlignment = VerticalAlignment.Center;
            titleLabel.AddThemeFontSizeOverride("font_size", 15);
            headerRow.AddChild(titleLabel);
        }

        _topCloseBtn = new Button { Text = "✕" };
        _topCloseBtn.CustomMinimumSize = new Vector2(32, 28);
        _topCloseBtn.TooltipText = "Close";
        _topCloseBtn.Pressed += ClosePopup;
        headerRow.AddChild(_topCloseBtn);

        _mainVBox.AddChild(headerRow);
        // Index 0 puts the header above everything else. The filter row is later moved to index 1,
        // directly below it, so this move must happen first.
        _mainVBox.MoveChild(headerRow, 0);

        // Filter row
        var filterRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        filterRow.AddThemeConstantOverride("separation", 8);

        _filterAllBtn = new Button { Text = "All Banners" };
        _filterAllBtn.CustomMinimumSize = new Vector2(105, 26);

        _filterMusterBtn = new Button { Text = "📜 Muster" };
        _filterMusterBtn.CustomMinimumSize = new Vector2(95, 26);

        _filterStarfallBtn = new Button { Text = "💎 Starfall" };
        _filterStarfallBtn.CustomMinimumSize = new Vector2(95, 26);

        // Failures while loading are caught inside ApplyFilterAsync itself, so these async lambdas
        // do not let exceptions escape.
        _filterAllBtn.Pressed += async () => await ApplyFilterAsync(string.Empty);
        _filterMusterBtn.Pressed += async () => await ApplyFilterAsync("muster");
        _filterStarfallBtn.Pressed += async () => await ApplyFilterAsync("starfall");

        filterRow.AddChild(_filterAllBtn);
        filterRow.AddChild(_filterMusterBtn);
        filterRow.AddChild(_filterStarfallBtn);

        _mainVBox.AddChild(filterRow);
        _mainVBox.MoveChild(filterRow, 1);
    }

    public void UpdateResponsiveBounds()
    {
        // GetViewport is only usable once the node is in the tree.
        if (!IsInsideTree())
            return;
        var viewportSize = GetViewport().GetVisibleRect().Size;
        // A zero-sized viewport falls back to 1280x720 so the clamps below still give sensible
        // numbers.
        if (viewportSize.X <= 0 || viewportSize.Y <= 0)
            viewportSize = new Vector2(1280, 720);

        const float width_padding = 32f;
        const float height_padding = 32f;
        const float min_width = 520f;
        const float max_width = 660f;
        const float min_height = 400f;
        const float max_height = 520f;

        // At 1920x1080: width = min(1888, clamp(998.4, 520, 660)) = 660 and height = min(1048,
        // clamp(734.4, 400, 520)) = 520. At 600x400: width = min(568, 520) = 520 and height =
        // min(368, 400) = 368.
        float width = Mathf.Min(viewportSize.X - width_padding, Mathf.Clamp(viewportSize.X * 0.52f, min_width, max_width));
        float height = Mathf.Min(viewportSize.Y - height_padding, Mathf.Clamp(viewportSize.Y * 0.68f, min_height, max_height));
        // A floor of 320 applies last, so on a viewport narrower than 352 the panel becomes wider
        // than the space left after padding.
        width = Mathf.Max(320f, width);
        height = Mathf.Max(320f, height);

        // The centre anchor plus symmetric offsets keep the panel centred at the computed size.
        SetAnchorsPreset(Control.LayoutPreset.Center);
        OffsetLeft = -width / 2f;
        OffsetRight = width / 2f;
        OffsetTop = -height / 2f;
        OffsetBottom = height / 2f;
    }

    public void ClosePopup()
    {
        Visible = false;
        // The backdrop is checked for validity because it lives under the parent and may already
        // have been freed.
        if (_dimBg != null && GodotObject.IsInstanceValid(_dimBg))
            _dimBg.Visible = false;
    }

    public async void ShowFor(string bannerId)
    {
        UpdateResponsiveBounds();
        EnsureDim();
        Visible = true;
        MoveToFront();
        // Opening always resets to the all-banners filter, whatever filter was last chosen.
        await ApplyFilterAsync(string.Empty);
    }

    private void HighlightFilterButtons()
    {
        Color activeColor = new Color(1.0f, 0.95f, 0.6f, 1.0f);

        if (_filterAllBtn != null)
        {
            // The active button gets a yellow font colour and the others lose their override, so
            // exactly one button is highlighted at a time.
            bool isActive = string.IsNullOrEmpty(_activeFilter);
            if (isActive)
                _filterAllBtn.AddThemeColorOverride("font_color", activeColor);
            else
                _filterAllBtn.RemoveThemeColorOverride("font_color");
        }

        if (_filterMusterBtn != null)
        {
            bool isActive = (_activeFilter == "muster");
            if (isActive)
                _filterMusterBtn.AddThemeColorOverride("font_color", activeColor);
            else
                _filterMusterBtn.RemoveThemeColorOverride("font_color");
        }

        if (_filterStarfallBtn != null)
        {
            bool isActive = (_activeFilter == "starfall");
            if (isActive)
                _filterStarfallBtn.AddThemeColorOverride("font_color", activeColor);
            else
                _filterStarfallBtn.RemoveThemeColorOverride("font_color");
        }
    }

    private async Task ApplyFilterAsync(string bannerFilter)
    {
        _activeFilter = bannerFilter ?? string.Empty;
        // The id is taken before any await, and every later write checks it against the current
        // counter.
        int requestId = ++_historyRequestId;
        HighlightFilterButtons();

        // Rows are cleared before the fetch, so the list stays empty during loading. QueueFree
        // removes them at the end of the frame rather than immediately.
        foreach (var child in _list.GetChildren())
            child.QueueFree();

        _status.Text = "Loading history...";

        try
        {
            // An empty filter becomes null, which requests history for all banners.
            string? bannerParam = string.IsNullOrWhiteSpace(_activeFilter) ? null : _activeFilter;
            var data = await NetworkClient.Instance.GetSummonHistoryAsync(bannerParam);
            // If another filter was pressed while this request was awaiting, its result is stale
            // and is dropped.
            if (requestId != _historyRequestId)
                return;

            if (data == null || data.Count == 0)
            {
                _status.Text = "No summons recorded yet.";
                return;
            }

            // At most 100 entries are shown, in the order the server returned them, and the row
            // numbers follow that order.
            var entries = data.Take(100).ToList();
            _status.Text = $"Showing last {entries.Count} pull{(entries.Count == 1 ? "" : "s")}";

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                string heroId = entry.HeroDefId;
                string heroName = HeroDefinitionLoader.GetHeroDisplayName(heroId);
                string shardDesc;
                // A whole hero that granted shards is a duplicate that was converted. A whole hero
                // that granted zero shards is tagged NEW. Any other pull shows only its shard
                // count.
                if (entry.WasWholeHero)
                {
                    if (entry.ShardsGranted > 0)
                        shardDesc = $"Whole Hero (Duplicate → +{entry.ShardsGranted} Shards)";
                    else
                        shardDesc = "Whole Hero [color=#ffe070][b](NEW)[/b][/color]";
                }
                else
                {
                    shardDesc = $"+{entry.ShardsGranted} Shards";
                }
                string pityTag = entry.PityTriggered ? " [color=#ffb86c][b][PITY][/b][/color]" : "";
                // Any banner id other than "starfall" (case-insensitive) is shown as Muster.
                string titleDisplay = string.Equals(entry.BannerId, "starfall", StringComparison.OrdinalIgnoreCase) ? "Starfall" : "Muster";
                string colorHex = GetColorHex(entry.Rarity);

                var label = new RichTextLabel();
                label.BbcodeEnabled = true;
                label.FitContent = true;
                label.ScrollActive = false;
                label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                // The hero name is escaped because the label parses BBCode. The "[lb]" tag outputs
                // a literal "[", so a row reads like "#3 · <time> · [Starfall] Name (Gold) — +5
                // Shards [PITY]".
                string safeHeroName = StreamedContent.SanitizeBbCode(heroName);
                label.Text = $"#{(i + 1)} · {entry.CreatedAt:yyyy-MM-dd HH:mm} · [lb]{titleDisplay}] [color=#{colorHex}][b]{safeHeroName}[/b] ({entry.Rarity})[/color] — {shardDesc}{pityTag}";
                label.AddThemeFontSizeOverride("normal_font_size", 11);

                _list.AddChild(label);
            }
        }
        catch (Exception ex)
        {
            // Errors from a superseded request are ignored so they cannot overwrite a newer
            // status.
            if (requestId == _historyRequestId)
                _status.Text = "Error: " + ex.Message;
        }
    }

    private void EnsureDim()
    {
        // An existing backdrop is reused; only its visibility and layering are restored.
        if (_dimBg != null && GodotObject.IsInstanceValid(_dimBg))
        {
            _dimBg.Visible = true;
            // The backdrop at z 28 sits just under the popup at z 29, so it dims everything except
            // the popup.
            _dimBg.ZIndex = 28;
            ZIndex = 29;
            return;
        }
        _dimBg = new ColorRect { Color = new Color(0, 0, 0, 0.55f) };
        _dimBg.ZIndex = 28;
        _dimBg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // The backdrop is added as a sibling. Without a parent it is never placed in the tree and
        // the popup's z index stays unchanged.
        var parent = GetParent();
        if (parent != null)
        {
            parent.AddChild(_dimBg);
            ZIndex = 29;
        }
    }

    private string GetColorHex(HeroRarity r)
    {
        // Each rarity maps to the colour of its name text. Any rarity not listed gets grey.
        return r switch
        {
            HeroRarity.Starforged => "ffe070",
            HeroRarity.Gold => "c08cff",
            HeroRarity.Silver => "8cc0ff",
            HeroRarity.Bronze => "66a070",
            _ => "a0a0a8",
        };
    }
}
