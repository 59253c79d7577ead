/*
 * Draws two capital sub-views into _bodyVBox: a build menu that lists capital buildings grouped by
 * category, and a works view that lists active and recently completed projects along with the
 * player's merit figures. Each view reads a cached data field (_capitalBuildMenuData or
 * _capitalProjectsData) and shows only a loading label while that field is null. Buttons write
 * shared panel state (_capitalBuildMenuCatFilter, _capitalSubTab) and then redraw through
 * RebuildUI or RefreshAllAndRebuildAsync. Start actions call
 * NetworkClient.Instance.StartCapitalProjectAsync and report the result through SetStatus before
 * the refresh.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

public partial class AllianceHubPanel : PanelContainer
{
    // ══════════════════════════════════════════════════════════════════════
    // CAPITAL BUILD MENU & RICH TOOLTIPS PORTAL (Sub-View)
    // ══════════════════════════════════════════════════════════════════════
    private void BuildCapitalBuildMenuSubView(AllianceDetailDto detail, CapitalDto cap)
    {
        // With no membership entry, rank and role fall back to Squire and None, so permission is
        // judged as for that rank with no roles.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRole = detail.Me?.Roles ?? AllianceRole.None;
        // Starting is allowed if either the cached server flag is set or the local permission
        // check passes. A false server flag therefore cannot override a passing local check. The
        // null-conditional is used because the menu data may still be null here.
        bool canStart = (_capitalBuildMenuData?.CanStartProjects ?? false) || AlliancePermissions.Can(myRank, myRole, AllianceAction.StartCapitalProject);

        var menu = _capitalBuildMenuData;
        // While the menu data is missing, only the loading label is added and neither the header
        // nor the chips are drawn.
        if (menu == null)
        {
            _bodyVBox.AddChild(new Label { Text = "Loading Capital Build Menu..." });
            return;
        }

        // Header summary card
        var headerCard = CreateStyledRowCard();
        var hostVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hostVBox.AddThemeConstantOverride("separation", 6);
        headerCard.AddChild(hostVBox);

        // The deny reason shown to players without permission comes from the menu data, not from
        // the local check.
        string authStatus = canStart ? "✅ You can start Capital Works projects (King, Marshal, or Castellan)" : $"🔒 {menu.StartProjectDenyReason}";
        var lblHeader = new Label
        {
            Text = $"📐 Capital Build Menu — Castle Lv.{menu.CastleLevel}  ·  🔨 Active Build Queues: {menu.ActiveBuildQueues} / {menu.MaxBuildQueues} (3rd queue unlocks at Castle Lv.10)\n{authStatus}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        lblHeader.AddThemeFontSizeOverride("font_size", 12);
        lblHeader.AddThemeColorOverride("font_color", new Color(0.88f, 0.94f, 1.0f, 1));
        hostVBox.AddChild(lblHeader);

        // Category Filter Chips row
        var catFlow = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        catFlow.AddThemeConstantOverride("h_separation", 6);
        catFlow.AddThemeConstantOverride("v_separation", 6);
        hostVBox.AddChild(catFlow);

        // Except for "All", each chip label is compared case-insensitively with each building's
        // Category string. Only the "All" chip shows a count, and that count is the whole building
        // list rather than a filtered one.
        string[] availableCats = new[] { "All", "Core", "Resources", "Military", "Rewards & Shrines", "Defense" };
        foreach (var cat in availableCats)
        {
            var capturedCat = cat;
            // The chip matching the current filter is tinted gold, and the others are tinted
            // blue-grey.
            bool isSelected = string.Equals(_capitalBuildMenuCatFilter, cat, StringComparison.OrdinalIgnoreCase);
            var btnCat = new Button
            {
                Text = cat == "All" ? $"📋 All ({menu.Buildings?.Count ?? 0})" : cat,
                CustomMinimumSize = new Vector2(96, 30)
            };
            btnCat.Modulate = isSelected ? new Color(1.0f, 0.92f, 0.55f, 1.0f) : new Color(0.80f, 0.85f, 0.92f, 1.0f);
            btnCat.Pressed += () =>
            {
                _capitalBuildMenuCatFilter = capturedCat;
                // RebuildUI redraws from the cached menu data without fetching again, so changing
                // the filter needs no network call.
                RebuildUI();
            };
            catFlow.AddChild(btnCat);
        }

        // The header card is added only after its chips are built; the order of AddChild calls on
        // _bodyVBox sets the on-screen order.
        _bodyVBox.AddChild(headerCard);

        // Filter buildings
        List<CapitalBuildMenuItemDto> filtered = menu.Buildings ?? new List<CapitalBuildMenuItemDto>();
        // With "All" the original list is used as is; any other filter builds a new list. A filter
        // that matches no category leaves only the header card.
        if (!string.Equals(_capitalBuildMenuCatFilter, "All", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(b => string.Equals(b.Category, _capitalBuildMenuCatFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Group by Category
        var grouped = filtered.GroupBy(b => b.Category);
        foreach (var group in grouped)
        {
            var lblCat = new Label { Text = $"🏛️ {group.Key} ({group.Count()})", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            lblCat.AddThemeFontSizeOverride("font_size", 14);
            lblCat.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1));
            _bodyVBox.AddChild(lblCat);

            foreach (var item in group)
            {
                var card = CreateStyledRowCard();
                // Locked buildings are dimmed but still listed, so players can see what a higher
                // castle level unlocks.
                if (!item.IsUnlocked)
                {
                    card.Modulate = new Color(0.72f, 0.75f, 0.80f, 0.92f);
                }

                // RICH TOOLTIP SETUP
                string tooltip = CapitalRules.BuildRichBuildingTooltip(item.Type, item.CurrentLevel, menu.CastleLevel, item.PlotIndex < 0 ? null : item.PlotIndex);
                card.TooltipText = tooltip;
                // Stop lets the card catch hover so its tooltip shows. Each child label also stops
                // the mouse and carries the same tooltip, so hovering over text gives the same
                // result.
                card.MouseFilter = Control.MouseFilterEnum.Stop;

                var hostHBox = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                hostHBox.AddThemeConstantOverride("separation", 10);
                card.AddChild(hostHBox);

                var textStack = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                textStack.AddThemeConstantOverride("separation", 3);
                hostHBox.AddChild(textStack);

                // There are three cases: at max level, unbuilt, or upgradable. For example,
                // CurrentLevel 3, NextLevel 4 and MaxLevel 10 give "Lv.3 → Upgrade to Lv.4 (Max
                // Lv.10)".
                string levelString = item.IsMaxLevel ? $"Lv.{item.CurrentLevel}/{item.MaxLevel} (MAX)" : (item.CurrentLevel == 0 ? $"Unbuilt → Construct Lv.1 (Max Lv.{item.MaxLevel})" : $"Lv.{item.CurrentLevel} → Upgrade to Lv.{item.NextLevel} (Max Lv.{item.MaxLevel})");
                string lockStatus = item.IsUnlocked ? "" : $"  ·  🔒 {item.LockedReason}";

                var lblHeadline = new Label
                {
                    Text = $"{(item.IsUnlocked ? "🏰" : "🔒")} {item.DisplayName}  —  {levelString}{lockStatus}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    MouseFilter = Control.MouseFilterEnum.Stop,
                    TooltipText = tooltip
                };
                lblHeadline.AddThemeFontSizeOverride("font_size", 13);
                lblHeadline.AddThemeColorOverride("font_color", item.IsUnlocked ? new Color(1.0f, 0.90f, 0.48f, 1) : new Color(0.75f, 0.78f, 0.84f, 1));
                textStack.AddChild(lblHeadline);

                // At max level only the current effect is shown. Otherwise the current effect is
                // followed by the next-level effect.
                var lblEffect = new Label
                {
                    Text = item.IsMaxLevel
                        ? $"✨ Effect: {item.CurrentEffectText} (Maximum level reached)"
                        : $"✨ Current: {item.CurrentEffectText}   ➔   Next (Lv.{item.NextLevel}): {item.NextEffectText}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    MouseFilter = Control.MouseFilterEnum.Stop,
                    TooltipText = tooltip
                };
                lblEffect.AddThemeFontSizeOverride("font_size", 12);
                lblEffect.AddThemeColorOverride("font_color", new Color(0.76f, 0.94f, 0.82f, 1));
                textStack.AddChild(lblEffect);

                // Costs and time display if not max level
                if (!item.IsMaxLevel)
                {
                    // Resources with a zero cost are left out, but build time is always appended.
                    // For example, a wood-only cost renders as the wood amount, then "·", then the
                    // time.
                    var costParts = new List<string>();
                    if (item.FoodCost > 0) costParts.Add($"🌾 {GameLoopManager.FormatMetric(item.FoodCost)}");
                    if (item.WoodCost > 0) costParts.Add($"🪵 {GameLoopManager.FormatMetric(item.WoodCost)}");
                    if (item.StoneCost > 0) costParts.Add($"🪨 {GameLoopManager.FormatMetric(item.StoneCost)}");
                    if (item.IronCost > 0) costParts.Add($"⛏️ {GameLoopManager.FormatMetric(item.IronCost)}");
                    if (item.GoldCost > 0) costParts.Add($"🪙 {GameLoopManager.FormatMetric(item.GoldCost)}");
                    costParts.Add($"⏱️ {FormatSecondsShort(item.BuildTimeSeconds)}");

                    var lblCost = new Label
                    {
                        Text = $"📦 Project Cost: {string.Join("  ·  ", costParts)}",
                        AutowrapMode = TextServer.AutowrapMode.WordSmart,
                        MouseFilter = Control.MouseFilterEnum.Stop,
                        TooltipText = tooltip
                    };
                    lblCost.AddThemeFontSizeOverride("font_size", 11);
                    lblCost.AddThemeColorOverride("font_color", new Color(0.84f, 0.88f, 0.96f, 1));
                    textStack.AddChild(lblCost);
                }

                var capturedType = item.Type;
                // One action button is chosen per building. A running project links to the Works
                // tab. An already built building offers an upgrade. An unbuilt one offers Build.
                if (item.HasActiveProject && item.ActiveProjectId.HasValue)
                {
                    var capturedProjId = item.ActiveProjectId.Value;
                    var btnContribute = new Button
                    {
                        Text = item.ActiveProjectStatus == CapitalProjectStatus.Building ? "🔨 Building..." : "🤝 Contribute",
                        CustomMinimumSize = new Vector2(145, 36),
                        SizeFlagsVertical = SizeFlags.ShrinkCenter,
                        TooltipText = tooltip
                    };
                    btnContribute.Pressed += () =>
                    {
                        // The project id is passed so the Works tab can target that project.
                        OpenCapitalSubTab("Works", capturedProjId);
                    };
                    hostHBox.AddChild(btnContribute);
                }
                else if (item.CurrentLevel > 0)
                {
                    var btnBuilt = new Button
                    {
                        Text = item.IsMaxLevel ? $"✅ Built (Lv.{item.CurrentLevel} MAX)" : $"🔨 Built (Lv.{item.CurrentLevel})",
                        CustomMinimumSize = new Vector2(145, 36),
                        SizeFlagsVertical = SizeFlags.ShrinkCenter,
                        TooltipText = tooltip
                    };
                    // An upgrade starts only when the player may start projects, the building is
                    // below max level and a queue slot is free. After a start attempt the Works
                    // tab is shown whether or not it succeeded. In every other case the button
                    // just opens Works. The item and menu values are those captured at this
                    // render.
                    btnBuilt.Pressed += async () =>
                    {
                        if (canStart && !item.IsMaxLevel && menu.ActiveBuildQueues < menu.MaxBuildQueues)
                        {
                            // The button is disabled while the request is pending.
                            // RefreshAllAndRebuildAsync then replaces the whole view, including
                            // this button.
                            btnBuilt.Disabled = true;
                            var res = await NetworkClient.Instance.StartCapitalProjectAsync(capturedType);
                            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                            _capitalSubTab = "Works";
                            await RefreshAllAndRebuildAsync();
                        }
                        else
                        {
                            OpenCapitalSubTab("Works");
                        }
                    };
                    hostHBox.AddChild(btnBuilt);
                }
                else
                {
                    // A full queue is any case where active queues are at or above the maximum.
                    // Being locked, lacking permission or having a full queue each disables the
                    // button.
                    bool queueFull = menu.ActiveBuildQueues >= menu.MaxBuildQueues;
                    bool disabledBtn = !canStart || !item.IsUnlocked || queueFull;
                    // A locked building shows its unlock castle level. Without permission the text
                    // reads "Contribute", although the button is disabled in that case.
                    string btnText = !item.IsUnlocked ? $"🔒 Castle Lv.{item.UnlockCastleLevel}" : (canStart ? "📐 Build" : "🤝 Contribute");
                    var btnStart = new Button
                    {
                        Text = btnText,
                        CustomMinimumSize = new Vector2(145, 36),
                        SizeFlagsVertical = SizeFlags.ShrinkCenter,
                        Disabled = disabledBtn,
                        TooltipText = tooltip
                    };
                    btnStart.Pressed += async () =>
                    {
                        // The button is disabled before awaiting so a second press cannot send a
                        // duplicate start request.
                        btnStart.Disabled = true;
                        var res = await NetworkClient.Instance.StartCapitalProjectAsync(capturedType);
                        SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
                        // Only a successful start switches to the Works tab. A failure leaves the
                        // player on the build menu after the refresh, with the error shown in the
                        // status line.
                        if (res.Success)
                        {
                            _capitalSubTab = "Works";
                        }
                        await RefreshAllAndRebuildAsync();
                    };
                    hostHBox.AddChild(btnStart);
                }

                _bodyVBox.AddChild(card);
            }
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // CAPITAL WORKS ACTIVE PROJECTS CENTER (Sub-View)
    // ══════════════════════════════════════════════════════════════════════
    private void BuildCapitalWorksSubView(AllianceDetailDto detail, CapitalDto cap)
    {
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRole = detail.Me?.Roles ?? AllianceRole.None;
        // Permission is decided the same way as in the build menu, but the server flag here comes
        // from the projects data.
        bool canStart = (_capitalProjectsData?.CanStartProjects ?? false) || AlliancePermissions.Can(myRank, myRole, AllianceAction.StartCapitalProject);

        var projs = _capitalProjectsData;
        // While the projects data is missing, only the loading label is drawn.
        if (projs == null)
        {
            _bodyVBox.AddChild(new Label { Text = "Loading Capital Works projects..." });
            return;
        }

        // Wallet & quota header card
        var headerCard = CreateStyledRowCard();
        var hostVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hostVBox.AddThemeConstantOverride("separation", 6);
        headerCard.AddChild(hostVBox);

        var hdrHBox = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hdrHBox.AddThemeConstantOverride("separation", 10);
        hostVBox.AddChild(hdrHBox);

        // The soft-cap warning shows once today's merit reaches the cap. Below it, the remaining
        // amount is cap minus earned; for example, a cap of 5000 with 3200 earned shows "1,800
        // remaining". The N0 format adds group separators.
        string meritSoftCapStatus = projs.MyDailyMeritEarned >= projs.DailyMeritSoftCap ? "⚠️ Soft Cap Active (50% Merit rate on further contributions today)" : $"✅ Full 100% Merit Rate ({projs.DailyMeritSoftCap - projs.MyDailyMeritEarned:N0} remaining before 50% soft cap)";
        var lblHeader = new Label
        {
            Text = $"🔨 Active Build Queues: {projs.ActiveBuildQueues}/{projs.MaxBuildQueues}  ·  🎖️ My Lifetime Merit: {projs.MyLifetimeMerit:N0} (Spendable: {projs.MySpendableMerit:N0})\n" +
                   $"📊 Today's Merit: {projs.MyDailyMeritEarned:N0} / {projs.DailyMeritSoftCap:N0}  —  {meritSoftCapStatus}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        lblHeader.AddThemeFontSizeOverride("font_size", 12);
        lblHeader.AddThemeColorOverride("font_color", new Color(0.86f, 0.94f, 1.0f, 1));
        hdrHBox.AddChild(lblHeader);

        var btnOpenBuildMenu = new Button
        {
            Text = "📐 Open Build Menu",
            CustomMinimumSize = new Vector2(155, 34),
            TooltipText = canStart ? "Browse all 21 Capital buildings and start a new Capital Works project." : "Browse all 21 Capital buildings and their unlock levels."
        };
        // Switching to the build menu refetches data before redrawing, unlike the filter chips,
        // which reuse the cache.
        btnOpenBuildMenu.Pressed += async () =>
        {
            _capitalSubTab = "BuildMenu";
            await RefreshAllAndRebuildAsync();
        };
        hdrHBox.AddChild(btnOpenBuildMenu);

        _bodyVBox.AddChild(headerCard);

        // Active Projects
        var lblActive = new Label { Text = $"🏗️ Active Capital Works Projects ({projs.ActiveProjects.Count} / {projs.MaxBuildQueues})" };
        lblActive.AddThemeFontSizeOverride("font_size", 14);
        lblActive.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f, 1));
        _bodyVBox.AddChild(lblActive);

        // An empty active list gets an explanatory card instead of project cards, so the section
        // is never blank.
        if (projs.ActiveProjects.Count == 0)
        {
            var noProjCard = CreateStyledRowCard();
            var lblNone = new Label {
                Text = "No active Capital Works projects right now. A King, Marshal, or Castellan can start up to 2 projects at once (3 at Castle Lv.10) from the Build Menu.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lblNone.AddThemeFontSizeOverride("font_size", 12);
            noProjCard.AddChild(lblNone);
            _bodyVBox.AddChild(noProjCard);
        }
        else
        {
            foreach (var proj in projs.ActiveProjects)
            {
                // Card layout lives in CreateCapitalProjectCard; the isCompleted flag picks the
                // active form here and the completed form below.
                _bodyVBox.AddChild(CreateCapitalProjectCard(proj, isCompleted: false));
            }
        }

        // Completed Projects
        if (projs.RecentCompletedProjects != null && projs.RecentCompletedProjects.Count > 0)
        {
            var lblCompleted = new Label { Text = $"✅ Recently Completed Capital Works ({projs.RecentCompletedProjects.Count})" };
            lblCompleted.AddThemeFontSizeOverride("font_size", 14);
            lblCompleted.AddThemeColorOverride("font_color", new Color(0.68f, 0.94f, 0.76f, 1));
            _bodyVBox.AddChild(lblCompleted);

            foreach (var proj in projs.RecentCompletedProjects)
            {
                _bodyVBox.AddChild(CreateCapitalProjectCard(proj, isCompleted: true));
            }
        }
    }
}
