/*
 * Shows one battle report in a Godot panel: the player's own report, fetched by id, or a read-only
 * copy shared by another player and fetched by token. OpenReport and OpenSharedReportByToken both
 * load a ClientBattleReportDetail and pass it to OpenDetailDirectAsync. That method stores it in
 * _currentDetail and calls RenderDetail, which rebuilds the header and the scrollable sections.
 * The favorite, share, delete and attack-again handlers all act on _currentDetail. Their results
 * go through NetworkClient and the public events, so whoever owns the report list can update its
 * counts and rows. _Ready must run before any Open call, because it looks up and creates every
 * control those calls touch.
 */
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Heroes;
using Kingdom.Client.World;
using System;
using System.Collections.Generic;

public partial class BattleReportDetailPanel : Panel
{
    private Label _outcomeIconLabel;
    private Label _headerLabel;
    private Label _timeAgoLabel;
    private Button _closeBtn;
    private VBoxContainer _contentVBox;
    private Label _statusLabel;

    private HBoxContainer _sharePickerRow;
    private Button _shareWorldBtn;
    private Button _shareAllianceBtn;
    private Button _shareCancelBtn;

    private HBoxContainer _deleteConfirmRow;
    private Button _deleteConfirmYesBtn;
    private Button _deleteConfirmNoBtn;

    private Button _backToListBtn;
    private Button _favoriteBtn;
    private Button _shareToChatBtn;
    private Button _deleteBtn;
    private Button _attackAgainBtn;

    /// <summary>
    /// The report now shown. It is replaced on each open, and every action handler reads it, so a
    /// handler still waiting on the network sees whichever report was opened most recently.
    /// </summary>
    private ClientBattleReportDetail _currentDetail;
    /// <summary>
    /// Set while a share request is pending. It makes HandleShareToChannelAsync drop further
    /// presses of either channel button until the server answers.
    /// </summary>
    private bool _shareInFlight;

    /// <summary>
    /// Raised when the user leaves an own report through the back button or after a successful
    /// delete. It is not raised when a read-only shared view is closed.
    /// </summary>
    public event Action OnBackToListRequested;
    public event Action<ClientBattleReportDetail> OnAttackAgainRequested;
    /// <summary>
    /// Raised with the report id as soon as an own report with a positive id is opened, before the
    /// server confirms the read.
    /// </summary>
    public event Action<int> OnReportMarkedRead;
    public event Action<int, bool> OnReportFavoriteChanged;
    public event Action<int> OnReportDeleted;

    public override void _Ready()
    {
        // Clipping keeps the rebuilt section controls and the inserted rows from drawing outside
        // the panel's rectangle.
        ClipContents = true;

        var vbox = GetNode<VBoxContainer>("VBox");
        var actionRow = GetNode<HBoxContainer>("VBox/ActionRow");
        actionRow.AddThemeConstantOverride("separation", 8);

        _outcomeIconLabel = GetNode<Label>("VBox/TopBar/OutcomeIconLabel");
        _headerLabel = GetNode<Label>("VBox/TopBar/HeaderLabel");
        _timeAgoLabel = GetNode<Label>("VBox/TopBar/TimeAgoLabel");
        _closeBtn = GetNode<Button>("VBox/TopBar/CloseBtn");
        _contentVBox = GetNode<VBoxContainer>("VBox/Scroll/ContentVBox");
        _statusLabel = GetNode<Label>("VBox/StatusLabel");

        _backToListBtn = GetNode<Button>("VBox/ActionRow/BackToListBtn");
        _attackAgainBtn = GetNode<Button>("VBox/ActionRow/AttackAgainBtn");

        // The scene's own buttons get fixed minimum sizes here so they line up in height (34) with
        // the three buttons created in code below.
        _backToListBtn.CustomMinimumSize = new Vector2(96, 34);
        _backToListBtn.Text = "◀ Reports";
        _attackAgainBtn.CustomMinimumSize = new Vector2(140, 34);

        // Create Favorite, Share, Delete buttons
        _favoriteBtn = new Button { Name = "FavoriteBtn", Text = "☆ Favorite" };
        _favoriteBtn.CustomMinimumSize = new Vector2(104, 34);
        _favoriteBtn.TooltipText = "Favorite this battle report so it is protected from Clear All and 30-day auto-cleanup.";
        _favoriteBtn.AddThemeFontSizeOverride("font_size", 12);
        // The lambda awaits the handler so its work after the network reply runs on the button
        // press; the handler itself disables the button while the request is pending.
        _favoriteBtn.Pressed += async () => await HandleToggleFavoritePressedAsync();

        _shareToChatBtn = new Button { Name = "ShareToChatBtn", Text = "💬 Share to Chat" };
        _shareToChatBtn.CustomMinimumSize = new Vector2(126, 34);
        _shareToChatBtn.TooltipText = "Share a read-only summary card of this battle report to World or Alliance chat.";
        _shareToChatBtn.AddThemeFontSizeOverride("font_size", 12);
        // Share and delete each open an inline row under the content, and only one row is shown at
        // a time: pressing Share hides the delete confirmation and toggles the share picker.
        _shareToChatBtn.Pressed += () =>
        {
            if (_deleteConfirmRow != null) _deleteConfirmRow.Visible = false;
            if (_sharePickerRow != null) _sharePickerRow.Visible = !_sharePickerRow.Visible;
        };

        _deleteBtn = new Button { Name = "DeleteBtn", Text = "🗑️ Delete" };
        _deleteBtn.CustomMinimumSize = new Vector2(90, 34);
        _deleteBtn.TooltipText = "Delete this battle report.";
        _deleteBtn.AddThemeFontSizeOverride("font_size", 12);
        // Same pattern mirrored: pressing Delete hides the share picker and toggles the
        // confirmation row, so a second press of Delete closes it again.
        _deleteBtn.Pressed += () =>
        {
            if (_sharePickerRow != null) _sharePickerRow.Visible = false;
            if (_deleteConfirmRow != null) _deleteConfirmRow.Visible = !_deleteConfirmRow.Visible;
        };

        // Insert into ActionRow before _attackAgainBtn
        int insertIndex = _attackAgainBtn.GetIndex();
        // Each new button is added at the end of ActionRow and then moved to a slot just before
        // Attack again, which pushes Attack again one place right each time. Example: with
        // BackToList at 0 and AttackAgain at 1, insertIndex is 1. Favorite goes to 1 (Attack to
        // 2), Share to 2 (Attack to 3), Delete to 3 (Attack to 4). The final order is Back,
        // Favorite, Share, Delete, Attack again.
        actionRow.AddChild(_favoriteBtn);
        actionRow.MoveChild(_favoriteBtn, insertIndex);

        actionRow.AddChild(_shareToChatBtn);
        actionRow.MoveChild(_shareToChatBtn, insertIndex + 1);

        actionRow.AddChild(_deleteBtn);
        actionRow.MoveChild(_deleteBtn, insertIndex + 2);

        // Build Share Picker Row and Delete Confirm Row inside vbox
        BuildSharePickerRow(vbox, actionRow.GetIndex());
        // Both rows are inserted at ActionRow's current index, which moves ActionRow down by one
        // each time, so the index is read again for the second row. Example: ActionRow at 3, the
        // share picker is placed at 3 and ActionRow moves to 4. The delete row is then placed at 4
        // and ActionRow moves to 5. That gives share picker, delete confirmation, action row.
        BuildDeleteConfirmRow(vbox, actionRow.GetIndex());

        // Style header and time label
        _headerLabel.AddThemeFontSizeOverride("font_size", 15);
        _timeAgoLabel.AddThemeFontSizeOverride("font_size", 11);
        _timeAgoLabel.AddThemeColorOverride("font_color", new Color(0.70f, 0.80f, 0.92f));
        // Godot labels ignore the mouse by default, which would stop their tooltips from
        // appearing; Pass lets them receive hover and still hand the event to their parent. The
        // same setting is used on most labels built below.
        _timeAgoLabel.MouseFilter = Control.MouseFilterEnum.Pass;

        _closeBtn.TooltipText = "Close this battle report.";
        _backToListBtn.TooltipText = "Return to the Battle Reports list.";
        _attackAgainBtn.TooltipText = "Attack again: Reuse the same Starwarden preset and troop setup on this camp if it still exists.";

        // Close only hides the panel and raises no event, unlike the back button, so the list is
        // not reopened.
        _closeBtn.Pressed += () => Visible = false;
        // A shared view has no list to return to (the back button reads "Close" then), so the
        // event is raised only for own reports or when nothing has been opened yet.
        _backToListBtn.Pressed += () =>
        {
            Visible = false;
            if (_currentDetail == null || !_currentDetail.IsReadOnlySharedView)
            {
                OnBackToListRequested?.Invoke();
            }
        };
        // Attack again is wired last, after its tooltip is set; RenderDetail later replaces that
        // text and tooltip per report.
        _attackAgainBtn.Pressed += HandleAttackAgainPressed;
    }

