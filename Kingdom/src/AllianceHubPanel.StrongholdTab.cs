/*
 * Builds the Capital tab of the alliance hub from the cached capital state, the owned-hero list,
 * the zone/banner list and the player's user id, and adds the action handlers the hub's tabs call.
 * The tab is rebuilt from scratch on each render: stats and navigation buttons, a commander strip,
 * one tab per wall layer with its posts, a hero-to-post assignment row, a relocation picker
 * limited to eligible alliance zones, and a registry of the alliance's banners. Every server
 * action follows one pattern: call NetworkClient, show the response message in green or salmon,
 * store any returned snapshot in the panel's cached field, then await RefreshAllAndRebuildAsync so
 * the rebuilt UI reads the new state.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.DarkRealm;
using Kingdom.Shared.Heroes;

using System;

public partial class AllianceHubPanel : PanelContainer
{
    // Inputs of RenderCapitalTab: the owned heroes and the world zones with their banners as raw
    // JSON arrays, and the player's user id as zone banners name it (AttachedUserId). Each stays
    // unset (null) until loaded, and the tab then leaves out the parts that need it.
    private System.Text.Json.JsonElement? _ownedHeroesData;
    private System.Text.Json.JsonElement? _zonesData;
    private string? _myUserId;

    private void RenderCapitalTab(VBoxContainer c, AllianceDetailDto detail)
    {
        // Until the capital snapshot arrives, the tab shows only a loading line. None of the
        // controls below are built, so nothing here runs against a null capital.
        if (_capitalData == null)
        {
            c.AddChild(new Label { Text = "Loading Capital stronghold system defenses..." });
            return;
        }

        var cap = _capitalData;

        c.AddChild(new Label { Text = "--- CAPITAL STRONGHOLD SYSTEM ---", Modulate = new Color(0.85f, 0.65f, 0.15f, 1f) });
        
        // Interactions Row
        var btnRow = new HBoxContainer();
        c.AddChild(btnRow);
        var jumpBtn = new Button
        {
            Text = "🗺️ Jump to World Map Coordinates",
            TooltipText = $"Execute GameLoopManager View Switch to Zone #{cap.ZoneId} ({cap.WorldX}, {cap.WorldY})"
        };
        // The panel hides itself before the view switch. EnterCapitalViewAsync is started but not
        // awaited, so the handler returns at once.
        jumpBtn.Pressed += () =>
        {
            Visible = false;
            GameLoopManager.Instance?.EnterCapitalViewAsync();
        };
        btnRow.AddChild(jumpBtn);

        // This is read once at build time and only chooses the button text. The press handler
        // checks IsInCapitalView again, so the action is still correct if the view changed after
        // the tab was built.
        bool inCapitalView = GameLoopManager.Instance?.IsInCapitalView == true;
        var viewBtn = new Button
        {
            Text = inCapitalView ? "🔙 Return to Live World Metropolis" : "🏰 Enter Capital Defense Metropolis",
            TooltipText = inCapitalView ? "Return from metropolis → back to where you were (zone + position restored)." : "Go straight to the capital pocket-map (top-down wall fortress) without a reposition press.",
            CustomMinimumSize = new Vector2(220, 30)
        };
        viewBtn.Pressed += () =>
        {
            Visible = false;
            if (GameLoopManager.Instance != null)
            {
                if (GameLoopManager.Instance.IsInCapitalView)
                {
                    GameLoopManager.Instance.ExitCapitalView(returnToWorldMap: true);
                }
                else
                {
                    // When not already in the capital view, this opens the capital's banner node
                    // for reinforcement, using the node id and world coordinates from the cached
                    // snapshot.
                    GameLoopManager.Instance.OpenBannerNodeForReinforce(cap.NodeId, cap.WorldX, cap.WorldY);
                }
            }
        };
        btnRow.AddChild(viewBtn);

        c.AddChild(new Label { Text = $"Location: {cap.ZoneName} at ({cap.WorldX}, {cap.WorldY}) | Defense level {cap.Level} of {cap.MaxLevel} (WB2)" });
        c.AddChild(new Label { Text = $"Troop Capacity: {cap.TotalTroopsStationed:N0} stationed across defensive walls posts (limit: {cap.MaxGarrison:N0})" });

        // The bar's range is 0 to 100, so it takes the rounded percentage rather than the raw
        // integrity values, which go in the label below. For example, 73.6% becomes 74.
        var integrityBar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = Mathf.RoundToInt(cap.IntegrityPercent),
            TooltipText = "Structural integrity of the stronghold walls",
            CustomMinimumSize = new Vector2(600, 18)
        };
        c.AddChild(new Label { Text = $"Fortress Wall Integrity: {cap.CurrentIntegrity:N0} / {cap.MaxIntegrity:N0} ({cap.IntegrityPercent:F0}%)" });
        c.AddChild(integrityBar);

        // Equipment Station status
        string eqText = cap.AssignedHeroName != null 
            ? $"🛡️ Equipped Stationed Commander: [{cap.AssignedHeroName}] (Lvl {cap.AssignedHeroLevel} {cap.AssignedHeroClass}) — Wall Defense Base: {cap.AssignedHeroWallBoostRate*100f:F1}% | DR Training Base: {cap.AssignedHeroDarkRealmBoostRate*100f:F1}%"
            : $"⚠️ COMMANDER REQUIRED: Drag a Commissioned Hero into the equipment below";

        var eqRect = new ColorRect
        {
            CustomMinimumSize = new Vector2(600, 45),
            Color = cap.AssignedHeroName != null ? new Color(0.12f, 0.11f, 0.09f, 0.85f) : new Color(0.18f, 0.11f, 0.09f, 0.85f),
        };
        c.AddChild(eqRect);
        var eqLabel = new Label
        {
            Text = eqText,
            Modulate = cap.AssignedHeroName != null ? new Color(0.94f, 0.86f, 0.36f) : new Color(0.79f, 0.43f, 0.31f),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        eqRect.AddChild(eqLabel);

        c.AddChild(new Label { Text = "--- Stronghold Defensive Post Layout (2 Posts per Wall/Gate Segment) ---", Modulate = new Color(0.48f, 0.83f, 1f) });
        
        // Hero assignment grid grouped by layers
        var tabs = new TabContainer();
        tabs.CustomMinimumSize = new Vector2(640, 195);
        c.AddChild(tabs);

        // Each wall layer becomes one TabContainer page, and the page's tab title comes from the
        // ScrollContainer's Name (layer.Label). Layers are sorted by their Layer value and posts
        // by WallId, so the order is stable across rebuilds.
        foreach (var layer in cap.Layers.OrderBy(l => l.Layer))
        {
            var layerGridScroll = new ScrollContainer { Name = layer.Label };
            var layerGrid = new GridContainer { Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            layerGridScroll.AddChild(layerGrid);
            tabs.AddChild(layerGridScroll);

            foreach (var post in layer.Posts.OrderBy(p => p.WallId))
            {
                var postPanel = new PanelContainer
                {
                    CustomMinimumSize = new Vector2(200, 75)
                };
                // Style, border and title colour all depend only on whether HeroId is null:
                // reddish for an empty post, greenish for a manned one.
                var pStyle = new StyleBoxFlat
                {
                    BgColor = post.HeroId == null ? new Color(0.13f, 0.08f, 0.08f, 0.8f) : new Color(0.08f, 0.13f, 0.09f, 0.9f),
                    BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2,
                    BorderColor = post.HeroId == null ? new Color(0.45f, 0.18f, 0.18f, 0.6f) : new Color(0.35f, 0.55f, 0.3f, 0.8f)
                };
                postPanel.AddThemeStyleboxOverride("panel", pStyle);
                layerGrid.AddChild(postPanel);

                var postVbox = new VBoxContainer();
                postPanel.AddChild(postVbox);

                postVbox.AddChild(new Label
                {
                    Text = $"🛡️ {post.WallId}",
                    Modulate = post.HeroId == null ? new Color(0.65f, 0.35f, 0.35f) : new Color(0.48f, 0.83f, 1f)
                });

                // Both a HeroId and a non-empty HeroName are needed to show the hero line. A post
                // with an id but an empty name falls through to the disabled vacant button.
                if (post.HeroId != null && !string.IsNullOrEmpty(post.HeroName))
                {
                    postVbox.AddChild(new Label
                    {
                        Text = $"👤 [{post.HeroName}] (Lvl {post.HeroLevel} {post.HeroClass})",
                        Modulate = new Color(0.94f, 0.86f, 0.36f)
                    });
                    postVbox.AddChild(new Button
                    {
                        Text = "❌ Station Unassign",
                        Modulate = new Color(0.79f, 0.43f, 0.31f)
                    });
                }
                else
                {
                    postVbox.AddChild(new Button
                    {
                        Text = "⚠️ StationVacant",
                        Modulate = new Color(0.79f, 0.43f, 0.31f),
                        Disabled = true
                    });
                }
            }
        }

        c.AddChild(new Label { Text = "--- Tactical Equipment Assignment ---", Modulate = new Color(0.55f, 0.83f, 0.55f) });
        
        var assignRow = new HBoxContainer();
        c.AddChild(assignRow);
        var heroOpt = new OptionButton { CustomMinimumSize = new Vector2(180, 30) };
        var layerOpt = new OptionButton { CustomMinimumSize = new Vector2(110, 30) };
        var slotOpt = new OptionButton { CustomMinimumSize = new Vector2(60, 30) };
        
        assignRow.AddChild(heroOpt);
        assignRow.AddChild(layerOpt);
        assignRow.AddChild(slotOpt);

        // Item ids carry the WallLayer value and the slot number (1 or 2). The press handler reads
        // them back with GetItemId, so the display order and labels can change without changing
        // what is sent.
        layerOpt.AddItem("Outer Ring", (int)WallLayer.Outer);
        layerOpt.AddItem("Mid Ring", (int)WallLayer.Middle);
        layerOpt.AddItem("Inner Ring", (int)WallLayer.Inner);
        slotOpt.AddItem("Segment 1", 1);
        slotOpt.AddItem("Segment 2", 2);

        var heroIds = new List<string>();
        // Index 0 is a placeholder paired with an empty id, which keeps heroIds index-aligned with
        // heroOpt items. If the placeholder stays selected, the empty string is what gets sent as
        // the hero id.
        heroOpt.AddItem("Select Hero to Assign");
        heroIds.Add("");
        if (_ownedHeroesData.HasValue)
        {
            // The element is serialized and re-parsed into its own JsonDocument, which `using`
            // disposes at the end of this block. GetProperty throws if a hero entry lacks Class,
            // Name, Level, WallBoostPct or Id.
            using var doc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(_ownedHeroesData));
            foreach (var h in doc.RootElement.EnumerateArray())
            {
                heroOpt.AddItem($"[{h.GetProperty("Class").GetString()}] {h.GetProperty("Name").GetString()} (Lvl {h.GetProperty("Level").GetInt32()}, WB2 +{h.GetProperty("WallBoostPct").GetDouble():F1}%)");
                heroIds.Add(h.GetProperty("Id").GetString()!);
            }
        }

        var assignBtn = new Button
        {
            Text = "⭐ ASSIGN HERO",
            CustomMinimumSize = new Vector2(140, 30)
        };
        assignBtn.Pressed += async () =>
        {
            // The range check only guards the list index; index 0 passes it as well.
            if (heroOpt.Selected >= 0 && heroOpt.Selected < heroIds.Count)
            {
                var layerVal = (WallLayer)layerOpt.GetItemId(layerOpt.Selected);
                int slotVal = slotOpt.GetItemId(slotOpt.Selected);
                string hid = heroIds[heroOpt.Selected];

                // With no NetworkClient instance, the fallback completed task yields null. The
                // click then does nothing: no status and no rebuild.
                var resp = await (NetworkClient.Instance?.SetCapitalWallPostAsync(layerVal, slotVal, hid) ?? Task.FromResult<CapitalWallPostOpResponse?>(null));
                if (resp != null)
                {
                    SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
                    // The returned capital is stored before the rebuild, so the new tab shows the
                    // post-assignment layout even if the refresh does not replace it.
                    if (resp.Capital != null) _capitalData = resp.Capital;
                    await RefreshAllAndRebuildAsync();
                }
            }
        };
        assignRow.AddChild(assignBtn);

        // --- UNIVERSAL RELOCATION (3-SQUARE SITE SCANNER) ---
        c.AddChild(new Label { Text = "--- Universal Town Hall Relocation (3x3 Site Scanner) ---", Modulate = new Color(0.483f, 0.83f, 1f) });
        
        int innerR = DarkRealmBorderConstants.InnerRadius;
        int outerR = DarkRealmBorderConstants.OuterRadius;
        int hubXc = CapitalConstants.HubX;
        int hubYc = CapitalConstants.HubY;
        
        // A zone is eligible only if its Chebyshev distance from the hub lies in [InnerRadius,
        // OuterRadius] inclusive. For example, a zone 3 columns and 5 rows from the hub has
        // distance max(3, 5) = 5, and passes if 5 is within the radii. Without zone data the list
        // is empty, which leads to the warning below.
        var ownedZones = _zonesData.HasValue ? _zonesData.Value.EnumerateArray()
            .Where(z => {
                int zx = z.GetProperty("X").GetInt32();
                int zy = z.GetProperty("Y").GetInt32();
                int dist = Mathf.Max(Mathf.Abs(zx - hubXc), Mathf.Abs(zy - hubYc));
                if (dist < innerR || dist > outerR) return false;
                if (!z.TryGetProperty("Banners", out var banners)) return false;
                // A zone qualifies only if one of its banners has a string AllianceId that parses
                // to this alliance's id and a Kind of Stronghold or Outpost. Landmark banners do
                // not make a zone eligible here, though the registry below lists them.
                return banners.EnumerateArray().Any(b => b.TryGetProperty("AllianceId", out var ba) && ba.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(ba.GetString(), out var gid) && gid == detail.Summary.Id && (b.GetProperty("Kind").GetString() is "Stronghold" or "Outpost"));
            }).ToList() : new List<System.Text.Json.JsonElement>();

        if (ownedZones.Count == 0)
        {
            c.AddChild(new Label { Text = $"⚠️ Your alliance must own an active Stronghold or Outpost banner inside the legal non-hub relocation ring (Chebyshev distance {innerR} to {outerR} from ({hubXc}, {hubYc})) to have any valid relocation sites!", Modulate = new Color(0.8f, 0.4f, 0.4f) });
        }
        else
        {
            var moveRow = new HBoxContainer();
            c.AddChild(moveRow);
            
            var moveZoneOpt = new OptionButton { CustomMinimumSize = new Vector2(220, 30) };
            // Both spin boxes clamp to 0–800, so scan results or typed values outside that range
            // are cut to the bounds before a move is sent.
            var moveXSpin = new SpinBox { MinValue = 0, MaxValue = 800, Step = 1, Value = 0, Prefix = "X:", CustomMinimumSize = new Vector2(120, 30), TooltipText = "World X" };
            var moveYSpin = new SpinBox { MinValue = 0, MaxValue = 800, Step = 1, Value = 0, Prefix = "Y:", CustomMinimumSize = new Vector2(120, 30), TooltipText = "World Y" };
            
            moveRow.AddChild(moveZoneOpt);
            moveRow.AddChild(moveXSpin);
            moveRow.AddChild(moveYSpin);

            var moveZoneIds = new List<int>();
            foreach (var z in ownedZones)
            {
                string zName = z.GetProperty("Name").GetString() ?? "Zone";
                int zX = z.GetProperty("X").GetInt32();
                int zY = z.GetProperty("Y").GetInt32();
                int zId = z.GetProperty("ZoneId").GetInt32();
                moveZoneOpt.AddItem($"[{zX}, {zY}] {zName}");
                moveZoneIds.Add(zId);
                // The current capital zone is preselected if it is in the list; otherwise the
                // OptionButton keeps its default selection.
                if (zId == cap.ZoneId) moveZoneOpt.Selected = moveZoneIds.Count - 1; // pre-select current stronghold
            }

            var scanBtn = new Button
            {
                Text = "🔍 SCAN 3x3 SITE",
                TooltipText = "Scan the selected zone for an empty clearing terrain that can host the 3x3 town hall footprint",
                CustomMinimumSize = new Vector2(140, 30)
            };
            scanBtn.Pressed += async () =>
            {
                if (moveZoneOpt.Selected >= 0 && moveZoneOpt.Selected < moveZoneIds.Count)
                {
                    // The scan asks the server for a site with coordinates (0, 0). A returned
                    // position with both WorldX and WorldY above zero counts as a located site.
                    int targetZone = moveZoneIds[System.Math.Clamp(moveZoneOpt.Selected, 0, moveZoneIds.Count - 1)];
                    SetStatus($"Scanning Zone #{targetZone} for a valid 3x3 relocation site...", Godot.Colors.LightSkyBlue);
                    
                    var preview = await (NetworkClient.Instance?.PreviewCapitalAsync(targetZone, 0, 0) ?? Task.FromResult<CapitalPreviewResponse?>(null));
                    if (preview != null && preview.WorldX > 0 && preview.WorldY > 0)
                    {
                        // The spin boxes are filled even when CanFound is false, so the user sees
                        // the position that was evaluated next to the deny reason.
                        moveXSpin.Value = preview.WorldX;
                        moveYSpin.Value = preview.WorldY;
                        // The selection follows the zone the server reports, if positive, and
                        // otherwise the zone that was scanned. If that zone is not in the eligible
                        // list, IndexOf gives -1 and the selection is left as it was.
                        int zoneIdx = moveZoneIds.IndexOf(preview.ZoneId > 0 ? preview.ZoneId : targetZone);
                        if (zoneIdx >= 0) moveZoneOpt.Selected = zoneIdx;
                        SetStatus(preview.CanFound ? $"✅ Found valid site in {preview.ZoneName} at ({preview.WorldX}, {preview.WorldY})!" : preview.DenyReason, preview.CanFound ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
                    }
                    else
                    {
                        // A null response or a non-positive coordinate both end here. The server's
                        // deny reason is used when present; otherwise a generic message is shown.
                        SetStatus(preview?.DenyReason ?? "Could not find an empty 3x3 clearing in this zone.", Godot.Colors.Salmon);
                    }
                }
            };
            moveRow.AddChild(scanBtn);

            // --- INTERACTIVE MAP PLACER BUTTON ---
            var pickBtn = new Button
            {
                Text = "🗺️ PICK ON MAP ()",
                TooltipText = "Close this hub and select any owned zone + location directly on the live world map using a mouse click",
                CustomMinimumSize = new Vector2(160, 30)
            };
            pickBtn.Pressed += () =>
            {
                // The map-placement callback receives the chosen zone and coordinates and starts
                // the move without awaiting it. Status and rebuild are handled inside
                // ConfirmAndExecuteMoveAsync.
                StartMapPlacementMode(true, detail, (newZoneId, newX, newY) =>
                {
                    _ = ConfirmAndExecuteMoveAsync(newZoneId, newX, newY);
                });
            };
            moveRow.AddChild(pickBtn);
            
            var executeMoveRow = new HBoxContainer();
            c.AddChild(executeMoveRow);
            var relocateBtn = new Button
            {
                Text = "✅ RELOCATE MAIN HOME CITY HERE",
                TooltipText = "Validate and lock-in the new Town Hall placement using the selected coordinates",
                CustomMinimumSize = new Vector2(320, 32),
                Modulate = new Color(0.4f, 0.8f, 0.4f)
            };
            // Clamp turns a selection of -1 into index 0, so the move then targets the first
            // listed zone with the current spin-box values.
            relocateBtn.Pressed += () => _ = ConfirmAndExecuteMoveAsync(moveZoneIds[System.Math.Clamp(moveZoneOpt.Selected, 0, moveZoneIds.Count - 1)], (int)moveXSpin.Value, (int)moveYSpin.Value);
            executeMoveRow.AddChild(relocateBtn);
        }

        // --- ALLIANCE REGISTRY LIST (CLICKABLE CARDS LINKED TO EXACT WORLD BANNERS) ---
        c.AddChild(new Label { Text = "--- Alliance Registry (Click Info Card to Inspect & Travel) ---", Modulate = new Color(0.65f, 0.65f, 0.65f) });
        if (_zonesData.HasValue)
        {
            var regScroll = new ScrollContainer { CustomMinimumSize = new Vector2(640, 140) };
            var regVbox = new VBoxContainer();
            regScroll.AddChild(regVbox);
            c.AddChild(regScroll);

            // The registry reads every zone with a banner list, without the ring check used for
            // relocation, so it can list alliance banners anywhere on the map.
            using var zoneDoc = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(_zonesData));
            foreach (var z in zoneDoc.RootElement.EnumerateArray())
            {
                if (!z.TryGetProperty("Banners", out var banners)) continue;
                string zName = z.GetProperty("Name").GetString() ?? "Zone";
                int zX = z.GetProperty("X").GetInt32();
                int zY = z.GetProperty("Y").GetInt32();

                foreach (var b in banners.EnumerateArray())
                {
                    // The ownership test matches the relocation filter: AllianceId must be a JSON
                    // string that parses to this alliance's id. Numeric or missing ids are
                    // skipped.
                    if (!b.TryGetProperty("AllianceId", out var ba) || ba.ValueKind != System.Text.Json.JsonValueKind.String || !int.TryParse(ba.GetString(), out var gid) || gid != detail.Summary.Id)
                        continue;
                    string kind = b.GetProperty("Kind").GetString() ?? "";
                    if (kind != "Stronghold" && kind != "Outpost" && kind != "Landmark") continue;

                    var regCard = new PanelContainer();
                    var regCardStyle = new StyleBoxFlat
                    {
                        BgColor = new Color(0.08f, 0.10f, 0.15f, 0.85f),
                        BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2,
                        BorderColor = new Color(0.35f, 0.55f, 0.85f, 0.4f)
                    };
                    regCard.AddThemeStyleboxOverride("panel", regCardStyle);
                    regVbox.AddChild(regCard);

                    var regH = new HBoxContainer();
                    regCard.AddChild(regH);

                    // A missing or non-string AttachedUserId becomes "", which never equals
                    // _myUserId while that field is null. Without a loaded user id, no card is
                    // marked as home.
                    string baUserId = "";
                    if (b.TryGetProperty("AttachedUserId", out var baU) && baU.ValueKind == System.Text.Json.JsonValueKind.String) baUserId = baU.GetString() ?? "";
                    
                    // Level fields are read only for the matching kind; GetProperty throws if a
                    // Stronghold or Outpost banner lacks its level property.
                    string structName = kind == "Stronghold" 
                        ? $"Stronghold (Lvl {b.GetProperty("StrongholdLevel").GetInt32()})" 
                        : kind == "Outpost"
                            ? $"Outpost (Lvl {b.GetProperty("OutpostLevel").GetInt32()})"
                            : "Landmark";
                    
                    bool isMyHome = kind == "Stronghold" && baUserId == _myUserId;
                    if (isMyHome) structName = "🏰 " + structName + " [YOUR HOME]";

                    string ownerSuffix = "";
                    if (b.TryGetProperty("AttachedUserPlayerName", out var bu) && bu.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrEmpty(bu.GetString()))
                        ownerSuffix = $" | Owner: {bu.GetString()}";

                    var regLbl = new Label { Text = $"🏹 {zName} [{zX}, {zY}] — {structName}{ownerSuffix}" };
                    regH.AddChild(regLbl);
                    regLbl.SizeFlagsHorizontal = SizeFlags.ExpandFill;

                    var viewMapBtn = new Button
                    {
                        Text = "🗺️ View Map",
                        TooltipText = "Close this hub and smoothly fly the world map camera to center on this registry settlement spot",
                        CustomMinimumSize = new Vector2(100, 30)
                    };
                    // zX and zY are declared inside the zone loop, so each button's lambda
                    // captures the coordinates of its own card.
                    viewMapBtn.Pressed += () =>
                    {
                        Visible = false;
                        GameLoopManager.Instance?.FlyToWorldCoordinates(zX, zY);
                    };
                    regH.AddChild(viewMapBtn);

                    if (kind == "Stronghold")
                    {
                        // The count in the label is the number of eligible relocation zones
                        // computed above, not a property of this banner.
                        var marshalBtn = new Button
                        {
                            Text = $"⚔️ Send Marshal ({ownedZones.Count})",
                            TooltipText = $"Auto-Path to Zone #{zX},{zY} and log on as completely invisible rally reinforcement",
                            CustomMinimumSize = new Vector2(150, 30),
                            Modulate = new Color(0.8f, 0.8f, 0.3f)
                        };
                        marshalBtn.Pressed += () =>
                        {
                            Visible = false;
                            // The move-and-reinforce task is started with a null third argument
                            // and not awaited. A missing GameLoopManager makes the call a no-op.
                            _ = GameLoopManager.Instance?.MoveToZoneAndOpenReinforceAsync(zX, zY, null);
                        };
                        regH.AddChild(marshalBtn);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sends the move and shows the server's message. The cached capital is replaced when one is
    /// returned, and the tab is rebuilt. The panel closes only on success, so a failure stays
    /// visible. If there is no network client, only the "Moving…" status is shown.
    /// </summary>
    private async Task ConfirmAndExecuteMoveAsync(int newZoneId, int newX, int newY)
    {
        SetStatus($"Moving center of power to Zone #{newZoneId} at ({newX}, {newY})...", Godot.Colors.LightSkyBlue);
        var res = await (NetworkClient.Instance?.MoveCapitalAsync(newZoneId, newX, newY) ?? Task.FromResult<MoveCapitalResponse?>(null));
        if (res != null)
        {
            SetStatus(res.Message, res.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
            if (res.Capital != null) _capitalData = res.Capital;
            await RefreshAllAndRebuildAsync();
            if (res.Success) Visible = false;
        }
    }

    /// <summary>
    /// Donates gems to the given tech id with the fourth argument null, shows the result message,
    /// then rebuilds. Unlike the handlers below, no snapshot is stored from the response.
    /// </summary>
    private async void DonateGemsToTech(string techId)
    {
        var resp = await NetworkClient.Instance.DonateToAllianceAsync("Gems", "tech", techId, null);
        SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// Starts research on the tech id. The returned tech overview replaces _techData before the
    /// rebuild, so the tech tab reflects the new research state.
    /// </summary>
    private async void StartTechResearch(string techId)
    {
        var resp = await NetworkClient.Instance.StartAllianceResearchAsync(techId, null);
        SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (resp.Overview != null) _techData = resp.Overview;
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// Buys one unit of the shop item. A returned shop overview replaces _shopData before the
    /// rebuild.
    /// </summary>
    private async void BuyShopItem(string itemId)
    {
        var resp = await NetworkClient.Instance.BuyAllianceShopItemAsync(itemId, 1, null);
        SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (resp.Overview != null) _shopData = resp.Overview;
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// Restocks one unit of the shop item and stores any returned shop overview before rebuilding,
    /// in the same order as a purchase.
    /// </summary>
    private async void RestockShopItem(string itemId)
    {
        var resp = await NetworkClient.Instance.RestockAllianceShopItemAsync(itemId, 1, null);
        SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (resp.Overview != null) _shopData = resp.Overview;
        await RefreshAllAndRebuildAsync();
    }

    /// <summary>
    /// Returns at once with no status when there is no network client. Otherwise it buys one unit
    /// and stores the returned exchange snapshot before the rebuild.
    /// </summary>
    private async void BuyDawnExchangeItem(string dawnItemId)
    {
        if (NetworkClient.Instance == null) return;
        var resp = await NetworkClient.Instance.BuyDawnExchangeItemAsync(dawnItemId, 1, null);
        SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
        if (resp.Exchange != null) _dawnExchangeData = resp.Exchange;
        await RefreshAllAndRebuildAsync();
    }
}
