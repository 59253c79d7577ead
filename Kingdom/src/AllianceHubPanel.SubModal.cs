/*
 * Builds and drives one reusable modal overlay inside the alliance hub panel, used for applying to
 * an alliance, assigning member roles and permission flags, kicking a member, posting or editing
 * dispatches, and viewing notice receipts. BuildSubModalOverlay must run first, because every
 * other method relies on the shared _subModalPanel, _subModalTitle and _subModalBody fields it
 * creates. Each Open method calls ClearSubModal to retitle, empty and show the panel, then adds
 * its own controls to the body. Submit handlers await a NetworkClient call, hide the panel, report
 * the response through SetStatus and then await RefreshAllAndRebuildAsync. The two static emblem
 * helpers convert between a small JSON object and a (bg, symbol, border) triple.
 */
using Godot;
using System.Threading.Tasks;
using Kingdom.Shared.Alliances;
using System;
using System.Text.Json;

public partial class AllianceHubPanel
{
    /// <summary>
    /// Creates the overlay once and keeps it hidden; the Open methods refill its body instead of
    /// building new panels.
    /// </summary>
    private void BuildSubModalOverlay()
    {
        _subModalPanel = new PanelContainer { Visible = false, ClipContents = true, CustomMinimumSize = new Vector2(640, 460), ZIndex = 30 };
        _subModalPanel.SetAnchorsPreset(LayoutPreset.Center);
        // The offsets are half of the 640×460 minimum size on each side, so the centre-anchored
        // panel is centred on its parent.
        _subModalPanel.OffsetLeft = -320; _subModalPanel.OffsetRight = 320; _subModalPanel.OffsetTop = -230; _subModalPanel.OffsetBottom = 230;
        var subStyle = new StyleBoxFlat { BgColor = new Color(0.06f, 0.09f, 0.14f, 0.99f), BorderColor = new Color(0.95f, 0.80f, 0.35f, 1f), BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2, CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10, ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 14, ContentMarginBottom = 14 };
        _subModalPanel.AddThemeStyleboxOverride("panel", subStyle);

        var subMain = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        subMain.AddThemeConstantOverride("separation", 8);
        _subModalPanel.AddChild(subMain);

        var subHeader = new HBoxContainer();
        subMain.AddChild(subHeader);
        _subModalTitle = new Label { Text = "Dialog", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _subModalTitle.AddThemeFontSizeOverride("font_size", 15);
        _subModalTitle.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.4f, 1));
        subHeader.AddChild(_subModalTitle);
        var subCloseBtn = new Button { Text = "✖", CustomMinimumSize = new Vector2(36, 32) };
        // Closing only hides the panel; the body controls stay until the next ClearSubModal
        // removes them.
        subCloseBtn.Pressed += () => _subModalPanel.Visible = false;
        subHeader.AddChild(subCloseBtn);

        subMain.AddChild(new HSeparator());

        // Horizontal scrolling is disabled so that long content wraps inside the width and only
        // scrolls vertically.
        var subScroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        subMain.AddChild(subScroll);
        _subModalBody = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _subModalBody.AddThemeConstantOverride("separation", 8);
        subScroll.AddChild(_subModalBody);

