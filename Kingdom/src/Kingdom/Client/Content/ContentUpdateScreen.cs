/*
 * Builds a full-screen Godot panel that shows content-pack download progress and drives it from
 * ContentStreamingService progress events. Each event is moved onto the main thread with
 * CallDeferred. It then updates one row per pack, keyed by pack id without regard to case, and the
 * totals are summed again from all rows into an overall bar, a smoothed speed, an ETA line and an
 * artwork summary. One modal dialog serves the large-download, error, launcher-handoff and
 * update-required prompts and holds a single pair of button callbacks, so each new dialog replaces
 * the previous pair. Callers start each sync with StartSyncSession, which resets counters and
 * rows; the async prompts return tasks that the dialog buttons complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content;

/// <summary>
/// Mobile-friendly content download and verification screen driven by ContentStreamingService progress events.
/// </summary>
public sealed partial class ContentUpdateScreen : Panel
{
    /// <summary>
    /// Weight of the newest speed sample in the moving average. For example, an average of 4 MB/s
    /// and a new sample of 8 MB/s give 0.25*8 + 0.75*4 = 5 MB/s.
    /// </summary>
    private const double EwmaAlpha = 0.25;
    /// <summary>
    /// Seconds that must pass after StartSyncSession restarts the stopwatch before speed and ETA
    /// replace "calculating…".
    /// </summary>
    private const double EtaMinSecondsThreshold = 2.0;

    // --- UI Layout Controls ---
    private VBoxContainer _rootVBox = null!;
    private Label _titleLabel = null!;
    private Label _overallStatusLabel = null!;
    private Label _artSummaryLabel = null!;
    private ProgressBar _overallProgressBar = null!;

    // Mobile pack summary stack
    private PanelContainer _currentPackCard = null!;
    private Label _currentPackLabel = null!;
    private ProgressBar _currentPackBar = null!;
    /// <summary>
    /// Shown only in the mobile layout, where it flips the visibility of the pack list.
    /// </summary>
    private Button _toggleAllPacksBtn = null!;

    // Desktop pack detail list
    private ScrollContainer _packScroll = null!;
    /// <summary>
    /// Holds one PackProgressRow container per pack, in the order each pack first reported
    /// progress.
    /// </summary>
    private VBoxContainer _packListVBox = null!;

    private HBoxContainer _buttonHBox = null!;
    private Button _playNowBtn = null!;
    private Button _retryBtn = null!;
    private Button _cancelBtn = null!;
    private Button _quitBtn = null!;

    // Modal Overlay Dialog
    private PanelContainer _dialogModal = null!;
    private Label _dialogTitle = null!;
    private Label _dialogMessage = null!;
    private HBoxContainer _dialogButtonsHBox = null!;
    private Button _dialogPrimaryBtn = null!;
    private Button _dialogSecondaryBtn = null!;
    /// <summary>
    /// Replaced by every ShowDialog call, so only the callbacks of the most recent dialog ever run.
    /// </summary>
    private Action? _onDialogPrimary;
    private Action? _onDialogSecondary;

    // --- Smoothing & Timing State ---
    private readonly Dictionary<string, PackProgressRow> _rowsByPackId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Restarted by StartSyncSession. Its only use is to hold back the ETA text during the first
    /// seconds.
    /// </summary>
    private readonly Stopwatch _speedStopwatch = new();
    /// <summary>
    /// Zero means no sample has arrived yet, and the first positive sample then seeds the average
    /// directly.
    /// </summary>
    private double _ewmaSpeedBytesPerSec;
    /// <summary>
    /// UpdateOverallCalculations only raises this value. It goes back to zero only in
    /// StartSyncSession.
    /// </summary>
    private long _totalBytesAllPacks;
    private long _downloadedBytesAllPacks;
    private int _totalPacksCount;
    private int _readyPacksCount;
    /// <summary>
    /// Set by ApplyResponsiveLayout. It also decides whether the status text uses one line or two.
    /// </summary>
    private bool _isMobileLayout;
    /// <summary>
    /// Set by HandleRequiredPacksReady and cleared by StartSyncSession. It adds the "ready to play"
    /// suffix and lets the artwork line show "up to date".
    /// </summary>
    private bool _allRequiredReady;
    /// <summary>
    /// Belongs to whoever called StartSyncSession. This screen only cancels it, from Retry or
    /// Cancel.
    /// </summary>
    private CancellationTokenSource? _activeCts;

    // --- Async Promise Completions ---
    private TaskCompletionSource<bool>? _largeDownloadTcs;
    /// <summary>
    /// Completed with true by OnRetryClicked or with false by OnCancelClicked while still pending.
    /// </summary>
    private TaskCompletionSource<bool>? _errorActionTcs;

    /// <summary>
    /// Raised by the Play Now button, which becomes visible and enabled only after required packs
    /// are ready.
    /// </summary>
    public event Action? OnPlayNowRequested;
    /// <summary>
    /// Raised last in OnCancelClicked, after the token has been cancelled and the screen hidden.
    /// </summary>
    public event Action? OnCancelRequested;

    /// <summary>
    /// Builds the whole control tree at once, so every control field is set before any event can
    /// arrive. The static event handlers defer their work with CallDeferred, so the events can be
    /// raised from a worker thread.
    /// </summary>
    public ContentUpdateScreen()
    {
        Name = nameof(ContentUpdateScreen);
        ClipContents = true;
        // Stop keeps clicks on this panel from reaching controls underneath it.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsPreset(LayoutPreset.FullRect);

        // Rich deep navy/midnight theme panel
        var bgStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.08f, 0.12f, 0.98f),
            BorderColor = new Color(0.35f, 0.55f, 0.75f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2
        };
        AddThemeStyleboxOverride("panel", bgStyle);

        // The UI is built before subscribing to events, so a deferred handler never finds a
        // control field unset.
        BuildUi();

        ContentStreamingService.ProgressChanged += HandleProgressChanged;
        ContentStreamingService.RequiredPacksReady += HandleRequiredPacksReady;
    }

    public override void _Ready()
    {
        base._Ready();
        // The viewport size is only known once the node is in the tree. Before that,
        // ApplyResponsiveLayout assumes 1280x720, which selects the desktop layout.
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// The order of children in _rootVBox sets the vertical stacking, top to bottom: title, status,
    /// artwork line, overall bar, mobile card, toggle, pack list and buttons.
    /// </summary>
    private void BuildUi()
    {
        // Root container filling the whole screen
        _rootVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _rootVBox.SetAnchorsPreset(LayoutPreset.FullRect);
        _rootVBox.AddThemeConstantOverride("separation", 10);
        AddChild(_rootVBox);

        _titleLabel = new Label
        {
            Text = "⚔️ RICHKINGDOMS CONTENT UPDATE",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _titleLabel.AddThemeFontSizeOverride("font_size", 20);
        _titleLabel.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.5f, 1f));
        _rootVBox.AddChild(_titleLabel);

        _overallStatusLabel = new Label
        {
            Text = "Checking content version...",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _overallStatusLabel.AddThemeFontSizeOverride("font_size", 13);
        _overallStatusLabel.AddThemeColorOverride("font_color", new Color(0.85f, 0.9f, 0.95f, 1f));
        _rootVBox.AddChild(_overallStatusLabel);

        _artSummaryLabel = new Label
        {
            Text = string.Empty,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _artSummaryLabel.AddThemeFontSizeOverride("font_size", 12);
        _artSummaryLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.88f, 0.98f, 1f));
        _rootVBox.AddChild(_artSummaryLabel);

        // Overall percentage from 0 to 100, written by UpdateOverallCalculations.
        _overallProgressBar = new ProgressBar
        {
            CustomMinimumSize = new Vector2(0, 24),
            MinValue = 0,
            MaxValue = 100,
            Value = 0,
            ShowPercentage = true
        };
        _rootVBox.AddChild(_overallProgressBar);

        // Mobile-only summary card showing active pack
        _currentPackCard = new PanelContainer
        {
            Visible = false,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        var cardStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.1f, 0.14f, 0.2f, 0.9f),
            CornerRadiusTopLeft = 6,
            CornerRadiusTopRight = 6,
            CornerRadiusBottomLeft = 6,
            CornerRadiusBottomRight = 6
        };
        cardStyle.ContentMarginLeft = 12;
        cardStyle.ContentMarginRight = 12;
        cardStyle.ContentMarginTop = 8;
        cardStyle.ContentMarginBottom = 8;
        _currentPackCard.AddThemeStyleboxOverride("panel", cardStyle);

        var cardVBox = new VBoxContainer();
        _currentPackLabel = new Label
        {
            Text = "Preparing packs...",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        _currentPackLabel.AddThemeFontSizeOverride("font_size", 12);
        cardVBox.AddChild(_currentPackLabel);

        // Shows the percentage of the pack that most recently reported an active stage.
        _currentPackBar = new ProgressBar
        {
            CustomMinimumSize = new Vector2(0, 16),
            MinValue = 0,
            MaxValue = 100,
            Value = 0,
            ShowPercentage = false
        };
        cardVBox.AddChild(_currentPackBar);
        _currentPackCard.AddChild(cardVBox);
        _rootVBox.AddChild(_currentPackCard);

        // Toggle button for the full pack breakdown on mobile
        _toggleAllPacksBtn = new Button
        {
            Visible = false,
            Text = "📋 Show all packs",
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _toggleAllPacksBtn.Pressed += TogglePackListVisibility;
        _rootVBox.AddChild(_toggleAllPacksBtn);

        // Desktop scrollable pack rows
        _packScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };

        _packListVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _packListVBox.AddThemeConstantOverride("separation", 6);
        _packScroll.AddChild(_packListVBox);
        _rootVBox.AddChild(_packScroll);

        _buttonHBox = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _buttonHBox.AddThemeConstantOverride("separation", 14);

        // Stays hidden and disabled until HandleRequiredPacksReady runs. StartSyncSession hides
        // and disables it again.
        _playNowBtn = new Button
        {
            Text = "⚔️ Play Now",
            CustomMinimumSize = new Vector2(140, 48),
            TooltipText = "Required game data is ready! Optional art/audio packs will continue staging in the background.",
            Disabled = true,
            Visible = false
        };
        // The event is read at press time, so subscribers added after construction are still
        // invoked.
        _playNowBtn.Pressed += () => OnPlayNowRequested?.Invoke();
        _buttonHBox.AddChild(_playNowBtn);

        // Made visible by UpdatePackRow when a pack that is not SoftRequired fails.
        _retryBtn = new Button
        {
            Text = "🔄 Retry",
            CustomMinimumSize = new Vector2(130, 48),
            TooltipText = "Retry downloading any failed or incomplete content packs.",
            Visible = false
        };
        _retryBtn.Pressed += OnRetryClicked;
        _buttonHBox.AddChild(_retryBtn);

        _cancelBtn = new Button
        {
            Text = "Cancel",
            CustomMinimumSize = new Vector2(120, 48),
            TooltipText = "Cancel update and return to login. Downloaded files are kept safely on disk and can be resumed later."
        };
        _cancelBtn.Pressed += OnCancelClicked;
        _buttonHBox.AddChild(_cancelBtn);

        _quitBtn = new Button
        {
            Text = "🚪 Quit",
            CustomMinimumSize = new Vector2(110, 48),
            TooltipText = "Close RichKingdoms."
        };
        _quitBtn.Pressed += () => GetTree().Quit();
        _buttonHBox.AddChild(_quitBtn);

        _rootVBox.AddChild(_buttonHBox);

        // The dialog is added to the panel itself rather than to _rootVBox, so it sits outside the
        // stacked layout and draws over it.
        BuildDialogModal();
    }

    /// <summary>
    /// Each dialog button hides the modal before invoking its current callback. A callback that
    /// opens another dialog therefore leaves that new dialog visible.
    /// </summary>
    private void BuildDialogModal()
    {
        _dialogModal = new PanelContainer
        {
            Visible = false,
            ClipContents = true,
            CustomMinimumSize = new Vector2(520, 220),
            Size = new Vector2(520, 220),
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 50
        };

        var dialogStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.17f, 0.99f),
            BorderColor = new Color(0.85f, 0.65f, 0.25f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8,
            CornerRadiusBottomRight = 8
        };
        dialogStyle.ContentMarginLeft = 20;
        dialogStyle.ContentMarginRight = 20;
        dialogStyle.ContentMarginTop = 18;
        dialogStyle.ContentMarginBottom = 18;
        _dialogModal.AddThemeStyleboxOverride("panel", dialogStyle);

        var dialogVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        dialogVBox.AddThemeConstantOverride("separation", 12);
        _dialogModal.AddChild(dialogVBox);

        _dialogTitle = new Label
        {
            Text = "Dialog Title",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _dialogTitle.AddThemeFontSizeOverride("font_size", 16);
        _dialogTitle.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.5f, 1f));
        dialogVBox.AddChild(_dialogTitle);

        _dialogMessage = new Label
        {
            Text = "Dialog message details...",
            CustomMinimumSize = new Vector2(460, 0),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _dialogMessage.AddThemeFontSizeOverride("font_size", 13);
        _dialogMessage.AddThemeColorOverride("font_color", new Color(0.85f, 0.9f, 0.95f, 1f));
        dialogVBox.AddChild(_dialogMessage);

        _dialogButtonsHBox = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        _dialogButtonsHBox.AddThemeConstantOverride("separation", 14);
        dialogVBox.AddChild(_dialogButtonsHBox);

        _dialogPrimaryBtn = new Button
        {
            Text = "OK",
            CustomMinimumSize = new Vector2(140, 48)
        };
        _dialogPrimaryBtn.Pressed += () =>
        {
            _dialogModal.Visible = false;
            _onDialogPrimary?.Invoke();
        };
        _dialogButtonsHBox.AddChild(_dialogPrimaryBtn);

        _dialogSecondaryBtn = new Button
        {
            Text = "Cancel",
            CustomMinimumSize = new Vector2(140, 48)
        };
        _dialogSecondaryBtn.Pressed += () =>
        {
            _dialogModal.Visible = false;
            _onDialogSecondary?.Invoke();
        };
        _dialogButtonsHBox.AddChild(_dialogSecondaryBtn);

        AddChild(_dialogModal);
    }

    /// <summary>
    /// Recalculates padding margins using safe visual bounds for notched devices, responsive wrap widths, and mobile card switches.
    /// </summary>
    public void ApplyResponsiveLayout()
    {
        // Outside the scene tree there is no viewport, so a 1280x720 size is assumed.
        var viewportSize = IsInsideTree() ? GetViewportRect().Size : new Vector2(1280, 720);
        // Any width under 850 pixels counts as mobile. For example, 720 shows the card and toggle
        // and hides the list, while 1280 does the reverse.
        _isMobileLayout = viewportSize.X < 850.0f;

        var safeArea = DisplayServer.GetDisplaySafeArea();
        // Each margin is the larger of a minimum (20 horizontal, 16 vertical) and the gap between
        // the viewport edge and the area GetDisplaySafeArea reports. For example, a viewport 1080
        // wide whose reported area ends at x=1000 gives a right margin of max(20, 80) = 80.
        float safeLeft = Math.Max(20.0f, safeArea.Position.X);
        float safeRight = Math.Max(20.0f, viewportSize.X - (safeArea.Position.X + safeArea.Size.X));
        float safeTop = Math.Max(16.0f, safeArea.Position.Y);
        float safeBottom = Math.Max(16.0f, viewportSize.Y - (safeArea.Position.Y + safeArea.Size.Y));

        if (_rootVBox != null)
        {
            _rootVBox.SetAnchorsPreset(LayoutPreset.FullRect);
            _rootVBox.OffsetLeft = safeLeft;
            // With FullRect anchors, negative right and bottom offsets pull those edges inward by
            // the margin.
            _rootVBox.OffsetRight = -safeRight;
            _rootVBox.OffsetTop = safeTop;
            _rootVBox.OffsetBottom = -safeBottom;
        }

        if (_currentPackCard != null)
        {
            _currentPackCard.Visible = _isMobileLayout;
        }
        if (_toggleAllPacksBtn != null)
        {
            _toggleAllPacksBtn.Visible = _isMobileLayout;
        }
        if (_packScroll != null)
        {
            // Reapplying the layout resets the list visibility, overriding whatever the toggle
            // last set.
            _packScroll.Visible = !_isMobileLayout;
        }

        // An open dialog is re-centred because its width and position depend on the viewport size.
        if (_dialogModal != null && _dialogModal.Visible)
        {
            CenterDialog();
        }
    }

    private void CenterDialog()
    {
        var viewportSize = IsInsideTree() ? GetViewportRect().Size : new Vector2(1280, 720);
        // Width is the viewport width minus 40, held between 300 and 520. For example, 360 gives
        // min(520, max(300, 320)) = 320, and 1920 gives 520. The message's minimum width then
        // becomes 272 or 472.
        float dialogWidth = Math.Min(520.0f, Math.Max(300.0f, viewportSize.X - 40.0f));

        if (_dialogMessage != null)
        {
            _dialogMessage.CustomMinimumSize = new Vector2(Math.Max(240.0f, dialogWidth - 48.0f), 0);
        }

        _dialogModal.CustomMinimumSize = new Vector2(dialogWidth, 220);
        _dialogModal.ResetSize(); // Permit the PanelContainer to perfectly expand to its children's combined height
        // After the reset, the combined minimum size reflects the current title and message rather
        // than the previous dialog's size.
        var combinedSize = _dialogModal.GetCombinedMinimumSize();
        // Height is at least 220 and at most the viewport height minus 40. The lower bound of 220
        // holds even on very short viewports.
        var dialogSize = new Vector2(
            Math.Max(dialogWidth, combinedSize.X),
            Math.Clamp(Math.Max(220.0f, combinedSize.Y), 220.0f, Math.Max(220.0f, viewportSize.Y - 40.0f))
        );
        _dialogModal.Size = dialogSize;
        // Centred, but never closer than 10 pixels to the left or top edge. For example, a 520x260
        // dialog in a 1280x720 viewport lands at (380, 230).
        _dialogModal.Position = new Vector2(
            Math.Max(10.0f, (viewportSize.X - dialogSize.X) / 2.0f),
            Math.Clamp((viewportSize.Y - dialogSize.Y) / 2.0f, 10.0f, Math.Max(10.0f, viewportSize.Y - dialogSize.Y - 10.0f))
        );
    }

    private void TogglePackListVisibility()
    {
        _packScroll.Visible = !_packScroll.Visible;
        // The "show" text includes the current pack count, for example "Show all packs (12)".
        _toggleAllPacksBtn.Text = _packScroll.Visible ? "▲ Hide pack list" : $"📋 Show all packs ({_totalPacksCount})";
    }

    /// <summary>
    /// Marks the beginning of a download cycle.
    /// </summary>
    public void StartSyncSession(CancellationTokenSource cts)
    {
        // The caller's token source is stored so that Retry and Cancel can cancel the running
        // sync.
        _activeCts = cts;
        // Restarting puts the elapsed time back to zero, so the two-second ETA delay applies again
        // to each session.
        _speedStopwatch.Restart();
        _ewmaSpeedBytesPerSec = 0.0;
        _downloadedBytesAllPacks = 0;
        _readyPacksCount = 0;
        _allRequiredReady = false;

        _playNowBtn.Visible = false;
        _playNowBtn.Disabled = true;
        _retryBtn.Visible = false;
        _cancelBtn.Disabled = false;
        _overallProgressBar.Value = 0;

        _artSummaryLabel.Text = string.Empty;
        // Restores the normal blue, because a failure in the previous session may have left the
        // artwork line amber.
        _artSummaryLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.88f, 0.98f, 1f));

        // Clear existing row items
        foreach (var row in _rowsByPackId.Values)
        {
            // QueueFree removes the row controls at the end of the frame. The dictionary is
            // cleared at once, so events arriving afterwards create fresh rows.
            row.Container.QueueFree();
        }
        _rowsByPackId.Clear();
        _totalPacksCount = 0;
        _totalBytesAllPacks = 0;
        Visible = true;
        // Reapplying the layout also hides the pack list again on mobile if the toggle had opened
        // it.
        ApplyResponsiveLayout();
        UpdateOverallStatus();
    }

    public void NotifySyncCompleted(IReadOnlyList<string>? installedPackIds, IReadOnlyList<string>? failedSoftPackIds)
    {
        // A soft failure of any artwork pack takes precedence and returns early, leaving the amber
        // warning in place.
        if (failedSoftPackIds != null && failedSoftPackIds.Any(IsArtPackId))
        {
            _artSummaryLabel.Text = "Some artwork couldn't update. Using built-in art.";
            _artSummaryLabel.AddThemeColorOverride("font_color", new Color(0.98f, 0.82f, 0.45f, 1f));
            return;
        }

        // When artwork did install, the label keeps whatever UpdateArtSummaryLine last wrote. This
        // branch changes only the text, not the colour.
        if (installedPackIds == null || !installedPackIds.Any(IsArtPackId))
        {
            _artSummaryLabel.Text = "Artwork up to date";
        }
    }

    private static bool IsArtPackId(string? packId)
    {
        // Null or blank ids are never artwork. Otherwise, ids starting with "art_" in any case,
        // such as "ART_castles", count, as does the single id "starwarden_art".
        if (string.IsNullOrWhiteSpace(packId))
        {
            return false;
        }

        return packId.StartsWith("art_", StringComparison.OrdinalIgnoreCase)
            || string.Equals(packId, "starwarden_art", StringComparison.OrdinalIgnoreCase);
    }

    private void HandleProgressChanged(object? sender, PackProgressEventArgs args)
    {
        // The closure runs later on the main thread during idle time. The row is updated before
        // the totals, so the sums include this event.
        Callable.From(() =>
        {
            UpdatePackRow(args);
            UpdateOverallCalculations(args);
        }).CallDeferred();
    }

    private void HandleRequiredPacksReady()
    {
        // The flag is set before UpdateOverallStatus, so the status text gains its "Core content
        // ready" suffix in the same pass.
        Callable.From(() =>
        {
            _allRequiredReady = true;
            _playNowBtn.Visible = true;
            _playNowBtn.Disabled = false;
            _playNowBtn.GrabFocus();
            UpdateOverallStatus();
        }).CallDeferred();
    }

    private void UpdatePackRow(PackProgressEventArgs args)
    {
        // The first event for a pack creates its row, adds it to the list, and adds its size to
        // the running total. Later events only update the existing row.
        if (!_rowsByPackId.TryGetValue(args.PackId, out var row))
        {
            row = new PackProgressRow(args.PackId, args.DisplayName, args.Priority);
            _rowsByPackId[args.PackId] = row;
            _packListVBox.AddChild(row.Container);
            _totalPacksCount = _rowsByPackId.Count;
            _totalBytesAllPacks += args.TotalBytes;
        }

        // The row is updated first, so its stage and byte counts are current before any totals are
        // read.
        row.Update(args);

        // Mobile cell updates
        if (args.Stage == ContentStage.Downloading ||
            args.Stage == ContentStage.Verifying ||
            args.Stage == ContentStage.Installing)
        {
            string icon = ContentDisplayNames.GetStageIcon(args.Stage);
            string name = ContentDisplayNames.GetStageName(args.Stage);
            // Bytes are shown in MB with one decimal; for example, 5242880 of 20971520 bytes reads
            // "5.0 / 20.0 MB". The bar only moves when the total is positive.
            _currentPackLabel.Text = $"{icon} {args.DisplayName} · {name} ({args.BytesTransferred / (1024.0f * 1024.0f):F1} / {args.TotalBytes / (1024.0f * 1024.0f):F1} MB)";
            if (args.TotalBytes > 0)
            {
                _currentPackBar.Value = ((double)args.BytesTransferred / args.TotalBytes) * 100.0;
            }
        }

        // Failures of SoftRequired packs raise no dialog and surface only in the artwork line. Any
        // other failure shows Retry and an error dialog that replaces whatever dialog was open.
        if (args.Stage == ContentStage.Failed && args.Priority != ContentPackPriority.SoftRequired)
        {
            _retryBtn.Visible = true;
            // With no security code, TRANSPORT_ERROR is assumed. A player-facing message carried
            // by the event is preferred over the generic message for the code.
            var code = args.SecurityCode ?? ContentSecurityCode.TRANSPORT_ERROR;
            string msg = args.PlayerErrorMessage ?? ContentDisplayNames.GetSecurityCodeMessage(args.SecurityCode ?? ContentSecurityCode.TRANSPORT_ERROR);
            ShowErrorPanel(code, msg);
        }
    }

    private void UpdateOverallCalculations(PackProgressEventArgs latest)
    {
        // Totals are summed again from every row on each event, so each pack counts once, at its
        // latest reported values.
        long currentTransferred = 0;
        long currentTotal = 0;
        int readyCount = 0;

        foreach (var kvp in _rowsByPackId)
        {
            currentTransferred += kvp.Value.BytesTransferred;
            currentTotal += kvp.Value.TotalBytes;
            if (kvp.Value.CurrentStage == ContentStage.Ready)
            {
                readyCount++;
            }
        }

        // For example, two packs at 30 of 100 MB and 50 of 50 MB give 80 of 150 MB, which shows as
        // 53.3%.
        _downloadedBytesAllPacks = currentTransferred;
        // Taking the maximum keeps the total from shrinking if a row later reports a smaller size.
        _totalBytesAllPacks = Math.Max(currentTotal, _totalBytesAllPacks);
        _readyPacksCount = readyCount;

        if (_totalBytesAllPacks > 0)
        {
            double targetPercent = (_downloadedBytesAllPacks / (double)_totalBytesAllPacks) * 100.0;
            _overallProgressBar.Value = Math.Clamp(targetPercent, 0.0, 100.0);
        }

        // Smooth speed EWMA calculation
        if (latest.SpeedBytesPerSec > 0)
        {
            _ewmaSpeedBytesPerSec = (_ewmaSpeedBytesPerSec <= 0.0)
                ? latest.SpeedBytesPerSec
                : (EwmaAlpha * latest.SpeedBytesPerSec) + ((1.0 - EwmaAlpha) * _ewmaSpeedBytesPerSec);
        }

        UpdateOverallStatus();
    }

    private void UpdateOverallStatus()
    {
        float downloadedMb = _downloadedBytesAllPacks / (1024.0f * 1024.0f);
        float totalMb = _totalBytesAllPacks / (1024.0f * 1024.0f);

        string speedEtaStr;
        // The ETA text stays "calculating…" until two seconds have passed and a speed sample
        // exists.
        if (_speedStopwatch.Elapsed.TotalSeconds < EtaMinSecondsThreshold || _ewmaSpeedBytesPerSec <= 0)
        {
            speedEtaStr = "calculating…";
        }
        else
        {
            double speedMbs = _ewmaSpeedBytesPerSec / (1024.0 * 1024.0);
            long remainingBytes = Math.Max(0, _totalBytesAllPacks - _downloadedBytesAllPacks);
            // For example, an average of 2 MB/s with 30 MB remaining gives "2.0 MB/s · about 15s
            // left".
            double etaSeconds = remainingBytes / _ewmaSpeedBytesPerSec;
            speedEtaStr = $"{speedMbs:F1} MB/s · about {Math.Round(etaSeconds):F0}s left";
        }

        // The floor of 1 avoids "0 of 0" before any row exists: no rows gives "0 of 1". The ready
        // count is capped at the total.
        int serverTotalPacks = Math.Max(_totalPacksCount, 1);
        int readyCount = Math.Min(_readyPacksCount, serverTotalPacks);

        // The mobile layout moves speed and ETA onto a second line.
        if (_isMobileLayout)
        {
            _overallStatusLabel.Text = $"Updating content {readyCount} of {serverTotalPacks} · {downloadedMb:F1} / {totalMb:F1} MB\n{speedEtaStr}";
        }
        else
        {
            _overallStatusLabel.Text = $"Updating content {readyCount} of {serverTotalPacks} · {downloadedMb:F1} / {totalMb:F1} MB · {speedEtaStr}";
        }

        if (_allRequiredReady)
        {
            _overallStatusLabel.Text += " · Core content ready to play!";
        }

        // The artwork line is refreshed on every status update.
        UpdateArtSummaryLine();
    }

    private void UpdateArtSummaryLine()
    {
        // The artwork summary follows a fixed precedence: any soft-failed artwork pack wins, then
        // artwork still being installed this session, then "up to date".
        if (_artSummaryLabel == null)
        {
            return;
        }

        int required = 0;
        int installed = 0;
        long bytes = 0;
        bool failed = false;

        foreach (var row in _rowsByPackId.Values)
        {
            if (!IsArtPackId(row.PackId))
            {
                continue;
            }

            // The failure check runs before the session filter, so a soft-failed artwork row
            // counts even if it was never marked as installing this session.
            if (row.CurrentStage == ContentStage.Failed && row.Priority == ContentPackPriority.SoftRequired)
            {
                failed = true;
            }

            // Only artwork rows that reported an active or failed stage count toward the pack
            // count and size. For example, three artwork packs with two of them touched this
            // session, one of which is Ready, show "1/2 packs".
            if (!row.RequiredInstallThisSession)
            {
                continue;
            }

            required++;
            bytes += row.TotalBytes;
            if (row.CurrentStage == ContentStage.Ready)
            {
                installed++;
            }
        }

        if (failed)
        {
            _artSummaryLabel.Text = "Some artwork couldn't update. Using built-in art.";
            _artSummaryLabel.AddThemeColorOverride("font_color", new Color(0.98f, 0.82f, 0.45f, 1f));
            return;
        }

        if (required > 0)
        {
            float sizeMb = bytes / (1024.0f * 1024.0f);
            _artSummaryLabel.Text = $"Updating artwork: {GameLoopManager.FormatMetric(installed)}/{GameLoopManager.FormatMetric(required)} packs · {sizeMb:F1} MB";
            _artSummaryLabel.AddThemeColorOverride("font_color", new Color(0.75f, 0.88f, 0.98f, 1f));
            return;
        }

        // With no rows and required packs not yet ready, the label keeps its previous text.
        if (_allRequiredReady || _rowsByPackId.Count > 0)
        {
            _artSummaryLabel.Text = "Artwork up to date";
            _artSummaryLabel.AddThemeColorOverride("font_color", new Color(0.55f, 0.9f, 0.65f, 1f));
        }
    }

    /// <summary>
    /// Prompts the user for large downloads on mobile networks.
    /// </summary>
    public Task<bool> PromptLargeDownloadConfirmAsync(long totalBytes)
    {
        // The task source is created synchronously, so the caller can await it at once, while the
        // dialog itself is shown later on the main thread.
        _largeDownloadTcs = new TaskCompletionSource<bool>();
        // For example, 157286400 bytes gives "150.0 MB".
        float totalMb = totalBytes / (1024.0f * 1024.0f);

        Callable.From(() =>
        {
            ShowDialog(
                "📶 Large Content Download",
                $"The content update is {totalMb:F1} MB. A Wi-Fi connection is recommended to avoid mobile carrier data charges.\n\nWould you like to start the download now?",
                "Download Now",
                "Cancel",
                onPrimary: () => _largeDownloadTcs.TrySetResult(true),
                onSecondary: () => _largeDownloadTcs.TrySetResult(false)
            );
        }).CallDeferred();

        // This task source is created without RunContinuationsAsynchronously, so code awaiting the
        // task may run inline within the button's Pressed handler.
        return _largeDownloadTcs.Task;
    }

    /// <summary>
    /// Prompts the user with security error alerts allowing retry or cancellation.
    /// </summary>
    public Task<bool> PromptErrorActionAsync(ContentSecurityCode code, string playerMessage)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inside the Retry or
        // Cancel button handler. Unlike the large-download prompt, the dialog is shown immediately
        // rather than deferred.
        _errorActionTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ShowErrorPanel(code, playerMessage);
        return _errorActionTcs.Task;
    }

    /// <summary>
    /// Shows an error dialog allowing the user to Retry or Cancel.
    /// </summary>
    public void ShowErrorPanel(ContentSecurityCode code, string playerMessage)
    {
        // Retry and Cancel go through OnRetryClicked and OnCancelClicked, which complete a pending
        // error prompt when one exists.
        string title = ContentDisplayNames.GetSecurityCodeTitle(code);

        ShowDialog(
            "⚠️ " + title,
            playerMessage,
            primaryText: "🔄 Retry",
            secondaryText: "Cancel",
            onPrimary: OnRetryClicked,
            onSecondary: OnCancelClicked
        );
    }

    /// <summary>
    /// Shows a status dialog in the content screen when handing off control to the updater before relaunching the game.
    /// </summary>
    public void ShowLauncherHandoffStatus(int targetBuild)
    {
        // The screen is made visible first, so the dialog appears even when the update screen was
        // hidden. The primary button has no callback, which leaves Quit as the only action.
        Visible = true;
        ShowDialog(
            "🔄 Updating Rich Kingdoms",
            $"Updating Rich Kingdoms to build {targetBuild}…\n\nThe updater will restart the game automatically.",
            "Updating…",
            "🚪 Quit",
            onPrimary: null,
            onSecondary: () => GetTree().Quit()
        );
        // Disabled after ShowDialog, which enables the primary button for every new dialog.
        _dialogPrimaryBtn.Disabled = true;
    }

    /// <summary>
    /// Displays a screen indicating that the client application version is outdated and must be updated before playing.
    /// </summary>
    public void ShowUpdateRequiredScreen(int requiredBuild, int currentBuild, BinaryUpdateLinksDto? links)
    {
        // Each platform falls back to DefaultUrl. iOS only ever uses DefaultUrl. On desktop,
        // Windows is chosen by OS name and every other desktop OS gets the Linux link.
        string platform = ContentStreamingService.DetectRuntimePlatform();
        string? downloadUrl = platform switch
        {
            "android" => links?.AndroidUrl ?? links?.DefaultUrl,
            "ios" => links?.DefaultUrl,
            "desktop" => OS.GetName() == "Windows" ? (links?.WindowsUrl ?? links?.DefaultUrl) : (links?.LinuxUrl ?? links?.DefaultUrl),
            _ => links?.DefaultUrl
        };

        ShowDialog(
            "🛡️ Update Required",
            $"A newer version of the RichKingdoms game client is required to play on this realm.\n\nRequired Client Build: {requiredBuild}\nYour Current Build: {currentBuild}\n\nPlease update your app to continue.",
            "⬇️ Download Client Update",
            "🚪 Quit Game",
            onPrimary: () =>
            {
                // A missing or blank link falls back to a fixed download page. The dialog closes
                // when pressed, while the screen behind it stays up.
                if (!string.IsNullOrWhiteSpace(downloadUrl))
                {
                    OS.ShellOpen(downloadUrl);
                }
                else
                {
                    OS.ShellOpen("https://game-downloads.example/download");
                }
            },
            onSecondary: () => GetTree().Quit()
        );
    }

    private void ShowDialog(string title, string message, string primaryText, string secondaryText, Action? onPrimary = null, Action? onSecondary = null)
    {
        // Both callbacks are replaced without invoking the old ones, so the previous dialog's
        // handlers never run once a new dialog is shown.
        _dialogTitle.Text = title;
        _dialogMessage.Text = message;
        _dialogPrimaryBtn.Text = primaryText;
        // The primary button is re-enabled here because the launcher handoff dialog disables it.
        _dialogPrimaryBtn.Disabled = false;
        _dialogSecondaryBtn.Text = secondaryText;
        _onDialogPrimary = onPrimary;
        _onDialogSecondary = onSecondary;

        _dialogModal.Visible = true;
        // Centring runs after the new text is set, so the size is computed from this message.
        // Focus then moves to the primary button for keyboard and controller input.
        CenterDialog();
        _dialogPrimaryBtn.GrabFocus();
    }

    /// <summary>
    /// A pending error prompt is completed and nothing else happens, leaving the retry to its
    /// caller. With no prompt pending, the current session is cancelled and a new one starts
    /// locally; the sync's owner, seeing its sync cancelled while the screen stays up, runs it
    /// again.
    /// </summary>
    private void OnRetryClicked()
    {
        // Both the button and the dialog are hidden before branching, so neither path leaves a
        // stale dialog on screen.
        _retryBtn.Visible = false;
        _dialogModal.Visible = false;

        // Only a prompt that is still pending takes the early return. A prompt completed earlier
        // lets the click fall through to the local restart.
        if (_errorActionTcs != null && !_errorActionTcs.Task.IsCompleted)
        {
            _errorActionTcs.TrySetResult(true);
            return;
        }

        // The running session is cancelled first, then StartSyncSession resets counters, rows and
        // buttons for a fresh run.
        _activeCts?.Cancel();
        var cts = new CancellationTokenSource();
        // The new token source is kept only by this screen; the owner's new run brings its own.
        StartSyncSession(cts);
    }

    private void OnCancelClicked()
    {
        _dialogModal.Visible = false;
        // TrySetResult does nothing if the prompt is already completed or was never created, so
        // Cancel works with or without a pending prompt.
        _errorActionTcs?.TrySetResult(false);
        _activeCts?.Cancel();
        Visible = false;
        // The event is raised last, so subscribers see the token cancelled and the screen already
        // hidden.
        OnCancelRequested?.Invoke();
    }

    /// <summary>
    /// Lightweight row widget showing the status of a single Content Pack.
    /// </summary>
    private sealed class PackProgressRow
    {
        /// <summary>
        /// The labels and bar are kept for Update. Container is the one control the screen adds to
        /// its list and later frees.
        /// </summary>
        private readonly Label _nameLabel;
        private readonly Label _stageLabel;
        private readonly Label _bytesLabel;
        private readonly ProgressBar _progressBar;
        private readonly Label _optionalBadge;

        public string PackId { get; }
        public string DisplayName { get; }
        public ContentPackPriority Priority { get; }
        /// <summary>
        /// Read by the overall totals and the artwork summary, and overwritten on every event for
        /// this pack.
        /// </summary>
        public ContentStage CurrentStage { get; private set; }
        public long BytesTransferred { get; private set; }
        public long TotalBytes { get; private set; }
        /// <summary>
        /// Counts the row toward the artwork pack count and size shown in the summary line.
        /// </summary>
        public bool RequiredInstallThisSession { get; private set; }

        public PanelContainer Container { get; }

        public PackProgressRow(string packId, string displayName, ContentPackPriority priority)
        {
            PackId = packId;
            DisplayName = displayName;
            Priority = priority;

            // A minimum height of 38 keeps each row readable when the list holds many packs.
            Container = new PanelContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0, 38)
            };
            var style = new StyleBoxFlat
            {
                BgColor = new Color(0.09f, 0.12f, 0.17f, 0.85f),
                CornerRadiusTopLeft = 4,
                CornerRadiusTopRight = 4,
                CornerRadiusBottomLeft = 4,
                CornerRadiusBottomRight = 4
            };
            style.ContentMarginLeft = 10;
            style.ContentMarginRight = 10;
            style.ContentMarginTop = 6;
            style.ContentMarginBottom = 6;
            Container.AddThemeStyleboxOverride("panel", style);

            var hbox = new HBoxContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                Alignment = BoxContainer.AlignmentMode.Begin
            };
            hbox.AddThemeConstantOverride("separation", 10);
            Container.AddChild(hbox);

            _nameLabel = new Label
            {
                Text = DisplayName,
                CustomMinimumSize = new Vector2(160, 0),
                TooltipText = $"{DisplayName} ({ContentDisplayNames.GetPriorityName(Priority)} priority).\n{ContentDisplayNames.GetPriorityTooltip(Priority)}"
            };
            _nameLabel.AddThemeFontSizeOverride("font_size", 12);
            hbox.AddChild(_nameLabel);

            _stageLabel = new Label
            {
                Text = $"{ContentDisplayNames.GetStageIcon(ContentStage.Queued)} Queued",
                CustomMinimumSize = new Vector2(110, 0),
                TooltipText = ContentDisplayNames.GetStageTooltip(ContentStage.Queued)
            };
            _stageLabel.AddThemeFontSizeOverride("font_size", 12);
            hbox.AddChild(_stageLabel);

            _progressBar = new ProgressBar
            {
                CustomMinimumSize = new Vector2(120, 16),
                MinValue = 0,
                MaxValue = 100,
                Value = 0,
                ShowPercentage = false,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            hbox.AddChild(_progressBar);

            _bytesLabel = new Label
            {
                Text = "0.0 / 0.0 MB",
                CustomMinimumSize = new Vector2(90, 0),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            _bytesLabel.AddThemeFontSizeOverride("font_size", 11);
            _bytesLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.75f, 0.85f, 1f));
            hbox.AddChild(_bytesLabel);

            // The badge depends only on the priority given at construction and never changes
            // afterwards.
            _optionalBadge = new Label
            {
                Text = "Will install next launch",
                Visible = priority == ContentPackPriority.Optional,
                TooltipText = "Optional pack downloaded into staging during session; activates safely on your next game launch."
            };
            _optionalBadge.AddThemeFontSizeOverride("font_size", 10);
            _optionalBadge.AddThemeColorOverride("font_color", new Color(0.5f, 0.8f, 0.95f, 1f));
            hbox.AddChild(_optionalBadge);
        }

        /// <summary>
        /// RequiredInstallThisSession only ever becomes true. A pack counts as being installed this
        /// session once it has reported any active or failed stage, even if it later reaches
        /// Ready.
        /// </summary>
        public void Update(PackProgressEventArgs args)
        {
            if (args.Stage == ContentStage.Downloading ||
                args.Stage == ContentStage.Verifying ||
                args.Stage == ContentStage.Installing ||
                args.Stage == ContentStage.Failed)
            {
                RequiredInstallThisSession = true;
            }

            // The latest values are stored as reported, so the screen's sums always use this
            // pack's most recent numbers, even when they go down.
            CurrentStage = args.Stage;
            BytesTransferred = args.BytesTransferred;
            TotalBytes = args.TotalBytes;

            string icon = ContentDisplayNames.GetStageIcon(args.Stage);
            string name = ContentDisplayNames.GetStageName(args.Stage);
            _stageLabel.Text = icon + " " + name;
            _stageLabel.TooltipText = ContentDisplayNames.GetStageTooltip(args.Stage);

            // A zero or unknown total leaves the bar and byte text at their previous values. For
            // example, 1.5 MB of 3 MB shows 50% and "1.5 / 3.0 MB".
            if (args.TotalBytes > 0)
            {
                double percent = ((double)args.BytesTransferred / args.TotalBytes) * 100.0;
                _progressBar.Value = Math.Clamp(percent, 0.0, 100.0);
                float transferredMb = args.BytesTransferred / (1024.0f * 1024.0f);
                float totalMb = args.TotalBytes / (1024.0f * 1024.0f);
                _bytesLabel.Text = $"{transferredMb:F1} / {totalMb:F1} MB";
            }

            // Colour overrides are never removed, so a row stays red after failing until it
            // reaches Ready, which turns it green.
            if (args.Stage == ContentStage.Failed)
            {
                _stageLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.4f, 0.4f, 1f));
                // On failure, the error text replaces the stage tooltip set just above.
                _stageLabel.TooltipText = args.PlayerErrorMessage ?? ContentDisplayNames.GetSecurityCodeMessage(args.SecurityCode ?? ContentSecurityCode.TRANSPORT_ERROR);
            }
            else if (args.Stage == ContentStage.Ready)
            {
                _stageLabel.AddThemeColorOverride("font_color", new Color(0.4f, 0.9f, 0.5f, 1f));
            }
        }
    }

}
