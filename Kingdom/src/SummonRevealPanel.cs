/*
 * Shows the outcome of a hero summon as a centered modal over a dimmed backdrop, with one animated
 * card per rolled hero. ShowResults is the entry point. It sizes the panel and shows the dim
 * layer, then clears old cards and refreshes roster, banner and game state over the network. Only
 * after that does it build cards, whose shard lines read the refreshed roster. Cards go straight
 * into the results container for a single pull, or into a two-column grid for several, each with a
 * staggered grow-and-fade entrance; Gold and Starforged cards also get a sweeping streak. Either
 * close button or a card's View button hides the panel and dim layer and raises OnClosed.
 */
using Godot;
using Kingdom.Shared.Heroes;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Summon reveal modal: shows each rolled hero with a "NEW" indicator and the shards awarded.
/// Multi-pulls are laid out in a two-column grid; epic and legendary cards get a streak sweep.
/// </summary>
public partial class SummonRevealPanel : Panel
{
    private VBoxContainer _mainVBox;
    private ScrollContainer _scroll;
    /// <summary>
    /// Parent of every card, or of the multi-pull grid; emptied at the start of each ShowResults.
    /// </summary>
    private VBoxContainer _resultsContainer;
    private Label _status;
    private Button _closeBtn;
    private Button _topCloseBtn;
    private ColorRect _dimBg;  // we owns this one

    /// <summary>
    /// Raised by ClosePanel after the panel and dim layer are hidden, including when a View button
    /// closes the panel before opening hero details.
    /// </summary>
    public event System.Action OnClosed;

    public override void _Ready()
    {
        // No hardcoded 640px .tscn offsets up here — see UpdateResponsiveBounds below + ShowResults.
        ClipContents = true;

        // VBox, VBox/Status and VBox/CloseBtn are required, because GetNode throws when a path is
        // missing; Scroll and Title are optional lookups.
        _mainVBox = GetNode<VBoxContainer>("VBox");
        _scroll = GetNodeOrNull<ScrollContainer>("VBox/Scroll");
        if (_scroll != null)
        {
            // With horizontal scrolling off, the cards must fit the panel width. Vertical
            // ExpandFill lets the list take the space left under the header and status.
            _scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
            _scroll.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        }
        // Prefers the container inside the scroll area and falls back to one placed directly under
        // VBox.
        _resultsContainer = GetNodeOrNull<VBoxContainer>("VBox/Scroll/ResultsContainer")
            ?? GetNode<VBoxContainer>("VBox/ResultsContainer");
        _status = GetNode<Label>("VBox/Status");
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _closeBtn = GetNode<Button>("VBox/CloseBtn");

        // The header is built before the bottom button is hooked up; both close buttons end up
        // calling ClosePanel.
        SetupTopHeader();
        _closeBtn.Pressed += ClosePanel;

        // Re-size on viewport resize (player might open modal after window size changed).
        if (GetViewport() != null)
        {
            // Subscribed once here, so later window resizes re-center the panel even while it is
            // hidden.
            GetViewport().SizeChanged += UpdateResponsiveBounds;
        }

        UpdateResponsiveBounds();

        // Starts hidden; ShowResults is what makes it visible.
        Visible = false;
    }

    /// <summary>Moves the title into a header row together with a top-right close button.</summary>
    private void SetupTopHeader()
    {
        // The title is optional; without it, the header row holds only the close button.
        var existingTitle = GetNodeOrNull<Label>("VBox/Title");
        var headerRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        headerRow.AddThemeConstantOverride("separation", 6);

        if (existingTitle != null)
        {
            // A node has only one parent, so the label is detached from VBox before joining the
            // row; ExpandFill lets it take the width left of the button.
            _mainVBox.RemoveChild(existingTitle);
            existingTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            existingTitle.VerticalAlignment = VerticalAlignment.Center;
            existingTitle.AddThemeFontSizeOverride("font_size", 16);
            headerRow.AddChild(existingTitle);
        }
        _topCloseBtn = new Button { Text = "✕" };
        _topCloseBtn.CustomMinimumSize = new Vector2(32, 28);
        _topCloseBtn.TooltipText = "Close";
        _topCloseBtn.Pressed += ClosePanel;
        headerRow.AddChild(_topCloseBtn);
        _mainVBox.AddChild(headerRow);
        // Index 0 puts the header above every scene-defined child of VBox.
        _mainVBox.MoveChild(headerRow, 0);
    }

