/*
 * Builds three parts of the alliance hub panel: the settings tab, the mail tab and the
 * compose-mail sub-modal. The settings tab has an emblem editor, a profile and recruitment form,
 * and a leave or disband card. The emblem editor keeps its choices in the _edit* fields, so the
 * selection survives the full rebuild that every button press causes. The mail tab draws the rows
 * in _mailList and uses _mailViewSent to switch between the inbox and sent layouts. Each server
 * action (save, leave, disband, mark read, delete, send) awaits its NetworkClient call, then calls
 * RefreshAllAndRebuildAsync, so the view is always redrawn from fresh data rather than patched in
 * place.
 */
using System;
using System.Linq;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class AllianceHubPanel : PanelContainer
{
    private void BuildSettingsView(AllianceDetailDto detail)
    {
        var sum = detail.Summary;
        // A missing Me entry falls back to Squire rank with no roles, and the permission check
        // below is evaluated against those defaults.
        var myRank = detail.Me?.Rank ?? AllianceRank.Squire;
        var myRoles = detail.Me?.Roles ?? AllianceRole.None;
        // This single flag gates every editing control in the settings view: the emblem buttons,
        // the description field, the recruitment picker, the castle-level spin box and the save
        // button.
        bool hasPerm = AlliancePermissions.Can(myRank, myRoles, AllianceAction.EditSettings);

        // Edit indices are seeded from the saved emblem only when a different alliance is shown.
        // Every button press calls RebuildUI, so reseeding on each build would undo the member's
        // cycling.
        if (_editEmblemAllianceId != sum.Id)
        {
            _editEmblemAllianceId = sum.Id;
            var initView = new AllianceEmblemView(64);
            initView.SetFromEmblemJson(sum.EmblemJson);
            // Array.IndexOf returns -1 for a shape that is not in the list, and Math.Max turns
            // that into 0, the first shape.
            _editShapeIdx = Math.Max(0, Array.IndexOf(AllianceEmblemView.AvailableShapes, initView.Shape));
            // The symbol index starts at 0 and changes only if the loop finds a case-insensitive
            // id match, so an unknown symbol id shows the first crest.
            _editSymbolIdx = 0;
            for (int i = 0; i < AllianceEmblemView.AvailableSymbols.Length; i++)
            {
                if (string.Equals(AllianceEmblemView.AvailableSymbols[i].id, initView.SymbolId, StringComparison.OrdinalIgnoreCase))
                {
                    _editSymbolIdx = i;
                    break;
                }
            }
            // A color outside the presets falls back to the editor's default. The border reads
            // back as silver when its tint is bluer than it is red, and as gold otherwise.
            int primaryIdx = Array.FindIndex(AllianceEmblemView.PresetColorHexes, hex => Color.FromHtml(hex) == initView.PrimaryColor);
            _editPrimaryColorIdx = primaryIdx >= 0 ? primaryIdx : 0;
            int secondaryIdx = Array.FindIndex(AllianceEmblemView.PresetColorHexes, hex => Color.FromHtml(hex) == initView.SecondaryColor);
            _editSecondaryColorIdx = secondaryIdx >= 0 ? secondaryIdx : 4;
            _editBorderColorIdx = initView.BorderColor.B > initView.BorderColor.R ? 1 : 0;
        }

        // 1. Emblem & Heraldry Editor Card
        var emblemCard = CreateStyledRowCard();
        var emblemVBox = new VBoxContainer();
        emblemVBox.AddThemeConstantOverride("separation", 8);
        emblemCard.AddChild(emblemVBox);

        var header = new Label { Text = "🎨 Alliance Emblem & Heraldry Editor" };
        header.AddThemeFontSizeOverride("font_size", 14);
        header.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1f));
        emblemVBox.AddChild(header);

        var editRow = new HBoxContainer();
        editRow.AddThemeConstantOverride("separation", 12);
        emblemVBox.AddChild(editRow);

        var liveEmblem = new AllianceEmblemView(64);
        // The modulo keeps every stored index inside its array, even when a seeded default such as
        // the secondary index 4 is larger than the array.
        string sh = AllianceEmblemView.AvailableShapes[_editShapeIdx % AllianceEmblemView.AvailableShapes.Length];
        string pc = AllianceEmblemView.PresetColorHexes[_editPrimaryColorIdx % AllianceEmblemView.PresetColorHexes.Length];
        string sc = AllianceEmblemView.PresetColorHexes[_editSecondaryColorIdx % AllianceEmblemView.PresetColorHexes.Length];
        // Only two border colors exist: an even index selects the first hex and an odd index the
        // second, which matches the 0/1 value seeded from the saved emblem.
        string bc = (_editBorderColorIdx % 2 == 0) ? "#fbbf24" : "#cbd5e1";
        string sid = AllianceEmblemView.AvailableSymbols[_editSymbolIdx % AllianceEmblemView.AvailableSymbols.Length].id;
        string sg = AllianceEmblemView.AvailableSymbols[_editSymbolIdx % AllianceEmblemView.AvailableSymbols.Length].glyph;
        // The preview emblem is also the source of the saved data, because the save handler
        // serializes it with ToEmblemJson, so the stored emblem is exactly what is shown here.
        liveEmblem.SetSpec(sh, pc, sc, bc, sid);
        editRow.AddChild(liveEmblem);

        // When the member lacks permission, the button is disabled and its tooltip shows the
        // reason from AlliancePermissions.DenyReason instead of the help text.
        var shapeBtn = new Button { Text = "🛡️ Shape: " + sh.ToUpperInvariant(), CustomMinimumSize = new Vector2(138, 36), Disabled = !hasPerm, TooltipText = hasPerm ? "Cycle heraldic shield/banner shape." : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.EditSettings) };
        // The index advances and wraps to 0 after the last shape, then RebuildUI redraws the
        // panel. The alliance-id guard above keeps the new index through that rebuild.
        shapeBtn.Pressed += () => { _editShapeIdx = (_editShapeIdx + 1) % AllianceEmblemView.AvailableShapes.Length; RebuildUI(); };
        editRow.AddChild(shapeBtn);

        // The label shows the index one-based, so stored index 0 is displayed as 1.
        var colorBtn = new Button { Text = $"🎨 Primary ({_editPrimaryColorIdx + 1}/8)", CustomMinimumSize = new Vector2(132, 36), Disabled = !hasPerm, TooltipText = hasPerm ? "Cycle primary heraldic color." : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.EditSettings) };
        colorBtn.Pressed += () => { _editPrimaryColorIdx = (_editPrimaryColorIdx + 1) % AllianceEmblemView.PresetColorHexes.Length; RebuildUI(); };
        editRow.AddChild(colorBtn);

        var secColorBtn = new Button { Text = $"🎨 Secondary ({_editSecondaryColorIdx + 1}/8)", CustomMinimumSize = new Vector2(142, 36), Disabled = !hasPerm, TooltipText = hasPerm ? "Cycle secondary heraldic color." : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.EditSettings) };
        secColorBtn.Pressed += () => { _editSecondaryColorIdx = (_editSecondaryColorIdx + 1) % AllianceEmblemView.PresetColorHexes.Length; RebuildUI(); };
        editRow.AddChild(secColorBtn);

        var symBtn = new Button { Text = $"{sg} Crest ({_editSymbolIdx + 1}/{AllianceEmblemView.AvailableSymbols.Length})", CustomMinimumSize = new Vector2(138, 36), Disabled = !hasPerm, TooltipText = hasPerm ? "Cycle heraldic crest symbol." : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.EditSettings) };
        symBtn.Pressed += () => { _editSymbolIdx = (_editSymbolIdx + 1) % AllianceEmblemView.AvailableSymbols.Length; RebuildUI(); };
        editRow.AddChild(symBtn);

        _bodyVBox.AddChild(emblemCard);

        // 2. Settings & Profile Card
        var card = CreateStyledRowCard();
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 8);
        card.AddChild(vbox);

        var title = new Label { Text = "⚙️ Alliance Recruitment & Profile Settings" };
        title.AddThemeFontSizeOverride("font_size", 14);
        title.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1f));
        vbox.AddChild(title);

        // The text is limited to 300 characters and is read-only, not disabled, when the member
        // cannot edit settings.
        var descInput = new LineEdit { Text = sum.Description ?? "", MaxLength = 300, Editable = hasPerm, CustomMinimumSize = new Vector2(440, 34) };
        vbox.AddChild(new Label { Text = "Description:" }); vbox.AddChild(descInput);

        var recOpt = new OptionButton { CustomMinimumSize = new Vector2(220, 34), Disabled = !hasPerm };
        recOpt.AddItem(AllianceDisplayNames.GetRecruitmentModeName(RecruitmentMode.Open), (int)RecruitmentMode.Open);
        recOpt.AddItem(AllianceDisplayNames.GetRecruitmentModeName(RecruitmentMode.ApplicationOnly), (int)RecruitmentMode.ApplicationOnly);
        recOpt.AddItem(AllianceDisplayNames.GetRecruitmentModeName(RecruitmentMode.Closed), (int)RecruitmentMode.Closed);
        // Item ids are the RecruitmentMode values; Open (0) and ApplicationOnly (1) sit at their
        // own index, and the clamp puts Closed (3) on the last item.
        recOpt.Selected = Math.Clamp((int)sum.RecruitmentMode, 0, 2);
        vbox.AddChild(new Label { Text = "Recruitment Mode:" }); vbox.AddChild(recOpt);

        // The spin box holds the minimum castle level between 1 and 50.
        var minCastleSpin = new SpinBox { MinValue = 1, MaxValue = 50, Value = sum.MinCastleLevel, Editable = hasPerm };
        vbox.AddChild(new Label { Text = "Minimum Castle Level:" }); vbox.AddChild(minCastleSpin);

        var saveBtn = new Button { Text = "💾 Save Emblem & Settings", CustomMinimumSize = new Vector2(200, 38), Disabled = !hasPerm, TooltipText = hasPerm ? "Save alliance emblem, profile, and recruitment settings." : AlliancePermissions.DenyReason(myRank, myRoles, AllianceAction.EditSettings) };
        saveBtn.Pressed += async () =>
        {
            // Each press creates a new Guid for the request. The description is trimmed, and
            // Language and MinPower are passed through unchanged from the summary. The recruitment
            // mode is read from the selected item's id, not its index, so the third item maps back
            // to Closed (3).
            var req = new UpdateAllianceSettingsRequest(Guid.NewGuid(), descInput.Text.Trim(), sum.Language, (RecruitmentMode)recOpt.GetItemId(recOpt.Selected), (int)minCastleSpin.Value, sum.MinPower, liveEmblem.ToEmblemJson());
            var resp = await NetworkClient.Instance.UpdateAllianceSettingsAsync(req);
            // The server's message is shown in green on success and salmon on failure.
            SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
            // The panel refreshes whether or not the save succeeded, so the form then shows the
            // server's stored values.
            await RefreshAllAndRebuildAsync();
        };
        vbox.AddChild(saveBtn);
        _bodyVBox.AddChild(card);

        var leaveCard = CreateStyledRowCard();
        var leaveHBox = new HBoxContainer();
        leaveHBox.AddThemeConstantOverride("separation", 12);
        leaveCard.AddChild(leaveHBox);

        // The King gets no leave button; the disband controls are shown in its place.
        if (myRank != AllianceRank.King)
        {
            var leaveBtn = new Button { Text = "🚪 Leave Alliance", CustomMinimumSize = new Vector2(160, 40), TooltipText = "Leave this alliance (24h rejoin cooldown applies)." };
            leaveBtn.AddThemeColorOverride("font_color", Godot.Colors.Salmon);
            leaveBtn.Pressed += async () =>
            {
                var resp = await NetworkClient.Instance.LeaveAllianceAsync();
                SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
                // After leaving, the member no longer has an alliance, so the active tab switches
                // to Browse before the refresh.
                if (resp.Success) _activeTab = "Browse";
                await RefreshAllAndRebuildAsync();
            };
            leaveHBox.AddChild(leaveBtn);
        }
        else
        {
            var disbandInput = new LineEdit { PlaceholderText = $"Type '{sum.Tag}' to confirm disband", CustomMinimumSize = new Vector2(220, 38) };
            leaveHBox.AddChild(disbandInput);

            var disbandBtn = new Button { Text = "💥 Disband Alliance", CustomMinimumSize = new Vector2(160, 40), TooltipText = "Permanently disband this alliance (requires typing the alliance tag)." };
            disbandBtn.AddThemeColorOverride("font_color", Godot.Colors.Salmon);
            disbandBtn.Pressed += async () =>
            {
                // The typed text is trimmed and compared to the tag ignoring case; for a tag
                // "ABC", the input " abc " passes. A mismatch returns before any request is sent.
                if (!string.Equals(disbandInput.Text.Trim(), sum.Tag, StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus($"Please type '{sum.Tag}' to confirm disbanding the alliance.", Godot.Colors.Salmon);
                    return;
                }
                var resp = await NetworkClient.Instance.DisbandAllianceAsync();
                SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
                if (resp.Success) _activeTab = "Browse";
                await RefreshAllAndRebuildAsync();
            };
            leaveHBox.AddChild(disbandBtn);
        }
        _bodyVBox.AddChild(leaveCard);
    }

    /// <summary>
    /// Switching tabs only flips _mailViewSent and refreshes. The rows drawn here are whatever
    /// _mailList holds after that refresh, and its count appears in the title.
    /// </summary>
    private void BuildMailView()
    {
        var mailTabRow = new HBoxContainer();
        mailTabRow.AddThemeConstantOverride("separation", 8);
        _bodyVBox.AddChild(mailTabRow);

        var inboxTab = new Button { Text = "📥 Inbox", CustomMinimumSize = new Vector2(100, 34) };
        // The active tab is tinted gold and the other tab stays white.
        inboxTab.Modulate = !_mailViewSent ? new Color(1, 0.9f, 0.45f) : Colors.White;
        inboxTab.Pressed += async () => { _mailViewSent = false; await RefreshAllAndRebuildAsync(); };
        mailTabRow.AddChild(inboxTab);

        var sentTab = new Button { Text = "📤 Sent", CustomMinimumSize = new Vector2(100, 34) };
        sentTab.Modulate = _mailViewSent ? new Color(1, 0.9f, 0.45f) : Colors.White;
        sentTab.Pressed += async () => { _mailViewSent = true; await RefreshAllAndRebuildAsync(); };
        mailTabRow.AddChild(sentTab);

        // This expanding empty control pushes the compose button to the right edge of the row.
        mailTabRow.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        var composeBtn = new Button { Text = "✉️ Compose Mail", CustomMinimumSize = new Vector2(140, 34) };
        // Called with no arguments, the compose modal opens with a blank recipient and subject.
        composeBtn.Pressed += () => OpenComposeMailSubModal();
        mailTabRow.AddChild(composeBtn);

        int count = _mailList.Count;
        string listTitleStr = _mailViewSent ? $"📤 Sent Messages ({count})" : $"📥 In-Game Inbox ({count})";
        var mailTitle = new Label { Text = listTitleStr };
        mailTitle.AddThemeFontSizeOverride("font_size", 14);
        mailTitle.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.42f, 1f));
        _bodyVBox.AddChild(mailTitle);

        // With an empty list, only the title and an empty-state line are shown.
        if (count == 0)
        {
            _bodyVBox.AddChild(new Label { Text = _mailViewSent ? "No sent messages." : "Your mailbox is empty." });
            return;
        }

        foreach (var mail in _mailList)
        {
            var mailCard = CreateStyledRowCard();
            var vbox = new VBoxContainer();
            vbox.AddThemeConstantOverride("separation", 4);
            mailCard.AddChild(vbox);

            var hbox = new HBoxContainer();
            hbox.AddThemeConstantOverride("separation", 8);
            vbox.AddChild(hbox);

            // Unread mail gets the red marker and, below, a gold subject line.
            string statusIcon = mail.IsRead ? "✉️" : "🔴";
            // Both views display the same SenderName field and change only its prefix, "To:" or
            // "From:".
            string contactStr = _mailViewSent ? $"To: {mail.SenderName}" : $"From: {mail.SenderName}";
            // The UTC timestamp is converted to the player's local time and shown as month, day,
            // hours and minutes.
            var subjLbl = new Label { Text = $"{statusIcon} {mail.Subject} ({contactStr} · {mail.CreatedUtc.ToLocalTime():MMM dd HH:mm})" };
            subjLbl.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            subjLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            subjLbl.AddThemeFontSizeOverride("font_size", 13);
            subjLbl.AddThemeColorOverride("font_color", mail.IsRead ? Colors.White : new Color(1f, 0.9f, 0.45f));
            hbox.AddChild(subjLbl);

            // The id is copied into a local so that each row's button lambdas capture that row's
            // own id.
            long capturedMailId = mail.Id;
            // The Mark Read button appears only for unread mail in the inbox.
            if (!_mailViewSent && !mail.IsRead)
            {
                var readBtn = new Button { Text = "Mark Read", CustomMinimumSize = new Vector2(90, 30) };
                readBtn.Pressed += async () => { await NetworkClient.Instance.MarkMailReadAsync(capturedMailId); await RefreshAllAndRebuildAsync(); };
                hbox.AddChild(readBtn);
            }

            // A reply needs a positive sender id; mail with a zero or negative FromPlayerId gets
            // no reply button.
            if (!_mailViewSent && mail.FromPlayerId > 0)
            {
                var replyBtn = new Button { Text = "✉️ Reply", CustomMinimumSize = new Vector2(76, 30) };
                int replyToId = mail.FromPlayerId;
                string replyToName = mail.SenderName;
                // The prefix is added on every reply, so replying to "Re: Hi" produces "Re: Re:
                // Hi".
                string replySubj = "Re: " + mail.Subject;
                replyBtn.Pressed += () => OpenComposeMailSubModal(replyToId, replyToName, replySubj);
                hbox.AddChild(replyBtn);
            }

            var delBtn = new Button { Text = "🗑️ Delete", CustomMinimumSize = new Vector2(80, 30) };
            // The delete result is not shown to the player; the list is simply refreshed
            // afterwards.
            delBtn.Pressed += async () => { await NetworkClient.Instance.DeleteMailAsync(capturedMailId); await RefreshAllAndRebuildAsync(); };
            hbox.AddChild(delBtn);

            var bodyLbl = new Label { Text = mail.Body, AutowrapMode = TextServer.AutowrapMode.WordSmart };
            bodyLbl.AddThemeFontSizeOverride("font_size", 12);
            vbox.AddChild(bodyLbl);

            _bodyVBox.AddChild(mailCard);
        }
    }

    /// <summary>
    /// The optional arguments prefill a reply: the id goes straight into the request, the name
    /// fills the recipient field, and the subject fills the subject field. ClearSubModal resets the
    /// sub-modal under the given title before the inputs are added.
    /// </summary>
    private void OpenComposeMailSubModal(int? targetPlayerId = null, string? targetPlayerName = null, string? initialSubject = null)
    {
        ClearSubModal("✉️ Compose In-Game Mail");

        var toInput = new LineEdit { Text = targetPlayerName ?? "", PlaceholderText = "Recipient Player Name", CustomMinimumSize = new Vector2(440, 34) };
        _subModalBody.AddChild(new Label { Text = "To Player:" }); _subModalBody.AddChild(toInput);

        // This flag covers Banneret and every rank above it. When there is no detail or no Me, the
        // lifted comparison yields false and the broadcast option stays hidden.
        bool isLeader = NetworkClient.Instance.MyAllianceDetail?.Me?.Rank >= AllianceRank.Banneret;
        // For members below Banneret, the checkbox is created hidden and is never added to the
        // modal.
        var allianceMailCheck = new CheckBox { Text = "📢 Send as Alliance Mail (broadcast to all alliance members)", ButtonPressed = false, Visible = isLeader };
        if (isLeader)
        {
            // Checking the box locks the recipient field and shows a placeholder label. Unchecking
            // it restores the prefilled name, not any text the player had typed.
            allianceMailCheck.Toggled += (p) =>
            {
                toInput.Editable = !p;
                if (p) toInput.Text = "[ALL ALLIANCE MEMBERS]";
                else toInput.Text = targetPlayerName ?? "";
            };
            _subModalBody.AddChild(allianceMailCheck);
        }

        var subjInput = new LineEdit { Text = initialSubject ?? "", PlaceholderText = "Mail Subject (max 120 chars)", MaxLength = 120, CustomMinimumSize = new Vector2(440, 34) };
        _subModalBody.AddChild(new Label { Text = "Subject:" }); _subModalBody.AddChild(subjInput);

        var bodyInput = new TextEdit { PlaceholderText = "Write your message (up to 2,000 characters)...", CustomMinimumSize = new Vector2(440, 140) };
        _subModalBody.AddChild(new Label { Text = "Body:" }); _subModalBody.AddChild(bodyInput);

        var sendBtn = new Button { Text = "✉️ Send Mail", CustomMinimumSize = new Vector2(140, 38) };
        sendBtn.Pressed += async () =>
        {
            // Requiring Visible as well as pressed means a non-leader can never send a broadcast.
            bool isAllianceBroadcast = allianceMailCheck.Visible && allianceMailCheck.ButtonPressed;
            string subj = subjInput.Text.Trim();
            string bod = bodyInput.Text.Trim();
            string toName = toInput.Text.Trim();

            // Both checks run on trimmed text, so a subject made only of spaces is rejected.
            if (string.IsNullOrWhiteSpace(subj) || string.IsNullOrWhiteSpace(bod)) { SetStatus("Subject and body cannot be empty.", Godot.Colors.Salmon); return; }
            // A recipient name is needed only when the mail is not a broadcast and no player id
            // came from a reply.
            if (!isAllianceBroadcast && string.IsNullOrWhiteSpace(toName) && targetPlayerId == null) { SetStatus("Please specify a recipient.", Godot.Colors.Salmon); return; }

            // A broadcast sends a null id and an empty name. Otherwise the request carries both
            // the prefilled id (if any) and the name typed in the field.
            var req = new SendMailRequest(Guid.NewGuid(), isAllianceBroadcast ? null : targetPlayerId, isAllianceBroadcast ? "" : toName, subj, bod, isAllianceBroadcast);
            var resp = await NetworkClient.Instance.SendMailAsync(req);
            // The modal closes whatever the outcome, and the server's message is reported in the
            // status line.
            _subModalPanel.Visible = false;
            SetStatus(resp.Message, resp.Success ? Godot.Colors.LightGreen : Godot.Colors.Salmon);
            await RefreshAllAndRebuildAsync();
        };
        _subModalBody.AddChild(sendBtn);
    }
}
