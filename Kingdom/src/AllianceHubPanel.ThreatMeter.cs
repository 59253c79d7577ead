/*
 * Builds the alliance hub's Dark Realm threat card and appends it to _bodyVBox. Threat data comes
 * from the panel's cached _threatData or, failing that, the network client's current alliance
 * threat; with no threat or no alliance id, nothing is added. The card shows a header with a tier
 * badge and then, for higher ranks only, the score, trend, a progress bar and weighted component
 * bars drawn through AddThreatComponentBar. Below these come pending-tier and effects notices, a
 * protection row read from _voidShieldStatus and _dawnExchangeData, and one row per entry in
 * _activeIncursions. Several buttons change panel state and then await RefreshAllAndRebuildAsync.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.DarkRealm;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// The only part of detail read here is detail.Me, for the viewer's rank. Every control is
    /// built on a detached card, and the card is attached to _bodyVBox in the last step.
    /// </summary>
    private void BuildDarkRealmThreatMeterCard(Kingdom.Shared.Alliances.AllianceDetailDto detail)
    {
        // The panel's own _threatData wins. The network client's CurrentAllianceThreat is read
        // only when the panel has none.
        var threat = _threatData ?? NetworkClient.Instance?.CurrentAllianceThreat;
        // An AllianceId of zero or below counts as no alliance, so the method returns before
        // creating any control.
        if (threat == null || threat.AllianceId <= 0) return;

        // This one tier color drives the card border, the badge tint and the main bar fill, so the
        // whole card follows the active tier.
        var c = GetThreatTierColor(threat.ActiveTier);
        // Only Banneret, Marshal and King ranks see the score, trend and breakdown. Every
        // other member sees just the tier badge and the sections below it. A null Breakdown hides
        // these sections even for those ranks.
        bool canSeeThreatDetails = threat.Breakdown != null && detail.Me != null &&
            (detail.Me.Rank == Kingdom.Shared.Alliances.AllianceRank.Banneret || detail.Me.Rank == Kingdom.Shared.Alliances.AllianceRank.Marshal || detail.Me.Rank == Kingdom.Shared.Alliances.AllianceRank.King);

        var card = new PanelContainer { ClipContents = true, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var cardStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.10f, 0.11f, 0.17f, 0.96f),
            BorderColor = new Color(c.R, c.G, c.B, 0.85f),
            BorderWidthLeft = 3, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6
        };
        cardStyle.ContentMarginLeft = 12f; cardStyle.ContentMarginRight = 12f;
        cardStyle.ContentMarginTop = 10f; cardStyle.ContentMarginBottom = 10f;
        card.AddThemeStyleboxOverride("panel", cardStyle);

        var vbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 6);
        card.AddChild(vbox);

        // Row 1 header & rank indicator
        var hdrRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hdrRow.AddThemeConstantOverride("separation", 8);
        vbox.AddChild(hdrRow);

        var titleLbl = new Label
        {
            Text = "👁️ DARK REALM ATTENTION",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        titleLbl.AddThemeFontSizeOverride("font_size", 14);
        titleLbl.AddThemeColorOverride("font_color", new Color(0.92f, 0.84f, 1f, 1f));
        hdrRow.AddChild(titleLbl);

        // Tier badge with semantic rank color
        var tierPanel = new PanelContainer { ClipContents = true };
        var tierStyle = new StyleBoxFlat
        {
            BgColor = new Color(c.R * 0.25f, c.G * 0.25f, c.B * 0.25f, 0.95f),
            BorderColor = c,
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4
        };
        tierStyle.ContentMarginLeft = 8f; tierStyle.ContentMarginRight = 8f;
        tierStyle.ContentMarginTop = 2f; tierStyle.ContentMarginBottom = 2f;
        tierPanel.AddThemeStyleboxOverride("panel", tierStyle);
        // A display name supplied with the threat data is used when it is non-blank. Otherwise
        // ThreatRules maps the tier enum to a name.
        string tierName = !string.IsNullOrWhiteSpace(threat.ActiveTierDisplayName) ? threat.ActiveTierDisplayName : Kingdom.Shared.DarkRealm.ThreatRules.GetTierDisplayName(threat.ActiveTier);
        // The enum is cast to int so the number appears before the name, and the name is
        // upper-cased with invariant culture so the result does not depend on locale.
        var tierLbl = new Label { Text = $"Tier {(int)threat.ActiveTier}: {tierName.ToUpperInvariant()}" };
        tierLbl.AddThemeFontSizeOverride("font_size", 12);
        tierLbl.AddThemeColorOverride("font_color", c.Lerp(Colors.White, 0.2f));
        tierPanel.AddChild(tierLbl);
        hdrRow.AddChild(tierPanel);

        // Statistics (Score, Trend, Rank)
        if (canSeeThreatDetails && threat.Breakdown != null)
        {
            // The number comes from the score difference, but the arrow and word come from the
            // TrendDirection string. That string is compared case-insensitively, and any other
            // value, null included, shows as Steady.
            double delta = threat.Score0To100 - threat.PreviousScore0To100;
            bool isRising = string.Equals(threat.TrendDirection, "Rising", StringComparison.OrdinalIgnoreCase);
            bool isFalling = string.Equals(threat.TrendDirection, "Falling", StringComparison.OrdinalIgnoreCase);
            // The three-section format puts a plus sign on positive values and a minus on negative
            // ones. A 3.4 shows as "+3.4" and -1.2 as "-1.2". A value that rounds to zero uses the
            // third section, so -0.04 shows as "0.0".
            string signedDeltaText = isRising ? $"▲ Rising ({delta:+0.0;-0.0;0.0})" : (isFalling ? $"▼ Falling ({delta:+0.0;-0.0;0.0})" : $"▶ Steady ({delta:+0.0;-0.0;0.0})");
            // Rising is drawn in warm orange, falling in green and steady in grey-blue. The color
            // tints the whole stats label.
            var trendColor = isRising ? new Color(1f, 0.55f, 0.35f, 1f) : (isFalling ? new Color(0.45f, 0.92f, 0.6f, 1f) : new Color(0.75f, 0.82f, 0.9f, 1f));

            var statsLbl = new Label
            {
                Text = $"Threat: {threat.Score0To100:0.0} / 100   ·   {signedDeltaText}   ·   Rank #{threat.ServerPowerRank}",
                TooltipText = $"Smoothed EMA Threat: {threat.Score0To100:0.0} / 100\nEffective Threat: {threat.Breakdown.EffectiveScore:0.0} / 100\nOwn Raw Threat: {threat.Breakdown.RawScore:0.0} / 100\nServer Power Rank: #{threat.ServerPowerRank}"
            };
            statsLbl.AddThemeFontSizeOverride("font_size", 12);
            statsLbl.AddThemeColorOverride("font_color", trendColor);
            hdrRow.AddChild(statsLbl);
        }

        // Server threat visual: Progress Bar
        if (canSeeThreatDetails && threat.Breakdown != null)
        {
            var bd = threat.Breakdown;
            var threatBar = new ProgressBar();
            threatBar.MinValue = 0;
            threatBar.MaxValue = 100;
            // The clamp keeps the bar inside its 0–100 range even if the score falls outside it.
            threatBar.Value = Math.Clamp(threat.Score0To100, 0, 100);
            threatBar.ShowPercentage = false;
            threatBar.CustomMinimumSize = new Vector2(0, 16);
            threatBar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            // The threshold figures here and in tierHelp below are fixed text. They are not read
            // from ThreatRules.
            threatBar.TooltipText = $"Current Threat: {threat.Score0To100:0.0} / 100 (Effective: {bd.EffectiveScore:0.0} · Raw: {bd.RawScore:0.0})\nThresholds: 25 Watched (Top 5) · 45 Stirring (Top 3) · 65 Hunted (Top 2) · 85 Gaze of the Black Star (#1)";

            var bgStyle = new StyleBoxFlat
            {
                BgColor = new Color(0.06f, 0.08f, 0.12f, 1f),
                BorderColor = new Color(0.28f, 0.34f, 0.46f, 0.9f),
                BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4
            };
            var fillStyle = new StyleBoxFlat
            {
                BgColor = c,
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4
            };
            threatBar.AddThemeStyleboxOverride("background", bgStyle);
            threatBar.AddThemeStyleboxOverride("fill", fillStyle);
            vbox.AddChild(threatBar);

            var tierHelp = new Label
            {
                Text = "0 Unnoticed     | 25 Watched (Top 5)  | 45 Stirring (Top 3) | 65 Hunted (Top 2)   | 85 Gaze (#1)",
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            tierHelp.AddThemeFontSizeOverride("font_size", 10);
            tierHelp.AddThemeColorOverride("font_color", new Color(0.65f, 0.72f, 0.82f, 1f));
            vbox.AddChild(tierHelp);

            // Component Breakdown Grid
            var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            grid.AddThemeConstantOverride("h_separation", 12);
            grid.AddThemeConstantOverride("v_separation", 4);
            vbox.AddChild(grid);

            // Each contribution is the component's normalized 0–100 value times its ThreatRules
            // default weight. The bars below take the label's percentage as their maximum, so each
            // bar shows its contribution against that cap.
            double powerContrib = bd.NormalizedPowerP * ThreatRules.DefaultWeightPowerP;
            double milContrib = bd.NormalizedMilitaryM * ThreatRules.DefaultWeightMilitaryM;
            double terrContrib = bd.NormalizedZonesZ * ThreatRules.DefaultWeightZonesZ;
            double capContrib = bd.NormalizedCapitalC * ThreatRules.DefaultWeightCapitalC;
            double domContrib = bd.NormalizedDominanceD * ThreatRules.DefaultWeightDominanceD;

            AddThreatComponentBar(grid, "⚔️ Power (P · 30%)", powerContrib, 30, $"Power: +{powerContrib:0.0} (Normalized {bd.NormalizedPowerP:0.0}/100) — total member power relative to the strongest alliance on the server.", new Color(0.38f, 0.72f, 0.98f));
            AddThreatComponentBar(grid, "🏹 Military Activity (M · 20%)", milContrib, 20, $"Military: +{milContrib:0.0} (Normalized {bd.NormalizedMilitaryM:0.0}/100) — recent 7-day PvP victories and offensive war activity.", new Color(0.45f, 0.88f, 0.68f));
            AddThreatComponentBar(grid, "🚩 Territory Zones (Z · 20%)", terrContrib, 20, $"Territory: +{terrContrib:0.0} (Normalized {bd.NormalizedZonesZ:0.0}/100) — weighted value of zones where your alliance holds active Banners.", new Color(0.95f, 0.76f, 0.28f));
            AddThreatComponentBar(grid, "🏰 Capital Level (C · 15%)", capContrib, 15, $"Capital: +{capContrib:0.0} (Normalized {bd.NormalizedCapitalC:0.0}/100) — your Alliance Capital Castle level relative to the server maximum (Lv. 25).", new Color(0.85f, 0.58f, 0.98f));
            AddThreatComponentBar(grid, "👑 Server Dominance (D · 15%)", domContrib, 15, $"Dominance: +{domContrib:0.0} (Normalized {bd.NormalizedDominanceD:0.0}/100) — your alliance's share of total server alliance power.", new Color(0.96f, 0.45f, 0.55f));

            // The carry-over row appears only if at least one of the four carry or pushback values
            // is above 0.01. Near-zero noise therefore adds no row.
            if (bd.AllyCarryOverScore > 0.010 || bd.NapCarryOverScore > 0.010 || bd.MigrationCarryScore > 0.010 || bd.PushbackReductionScore > 0.010)
            {
                // The bar value is the larger of the effective-over-raw gain, floored at 0, and a
                // quarter of the larger of the ally and NAP carry. For example, effective 52 and
                // raw 47 give 5, while ally 12 and NAP 4 give 3, so the bar shows 5 out of 30.
                // Pushback appears only in the text.
                double maxCarry = Math.Max(bd.AllyCarryOverScore, bd.NapCarryOverScore);
                double carryBonus = Math.Max(0.0, bd.EffectiveScore - bd.RawScore);
                string carryTooltip = $"Ally Carry-Over (0.5x): {bd.AllyCarryOverScore:0.0}\n" +
                                      $"NAP Carry-Over (0.25x): {bd.NapCarryOverScore:0.0}\n" +
                                      $"14d Member Migration Carry: +{bd.MigrationCarryScore:0.0}\n" +
                                      $"7d Pushback Reduction: -{bd.PushbackReductionScore:0.0}";
                // The last argument replaces the default "+value" text with the effective score
                // and the carry and pushback split.
                AddThreatComponentBar(grid, "🔗 Carry-Over & Pushback", Math.Max(carryBonus, maxCarry * 0.25), 30, carryTooltip, new Color(0.98f, 0.64f, 0.30f), $"Eff {bd.EffectiveScore:0.0} (Carry +{carryBonus:0.0} / Push -{bd.PushbackReductionScore:0.0})");
            }
        }

        // Pending Tier Escalation alert
        if (threat.PendingTier.HasValue && threat.PendingTier.Value != threat.ActiveTier)
        {
            // The server's countdown is used when it is positive. Otherwise the wait is computed
            // from the absolute effect time against the client's server clock, or local UTC if
            // there is no client, and floored at 0.
            int secs = threat.SecondsUntilPendingTier ?? 0;
            if (secs <= 0 && threat.PendingTierTakesEffectUtc.HasValue)
            {
                var serverNow = NetworkClient.Instance?.GetServerNowUtc() ?? DateTime.UtcNow;
                secs = Math.Max(0, (int)(threat.PendingTierTakesEffectUtc.Value - serverNow).TotalSeconds);
            }
            string pendingTierName = !string.IsNullOrWhiteSpace(threat.PendingTierDisplayName) ? threat.PendingTierDisplayName : Kingdom.Shared.DarkRealm.ThreatRules.GetTierDisplayName(threat.PendingTier.Value);
            var pendingLbl = new Label
            {
                Text = $"⏳ Pending Tier Escalation → {pendingTierName}: takes effect in {FormatSecondsShort(secs)} if Threat stays above threshold (24h grace warning).",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            pendingLbl.AddThemeFontSizeOverride("font_size", 11);
            pendingLbl.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.4f, 1f));
            vbox.AddChild(pendingLbl);
        }

        // What Happens Next description
        if (!string.IsNullOrWhiteSpace(threat.WhatHappensNextText))
        {
            var flavorLbl = new Label
            {
                Text = "🔮 " + threat.WhatHappensNextText,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            flavorLbl.AddThemeFontSizeOverride("font_size", 11);
            flavorLbl.AddThemeColorOverride("font_color", new Color(0.82f, 0.88f, 0.96f, 1f));
            vbox.AddChild(flavorLbl);
        }

        // Actual current Corruption effects active
        if (!threat.EffectsActiveYet || !string.IsNullOrWhiteSpace(threat.CurrentEffectsText))
        {
            string effectsStr = !threat.EffectsActiveYet ? "Dark Realm Attention is being tracked. Corruption and incursion events arrive in a future update — your Threat score has no negative effects right now." : threat.CurrentEffectsText;
            var effectsLbl = new Label
            {
                Text = "ℹ️ " + effectsStr,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            effectsLbl.AddThemeFontSizeOverride("font_size", 11);
            effectsLbl.AddThemeColorOverride("font_color", new Color(0.68f, 0.86f, 0.74f, 1f));
            vbox.AddChild(effectsLbl);
        }

        // Section break
        vbox.AddChild(new HSeparator());

        // Protection Floor Banner
        var shieldRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        shieldRow.AddThemeConstantOverride("separation", 10);
        vbox.AddChild(shieldRow);

        string shieldText;
        Color shieldColor;
        // The checks run in order: an active shield with an end time, then a newcomer exemption,
        // then the default floor. A null status falls through to the default with zero hits.
        if (_voidShieldStatus != null && _voidShieldStatus.HasActiveVoidShield && _voidShieldStatus.VoidShieldUntilUtc.HasValue)
        {
            // The remaining time is measured against local UTC, not the server clock used for the
            // pending tier. It is rounded up, so a fraction of a second left counts as one second.
            int secsShield = Math.Max(0, (int)Math.Ceiling((_voidShieldStatus.VoidShieldUntilUtc.Value - DateTime.UtcNow).TotalSeconds));
            shieldText = $"🛡️ Void Ward Shield: ACTIVE ({FormatSecondsShort(secsShield)} left)  ·  30% Troop Floor & 0 Permanent Dead";
            shieldColor = new Color(0.62f, 0.94f, 0.76f, 1f);
        }
        else if (_voidShieldStatus != null && _voidShieldStatus.IsExemptByNewPlayerProtection)
        {
            shieldText = $"🛡️ Newcomer Protection: ACTIVE (Castle < 10 or Account < 7d exempt from Incursions)";
            shieldColor = new Color(0.62f, 0.94f, 0.76f, 1f);
        }
        else
        {
            int capHits = _voidShieldStatus?.IncursionHitsToday ?? 0;
            // The "/2" daily cap in this text is fixed and not read from the status data.
            shieldText = $"🛡️ Protection Floor: 30% Min Troops · 0 Dead · Max 5% Res/Hit (Hits Today: {capHits}/2)";
            shieldColor = new Color(0.84f, 0.78f, 0.96f, 1f);
        }

        var shieldLbl = new Label
        {
            Text = shieldText,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        shieldLbl.AddThemeFontSizeOverride("font_size", 11);
        shieldLbl.AddThemeColorOverride("font_color", shieldColor);
        shieldRow.AddChild(shieldLbl);

        var helpBtn = new Button
        {
            Text = "🛡️ Shield info",
            CustomMinimumSize = new Vector2(110, 26),
            TooltipText = "View your Dark Realm Protection Floor guarantees and Void Ward Shield status."
        };
        // The handler does nothing if GameLoopManager has no instance.
        helpBtn.Pressed += async () =>
        {
            if (GameLoopManager.Instance != null) await GameLoopManager.Instance.ShowProtectionShieldInfoPopupAsync();
        };
        shieldRow.AddChild(helpBtn);

        // The balance is 0 when no exchange data is loaded. N0 groups thousands in the current
        // culture, so 12345 shows as "12,345" in an English culture.
        long dawnmarksBalance = _dawnExchangeData?.DawnmarksBalance ?? 0L;
        var exchangeBtn = new Button
        {
            Text = $"🌅 Dawn Exchange ({dawnmarksBalance:N0})",
            CustomMinimumSize = new Vector2(165, 26),
            TooltipText = "Spend Dawnmarks earned from Dark Realm defenses and interceptions in the Dawn Exchange (Shop tab)."
        };
        // The tab is switched before the rebuild is awaited, which moves the viewer to the Shop.
        exchangeBtn.Pressed += async () =>
        {
            _activeTab = "Shop";
            await RefreshAllAndRebuildAsync();
        };
        shieldRow.AddChild(exchangeBtn);

        // Display incoming Dark Realm incursions with reinforce and intercept controls
        if (_activeIncursions != null && _activeIncursions.Count > 0)
        {
            var incHdr = new Label
            {
                Text = $"☄️ INCOMING DARK REALM INCURSIONS ({_activeIncursions.Count})",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            incHdr.AddThemeFontSizeOverride("font_size", 12);
            incHdr.AddThemeColorOverride("font_color", new Color(0.96f, 0.56f, 1f, 1f));
            vbox.AddChild(incHdr);

            foreach (var inc in _activeIncursions)
            {
                var incPanel = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, ClipContents = true };
                var panelStyle = new StyleBoxFlat
                {
                    BgColor = new Color(0.16f, 0.08f, 0.24f, 0.92f),
                    BorderColor = inc.IsVoidHerald ? new Color(1f, 0.42f, 0.68f, 0.95f) : new Color(0.68f, 0.34f, 0.92f, 0.85f),
                    BorderWidthLeft = 2, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
                    CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6
                };
                panelStyle.ContentMarginLeft = 8f; panelStyle.ContentMarginRight = 8f;
                panelStyle.ContentMarginTop = 6f; panelStyle.ContentMarginBottom = 6f;
                incPanel.AddThemeStyleboxOverride("panel", panelStyle);

                var rowHbox = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                rowHbox.AddThemeConstantOverride("separation", 8);
                incPanel.AddChild(rowHbox);

                // The ETA is measured against local UTC and floored at 0. Minutes are not capped
                // at 59, so 3725 seconds shows as "62:05".
                int etaSec = Math.Max(0, (int)Math.Ceiling((inc.ArrivesUtc - DateTime.UtcNow).TotalSeconds));
                string etaStr = $"{etaSec / 60:D2}:{etaSec % 60:D2}";
                string typeStr = inc.IsVoidHerald ? "👑 VOID HERALD SIEGE" : "☄️ Voidspawn Host";

                var incLbl = new Label
                {
                    Text = $"{typeStr} → {inc.TargetName} ({inc.TargetWorldX}, {inc.TargetWorldY})  ·  ⚔️ Power: {inc.HostPower:N0}  ·  ⏱️ ETA: {etaStr}",
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    SizeFlagsHorizontal = SizeFlags.ExpandFill
                };
                incLbl.AddThemeFontSizeOverride("font_size", 11);
                incLbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.86f, 1f, 1f));
                rowHbox.AddChild(incLbl);

                // These values are copied out of the row's incursion so the Reinforce handler
                // reads only its own target when pressed.
                int targetNodeId = inc.TargetNodeId;
                int targetX = inc.TargetWorldX;
                int targetY = inc.TargetWorldY;
                var reinBtn = new Button
                {
                    Text = "🤝 Reinforce",
                    CustomMinimumSize = new Vector2(105, 26),
                    TooltipText = "Center camera on the targeted city or Capital to send reinforcement troops."
                };
                reinBtn.Pressed += () =>
                {
                    // The panel hides itself first, then asks GameLoopManager to open the target
                    // node.
                    Visible = false;
                    GameLoopManager.Instance?.OpenBannerNodeForReinforce(targetNodeId, targetX, targetY);
                };
                rowHbox.AddChild(reinBtn);

                // Intercept Button — launch field battle with Dawnmark rewards
                long capturedIncId = inc.Id;
                var interceptBtn = new Button
                {
                    Text = $"⚔️ Intercept (+150 🌅)",
                    CustomMinimumSize = new Vector2(145, 26),
                    TooltipText = "Intercept this Voidspawn column in the open field before it reaches its target (+150 bonus Dawnmarks on victory)."
                };
                interceptBtn.Pressed += async () =>
                {
                    if (NetworkClient.Instance == null) return;
                    // The call passes an empty troop dictionary and null. The result message is
                    // shown first, green on success and salmon on failure, and then the panel
                    // refreshes and rebuilds.
                    var result = await NetworkClient.Instance.InterceptIncursionAsync(capturedIncId, new Dictionary<TroopType, int>(), null);
                    SetStatus(result.Message, result.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
                    await RefreshAllAndRebuildAsync();
                };
                rowHbox.AddChild(interceptBtn);

                vbox.AddChild(incPanel);
            }
        }

        // Attaching the card only after it is fully built adds the finished subtree to _bodyVBox
        // in one step.
        _bodyVBox.AddChild(card);
    }

    /// <summary>
    /// Adds one grid cell with a label, a value text and a thin bar whose range is 0 to
    /// maxReference. The tooltip sits on the column box, which stops mouse events, while its
    /// children pass events up so hovering any part of the cell can reach that tooltip.
    /// </summary>
    private static void AddThreatComponentBar(GridContainer grid, string labelText, double value, double maxReference, string tooltip, Color barColor, string signedOverride = null)
    {
        // A null tooltip becomes an empty string.
        var colBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Stop, TooltipText = tooltip ?? "" };
        colBox.AddThemeConstantOverride("separation", 2);

        var headerRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var lbl = new Label
        {
            Text = labelText,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass
        };
        lbl.AddThemeFontSizeOverride("font_size", 11);
        lbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.89f, 0.96f, 1f));
        headerRow.AddChild(lbl);

        // Without an override, the value text is the value with a plus sign and one decimal, so
        // 7.46 shows as "+7.5".
        var valLbl = new Label { Text = signedOverride ?? $"+{value:0.0}", MouseFilter = Control.MouseFilterEnum.Pass };
        valLbl.AddThemeFontSizeOverride("font_size", 11);
        valLbl.AddThemeColorOverride("font_color", barColor.Lerp(Colors.White, 0.25f));
        headerRow.AddChild(valLbl);

        colBox.AddChild(headerRow);

        var pbar = new ProgressBar();
        pbar.MinValue = 0;
        // The maximum is raised to at least 1 so the bar never has an empty or inverted range. A
        // maxReference of 0 gives a range of 0–1, and the value is clamped into whatever range
        // results.
        pbar.MaxValue = Math.Max(1, maxReference);
        pbar.Value = Math.Clamp(value, 0, Math.Max(1, maxReference));
        pbar.ShowPercentage = false;
        pbar.CustomMinimumSize = new Vector2(0, 7);
        pbar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        pbar.MouseFilter = Control.MouseFilterEnum.Pass;

        var bgStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.13f, 0.95f),
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3
        };
        var fillStyle = new StyleBoxFlat
        {
            BgColor = barColor,
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3
        };
        pbar.AddThemeStyleboxOverride("background", bgStyle);
        pbar.AddThemeStyleboxOverride("fill", fillStyle);
        colBox.AddChild(pbar);

        grid.AddChild(colBox);
    }
}