    /// <summary>
    /// Responsive width + height for the reveal overlay, centered in the viewport.
    /// Width: 50% of viewport clamped to 560-640; height: 72% clamped to 440-560;
    /// both kept 32px inside the viewport and never below 320x360.
    /// </summary>
    public void UpdateResponsiveBounds()
    {
        // Does nothing while the node is outside the scene tree.
        if (!IsInsideTree()) return;
        // Falls back to 1280x720 when there is no viewport or its size is not positive.
        var vp = GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
        if (vp.X <= 0 || vp.Y <= 0) { vp = new Vector2(1280, 720); }

        // Example at 1280x720: width = min(1248, clamp(640, 560, 640)) = 640, and height =
        // min(688, clamp(518.4, 440, 560)) = 518.4.
        float width = Mathf.Min(vp.X - 32.0f, Mathf.Clamp(vp.X * 0.50f, 560f, 640f));
        float height = Mathf.Min(vp.Y - 32.0f, Mathf.Clamp(vp.Y * 0.72f, 440f, 560f));
        // The floors are applied last, so they beat the 32px margin. At 400x300, width = max(320,
        // 368) = 368, but height = max(360, 268) = 360, which is taller than the viewport.
        width = Mathf.Max(320.0f, width);
        height = Mathf.Max(360.0f, height);

        // Center anchors measure the offsets from the parent's middle, so symmetric half-size
        // offsets center the panel.
        SetAnchorsPreset(LayoutPreset.Center);
        OffsetLeft = -width / 2.0f;
        OffsetRight = width / 2.0f;
        OffsetTop = -height / 2.0f;
        OffsetBottom = height / 2.0f;
    }

    public void ClosePanel()
    {
        Visible = false;
        // IsInstanceValid skips a dim rect that has already been freed.
        if (_dimBg != null && GodotObject.IsInstanceValid(_dimBg))
        {
            _dimBg.Visible = false;
        }
        OnClosed?.Invoke();
    }