        AddChild(_subModalPanel);
    }

    /// <summary>
    /// Every Open method calls this first, so the title and body always belong to the latest
    /// request, even if the panel is already showing.
    /// </summary>
    private void ClearSubModal(string title)
    {
        _subModalTitle.Text = title;
        foreach (var child in _subModalBody.GetChildren())
        {
            // QueueFree removes the old controls at the end of the frame, so controls the caller
            // adds straight afterwards are not affected.
            child.QueueFree();
        }
        _subModalPanel.Visible = true;
    }

    /// <summary>
    /// The note is trimmed before it is sent, so a note of only spaces goes out as an empty string.
    /// </summary>
    private void OpenApplySubModal(int allianceId, string allianceName)
    {
        ClearSubModal($"📝 Apply to {allianceName}");
        var noteInput = new LineEdit { PlaceholderText = "Write a brief application note (up to 140 chars)...", MaxLength = 140, CustomMinimumSize = new Vector2(440, 36) };
        _subModalBody.AddChild(noteInput);

        var submitBtn = new Button { Text = "✅ Submit Application", CustomMinimumSize = new Vector2(180, 38) };
        submitBtn.Pressed += async () =>
        {
            // The panel stays open while the request is awaited and closes only after the response
            // arrives, whether it succeeded or failed.
            var res = await NetworkClient.Instance.ApplyToAllianceAsync(allianceId, noteInput.Text.Trim());
            _subModalPanel.Visible = false;
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        _subModalBody.AddChild(submitBtn);
    }

    /// <summary>
    /// Edits copies of the member's role flags and permission flags, and sends them only when Save
    /// is pressed, so closing the panel discards the changes.
    /// </summary>
    private void OpenAssignRolesSubModal(MemberDto target)
    {
        // Bit 1 of PermissionFlags is the only permission bit this dialog reads or writes; other
        // bits are carried through unchanged by the bitwise set and clear below.
        const int postDispatchesFlag = 1;

        ClearSubModal($"🎭 Special Roles — {target.DisplayName}");

        ClearSubModal($"🎭 Roles & Permissions — {target.DisplayName}");
        // The check box handlers capture these locals, so every toggle updates the values that the
        // save handler later reads.
        var workingRoles = target.Roles;
        var workingFlags = target.PermissionFlags;

        // Only these five special roles are offered. A role already held by the member but missing
        // from this list keeps its bit, because each toggle changes only its own flag.
        foreach (var role in new[] { AllianceRole.Loremaster, AllianceRole.Castellan, AllianceRole.Herald, AllianceRole.Quartermaster, AllianceRole.Recruiter })
        {
            // Each handler closes over its own role value, so toggling one box sets or clears only
            // that role's bit.
            var capturedRole = role;
            var check = new CheckBox
            {
                Text = $"{AllianceDisplayNames.GetRoleName(role)} — {AllianceDisplayNames.GetRoleDescription(role)}",
                ButtonPressed = workingRoles.HasFlag(role),
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            check.Toggled += (bool pressed) =>
            {
                if (pressed) workingRoles |= capturedRole;
                else workingRoles &= ~capturedRole;
            };
            _subModalBody.AddChild(check);
        }

        var permissionsTitle = new Label
        {
            Text = "📜 Leadership Permissions:",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        permissionsTitle.AddThemeFontSizeOverride("font_size", 13);
        permissionsTitle.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.45f, 1));
        _subModalBody.AddChild(permissionsTitle);

        var postCheck = new CheckBox
        {
            Text = "📯 Post Alliance Dispatches (grant authority to create, edit, pin, and delete alliance dispatches)",
            ButtonPressed = (workingFlags & postDispatchesFlag) != 0,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        postCheck.Toggled += (bool pressed) =>
        {
            // Only this flag bit changes, so for example flags 6 with the box ticked become 7, and
            // 7 with the box cleared become 6.
            if (pressed) workingFlags |= postDispatchesFlag;
            else workingFlags &= ~postDispatchesFlag;
        };
        _subModalBody.AddChild(postCheck);

        var saveRolesBtn = new Button { Text = "💾 Save Roles & Permissions", CustomMinimumSize = new Vector2(210, 38) };
        saveRolesBtn.Pressed += async () =>
        {
            // Roles are always sent. The flags call follows only when the flags differ from the
            // member's current value, and the status line shows the message from the roles call.
            var res = await NetworkClient.Instance.SetMemberRolesAsync(target.PlayerId, workingRoles);
            if (workingFlags != target.PermissionFlags)
            {
                await NetworkClient.Instance.SetMemberPermissionFlagsAsync(target.PlayerId, workingFlags);
            }
            _subModalPanel.Visible = false;
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        _subModalBody.AddChild(saveRolesBtn);
    }

    /// <summary>
    /// The reason text is trimmed and sent with the kick request. An empty reason is not blocked
    /// here.
    /// </summary>
    private void OpenKickConfirmSubModal(int targetPlayerId, string targetName)
    {
        ClearSubModal($"🥾 Kick {targetName}");
        var reasonInput = new LineEdit { PlaceholderText = "Reason for removal (recorded in alliance log)...", MaxLength = 140, CustomMinimumSize = new Vector2(440, 36) };
        _subModalBody.AddChild(reasonInput);

        var kickBtn = new Button { Text = "🥾 Confirm Kick", CustomMinimumSize = new Vector2(160, 38) };
        kickBtn.AddThemeColorOverride("font_color", Colors.Salmon);
        kickBtn.Pressed += async () =>
        {
            var res = await NetworkClient.Instance.KickMemberAsync(targetPlayerId, reasonInput.Text.Trim());
            _subModalPanel.Visible = false;
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        _subModalBody.AddChild(kickBtn);
    }

    /// <summary>
    /// With existing null this builds a blank create form; otherwise it prefills the form from the
    /// notice and submits an edit for existing.Id.
    /// </summary>
    private void OpenCreateOrEditNoticeSubModal(NoticeDto? existing)
    {
        // These two masks are the only non-zero audience values the form can produce; the "All
        // Alliance Members" choice sends 0.
        const int knightsAndAboveMask = 4;
        const int marshalsAndKingMask = 24;

        ClearSubModal(existing == null ? "➕ Post Alliance Dispatch" : "✏️ Edit Alliance Dispatch");

        var typeRow = new HBoxContainer();
        typeRow.AddThemeConstantOverride("separation", 10);
        _subModalBody.AddChild(typeRow);

        var typeOption = new VBoxContainer();
        typeOption.AddChild(new Label { Text = "Dispatch Type:" });
        var typeOpt = new OptionButton { CustomMinimumSize = new Vector2(160, 34) };
        typeOpt.AddItem("📢 Announcement", (int)DispatchType.Announcement);
        typeOpt.AddItem("⚔️ Battle Order", (int)DispatchType.BattleOrder);
        typeOpt.AddItem("📅 Event", (int)DispatchType.Event);
        typeOpt.AddItem("📜 Rules", (int)DispatchType.Rules);
        typeOpt.AddItem("🤝 Recruitment", (int)DispatchType.Recruitment);
        // Selected is an item index, so this selects the item at the position equal to the enum's
        // numeric value.
        if (existing != null) typeOpt.Selected = (int)existing.Type;
        typeOption.AddChild(typeOpt);
        typeRow.AddChild(typeOption);

        var priorityOption = new VBoxContainer();
        priorityOption.AddChild(new Label { Text = "Priority:" });
        var priorityOpt = new OptionButton { CustomMinimumSize = new Vector2(130, 34) };
        priorityOpt.AddItem("⚪ Normal", (int)DispatchPriority.Normal);
        priorityOpt.AddItem("🟡 Important", (int)DispatchPriority.Important);
        priorityOpt.AddItem("🔴 Urgent", (int)DispatchPriority.Urgent);
        if (existing != null) priorityOpt.Selected = (int)existing.Priority;
        priorityOption.AddChild(priorityOpt);
        typeRow.AddChild(priorityOption);

        var categoryOption = new VBoxContainer();
        categoryOption.AddChild(new Label { Text = "Category:" });
        var catOpt = new OptionButton { CustomMinimumSize = new Vector2(130, 34) };
        string[] cats = { "General", "War", "Event", "Rules", "Recruitment" };
        // The item id equals the array index, and the category whose name matches the notice,
        // ignoring case, is preselected. If no name matches, the box keeps its default selection.
        for (int i = 0; i < cats.Length; i++)
        {
            catOpt.AddItem(cats[i], i);
            if (existing != null && string.Equals(existing.Category, cats[i], StringComparison.OrdinalIgnoreCase))
                catOpt.Selected = i;
        }
        categoryOption.AddChild(catOpt);
        typeRow.AddChild(categoryOption);

        var audienceRow = new HBoxContainer();
        audienceRow.AddThemeConstantOverride("separation", 8);
        _subModalBody.AddChild(audienceRow);
        audienceRow.AddChild(new Label { Text = "Audience:" });
        var ranksOpt = new OptionButton { CustomMinimumSize = new Vector2(220, 34) };
        ranksOpt.AddItem("👥 All Alliance Members", 0);
        ranksOpt.AddItem("⚔️ Knights & Above", knightsAndAboveMask);
        ranksOpt.AddItem("👑 Marshals & King Only", marshalsAndKingMask);
        // Only an exact mask match chooses a restricted audience. Any other stored mask shows as
        // the first item and would be saved as 0.
        if (existing != null)
        {
            if (existing.TargetRanksMask == marshalsAndKingMask)
                ranksOpt.Selected = 2;
            else if (existing.TargetRanksMask == knightsAndAboveMask)
                ranksOpt.Selected = 1;
            else
                ranksOpt.Selected = 0;
        }
        audienceRow.AddChild(ranksOpt);

        var titleInput = new LineEdit
        {
            Text = existing?.Title ?? "",
            PlaceholderText = "Dispatch Title (max 120 chars)",
            MaxLength = 120,
            CustomMinimumSize = new Vector2(440, 34)
        };
        _subModalBody.AddChild(new Label { Text = "Title:" });
        _subModalBody.AddChild(titleInput);

        var bodyInput = new TextEdit
        {
            Text = existing?.Content ?? "",
            PlaceholderText = "Write dispatch content (up to 2,000 characters)...",
            CustomMinimumSize = new Vector2(440, 100)
        };
        _subModalBody.AddChild(new Label { Text = "Body:" });
        _subModalBody.AddChild(bodyInput);

        var coordsTimeRow = new HBoxContainer();
        coordsTimeRow.AddThemeConstantOverride("separation", 10);
        _subModalBody.AddChild(coordsTimeRow);

        coordsTimeRow.AddChild(new Label { Text = "Target Map X:" });
        // The rally fields are filled only when the notice has coordinates; otherwise they stay
        // empty and submit as null.
        var rallyXInput = new LineEdit { Text = existing?.RallyTargetX?.ToString() ?? "", PlaceholderText = "e.g. 12500", CustomMinimumSize = new Vector2(80, 32) };
        coordsTimeRow.AddChild(rallyXInput);

        coordsTimeRow.AddChild(new Label { Text = "Y:" });
        var rallyYInput = new LineEdit { Text = existing?.RallyTargetY?.ToString() ?? "", PlaceholderText = "e.g. 12500", CustomMinimumSize = new Vector2(80, 32) };
        coordsTimeRow.AddChild(rallyYInput);

        coordsTimeRow.AddChild(new Label { Text = "Time Offset:" });
        // This choice is never prefilled from an existing notice. Leaving it on "No set time"
        // keeps the notice's stored event time.
        var eventTimeOpt = new OptionButton { CustomMinimumSize = new Vector2(130, 32) };
        eventTimeOpt.AddItem("No set time", 0);
        eventTimeOpt.AddItem("In 1 hour", 1);
        eventTimeOpt.AddItem("In 2 hours", 2);
        eventTimeOpt.AddItem("In 4 hours", 3);
        eventTimeOpt.AddItem("In 12 hours", 4);
        eventTimeOpt.AddItem("In 24 hours", 5);
        coordsTimeRow.AddChild(eventTimeOpt);

        var compelAckCheck = new CheckBox { Text = "Require members to click 'Acknowledge'", ButtonPressed = existing?.MustAcknowledge ?? false };
        _subModalBody.AddChild(compelAckCheck);
        // Choosing Battle Order forces acknowledgement and Urgent priority. It also sets the
        // category box to the index equal to BattleOrder's numeric value. The user can still
        // change each of these afterwards.
        typeOpt.ItemSelected += (long idx) => {
            if (idx == (int)DispatchType.BattleOrder) {
                compelAckCheck.ButtonPressed = true;
                priorityOpt.Selected = (int)DispatchPriority.Urgent;
                catOpt.Selected = (int)DispatchType.BattleOrder;
            }
        };

        // The pin box is shown only when creating a notice, and only the create request carries
        // its value.
        var pinCheck = new CheckBox { Text = "Pin to top of Dispatches & Alliance Chat (max 5)", ButtonPressed = existing?.IsPinned ?? false };
        if (existing == null) _subModalBody.AddChild(pinCheck);

        var submitBtn = new Button { Text = existing == null ? "📯 Publish Dispatch" : "💾 Save Changes", CustomMinimumSize = new Vector2(180, 38) };
        submitBtn.Pressed += async () =>
        {
            string catValue = catOpt.GetItemText(catOpt.Selected);
            var typeVal = (DispatchType)typeOpt.Selected;
            var priVal = (DispatchPriority)priorityOpt.Selected;
            // Turns the audience item position back into its mask: for example position 1 gives 4,
            // position 2 gives 24, and position 0 gives 0.
            int ranksMask = ranksOpt.Selected switch
            {
                1 => knightsAndAboveMask,
                2 => marshalsAndKingMask,
                _ => 0
            };

            // Text that does not parse as an integer, including an empty box or "12,500", becomes
            // null instead of failing the submit.
            int? rallyX = int.TryParse(rallyXInput.Text.Trim(), out var tX) ? tX : null;
            int? rallyY = int.TryParse(rallyYInput.Text.Trim(), out var tY) ? tY : null;

            DateTime? eventTimeUtc = existing?.EventTimeUtc;
            if (eventTimeOpt.Selected > 0)
            {
                // Maps the item position to hours. For example, position 3 ("In 4 hours") gives 4,
                // and the event time becomes four hours after the moment Publish is pressed.
                int offsetHours = eventTimeOpt.Selected switch
                {
                    1 => 1, 2 => 2, 3 => 4, 4 => 12, 5 => 24, _ => 0
                };
                if (offsetHours > 0)
                {
                    eventTimeUtc = DateTime.UtcNow.AddHours(offsetHours);
                }
            }

            NoticeOpResponse res;
            if (existing == null)
            {
                // Each request gets a fresh Guid, so a second press of the button sends a new
                // request id.
                res = await NetworkClient.Instance.CreateNoticeAsync(new CreateNoticeRequest(
                    Guid.NewGuid(), titleInput.Text.Trim(), bodyInput.Text.Trim(),
                    catValue, pinCheck.ButtonPressed, compelAckCheck.ButtonPressed, null,
                    typeVal, priVal, ranksMask, rallyX, rallyY, eventTimeUtc
                ));
            }
            else
            {
                res = await NetworkClient.Instance.EditNoticeAsync(new EditNoticeRequest(
                    Guid.NewGuid(), existing.Id, titleInput.Text.Trim(), bodyInput.Text.Trim(),
                    catValue, compelAckCheck.ButtonPressed, null,
                    typeVal, priVal, ranksMask, rallyX, rallyY, eventTimeUtc
                ));
            }
            _subModalPanel.Visible = false;
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        _subModalBody.AddChild(submitBtn);
    }

    /// <summary>
    /// Shows a loading label first, then awaits the receipts and replaces the body with either an
    /// error line or the summary and per-member rows.
    /// </summary>
    private async Task OpenNoticeReceiptsSubModalAsync(int noticeId)
    {
        ClearSubModal("📋 Notice Read & Acknowledge Receipts");
        var loadingLabel = new Label { Text = "Loading receipts..." };
        _subModalBody.AddChild(loadingLabel);

        var receipts = await NetworkClient.Instance.GetNoticeReceiptsAsync(noticeId);
        // Clears the loading label, and anything else in the body, before adding the result.
        foreach (var child in _subModalBody.GetChildren())
        {
            child.QueueFree();
        }

        // A null result is shown as a load failure, and no reminder button is offered.
        if (receipts == null)
        {
            _subModalBody.AddChild(new Label { Text = "Unable to load notice receipts." });
            return;
        }

        var receiptsTopRow = new HBoxContainer();
        receiptsTopRow.AddThemeConstantOverride("separation", 10);
        _subModalBody.AddChild(receiptsTopRow);

        var receiptSummary = new Label
        {
            Text = $"Read: {receipts.ReadCount}/{receipts.TotalMemberCount}  ·  Acknowledged: {receipts.AcknowledgedCount}/{receipts.TotalMemberCount}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        receiptsTopRow.AddChild(receiptSummary);

        var remindBtn = new Button { Text = "🔔 Remind Unread (Mail)", CustomMinimumSize = new Vector2(175, 34) };
        remindBtn.TooltipText = "Send an in-game mail reminder to all unread members (allowed once per 12h per notice).";
        // The panel stays open after a reminder, and the response message is shown in the status
        // line.
        remindBtn.Pressed += async () =>
        {
            var res = await NetworkClient.Instance.RemindNoticeUnreadAsync(noticeId);
            SetStatus(res.Message, res.Success ? Colors.LightGreen : Colors.Salmon);
        };
        receiptsTopRow.AddChild(remindBtn);

        foreach (var m in receipts.Members)
        {
            string statusText;
            // The acknowledged time takes precedence over the read time, and times are converted
            // to local time for display.
            if (m.AcknowledgedUtc.HasValue)
                statusText = $"✅ Acknowledged ({m.AcknowledgedUtc.Value.ToLocalTime():MMM dd HH:mm})";
            else if (m.ReadUtc.HasValue)
                statusText = $"👁️ Read ({m.ReadUtc.Value.ToLocalTime():MMM dd HH:mm})";
            else
                statusText = "❌ Unread";

            var row = new Label
            {
                Text = $"[{AllianceDisplayNames.GetRankName(m.Rank)}] {m.DisplayName} — {statusText}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            row.AddThemeFontSizeOverride("font_size", 12);
            // The row colour depends only on ReadUtc: any member with a read time is green, and
            // all others are salmon.
            row.AddThemeColorOverride("font_color", m.ReadUtc.HasValue ? new Color(0.75f, 0.95f, 0.78f, 1) : Colors.Salmon);
            _subModalBody.AddChild(row);
        }
    }


    /// <summary>
    /// Returns (0, 0, 0) for null, blank or unparsable input. Each missing or non-numeric property
    /// becomes 0 on its own, so {"bg":3,"symbol":"x"} gives (3, 0, 0).
    /// </summary>
    private static (int Bg, int Symbol, int Border) ParseEmblemJson(string? emblemJson)
    {
        if (string.IsNullOrWhiteSpace(emblemJson))
            return (0, 0, 0);
        try
        {
            using var doc = JsonDocument.Parse(emblemJson);
            var root = doc.RootElement;
            // GetInt32 throws on numbers that are not 32-bit integers, such as 1.5. The catch
            // below then turns the whole result into zeros.
            int bg = root.TryGetProperty("bg", out var bgEl) && bgEl.ValueKind == JsonValueKind.Number ? bgEl.GetInt32() : 0;
            int symbol = root.TryGetProperty("symbol", out var symEl) && symEl.ValueKind == JsonValueKind.Number ? symEl.GetInt32() : 0;
            int border = root.TryGetProperty("border", out var bdEl) && bdEl.ValueKind == JsonValueKind.Number ? bdEl.GetInt32() : 0;
            return (bg, symbol, border);
        }
        catch
        {
            return (0, 0, 0);
        }
    }

    private static string BuildEmblemJson(int bg, int symbol, int border)
    {
        // The anonymous type's property names become the JSON keys, so (1, 2, 3) serializes as
        // {"bg":1,"symbol":2,"border":3}, which ParseEmblemJson reads back unchanged.
        return JsonSerializer.Serialize(new { bg, symbol, border });
    }
}
