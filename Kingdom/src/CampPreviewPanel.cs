using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Two-step modal wizard for pre-battle preparation and target scouting.
/// Step 1: target intelligence — top bar with X to close, Scout / Prepare Attack at the bottom.
/// Step 2: prepare attack — bottom summary bar and action buttons.
/// </summary>
public partial class CampPreviewPanel : Panel
{
    // =========================================================================
    // Step 1 header, content and actions
    // =========================================================================
    private VBoxContainer _rootVBox;
    private HBoxContainer _topBar;
    private Label _iconLabel;
    private Label _titleLabel;
    private Label _stepIndicatorLabel;
    private Label _firstClearBadge;
    private Button _closeBtn;
    private ScrollContainer _scroll;
    private VBoxContainer _contentVBox;
    private Label _statusLabel;
    private HBoxContainer _actionRow;
    private Button _scoutBtn;
    private Button _attackBtn;

    // =========================================================================
    // Step 2 (Prepare Attack) hierarchy
    // =========================================================================
    private VBoxContainer _step2Container;
    private PanelContainer _autoFillBannerPanel;
    private Label _autoFillBannerLabel;
    private Label _armyCapacityLabel;
    private OptionButton _groupDropdown;
    private Button _viewGroupBtn;
    private Label _groupStatusNoteLabel;
    private Button _createGroupLinkBtn;
    private VBoxContainer _groupSlotsPreviewBox;
    private PanelContainer _bottomSummaryBar;
    private Label _powerComparisonLabel;
    private Label _verdictBadgeLabel;
    private Label _staminaCostBottomLabel;
    private HFlowContainer _step2ButtonsRow;
    private Button _backToStep1Btn;
    private Button _dispatchMarchBtn;
    private Button _rallyBtn;
    private PanelContainer _groupPopupModal;
    private Label _groupPopupTitle;
    private VBoxContainer _groupPopupContent;

    // =========================================================================
    // Star Warden scout picker
    // =========================================================================
    private PanelContainer _scoutPickerModal;
    private Label _scoutPickerInfoLabel;
    private HSlider _scoutPickerSlider;
    private SpinBox _scoutPickerSpinBox;
    private Label _scoutPickerChanceLabel;
    private Label _scoutPickerStatusLabel;
    private Button _scoutPickerSendBtn;
    private bool _updatingScoutPickerControls;

    /// <summary>
    /// Dims the World Map behind the Camp modal while Star Warden stacked popups are open.
    /// </summary>
    private ColorRect _stackedModalShield;

    /// <summary>
    /// Star Warden group ids that existed before the stacked modal opened.
    /// </summary>
    private HashSet<int> _groupIdsBeforeStackedModal;

    private WorldNodeDto _currentNode;
    private CampPreviewDto _currentPreview;
    private PvpScoutReportDto _currentCityScoutReport;
    private PvpScoutReportDto _lastCityScoutAttempt;
    private bool _requestInFlight = false;
    private bool _updatingTroopControls = false;

    // Modal override hooks
    private List<string> _overrideHeroIds;
    private Dictionary<TroopType, int> _overrideTroops;

    /// <summary>
    /// Event fired when user initiates combat from Step 2, with the target node and its preview.
    /// </summary>
    public event System.Action<WorldNodeDto, CampPreviewDto> OnAttackRequested;

