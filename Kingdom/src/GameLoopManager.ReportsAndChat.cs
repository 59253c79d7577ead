/*
 * Turns server battle and scout reports into text in one shared report panel, reacts to returning
 * marches, renders world and alliance chat, sends chat, tracks connection state and opens building
 * detail panels. The two report handlers share `_reportTitle`, `_reportDetails` and
 * `_battleReportPanel`, so whichever report arrives last replaces the panel's contents. Chat lines
 * pass through `EscapeBbcode` first and `FormatChatBodyWithCoordLinks` second, so the coordinate
 * regex only ever sees the escaped `[lb]`/`[rb]` form. Alliance messages with an id are kept in
 * `_allianceChatMsgLabelsById`, which lets a later deletion event rewrite the exact label in
 * place. Camp marches are tracked through `_trackedCampMarches` and `_lastCampBattleReport`, and
 * these decide whether a march return shows the camp toast.
 */
using Godot;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Kingdom.Shared;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Quests;
using System.Text.Json;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Fills the report panel from a battle result and shows it. Reports that are null or have a
    /// blank target name are dropped before any UI is touched.
    /// </summary>
    private void HandleBattleFinished(BattleReportDto report)
    {
        if (report == null || string.IsNullOrWhiteSpace(report.TargetName))
        {
            return;
        }
        // Any one of three signals marks an incursion: the flag, a present incursion id, or the
        // phrase appearing anywhere in the target name (case is ignored). A report without the
        // flag still gets the incursion layout.
        bool isIncursion = report.IsDarkIncursion || report.IncursionId.HasValue || report.TargetName.IndexOf("Dark Realm Incursion", StringComparison.OrdinalIgnoreCase) >= 0;
        if (isIncursion)
        {
            _reportTitle.Text = report.Won ? "💜 DARK REALM INCURSION — REPELLED!" : "💜 DARK REALM INCURSION — DEFENDED";
        }
        else
        {
            _reportTitle.Text = report.Won ? "🏆 VICTORY!" : "💀 DEFEAT";
        }
        var sb = new System.Text.StringBuilder();
        if (isIncursion)
        {
            sb.AppendLine("Report Type: Dark Realm Incursion");
            // Uses the server's notice when it has text, otherwise a fixed reassurance line.
            string floorMsg = !string.IsNullOrWhiteSpace(report.ProtectionFloorNotice) ? report.ProtectionFloorNotice : "Your protected troops cannot be lost to the Dark Realm.";
            sb.AppendLine($"🛡️ {floorMsg}");
            sb.AppendLine();
        }
        sb.AppendLine($"Target: {report.TargetName}");
        if (isIncursion)
        {
            // Shows the protection-floor wounded count when it is positive and falls back to
            // `PlayerLost` otherwise. For example, a floor of 0 with 120 lost shows 120 wounded.
            // The line always reads 0 permanent dead.
            int woundedShown = report.WoundedByProtectionFloor > 0 ? report.WoundedByProtectionFloor : report.PlayerLost;
            sb.AppendLine($"Wounded (Sent to Infirmary): {woundedShown:N0} (0 permanent dead) | Voidspawn Slain: {report.EnemyLost:N0}");
        }
        else
        {
            sb.AppendLine($"Troops Lost: {report.PlayerLost} | Enemy Casualties: {report.EnemyLost}");
        }
        // Breached fortification layers are listed for both incursions and normal battles, joined
        // with commas.
        if (report.BreachedLayers != null && report.BreachedLayers.Count > 0)
        {
            sb.AppendLine($"\n💥 Fortifications Breached: {string.Join(", ", report.BreachedLayers)}");
        }
        // Castle-core breach and slaughtered-recruit lines appear only for normal battles, never
        // for incursions.
        if (report.CastleBreached && !isIncursion)
        {
            sb.AppendLine("👑 CASTLE CORE BREACHED! City Conquered into Ruin State!");
        }
        if (report.TrainingTroopsLost > 0 && !isIncursion)
        {
            sb.AppendLine($"⚔️ Training Recruits Slaughtered: {report.TrainingTroopsLost}");
        }
        if (!string.IsNullOrWhiteSpace(report.SiegeSummary))
        {
            sb.AppendLine($"\n{report.SiegeSummary}");
        }
        if (report.CapitalLeviesAutoReinforced)
        {
            // Avoid duplicate line when server already merged levies into SiegeSummary.
            if (string.IsNullOrWhiteSpace(report.SiegeSummary) ||
                !report.SiegeSummary.Contains("Capital Levies (auto)", StringComparison.OrdinalIgnoreCase))
            {
                // Falls back to the same fixed label that the duplicate check above searches for.
                string label = string.IsNullOrWhiteSpace(report.CapitalLeviesLabel) ? "Capital Levies (auto)" : report.CapitalLeviesLabel;
                // The "(20m)" return time is fixed text; it is not computed from the report.
                sb.AppendLine($"\n🛡️ {label}: {report.CapitalLeviesSent:N0} sent | {report.CapitalLeviesSurvived:N0} returning (20m) | {report.CapitalLeviesWounded:N0} wounded | {report.CapitalLeviesLost:N0} lost");
            }
        }
        if (report.VoidWardShieldHoursGranted > 0)
        {
            sb.AppendLine($"\n🛡️ Void Ward Shield Activated: +{report.VoidWardShieldHoursGranted}h immunity against Dark Realm incursions.");
        }
        // The rewards section is written only for wins.
        if (report.Won)
        {
            sb.AppendLine("\nRewards Claimed:");
            if (isIncursion)
            {
                if (report.RewardDawnmarks > 0 || report.RewardAether > 0 || report.RewardExpTomes > 0)
                {
                    sb.AppendLine($"🌅 +{report.RewardDawnmarks:N0} Dawnmarks | ✨ +{report.RewardAether:N0} Aether | 📖 +{report.RewardExpTomes:N0} EXP Tomes");
                }
            }
            // For normal battles `!isIncursion` makes this condition true, so the resource block
            // always prints, zeros included. For incursions it prints only when food, wood, stone
            // or iron is positive; diamonds and EXP ride inside the same block.
            if (report.RewardFood > 0 || report.RewardWood > 0 || report.RewardStone > 0 || report.RewardIron > 0 || !isIncursion)
            {
                sb.AppendLine($"🌾 +{report.RewardFood:N0} | 🪵 +{report.RewardWood:N0}");
                sb.AppendLine($"🪨 +{report.RewardStone:N0} | ⛏️ +{report.RewardIron:N0}");
                sb.AppendLine($"💎 +{report.RewardDiamonds:N0} | ⭐ EXP: +{report.ExpGained:N0}");
            }
        }
        // Refreshes the world map before the panel is shown.
        HandleWorldMapUpdated();
        // Trim drops the leading blank line that the `\n`-prefixed sections can add and the
        // trailing newline left by the last `AppendLine`.
        _reportDetails.Text = sb.ToString().Trim();
        _battleReportPanel.Visible = true;
        _closeReportBtn?.GrabFocus();
        // Null-conditional, so having no march controller does not stop the report from showing.
        _marchController?.SetMarchReturning();

        Log(report.Won
            ? $"VICTORY at " + report.TargetName + "! Rewards claimed."
            : $"Defeat at " + report.TargetName + ". Troops returning.");
    }

    /// <summary>
    /// Shows a PvP scout report, routing it to the camp preview panel first when that panel is open
    /// on the same city.
    /// </summary>
    private void HandlePvpScoutReportReceived(PvpScoutReportDto report)
    {
        if (report == null)
        {
            return;
        }

        // When the visible camp preview matches the report's target, the report goes only to that
        // panel. The march is still set returning and the summary logged, but the shared report
        // panel is left untouched.
        if (_campPreviewPanel != null && _campPreviewPanel.Visible &&
            _campPreviewPanel.MatchesTargetCity(report))
        {
            _campPreviewPanel.OnPvpScoutReportArrived(report);
            _marchController?.SetMarchReturning();
            Log($"🕵️ {report.SummaryMessage}");
            return;
        }

        _reportTitle.Text = report.Success ? "🕵️ SCOUT REPORT: SUCCESS" : "💀 SCOUT MISSION FAILED";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Target: {report.TargetCityName} (Lord {report.DefenderName})");
        sb.AppendLine($"Scouts Sent: {report.ScoutsSent:N0} (Lv.{report.AttackerScoutLevel}) | Scouts Lost: {report.ScoutsLost:N0}");
        // `SuccessChance` is a fraction and is scaled to a percent with one optional decimal; for
        // example 0.375 prints as 37.5%. The strength ratio always shows two decimals.
        sb.AppendLine($"Scout Strength: {report.AttackerStrength:0.#} vs Defense {report.DefenderStrength:0.#} (Ratio {report.StrengthRatio:0.00}x · Chance {report.SuccessChance * 100.0:0.#}%)");

        if (report.Success)
        {
            sb.AppendLine();
            // Whether intel is exact comes from the server flag; the ">2.0x" text is only a label
            // and nothing here checks the ratio.
            sb.AppendLine(report.IsExactIntel ? "🔍 INTEL PRECISION: EXACT (>2.0x Strength Ratio)" : "🔍 INTEL PRECISION: ESTIMATED RANGES");

            if (report.Troops != null && report.Troops.Count > 0)
            {
                sb.AppendLine("\n⚔️ Defender Garrison Troops:");
                foreach (var troop in report.Troops)
                {
                    // `DisplayEstimate` is printed as given, so exact numbers versus ranges are
                    // decided by the DTO, not here.
                    sb.AppendLine($"  • {troop.TroopName}: {troop.DisplayEstimate}");
                }
            }
            else
            {
                sb.AppendLine("\n⚔️ Defender Garrison Troops: None at home");
            }

            sb.AppendLine("\n💰 City Resources:");
            sb.AppendLine($"  🌾 Food: {report.Food:N0} | 🪵 Wood: {report.Wood:N0}");
            sb.AppendLine($"  🪨 Stone: {report.Stone:N0} | ⛏️ Iron: {report.Iron:N0} | 💎 Diamonds: {report.Diamonds:N0}");

            if (report.WallLayers != null && report.WallLayers.Count > 0)
            {
                sb.AppendLine("\n🧱 Wall Layers:");
                foreach (var layer in report.WallLayers)
                {
                    // Unbuilt layers show only their number and name. Built layers add material,
                    // level, HP, gate position and a [BREACHED] suffix when breached.
                    if (!layer.IsBuilt)
                    {
                        sb.AppendLine($"  • Layer {layer.Layer} ({layer.Name}): Not Built");
                    }
                    else
                    {
                        sb.AppendLine($"  • Layer {layer.Layer} ({layer.Name} - {layer.MaterialName} Lv.{layer.Level}): {layer.CurrentHealth:N0}/{layer.MaxHealth:N0} HP ({layer.GatePosition} Gate){(layer.IsBreached ? " [BREACHED]" : "")}");
                    }
                }
            }

            if (report.AssignedWallStarwardens != null && report.AssignedWallStarwardens.Count > 0)
            {
                sb.AppendLine("\n⭐ Assigned Wall Starwardens:");
                foreach (var star in report.AssignedWallStarwardens)
                {
                    sb.AppendLine($"  • {star.LayerName} (Slot {star.SlotIndex}): {star.HeroName} (Lv.{star.Level}, {star.Stars}★)");
                }
            }
            else
            {
                sb.AppendLine("\n⭐ Assigned Wall Starwardens: None");
            }

            if (report.KeyBuildings != null && report.KeyBuildings.Count > 0)
            {
                sb.AppendLine("\n🏛️ Key Building Levels:");
                // All key buildings go on one line separated by " | ".
                var bldgs = report.KeyBuildings.Select(b => $"{b.BuildingName} Lv.{b.Level}");
                sb.AppendLine($"  {string.Join(" | ", bldgs)}");
            }
        }
        else
        {
            // A failed mission shows only the server's summary message below the strength line.
            sb.AppendLine($"\n⚠️ {report.SummaryMessage}");
        }

        _reportDetails.Text = sb.ToString().Trim();
        _battleReportPanel.Visible = true;
        _closeReportBtn?.GrabFocus();
        _marchController?.SetMarchReturning();

        Log($"🕵️ {report.SummaryMessage}");
    }

    /// <summary>
    /// Scout notices, meaning someone scouted this player, go to the log only; a null notice or a
    /// blank message is ignored.
    /// </summary>
    private void HandlePvpScoutNoticeReceived(PvpScoutNoticeDto notice)
    {
        if (notice == null || string.IsNullOrWhiteSpace(notice.Message))
        {
            return;
        }

        Log($"🕵️ [INTEL ALERT] {notice.Message}");
    }

    /// <summary>
    /// Applies a march's return: removes its map visual, sets troops from the event and decides
    /// whether it came back from a camp.
    /// </summary>
    private void HandleMarchReturned(int marchId, int totalTroops)
    {
        _marchController?.RemoveMarchVisual(marchId);
        // Troops are set from the event at once so the UI updates now. The discarded refresh task
        // later replaces state with the server's full snapshot when it completes.
        AvailableTroops = totalTroops;
        _ = RefreshGameStateSilentAsync();
        UpdateUI();
        HandleWorldMapUpdated();

        Log("March expedition returned safely to city.");
        
        bool isCampMarch = false;
        // The last dispatched camp name is the default and is used when no better name is found
        // below.
        string campName = _lastDispatchedCampName;

        // An explicitly tracked march id takes priority. Its entry is removed here, so a second
        // return event for the same id falls through to the time-based check.
        if (_trackedCampMarches.TryGetValue(marchId, out string? trackedCampName))
        {
            isCampMarch = true;
            if (!string.IsNullOrEmpty(trackedCampName))
            {
                campName = trackedCampName;
            }
            _trackedCampMarches.Remove(marchId);
        }
        else if (_lastCampBattleReport != null)
        {
            // Without tracking, a camp battle report created under 30 minutes ago marks this as a
            // camp march. A report 12 minutes old counts; one 45 minutes old does not.
            if ((System.DateTime.UtcNow - _lastCampBattleReport.CreatedUtc).TotalMinutes < 30.0)
            {
                isCampMarch = true;
                if (!string.IsNullOrEmpty(_lastCampBattleReport.CampDisplayName))
                {
                    campName = _lastCampBattleReport.CampDisplayName;
                }
            }
        }

        if (isCampMarch)
        {
            if (_lastCampBattleReport != null)
            {
                // Marks the cached camp report as credited before the toast receives it.
                _lastCampBattleReport.RewardsCredited = true;
            }
            // The reward count is 0 when there is no cached report or its reward list is null.
            int rewardCount = _lastCampBattleReport?.Rewards?.Count ?? 0;
            ShowCampReturnToast(campName, rewardCount, _lastCampBattleReport);
            _battleReportListPanel?.RefreshUnreadBadgeSilentAsync();
            // The stamina request is started and not awaited; its result is not used here.
            NetworkClient.Instance?.GetStaminaAsync();
        }
    }

    /// <summary>
    /// Fetches full game state and applies it through `HandleStateReceived`. It returns quietly
    /// when there is no authenticated client or the fetch yields null.
    /// </summary>
    private async Task RefreshGameStateSilentAsync()
    {
        if (NetworkClient.Instance == null || !NetworkClient.Instance.IsAuthenticated)
        {
            return;
        }
        var gameState = await NetworkClient.Instance.FetchGameStateAsync();
        if (gameState != null)
        {
            HandleStateReceived(gameState);
        }
    }

    /// <summary>
    /// Every live chat message is both rendered and counted toward unread state.
    /// </summary>
    private void HandleChatMessageReceived(ChatMessageDto chat)
    {
        AppendChatMessage(chat);
        RecordLiveChatMessageForUnread(chat);
    }

    private void AppendChatMessage(ChatMessageDto chat)
    {
        if (chat == null)
        {
            return;
        }

        // A message counts as alliance chat when either `ChannelType` or `Channel` equals
        // "Alliance", ignoring case. Alliance messages never reach the world chat box.
        bool isAlliance = string.Equals(chat.ChannelType, "Alliance", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(chat.Channel, "Alliance", StringComparison.OrdinalIgnoreCase);

        if (isAlliance)
        {
            AppendAllianceChatMessage(chat);
            return;
        }

        if (_chatBox == null)
        {
            return;
        }

        // Local time in 24-hour HH:mm, shared by the plain box, the rich line and the
        // shared-report card.
        string time = chat.SentAt.ToLocalTime().ToString("HH:mm");
        // The plain chat box gets the escaped message with no coordinate links. The channel name
        // is wrapped in `[lb]`/`[rb]` so it displays in literal brackets.
        _chatBox.AppendText($"[color=#888888][{time}][/color] [color=#ffcc00][lb]{EscapeBbcode(chat.Channel)}[rb] {EscapeBbcode(chat.SenderName)}:[/color] {EscapeBbcode(chat.Message)}\n");

        if (_chatMessagesVBox == null)
        {
            return;
        }

        // A non-empty share token replaces the text line with a clickable report card.
        if (!string.IsNullOrEmpty(chat.ShareToken))
        {
            _chatMessagesVBox.AddChild(BuildSharedReportChatCard(chat, time));
        }
        else
        {
            var entry = CreateRichChatLineLabel($"[color=#888888][{time}][/color] [color=#ffcc00][lb]{EscapeBbcode(chat.Channel)}[rb] {EscapeBbcode(chat.SenderName)}:[/color] {FormatChatBodyWithCoordLinks(chat.Message)}");
            _chatMessagesVBox.AddChild(entry);
        }
        ScrollChatToBottomDeferred();
    }

    /// <summary>
    /// Builds a chat card for a shared battle report. Missing fields default to victory, level 1,
    /// power 0 and the name "Target".
    /// </summary>
    private Control BuildSharedReportChatCard(ChatMessageDto chat, string timeStr)
    {
        bool victory = chat.SharedReportVictory ?? true;
        string icon = victory ? "🏆" : "💀";
        string targetName = !string.IsNullOrWhiteSpace(chat.SharedReportTargetName) ? chat.SharedReportTargetName : "Target";
        int targetLevel = chat.SharedReportLevel ?? 1;
        int power = chat.SharedReportPower ?? 0;
        string rewards = chat.SharedReportRewardsSummary ?? string.Empty;
        // Copied into a local so the View button's lambda opens this card's token.
        string tokenCapture = chat.ShareToken;

        var panel = new PanelContainer
        {
            ClipContents = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        // Green styling for victories and red for defeats, with a thicker left border as an accent
        // strip.
        var cardStyle = new StyleBoxFlat
        {
            BgColor = victory ? new Color(0.10f, 0.18f, 0.14f, 0.95f) : new Color(0.22f, 0.11f, 0.12f, 0.95f),
            BorderColor = victory ? new Color(0.28f, 0.68f, 0.42f, 0.9f) : new Color(0.75f, 0.30f, 0.30f, 0.9f),
            BorderWidthLeft = 3,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 5,
            CornerRadiusTopRight = 5,
            CornerRadiusBottomLeft = 5,
            CornerRadiusBottomRight = 5,
            ContentMarginLeft = 8f,
            ContentMarginRight = 8f,
            ContentMarginTop = 6f,
            ContentMarginBottom = 6f
        };
        panel.AddThemeStyleboxOverride("panel", cardStyle);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        panel.AddChild(row);

        var labelCol = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        labelCol.AddThemeConstantOverride("separation", 2);
        row.AddChild(labelCol);

        // A plain Label, not BBCode, so names and channel are shown literally without escaping.
        var header = new Label
        {
            Text = $"[{timeStr}] [{chat.Channel}] {chat.SenderName} shared a report:",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        header.AddThemeFontSizeOverride("font_size", 11);
        header.AddThemeColorOverride("font_color", new Color(0.95f, 0.80f, 0.35f, 1f));
        labelCol.AddChild(header);

        string line = $"{icon} {(victory ? "Victory" : "Defeat")} vs {targetName} (Lv.{targetLevel})";
        // The power suffix appears only when power is positive, formatted by `FormatMetric`.
        if (power > 0)
        {
            line += $" • ⚡{FormatMetric(power)}";
        }
        var titleLabel = new Label
        {
            Text = line,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 12);
        titleLabel.AddThemeColorOverride("font_color", Colors.White);
        labelCol.AddChild(titleLabel);

        // The rewards line is added only when the summary has visible text.
        if (!string.IsNullOrWhiteSpace(rewards))
        {
            var rewardLabel = new Label
            {
                Text = $"🎁 {rewards}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            rewardLabel.AddThemeFontSizeOverride("font_size", 11);
            rewardLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.85f, 0.78f, 1f));
            labelCol.AddChild(rewardLabel);
        }

        var viewBtn = new Button
        {
            Text = "View",
            CustomMinimumSize = new Vector2(54, 28),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = "Open read-only battle report"
        };
        viewBtn.AddThemeFontSizeOverride("font_size", 12);
        // Opens the read-only report for the captured token.
        viewBtn.Pressed += () => OpenSharedBattleReport(tokenCapture);
        row.AddChild(viewBtn);

        return panel;
    }

    /// <summary>
    /// Creates a BBCode chat line. `FitContent` with scrolling off lets the label grow to its text
    /// height inside the outer scroll container. `MetaClicked` routes `[url]` clicks to
    /// `OnChatMetaClicked`.
    /// </summary>
    private RichTextLabel CreateRichChatLineLabel(string bbcode)
    {
        var label = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        label.AddThemeFontSizeOverride("normal_font_size", 13);
        label.AppendText(bbcode);
        label.MetaClicked += OnChatMetaClicked;
        return label;
    }

    /// <summary>Shows plain text literally in a BBCode label by replacing square brackets with their BBCode tags.</summary>
    private static string EscapeBbcode(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // The initial capacity is only a lower bound: each bracket grows from 1 to 4 characters,
        // so "a[b]" becomes "a[lb]b[rb]".
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (c == '[')
            {
                sb.Append("[lb]");
            }
            else if (c == ']')
            {
                sb.Append("[rb]");
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>Makes shared map coordinates ([coord:x,y]) clickable in chat.</summary>
    private static string FormatChatBodyWithCoordLinks(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Escaping runs first, so a typed "[coord:12,34]" becomes "[lb]coord:12,34[rb]" and this
        // pattern matches that escaped form. It is rewritten to a `coord:12,34` url shown as
        // 📍(12,34). Only unsigned integers match; any other bracketed text stays literal.
        return System.Text.RegularExpressions.Regex.Replace(EscapeBbcode(raw), @"\[lb\]coord:(\d+),(\d+)\[rb\]", m =>
        {
            string x = m.Groups[1].Value;
            string y = m.Groups[2].Value;
            return $"[color=#55ccff][url=coord:{x},{y}]📍({x},{y})[/url][/color]";
        });
    }

    /// <summary>
    /// Handles clicks on `coord:` links only. The text after the prefix must split into exactly two
    /// parts that both parse as floats, or the click does nothing.
    /// </summary>
    private void OnChatMetaClicked(Variant meta)
    {
        string metaStr = meta.AsString();
        if (metaStr.StartsWith("coord:", StringComparison.OrdinalIgnoreCase))
        {
            string[] parts = metaStr.Substring("coord:".Length).Split(',');
            if (parts.Length == 2 && float.TryParse(parts[0], out float tx) && float.TryParse(parts[1], out float ty))
            {
                // Switches to the world map only when it exists and is hidden, so clicking while
                // the map is already shown does not toggle away from it.
                if (_worldMapView != null && !_worldMapView.Visible)
                {
                    ToggleView();
                }
                _camera?.FocusOn(new Vector2(tx, ty), 0.2f);
                Log($"📍 Focused camera on shared coordinates ({tx:0}, {ty:0}).");
            }
        }
    }

    /// <summary>
    /// Renders one alliance chat message, with moderation and report buttons when they apply.
    /// Nothing happens if the alliance message box does not exist.
    /// </summary>
    private void AppendAllianceChatMessage(ChatMessageDto chat)
    {
        if (_allianceChatMessagesVBox == null)
        {
            return;
        }

        string time = chat.SentAt.ToLocalTime().ToString("HH:mm");

        // Shared reports become a card and skip the rank label, the id map and the buttons
        // entirely.
        if (!string.IsNullOrEmpty(chat.ShareToken))
        {
            _allianceChatMessagesVBox.AddChild(BuildSharedReportChatCard(chat, time));
            ScrollChatToBottomDeferred();
            return;
        }

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        string body;
        // Deleted messages show a fixed placeholder; system messages show in blue with a shield
        // and still get coordinate links.
        if (chat.IsDeleted)
        {
            body = $"[color=#888888][" + time + "] [i]Message removed by a Marshal[/i][/color]";
        }
        else if (chat.IsSystem)
        {
            body = $"[color=#888888][{time}][/color] [color=#88ddff]🛡️ {FormatChatBodyWithCoordLinks(chat.Message)}[/color]";
        }
        else
        {
            // The rank text comes from `SenderRankName` first, then from the numeric rank's
            // display name, and finally "Member".
            string rankLabel = string.IsNullOrWhiteSpace(chat.SenderRankName)
                ? (chat.SenderRank.HasValue ? Kingdom.Shared.Alliances.AllianceDisplayNames.GetRankName((Kingdom.Shared.Alliances.AllianceRank)chat.SenderRank.Value) : "Member")
                : chat.SenderRankName;
            // The optional sender title is escaped and wrapped in guillemets; it is empty when the
            // title is blank.
            string titleLabel = !string.IsNullOrWhiteSpace(chat.SenderTitle) ? $" [color=#ffd866]«{EscapeBbcode(chat.SenderTitle)}»[/color]" : "";
            body = $"[color=#888888][{time}][/color] [color=#77ccff][lb]{EscapeBbcode(rankLabel)}[rb][/color]{titleLabel} [color=#ffcc00]{EscapeBbcode(chat.SenderName)}:[/color] {FormatChatBodyWithCoordLinks(chat.Message)}";
        }

        var entry = CreateRichChatLineLabel(body);
        row.AddChild(entry);

        // Messages with a positive id are indexed so `HandleAllianceChatDeleted` can rewrite this
        // label later. A repeated id replaces the earlier entry.
        if (chat.Id > 0)
        {
            _allianceChatMsgLabelsById[chat.Id] = entry;
        }

        // Buttons appear only on regular, non-deleted messages that have a positive id. The id is
        // copied so each lambda acts on its own message.
        if (!chat.IsDeleted && !chat.IsSystem && chat.Id > 0)
        {
            int capturedMsgId = chat.Id;
            // A missing membership counts as Squire with no roles, and the permission table
            // decides whether that rank can delete.
            bool canDelete = Kingdom.Shared.Alliances.AlliancePermissions.Can(
                NetworkClient.Instance?.MyMembership?.Rank ?? Kingdom.Shared.Alliances.AllianceRank.Squire,
                NetworkClient.Instance?.MyMembership?.Roles ?? Kingdom.Shared.Alliances.AllianceRole.None,
                Kingdom.Shared.Alliances.AllianceAction.DeleteChatMessage);

            if (canDelete)
            {
                // Failed deletes are logged; successful ones are left to the deletion event, which
                // rewrites the label.
                var trashBtn = new Button
                {
                    Text = "🗑️",
                    CustomMinimumSize = new Vector2(26, 24),
                    TooltipText = "Remove this message (Marshal / King moderation)."
                };
                trashBtn.AddThemeFontSizeOverride("font_size", 10);
                trashBtn.Pressed += async () =>
                {
                    var resp = await NetworkClient.Instance.DeleteAllianceChatMessageAsync(capturedMsgId);
                    if (!resp.Success)
                    {
                        Log($"⚠️ {resp.Message}");
                    }
                };
                row.AddChild(trashBtn);
            }

            // The report button is hidden on the player's own messages.
            if (chat.SenderId != NetworkClient.Instance?.PlayerId)
            {
                var reportBtn = new Button
                {
                    Text = "🚩",
                    CustomMinimumSize = new Vector2(26, 24),
                    TooltipText = "Report this chat message to alliance leadership."
                };
                reportBtn.AddThemeFontSizeOverride("font_size", 10);
                reportBtn.Pressed += async () =>
                {
                    // The server's reply message is logged whether or not the report succeeded.
                    var resp = await NetworkClient.Instance.ReportChatMessageAsync(capturedMsgId, "Reported from Alliance Chat", null);
                    Log(resp.Message);
                };
                row.AddChild(reportBtn);
            }
        }

        _allianceChatMessagesVBox.AddChild(row);
        ScrollChatToBottomDeferred();
    }

    /// <summary>
    /// Rewrites a deleted alliance message in place as grey italic escaped text. Unknown ids and
    /// labels already freed are ignored, and the map entry is kept.
    /// </summary>
    private void HandleAllianceChatDeleted(int messageId, string displayMessage)
    {
        if (_allianceChatMsgLabelsById.TryGetValue(messageId, out RichTextLabel? lbl) && GodotObject.IsInstanceValid(lbl))
        {
            lbl.Clear();
            lbl.AppendText($"[color=#888888][i]{EscapeBbcode(displayMessage)}[/i][/color]");
        }
    }

    /// <summary>
    /// Waits one process frame so the containers have laid out new children and the scrollbars'
    /// maximums are current. It then scrolls both the world and alliance lists to the bottom,
    /// whichever one received the message.
    /// </summary>
    private async void ScrollChatToBottomDeferred()
    {
        // Outside the scene tree there is no `SceneTree` to await, so nothing is scrolled.
        if (!IsInsideTree())
        {
            return;
        }

        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (_chatScroll != null && GodotObject.IsInstanceValid(_chatScroll))
        {
            var vScrollGlobal = _chatScroll.GetVScrollBar();
            if (vScrollGlobal != null)
            {
                _chatScroll.ScrollVertical = (int)vScrollGlobal.MaxValue;
            }
        }
        if (_allianceChatScroll != null && GodotObject.IsInstanceValid(_allianceChatScroll))
        {
            var vScrollAlliance = _allianceChatScroll.GetVScrollBar();
            if (vScrollAlliance != null)
            {
                _allianceChatScroll.ScrollVertical = (int)vScrollAlliance.MaxValue;
            }
        }
    }

    /// <summary>
    /// Sends the trimmed input to alliance or world chat; blank input is ignored.
    /// </summary>
    private async void OnSendChat()
    {
        string msg = _chatInput.Text.Trim();
        if (string.IsNullOrEmpty(msg))
        {
            return;
        }

        // The input is cleared before the network call, and the text is not restored if the send
        // fails.
        _chatInput.Text = "";
        // Only the exact string "Alliance" selects alliance chat; every other channel value sends
        // to "World", whose result is not checked.
        if (_activeChatChannel == "Alliance")
        {
            var resp = await NetworkClient.Instance.SendAllianceChatMessageAsync(msg);
            if (!resp.Success)
            {
                Log($"⚠️ [Alliance Chat] {resp.Message}");
            }
        }
        else
        {
            await NetworkClient.Instance.SendChatMessageAsync(msg, "World");
        }
    }

    /// <summary>
    /// Updates the player label and returns to the login screen when the connection drops. A blank
    /// display name shows as "Lord".
    /// </summary>
    private void HandleConnectionStatusChanged(bool connected)
    {
        string name = NetworkClient.Instance.DisplayName;
        if (string.IsNullOrEmpty(name))
        {
            name = "Lord";
        }

        if (!connected)
        {
            _playerInfoLabel.Text = "👑 " + name + " (Disconnected)";
            // Return to the login screen when the connection drops
            if (_loginPanel != null && !_loginPanel.Visible)
            {
                DisconnectToLoginScreen("Connection to server lost. An active server connection is required to play.");
            }
        }
        else
        {
            _playerInfoLabel.Text = "👑 " + name + " (Online)";
        }
    }

    /// <summary>Opens the building panel on the city building with this server id, as a click on it would.</summary>
    private void SelectBuildingDetails(int buildingId)
    {
        // Takes the first slot with a matching id; if none matches, nothing opens.
        var slot = _slots.Find(s => s.BuildingId == buildingId);
        if (slot != null) OnBuildingClicked(slot);
    }

    private void OnBuildingClicked(BuildingSlot slot)
    {
        // Clicks are ignored while a building is being moved or a modal menu is open; the building
        // panel and the admin console stay open to pick another building.
        if (_movingSlot != null || IsModalMenuOpen(ignoreBuildingSelectionUi: true))
        {
            return;
        }

        // In the capital view, buildings with capital data open the inspection modal, closing any
        // open capital modal first. The upgrade panel is not touched.
        if (IsInCapitalView && slot.CapitalBuildingData != null)
        {
            if (_capitalBuildingModal != null && _capitalBuildingModal.Visible)
            {
                _capitalBuildingModal.Visible = false;
            }
            OpenCapitalBuildingInspectionModal(slot);
            return;
        }

        // Hides the panel when a different slot is chosen; it is shown again below after
        // refreshing.
        if (_upgradePanel != null && _upgradePanel.Visible && _selectedSlot != slot)
        {
            _upgradePanel.Visible = false;
        }

        // `RefreshPanel` and `UpdateAdminMenuDisplay` read `_selectedSlot`, so the assignment must
        // come first.
        _selectedSlot = slot;
        RefreshPanel();
        UpdateAdminMenuDisplay();

        // Position menu to the right of the building slot initially
        _upgradePanel.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        _upgradePanel.Visible = true;

        Vector2 vpSize = GetViewport().GetVisibleRect().Size;
        // The panel size is read after the panel is made visible in this frame and is used for
        // both edge checks below.
        Vector2 panelSize = _upgradePanel.Size;
        
        // Get global slot world position on screen
        var xform = slot.GetGlobalTransformWithCanvas();
        Vector2 slotScreenPos = xform.Origin;
        // Slot width is scaled by the canvas transform so the gap is measured in screen pixels.
        float slotDisplaySizeX = slot.Size.X * xform.Scale.X;

        // Places the panel 20px to the slot's right and flips it to the left on overflow. For
        // example, with a 1280 viewport, a slot at x 1000 of width 100 and a 300-wide panel:
        // 1120+300 exceeds 1280, so x becomes 1000-300-20 = 680.
        Vector2 targetPos = slotScreenPos + new Vector2(slotDisplaySizeX + 20f, 0);

        if (targetPos.X + panelSize.X > vpSize.X)
        {
            targetPos.X = slotScreenPos.X - panelSize.X - 20f;
        }

        // Both axes are clamped to keep a 20px margin from the viewport edges, with the top
        // aligned to the slot.
        targetPos.Y = Mathf.Clamp(slotScreenPos.Y, 20f, vpSize.Y - panelSize.Y - 20f);
        targetPos.X = Mathf.Clamp(targetPos.X, 20f, vpSize.X - panelSize.X - 20f);

        _upgradePanel.GlobalPosition = targetPos;
        // Logs the final placement, slot position and viewport size to the Godot console.
        GD.Print($"[Menu] Opened at {targetPos}, ScreenPos: {slotScreenPos}, vpSize: {vpSize}");

        // Focus moves to the panel's close button when it exists.
        _closeBtn?.GrabFocus();
    }
}
