/*
 * Builds the territory tab of the alliance hub. It adds a card with the banner count and funds, a
 * zone picker, X/Y spinners and preview and claim buttons to _bodyVBox, followed by rows for the
 * alliance's own banners and rows for other alliances' banners. The shared fields
 * _bannerPreviewX/_bannerPreviewY carry the chosen coordinates: the picker, the spinners and My
 * City write them, and the preview and claim handlers read them when pressed. Each network handler
 * stores the returned overview in _territoryData or _bannerPreview and then calls a rebuild
 * method, so the controls shown reflect the stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Godot;

/// <summary>
/// Alliance Hub — organize players into a living hierarchy for war,
/// economy, and world-boss standards.
/// </summary>
public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// Reads _territoryData, which may be null, and falls back to fields of detail or to local
    /// permission and level tables wherever it is missing.
    /// </summary>
    private void BuildTerritoryView(AllianceDetailDto detail)
    {
        // With no member record, the permission checks below run as Squire with no roles.
        var rank = detail.Me?.Rank ?? AllianceRank.Squire;
        var roles = detail.Me?.Roles ?? AllianceRole.None;
        var territory = _territoryData;
        // Either the server's flag or the local permission check is enough to allow placement.
        // When _territoryData is null, only the local check applies.
        bool canPlace = territory?.CanPlaceBanner == true || AlliancePermissions.Can(rank, roles, AllianceAction.PlaceBanner);
        bool canRemove = territory?.CanRemoveBanner == true || AlliancePermissions.Can(rank, roles, AllianceAction.RemoveBanner);
        // The server's cap is preferred. Without it, the cap comes from the level table at the
        // alliance's current level.
        int maxBanners = territory?.MaxBanners ?? AllianceLevelTable.GetLevel(detail.Summary.Level).MaxTerritoryBanners;
        // Without territory data the used count is 0, so the claim button is gated only by
        // permission and the table cap.
        int used = territory?.CurrentBanners ?? 0;

        var card = CreateStyledRowCard();
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 6);
        card.AddChild(stack);

        // Funds come from the territory overview when present, otherwise from the alliance detail.
        // The cost text is fixed and not computed here.
        var header = new Godot.Label
        {
            Text = $"🚩 Alliance Zone Banners: {used} / {maxBanners}  ·  🏛️ Alliance Funds: {(territory?.AllianceFunds ?? detail.AllianceFunds):N0}  ·  Base Cost: 50,000 × Tier Funds (+5,000 × Tier/day upkeep)",
            AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
        };
        header.AddThemeFontSizeOverride("font_size", 14);
        header.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.42f, 1f));
        stack.AddChild(header);

        // Zone-scope benefit summary.
        var hint = new Godot.Label
        {
            Text = "✨ Whole-Zone Benefits (scaled by Zone Tier 1–5): Gathering Speed (+10% to +30%) · March Speed (+5% to +25%) · City Production (+5% to +25%) · Camp Rewards (+5% to +25%). Establish takes 30m (max 5 Reinforce marches; 50% refund if defeated while establishing). First zone can be claimed anywhere outside the Dark Realm; subsequent zones must border an owned zone.",
            AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
        };
        hint.AddThemeFontSizeOverride("font_size", 12);
        hint.AddThemeColorOverride("font_color", new Color(0.76f, 0.88f, 0.98f, 1f));
        stack.AddChild(hint);

        // Placement Row with Zone Picker, coordinates, preview, and placement button
        var row = new HFlowContainer();
        row.AddThemeConstantOverride("h_separation", 8);
        row.AddThemeConstantOverride("v_separation", 6);
        stack.AddChild(row);

        var zonePicker = new OptionButton
        {
            CustomMinimumSize = new Vector2(215, 34),
            ClipText = true,
            TooltipText = "Select a territory zone to auto-fill its center coordinates for preview and placement.",
        };

        // Only banners with a positive ZoneId count as owned, and the set collapses several
        // banners in the same zone to one id.
        var ownedZoneIds = (territory?.MyBanners ?? new List<AllianceBannerDto>())
            .Where(b => b.ZoneId > 0)
            .Select(b => b.ZoneId)
            .ToHashSet();

        // Innermost Dark Realm zones are excluded. Sorting by level, then id, fixes the order, so
        // loop index i matches the picker item index used for selectedIdx.
        var zones = WorldMapGenerator.Territories
            .Where(z => !Kingdom.Shared.Territory.ZoneRules.IsInnermostDarkRealmZone(z.Id, z.ZoneLevel, z.IsDarkRealm))
            .OrderBy(z => z.ZoneLevel)
            .ThenBy(z => z.Id)
            .ToList();

        // Preselects the zone under the current preview coordinates. If no zone is there, the id
        // is 0 and the first item stays selected.
        int currentZoneId = WorldMapGenerator.GetTerritoryAt(_bannerPreviewX, _bannerPreviewY)?.Id ?? 0;
        int selectedIdx = 0;

        for (int i = 0; i < zones.Count; i++)
        {
            var z = zones[i];
            int tier = Kingdom.Shared.Territory.ZoneRules.GetZoneTierFromLevel(z.ZoneLevel);
            bool hasAdj = Kingdom.Shared.Territory.ZoneRules.HasAdjacency(z.Id, ownedZoneIds);

            // "[Owned]" takes precedence. "[Adj]" appears only once the alliance owns at least one
            // zone, so with no zones no entry is marked.
            string prefix = ownedZoneIds.Contains(z.Id) ? "[Owned] " : ((ownedZoneIds.Count > 0 && hasAdj) ? "[Adj] " : "");
            string display = $"{prefix}#{z.Id} {z.Name} (T{tier} · Lv.{z.LevelRangeDisplay})";

            // The zone id is stored as the item id so the ItemSelected handler can map a picker
            // index back to a zone.
            zonePicker.AddItem(display, z.Id);
            if (z.Id == currentZoneId)
            {
                selectedIdx = i;
            }
        }

        // Selected is set only when the picker has items, which avoids selecting an index in an
        // empty list.
        if (zonePicker.ItemCount > 0)
        {
            zonePicker.Selected = selectedIdx;
        }
        row.AddChild(zonePicker);

        row.AddChild(new Godot.Label { Text = "X:" });
        // Setting Value before the ValueChanged handler is attached means the initial assignment
        // does not write back to _bannerPreviewX, even if the spinner clamps it to 1000–47000.
        var xSpin = new SpinBox
        {
            MinValue = 1000,
            MaxValue = 47000,
            Step = 100,
            Value = _bannerPreviewX,
            CustomMinimumSize = new Vector2(96, 34),
        };
        // Keeps the shared field in step with the spinner so the preview and claim handlers use
        // what the user sees.
        xSpin.ValueChanged += v => _bannerPreviewX = (int)Math.Round(v);
        row.AddChild(xSpin);

        row.AddChild(new Godot.Label { Text = "Y:" });
        var ySpin = new SpinBox
        {
            MinValue = 1000,
            MaxValue = 26000,
            Step = 100,
            Value = _bannerPreviewY,
            CustomMinimumSize = new Vector2(96, 34),
        };
        ySpin.ValueChanged += v => _bannerPreviewY = (int)Math.Round(v);
        row.AddChild(ySpin);

        // Looks the zone up in the full Territories list by item id and fills both coordinates
        // from its centre. With a step of 100, a centre of 12346 is snapped to 12300 by the
        // spinner, whose ValueChanged then stores 12300.
        zonePicker.ItemSelected += (long idx) =>
        {
            int pickedId = zonePicker.GetItemId((int)idx);
            var selectedZone = WorldMapGenerator.Territories.FirstOrDefault(t => t.Id == pickedId);
            if (selectedZone != null)
            {
                _bannerPreviewX = (int)Math.Round(selectedZone.CenterX);
                _bannerPreviewY = (int)Math.Round(selectedZone.CenterY);
                xSpin.Value = _bannerPreviewX;
                ySpin.Value = _bannerPreviewY;
            }
        };

        var myCityBtn = new Button { Text = "📍 My City", CustomMinimumSize = new Vector2(92, 34) };
        myCityBtn.TooltipText = "Fill coordinates with your capital city's world coordinates.";
        // Does nothing if there is no game loop instance or no known city coordinate.
        myCityBtn.Pressed += () =>
        {
            if (GameLoopManager.Instance?.PlayerCityCoord is { } cityCoord)
            {
                _bannerPreviewX = (int)Math.Round(cityCoord.X);
                _bannerPreviewY = (int)Math.Round(cityCoord.Y);
                xSpin.Value = _bannerPreviewX;
                ySpin.Value = _bannerPreviewY;
            }
        };
        row.AddChild(myCityBtn);

        var previewBtn = new Button { Text = "🔍 Preview Zone", CustomMinimumSize = new Vector2(118, 34) };
        previewBtn.TooltipText = "Validate whether your alliance can claim this zone and inspect its tier costs & benefits.";
        // The territory id under the coordinates is sent alongside them and is null when no
        // territory contains the point.
        previewBtn.Pressed += async () =>
        {
            int? tId = WorldMapGenerator.GetTerritoryAt(_bannerPreviewX, _bannerPreviewY)?.Id;
            // A null result clears _bannerPreview, which hides the preview card on rebuild and
            // leaves the status line unchanged.
            _bannerPreview = await NetworkClient.Instance.PreviewBannerPlacementAsync(_bannerPreviewX, _bannerPreviewY, tId);
            if (_bannerPreview != null)
            {
                // An empty or missing benefit list gives an empty string, so the success status
                // simply ends after the upkeep figure.
                string benefits = _bannerPreview.BenefitsInPlainWords != null && _bannerPreview.BenefitsInPlainWords.Count > 0
                    ? string.Join(" · ", _bannerPreview.BenefitsInPlainWords)
                    : "";
                SetStatus(
                    _bannerPreview.CanPlace
                        ? $"✅ Zone #{_bannerPreview.ZoneId} {_bannerPreview.ZoneName} (Tier {_bannerPreview.ZoneTier}, Lv.{_bannerPreview.LevelBand}) can be claimed! Cost: {_bannerPreview.BuildCostFunds:N0} Funds ({_bannerPreview.DailyUpkeepFunds:N0}/day). {benefits}"
                        : $"⚠️ Cannot claim {_bannerPreview.ZoneName}: [{_bannerPreview.DenyCode}] {_bannerPreview.DenyReason}",
                    _bannerPreview.CanPlace ? Colors.LightGreen : Colors.Salmon);
            }
            // Rebuilds even when the result is null, so the preview card always matches
            // _bannerPreview.
            RebuildUI();
        };
        row.AddChild(previewBtn);

        // Tooltip priority is the server's deny reason first, then the local permission reason
        // when placement is not allowed, and otherwise a plain description.
        string placeDenyReason = !string.IsNullOrEmpty(territory?.PlaceBannerDenyReason)
            ? territory.PlaceBannerDenyReason
            : (!canPlace ? AlliancePermissions.DenyReason(rank, roles, AllianceAction.PlaceBanner) : "Establish an Alliance Zone Banner in the selected zone (30m establish timer).");

        var placeBtn = new Button { Text = "🚩 Claim Zone", CustomMinimumSize = new Vector2(124, 34) };
        // Disabled without permission, with a cap of 0, or when the cap is reached. For example, 3
        // used of 3 disables it.
        placeBtn.Disabled = !canPlace || maxBanners <= 0 || used >= maxBanners;
        placeBtn.TooltipText = placeDenyReason;
        placeBtn.Pressed += async () =>
        {
            // Disables the button at once to block repeat presses while the request is in flight.
            placeBtn.Disabled = true;
            int? tId = WorldMapGenerator.GetTerritoryAt(_bannerPreviewX, _bannerPreviewY)?.Id;
            var response = await NetworkClient.Instance.PlaceTerritoryBannerAsync(_bannerPreviewX, _bannerPreviewY, null, tId);
            SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
            // An absent overview keeps the previous territory data rather than clearing it.
            if (response.Overview != null)
            {
                _territoryData = response.Overview;
            }
            // World zones and nodes are refreshed only after a successful claim, before the
            // panel's own refresh.
            if (response.Success && GameLoopManager.Instance != null)
            {
                await GameLoopManager.Instance.RefreshWorldZonesAndNodesAsync();
            }
            await RefreshAllAndRebuildAsync();
        };
        row.AddChild(placeBtn);

        // Preview result card (shows tiers, costs, upkeep, and benefits)
        if (_bannerPreview != null && _bannerPreview.ZoneId > 0)
        {
            string benefits = _bannerPreview.BenefitsInPlainWords != null && _bannerPreview.BenefitsInPlainWords.Count > 0
                ? string.Join(" · ", _bannerPreview.BenefitsInPlainWords)
                : "Standard Zone Tier Perks";
            // A first banner needs no neighbour. Otherwise the label reports whether the zone
            // borders an owned zone.
            var adjLabel = _bannerPreview.IsFirstBanner ? "First Alliance Zone (no adjacency required)" : (_bannerPreview.IsAdjacentToOwnedZone ? "Shares border with owned zone ✅" : "Not adjacent to owned zone ❌");

            var previewResult = new Godot.Label
            {
                Text = $"📌 Preview — Zone #{_bannerPreview.ZoneId} {_bannerPreview.ZoneName} [Lv.{_bannerPreview.LevelBand} · Tier {_bannerPreview.ZoneTier}]  ·  Cost: {_bannerPreview.BuildCostFunds:N0} Funds  ·  Upkeep: {_bannerPreview.DailyUpkeepFunds:N0}/day  ·  {adjLabel}\nBenefits: {benefits}",
                AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
            };
            previewResult.AddThemeFontSizeOverride("font_size", 11);
            previewResult.AddThemeColorOverride("font_color", _bannerPreview.CanPlace ? new Color(0.65f, 0.96f, 0.75f, 1f) : new Color(1f, 0.72f, 0.68f, 1f));
            stack.AddChild(previewResult);
        }

        _bodyVBox.AddChild(card);

        var listLabel = new Godot.Label { Text = $"🏰 Our Zone Banners ({used}/{maxBanners})" };
        listLabel.AddThemeFontSizeOverride("font_size", 14);
        listLabel.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1f));
        _bodyVBox.AddChild(listLabel);

        // Each own banner becomes a row with a status line plus Reinforce and Dismantle buttons.
        var myBanners = territory?.MyBanners ?? new List<AllianceBannerDto>();
        if (myBanners.Count == 0)
        {
            _bodyVBox.AddChild(new Godot.Label { Text = "Your alliance has not claimed any Territory Zones yet." });
        }
        else
        {
            foreach (var b in myBanners)
            {
                var rowCard = CreateStyledRowCard();
                var rowBox = new HBoxContainer();
                rowBox.AddThemeConstantOverride("separation", 10);
                rowCard.AddChild(rowBox);
                // The countdown is shown only while the banner is Building and time remains.
                string remaining = b.Status == AllianceBannerStatus.Building && b.SecondsUntilActive > 0
                    ? $" ({FormatSecondsShort(b.SecondsUntilActive)} left)"
                    : "";
                // When zone information is missing, the row falls back to the raw world
                // coordinates.
                string coordText = (b.ZoneId > 0 && !string.IsNullOrWhiteSpace(b.ZoneName))
                    ? $"Zone #{b.ZoneId} {b.ZoneName} (Tier {b.ZoneTier})"
                    : $"({b.WorldX}, {b.WorldY})";
                var label = new Godot.Label
                {
                    Text = $"🚩 {coordText}  ·  Status: {b.StatusName}{remaining}  ·  HP: {b.Hp:N0}/{b.MaxHp:N0}  ·  Garrison: {b.GarrisonMarchCount}/{b.MaxMarches} Marches ({b.GarrisonTroopCount:N0} troops)  ·  Upkeep: {b.DailyUpkeepCost:N0}/day",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
                };
                label.AddThemeFontSizeOverride("font_size", 12);
                rowBox.AddChild(label);

                // Reinforce banner button
                int capturedNodeId = b.NodeId;
                int capturedWorldX = b.WorldX;
                int capturedWorldY = b.WorldY;
                var reinforceBtn = new Button { Text = "🛡️ Reinforce" };
                reinforceBtn.CustomMinimumSize = new Vector2(110, 34);
                // A full garrison disables reinforcing; for example, 5 of 5 marches.
                reinforceBtn.Disabled = b.GarrisonMarchCount >= b.MaxMarches;
                reinforceBtn.TooltipText = b.GarrisonMarchCount >= b.MaxMarches
                    ? $"Banner garrison is full ({b.GarrisonMarchCount}/{b.MaxMarches} marches)."
                    : $"Send a Reinforce march to garrison and defend this banner ({b.GarrisonMarchCount}/{b.MaxMarches} marches).";
                reinforceBtn.Pressed += () =>
                {
                    // Hides this panel before handing control to the game loop to open the banner
                    // node. Without a game loop instance, pressing does nothing.
                    if (GameLoopManager.Instance is { } gm)
                    {
                        Visible = false;
                        gm.OpenBannerNodeForReinforce(capturedNodeId, capturedWorldX, capturedWorldY);
                    }
                };
                rowBox.AddChild(reinforceBtn);

                int capturedBannerId = b.Id;
                var removeBtn = new Button { Text = "🗑️ Dismantle" };
                removeBtn.CustomMinimumSize = new Vector2(110, 34);
                // Dismantle rights come from the single canRemove value, so every row is enabled
                // or disabled alike.
                removeBtn.Disabled = !canRemove;
                removeBtn.TooltipText = canRemove
                    ? "Dismantle this Territory Banner and release the zone."
                    : AlliancePermissions.DenyReason(rank, roles, AllianceAction.RemoveBanner);
                removeBtn.Pressed += async () =>
                {
                    // Like the claim handler, it stores any returned overview, refreshes world
                    // zones only on success, and then refreshes the panel.
                    var response = await NetworkClient.Instance.RemoveTerritoryBannerAsync(capturedBannerId);
                    SetStatus(response.Message, response.Success ? Colors.LightGreen : Colors.Salmon);
                    if (response.Overview != null)
                    {
                        _territoryData = response.Overview;
                    }
                    if (response.Success && GameLoopManager.Instance != null)
                    {
                        await GameLoopManager.Instance.RefreshWorldZonesAndNodesAsync();
                    }
                    await RefreshAllAndRebuildAsync();
                };
                rowBox.AddChild(removeBtn);
                _bodyVBox.AddChild(rowCard);
            }
        }

        // Foreign banners visible on world map
        var foreignBanners = (territory?.AllWorldBanners ?? new List<AllianceBannerDto>())
            .Where(b => b.AllianceId != detail.Summary.Id)
            .ToList();
        // The foreign section, including its heading, is omitted entirely when no foreign banners
        // exist.
        if (foreignBanners.Count > 0)
        {
            var elsewhereLabel = new Godot.Label { Text = $"⚔️ Foreign Territory Banners on World Map ({foreignBanners.Count})" };
            elsewhereLabel.AddThemeFontSizeOverride("font_size", 14);
            elsewhereLabel.AddThemeColorOverride("font_color", new Color(1f, 0.72f, 0.45f, 1f));
            _bodyVBox.AddChild(elsewhereLabel);
            foreach (var b in foreignBanners)
            {
                var rowCard = CreateStyledRowCard();
                var rowBox = new HBoxContainer();
                rowBox.AddThemeConstantOverride("separation", 10);
                rowCard.AddChild(rowBox);
                var label = new Godot.Label
                {
                    Text = $"🚩 [{b.AllianceTag}] {b.AllianceName} Banner #{b.Id} at ({b.WorldX}, {b.WorldY})  ·  Status: {b.StatusName}  ·  HP: {b.Hp:N0}/{b.MaxHp:N0}",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart,
                };
                label.AddThemeFontSizeOverride("font_size", 12);
                rowBox.AddChild(label);

                int capturedEnemyBannerId = b.Id;
                var razeBtn = new Button { Text = "🔥 Raze Banner" };
                razeBtn.CustomMinimumSize = new Vector2(125, 34);
                // The raze button is never disabled here. Any alliance or NAP block shows up only
                // in the response message.
                razeBtn.TooltipText = $"Attack [{b.AllianceTag}]'s Territory Banner (blocked if allied or under NAP).";
                razeBtn.Pressed += async () =>
                {
                    // Unlike claim and dismantle, razing does not refresh world zones before the
                    // panel refresh.
                    var resp = await NetworkClient.Instance.AttackEnemyBannerAsync(capturedEnemyBannerId);
                    SetStatus(resp.Message, resp.Success ? Colors.LightGreen : Colors.Salmon);
                    if (resp.Overview != null)
                    {
                        _territoryData = resp.Overview;
                    }
                    await RefreshAllAndRebuildAsync();
                };
                rowBox.AddChild(razeBtn);
                _bodyVBox.AddChild(rowCard);
            }
        }
    }
}