    public override void _Ready()
    {
        ClipContents = true;

        _rootVBox = GetNode<VBoxContainer>("VBox");
        _topBar = GetNode<HBoxContainer>("VBox/TopBar");
        _iconLabel = GetNode<Label>("VBox/TopBar/IconLabel");
        _titleLabel = GetNode<Label>("VBox/TopBar/TitleLabel");
        _firstClearBadge = GetNode<Label>("VBox/TopBar/FirstClearBadge");
        _closeBtn = GetNode<Button>("VBox/TopBar/CloseBtn");
        _scroll = GetNode<ScrollContainer>("VBox/Scroll");
        _contentVBox = GetNode<VBoxContainer>("VBox/Scroll/ContentVBox");
        _statusLabel = GetNode<Label>("VBox/StatusLabel");
        _actionRow = GetNode<HBoxContainer>("VBox/ActionRow");
        _scoutBtn = GetNode<Button>("VBox/ActionRow/ScoutBtn");
        _attackBtn = GetNode<Button>("VBox/ActionRow/AttackBtn");

        _iconLabel.AddThemeFontSizeOverride("font_size", 22);
        _titleLabel.AddThemeFontSizeOverride("font_size", 20);
        _titleLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.97f, 1.0f, 1f));
        _titleLabel.ClipText = true;
        _titleLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;

        _stepIndicatorLabel = new Label
        {
            Text = "Step 1 of 2: Target",
            VerticalAlignment = VerticalAlignment.Center,
        };
        _stepIndicatorLabel.AddThemeFontSizeOverride("font_size", 14);
        _stepIndicatorLabel.AddThemeColorOverride("font_color", new Color(0.65f, 0.85f, 1.0f, 1f));
        _topBar.AddChild(_stepIndicatorLabel);
        // The step label is inserted where the badge was, putting it before the badge in the top
        // bar.
        _topBar.MoveChild(_stepIndicatorLabel, _firstClearBadge.GetIndex());

        _firstClearBadge.AddThemeFontSizeOverride("font_size", 13);
        _firstClearBadge.AddThemeColorOverride("font_color", new Color(1.0f, 0.88f, 0.35f, 1f));
        // Pass lets the badge's tooltip show while clicks still reach the top bar.
        _firstClearBadge.MouseFilter = Control.MouseFilterEnum.Pass;
        _firstClearBadge.TooltipText = "First-Clear Bonus: Clearing this camp level for the first time grants 3x resources and a guaranteed Tome!";

        _closeBtn.CustomMinimumSize = new Vector2(38, 34);
        _closeBtn.AddThemeFontSizeOverride("font_size", 16);
        _closeBtn.TooltipText = "Close (X)";

        _statusLabel.AddThemeFontSizeOverride("font_size", 14);
        _scoutBtn.AddThemeFontSizeOverride("font_size", 15);
        _attackBtn.AddThemeFontSizeOverride("font_size", 15);

        _closeBtn.Pressed += CloseModal;

        // Wire button listeners
        _scoutBtn.Pressed += async () => await HandleScoutPressedAsync();

        // The task is discarded, so a fault in EnterPrepareAttackStepAsync goes unobserved here.
        _attackBtn.Pressed += () => _ = EnterPrepareAttackStepAsync();

        // Build Step 2 UI hierarchy
        BuildStep2Hierarchy();

        // Build Group popup overlay
        BuildGroupViewPopup();

        // Build Star Warden scout picker overlay
        BuildScoutPickerPopup();

        BuildStackedModalShield();

        if (GetViewport() != null)
        {
            GetViewport().SizeChanged += UpdateModalResponsiveBounds;
        }

        UpdateModalResponsiveBounds();
    }

    /// <summary>
    /// Semi-transparent dim behind the Camp modal while Star Warden / scout pickers are open,
    /// so the World Map underlay reads as subordinate and the modal stack feels focused.
    /// Hidden until raised and drawn with a raised z-index.
    /// </summary>
    private void BuildStackedModalShield()
    {
        _stackedModalShield = new ColorRect
        {
            Name = "StackedModalShield",
            Color = new Color(0.02f, 0.03f, 0.06f, 0.55f),
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false,
            ZIndex = 30
        };
        _stackedModalShield.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_stackedModalShield);
    }

    /// <summary>
    /// Shows or hides the backdrop behind stacked popups.
    /// </summary>
    public void SetStackedModalActive(bool active)
    {
        if (_stackedModalShield != null)
        {
            _stackedModalShield.Visible = active;
        }
    }

    /// <summary>
    /// Esc behavior: close the topmost Star Warden / scout popup first, and fully close the
    /// camp panel only when no nested modal was active. Returns true when the event was consumed.
    /// </summary>
    public bool CloseTopOverlayOrModal()
    {
        // A hidden panel does not consume the event, so Esc can reach other handlers.
        if (!Visible)
        {
            return false;
        }

        // Scout picker sits above the group picker — close it first when both are open.
        if (_scoutPickerModal != null && _scoutPickerModal.Visible)
        {
            _scoutPickerModal.Visible = false;
            return true;
        }

        if (_groupPopupModal != null && _groupPopupModal.Visible)
        {
            _groupPopupModal.Visible = false;
            return true;
        }

        CloseModal();
        return true;
    }

    /// <summary>
    /// Hides every nested popup and the backdrop, then hides the Camp panel.
    /// </summary>
    private void CloseModal()
    {
        // Nested popups and the backdrop are hidden too, so none of them reappears over the map
        // when the panel is reopened.
        if (_scoutPickerModal != null)
        {
            _scoutPickerModal.Visible = false;
        }

        if (_groupPopupModal != null)
        {
            _groupPopupModal.Visible = false;
        }

        if (_stackedModalShield != null)
        {
            _stackedModalShield.Visible = false;
        }

        Visible = false;
    }

    public void UpdateModalResponsiveBounds()
    {
        // GetViewport is unusable outside the tree, and SizeChanged can fire while the panel is
        // detached.
        if (!IsInsideTree())
        {
            return;
        }

        Rect2 viewportRect = GetViewport().GetVisibleRect();
        Vector2 viewportSize = viewportRect.Size;
        // A zero-sized viewport, which can occur before the first frame, would give a zero-sized
        // modal; 1280×720 is used in its place.
        if (viewportSize.X <= 0 || viewportSize.Y <= 0)
        {
            viewportSize = new Vector2(1280, 720);
        }

        string osName = OS.GetName();
        // The layout counts as phone on a mobile OS or feature tag, or on any viewport narrower
        // than 900 px, so a narrow desktop window also gets the full-screen layout.
        bool isPhone = osName == "Android" || osName == "iOS" || OS.HasFeature("mobile") || viewportSize.X < 900;

        // On desktop the modal takes 80% × 84% of the viewport within fixed limits, e.g. 1920×1080
        // gives 1520×880 (1536 and 907 clamped), and 1280×720 gives 1024×605.
        float modalW = isPhone ? viewportSize.X : Mathf.Clamp(viewportSize.X * 0.80f, 820f, 1520f);
        float modalH = isPhone ? viewportSize.Y : Mathf.Clamp(viewportSize.Y * 0.84f, 560f, 880f);

        SetAnchorsPreset(Control.LayoutPreset.Center);
        OffsetLeft = -modalW / 2f;
        OffsetRight = modalW / 2f;
        OffsetTop = -modalH / 2f;
        OffsetBottom = modalH / 2f;

        if (_rootVBox != null)
        {
            // Margins shrink from 18/14 px to 8 px on either axis below 640 px, giving content
            // more room on small screens.
            float margin = viewportSize.X < 640 ? 8f : 18f;
            float marginY = viewportSize.Y < 640 ? 8f : 14f;
            _rootVBox.OffsetLeft = margin;
            _rootVBox.OffsetRight = -margin;
            _rootVBox.OffsetTop = marginY;
            _rootVBox.OffsetBottom = -marginY;
        }

        // Keep the Star Warden picker legible on small local windows (desktop + phone).
        if (_groupPopupModal != null)
        {
            // The popup is capped at 680×460 and kept 12 px per side (16 px top and bottom) inside
            // the modal; on a 640×360 phone viewport it becomes 616×328.
            float popupW = Mathf.Min(680f, modalW - 24f);
            float popupH = Mathf.Min(460f, modalH - 32f);
            _groupPopupModal.OffsetLeft = -popupW / 2f;
            _groupPopupModal.OffsetRight = popupW / 2f;
            _groupPopupModal.OffsetTop = -popupH / 2f;
            _groupPopupModal.OffsetBottom = popupH / 2f;
        }

        // Scout picker is intentionally compact but must stay within narrow viewports.
        if (_scoutPickerModal != null)
        {
            // On the same 640×360 viewport the scout picker becomes 480×320, since both caps are
            // below the inset limits.
            float popupW = Mathf.Min(480f, modalW - 24f);
            float popupH = Mathf.Min(320f, modalH - 32f);
            _scoutPickerModal.OffsetLeft = -popupW / 2f;
            _scoutPickerModal.OffsetRight = popupW / 2f;
            _scoutPickerModal.OffsetTop = -popupH / 2f;
            _scoutPickerModal.OffsetBottom = popupH / 2f;
        }
    }

    /// <summary>
    /// Opens the modal at a requested wizard step (1 = Reconnaissance, 2 = Prepare Attack).
    /// </summary>
    public async void OpenForNode(
        WorldNodeDto node,
        int initialStep = 1,
        List<string> presetHeroIds = null,
        Dictionary<TroopType, int> presetTroops = null)
    {
        _currentNode = node;
        _overrideHeroIds = presetHeroIds;
        _overrideTroops = presetTroops;
        // Scout state survives reopening the same target, so a pending scout request and its
        // report stay tied to that node; only a different node id clears them.
        if (_scoutTargetId != node.Id)
        {
            _scoutRequestId = System.Guid.Empty;
            _scoutTargetId = node.Id;
            _currentCityScoutReport = null;
            _lastCityScoutAttempt = null;
        }

        // The attack correlation id is kept per target in the same way, so reopening the same node
        // keeps its dispatch request id.
        if (_attackTargetId != node.Id)
        {
            _attackRequestId = System.Guid.Empty;
            _attackTargetId = node.Id;
        }

        // Popups left open for a previous target are closed before the new target loads.
        if (_scoutPickerModal != null)
        {
            _scoutPickerModal.Visible = false;
        }

        if (_groupPopupModal != null)
        {
            _groupPopupModal.Visible = false;
        }

        Visible = true;
        UpdateModalResponsiveBounds();
        // The wizard always starts at step 1 and reaches step 2 only after the target data has
        // loaded.
        _currentStep = 1;
        SetStepVisibility(1);

        _statusLabel.Text = "Loading target intelligence...";
        _statusLabel.Modulate = new Color(0.75f, 0.85f, 0.95f, 1f);

        RenderLoadingState(node);

        if (IsCampWorldNode(node))
        {
            // Scout reports exist only for player cities, so they are cleared for camps even when
            // the node id is the same.
            _currentCityScoutReport = null;
            _lastCityScoutAttempt = null;
            await RefreshPreviewAsync();
        }
        else if (node.NodeType == WorldNodeType.PlayerCity)
        {
            _currentPreview = null;
            await RefreshPlayerCityTargetAsync(node);
        }
        else
        {
            _currentPreview = null;
            _currentCityScoutReport = null;
            _lastCityScoutAttempt = null;
            _statusLabel.Text = "";
            RenderNonCampTarget(node);
        }

        // Step 2 is entered only once loading has finished, so it sees the preview or the failure
        // state.
        if (initialStep == 2)
        {
            await EnterPrepareAttackStepAsync();
        }
    }

    private static bool IsCampWorldNode(WorldNodeDto node)
    {
        if (node == null)
        {
            return false;
        }

        // A node counts as a camp if it has a camp type id, whatever its node type.
        return !string.IsNullOrEmpty(node.CampTypeId)
            || node.NodeType == WorldNodeType.GnomeCamp
            || node.NodeType == WorldNodeType.MonsterCamp;
    }

    private void SetStepVisibility(int step)
    {
        _currentStep = step;

        bool isStep1 = (step == 1);
        _scroll.Visible = isStep1;
        _actionRow.Visible = isStep1;

        if (_step2Container != null)
        {
            _step2Container.Visible = !isStep1;
        }

        if (_bottomSummaryBar != null)
        {
            _bottomSummaryBar.Visible = !isStep1;
        }

        if (_step2ButtonsRow != null)
        {
            _step2ButtonsRow.Visible = !isStep1;
        }

        _stepIndicatorLabel.Text = isStep1 ? "Step 1 of 2 · Target" : "Step 2 of 2 · Prepare Attack";
    }

    private async System.Threading.Tasks.Task RefreshPreviewAsync()
    {
        if (_currentNode == null || NetworkClient.Instance == null) return;

        // An index outside the group list, including -1, sends no group id, which the server
        // treats as Auto-Fill.
        int? grpId = (_selectedGroupIndex >= 0 && _selectedGroupIndex < _groups.Count)
            ? _groups[_selectedGroupIndex].Id
            : null;

        // Between this await and its result the player may open another node; a result for a
        // node that is no longer current is dropped.
        int requestedNodeId = _currentNode.Id;
        var res = await NetworkClient.Instance.PreviewCampAsync(requestedNodeId, grpId);
        if (_currentNode == null || _currentNode.Id != requestedNodeId)
        {
            return;
        }
        if (res == null)
        {
            _currentPreview = null;
            _scoutBtn.Disabled = true;
            _attackBtn.Disabled = true;

            // "camp_gone" is compared without regard to case; any other failure keeps the panel
            // open with both actions disabled.
            if (string.Equals(NetworkClient.Instance.LastPreviewErrorCode, "camp_gone", System.StringComparison.OrdinalIgnoreCase))
            {
                _statusLabel.Text = "This camp has been cleared. Refreshing map...";
                _statusLabel.Modulate = new Color(1f, 0.85f, 0.4f, 1f);
                // The id is captured before the await so the check afterwards can tell whether
                // OpenForNode switched to another node during the delay.
                int goneNodeId = _currentNode.Id;
                GameLoopManager.Instance?.HandleCampGone(goneNodeId);
                // The 1.2 s pause lets the status line be read before the panel closes; the await
                // yields, so after it the panel may be freed, hidden or retargeted, and it closes
                // only if it still shows the same node.
                await ToSignal(GetTree().CreateTimer(1.2), SceneTreeTimer.SignalName.Timeout);
                if (IsInstanceValid(this) && Visible && _currentNode != null && _currentNode.Id == goneNodeId)
                {
                    CloseModal();
                }
            }
            else
            {
                string errorMessage = !string.IsNullOrEmpty(NetworkClient.Instance.LastPreviewErrorMessage)
                    ? NetworkClient.Instance.LastPreviewErrorMessage
                    : "Could not load live server preview for this camp.";
                _statusLabel.Text = errorMessage + " Prepare Attack is disabled until preview loads.";
                _statusLabel.Modulate = Colors.Salmon;
                _attackBtn.TooltipText = "Prepare Attack is disabled because the live server preview for this camp could not be loaded.";
                _scoutBtn.TooltipText = "Scout is disabled because the live server preview for this camp could not be loaded.";
            }
            return;
        }

        _currentPreview = res;

        // Fill in camp type, name and level on the world map node where they are missing.
        if (_currentNode != null)
        {
            // Only fields still empty on the map node are filled from the preview, so values
            // already on the node are never overwritten.
            if (string.IsNullOrEmpty(_currentNode.CampTypeId) && !string.IsNullOrEmpty(res.CampTypeId))
            {
                _currentNode.CampTypeId = res.CampTypeId;
            }
            if (string.IsNullOrEmpty(_currentNode.CampDisplayName) && !string.IsNullOrEmpty(res.DisplayName))
            {
                _currentNode.CampDisplayName = res.DisplayName;
            }
            // A level of zero or less from the preview is ignored, so the node keeps no level
            // rather than an invalid one.
            if (!_currentNode.CampLevel.HasValue && res.Level > 0)
            {
                _currentNode.CampLevel = res.Level;
            }
        }

        _statusLabel.Text = "";

        // Render Step 1 target details
        RenderStep1CampTarget(res);
    }

    private void RenderLoadingState(WorldNodeDto node)
    {
        // QueueFree removes children at the end of the frame, so until then the old ones are still
        // returned by GetChildren.
        foreach (Node child in _contentVBox.GetChildren())
        {
            child.QueueFree();
        }

        string name = !string.IsNullOrEmpty(node.CampDisplayName) ? node.CampDisplayName : node.Name;
        // Without a camp level, the node level is used, raised to at least 1.
        int level = node.CampLevel ?? Mathf.Max(1, node.Level);

        _iconLabel.Text = node.NodeType == WorldNodeType.PlayerCity ? "🏰" : GetCampIcon(node.CampTypeId);
        _titleLabel.Text = $"{name} — Level {level}";

        _firstClearBadge.Visible = false;
        // Both actions stay disabled until a preview loads; RefreshPreviewAsync keeps them
        // disabled on failure.
        _scoutBtn.Disabled = true;
        _attackBtn.Disabled = true;
    }
}
