/*
 * Builds the Alliance Capital section of the alliance hub panel from data already cached on the
 * panel: alliance detail, territory banners, capital state, founding preview, ledger and projects.
 * When the alliance has no capital, it shows a founding card with zone, coordinate and
 * site-picking controls and stops there. Otherwise it stacks a header, an optional contribution
 * board and a sub-tab row, then hands off to the open sub-tab's builder or renders the overview
 * cards: works, stores, structures, wall posts, watch towers and relocation. The controls it
 * creates are kept in fields, along with parallel id lists, so the button handlers can read the
 * selections.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Capital;

public partial class AllianceHubPanel
{
    /// <summary>
    /// Appends cards to _bodyVBox in top-to-bottom order and returns early in two places: after the
    /// founding card, and after handing off to a non-overview sub-tab. A rank and role check is
    /// computed once and reused for founding, relocation and unposting.
    /// </summary>
    private void BuildCapitalView(AllianceDetailDto detail)
    {
        // A missing Me entry falls back to Squire with no roles, so the founding and relocation
        // buttons stay disabled rather than throwing.
        var myRank     = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles    = detail.Me?.Roles ?? AllianceRole.None;
        // canFound stands for the King-or-Marshal permission everywhere below: the Found and Move
        // buttons and the right to unpost another player's Starwarden.
        var canFound   = AlliancePermissions.Can(myRank, myRoles, AllianceAction.FoundCapital);
        // With no network client the id is 0, so the ownership test in the wall-post rows then
        // matches only posts whose PlayerId is 0.
        var myPlayerId = NetworkClient.Instance?.PlayerId ?? 0;

        // Zone ids of 0 or less are dropped, and the first banner per zone is kept, so each zone
        // appears once, in ascending id order. For banners in zones 3, 0, 3 and 1, the list is
        // zone 1 then zone 3. The founding and relocation pickers both use this list.
        List<AllianceBannerDto> ownedZones = (_territoryData?.MyBanners ?? new List<AllianceBannerDto>())
            .Where(b => b.ZoneId > 0)
            .GroupBy(b => b.ZoneId)
            .Select(g => g.First())
            .OrderBy(b => b.ZoneId)
            .ToList();

        // Without capital data, or with a CapitalId of 0 or less, the alliance is treated as
        // having no capital. Only the founding card is shown, and the method returns before the
        // sub-tab row is built.
        if (_capitalData == null || _capitalData.CapitalId <= 0)
        {
            var emptyCard = CreateStyledRowCard();
            var vbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            vbox.AddThemeConstantOverride("separation", 8);
            emptyCard.AddChild(vbox);

            vbox.AddChild(new Label
            {
                Text        = "🏰 FOUND AN ALLIANCE CAPITAL (COLLECTIVE 3x3 CITADEL)",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            });
            // The label just added is the last child of vbox, so it is fetched by index to apply
            // its font size and colour after construction.
            vbox.GetChild<Label>(vbox.GetChildCount() - 1).AddThemeFontSizeOverride("font_size", 15);
            vbox.GetChild<Label>(vbox.GetChildCount() - 1).AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));

            // The server-side preview count is preferred once a preview exists; until then the
            // count of distinct owned zones built above is shown.
            int ownedCount = _capitalPreview != null ? _capitalPreview.CurrentOwnedZones : ownedZones.Count;
            // The requirement figures in this text are fixed literals in the string. The preview
            // status further down shows the required values reported by the preview instead.
            var reqLabel = new Label
            {
                Text        = $"Founding an Alliance Capital establishes a permanent 3x3 collective city on the World Map with its own buildings, Capital Stores, concentric walls, and Starwarden Wall Posts.\n\n" +
                              $"📋 Founding Requirements:\n" +
                              $"• Alliance Level {5}+ (Current: Lv.{detail.Summary.Level})\n" +
                              $"• {2}+ Owned Territory Zones (Current: {ownedCount})\n" +
                              $"• No Active or Preparing Alliance War\n" +
                              $"• {GameLoopManager.FormatMetric(300000d)} Alliance Funds (Current: {GameLoopManager.FormatMetric(detail.AllianceFunds)})\n" +
                              $"• Free 3x3 site inside an owned territory zone, at least {10} tiles from any other city\n" +
                              $"• King or Marshal rank ({(canFound ? "You have permission" : "Requires King or Marshal")})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            reqLabel.AddThemeFontSizeOverride("font_size", 12);
            reqLabel.AddThemeColorOverride("font_color", new Color(0.84f, 0.90f, 0.98f));
            vbox.AddChild(reqLabel);

            // HFlowContainer wraps the founding controls onto new rows when the panel is too
            // narrow for all of them on one line.
            var foundingGrid = new HFlowContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            foundingGrid.AddThemeConstantOverride("h_separation", 8);
            foundingGrid.AddThemeConstantOverride("v_separation", 6);
            vbox.AddChild(foundingGrid);

            _capitalZoneOpt = new OptionButton { CustomMinimumSize = new Vector2(230, 34) };
            // _capitalZoneIds runs parallel to the option items, so an option index maps to a zone
            // id at the same position.
            _capitalZoneIds = new List<int>();
            if (ownedZones.Count > 0)
            {
                foreach (var z in ownedZones)
                {
                    _capitalZoneOpt.AddItem($"Zone #{z.ZoneId}: {z.ZoneName} (Tier {z.ZoneTier})");
                    _capitalZoneIds.Add(z.ZoneId);
                }
            }
            else
            {
                // When no zone is owned, a single placeholder entry for zone 1 keeps the picker
                // and the id list non-empty. This guarantees the index-0 lookup below has an
                // element.
                _capitalZoneOpt.AddItem("Zone #1: Emerald Sanctuary (Unowned)");
                _capitalZoneIds.Add(1);
            }
            // IndexOf returns -1 when the remembered zone is not in the list, and Math.Max turns
            // that into the first entry. With ids [2, 5] and a remembered zone 7, index 0 is
            // chosen and the remembered zone becomes 2. Writing the id back keeps the stored
            // selection in step with what the picker shows.
            int capZoneIdx = Math.Max(0, _capitalZoneIds.IndexOf(_capitalSelectedZoneId));
            _capitalZoneOpt.Selected = capZoneIdx;
            _capitalSelectedZoneId = _capitalZoneIds[capZoneIdx];
            foundingGrid.AddChild(_capitalZoneOpt);

            // The spin box starts at the last preview X. Godot's Range clamps the value to
            // 500..47500 and snaps it to steps of 10.
            _capitalXSpin = new SpinBox { MinValue = 500, MaxValue = 47500, Step = 10, Value = _capitalPreviewX, Prefix = "X:", CustomMinimumSize = new Vector2(120, 34) };
            foundingGrid.AddChild(_capitalXSpin);

            // Same for Y, whose range stops at 26500.
            _capitalYSpin = new SpinBox { MinValue = 500, MaxValue = 26500, Step = 10, Value = _capitalPreviewY, Prefix = "Y:", CustomMinimumSize = new Vector2(120, 34) };
            foundingGrid.AddChild(_capitalYSpin);

            var pickBtn = new Button { Text = "🗺️ Place on Map", CustomMinimumSize = new Vector2(145, 34), TooltipText = "Pan across the World Map to interactively choose where to found the Alliance Capital." };
            pickBtn.Pressed += PickFoundingSiteOnMap;
            foundingGrid.AddChild(pickBtn);

            var autoBtn = new Button { Text = "✨ Auto-Find Site", CustomMinimumSize = new Vector2(135, 34), TooltipText = "Automatically scan the selected zone for a free 3x3 footprint at least 10 tiles from other cities." };
            autoBtn.Pressed += AutoSelectCapitalSite;
            foundingGrid.AddChild(autoBtn);

            // The zone-change handler is attached after the initial selection is set above.
            _capitalZoneOpt.ItemSelected += OnCapitalZoneChanged;

            var prevBtn = new Button { Text = "🔍 Preview Site", CustomMinimumSize = new Vector2(130, 34), TooltipText = "Validate whether this 3x3 site in the selected zone satisfies all founding requirements." };
            prevBtn.Pressed += PreviewAllianceCapitalSite;
            foundingGrid.AddChild(prevBtn);

            // Only the rank permission gates this button. Level, zones, funds, war state and site
            // are not checked here; the preview reports them instead.
            var foundBtn = new Button
            {
                Text     = $"🏰 Found Capital ({GameLoopManager.FormatMetric(300000d)} Funds)",
                CustomMinimumSize = new Vector2(215, 34),
                Disabled = !canFound,
                TooltipText = canFound ? "Found the permanent 3x3 Alliance Capital at these coordinates." : "Only the Alliance King or a Marshal may found the Alliance Capital."
            };
            foundBtn.Pressed += FoundAllianceCapital;
            foundingGrid.AddChild(foundBtn);

            // The preview status appears only after a preview has been fetched. It shows the
            // server's verdict or its deny reason, plus each current/required pair.
            if (_capitalPreview != null)
            {
                // A nearest-city distance of 9999 or more is shown as "None"; anything smaller is
                // printed with one decimal place.
                var prevStatus = new Label
                {
                    Text = $"🔍 Site Preview ({_capitalPreview.ZoneName}): {(_capitalPreview.CanFound ? "✅ VALID FOUNDING SITE" : $"❌ {_capitalPreview.DenyReason}")}\n" +
                           $"• Alliance Lv.{_capitalPreview.CurrentAllianceLevel}/{_capitalPreview.RequiredAllianceLevel}  ·  Owned Zones: {_capitalPreview.CurrentOwnedZones}/{_capitalPreview.RequiredOwnedZones}  ·  Cost: {GameLoopManager.FormatMetric(_capitalPreview.CostAllianceFunds)} Funds  ·  Nearest City: {(_capitalPreview.NearestCityDistanceTiles >= 9999 ? "None" : $"{_capitalPreview.NearestCityDistanceTiles:0.0} tiles")}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                prevStatus.AddThemeFontSizeOverride("font_size", 12);
                // Green marks a valid site, salmon an invalid one, based only on CanFound.
                prevStatus.AddThemeColorOverride("font_color", _capitalPreview.CanFound ? Colors.LightGreen : new Color(1.0f, 0.65f, 0.55f));
                vbox.AddChild(prevStatus);
            }

            _bodyVBox.AddChild(emptyCard);
            return;
        }

        // From here on, a capital exists and every card reads from this snapshot.
        var cap = _capitalData;
        string tierDisplay = CapitalRules.GetVisualTierDisplayName(cap.VisualTier);

        // ── Capital header card ─────────────────────────────────────────────────
        var headerCard = CreateStyledRowCard();
        var hv = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        hv.AddThemeConstantOverride("separation", 6);
        headerCard.AddChild(hv);

        var topRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        topRow.AddThemeConstantOverride("separation", 10);
        hv.AddChild(topRow);

        // MouseFilter Stop lets the label receive the mouse, so its tooltip with the id, zone,
        // coordinates and full prestige number can appear.
        var titleLabel = new Label
        {
            Text                = $"🏰 [{cap.AllianceTag}] {cap.AllianceName} Capital — Castle Lv.{cap.CastleLevel} ({tierDisplay})  ·  ⭐ Prestige: {GameLoopManager.FormatMetric(cap.Prestige)}",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode        = TextServer.AutowrapMode.WordSmart,
            MouseFilter         = Control.MouseFilterEnum.Stop,
            TooltipText         = $"Capital ID #{cap.CapitalId}\nZone: {cap.ZoneName} (#{cap.ZoneId})\nCoordinates: ({cap.WorldX}, {cap.WorldY})\nAlliance Prestige: {cap.Prestige:N0}"
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 15);
        titleLabel.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        topRow.AddChild(titleLabel);

        var goScene3DBtn = new Button { Text = "🏰 Enter 3D Capital View", CustomMinimumSize = new Vector2(180f, 34f), TooltipText = "Open the 3D Capital scene to inspect Capital buildings, walls, and stores." };
        goScene3DBtn.Pressed += EnterCapital3DView;
        topRow.AddChild(goScene3DBtn);

        var goMapBtn = new Button { Text = $"📍 Map ({cap.WorldX}, {cap.WorldY})", CustomMinimumSize = new Vector2(150f, 34f), TooltipText = "Locate the Alliance Capital on the World Map." };
        goMapBtn.Pressed += CenterMapOnCapital;
        topRow.AddChild(goMapBtn);

        bool isUnderUnrest = cap.IsUnderUnrest;
        bool isShielded = cap.IsShielded;
        // The shield line wins over the unrest line. Each needs both its flag and its end time,
        // otherwise the next case is tried. A capital that is shielded but has no ShieldEndsUtc,
        // and is in unrest with an UnrestEndsUtc, shows the unrest line. With neither end time it
        // shows the intact line even if the flags are set.
        string stateLine = isShielded && cap.ShieldEndsUtc.HasValue
            ? $"🛡️ 12h Peace Shield Active until {cap.ShieldEndsUtc.Value:yyyy-MM-dd HH:mm} UTC (Immune to enemy marches after 3 defeats in 24h)"
            : isUnderUnrest && cap.UnrestEndsUtc.HasValue
                ? $"🔥 Under 24h Unrest (-50% Capital building production until {cap.UnrestEndsUtc.Value:yyyy-MM-dd HH:mm} UTC · Defeats in 24h: {cap.DefeatsLast24h}/3)"
                : $"✅ Realm Intact · 100% Production Efficiency · Defeats in last 24h: {cap.DefeatsLast24h}/3 (3 defeats trigger a 12h Peace Shield)";

        var locationLabel = new Label
        {
            Text         = $"📍 Territory: {cap.ZoneName} (#{cap.ZoneId}) at ({cap.WorldX}, {cap.WorldY})  ·  {stateLine}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        locationLabel.AddThemeFontSizeOverride("font_size", 12);
        // The orange tint follows the unrest flag alone, so a shielded capital that is also in
        // unrest is tinted orange under the shield text.
        locationLabel.AddThemeColorOverride("font_color", isUnderUnrest ? new Color(1.0f, 0.65f, 0.45f) : new Color(0.80f, 0.92f, 1.0f));
        hv.AddChild(locationLabel);

        // Castle level progression with next-tier unlock tooltip
        var (currTier, nextTierBuildings, unlockHeadline, unlockSummary) = CapitalRules.GetNextCastleUnlockSummary(cap.CastleLevel);
        var progressContainer = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 36), MouseFilter = Control.MouseFilterEnum.Stop, TooltipText = unlockSummary };
        var progressStyle = new StyleBoxFlat { BgColor = new Color(0.12f, 0.20f, 0.32f, 0.92f), BorderColor = new Color(0.38f, 0.72f, 1.00f, 0.95f), BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 };
        progressStyle.ContentMarginLeft = 12; progressStyle.ContentMarginRight = 12; progressStyle.ContentMarginTop = 6; progressStyle.ContentMarginBottom = 6;
        progressContainer.AddThemeStyleboxOverride("panel", progressStyle);
        
        var progressLabel = new Label
        {
            Text = "✨ " + unlockHeadline,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        progressLabel.AddThemeFontSizeOverride("font_size", 12);
        progressLabel.AddThemeColorOverride("font_color", new Color(0.90f, 0.96f, 1.00f));
        progressContainer.AddChild(progressLabel);
        hv.AddChild(progressContainer);

        _bodyVBox.AddChild(headerCard);

        // ── Contribution Ledger Leaderboard ──────────────────────────────────────
        if (_capitalLedgerData != null)
        {
            var ledgerCard = CreateStyledRowCard();
            var ledgerVBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            ledgerVBox.AddThemeConstantOverride("separation", 6);
            ledgerCard.AddChild(ledgerVBox);

            var ledgerTitleLabel = new Label
            {
                Text = "🏆 Capital Contribution Board — Top Alliance Contributors",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            ledgerTitleLabel.AddThemeFontSizeOverride("font_size", 14);
            ledgerTitleLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.42f));
            ledgerVBox.AddChild(ledgerTitleLabel);

            // ── Progress box for next castle upgrade tier ────────────────────────
            int castleLv = cap.CastleLevel;
            // The next level is capped at 20, which is also the level treated as maximum in the
            // texts below.
            int nextCastleLv = Math.Min(20, castleLv + 1);
            var castleBState = cap.Buildings.FirstOrDefault(b => b.BuildingId == CapitalBuildingId.CapitalCastle);
            // Funding comes from the castle's active project when one exists. Otherwise it is 100
            // at level 20 or above and 0 below. A level-12 castle with no running project shows 0%
            // funded toward level 13.
            float castleFunding = (float)(castleBState?.ActiveProject?.FundingProgressPercent ?? (castleLv >= 20 ? 100d : 0d));

            var progressBox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            progressBox.AddThemeConstantOverride("separation", 2);

            var progHeader = new Label
            {
                Text = castleLv >= 20
                    ? "🏰 Capital Castle Lv.20 (Maximum Prestige Tier Reached)"
                    : $"🏰 Progress toward Castle Lv.{nextCastleLv} ({unlockHeadline}) — {castleFunding:0.#}% Funded",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = unlockSummary
            };
            progHeader.AddThemeFontSizeOverride("font_size", 12);
            progHeader.AddThemeColorOverride("font_color", new Color(0.85f, 0.92f, 1.0f));
            progressBox.AddChild(progHeader);

            var progressBar = new ProgressBar
            {
                CustomMinimumSize = new Vector2(0, 16),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                MinValue = 0,
                MaxValue = 100,
                Value = castleFunding,
                ShowPercentage = true,
                MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = unlockSummary
            };
            progressBox.AddChild(progressBar);
            ledgerVBox.AddChild(progressBox);

            // Standings (top 3 contributors by lifetime, weekly and daily merit)
            var memberStandings = _capitalLedgerData.MemberStandings;
            // Each board sorts the same standings by a different merit value and keeps at most
            // three. LINQ ordering is stable, so tied members stay in their source order.
            var topLifetime = memberStandings.OrderByDescending(m => m.LifetimeMerit).Take(3).ToList();
            var topWeekly = memberStandings.OrderByDescending(m => m.WeeklyMerit).Take(3).ToList();
            var topDaily = memberStandings.OrderByDescending(m => m.DailyMeritEarned).Take(3).ToList();

            // Formats a ranked list as "#1 Name (1,234) · #2 …" using the given merit selector. An
            // empty list gives a placeholder, so a board with no members still reads sensibly.
            string fmtTop(List<CapitalMemberMeritDto> list, Func<CapitalMemberMeritDto, long> selector)
            {
                if (list.Count == 0) return "No contributions yet";
                return string.Join(" · ", list.Select((m, i) => $"#{i + 1} {m.DisplayName} ({selector(m):N0})"));
            }

            var standingsRow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            standingsRow.AddThemeConstantOverride("h_separation", 14);
            standingsRow.AddThemeConstantOverride("v_separation", 4);

            var dailyLabel = new Label
            {
                Text = "☀️ Daily: " + fmtTop(topDaily, m => m.DailyMeritEarned),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            dailyLabel.AddThemeFontSizeOverride("font_size", 11);
            dailyLabel.AddThemeColorOverride("font_color", new Color(0.92f, 0.85f, 0.65f));
            standingsRow.AddChild(dailyLabel);

            var weeklyLabel = new Label
            {
                Text = "📆 Weekly: " + fmtTop(topWeekly, m => m.WeeklyMerit),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            weeklyLabel.AddThemeFontSizeOverride("font_size", 11);
            weeklyLabel.AddThemeColorOverride("font_color", new Color(0.72f, 0.88f, 1.0f));
            standingsRow.AddChild(weeklyLabel);

            var lifetimeLabel = new Label
            {
                Text = "🌟 All-Time: " + fmtTop(topLifetime, m => m.LifetimeMerit),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            lifetimeLabel.AddThemeFontSizeOverride("font_size", 11);
            lifetimeLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.80f, 0.40f));
            standingsRow.AddChild(lifetimeLabel);

            ledgerVBox.AddChild(standingsRow);
            _bodyVBox.AddChild(ledgerCard);
        }

        // ── Capital Sub-Tabs Navigation Bar ──────────────────────────────────────
        _capitalSubTabRow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _capitalSubTabRow.AddThemeConstantOverride("h_separation", 8);
        _capitalSubTabRow.AddThemeConstantOverride("v_separation", 6);
        _bodyVBox.AddChild(_capitalSubTabRow);

        // The count comes from the loaded project list when available, falling back to the
        // capital's own ActiveBuildQueues. A count of 0 or less is shown as 0.
        int projCount = _capitalProjectsData?.ActiveProjects?.Count ?? cap.ActiveBuildQueues;
        string worksTabName = projCount > 0 ? $"🔨 Capital Works ({projCount}/{cap.MaxBuildQueues})" : $"🔨 Capital Works (0/{cap.MaxBuildQueues})";

        // The second argument is the key compared against _capitalSubTab, both for highlighting
        // and for the dispatch below.
        AddCapitalSubTabButton("🏛️ Capital Overview", "Overview", "Inspect Capital Stores, structures, concentric fortifications, Starwarden Wall Posts, and relocation.");
        AddCapitalSubTabButton("📐 Build Menu (21)", "BuildMenu", "Browse all 21 Capital structures grouped by category, unlock levels, effects, costs, and start new Capital Works.");
        AddCapitalSubTabButton(worksTabName, "Works", "View active Capital Works projects, contribute resources/speedups for Merit, or send Alliance Help on construction timers.");
        AddCapitalSubTabButton("🛡️ Garrison & Defense", "Garrison", "Train Crown Levies, heal wounded levies in the House of Mending, configure Waystone Auto-Reinforce minimum garrison settings, and view recent auto-reinforce dispatches.");
        AddCapitalSubTabButton("⚖️ Fair Share", "Distribution", "Configure or claim daily Capital resource allotments by rank under Fair Share rules.");
        AddCapitalSubTabButton("🏆 Tribute & Rewards", "Tribute", "Claim Daily Tribute, Shrine of Valor EXP, Hall of Musters Writs, Capital Milestones, Merit Shop rewards, and Cosmetic Skins.");
        AddCapitalSubTabButton("📜 Ledger & Merit", "Ledger", "View the public Contribution Ledger, Member Merit Standings (lifetime/season/month/week), and 3-day new-member tribute lock.");

        // Render active sub-tab
        if (_capitalSubTab == "BuildMenu")
        {
            BuildCapitalBuildMenuSubView(detail, cap);
            return;
        }
        else if (_capitalSubTab == "Works")
        {
            BuildCapitalWorksSubView(detail, cap);
            return;
        }
        else if (_capitalSubTab == "Garrison")
        {
            BuildCapitalGarrisonSubView(detail, cap);
            return;
        }
        else if (_capitalSubTab == "Distribution")
        {
            BuildCapitalDistributionSubView(detail, cap);
            return;
        }
        else if (_capitalSubTab == "Tribute")
        {
            BuildCapitalTributeSubView(detail, cap);
            return;
        }
        else if (_capitalSubTab == "Ledger")
        {
            BuildCapitalLedgerSubView(detail, cap);
            return;
        }

        // An empty list stands in when project data has not been loaded, which simply hides the
        // works summary card.
        var activeProjs = _capitalProjectsData?.ActiveProjects ?? new List<CapitalProjectDto>();
        
        // ── Action Bar: Active Projects Summary ──────────────────────────────
        if (activeProjs.Count > 0)
        {
            var projCard = CreateStyledRowCard();
            var projRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            projRow.AddThemeConstantOverride("separation", 10);
            projCard.AddChild(projRow);

            // Projects in the Building status show time left and helps; every other status is
            // shown as funding progress.
            string projNames = string.Join("  |  ", activeProjs.Select(p => p.Status == CapitalProjectStatus.Building 
                ? $"🔨 {p.BuildingDisplayName} Lv.{p.TargetLevel} (Building · {FormatSecondsShort(p.SecondsRemaining)} left · Helps {p.HelpsReceived}/{p.MaxHelps})"
                : $"📦 {p.BuildingDisplayName} Lv.{p.TargetLevel} (Funding {p.FundingProgressPercent:0.#}%)"));
                
            var projLabel = new Label
            {
                Text = $"🏗️ Active Capital Works ({activeProjs.Count}/{cap.MaxBuildQueues}): {projNames}",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            projLabel.AddThemeFontSizeOverride("font_size", 12);
            projLabel.AddThemeColorOverride("font_color", new Color(0.65f, 0.96f, 0.75f));
            projRow.AddChild(projLabel);

            var openWorksBtn = new Button
            {
                Text = "🔨 Open Capital Works",
                CustomMinimumSize = new Vector2(165, 32),
                TooltipText = "Contribute resources or send Alliance Help to active Capital Works projects."
            };
            // Lets the player jump straight to the Works sub-tab from the summary.
            openWorksBtn.Pressed += SwitchToCapitalWorksTab;
            projRow.AddChild(openWorksBtn);

            _bodyVBox.AddChild(projCard);
        }

        // ── Capital Resource Stores & Production ─────────────────────────────
        var storesCard = CreateStyledRowCard();
        var sv = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        sv.AddThemeConstantOverride("separation", 6);
        storesCard.AddChild(sv);

        // The title shows the per-resource protected floor and cap in short form. The tooltip
        // repeats them in full digits, with the plunder rule text.
        var storesTitle = new Label
        {
            Text         = $"📦 Capital Stores & Hourly Production  (🔒 Protected Floor: {GameLoopManager.FormatMetric(cap.Stores.ProtectedCapacityPerResource)}/ea · Cap: {GameLoopManager.FormatMetric(cap.Stores.MaxCapacityPerResource)}/ea)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter  = Control.MouseFilterEnum.Stop,
            TooltipText  = $"Protected Floor: {cap.Stores.ProtectedCapacityPerResource:N0} of each resource cannot be plundered during a siege.\nMaximum Capacity: {cap.Stores.MaxCapacityPerResource:N0} of each resource.\nDefeat plunders 5% of unprotected stores above the protected floor."
        };
        storesTitle.AddThemeFontSizeOverride("font_size", 14);
        storesTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        sv.AddChild(storesTitle);

        // The label shows short-form amounts on one wrapping line. Its tooltip lists each resource
        // against the shared per-resource cap in full digits.
        var storesLabel = new Label
        {
            Text = $"🌾 Food: {GameLoopManager.FormatMetric(cap.Stores.Food)} (+{GameLoopManager.FormatMetric(cap.Stores.HourlyFoodProduction)}/hr)    " +
                   $"🪵 Wood: {GameLoopManager.FormatMetric(cap.Stores.Wood)} (+{GameLoopManager.FormatMetric(cap.Stores.HourlyWoodProduction)}/hr)    " +
                   $"🪨 Stone: {GameLoopManager.FormatMetric(cap.Stores.Stone)} (+{GameLoopManager.FormatMetric(cap.Stores.HourlyStoneProduction)}/hr)    " +
                   $"⛏️ Iron: {GameLoopManager.FormatMetric(cap.Stores.Iron)} (+{GameLoopManager.FormatMetric(cap.Stores.HourlyIronProduction)}/hr)    " +
                   $"🪙 Gold: {GameLoopManager.FormatMetric(cap.Stores.Gold)} (+{GameLoopManager.FormatMetric(cap.Stores.HourlyGoldProduction)}/hr)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter  = Control.MouseFilterEnum.Stop,
            TooltipText  = $"🌾 Food: {cap.Stores.Food:N0} / {cap.Stores.MaxCapacityPerResource:N0} (+{cap.Stores.HourlyFoodProduction:N0}/hr)\n" +
                           $"🪵 Wood: {cap.Stores.Wood:N0} / {cap.Stores.MaxCapacityPerResource:N0} (+{cap.Stores.HourlyWoodProduction:N0}/hr)\n" +
                           $"🪨 Stone: {cap.Stores.Stone:N0} / {cap.Stores.MaxCapacityPerResource:N0} (+{cap.Stores.HourlyStoneProduction:N0}/hr)\n" +
                           $"⛏️ Iron: {cap.Stores.Iron:N0} / {cap.Stores.MaxCapacityPerResource:N0} (+{cap.Stores.HourlyIronProduction:N0}/hr)\n" +
                           $"🪙 Gold: {cap.Stores.Gold:N0} / {cap.Stores.MaxCapacityPerResource:N0} (+{cap.Stores.HourlyGoldProduction:N0}/hr)"
        };
        storesLabel.AddThemeFontSizeOverride("font_size", 13);
        sv.AddChild(storesLabel);

        _bodyVBox.AddChild(storesCard);

        // ── Capital Buildings & Concentric Walls Summary ──────────────────────
        var structCard = CreateStyledRowCard();
        var stv = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stv.AddThemeConstantOverride("separation", 6);
        structCard.AddChild(stv);

        var structTitle = new Label
        {
            Text         = $"🏗️ Capital Structures ({cap.Buildings.Count}) & Concentric Fortifications ({cap.WallLayers.Count} Layers)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        structTitle.AddThemeFontSizeOverride("font_size", 14);
        structTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        stv.AddChild(structTitle);

        // Only buildings at level 1 or above are listed. If none are built, the label is empty
        // while the title still counts all entries in Buildings.
        var buildingsStr = string.Join("  ·  ", cap.Buildings.Where(b => b.Level > 0).Select(b => $"{b.DisplayName} Lv.{b.Level}"));
        var buildingsLabel = new Label
        {
            Text         = buildingsStr,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        buildingsLabel.AddThemeFontSizeOverride("font_size", 12);
        stv.AddChild(buildingsLabel);

        // Each layer is shown with its material tier, level and current/max HP, separated by bars.
        var wallsStr = string.Join("  |  ", cap.WallLayers.Select(w => $"{w.LayerDisplayName}: {w.MaterialTierName} Lv.{w.Level} ({GameLoopManager.FormatMetric(w.CurrentHp)}/{GameLoopManager.FormatMetric(w.MaxHp)} HP)"));
        var wallsLabel = new Label
        {
            Text         = $"🧱 Walls: {wallsStr}",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        wallsLabel.AddThemeFontSizeOverride("font_size", 12);
        wallsLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.88f, 0.98f));
        stv.AddChild(wallsLabel);

        _bodyVBox.AddChild(structCard);

        // ── Starwarden Wall Posts ────────────────────────────────────────────
        var postsCard = CreateStyledRowCard();
        var pv = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        pv.AddThemeConstantOverride("separation", 6);
        postsCard.AddChild(pv);

        // The total sums the posts of every wall layer; the "4 Layers" in the title is fixed text.
        int postedCount = cap.WallLayers.Sum(w => w.Posts.Count);
        var postsTitle = new Label
        {
            Text = $"🛡️ Starwarden Capital Wall Posts ({postedCount} Posted across 4 Layers)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        postsTitle.AddThemeFontSizeOverride("font_size", 14);
        postsTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        pv.AddChild(postsTitle);

        // Map out posts
        foreach (var layerState in cap.WallLayers)
        {
            foreach (var post in layerState.Posts)
            {
                var posterRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                posterRow.AddThemeConstantOverride("separation", 8);
                pv.AddChild(posterRow);

                // Slot indexes are stored 0-based and shown 1-based.
                var postLabel = new Label
                {
                    Text = $"{layerState.LayerDisplayName} Slot #{post.SlotIndex + 1}: 🌟 {post.HeroDisplayName} (Lv.{post.HeroLevel} · ★{post.HeroStars}) — Posted by {post.PlayerDisplayName}",
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                postLabel.AddThemeFontSizeOverride("font_size", 12);
                posterRow.AddChild(postLabel);

                // The button stays visible but disabled when the viewer may not remove the post,
                // and its tooltip explains why.
                bool canRemove = post.PlayerId == myPlayerId || canFound; // King/Marshal or Owner can remove
                // The layer and slot are copied into locals so each Unpost button's handler
                // removes its own post.
                var capturedLayer = layerState.Layer;
                int capturedSlot = post.SlotIndex;
                var unpostBtn = new Button
                {
                    Text = "✖ Unpost",
                    CustomMinimumSize = new Vector2(92, 30),
                    Disabled = !canRemove,
                    TooltipText = canRemove ? "Remove this Starwarden from the Capital Wall Post." : "Only the Starwarden's owner or King/Marshal can unpost."
                };
                unpostBtn.Pressed += () => RemoveCapitalWallPost(capturedLayer, capturedSlot);
                posterRow.AddChild(unpostBtn);
            }
        }

        // Post hero inputs for user
        var myHeroes = HeroState.Instance?.CurrentRoster?.OwnedHeroes ?? new List<PlayerHeroDto>();
        var postRow = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        postRow.AddThemeConstantOverride("h_separation", 8);
        postRow.AddThemeConstantOverride("v_separation", 6);
        pv.AddChild(postRow);

        // The item id of each entry carries the WallLayer value, so the id identifies the layer
        // rather than the list position.
        _capitalLayerOpt = new OptionButton { CustomMinimumSize = new Vector2(150, 32) };
        _capitalLayerOpt.AddItem("Outer Wall", (int)WallLayer.Outer);
        _capitalLayerOpt.AddItem("Middle Wall", (int)WallLayer.Middle);
        _capitalLayerOpt.AddItem("Inner Wall", (int)WallLayer.Inner);
        _capitalLayerOpt.AddItem("Keep Citadel", (int)WallLayer.Keep);
        postRow.AddChild(_capitalLayerOpt);

        _capitalSlotOpt = new OptionButton { CustomMinimumSize = new Vector2(120, 32) };
        // One entry per post slot, with 0-based ids and 1-based labels, up to
        // CapitalRules.MaxCapitalWallPosts.
        for (int i = 0; i < CapitalRules.MaxCapitalWallPosts; i++)
            _capitalSlotOpt.AddItem($"Post Slot #{i + 1}", i);
        postRow.AddChild(_capitalSlotOpt);

        _capitalHeroOpt = new OptionButton { CustomMinimumSize = new Vector2(210, 32) };
        // _capitalHeroIds runs parallel to the hero items, in roster order.
        _capitalHeroIds = new List<string>();
        foreach (var h in myHeroes)
        {
            _capitalHeroOpt.AddItem($"{h.Id} (Lv.{h.Level} · ★{h.Stars})");
            _capitalHeroIds.Add(h.Id);
        }
        // The placeholder item has no matching id in _capitalHeroIds, which is why the Post button
        // below is disabled whenever the list is empty.
        if (_capitalHeroIds.Count == 0)
            _capitalHeroOpt.AddItem("No Starwardens Unlocked");
        postRow.AddChild(_capitalHeroOpt);

        var postBtn = new Button
        {
            Text = "🛡️ Post Starwarden",
            CustomMinimumSize = new Vector2(150, 32),
            Disabled = _capitalHeroIds.Count == 0,
            TooltipText = "Assign your selected Starwarden to defend the Alliance Capital wall."
        };
        postBtn.Pressed += AssignAllianceCapitalHeroToWall;
        postRow.AddChild(postBtn);

        _bodyVBox.AddChild(postsCard);

        // ── Capital Wall Watch Towers ────────────────────────────────────────
        var towerCard = CreateStyledRowCard();
        var tv = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        tv.AddThemeConstantOverride("separation", 6);
        towerCard.AddChild(tv);

        // Scout defense capacity is the sum of every layer's tower capacity.
        int totalScoutCap = cap.WallLayers.Sum(w => w.TotalTowerCapacity);
        var towersTitle = new Label
        {
            Text = $"🗼 Capital Wall Watch Towers (Scout Defense: {totalScoutCap:N0} Capacity)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        towersTitle.AddThemeFontSizeOverride("font_size", 14);
        towersTitle.AddThemeColorOverride("font_color", new Color(0.4f, 0.88f, 1.0f));
        tv.AddChild(towersTitle);

        foreach (var layerState in cap.WallLayers)
        {
            // The number of tower slots shown for a layer depends only on that wall's level.
            int maxSlots = WatchTowerConfig.GetSlotsForWallLevel(layerState.Level);
            
            // Towers are indexed by slot so empty slots can be found with a lookup. A null Towers
            // list just leaves every slot empty; a later tower with the same slot replaces an
            // earlier one.
            var towerDict = new Dictionary<int, CityWallTowerDto>();
            if (layerState.Towers != null)
            {
                foreach (var t in layerState.Towers)
                {
                    towerDict[t.Slot] = t;
                }
            }

            var layerLabel = new Label
            {
                Text = $"🧱 {layerState.LayerDisplayName} (Lv.{layerState.Level}) — Slots: {maxSlots} · Tower Cap: {layerState.TotalTowerCapacity:N0}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            layerLabel.AddThemeFontSizeOverride("font_size", 12);
            layerLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.88f, 0.55f));
            tv.AddChild(layerLabel);

            // Only slots below the wall-level limit are drawn, so a tower whose slot is at or
            // above that limit does not appear.
            for (int slot = 0; slot < maxSlots; slot++)
            {
                towerDict.TryGetValue(slot, out var tower);
                // A missing tower counts as level 0, which is shown as Empty and offered a Build
                // button.
                int lvl = tower?.Level ?? 0;
                int towerCapacity = tower?.Capacity ?? 0;
                bool isCapUpgrading = tower != null && tower.IsUpgrading;

                var towerRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
                towerRow.AddThemeConstantOverride("separation", 8);
                tv.AddChild(towerRow);

                string statusStr = lvl == 0 ? "  • Slot #" + (slot + 1) + ": Empty" : "  • Slot #" + (slot + 1) + ": Lv." + lvl + " (Cap: " + towerCapacity + " scouts)" + (isCapUpgrading ? " ⚡ Upgrading..." : "");
                var tLabel = new Label
                {
                    Text = statusStr,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    AutowrapMode = TextServer.AutowrapMode.WordSmart
                };
                tLabel.AddThemeFontSizeOverride("font_size", 12);
                towerRow.AddChild(tLabel);

                // Towers at max level, or already upgrading, get no button. The cost is looked up
                // for the current level, so an empty slot shows the level-0 build cost.
                if (lvl < WatchTowerConfig.MaxTowerLevel && !isCapUpgrading)
                {
                    int nextLvl = lvl + 1;
                    var cost = WatchTowerConfig.GetUpgradeCost(lvl);
                    // The layer is passed to the build call as its enum value plus one.
                    int capturedWallLayerId = (int)layerState.Layer + 1;
                    int capturedSlot = slot;
                    
                    var upBtn = new Button
                    {
                        Text = lvl == 0 ? $"Build ({cost.Stone}S, {cost.Wood}W)" : $"Lv.{nextLvl} ({cost.Stone}S, {cost.Wood}W)",
                        CustomMinimumSize = new Vector2(130, 28)
                    };
                    upBtn.AddThemeFontSizeOverride("font_size", 11);
                    // The layer id and slot are captured per row, so each button builds the tower
                    // in its own slot.
                    upBtn.Pressed += () => BuildCapitalWatchTower(capturedWallLayerId, capturedSlot);
                    towerRow.AddChild(upBtn);
                }
            }
        }

        _bodyVBox.AddChild(towerCard);

        // ── Relocation Card ──────────────────────────────────────────────────
        var moveCard = CreateStyledRowCard();
        var mvc = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        mvc.AddThemeConstantOverride("separation", 6);
        moveCard.AddChild(mvc);

        // A missing NextMoveAvailableUtc means no cooldown. Otherwise the move is blocked while
        // that time is later than the local UTC clock.
        bool onCooldown = cap.NextMoveAvailableUtc.HasValue && cap.NextMoveAvailableUtc.Value > DateTime.UtcNow;
        string cooldownStr = onCooldown ? $"⏳ Cooldown until {cap.NextMoveAvailableUtc.Value:yyyy-MM-dd HH:mm} UTC" : "✅ Ready to Relocate";

        var moveTitle = new Label
        {
            Text = $"🚚 Relocate Alliance Capital  ({GameLoopManager.FormatMetric(150000d)} Funds · 7-Day Cooldown · {cooldownStr})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        moveTitle.AddThemeFontSizeOverride("font_size", 14);
        moveTitle.AddThemeColorOverride("font_color", new Color(0.98f, 0.88f, 0.45f));
        mvc.AddChild(moveTitle);

        var moveGrid = new HFlowContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        moveGrid.AddThemeConstantOverride("h_separation", 8);
        moveGrid.AddThemeConstantOverride("v_separation", 6);
        mvc.AddChild(moveGrid);

        // The relocation picker uses the same distinct, sorted zone list as founding. When no
        // banners are owned it falls back to the capital's current zone, so the list always has an
        // entry.
        _capitalMoveZoneOpt = new OptionButton { CustomMinimumSize = new Vector2(220, 34) };
        _capitalMoveZoneIds = new List<int>();
        if (ownedZones.Count > 0)
        {
            foreach (var z in ownedZones)
            {
                _capitalMoveZoneOpt.AddItem($"Zone #{z.ZoneId}: {z.ZoneName}");
                _capitalMoveZoneIds.Add(z.ZoneId);
            }
        }
        else
        {
            _capitalMoveZoneOpt.AddItem($"Zone #{cap.ZoneId}: {cap.ZoneName}");
            _capitalMoveZoneIds.Add(cap.ZoneId);
        }
        moveGrid.AddChild(_capitalMoveZoneOpt);

        // The coordinates start 200 tiles from the current site on each axis and are clamped to
        // the spin range. A capital at (47400, 1000) starts at X 47500 and Y 1200.
        _capitalMoveXSpin = new SpinBox { MinValue = 500, MaxValue = 47500, Step = 10, Value = cap.WorldX + 200, Prefix = "X:", CustomMinimumSize = new Vector2(120, 34) };
        moveGrid.AddChild(_capitalMoveXSpin);

        _capitalMoveYSpin = new SpinBox { MinValue = 500, MaxValue = 26500, Step = 10, Value = cap.WorldY + 200, Prefix = "Y:", CustomMinimumSize = new Vector2(120, 34) };
        moveGrid.AddChild(_capitalMoveYSpin);

        var movePickBtn = new Button { Text = "🗺️ Place on Map", CustomMinimumSize = new Vector2(145, 34), TooltipText = "Pan across the World Map to interactively choose where to relocate the Alliance Capital." };
        movePickBtn.Pressed += PickRelocationSiteOnMap;
        moveGrid.AddChild(movePickBtn);

        var moveAutoBtn = new Button { Text = "✨ Auto-Find Site", CustomMinimumSize = new Vector2(135, 34), TooltipText = "Automatically scan the selected zone for a free 3x3 footprint at least 10 tiles from other cities." };
        moveAutoBtn.Pressed += AutoSelectCapitalMoveSite;
        moveGrid.AddChild(moveAutoBtn);

        // Either a missing permission or an active cooldown disables the button. The tooltip
        // reports the permission problem first, then the cooldown time.
        var moveBtn = new Button
        {
            Text = $"🚚 Move Capital ({GameLoopManager.FormatMetric(150000d)} Funds)",
            CustomMinimumSize = new Vector2(215, 34),
            Disabled = !canFound || onCooldown,
            TooltipText = !canFound ? "Only the Alliance King or a Marshal may relocate the Alliance Capital." : onCooldown ? cooldownStr : "Relocate the Alliance Capital to a new 3x3 site in an owned territory zone."
        };
        moveBtn.Pressed += RelocateAllianceCapital;
        moveGrid.AddChild(moveBtn);

        _bodyVBox.AddChild(moveCard);
    }

    // The capital sub-tab row of the current build; AddCapitalSubTabButton fills it.
    private HFlowContainer? _capitalSubTabRow;

    /// <summary>
    /// Adds one capital sub-tab button; the one whose key is the open sub-tab is tinted gold.
    /// Pressing it opens that sub-tab and reloads its data.
    /// </summary>
    private void AddCapitalSubTabButton(string text, string subTabKey, string tooltip)
    {
        // Keys are compared by exact string, so only the button whose key equals the stored
        // sub-tab is tinted gold.
        bool isActive = _capitalSubTab == subTabKey;
        var btn = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(120, 34),
            TooltipText = tooltip,
            Modulate = isActive ? new Color(1.0f, 0.92f, 0.55f, 1.0f) : new Color(0.82f, 0.86f, 0.92f, 1.0f)
        };
        // The async switch's returned task is discarded, so the handler stays a plain void lambda.
        btn.Pressed += () => _ = SwitchCapitalSubTab(subTabKey);
        // The row must already exist; BuildCapitalView creates it just before its
        // AddCapitalSubTabButton calls, and calling this earlier throws.
        _capitalSubTabRow!.AddChild(btn);
    }
}
