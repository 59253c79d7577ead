/*
 * Shows a centred Godot panel where the player assigns roster heroes to posts on each wall layer.
 * The posted hero ids and the slot caps for each layer come from the server and are held in
 * _currentPosts and _maxSlots. OpenForLayer calls RefreshAndRebuild, which loads hero definitions
 * when none are cached, then the wall state and the roster, and then calls Rebuild to redraw one
 * card per WallLayer value, with a dropdown row for each slot. Picking an entry, clearing a slot
 * or auto-filling sends a request to the server and then reloads. The _busy flag keeps these
 * server round trips from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;
using HeroDefinition = Kingdom.Shared.Heroes.HeroDefinition;

/// <summary>
/// Wall Defense & Keep Posts: assign your Starwardens to post on Outer, Middle, Inner walls, or Keep.
/// Rampart wall skills apply while posted. Auto-fill is requested from the server.
/// Marching heroes are shown as Vacant (away) until their march returns.
/// </summary>
public partial class WallDefensePanel : Panel
{
    private VBoxContainer _main = null!;
    private Label _title = null!;
    private Label _subtitle = null!;
    private ScrollContainer _scroll = null!;
    private GridContainer _layersGrid = null!;
    private Button _autoBtn = null!;
    private Button _refreshBtn = null!;
    private Button _closeBtn = null!;
    private Label _status = null!;

    /// <summary>
    /// Hero ids posted on each layer, as last received from the server. A successful load replaces
    /// the whole dictionary. A list may be shorter than the layer's capacity, so readers pad a copy
    /// with empty strings.
    /// </summary>
    private Dictionary<WallLayer, List<string>> _currentPosts = new();
    /// <summary>
    /// Slot capacity for each layer from the server. Where a layer has no entry, Rebuild and
    /// AssignHeroToSlotAsync fall back to WallDefenseRules.GetMaxPosts.
    /// </summary>
    private Dictionary<WallLayer, int> _maxSlots = new();
    /// <summary>
    /// True while a server round trip is running. RefreshAndRebuild, AssignHeroToSlotAsync and
    /// OnAutoFill return at once while it is set, and the RosterChanged handler skips its rebuild.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Layer number given to OpenForLayer. Rebuild maps 1, 2, 3 and 0 to Outer, Middle, Inner and
    /// Keep; any other value highlights no card.
    /// </summary>
    private int _focusLayer;

    /// <summary>
    /// Builds the fixed control tree once. The layer cards themselves are created later by Rebuild
    /// inside _layersGrid.
    /// </summary>
    public override void _Ready()
    {
        Name = "WallDefensePanel";
        ClipContents = true;
        ZIndex = 26;
        CustomMinimumSize = new Vector2(640, 480);
        // All four anchors sit at the parent's centre, so the offsets of ±320 and ±240 below give
        // a 640×480 box centred on the parent, the same size as the minimum.
        AnchorLeft = 0.5f; AnchorTop = 0.5f; AnchorRight = 0.5f; AnchorBottom = 0.5f;
        OffsetLeft = -320; OffsetTop = -240; OffsetRight = 320; OffsetBottom = 240;

        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.080f, 0.100f, 0.150f, 0.98f),
            BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2,
            BorderColor = new Color(0.42f, 0.60f, 0.80f, 1f),
            CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
        };
        AddThemeStyleboxOverride("panel", style);

        _main = new VBoxContainer();
        _main.SetAnchorsPreset(LayoutPreset.FullRect);
        _main.OffsetLeft = 16; _main.OffsetRight = -16; _main.OffsetTop = 14; _main.OffsetBottom = -14;
        _main.AddThemeConstantOverride("separation", 8);
        AddChild(_main);

        var header = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _title = new Label
        {
            Text = "⭐ Starwarden Wall Defense Posts",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _title.AddThemeFontSizeOverride("font_size", 17);
        _title.AddThemeColorOverride("font_color", new Color(1f, 0.90f, 0.45f, 1f));
        header.AddChild(_title);
        var close = new Button { Text = "✕" };
        close.CustomMinimumSize = new Vector2(32, 28);
        close.TooltipText = "Close Wall Defense Posts";
        close.Pressed += () => Visible = false;
        header.AddChild(close);
        _main.AddChild(header);

        _subtitle = new Label
        {
            Text = "Post Starwardens on each wall layer & Keep. Rampart skills apply only while posted. " +
                   "Marching makes a post Vacant (away) until return.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _subtitle.AddThemeFontSizeOverride("font_size", 11);
        _subtitle.AddThemeColorOverride("font_color", new Color(0.78f, 0.86f, 0.95f, 1f));
        _main.AddChild(_subtitle);

        _scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _main.AddChild(_scroll);

        // Two columns make the layer cards wrap two per row. Rebuild sets this again each time it
        // redraws.
        _layersGrid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _layersGrid.AddThemeConstantOverride("h_separation", 10);
        _layersGrid.AddThemeConstantOverride("v_separation", 10);
        _scroll.AddChild(_layersGrid);

        var footer = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        footer.Alignment = BoxContainer.AlignmentMode.Center;
        footer.AddThemeConstantOverride("separation", 10);

        _autoBtn = new Button { Text = "⚡ Auto-Fill Best Idle" };
        _autoBtn.CustomMinimumSize = new Vector2(190, 34);
        _autoBtn.TooltipText = "Automatically fill empty wall posts with your highest-Power class-suited idle Starwardens.";
        // Auto-fill runs on the server. The panel only reports the result and reloads afterwards.
        _autoBtn.Pressed += async () => await OnAutoFill();
        footer.AddChild(_autoBtn);

        _refreshBtn = new Button { Text = "🔄 Refresh" };
        _refreshBtn.CustomMinimumSize = new Vector2(100, 34);
        _refreshBtn.Pressed += async () => await RefreshAndRebuild();
        footer.AddChild(_refreshBtn);

        _closeBtn = new Button { Text = "Close" };
        _closeBtn.CustomMinimumSize = new Vector2(90, 34);
        _closeBtn.Pressed += () => Visible = false;
        footer.AddChild(_closeBtn);

        _main.AddChild(footer);

        _status = new Label
        {
            Text = "Select a Starwarden for any post slot, or use Auto-Fill.",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _status.AddThemeFontSizeOverride("font_size", 11);
        _status.AddThemeColorOverride("font_color", new Color(0.85f, 0.92f, 1f, 1f));
        _main.AddChild(_status);

        if (HeroState.Instance != null)
        {
            // The subscription is only made if HeroState exists when _Ready runs. While a request
            // is in flight the handler skips its rebuild, because RefreshAndRebuild ends with a
            // Rebuild anyway.
            HeroState.Instance.RosterChanged += () =>
            {
                if (Visible && !_busy) Rebuild();
            };
        }

        // The panel starts hidden, and OpenForLayer is what shows it.
        Visible = false;
    }

    /// <summary>
    /// This is async void, so callers cannot await the load. The focus layer is stored before
    /// loading so the Rebuild at the end of the load picks it up.
    /// </summary>
    public async void OpenForLayer(int layer)
    {
        Visible = true;
        MoveToFront();
        _focusLayer = layer;
        await RefreshAndRebuild();
    }

    /// <summary>
    /// Loads in this order: definitions if none are cached, then the wall posts, then the roster,
    /// then the world markers. It rebuilds the grid even when loading fails, so the panel always
    /// shows whatever data it holds.
    /// </summary>
    private async Task RefreshAndRebuild()
    {
        if (_busy) return;
        _busy = true;
        _status.Text = "Loading wall posts from server...";
        try
        {
            // Hero definitions are fetched only while the HeroState cache is empty; Item1 takes
            // the first element of the returned tuple.
            if (HeroState.Instance != null && HeroState.Instance.Definitions.Count == 0 && NetworkClient.Instance != null)
            {
                var defs = (await NetworkClient.Instance.GetHeroDefinitionsAsync()).Item1;
                HeroState.Instance.UpdateDefinitions(defs, null);
            }

            // If NetworkClient.Instance is null here, the dereference throws. The catch block
            // turns that into a "Load error" status.
            var state = await NetworkClient.Instance!.GetWallDefenseAsync();
            // On a null or unsuccessful reply, the previous posts and caps are kept. Null
            // dictionaries in a successful reply become empty ones, so later TryGetValue calls do
            // not throw.
            if (state != null && state.Success)
            {
                _currentPosts = state.Posts ?? new Dictionary<WallLayer, List<string>>();
                _maxSlots = state.MaxSlots ?? new Dictionary<WallLayer, int>();
            }

            if (HeroState.Instance != null)
            {
                var roster = await NetworkClient.Instance.GetHeroRosterAsync();
                if (roster != null)
                    HeroState.Instance.UpdateRoster(roster);
            }

            // Passes the same post dictionary to the game loop so the in-world wall markers match
            // the panel.
            GameLoopManager.Instance?.RefreshWallPostMarkers(_currentPosts);
            _status.Text = "Assign Starwardens below. Rampart skills are active on wall posts.";
        }
        catch (Exception ex)
        {
            _status.Text = "Load error: " + ex.Message;
        }
        // Reached after success or after a caught error. _busy is cleared before Rebuild so that
        // later clicks are accepted.
        _busy = false;
        Rebuild();
    }

    private void Rebuild()
    {
        // QueueFree defers deletion to the end of the frame. The old cards are released there,
        // while the new ones are added right away.
        foreach (var child in _layersGrid.GetChildren())
        {
            child.QueueFree();
        }

        _layersGrid.Columns = 2;

        // When no roster is loaded, an empty list is used, so every dropdown shows only its Vacant
        // entry.
        var roster = HeroState.Instance?.CurrentRoster?.OwnedHeroes ?? new List<PlayerHeroDto>();
        // Collects layer, class and stats for each posted hero that is in the roster, has a
        // definition and is not marching. Marching heroes add nothing to the bonuses. The full
        // list, covering every layer, is passed to AggregateBonuses for each layer.
        var wallHeroStats = new List<(WallLayer layer, HeroClass cls, HeroStats stats)>();
        foreach (var kv in _currentPosts)
        {
            foreach (var hid in kv.Value ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(hid)) continue;
                // Ids are matched case-insensitively here, as they are everywhere else in this
                // class.
                var h = roster.FirstOrDefault(x => string.Equals(x.Id, hid, StringComparison.OrdinalIgnoreCase));
                var def = HeroDefinitionLoader.GetHero(hid);
                if (h != null && def != null && h.AssignmentState != HeroAssignmentState.Marching)
                    wallHeroStats.Add((kv.Key, def.Class, h.Stats));
            }
        }

        WallLayer? focusWall = _focusLayer switch
        {
            1 => WallLayer.Outer,
            2 => WallLayer.Middle,
            3 => WallLayer.Inner,
            0 => WallLayer.Keep,
            _ => null
        };

        foreach (WallLayer wl in Enum.GetValues(typeof(WallLayer)))
        {
            // Capacity comes from the server when present, otherwise from the rules default.
            int cap = _maxSlots.TryGetValue(wl, out var c) ? c : WallDefenseRules.GetMaxPosts(wl);
            // Copies the list so padding never changes _currentPosts. For example, a cap of 3 with
            // posts ["a"] gives ["a", "", ""].
            var slots = _currentPosts.TryGetValue(wl, out var lst) ? new List<string>(lst) : new List<string>();
            while (slots.Count < cap) slots.Add("");

            bool isFocus = focusWall.HasValue && focusWall.Value == wl;

            var panel = new PanelContainer
            {
                ClipContents = true,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(270, 0),
            };
            var panelStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.110f, 0.140f, 0.210f, 0.96f),
                BorderWidthLeft = isFocus ? 2 : 1,
                BorderWidthTop = isFocus ? 2 : 1,
                BorderWidthRight = isFocus ? 2 : 1,
                BorderWidthBottom = isFocus ? 2 : 1,
                BorderColor = isFocus ? new Color(0.95f, 0.80f, 0.30f, 1f) : new Color(0.30f, 0.44f, 0.62f, 0.9f),
                CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8, CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
                ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 8, ContentMarginBottom = 8,
            };
            panel.AddThemeStyleboxOverride("panel", panelStyle);

            var vbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            vbox.AddThemeConstantOverride("separation", 5);
            panel.AddChild(vbox);

            // Counts only the non-blank ids, so the title reads, for example, "(1/3)" for the
            // padded example above.
            int filled = slots.Count(id => !string.IsNullOrWhiteSpace(id));
            // Computes the combined bonus of the layer from wallHeroStats, so heroes who are
            // marching or missing from the roster do not count.
            var effect = WallDefenseRules.AggregateBonuses(wl, wallHeroStats);
            string effectLine = WallDefenseRules.FormatPostBonus(wl, effect);

            string title = wl switch
            {
                WallLayer.Outer => $"🛡️ Outer Wall ({filled}/{cap})",
                WallLayer.Middle => $"🧱 Middle Wall ({filled}/{cap})",
                WallLayer.Inner => $"⚔️ Inner Wall ({filled}/{cap})",
                WallLayer.Keep => $"👑 Keep Commander ({filled}/{cap})",
                _ => $"{wl} ({filled}/{cap})",
            };

            var headerRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            var tLbl = new Label { Text = title, SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
            tLbl.AddThemeFontSizeOverride("font_size", 13);
            tLbl.AddThemeColorOverride("font_color", new Color(0.98f, 0.92f, 0.68f, 1f));
            headerRow.AddChild(tLbl);
            var effectLbl = new Label
            {
                Text = effectLine,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            effectLbl.AddThemeFontSizeOverride("font_size", 11);
            effectLbl.AddThemeColorOverride("font_color", new Color(0.55f, 0.95f, 0.72f, 1f));
            headerRow.AddChild(effectLbl);
            vbox.AddChild(headerRow);

            var guide = WallDefenseRules.GetLayerRoleSummary(wl);
            var guideLbl = new Label
            {
                Text = $"Suited: {guide}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            guideLbl.AddThemeFontSizeOverride("font_size", 10);
            guideLbl.AddThemeColorOverride("font_color", new Color(0.68f, 0.78f, 0.9f, 1f));
            vbox.AddChild(guideLbl);

            // Only cap rows are drawn. idx is a fresh copy for each pass, so each row's handlers
            // keep their own slot number.
            for (int i = 0; i < cap; i++)
            {
                int idx = i;
                string curLayerHeroId = (idx < slots.Count) ? (slots[idx] ?? "") : "";
                var slotControl = BuildPostSlotControl(wl, idx, curLayerHeroId, roster);
                vbox.AddChild(slotControl);
            }

            _layersGrid.AddChild(panel);
        }
    }

    /// <summary>
    /// Builds one slot row: a portrait when the slot is filled, a dropdown of the whole roster, a
    /// clear button when filled, and a line previewing the hero's bonus.
    /// </summary>
    private Control BuildPostSlotControl(WallLayer wl, int slotIdx, string currentHeroId, List<PlayerHeroDto> roster)
    {
        var vb = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        vb.AddThemeConstantOverride("separation", 2);

        var hb = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hb.AddThemeConstantOverride("separation", 4);

        if (!string.IsNullOrWhiteSpace(currentHeroId))
        {
            var def = HeroDefinitionLoader.GetHero(currentHeroId);
            var miniPortrait = StarwardenArtLoader.CreateFramedPortrait(
                currentHeroId, StarwardenArtType.Icon, new Vector2(28, 28),
                def?.Rarity ?? HeroRarity.Iron,
                def?.Class ?? HeroClass.Blade,
                false, null,
                HeroDefinitionLoader.GetHeroDisplayName(currentHeroId),
                1, 4);
            hb.AddChild(miniPortrait);
        }

        var option = new OptionButton();
        option.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        option.CustomMinimumSize = new Vector2(140, 28);
        option.FitToLongestItem = false;
        option.ClipText = true;
        option.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        option.AddThemeFontSizeOverride("font_size", 11);

        // optionHeroIds runs parallel to the dropdown items: entry i is the hero id for item i.
        // Item 0 is Vacant, with an empty id.
        var optionHeroIds = new List<string> { "" };
        option.AddItem($"Post #{slotIdx + 1}: (Vacant)", 0);

        // Lists every roster hero, including marching and already-posted ones. Suited heroes come
        // first, since true sorts above false in descending order, and each group is sorted by
        // power, highest first.
        var suitedIdle = roster
            .OrderByDescending(h => IsSuited(h, wl))
            .ThenByDescending(h => GetHeroPower(h))
            .ToList();

        int selectedIdx = 0;
        for (int i = 0; i < suitedIdle.Count; i++)
        {
            var hero = suitedIdle[i];
            var def = HeroDefinitionLoader.GetHero(hero.Id);
            string heroName = HeroDefinitionLoader.GetHeroDisplayName(hero.Id);
            string role = def != null ? def.Class.ToString() : "Hero";
            bool suited = IsSuited(hero, wl);
            long power = GetHeroPower(hero);

            bool isMarching = hero.AssignmentState == HeroAssignmentState.Marching;
            string postLabel = "";
            if (isMarching)
            {
                // A marching hero is tagged as away rather than showing a layer, even if it holds
                // a post.
                postLabel = " [Vacant (away)]";
            }
            else if (hero.WallPostLayer.HasValue)
            {
                // Show "On <layer>" for every occupied post that isn't this slot.
                bool isThisSlot = wl == hero.WallPostLayer.Value &&
                                  string.Equals(hero.Id, currentHeroId, StringComparison.OrdinalIgnoreCase);
                if (!isThisSlot)
                {
                    postLabel = $" [On {hero.WallPostLayer.Value}]";
                }
            }

            string suitPrefix = suited ? "★ " : "";
            string displayStr = $"#{slotIdx + 1}: {suitPrefix}{heroName} ({role} · Pwr {power:N0}){postLabel}";

            // Every pass adds exactly one item and one id, so itemIdx is also the hero's index in
            // optionHeroIds.
            int itemIdx = option.ItemCount;
            option.AddItem(displayStr, itemIdx);
            optionHeroIds.Add(hero.Id);

            if (string.Equals(hero.Id, currentHeroId, StringComparison.OrdinalIgnoreCase))
            {
                selectedIdx = itemIdx;
            }
        }

        // If the posted hero is not in the roster, no item matches, and the dropdown shows Vacant
        // even though the slot is filled.
        option.Selected = selectedIdx;
        // Any choice, including Vacant, is sent at once. For example, choosing item 3 posts
        // optionHeroIds[3] into this slot.
        option.ItemSelected += async (long idx) =>
        {
            int i = (int)idx;
            if (i >= 0 && i < optionHeroIds.Count)
            {
                string chosenHeroId = optionHeroIds[i];
                await AssignHeroToSlotAsync(wl, slotIdx, chosenHeroId);
            }
        };

        hb.AddChild(option);

        if (!string.IsNullOrWhiteSpace(currentHeroId))
        {
            var clearBtn = new Button { Text = "✕" };
            clearBtn.CustomMinimumSize = new Vector2(28, 28);
            clearBtn.TooltipText = "Unassign Starwarden from this post";
            clearBtn.AddThemeFontSizeOverride("font_size", 11);
            // Clearing sends an empty id, which AssignHeroToSlotAsync treats as an unassign.
            clearBtn.Pressed += async () => await AssignHeroToSlotAsync(wl, slotIdx, "");
            hb.AddChild(clearBtn);
        }

        vb.AddChild(hb);

        // The effect line appears only for a filled slot. It stays empty if the hero is not
        // marching but lacks a definition or roster entry.
        if (!string.IsNullOrWhiteSpace(currentHeroId))
        {
            var currHero = roster.FirstOrDefault(x => string.Equals(x.Id, currentHeroId, StringComparison.OrdinalIgnoreCase));
            var def = HeroDefinitionLoader.GetHero(currentHeroId);
            bool marching = currHero != null && currHero.AssignmentState == HeroAssignmentState.Marching;
            var effectLbl = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            effectLbl.AddThemeFontSizeOverride("font_size", 10);
            if (marching)
            {
                effectLbl.Text = "⚠️ Vacant (away) — Marching; post bonus paused until return";
                effectLbl.AddThemeColorOverride("font_color", new Color(1f, 0.72f, 0.32f, 1f));
            }
            else if (def != null && currHero != null)
            {
                var skill = HeroDefinitionLoader.GetSkill(def.RampartSkillId);
                string sName = skill != null ? HeroDefinitionLoader.GetSkillDisplayName(def.RampartSkillId) : "Rampart";
                // The skill level defaults to 1 when the hero has no level map, the definition has
                // no rampart skill id, or the map has no entry for that id.
                int sLevel = currHero.SkillLevels != null && !string.IsNullOrEmpty(def.RampartSkillId)
                    && currHero.SkillLevels.TryGetValue(def.RampartSkillId, out var lvl) ? lvl : 1;
                // Previews this one hero's bonus on its own, apart from the combined figure in the
                // card header.
                var simBonus = WallDefenseRules.GetPostBonus(wl, def.Class, currHero.Stats, skill, sLevel);
                string e = WallDefenseRules.FormatPostBonus(wl, simBonus);
                effectLbl.Text = $"✓ {e} · Rampart: {sName} (Lv.{sLevel})";
                effectLbl.AddThemeColorOverride("font_color", new Color(0.62f, 0.94f, 0.74f, 1f));
            }
            vb.AddChild(effectLbl);
        }

        return vb;
    }

    /// <summary>
    /// Rebuilds the whole layer list locally, writes the choice into the slot, removes the same
    /// hero from the layer's other slots and sends the non-blank ids. It then reloads and restores
    /// the result message.
    /// </summary>
    private async Task AssignHeroToSlotAsync(WallLayer layer, int slot, string chosenHeroId)
    {
        if (_busy) return;
        _busy = true;

        try
        {
            // Uses the same capacity fallback and padding as Rebuild, so slot numbers here match
            // the rows drawn there.
            int cap = _maxSlots.TryGetValue(layer, out var c) ? c : WallDefenseRules.GetMaxPosts(layer);
            var currentSlots = _currentPosts.TryGetValue(layer, out var lst) ? new List<string>(lst) : new List<string>();
            while (currentSlots.Count < cap) currentSlots.Add("");

            // A slot outside the padded list is ignored, but the unchanged list is still sent.
            if (slot >= 0 && slot < currentSlots.Count)
            {
                currentSlots[slot] = chosenHeroId ?? "";
            }

            // Removes duplicates within this layer only. For example, with ["a", "b", ""],
            // choosing "a" for slot 2 gives ["", "b", "a"].
            if (!string.IsNullOrWhiteSpace(chosenHeroId))
            {
                for (int i = 0; i < currentSlots.Count; i++)
                {
                    if (i != slot && string.Equals(currentSlots[i], chosenHeroId, StringComparison.OrdinalIgnoreCase))
                    {
                        currentSlots[i] = "";
                    }
                }
            }

            // Blank slots are dropped, so gaps are not sent. The example above is sent as ["b",
            // "a"].
            var compact = currentSlots.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            var result = await NetworkClient.Instance!.SetWallPostsAsync(layer, compact);
            if (string.IsNullOrWhiteSpace(chosenHeroId))
            {
                // A null result counts as a failure and uses the fallback text.
                _status.Text = result?.Success == true ? $"Unassigned post #{slot + 1} on {layer}." : (result?.Message ?? "Failed to unassign.");
            }
            else
            {
                string hName = HeroDefinitionLoader.GetHeroDisplayName(chosenHeroId);
                _status.Text = result?.Success == true ? $"Posted {hName} on {layer}!" : (result?.Message ?? "Failed to assign.");
            }
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }

        // _busy is released before the refresh is awaited. RefreshAndRebuild checks _busy itself
        // and would return early if it were still set. The result is shown again after the
        // refresh, whose own status text would otherwise replace it.
        _busy = false;
        string message = _status.Text;
        await RefreshAndRebuild();
        _status.Text = message;
    }

    /// <summary>
    /// A hero with no definition is never suited, so it sorts below suited heroes and gets no star.
    /// </summary>
    private bool IsSuited(PlayerHeroDto h, WallLayer l)
    {
        var def = HeroDefinitionLoader.GetHero(h.Id);
        if (def == null) return false;
        return WallDefenseRules.IsClassSuited(l, def.Class);
    }

    /// <summary>
    /// Uses the stat calculator when a definition exists. Otherwise it sums the six stats and
    /// multiplies by one more than the level; for example, a stat sum of 60 at level 4 gives 300.
    /// </summary>
    private long GetHeroPower(PlayerHeroDto h)
    {
        var def = HeroDefinitionLoader.GetHero(h.Id);
        if (def != null)
        {
            return HeroStatCalculator.CalculatePower(h.Stats, h.Level, h.Stars, def.Rarity);
        }
        return (long)(h.Stats.Might + h.Stats.Arcana + h.Stats.Guard + h.Stats.Vitality + h.Stats.Swiftness + h.Stats.Command) * (1 + h.Level);
    }

    /// <summary>
    /// Asks the server to fill empty posts, then reloads. The server's message is shown when
    /// present, and "Auto-fill complete." or "Auto-fill failed." otherwise.
    /// </summary>
    private async Task OnAutoFill()
    {
        if (_busy) return;
        _busy = true;
        _status.Text = "Auto-filling empty posts with best-suited idle Starwardens...";
        var res = await NetworkClient.Instance!.AutoFillWallPostsAsync();
        string msg = res?.Success == true ? (res.Message ?? "Auto-fill complete.") : (res?.Message ?? "Auto-fill failed.");
        // As in AssignHeroToSlotAsync, the flag is cleared before the refresh and the saved
        // message is put back after it.
        _busy = false;
        await RefreshAndRebuild();
        _status.Text = msg;
    }
}
