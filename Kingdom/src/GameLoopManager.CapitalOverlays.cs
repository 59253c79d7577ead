/*
 * Builds and fills the Alliance Capital view's HUD overlays: a top banner showing the capital's
 * identity, stores and status, and a centered modal that inspects one capital building, plus the
 * HUD capital toggle button and a log helper. SetupCapitalViewOverlays creates each overlay once
 * under the scene's "CanvasLayer" node and caches its labels and buttons in fields. The Refresh
 * and Open methods then only rewrite text, colors and visibility on those cached controls. Both
 * inspection entry points call setup first and quietly do nothing if the CanvasLayer is absent.
 * Banner and modal read the shared _currentCapitalData, while the HUD button falls back to
 * NetworkClient data when that field is null.
 */
using Godot;
using System;
using System.Linq;
using System.Text.Json;
using Kingdom.Shared;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Each overlay is built only while its field is null, so repeated calls (both inspection
    /// methods make one) never add duplicate nodes. With no CanvasLayer child it returns at once,
    /// leaving the fields null, and later callers see that and do nothing.
    /// </summary>
    private void SetupCapitalViewOverlays()
    {
        var canvas = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (canvas == null) return;

        // ── Capital Top Banner Overlay ──
        if (_capitalTopBanner == null)
        {
            // Starts hidden, so nothing here ever shows the banner. ClipContents keeps wrapped
            // text inside the rounded border. ZIndex 20 sits below the modal's 28, so an open
            // modal draws over the banner.
            _capitalTopBanner = new PanelContainer
            {
                Name = "CapitalTopBanner",
                Visible = false,
                ClipContents = true,
                CustomMinimumSize = new Vector2(880, 68),
                ZIndex = 20,
            };
            // The offsets are measured from the center-top anchor. Left -440 and right 440 center
            // a box 880 wide, which matches the minimum width. Top 52 and bottom 122 make it 70
            // tall, just over the 68 minimum.
            _capitalTopBanner.SetAnchorsPreset(Control.LayoutPreset.CenterTop, false);
            _capitalTopBanner.OffsetLeft = -440;
            _capitalTopBanner.OffsetRight = 440;
            _capitalTopBanner.OffsetTop = 52;
            _capitalTopBanner.OffsetBottom = 122;

            var bannerStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.08f, 0.11f, 0.18f, 0.96f),
                BorderColor = new Color(0.92f, 0.76f, 0.28f, 1f),
                BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
                CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8, CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
                ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 6, ContentMarginBottom = 6,
            };
            // "panel" is the theme stylebox name that PanelContainer draws as its background.
            _capitalTopBanner.AddThemeStyleboxOverride("panel", bannerStyle);

            // The row holds the text column first and then three buttons. Because the column
            // expands to fill the leftover width, the buttons are pushed to the right edge.
            var hbox = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            hbox.AddThemeConstantOverride("separation", 12);
            _capitalTopBanner.AddChild(hbox);

            var vbox = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            vbox.AddThemeConstantOverride("separation", 2);
            hbox.AddChild(vbox);

            _capitalBannerTitleLabel = new Label
            {
                Text = "🏰 ALLIANCE CAPITAL",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _capitalBannerTitleLabel.AddThemeFontSizeOverride("font_size", 14);
            _capitalBannerTitleLabel.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.42f, 1f));
            vbox.AddChild(_capitalBannerTitleLabel);

            // Stop makes this label take mouse hover, so the detailed stores tooltip written by
            // RefreshCapitalTopBanner can appear.
            _capitalBannerStoresLabel = new Label
            {
                Text = "",
                MouseFilter = Control.MouseFilterEnum.Stop,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _capitalBannerStoresLabel.AddThemeFontSizeOverride("font_size", 12);
            _capitalBannerStoresLabel.AddThemeColorOverride("font_color", new Color(0.85f, 0.94f, 1f, 1f));
            vbox.AddChild(_capitalBannerStoresLabel);

            _capitalBannerStatusLabel = new Label
            {
                Text = "",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _capitalBannerStatusLabel.AddThemeFontSizeOverride("font_size", 11);
            vbox.AddChild(_capitalBannerStatusLabel);

            // Actions on the right side
            var btnCapitalHub = new Button
            {
                Text = "🏛️ Capital Hub",
                CustomMinimumSize = new Vector2(118, 34),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = "Open the Alliance Capital tab in the Alliance Hub."
            };
            // Only opens the hub on its Capital tab. The capital view and the banner stay as they
            // are.
            btnCapitalHub.Pressed += () => OpenAllianceHub("Capital");
            hbox.AddChild(btnCapitalHub);

            var btnExitMap = new Button
            {
                Text = "🗺️ World Map",
                CustomMinimumSize = new Vector2(114, 34),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = "Exit Capital View and view the Capital on the World Map."
            };
            btnExitMap.Pressed += () =>
            {
                // The coordinates are read before ExitCapitalView runs, so the camera target does
                // not depend on what exiting does to the current capital data. When there is no
                // capital data, each axis falls back to the player's own city.
                float cx = _currentCapitalData?.WorldX ?? PlayerCityCoord.X;
                float cy = _currentCapitalData?.WorldY ?? PlayerCityCoord.Y;
                ExitCapitalView(returnToWorldMap: true);
                // The camera focus is skipped when no camera is set.
                _camera?.FocusOn(new Vector2(cx, cy), 0.22f);
            };
            hbox.AddChild(btnExitMap);

            var btnMyCity = new Button
            {
                Text = "🏰 My City",
                CustomMinimumSize = new Vector2(100, 34),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = "Return to your personal City view."
            };
            // This is the same exit call as the World Map button, but with returnToWorldMap false
            // and no camera move afterwards.
            btnMyCity.Pressed += () => ExitCapitalView(returnToWorldMap: false);
            hbox.AddChild(btnMyCity);

            canvas.AddChild(_capitalTopBanner);
        }

        // ── Capital Building Modal ──
        if (_capitalBuildingModal == null)
        {
            // ZIndex 28 keeps the modal above the banner. The offsets -230..230 and -130..130
            // around the center anchor give exactly the 460 by 260 minimum size.
            _capitalBuildingModal = new PanelContainer
            {
                Name = "CapitalBuildingModal",
                Visible = false,
                ClipContents = true,
                CustomMinimumSize = new Vector2(460, 260),
                ZIndex = 28,
            };
            _capitalBuildingModal.SetAnchorsPreset(Control.LayoutPreset.Center, false);
            _capitalBuildingModal.OffsetLeft = -230;
            _capitalBuildingModal.OffsetRight = 230;
            _capitalBuildingModal.OffsetTop = -130;
            _capitalBuildingModal.OffsetBottom = 130;

            var modalStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.08f, 0.11f, 0.17f, 0.98f),
                BorderColor = new Color(0.88f, 0.72f, 0.3f, 1f),
                BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
                CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
                ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 14, ContentMarginBottom = 14,
            };
            _capitalBuildingModal.AddThemeStyleboxOverride("panel", modalStyle);

            var vbox = new VBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill
            };
            vbox.AddThemeConstantOverride("separation", 10);
            _capitalBuildingModal.AddChild(vbox);

            _capitalBuildingModalTitle = new Label
            {
                Text = "🏰 Capital Structure",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            _capitalBuildingModalTitle.AddThemeFontSizeOverride("font_size", 16);
            _capitalBuildingModalTitle.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.42f, 1f));
            vbox.AddChild(_capitalBuildingModalTitle);

            vbox.AddChild(new HSeparator());

            // Horizontal scrolling is off, so long body text wraps to the panel width instead of
            // widening it. Only vertical scrolling absorbs overflow.
            var scrollBody = new ScrollContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
            };
            vbox.AddChild(scrollBody);

            // ExpandFill gives the label the scroll container's width, and word wrapping needs
            // that width to break lines.
            _capitalBuildingModalBody = new Label
            {
                Text = "",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            _capitalBuildingModalBody.AddThemeFontSizeOverride("font_size", 13);
            scrollBody.AddChild(_capitalBuildingModalBody);

            var hboxActions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
            hboxActions.AddThemeConstantOverride("separation", 8);
            vbox.AddChild(hboxActions);

            // The open methods rewrite this button's text to match the building's project state.
            // The click handler stays the same whatever the text says.
            _capitalBuildingModalWallPostsBtn = new Button
            {
                Text = "🔨 Capital Works & Build Menu",
                CustomMinimumSize = new Vector2(215, 34)
            };
            _capitalBuildingModalWallPostsBtn.Pressed += () =>
            {
                // The modal closes before the hub opens. The hub panel is created on first use,
                // and the button always lands on the Works sub-tab.
                _capitalBuildingModal!.Visible = false;
                if (_allianceHubPanel == null) SetupAllianceHubPanel();
                _allianceHubPanel?.OpenCapitalSubTab("Works");
            };
            hboxActions.AddChild(_capitalBuildingModalWallPostsBtn);

            var btnClose = new Button
            {
                Text = "✖ Close",
                CustomMinimumSize = new Vector2(90, 34)
            };
            btnClose.Pressed += () => _capitalBuildingModal!.Visible = false;
            hboxActions.AddChild(btnClose);

            canvas.AddChild(_capitalBuildingModal);
        }
    }

    /// <summary>
    /// Rewrites the three banner labels from _currentCapitalData. It returns early if there is no
    /// data or setup has not created the labels. It never changes the banner's visibility.
    /// </summary>
    private void RefreshCapitalTopBanner()
    {
        if (_currentCapitalData == null || _capitalBannerTitleLabel == null || _capitalBannerStoresLabel == null || _capitalBannerStatusLabel == null) return;

        var d = _currentCapitalData;
        string visualTierDisplay = Kingdom.Shared.Capital.CapitalRules.GetVisualTierDisplayName(d.VisualTier);

        // The visible text uses FormatMetric for compact numbers, while the tooltips below print
        // full values with N0 grouping.
        _capitalBannerTitleLabel.Text = $"🏰 [{d.AllianceTag}] {d.AllianceName} Capital — Castle Lv.{d.CastleLevel} ({visualTierDisplay}) · ⭐ Prestige: {FormatMetric(d.Prestige)}";
        _capitalBannerTitleLabel.TooltipText =
            $"Alliance Capital ID #{d.CapitalId} at ({d.WorldX}, {d.WorldY}) in {d.ZoneName}\n" +
            $"Castle Level: {d.CastleLevel} ({visualTierDisplay})\n" +
            $"Alliance Prestige: {d.Prestige:N0}";

        var stores = d.Stores;
        // The hover tooltip adds per-resource hourly production and the protected floor, which the
        // one-line text omits.
        _capitalBannerStoresLabel.Text = $"📦 Capital Stores: 🌾 {FormatMetric(stores.Food)}  🪵 {FormatMetric(stores.Wood)}  🪨 {FormatMetric(stores.Stone)}  ⛏️ {FormatMetric(stores.Iron)}  🪙 {FormatMetric(stores.Gold)}  (🔒 Protected: {FormatMetric(stores.ProtectedCapacityPerResource)}/ea · Cap: {FormatMetric(stores.MaxCapacityPerResource)}/ea)";
        _capitalBannerStoresLabel.TooltipText =
            $"Capital Stores (Accrues lazily from Capital resource buildings):\n" +
            $"🌾 Food: {stores.Food:N0} / {stores.MaxCapacityPerResource:N0} (+{stores.HourlyFoodProduction:N0}/hr)\n" +
            $"🪵 Wood: {stores.Wood:N0} / {stores.MaxCapacityPerResource:N0} (+{stores.HourlyWoodProduction:N0}/hr)\n" +
            $"🪨 Stone: {stores.Stone:N0} / {stores.MaxCapacityPerResource:N0} (+{stores.HourlyStoneProduction:N0}/hr)\n" +
            $"⛏️ Iron: {stores.Iron:N0} / {stores.MaxCapacityPerResource:N0} (+{stores.HourlyIronProduction:N0}/hr)\n" +
            $"🪙 Gold: {stores.Gold:N0} / {stores.MaxCapacityPerResource:N0} (+{stores.HourlyGoldProduction:N0}/hr)\n" +
            $"🔒 Protected Floor: {stores.ProtectedCapacityPerResource:N0} of each resource cannot be plundered.";

        // Counts posts across every wall layer: layers holding 3 and 2 posts give 5. The count
        // appears only in the secure status line.
        int postedDefenders = d.WallLayers.Sum(w => w.Posts.Count);

        // The status has a fixed priority: shield first, then unrest, then the secure line. Each
        // shown branch returns, so only one status appears. A flag set without an end time falls
        // through to the next check, so it can end up showing the secure text.
        if (d.IsShielded)
        {
            if (d.ShieldEndsUtc.HasValue)
            {
                // ShieldEndsUtc is printed as stored, as hours:minutes, with a UTC suffix and no
                // conversion.
                _capitalBannerStatusLabel.Text = $"🛡️ 12h Peace Shield Active until {d.ShieldEndsUtc.Value:HH:mm} UTC (Triggered after 3 defeats in 24h)";
                _capitalBannerStatusLabel.Modulate = new Color(0.45f, 0.88f, 1f, 1f);
                return;
            }
        }
        if (d.IsUnderUnrest)
        {
            if (d.UnrestEndsUtc.HasValue)
            {
                // The text shows DefeatsLast24h against a fixed 3.
                _capitalBannerStatusLabel.Text = $"🔥 Under 24h Unrest (-50% Capital production until {d.UnrestEndsUtc.Value:HH:mm} UTC · Defeats in 24h: {d.DefeatsLast24h}/3)";
                _capitalBannerStatusLabel.Modulate = new Color(1f, 0.55f, 0.4f, 1f);
                return;
            }
        }
        // The secure line also resets the label color that an earlier shield or unrest state
        // tinted.
        _capitalBannerStatusLabel.Text = $"✅ Realm Secure · 100% Production Efficiency · Posted Starwardens: {postedDefenders} · Active Queues: {d.ActiveBuildQueues}/{d.MaxBuildQueues}";
        _capitalBannerStatusLabel.Modulate = new Color(0.55f, 0.95f, 0.62f, 1f);
    }

    /// <summary>
    /// Fills the inspection modal from a map slot's capital building data. The body matches
    /// OpenCapitalBuildingInspectionDirect line for line, so any wording or logic change must be
    /// made in both.
    /// </summary>
    private void OpenCapitalBuildingInspectionModal(BuildingSlot slot)
    {
        SetupCapitalViewOverlays();
        // Setup runs first, so the modal exists on first use. Nothing happens if the canvas is
        // missing or the slot carries no capital building data.
        if (_capitalBuildingModal == null || _capitalBuildingModalTitle == null || _capitalBuildingModalBody == null || slot.CapitalBuildingData == null) return;

        var cb = slot.CapitalBuildingData;
        var d = _currentCapitalData;

        string displayName = cb.DisplayName;
        // "Timber Keep" is shown when no capital data is loaded.
        string visualTierDisplay = d != null ? Kingdom.Shared.Capital.CapitalRules.GetVisualTierDisplayName(d.VisualTier) : "Timber Keep";

        var bdef = Kingdom.Shared.Capital.CapitalRules.GetBuildingDefinition(cb.BuildingId);
        // Example: Level 4 of 10 formats the effect for level 5. Level 10 of 10 skips the lookup
        // and says "Maximum level reached".
        string nextEffect = cb.Level < cb.MaxLevel ? Kingdom.Shared.Capital.CapitalRules.FormatBuildingEffect(bdef, cb.Level + 1) : "Maximum level reached";

        _capitalBuildingModalTitle.Text = $"🏰 {displayName} (Level {cb.Level} · {visualTierDisplay})";
        string projectLine;
        if (cb.ActiveProject != null)
        {
            var proj = cb.ActiveProject;
            // Any status other than Building is shown as the funding line with its percentage.
            projectLine = proj.Status == Kingdom.Shared.Capital.CapitalProjectStatus.Building
                ? $"🔨 Active Capital Works: Upgrading to Lv.{proj.TargetLevel} (Building · {proj.SecondsRemaining}s left · Helps: {proj.HelpsReceived}/{proj.MaxHelps})"
                : $"📦 Active Capital Works: Upgrading to Lv.{proj.TargetLevel} (Funding {proj.FundingProgressPercent:0.#}%)";
            if (_capitalBuildingModalWallPostsBtn != null)
            {
                // The action button's label follows the project state so it reads as help or
                // contribution. Where it leads is unchanged.
                _capitalBuildingModalWallPostsBtn.Text = proj.Status == Kingdom.Shared.Capital.CapitalProjectStatus.Building
                    ? "🤝 Help / Speed Up"
                    : "🤝 Contribute Resources";
            }
        }
        else
        {
            // Math.Min stops the displayed level from passing the maximum. At 10 of 10 it reads
            // "Lv.10" next to "Maximum level reached".
            projectLine = $"📐 Next Level (Lv.{Math.Min(cb.MaxLevel, cb.Level + 1)}): {nextEffect}";
            if (_capitalBuildingModalWallPostsBtn != null)
            {
                _capitalBuildingModalWallPostsBtn.Text = "📐 Open Capital Build Menu";
            }
        }

        _capitalBuildingModalBody.Text =
            $"Structure: {displayName}\n" +
            $"Current Level: Lv. {cb.Level} / {cb.MaxLevel}\n" +
            $"Category: {cb.Category}\n" +
            $"Visual Architecture: {visualTierDisplay}\n\n" +
            $"Current Effect: {cb.CurrentEffectText}\n" +
            $"{projectLine}\n\n" +
            $"Use the button below to contribute resources, start a Capital Works project, or send Alliance Help.";

        // The title, body and button text are overwritten on every open, so nothing carries over
        // from the building inspected before.
        _capitalBuildingModal.Visible = true;
    }

    /// <summary>
    /// Works like the slot-based version but takes the building state directly, for callers that
    /// have no map slot.
    /// </summary>
    private void OpenCapitalBuildingInspectionDirect(Kingdom.Shared.Capital.CapitalBuildingStateDto cb)
    {
        SetupCapitalViewOverlays();
        // A null building state leaves the modal untouched.
        if (_capitalBuildingModal == null || _capitalBuildingModalTitle == null || _capitalBuildingModalBody == null || cb == null) return;

        var d = _currentCapitalData;

        string displayName = cb.DisplayName;
        string visualTierDisplay = d != null ? Kingdom.Shared.Capital.CapitalRules.GetVisualTierDisplayName(d.VisualTier) : "Timber Keep";

        var bdef = Kingdom.Shared.Capital.CapitalRules.GetBuildingDefinition(cb.BuildingId);
        // The effect is computed one level above the current one only while below the maximum, as
        // in the slot version.
        string nextEffect = cb.Level < cb.MaxLevel ? Kingdom.Shared.Capital.CapitalRules.FormatBuildingEffect(bdef, cb.Level + 1) : "Maximum level reached";

        _capitalBuildingModalTitle.Text = $"🏰 {displayName} (Level {cb.Level} · {visualTierDisplay})";
        string projectLine;
        if (cb.ActiveProject != null)
        {
            var proj = cb.ActiveProject;
            projectLine = proj.Status == Kingdom.Shared.Capital.CapitalProjectStatus.Building
                ? $"🔨 Active Capital Works: Upgrading to Lv.{proj.TargetLevel} (Building · {proj.SecondsRemaining}s left · Helps: {proj.HelpsReceived}/{proj.MaxHelps})"
                : $"📦 Active Capital Works: Upgrading to Lv.{proj.TargetLevel} (Funding {proj.FundingProgressPercent:0.#}%)";
            if (_capitalBuildingModalWallPostsBtn != null)
            {
                _capitalBuildingModalWallPostsBtn.Text = proj.Status == Kingdom.Shared.Capital.CapitalProjectStatus.Building
                    ? "🤝 Help / Speed Up"
                    : "🤝 Contribute Resources";
            }
        }
        else
        {
            // The same capped next-level line as the slot version.
            projectLine = $"📐 Next Level (Lv.{Math.Min(cb.MaxLevel, cb.Level + 1)}): {nextEffect}";
            if (_capitalBuildingModalWallPostsBtn != null)
            {
                _capitalBuildingModalWallPostsBtn.Text = "📐 Open Capital Build Menu";
            }
        }

        _capitalBuildingModalBody.Text =
            $"Structure: {displayName}\n" +
            $"Current Level: Lv. {cb.Level} / {cb.MaxLevel}\n" +
            $"Category: {cb.Category}\n" +
            $"Visual Architecture: {visualTierDisplay}\n\n" +
            $"Current Effect: {cb.CurrentEffectText}\n" +
            $"{projectLine}\n\n" +
            $"Use the button below to contribute resources, start a Capital Works project, or send Alliance Help.";

        // The modal shows on top of whatever was displayed before.
        _capitalBuildingModal.Visible = true;
    }

    // ── Single "Capital" toggle button in HUD ──────────────────────────────
    public void UpdateEnterCapitalHudButton()
    {
        // Nothing happens until the HUD has created the button.
        if (_enterCapitalBtn == null) return;
        // Inside the capital view the button always shows and acts as the way back to the player's
        // city.
        if (IsInCapitalView)
        {
            _enterCapitalBtn.Visible = true;
            _enterCapitalBtn.Text = "🏰 My City";
            _enterCapitalBtn.TooltipText = "Return to your personal City view.";
        }
        else
        {
            // The alliance id comes from the cached field, then from the network client's alliance
            // summary, then 0. Zero or a negative id hides the button.
            int myAllianceIdLocal = _myAllianceId ?? NetworkClient.Instance?.MyAllianceDetail?.Summary?.Id ?? 0;
            if (myAllianceIdLocal <= 0)
            {
                _enterCapitalBtn.Visible = false;
                return;
            }

            // The loaded capital view data comes first, then the network client's capital. No
            // capital, or an id of 0 or less, hides the button.
            var myCapital = _currentCapitalData ?? NetworkClient.Instance?.CurrentCapital;
            if (myCapital == null || myCapital.CapitalId <= 0)
            {
                _enterCapitalBtn.Visible = false;
                return;
            }

            _enterCapitalBtn.Visible = true;
            _enterCapitalBtn.Text = "🏰 Capital";
            var d = myCapital;
            string visualTierDisplay = Kingdom.Shared.Capital.CapitalRules.GetVisualTierDisplayName(d.VisualTier);
            // The establishing tooltip needs both the flag and a positive countdown. If either is
            // missing, the normal enter prompt is used.
            if (d.IsEstablishing && d.SecondsRemainingEstablish > 0)
                _enterCapitalBtn.TooltipText = $"[{d.AllianceTag}] Capital — Lv.{d.CastleLevel} ({visualTierDisplay})\n⏳ Establishing: {d.SecondsRemainingEstablish}s left (opens Hub)";
            else
                _enterCapitalBtn.TooltipText = $"[{d.AllianceTag}] Capital — Lv.{d.CastleLevel} ({visualTierDisplay})\nClick to enter 3D Alliance Capital View.";
        }
    }

    // ── HUD: Local Log (delegates to system log box) ────────────────────────
    public void Log(string msg)
    {
        // Always prints to the Godot output. It also appends to the system log box when that box
        // exists.
        GD.Print($"[Log] {msg}");
        if (_systemLogBox != null)
        {
            // The stamp uses local time, unlike the UTC times in the banner. The color tags tint
            // only the timestamp.
            string t = DateTime.Now.ToString("HH:mm:ss");
            _systemLogBox.AppendText($"[color=#88bbdd][{t}][/color] {msg}\n");
        }
    }
}