    /// <summary>
    /// async void: callers cannot await it, and cards appear only after the network refresh
    /// finishes.
    /// </summary>
    public async void ShowResults(SummonResponse result)
    {
        // Resize (no more clipping at large window sizes).
        UpdateResponsiveBounds();
        EnsureDim();

        // Clear previous.
        foreach (var child in _resultsContainer.GetChildren())
        {
            // QueueFree defers deletion to the end of the frame, so old cards stay children
            // briefly while new ones are added.
            child.QueueFree();
        }

        Visible = true;
        MoveToFront();

        // One result gives "Revealed 1 summon result (in order):" and three give "...3 summon
        // results...". When Success is not true, the server message or "Summon failed." is shown,
        // but any returned results are still rendered below it.
        int count = result?.Results?.Count ?? 0;
        _status.Text = result?.Success == true
            ? $"Revealed {count} summon result{(count == 1 ? "" : "s")} (in order):"
            : (result?.Message ?? "Summon failed.");

        // Missing or empty results stop here, before any network refresh.
        if (result?.Results == null || result.Results.Count == 0)
        {
            var none = new Label
            {
                Text = "No results returned.",
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            _resultsContainer.AddChild(none);
            return;
        }

        // Refresh roster + shard balances.
        await RefreshHeroStateAndBalancesAsync(result);

        // Read after the await. The cards built below also read HeroState's roster for shard
        // progress, so building them earlier would show counts from before the refresh.
        var defs = HeroState.Instance?.Definitions ?? new List<HeroDefinition>();

        // ==================================================================
        // Dynamic layout: single-pull (1) → plain VBoxContainer.
        //                 multi-pull (2+) → GridContainer(2 columns).
        // Each card's internal chrome is the same in both modes.
        // ==================================================================
        Container target = _resultsContainer;
        // One result stays in the plain vertical container. Two or more go into a two-column grid,
        // so five pulls give rows of 2, 2 and 1.
        if (result.Results.Count > 1)
        {
            var grid = new GridContainer
            {
                Columns = 2,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            grid.AddThemeConstantOverride("h_separation", 10);
            grid.AddThemeConstantOverride("v_separation", 8);
            _resultsContainer.AddChild(grid);
            target = grid;
        }

        for (int i = 0; i < result.Results.Count; i++)
        {
            var item = result.Results[i];
            // Matches the cached definitions case-insensitively, then falls back to the loader. An
            // unknown id leaves def null, which gives Iron rarity and an empty class; the card
            // then shows the rarity alone.
            var def = defs.FirstOrDefault(d => d.Id.Equals(item.HeroId, System.StringComparison.OrdinalIgnoreCase))
                ?? HeroDefinitionLoader.GetHero(item.HeroId);
            string displayName = HeroDefinitionLoader.GetHeroDisplayName(item.HeroId);
            HeroRarity rarity = def?.Rarity ?? HeroRarity.Iron;
            string cls = def?.Class.ToString() ?? "";

            // Pull numbers are 1-based, matching the in-order status text.
            var card = CreateResultCard(i + 1, displayName, rarity, cls, item.IsNew, item.ShardsAwarded, item.Stars, item.HeroId);
            target.AddChild(card);

            // Stagger entrance animation.
            card.Scale = new Vector2(0.05f, 1.0f);
            card.Modulate = new Color(1f, 1f, 1f, 0.2f);
            var tween = CreateTween();
            // The stagger is 0.1s per index: the first card starts at once and the fourth waits
            // 0.3s.
            float delay = i * 0.10f;
            if (delay > 0)
            {
                tween.TweenInterval(delay);
            }
            tween.TweenProperty(card, "scale", new Vector2(1.0f, 1.0f), 0.32f)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            tween.Parallel().TweenProperty(card, "modulate", Colors.White, 0.22f);

            // Grand: gold/violet streak sweep.
            if (rarity == HeroRarity.Gold || rarity == HeroRarity.Starforged)
            {
                // The streak starts 0.12s after its card's entrance begins, for example at 0.42s
                // for the fourth card.
                AddStreakEffect(card, delay + 0.12f, rarity == HeroRarity.Starforged);
            }
        }
    }

    /// <summary>
    /// Requests run one after another. Roster and banners are fetched only when HeroState exists,
    /// and game state only when GameLoopManager exists. A null or empty banner list leaves the
    /// current banners in place.
    /// </summary>
    private async Task RefreshHeroStateAndBalancesAsync(SummonResponse result)
    {
        // Any exception, including a missing NetworkClient instance, silently skips the remaining
        // steps. Updates already applied stay, and ShowResults still builds the cards.
        try
        {
            if (HeroState.Instance != null)
            {
                var roster = await NetworkClient.Instance.GetHeroRosterAsync();
                if (roster != null) HeroState.Instance.UpdateRoster(roster);

                var banners = await NetworkClient.Instance.GetSummonBannersAsync();
                if (banners != null && banners.Count > 0) HeroState.Instance.UpdateBanners(banners);
            }
            var gm = GameLoopManager.Instance;
            if (gm != null)
            {
                var snap = await NetworkClient.Instance.FetchGameStateAsync();
                if (snap != null) gm.HandleStateReceived(snap);
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Build a single card: a rarity-tinted panel holding the framed bust portrait and an info column
    /// (pull# + glyph + name with optional NEW flag, shard progress line, rarity · class row with a View button).
    /// </summary>
    private Control CreateResultCard(int pullNumber, string name, HeroRarity rarity, string cls, bool isNew, int shardsAwarded, int stars, string heroId)
    {
        // This outer VBox is the node returned to ShowResults, placed in the grid and animated.
        var cardVBox = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(250, 88),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipContents = true,
        };
        cardVBox.AddThemeConstantOverride("separation", 2);

        // Chest: rarity-tinted panel.
        var card = new PanelContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipContents = true,
        };
        // Starforged gets a warm background and Gold a violet one; every other rarity shares the
        // dark default. The border always comes from GetRarityColor.
        var cardStyle = new StyleBoxFlat
        {
            BgColor = rarity == HeroRarity.Starforged ? new Color(0.18f, 0.15f, 0.08f, 0.96f)
                       : rarity == HeroRarity.Gold ? new Color(0.14f, 0.10f, 0.20f, 0.96f)
                       : new Color(0.10f, 0.11f, 0.15f, 0.95f),
            BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
            BorderColor = GetRarityColor(rarity),
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
        };
        cardStyle.ContentMarginLeft = 8; cardStyle.ContentMarginRight = 8;
        cardStyle.ContentMarginTop = 6; cardStyle.ContentMarginBottom = 6;
        card.AddThemeStyleboxOverride("panel", cardStyle);
        cardVBox.AddChild(card);

        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);
        card.AddChild(row);

        // Hero lookup for a framed bust portrait (fallback for unknown IDs).
        var heroDef = HeroState.Instance?.Definitions
                          ?.FirstOrDefault(d => d.Id.Equals(heroId, System.StringComparison.OrdinalIgnoreCase))
                      ?? HeroDefinitionLoader.GetHero(heroId);
        HeroClass heroClass = heroDef?.Class ?? default;

        // 54x72 rarity-framed bust portrait.
        var portrait = StarwardenArtLoader.CreateFramedPortrait(
            heroId,
            StarwardenArtType.Bust,
            new Vector2(54, 72),
            rarity,
            heroClass,
            false, null,
            $"{name} ({rarity} · {heroClass})",
            1, 5);
        row.AddChild(portrait);

        // Right-side info column: identity row, shard line, rarity · class row.
        var info = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        info.AddThemeConstantOverride("separation", 3);
        row.AddChild(info);

        // Row1: pull# + rarity glyph + hero name, NEW flag after the name.
        var identRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, };
        identRow.AddThemeConstantOverride("separation", 6);
        var ratingLabel = new Label
        {
            Text = $"#{pullNumber} {GetRarityGlyph(rarity)} {name}",
            HorizontalAlignment = HorizontalAlignment.Left,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipText = true,
        };
        ratingLabel.AddThemeFontSizeOverride("font_size", 12);
        ratingLabel.AddThemeColorOverride("font_color", GetRarityColor(rarity));
        identRow.AddChild(ratingLabel);

        if (isNew)
        {
            var newLabel = new Label
            {
                Text = "✨ NEW",
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            newLabel.AddThemeFontSizeOverride("font_size", 11);
            newLabel.AddThemeColorOverride("font_color", new Color(1f, 0.92f, 0.35f, 1f));
            identRow.AddChild(newLabel);
        }
        info.AddChild(identRow);

        // Row2: shard line with progress toward unlock or the next star.
        var roster = HeroState.Instance?.CurrentRoster;
        // Shard count and ownership come from the roster at build time, which ShowResults
        // refreshed just before. A missing roster or entry counts as 0 shards and not owned.
        int currentShards = roster?.ShardCounts?.GetValueOrDefault(heroId, 0) ?? 0;
        var owned = roster?.OwnedHeroes
            ?.FirstOrDefault(h => h.Id.Equals(heroId, System.StringComparison.OrdinalIgnoreCase));

        string shardText;
        if (isNew)
        {
            shardText = shardsAwarded > 0
                ? $"Unlocked Whole Starwarden! (+{shardsAwarded} Shards)"
                : "Unlocked Whole Starwarden!";
        }
        else if (owned != null)
        {
            // Example: owned at 2 stars with a max of 5 gives next star 3. With 25 shards and a
            // cost of 40, an award of 10 shows "+10 Shards (25/40 to ★3)". At max stars, nextStar
            // stays at the max, and a cost of 0 or less shows the owned total instead.
            int nextStar = System.Math.Min(owned.Stars + 1, AscensionRules.GetMaxStars(rarity));
            int cost = AscensionRules.GetAscensionCost(nextStar, rarity).Item1;
            shardText = cost > 0
                ? $"+{shardsAwarded} Shards ({currentShards}/{cost} to ★{nextStar})"
                : $"+{shardsAwarded} Shards (Owned: {currentShards})";
        }
        else
        {
            // Neither new nor owned: shows progress toward the rarity's unlock threshold.
            int unlockShards = ShardRules.GetUnlockShards(rarity);
            shardText = $"+{shardsAwarded} Shards ({currentShards}/{unlockShards} to unlock)";
        }

        var shardLabel = new Label
        {
            Text = shardText,
            HorizontalAlignment = HorizontalAlignment.Left,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        shardLabel.AddThemeFontSizeOverride("font_size", 10);
        shardLabel.AddThemeColorOverride("font_color", isNew ? new Color(1f, 0.92f, 0.45f, 1f) : new Color(0.75f, 0.88f, 0.98f, 1f));
        info.AddChild(shardLabel);

        // Row3: rarity · class + View button.
        var sr = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        sr.AddThemeConstantOverride("separation", 8);
        var classLabel = new Label
        {
            Text = string.IsNullOrEmpty(cls) ? $"{rarity}" : $"{rarity} · {cls}",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        classLabel.AddThemeFontSizeOverride("font_size", 10);
        classLabel.AddThemeColorOverride("font_color", new Color(0.8f, 0.84f, 0.9f, 1f));
        sr.AddChild(classLabel);

        var bt = new Button { Text = "View" };
        bt.CustomMinimumSize = new Vector2(64, 24);
        var hid = heroId;
        bt.Pressed += () => OpenDetailFor(hid);
        sr.AddChild(bt);
        info.AddChild(sr);

        return cardVBox;
    }

    private void OpenDetailFor(string heroId)
    {
        // Closes first, which hides the panel and raises OnClosed before the detail view opens.
        ClosePanel();
        // Tries the singleton first, then a root child named Main if it is a GameLoopManager. With
        // neither, the click only closes the panel.
        var gm = GameLoopManager.Instance
                  ?? GetTree()?.Root?.GetNodeOrNull<Node>("Main") as GameLoopManager;
        if (gm == null) return;
        gm.OpenHeroDetail(heroId);
    }

    /// <summary>One streak sweep per grand reveal card: gold (legendary) or violet (epic).</summary>
    private void AddStreakEffect(Control parent, double delay, bool isStarforged)
    {
        // Starts hidden at a placeholder position; the real position is set when the sweep begins.
        var streak = new ColorRect
        {
            Color = isStarforged ? new Color(1.0f, 0.95f, 0.55f, 0.8f) : new Color(0.85f, 0.65f, 1.0f, 0.7f) ,
            CustomMinimumSize = new Vector2(96, 4),
            Position = new Vector2(-60, 18),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Visible = false,
        };
        // Added to the panel rather than the card's container so it never takes a layout row.
        AddChild(streak);

        // Sequence: wait, place and show, slide and fade together for 0.55s, then free.
        var tween = CreateTween();
        if (delay > 0)
        {
            tween.TweenInterval(delay);
        }
        // Placed over the card when the sweep begins, once the card has been laid out.
        tween.TweenCallback(Callable.From(() =>
        {
            // If the card is freed during the delay, the streak stays hidden but is still freed by
            // the final callback.
            if (GodotObject.IsInstanceValid(streak) && GodotObject.IsInstanceValid(parent))
            {
                streak.GlobalPosition = parent.GlobalPosition + new Vector2(-60, 18);
                streak.Visible = true;
            }
        }));
        // Sweep diagonally across the card while fading out, then free the streak.
        tween.TweenProperty(streak, "position", new Vector2(300, 8), 0.55f).AsRelative();
        tween.Parallel().TweenProperty(streak, "modulate", new Color(1.0f, 1.0f, 0.8f, 0.0f), 0.55f);
        tween.TweenCallback(Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(streak))
            {
                streak.QueueFree();
            }
        }));
    }

    private void EnsureDim()
    {
        // Reuses the existing dim rect, showing it again and restoring the 28/29 z order.
        if (_dimBg != null && GodotObject.IsInstanceValid(_dimBg))
        {
            _dimBg.Visible = true;
            _dimBg.ZIndex = 28;
            ZIndex = 29; // above dim
            return;
        }
        _dimBg = new ColorRect
        {
            Color = new Color(0, 0, 0, 0.58f),
            ZIndex = 28,
        };
        // FullRect anchors stretch the rect over its parent. It is added as the panel's sibling,
        // so the panel at z 29 draws above it.
        _dimBg.SetAnchorsPreset(LayoutPreset.FullRect);
        var parent = GetParent();
        // Without a parent, the rect is kept but not attached, and the panel's z index is left
        // unchanged.
        if (parent != null)
        {
            parent.AddChild(_dimBg);
            ZIndex = 29;
        }
    }

    /// <summary>
    /// Unlisted rarities fall back to white.
    /// </summary>
    private Color GetRarityColor(HeroRarity r) => r switch
    {
        HeroRarity.Iron    => new Color(0.55f, 0.55f, 0.60f, 1f),
        HeroRarity.Bronze  => new Color(0.40f, 0.65f, 0.45f, 1f),
        HeroRarity.Silver      => new Color(0.55f, 0.75f, 0.95f, 1f),
        HeroRarity.Gold      => new Color(0.75f, 0.55f, 0.90f, 1f),
        HeroRarity.Starforged => new Color(1f, 0.95f, 0.70f, 1f),
        _ => Colors.White,
    };

    /// <summary>
    /// Only the three top rarities get their own glyph; Iron, Bronze and any other value use the
    /// plain star.
    /// </summary>
    private string GetRarityGlyph(HeroRarity r) => r switch
    {
        HeroRarity.Starforged => "🌟",
        HeroRarity.Gold      => "✨",
        HeroRarity.Silver      => "☄️",
        _ => "★",
    };
}