    /// <summary>
    /// Builds the hidden channel picker: a label, World and Alliance buttons and Cancel, centred in
    /// one row. insertIndex is the VBox slot it takes, which puts it directly above the action row.
    /// </summary>
    private void BuildSharePickerRow(VBoxContainer vbox, int insertIndex)
    {
        _sharePickerRow = new HBoxContainer { Name = "SharePickerRow", Visible = false, Alignment = BoxContainer.AlignmentMode.Center };
        _sharePickerRow.AddThemeConstantOverride("separation", 8);

        var lbl = new Label { Text = "Share report to:", VerticalAlignment = VerticalAlignment.Center };
        lbl.AddThemeFontSizeOverride("font_size", 12);
        lbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.92f, 1.0f));
        _sharePickerRow.AddChild(lbl);

        _shareWorldBtn = new Button { Text = "🌍 World" };
        _shareWorldBtn.CustomMinimumSize = new Vector2(105, 30);
        _shareWorldBtn.TooltipText = "Post this battle report to World Chat.";
        _shareWorldBtn.AddThemeFontSizeOverride("font_size", 12);
        // The channel is passed as the literal string "World" or "Alliance";
        // HandleShareToChannelAsync sends it to the server unchanged and shows it in the status
        // text.
        _shareWorldBtn.Pressed += async () => await HandleShareToChannelAsync("World");
        _sharePickerRow.AddChild(_shareWorldBtn);

        _shareAllianceBtn = new Button { Text = "🚩 Alliance" };
        _shareAllianceBtn.CustomMinimumSize = new Vector2(110, 30);
        _shareAllianceBtn.TooltipText = "Post this battle report to Alliance Chat.";
        _shareAllianceBtn.AddThemeFontSizeOverride("font_size", 12);
        _shareAllianceBtn.Pressed += async () => await HandleShareToChannelAsync("Alliance");
        _sharePickerRow.AddChild(_shareAllianceBtn);

        _shareCancelBtn = new Button { Text = "Cancel" };
        _shareCancelBtn.CustomMinimumSize = new Vector2(70, 30);
        _shareCancelBtn.AddThemeFontSizeOverride("font_size", 11);
        // Cancel only hides the row; no request is made and _currentDetail is not touched.
        _shareCancelBtn.Pressed += () => _sharePickerRow.Visible = false;
        _sharePickerRow.AddChild(_shareCancelBtn);

        vbox.AddChild(_sharePickerRow);
        vbox.MoveChild(_sharePickerRow, insertIndex);
    }

    /// <summary>
    /// Builds the hidden delete confirmation row in the same layout as the share picker. Only its
    /// Confirm button reaches the server; pressing the action row's Delete button only shows this
    /// row.
    /// </summary>
    private void BuildDeleteConfirmRow(VBoxContainer vbox, int insertIndex)
    {
        _deleteConfirmRow = new HBoxContainer { Name = "DeleteConfirmRow", Visible = false, Alignment = BoxContainer.AlignmentMode.Center };
        _deleteConfirmRow.AddThemeConstantOverride("separation", 8);

        var lbl = new Label { Text = "Delete this battle report?", VerticalAlignment = VerticalAlignment.Center };
        lbl.AddThemeFontSizeOverride("font_size", 12);
        lbl.AddThemeColorOverride("font_color", new Color(1f, 0.78f, 0.55f));
        _deleteConfirmRow.AddChild(lbl);

        _deleteConfirmYesBtn = new Button { Text = "🗑️ Confirm Delete" };
        _deleteConfirmYesBtn.CustomMinimumSize = new Vector2(130, 30);
        _deleteConfirmYesBtn.AddThemeFontSizeOverride("font_size", 11);
        _deleteConfirmYesBtn.AddThemeColorOverride("font_color", new Color(1.0f, 0.45f, 0.45f));
        // The confirm press starts the server delete; HandleConfirmDeleteAsync hides this row
        // first so it cannot be pressed twice while waiting.
        _deleteConfirmYesBtn.Pressed += async () => await HandleConfirmDeleteAsync();
        _deleteConfirmRow.AddChild(_deleteConfirmYesBtn);

        _deleteConfirmNoBtn = new Button { Text = "Cancel" };
        _deleteConfirmNoBtn.CustomMinimumSize = new Vector2(70, 30);
        _deleteConfirmNoBtn.AddThemeFontSizeOverride("font_size", 11);
        _deleteConfirmNoBtn.Pressed += () => _deleteConfirmRow.Visible = false;
        _deleteConfirmRow.AddChild(_deleteConfirmNoBtn);

        vbox.AddChild(_deleteConfirmRow);
        vbox.MoveChild(_deleteConfirmRow, insertIndex);
    }

    /// <summary>
    /// Opens an own report from a list summary. The panel is shown with a loading status right
    /// away, the full detail is fetched when possible, and the result is always treated as an
    /// editable own report. Being async void, callers cannot await it; control returns to them at
    /// the first await.
    /// </summary>
    public async void OpenReport(ClientBattleReportSummary summary)
    {
        Visible = true;
        if (_sharePickerRow != null) _sharePickerRow.Visible = false;
        if (_deleteConfirmRow != null) _deleteConfirmRow.Visible = false;

        _statusLabel.Text = "Loading battle report details...";
        _statusLabel.Modulate = new Color(0.75f, 0.85f, 0.95f);

        // If the summary object is already a full detail, it serves as the starting value;
        // otherwise this is null until the fetch or the fallback below fills it.
        ClientBattleReportDetail detail = summary as ClientBattleReportDetail;
        // A fetch is made only when a network client exists and the id is positive; otherwise the
        // summary, or the fallback built from it, is shown as is.
        if (NetworkClient.Instance != null && summary.Id > 0)
        {
            var freshDetail = await NetworkClient.Instance.GetBattleReportDetailAsync(summary.Id);
            if (freshDetail != null)
            {
                // Preserve favorite status from summary
                freshDetail.IsFavorite = summary.IsFavorite || freshDetail.IsFavorite;
                // The OR keeps a report starred when either side says it is a favorite. Example:
                // summary true and server false gives true; both false stays false.
                detail = freshDetail;
            }
        }

        // Reached when the summary was not a detail and no fetched detail replaced it. The copy
        // marks the report read and leaves heroes, troops, tips and power at their defaults. The
        // section builders below handle those empty cases with their own fallback text, and a null
        // reward list becomes an empty one.
        if (detail == null)
        {
            // Fallback: Use summary fields as basic detail
            detail = new ClientBattleReportDetail
            {
                Id = summary.Id,
                ReportGuid = summary.ReportGuid,
                CampId = summary.CampId,
                CampTypeId = summary.CampTypeId,
                CampDisplayName = summary.CampDisplayName,
                Level = summary.Level,
                Victory = summary.Victory,
                FirstClear = summary.FirstClear,
                IsRead = true,
                IsFavorite = summary.IsFavorite,
                ShareToken = summary.ShareToken,
                RewardsCredited = summary.RewardsCredited,
                PlayerTroopsLost = summary.PlayerTroopsLost,
                EnemyTroopsDefeated = summary.EnemyTroopsDefeated,
                ExpGained = summary.ExpGained,
                CreatedUtc = summary.CreatedUtc,
                Rewards = summary.Rewards ?? new List<ClientRewardEntry>()
            };
        }

        // Cleared on every path, including a reused detail object, so the action buttons and read
        // marking apply to own reports.
        detail.IsReadOnlySharedView = false;
        await OpenDetailDirectAsync(detail);
    }

    /// <summary>
    /// Opens another player's shared report by its token as a read-only view. A blank token or a
    /// missing network client returns at once without showing the panel.
    /// </summary>
    public async void OpenSharedReportByToken(string shareToken)
    {
        if (string.IsNullOrWhiteSpace(shareToken) || NetworkClient.Instance == null) return;

        Visible = true;
        if (_sharePickerRow != null) _sharePickerRow.Visible = false;
        if (_deleteConfirmRow != null) _deleteConfirmRow.Visible = false;

        _statusLabel.Text = "Loading shared battle report...";
        _statusLabel.Modulate = new Color(0.75f, 0.85f, 0.95f);

        // On failure the status shows an error and returns early, so _currentDetail and the
        // rendered sections stay as they were from any earlier report.
        var detail = await NetworkClient.Instance.GetSharedBattleReportByTokenAsync(shareToken);
        if (detail == null)
        {
            _statusLabel.Text = "Shared battle report could not be found.";
            _statusLabel.Modulate = Godot.Colors.Salmon;
            return;
        }

        // Set after the fetch so RenderDetail hides favorite, share and delete, and all action
        // handlers refuse to act on this report.
        detail.IsReadOnlySharedView = true;
        await OpenDetailDirectAsync(detail);
    }

    /// <summary>
    /// Stores the detail as current, closes both inline rows, sets the status line and rebuilds all
    /// content. It can be called directly with an already loaded detail. All its work is
    /// synchronous, and the returned task is already complete.
    /// </summary>
    public async System.Threading.Tasks.Task OpenDetailDirectAsync(ClientBattleReportDetail detail)
    {
        _currentDetail = detail;
        Visible = true;
        if (_sharePickerRow != null) _sharePickerRow.Visible = false;
        if (_deleteConfirmRow != null) _deleteConfirmRow.Visible = false;

        if (detail.IsReadOnlySharedView)
        {
            // "Lord" is used when no sharer name came with the report, so the status line never
            // reads "Shared by" with nothing after it.
            string sharerLabel = !string.IsNullOrWhiteSpace(detail.SharerName) ? detail.SharerName : "Lord";
            _statusLabel.Text = $"👁️ Read-Only Shared Report · Shared by {sharerLabel}";
            _statusLabel.Modulate = new Color(0.65f, 0.88f, 1.0f);
        }
        else
        {
            _statusLabel.Text = "";
            // A report with an id of zero or less, such as a fallback built from an unsaved
            // summary, is neither marked read nor announced.
            if (detail.Id > 0 && NetworkClient.Instance != null)
            {
                // The report is marked read locally and the event is raised at once, before the
                // server call: a fast answer sets the server's counts, which listeners must not
                // count down again. The call is not awaited, so listeners update even if that
                // request later fails.
                detail.IsRead = true;
                OnReportMarkedRead?.Invoke(detail.Id);
                _ = NetworkClient.Instance.MarkBattleReportReadAsync(detail.Id);
            }
        }

        // Rendering happens after the status text is set, so the read-only banner or the cleared
        // status shows together with the new content.
        RenderDetail(detail);
        await System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Shows a filled gold star when the current report is a favorite and an outline star in pale
    /// blue when not. It does nothing until both the button and a current report exist.
    /// </summary>
    private void UpdateFavoriteButtonVisual()
    {
        if (_favoriteBtn == null || _currentDetail == null) return;
        bool isFav = _currentDetail.IsFavorite;
        _favoriteBtn.Text = isFav ? "★ Favorited" : "☆ Favorite";
        _favoriteBtn.AddThemeColorOverride("font_color", isFav ? new Color(1.0f, 0.86f, 0.25f) : new Color(0.85f, 0.90f, 0.98f));
    }

    /// <summary>
    /// Flips the current report's favorite flag on the server. It does nothing for shared views,
    /// reports with an id of zero or less, or when no network client exists.
    /// </summary>
    private async System.Threading.Tasks.Task HandleToggleFavoritePressedAsync()
    {
        if (_currentDetail == null || _currentDetail.IsReadOnlySharedView || _currentDetail.Id <= 0 || NetworkClient.Instance == null) return;

        // Disabled during the request so repeated presses cannot send several opposite toggles
        // before the first answer arrives.
        _favoriteBtn.Disabled = true;
        bool desiredState = !_currentDetail.IsFavorite;

        // The desired state is the opposite of the local flag, and each press sends a new Guid
        // with the request. The state applied afterwards is the one the server returns, not the
        // one requested.
        var (ok, isFavorite) = await NetworkClient.Instance.ToggleBattleReportFavoriteAsync(_currentDetail.Id, desiredState, Guid.NewGuid());
        _favoriteBtn.Disabled = false;

        // On failure nothing changes: no status text, no event, and the button keeps its old look.
        if (ok)
        {
            _currentDetail.IsFavorite = isFavorite;
            UpdateFavoriteButtonVisual();
            OnReportFavoriteChanged?.Invoke(_currentDetail.Id, isFavorite);
            _statusLabel.Text = isFavorite ? "⭐ Added to Favorites!" : "Removed from Favorites.";
            _statusLabel.Modulate = new Color(1.0f, 0.88f, 0.40f);
        }
    }

    /// <summary>
    /// Deletes the current own report after the inline confirmation. Read-only views, reports with
    /// an id of zero or less, and a missing network client are ignored.
    /// </summary>
    private async System.Threading.Tasks.Task HandleConfirmDeleteAsync()
    {
        if (_currentDetail == null || _currentDetail.IsReadOnlySharedView || _currentDetail.Id <= 0 || NetworkClient.Instance == null) return;

        // The confirmation row is hidden and Delete disabled before the await, so the same report
        // cannot be deleted twice from this panel while the request is pending.
        if (_deleteConfirmRow != null) _deleteConfirmRow.Visible = false;
        _deleteBtn.Disabled = true;

        // The id is copied before awaiting so the deleted event names the report the request was
        // sent for, even if another report is opened meanwhile.
        int reportId = _currentDetail.Id;
        bool ok = await NetworkClient.Instance.DeleteBattleReportAsync(reportId, Guid.NewGuid());
        _deleteBtn.Disabled = false;

        // On success the list is told twice, in order: first which report to remove, then to show
        // the list again, because the panel closes itself.
        if (ok)
        {
            OnReportDeleted?.Invoke(reportId);
            Visible = false;
            OnBackToListRequested?.Invoke();
        }
        else
        {
            // On failure the panel stays open on the same report with an error in the status line.
            _statusLabel.Text = "Failed to delete battle report.";
            _statusLabel.Modulate = Godot.Colors.Salmon;
        }
    }

    /// <summary>
    /// Posts the current own report to the given chat channel. It shows progress, then the server's
    /// message in green on success or salmon on failure.
    /// </summary>
    private async System.Threading.Tasks.Task HandleShareToChannelAsync(string channel)
    {
        // _shareInFlight is checked before any other guard so a second press during a pending
        // share is dropped silently without touching the status line.
        if (_shareInFlight || _currentDetail == null || _currentDetail.IsReadOnlySharedView || _currentDetail.Id <= 0 || NetworkClient.Instance == null) return;

        // The flag, the hidden picker and the disabled Share button together stop any second share
        // from starting until the reply arrives.
        _shareInFlight = true;
        if (_sharePickerRow != null) _sharePickerRow.Visible = false;
        _shareToChatBtn.Disabled = true;

        _statusLabel.Text = $"Sharing report to {channel} chat...";
        _statusLabel.Modulate = Godot.Colors.Yellow;

        // Each share gets a new Guid. The reply gives a success flag, a message that is shown in
        // either case, and the share token created for the report.
        var (ok, message, shareToken) = await NetworkClient.Instance.ShareBattleReportToChatAsync(_currentDetail.Id, channel, Guid.NewGuid());
        _shareInFlight = false;
        _shareToChatBtn.Disabled = false;

        // A token is stored only on success and only when non-empty, so a failed or token-less
        // reply never clears a token the report already had.
        if (ok && !string.IsNullOrEmpty(shareToken))
        {
            _currentDetail.ShareToken = shareToken;
        }

        _statusLabel.Text = message;
        _statusLabel.Modulate = ok ? new Color(0.55f, 0.98f, 0.65f) : Godot.Colors.Salmon;
    }

    /// <summary>
    /// Rebuilds the whole view for one detail: header, time label, six content sections in fixed
    /// order, and which action buttons are shown and how they are labeled.
    /// </summary>
    private void RenderDetail(ClientBattleReportDetail d)
    {
        // QueueFree removes the old sections at the end of the frame, so they are gone before the
        // new ones below are drawn.
        foreach (var child in _contentVBox.GetChildren())
        {
            child.QueueFree();
        }

        // Server time is preferred so "minutes ago" matches the server clock that stamped
        // CreatedUtc; local UTC is used only when no network client exists.
        DateTime nowUtc = NetworkClient.Instance != null ? NetworkClient.Instance.GetServerNowUtc() : DateTime.UtcNow;
        string timeLabel = NetworkClient.FormatMinutesAgo(d.CreatedUtc, nowUtc);

        // Pending (an Unknown outcome) counts only when Victory is false. A true Victory flag always wins over the
        // outcome field.
        bool isPending = d.Outcome == BattleOutcome.Unknown && !d.Victory;
        // Three states drive the icon, tooltip, header prefix and colour: trophy and green for
        // victory, crossed swords and pale blue for pending, skull and red for defeat.
        _outcomeIconLabel.Text = d.Victory ? "🏆" : (isPending ? "⚔️" : "💀");
        _outcomeIconLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        _outcomeIconLabel.TooltipText = d.Victory ? "Victory" : (isPending ? "Battle Complete" : "Defeat");

        string prefix = d.Victory ? "Victory over" : (isPending ? "Battle Report:" : "Defeat at");
        // The shared form uses the short "Lv." so the sharer's name fits in brackets. It is used
        // only when a sharer name exists; otherwise the plain "Level" form is used even in a
        // shared view.
        _headerLabel.Text = d.IsReadOnlySharedView && !string.IsNullOrWhiteSpace(d.SharerName)
            ? $"{prefix} Lv.{d.Level} {d.CampDisplayName} ({d.SharerName})"
            : $"{prefix} Level {d.Level} {d.CampDisplayName}";
        _headerLabel.AddThemeColorOverride("font_color", d.Victory ? new Color(0.45f, 0.98f, 0.55f) : (isPending ? new Color(0.85f, 0.90f, 1.0f) : new Color(1.0f, 0.50f, 0.50f)));
        _headerLabel.MouseFilter = Control.MouseFilterEnum.Pass;
        string outcomeText = d.Victory ? "Victory" : (isPending ? "Resolved" : "Defeat");
        _headerLabel.TooltipText = $"Outcome: {outcomeText} against {d.CampDisplayName} (Level {d.Level}).";

        _timeAgoLabel.Text = timeLabel;
        _timeAgoLabel.TooltipText = $"Battle timestamp: {d.CreatedUtc:yyyy-MM-dd HH:mm:ss} UTC ({timeLabel}).";

        _contentVBox.AddChild(BuildPowerComparisonSection(d));
        _contentVBox.AddChild(BuildVoidAuraSection(d));
        _contentVBox.AddChild(BuildHeroCardsSection(d));
        _contentVBox.AddChild(BuildTroopTableSection(d));
        _contentVBox.AddChild(BuildRewardsSection(d));
        _contentVBox.AddChild(BuildTipsSection(d));

        // Favorite, share and delete need a stored own report: a shared view or an id of zero or
        // less hides all three. Attack again depends only on the view not being shared, so it
        // stays visible for id 0.
        bool showActions = !d.IsReadOnlySharedView && d.Id > 0;
        _favoriteBtn.Visible = showActions;
        _shareToChatBtn.Visible = showActions;
        _deleteBtn.Visible = showActions;
        _attackAgainBtn.Visible = !d.IsReadOnlySharedView;
        _backToListBtn.Text = d.IsReadOnlySharedView ? "✕ Close" : "◀ Reports";

        if (showActions)
        {
            UpdateFavoriteButtonVisual();
        }

        // The attack button is re-enabled on every render and its text chosen from a camp lookup
        // done now; HandleAttackAgainPressed checks again when pressed.
        if (!d.IsReadOnlySharedView)
        {
            bool campExists = CheckIfTargetCampExists(d);
            _attackAgainBtn.Disabled = false;
            _attackAgainBtn.Text = campExists ? "⚔️ Attack again" : "⚔️ Attack again (Find)";
            _attackAgainBtn.TooltipText = campExists ? $"Reuse your Starwarden preset and troop setup to attack Level {d.Level} {d.CampDisplayName}." : "Reuse your Starwarden preset and troop setup on an active " + d.CampDisplayName + " on the World Map.";
        }
    }

    private Control BuildPowerComparisonSection(ClientBattleReportDetail d)
    {
        // Both powers are raised to at least 1, so the total is at least 2 and the division below
        // never divides by zero, even when either power is zero or negative.
        double playerPower = Math.Max(1.0, d.PlayerPower);
        double enemyPower = Math.Max(1.0, d.EnemyPower);
        double totalPower = playerPower + enemyPower;
        // The share is clamped to 5–95 so both bar colours always show. Example: player 900 and
        // enemy 100 give 90%. Player 0 and enemy 1000 give 1/1001 ≈ 0.1%, shown as 5%, and the
        // enemy label then shows 95%.
        double playerPercent = Math.Clamp((playerPower / totalPower) * 100.0, 5.0, 95.0);

        var container = CreateSectionPanel(new Color(0.12f, 0.16f, 0.22f, 0.96f), "Your army vs enemy remaining strength: Compares your march's total combat power (blue) against the defending camp's power (red).");
        var vbox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 4);
        container.AddChild(vbox);

        var titleLbl = new Label 
        { 
            Text = "⚖️ Your army vs enemy remaining strength",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Blue bar represents your army's share of total combat strength; red represents the enemy camp's share."
        };
        titleLbl.AddThemeFontSizeOverride("font_size", 12);
        titleLbl.AddThemeColorOverride("font_color", new Color(0.92f, 0.95f, 1.0f));
        vbox.AddChild(titleLbl);

        var labelsRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        var playerLbl = new Label 
        { 
            Text = $"⚔️ Your March Power: {d.PlayerPower:N0} ({playerPercent:0}%)",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Your March Power: Combined strength of your assigned Starwardens and dispatched troops."
        };
        playerLbl.AddThemeFontSizeOverride("font_size", 12);
        playerLbl.AddThemeColorOverride("font_color", new Color(0.45f, 0.85f, 1.0f));
        labelsRow.AddChild(playerLbl);

        // The enemy percentage is derived as 100 minus the clamped player share, so the two labels
        // always add up to 100 while the numbers beside them are the raw powers.
        var enemyLbl = new Label 
        { 
            Text = $"👹 Enemy Camp Power: {d.EnemyPower:N0} ({100.0 - playerPercent:0}%)",
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = $"Enemy Camp Power: Total combat strength of Level {d.Level} {d.CampDisplayName} (Recommended: {d.RecommendedPower:N0})."
        };
        enemyLbl.AddThemeFontSizeOverride("font_size", 12);
        enemyLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.68f, 0.45f));
        labelsRow.AddChild(enemyLbl);
        vbox.AddChild(labelsRow);

        var bar = new ProgressBar
        {
            MinValue = 0,
            MaxValue = 100,
            Value = playerPercent,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 16),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = $"Your army vs enemy remaining strength: Your March ({d.PlayerPower:N0}) vs Camp Defenders ({d.EnemyPower:N0}).",
        };

        // The red background stands for the enemy's share, and the blue fill drawn over it from
        // the left stands for the player's.
        var bg = new StyleBoxFlat { BgColor = new Color(0.65f, 0.22f, 0.22f, 0.95f), CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4 };
        // Only the fill's left corners are rounded so its right edge meets the red background
        // squarely at the split point.
        var fg = new StyleBoxFlat { BgColor = new Color(0.22f, 0.68f, 0.95f, 0.98f), CornerRadiusTopLeft = 4, CornerRadiusBottomLeft = 4 };
        bar.AddThemeStyleboxOverride("background", bg);
        bar.AddThemeStyleboxOverride("fill", fg);
        vbox.AddChild(bar);

        return container;
    }

    private Control BuildVoidAuraSection(ClientBattleReportDetail d)
    {
        bool hasAura = d.VoidAuraLevel > 0;
        // A note sent with the report always takes priority. Without one, an aura level above zero
        // gives the tier penalty text and zero or less gives the no-aura text.
        string auraMsg = !string.IsNullOrWhiteSpace(d.VoidAuraNote) ? d.VoidAuraNote : (hasAura 
            ? $"🌀 Void Aura Tier {d.VoidAuraLevel}: Starwardens with Voidbane Rating below {d.VoidAuraLevel} suffer -15% damage dealt and +10% damage taken per missing point."
            : "✨ No Void Aura: This camp has no Black Star corruption penalty.");

        // The section background is purple when the camp has an aura and blue-green when it does
        // not; the aura label's colour follows the same test.
        var container = CreateSectionPanel(hasAura ? new Color(0.20f, 0.12f, 0.30f, 0.96f) : new Color(0.12f, 0.18f, 0.22f, 0.92f), "Void Aura: Higher-tier camps radiate Black Star corruption that weakens Starwardens whose Voidbane Rating is below the camp's Void Aura tier.");
        var lbl = new Label 
        { 
            Text = auraMsg,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Voidbane Rating protects Starwardens from Void Aura stat reductions."
        };
        lbl.AddThemeFontSizeOverride("font_size", 11);
        lbl.AddThemeColorOverride("font_color", hasAura ? new Color(0.9f, 0.76f, 1.0f) : new Color(0.78f, 0.9f, 0.85f));
        container.AddChild(lbl);
        return container;
    }

    /// <summary>
    /// Returns a plain VBox with a title rather than a styled section panel. It holds the hero
    /// cards in a two-column grid, or one explanatory label when the report lists no heroes.
    /// </summary>
    private Control BuildHeroCardsSection(ClientBattleReportDetail d)
    {
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 6);

        var title = new Label 
        { 
            Text = "⭐ Starwarden Performance",
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Combat statistics and EXP earned by each Starwarden assigned to this march."
        };
        title.AddThemeFontSizeOverride("font_size", 13);
        title.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.45f));
        vbox.AddChild(title);

        // A null or empty hero list returns early with the advice label, so no empty grid is
        // added.
        if (d.Heroes == null || d.Heroes.Count == 0)
        {
            var noHeroLbl = new Label 
            { 
                Text = "No Starwardens were assigned to this march. Assign up to 4 Starwardens next time to deal skill damage and earn Hero EXP!",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = Control.MouseFilterEnum.Pass,
                TooltipText = "Assign Starwardens in the march picker before attacking."
            };
            noHeroLbl.AddThemeFontSizeOverride("font_size", 11);
            noHeroLbl.AddThemeColorOverride("font_color", new Color(0.75f, 0.80f, 0.88f));
            vbox.AddChild(noHeroLbl);
            return vbox;
        }

        // With two columns, cards fill left then right, row by row; an odd number of heroes leaves
        // the last row with one card.
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 8);

        foreach (var hero in d.Heroes)
        {
            grid.AddChild(BuildSingleHeroCard(hero, d.VoidAuraLevel));
        }
        vbox.AddChild(grid);
        return vbox;
    }

    /// <summary>
    /// Builds one hero card: portrait and name with level and stars, EXP and level-up badges, an
    /// optional Void Aura warning, and a two-by-two stat grid. campAuraLevel is used only in the
    /// warning tooltip.
    /// </summary>
    private Control BuildSingleHeroCard(ClientHeroReportEntry h, int campAuraLevel)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(270, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = $"{h.DisplayName} (Level {h.Level}, {h.Stars}★, Voidbane {h.VoidbaneRating})" };
        // The border is purple for a hero weakened by the aura and blue otherwise; the left border
        // is twice as wide as the other edges.
        var sb = new StyleBoxFlat
        {
            BgColor = new Color(0.13f, 0.17f, 0.24f, 0.98f),
            BorderColor = h.WeakenedByVoidAura ? new Color(0.85f, 0.45f, 0.95f, 0.90f) : new Color(0.35f, 0.55f, 0.78f, 0.90f),
            BorderWidthLeft = 2,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6,
            ContentMarginLeft = 8,
            ContentMarginRight = 8,
            ContentMarginTop = 6,
            ContentMarginBottom = 6
        };
        panel.AddThemeStyleboxOverride("panel", sb);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 4);
        panel.AddChild(vbox);

        // Row 1: Portrait & Name & Level & Stars
        var headerRow = new HBoxContainer();
        headerRow.AddThemeConstantOverride("separation", 8);

        // The definition id is preferred; the display name stands in when it is blank, for both
        // the definition lookup and the portrait.
        string resolveId = !string.IsNullOrWhiteSpace(h.HeroDefId) ? h.HeroDefId : h.DisplayName;
        // The lookup goes through NormalizeHeroId, while the portrait call below receives
        // resolveId as it stands.
        HeroDefinition hDef = HeroDefinitionLoader.GetHero(StarwardenArtLoader.NormalizeHeroId(resolveId));
        // The name's first character, upper-cased, is appended to the shield in the text passed to
        // the portrait call; a star is used when the name is empty.
        string initial = !string.IsNullOrEmpty(h.DisplayName) ? h.DisplayName.Substring(0, 1).ToUpperInvariant() : "★";

        // Framed hero portrait
        var portraitCtrl = StarwardenArtLoader.CreateFramedPortrait(
            resolveId,
            StarwardenArtType.Icon,
            new Vector2(38, 38),
            hDef?.Rarity ?? HeroRarity.Iron,
            hDef?.Class ?? HeroClass.Vanguard,
            false,
            "🛡️" + initial,
            $"{h.DisplayName} Portrait (Voidbane Rating: {h.VoidbaneRating})",
            1,
            4
        );
        // When no definition was found, the portrait is framed with Iron rarity and Vanguard
        // class.
        headerRow.AddChild(portraitCtrl);

        var nameVBox = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        nameVBox.AddThemeConstantOverride("separation", 1);

        var nameLbl = new Label 
        { 
            Text = $"{h.DisplayName} (Lv.{h.Level} · {h.Stars}★)",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = $"{h.DisplayName}: Level {h.Level}, {h.Stars} Stars, Voidbane Rating {h.VoidbaneRating}."
        };
        nameLbl.AddThemeFontSizeOverride("font_size", 12);
        nameLbl.AddThemeColorOverride("font_color", Godot.Colors.White);
        nameVBox.AddChild(nameLbl);

        // Row 1.5: EXP and Level Up badges
        var expRow = new HBoxContainer();
        expRow.AddThemeConstantOverride("separation", 6);

        // The number shown is the same either way; only the tooltip changes for a hero who fell,
        // to say the EXP was halved.
        var expLbl = new Label 
        { 
            Text = $"⭐ +{h.ExpGained:N0} EXP",
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = h.Fell ? $"Starwarden EXP Gained: +{h.ExpGained:N0} (reduced to 50% because {h.DisplayName} fell in battle)." : $"Starwarden EXP Gained: +{h.ExpGained:N0} from this battle."
        };
        expLbl.AddThemeFontSizeOverride("font_size", 10);
        expLbl.AddThemeColorOverride("font_color", new Color(0.55f, 0.92f, 1.0f));
        expRow.AddChild(expLbl);

        // The level-up badge is added to the EXP row only when the report flags it, so most cards
        // show EXP alone.
        if (h.LeveledUp)
        {
            var lvlUpLbl = new Label
            {
                Text = "🔼 LEVEL UP!",
                MouseFilter = Control.MouseFilterEnum.Pass,
                TooltipText = $"{h.DisplayName} gained enough EXP to level up!"
            };
            lvlUpLbl.AddThemeFontSizeOverride("font_size", 10);
            lvlUpLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.90f, 0.25f));
            expRow.AddChild(lvlUpLbl);
        }
        nameVBox.AddChild(expRow);

        headerRow.AddChild(nameVBox);
        vbox.AddChild(headerRow);

        // Row 2: Void Aura Weakened Indicator
        if (h.WeakenedByVoidAura)
        {
            // This warning row sits between the header and the stats and appears only for weakened
            // heroes, matching the purple border set above.
            var vaWeakLbl = new Label
            {
                Text = "⚠️ Weakened by Void Aura",
                MouseFilter = Control.MouseFilterEnum.Pass,
                TooltipText = $"{h.DisplayName} has Voidbane Rating {h.VoidbaneRating} (Camp Aura Tier {campAuraLevel}), reducing damage dealt by 15% and increasing damage taken by 10% per missing point."
            };
            vaWeakLbl.AddThemeFontSizeOverride("font_size", 10);
            vaWeakLbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.62f, 0.95f));
            vbox.AddChild(vaWeakLbl);
        }

        // Row 3: Individual Stat contributions
        var statsGrid = new GridContainer { Columns = 2 };
        statsGrid.AddThemeConstantOverride("h_separation", 8);
        statsGrid.AddThemeConstantOverride("v_separation", 2);

        // The four stats fill the two-column grid in order: damage and healing on the first row,
        // damage taken and casts on the second.
        statsGrid.AddChild(CreateStatMiniLabel($"⚔️ Dmg: {h.DamageDealt:N0}", new Color(1.0f, 0.78f, 0.60f), $"Damage Dealt: {h.DisplayName} dealt {h.DamageDealt:N0} total damage to enemy forces."));
        statsGrid.AddChild(CreateStatMiniLabel($"💚 Heal: {h.HealingDone:N0}", new Color(0.55f, 0.95f, 0.65f), $"Healing Done: {h.DisplayName} restored {h.HealingDone:N0} health/units during combat."));
        statsGrid.AddChild(CreateStatMiniLabel($"🛡️ Taken: {h.DamageTaken:N0}", new Color(0.85f, 0.82f, 0.95f), $"Damage Taken: {h.DisplayName} absorbed {h.DamageTaken:N0} enemy damage."));
        statsGrid.AddChild(CreateStatMiniLabel($"✨ Casts: {h.SkillCasts}", new Color(0.65f, 0.88f, 1.0f), $"Skill Casts: {h.DisplayName} triggered active/rage skills {h.SkillCasts} times."));

        vbox.AddChild(statsGrid);

        return panel;
    }

    /// <summary>
    /// Builds one small coloured stat label; the fixed 118 width keeps the two stat columns the
    /// same width on every card.
    /// </summary>
    private static Label CreateStatMiniLabel(string text, Color color, string tooltip)
    {
        var lbl = new Label { Text = text, CustomMinimumSize = new Vector2(118, 16), MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = tooltip };
        lbl.AddThemeFontSizeOverride("font_size", 10);
        lbl.AddThemeColorOverride("font_color", color);
        return lbl;
    }

    /// <summary>
    /// Builds a five-column casualty table with sent, dead, wounded and survived counts for each
    /// troop type, or one summary row when the report has no troop breakdown.
    /// </summary>
    private Control BuildTroopTableSection(ClientBattleReportDetail d)
    {
        var container = CreateSectionPanel(new Color(0.11f, 0.15f, 0.21f, 0.96f), "Troop Casualties Breakdown: Shows how many units of each troop type were sent, killed, wounded (sent to Infirmary), and survived.");
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 4);
        container.AddChild(vbox);

        var lbl = new Label 
        { 
            Text = "🛡️ Army & Troop Summary",
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Detailed breakdown of troop casualties by unit type."
        };
        lbl.AddThemeFontSizeOverride("font_size", 13);
        lbl.AddThemeColorOverride("font_color", new Color(0.85f, 0.92f, 1.0f));
        vbox.AddChild(lbl);

        // GridContainer fills cells left to right, so the header and every data row must add
        // exactly five cells in column order; one more or fewer would shift every later cell.
        var grid = new GridContainer { Columns = 5 };
        grid.AddThemeConstantOverride("h_separation", 10);
        grid.AddThemeConstantOverride("v_separation", 4);

        grid.AddChild(CreateTableHeader("Troop Type", 150f, "Readable troop type dispatched in your march."));
        grid.AddChild(CreateTableHeader("Sent", 80f, "Total units of this troop type sent into battle."));
        grid.AddChild(CreateTableHeader("Dead", 80f, "Units permanently lost in combat."));
        grid.AddChild(CreateTableHeader("Wounded", 85f, "Wounded units sent to your city Infirmary for recovery."));
        grid.AddChild(CreateTableHeader("Survived", 85f, "Unharmed units returning to your city."));

        // A null or empty troop list falls through to the single "Mixed Forces" row below.
        if (d.Troops != null && d.Troops.Count > 0)
        {
            foreach (var troop in d.Troops)
            {
                // A blank display name falls back to the shared constant lookup by troop type.
                string name = !string.IsNullOrEmpty(troop.DisplayName) ? troop.DisplayName : GameConstants.GetTroopDisplayName(troop.TroopType);
                grid.AddChild(CreateTableCell(name, 150f, Godot.Colors.White, name + " unit breakdown."));
                grid.AddChild(CreateTableCell($"{troop.Sent:N0}", 80f, new Color(0.85f, 0.90f, 0.98f), $"{troop.Sent:N0} {name} sent."));
                grid.AddChild(CreateTableCell($"{troop.Dead:N0}", 80f, new Color(1.0f, 0.52f, 0.52f), $"{troop.Dead:N0} {name} permanently lost."));
                grid.AddChild(CreateTableCell($"{troop.Wounded:N0}", 85f, new Color(1.0f, 0.82f, 0.42f), $"{troop.Wounded:N0} {name} wounded and sent to Infirmary."));
                grid.AddChild(CreateTableCell($"{troop.Survived:N0}", 85f, new Color(0.45f, 0.95f, 0.58f), $"{troop.Survived:N0} {name} survived intact."));
            }
        }
        else
        {
            // Only the total loss count is known here, so it goes in the Dead column; Wounded
            // shows a literal 0, and Sent and Survived show dashes.
            grid.AddChild(CreateTableCell("Mixed Forces", 150f, Godot.Colors.White, "Combined march forces."));
            grid.AddChild(CreateTableCell("-", 80f, Godot.Colors.LightGray, "Total sent."));
            grid.AddChild(CreateTableCell($"{d.PlayerTroopsLost:N0}", 80f, new Color(1.0f, 0.52f, 0.52f), "Total troop casualties."));
            grid.AddChild(CreateTableCell($"0", 85f, new Color(1.0f, 0.82f, 0.42f), "Wounded troops."));
            grid.AddChild(CreateTableCell("-", 85f, new Color(0.45f, 0.95f, 0.58f), "Surviving troops."));
        }

        vbox.AddChild(grid);
        return container;
    }

    /// <summary>
    /// Headers and cells share each column's minimum width (150, 80, 80, 85, 85) so the column
    /// widths hold even when every cell in a column is narrow.
    /// </summary>
    private static Label CreateTableHeader(string text, float minWidth, string tooltip)
    {
        var lbl = new Label { Text = text, CustomMinimumSize = new Vector2(minWidth, 20), MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = tooltip };
        lbl.AddThemeFontSizeOverride("font_size", 11);
        lbl.AddThemeColorOverride("font_color", new Color(0.65f, 0.78f, 0.95f));
        return lbl;
    }

    /// <summary>
    /// Same as a header but with the colour passed in, so each column can keep its own colour.
    /// </summary>
    private static Label CreateTableCell(string text, float minWidth, Color color, string tooltip)
    {
        var lbl = new Label { Text = text, CustomMinimumSize = new Vector2(minWidth, 20), MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = tooltip };
        lbl.AddThemeFontSizeOverride("font_size", 11);
        lbl.AddThemeColorOverride("font_color", color);
        return lbl;
    }

    /// <summary>
    /// Builds the rewards section: a title marking a first clear, a label saying whether rewards
    /// are credited yet, and the rewards in two columns or a "no spoils" line.
    /// </summary>
    private Control BuildRewardsSection(ClientBattleReportDetail d)
    {
        var container = CreateSectionPanel(new Color(0.14f, 0.16f, 0.12f, 0.96f), "Battle Rewards: Resources, Tomes, and Starwarden EXP earned from this camp.");
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 4);
        container.AddChild(vbox);

        var titleRow = new HBoxContainer();
        titleRow.AddThemeConstantOverride("separation", 8);

        // The first-clear flag changes only the title and tooltip text; the reward counts shown
        // come unchanged from d.Rewards.
        var lbl = new Label 
        { 
            Text = d.FirstClear ? "🎁 Spoils & Rewards (★ First-Clear Bonus!)" : "🎁 Spoils & Rewards",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = d.FirstClear ? "Includes 3x First-Clear resource multiplier and guaranteed Tome bonus!" : "Rewards earned from this battle."
        };
        lbl.AddThemeFontSizeOverride("font_size", 13);
        lbl.AddThemeColorOverride("font_color", new Color(1.0f, 0.9f, 0.45f));
        titleRow.AddChild(lbl);

        // RewardsCredited picks between the green credited state and the amber carried-home state
        // for text, tooltip and colour.
        var creditedLbl = new Label
        {
            Text = d.RewardsCredited ? "✅ Credited to City" : "📦 Carried home on return",
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = d.RewardsCredited ? "Your returning march has arrived home and these rewards have been added to your city." : "Carried home on return: Resources and items are carried by your returning troops and credited when the march reaches your city."
        };
        creditedLbl.AddThemeFontSizeOverride("font_size", 11);
        creditedLbl.AddThemeColorOverride("font_color", d.RewardsCredited ? new Color(0.45f, 0.95f, 0.58f) : new Color(1.0f, 0.82f, 0.38f));
        titleRow.AddChild(creditedLbl);
        vbox.AddChild(titleRow);

        // A null or empty reward list shows the "no spoils" label in place of the grid.
        if (d.Rewards != null && d.Rewards.Count > 0)
        {
            var grid = new GridContainer { Columns = 2 };
            grid.AddThemeConstantOverride("h_separation", 12);
            grid.AddThemeConstantOverride("v_separation", 4);

            foreach (var reward in d.Rewards)
            {
                // Each entry shows its icon, name and count; its own tooltip is used when present,
                // and otherwise the label text is repeated.
                var rLbl = new Label 
                { 
                    Text = $"{reward.Icon} {reward.DisplayName}: +{reward.Count:N0}",
                    CustomMinimumSize = new Vector2(260, 20),
                    MouseFilter = Control.MouseFilterEnum.Pass,
                    TooltipText = !string.IsNullOrEmpty(reward.Tooltip) ? reward.Tooltip : $"{reward.DisplayName}: +{reward.Count:N0}"
                };
                rLbl.AddThemeFontSizeOverride("font_size", 11);
                rLbl.AddThemeColorOverride("font_color", Godot.Colors.White);
                grid.AddChild(rLbl);
            }
            vbox.AddChild(grid);
        }
        else
        {
            var none = new Label 
            { 
                Text = "No spoils recovered from this engagement.",
                MouseFilter = Control.MouseFilterEnum.Pass,
                TooltipText = "Defeating camps yields resources, Tomes of Valor, and Starwarden EXP."
            };
            none.AddThemeFontSizeOverride("font_size", 11);
            none.AddThemeColorOverride("font_color", new Color(0.75f, 0.78f, 0.82f));
            vbox.AddChild(none);
        }

        return container;
    }

    /// <summary>
    /// Builds the tips section with one bulleted, word-wrapped label per tip from the report, each
    /// repeating its text as tooltip.
    /// </summary>
    private Control BuildTipsSection(ClientBattleReportDetail d)
    {
        var container = CreateSectionPanel(new Color(0.11f, 0.16f, 0.20f, 0.96f), "Tactical Tips: Plain-language recommendations based on how your forces performed.");
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 4);
        container.AddChild(vbox);

        var head = new Label 
        { 
            Text = "💡 Tactical Tips",
            MouseFilter = Control.MouseFilterEnum.Pass,
            TooltipText = "Suggestions to improve your march performance and reduce casualties."
        };
        head.AddThemeFontSizeOverride("font_size", 12);
        head.AddThemeColorOverride("font_color", new Color(0.55f, 0.90f, 1.0f));
        vbox.AddChild(head);

        // A null or empty tip list is replaced by a single default tip, so this section always has
        // at least one bullet.
        var tips = (d.Tips == null || d.Tips.Count <= 0) ? new List<string> { "Keep leveling your Starwardens and matching Voidbane Rating to the camp's Void Aura tier." } : d.Tips;
        foreach (var tip in tips)
        {
            var tLbl = new Label 
            { 
                Text = "• " + tip,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MouseFilter = Control.MouseFilterEnum.Pass,
                TooltipText = tip
            };
            tLbl.AddThemeFontSizeOverride("font_size", 11);
            tLbl.AddThemeColorOverride("font_color", new Color(0.84f, 0.92f, 0.98f));
            vbox.AddChild(tLbl);
        }

        return container;
    }

    /// <summary>
    /// Shared frame for the boxed sections: full-width, rounded corners of 6, margins of 10 by 6,
    /// and a tooltip on the whole panel.
    /// </summary>
    private static PanelContainer CreateSectionPanel(Color bg, string tooltip)
    {
        var container = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = tooltip };
        var sb = new StyleBoxFlat
        {
            BgColor = bg,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
            ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 6
        };
        container.AddThemeStyleboxOverride("panel", sb);
        return container;
    }

    /// <summary>
    /// Reports whether the world still has a camp matching this report; it returns false when no
    /// GameLoopManager exists, which labels the button "(Find)".
    /// </summary>
    private static bool CheckIfTargetCampExists(ClientBattleReportDetail d)
    {
        if (GameLoopManager.Instance == null) return false;
        var camp = GameLoopManager.Instance.FindCampNodeForRepeatAttack(d);
        return camp != null;
    }

    /// <summary>
    /// Raises OnAttackAgainRequested with the current report after a fresh camp check, and closes
    /// the panel before raising it.
    /// </summary>
    private void HandleAttackAgainPressed()
    {
        if (_currentDetail == null) return;

        // When no GameLoopManager exists, the camp check is skipped and the request is still
        // raised.
        if (GameLoopManager.Instance != null)
        {
            // The camp is looked up again at press time rather than relying on the label set
            // during rendering; if none is found the panel stays open with a message.
            var campNode = GameLoopManager.Instance.FindCampNodeForRepeatAttack(_currentDetail);
            if (campNode == null)
            {
                _statusLabel.Text = "That camp has been cleared or despawned. Wait for it to respawn or pick another camp on the World Map.";
                _statusLabel.Modulate = Godot.Colors.Salmon;
                return;
            }
        }

        // Hidden before the event is raised, so the panel is already closed while the listener
        // sets up the attack.
        Visible = false;
        OnAttackAgainRequested?.Invoke(_currentDetail);
    }
}
