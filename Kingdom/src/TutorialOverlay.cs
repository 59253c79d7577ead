/*
 * Draws a guided tour on top of the game. It dims the screen around a target, shows a narrator box
 * beside it with an arrow, and can block input outside it. _Ready builds all controls once;
 * outside code then drives the overlay through ShowOffer, ShowStep, ShowCompleted,
 * SetModalPassthrough and HideAll, and listens to its four button events. Each frame, _Process
 * invokes OnProcessTick and then UpdateLayoutNow, which calls ResolveTarget and places the dim
 * rects, blockers, outline, callout box and arrow. The state these calls share is _currentStep,
 * _isCompletedMode, _modalPassthrough, _cachedSide and the two message strings, and every Show
 * method resets it. Layout changes are settled over a deferred call while the panel is
 * transparent, so containers finish resizing before it appears.
 */
using System;
using Godot;
using Kingdom.Shared.Tutorial;

/// <summary>
/// Full-screen guided-tour overlay. Dims the screen around the current target, places a
/// narrator/prompt box near it with an arrow pointing at it, and, when locked, blocks input
/// outside the target so the tutorial drives what the player can do.
///
/// - Callout boxes are clamped into the visible viewport, and scroll the body text rather than
///   overlapping the target/avoid rect when the callout doesn't fit on any side.
/// - Layer 90.
/// </summary>
public partial class TutorialOverlay : CanvasLayer
{
    /// <summary>
    /// Order in which callout sides are tried when the cached side is missing or no longer fits.
    /// The first side whose box passes BoxFits wins, so Right beats Left, then Below, then Above.
    /// </summary>
    private static readonly CalloutSide[] SideOrder = new[]
    {
        CalloutSide.Right, CalloutSide.Left, CalloutSide.Below, CalloutSide.Above,
    };

    /// <summary>
    /// Gap in pixels kept between a callout box and each viewport edge. ComputeBoxRectForSide,
    /// BoxFits, ClampBoxPosition and the fallback placement all use it.
    /// </summary>
    private const float ViewportMargin = 12f;
    /// <summary>
    /// Upper bound on callout width. UpdateLayoutNow uses min(420, max(220, viewport width − 24)),
    /// so an 800-wide viewport gives 420, a 300-wide one gives 276, and a 150-wide one still gives
    /// 220.
    /// </summary>
    private const float MaxDialogueWidth = 420f;
    private const float MinDialogueWidth = 220f;
    /// <summary>
    /// Pixels added on every side of the target's highlight rect to form the hole that stays
    /// undimmed and, when locked, unblocked.
    /// </summary>
    private const float HighlightPadding = 4f;
    /// <summary>
    /// Space between the avoid rect and the callout box on the chosen side. PositionArrow centres
    /// the arrow glyph inside this strip.
    /// </summary>
    private const float ArrowGap = 24f;
    /// <summary>
    /// Amount target.Avoid is grown before side selection. With ArrowGap this keeps the callout at
    /// least 32 px clear of the unpadded avoid rect.
    /// </summary>
    private const float AvoidPadding = 8f;

    /// <summary>
    /// The four dim rects tile the screen around the hole: top and bottom span the full width,
    /// while left and right only cover the hole's height, so they never overlap.
    /// </summary>
    private ColorRect _dimTop;
    private ColorRect _dimBottom;
    private ColorRect _dimLeft;
    private ColorRect _dimRight;
    private HighlightOutlineControl _outline;
    private Label _arrowLabel;
    /// <summary>
    /// Transparent input blockers laid out like the dim rects. _blockHole additionally covers the
    /// hole itself when the target is not interactive.
    /// </summary>
    private TutorialBlocker _blockTop;
    private TutorialBlocker _blockBottom;
    private TutorialBlocker _blockLeft;
    private TutorialBlocker _blockRight;
    private TutorialBlocker _blockHole;
    private PanelContainer _dialoguePanel;
    private Label _stepCounterLabel;
    private Label _titleLabel;
    private RichTextLabel _bodyLabel;
    private Label _hintLabel;
    private HBoxContainer _buttonRow;
    private Button _nextBtn;
    private Button _skipBtn;
    private Button _okBtn;
    private VBoxContainer _skipConfirmBox;
    private Button _skipYesBtn;
    private Button _skipNoBtn;
    private ColorRect _offerBackdrop;
    private PanelContainer _offerPanel;
    private Button _offerStartBtn;
    private Button _offerSkipBtn;
    /// <summary>
    /// Step on screen. It is null during the offer, on the completed screen and after HideAll, and
    /// null makes UpdateLayoutNow center the panel instead of following a target.
    /// </summary>
    private TutorialStepDef _currentStep;
    /// <summary>
    /// Set only by ShowCompleted. While it is true and the panel is visible, _Process keeps the
    /// panel centered with all blockers hidden.
    /// </summary>
    private bool _isCompletedMode;
    /// <summary>
    /// Side picked on the previous layout pass, reused first while it still fits so the callout
    /// doesn't hop between sides. ShowStep, OnTargetPhaseChanged, a viewport resize and the other
    /// resets clear it.
    /// </summary>
    private CalloutSide? _cachedSide;

    public event Action NextPressed;
    public event Action SkipConfirmed;
    public event Action StartPressed;
    public event Action OfferSkipPressed;

    /// <summary>
    /// Supplied by the owner and called on every layout pass with the current step. A null result
    /// leads to the centered or bottom-anchored layouts in UpdateLayoutNow.
    /// </summary>
    public Func<TutorialStepDef, TutorialTargetInfo?> ResolveTarget { get; set; }

    /// <summary>Called each _Process frame while the offer or a step is showing (re-resolve live rects).</summary>
    public Action OnProcessTick { get; set; }

    /// <summary>
    /// Text from ShowStatusMessage. It shows in the hint label only while _hintMessage is empty.
    /// </summary>
    private string _statusMessage = string.Empty;
    private string _hintMessage = string.Empty;

    /// <summary>When true, block input outside the current step's target.</summary>
    public bool LockEnabled { get; set; }

    /// <summary>
    /// When true, view pan/zoom input passes through the tutorial blockers to <c>CityCamera</c>,
    /// while gameplay interactions stay fully guarded.
    /// </summary>
    public bool AllowCameraPan { get; set; }

    /// <summary>
    /// True while the full-screen offer backdrop is showing, which is also what gates OnProcessTick
    /// during the offer.
    /// </summary>
    public bool IsOfferVisible =>
        _offerBackdrop != null && _offerBackdrop.Visible;

    /// <summary>
    /// Returns false during modal passthrough even though _currentStep stays set, so OnProcessTick
    /// stops firing while a gameplay panel has taken over.
    /// </summary>
    public bool IsStepVisible =>
        !_modalPassthrough && _dialoguePanel != null && _dialoguePanel.Visible && _currentStep != null;

    /// <summary>
    /// While true, the panel, highlight and blockers are hidden but _currentStep is kept, so
    /// clearing it brings back the same step.
    /// </summary>
    private bool _modalPassthrough;

    public override void _Ready()
    {
        // Layer 90 draws above canvas layers with lower numbers, so the dimming covers the game's
        // UI on those layers.
        Layer = 90;
        // Build order fixes child order: dims, outline and arrow first, then the blockers, then
        // the dialogue panel, then the offer backdrop last. Later children draw on top and get
        // mouse input first, which keeps the dialogue buttons clickable above the blockers.
        BuildDimAndHighlight();
        BuildBlockers();
        BuildDialogueBox();
        BuildOfferDialog();
        // HideAll starts everything hidden and resets state. Nothing shows until ShowOffer,
        // ShowStep or ShowCompleted is called.
        HideAll();

        var vp = GetViewport();
        if (vp != null)
        {
            // A resize clears the cached side and relays out at once. The handler is removed again
            // in _ExitTree.
            vp.SizeChanged += OnViewportSizeChanged;
        }
    }

    public override void _ExitTree()
    {
        var vp = GetViewport();
        if (vp != null)
        {
            // Detaches the resize handler so the viewport doesn't call into a node that has left
            // the tree.
            vp.SizeChanged -= OnViewportSizeChanged;
        }
    }

    // ── UI construction ──

    private void BuildDimAndHighlight()
    {
        // Black at 45% opacity, shared by all four dim rects.
        var dim = new Color(0f, 0f, 0f, 0.45f);
        _dimTop = CreateDimRect("TutorialDimTop", dim);
        _dimBottom = CreateDimRect("TutorialDimBottom", dim);
        _dimLeft = CreateDimRect("TutorialDimLeft", dim);
        _dimRight = CreateDimRect("TutorialDimRight", dim);

        // Ignores the mouse so the outline never catches clicks meant for the highlighted target
        // underneath.
        _outline = new HighlightOutlineControl { Name = "TutorialHighlightOutline", Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(_outline);

        _arrowLabel = new Label
        {
            Name = "TutorialTargetArrow",
            Text = "▼",
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The arrow's glyph is replaced per side in PositionArrow; only font size and colour are
        // set here.
        _arrowLabel.AddThemeFontSizeOverride("font_size", 18);
        _arrowLabel.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.35f, 1f));
        AddChild(_arrowLabel);
    }

    private void BuildBlockers()
    {
        // All five blockers start hidden; UpdateBlockersForHole or ShowFullScreenBlocker shows
        // them only while LockEnabled is set.
        _blockTop = CreateBlocker("TutorialBlockTop");
        _blockBottom = CreateBlocker("TutorialBlockBottom");
        _blockLeft = CreateBlocker("TutorialBlockLeft");
        _blockRight = CreateBlocker("TutorialBlockRight");
        _blockHole = CreateBlocker("TutorialBlockHole");
    }

    /// <summary>
    /// Renders a gold outline around the tutorial highlight (not a filled box), with a gentle
    /// pulse in its opacity.
    /// </summary>
    private partial class HighlightOutlineControl : Control
    {
        public override void _Draw()
        {
            // Alpha swings between 0.6 and 1.0 (0.8 ± 0.2) at 5.2 radians per second, about 0.83
            // cycles per second. _Draw runs only on redraw; UpdateLayoutNow calls QueueRedraw each
            // pass, which keeps the pulse moving.
            float pulse = 0.8f + 0.2f * Mathf.Sin((float)Time.GetTicksMsec() / 1000f * 5.2f);
            var color = new Color(1f, 0.84f, 0.35f, pulse);
            // With filled set to false and a width of 3, only the border is stroked, so the target
            // stays fully visible inside it.
            DrawRect(new Rect2(Vector2.Zero, Size), color, filled: false, width: 3f);
        }
    }

    private partial class TutorialBlocker : ColorRect
    {
        private readonly TutorialOverlay _owner;

        public TutorialBlocker(TutorialOverlay owner) => _owner = owner;

        /// <summary>
        /// Every GUI event that reaches a blocker is swallowed. When AllowCameraPan is set, wheel,
        /// right and middle button events, and motion with right or middle held, are first copied
        /// to CityCamera so the view can move while left clicks never reach the game.
        /// </summary>
        public override void _GuiInput(InputEvent @event)
        {
            if (_owner.AllowCameraPan)
            {
                if (@event is InputEventMouseButton mb
                    && (mb.ButtonIndex == MouseButton.WheelDown
                        || mb.ButtonIndex == MouseButton.WheelUp
                        || mb.ButtonIndex == MouseButton.Right
                        || mb.ButtonIndex == MouseButton.Middle))
                {
                    var forwarded = (InputEventMouseButton)mb.Duplicate();
                    // Event positions are local to the blocker. Adding GlobalPosition turns them
                    // into screen coordinates, and GlobalPosition gets the same value so the
                    // camera sees a consistent event.
                    forwarded.Position = GlobalPosition + mb.Position;
                    forwarded.GlobalPosition = forwarded.Position;
                    CityCamera.Instance?.HandleExternalPanZoom(forwarded);
                }
                else if (@event is InputEventMouseMotion mm && (mm.ButtonMask & (MouseButtonMask.Right | MouseButtonMask.Middle)) != 0)
                {
                    var forwarded = (InputEventMouseMotion)mm.Duplicate();
                    forwarded.Position = GlobalPosition + mm.Position;
                    forwarded.GlobalPosition = forwarded.Position;
                    CityCamera.Instance?.HandleExternalPanZoom(forwarded);
                }
            }

            // Accepted in every branch, including forwarded ones, so no event continues past the
            // blocker to the game.
            AcceptEvent();
        }
    }

    private TutorialBlocker CreateBlocker(string name)
    {
        // Fully transparent: blockers only catch input. The visible dimming comes from the
        // separate dim rects, so dimming shows even when LockEnabled is false.
        var b = new TutorialBlocker(this)
        {
            Name = name,
            Color = new Color(0f, 0f, 0f, 0f),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        AddChild(b);
        return b;
    }

    private ColorRect CreateDimRect(string name, Color color)
    {
        // Dim rects ignore the mouse, which keeps dimming separate from input locking.
        var rect = new ColorRect
        {
            Name = name,
            Color = color,
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        AddChild(rect);
        return rect;
    }

    /// <summary>Dark-slate panel with a gold border.</summary>
    private static StyleBoxFlat CreateGoldPanelStyle()
    {
        // Builds a new style instance on each call; both the dialogue panel and the offer panel
        // use it.
        return new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.11f, 0.16f, 0.98f),
            BorderColor = new Color(0.75f, 0.62f, 0.28f, 1f),
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            BorderWidthTop = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 10,
            CornerRadiusTopRight = 10,
            CornerRadiusBottomLeft = 10,
            CornerRadiusBottomRight = 10,
            ContentMarginLeft = 16,
            ContentMarginRight = 16,
            ContentMarginTop = 14,
            ContentMarginBottom = 14,
        };
    }

    private void BuildDialogueBox()
    {
        // ClipContents keeps children inside when the scroll fallback makes the panel shorter than
        // its content. Stop keeps clicks on the panel from reaching blockers or the game.
        _dialoguePanel = new PanelContainer
        {
            Name = "TutorialDialoguePanel",
            Visible = false,
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Stop,
            CustomMinimumSize = new Vector2(MinDialogueWidth, 0f),
        };
        _dialoguePanel.AddThemeStyleboxOverride("panel", CreateGoldPanelStyle());
        AddChild(_dialoguePanel);

        // The column holds, top to bottom: step counter, title, body, hint, button row, and the
        // hidden skip confirmation.
        var vbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 8);
        _dialoguePanel.AddChild(vbox);

        _stepCounterLabel = new Label
        {
            Text = string.Empty,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _stepCounterLabel.AddThemeFontSizeOverride("font_size", 12);
        _stepCounterLabel.AddThemeColorOverride("font_color", new Color(0.7f, 0.78f, 0.88f, 1f));
        vbox.AddChild(_stepCounterLabel);

        _titleLabel = new Label
        {
            Text = string.Empty,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _titleLabel.AddThemeFontSizeOverride("font_size", 16);
        _titleLabel.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.35f, 1f));
        vbox.AddChild(_titleLabel);

        // FitContent makes the label's minimum height follow its text, which MeasureDialogueHeight
        // relies on. ApplyScrollFallback turns it off and enables scrolling, and
        // RestoreNormalBodyLayout turns it back on. BBCode is off, so step text shows literally.
        _bodyLabel = new RichTextLabel
        {
            BbcodeEnabled = false,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _bodyLabel.AddThemeFontSizeOverride("normal_font_size", 13);
        _bodyLabel.AddThemeColorOverride("default_color", new Color(0.93f, 0.95f, 0.98f, 1f));
        vbox.AddChild(_bodyLabel);

        _hintLabel = new Label
        {
            Text = string.Empty,
            Visible = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _hintLabel.AddThemeFontSizeOverride("font_size", 12);
        _hintLabel.AddThemeColorOverride("font_color", new Color(1f, 0.78f, 0.42f, 1f));
        vbox.AddChild(_hintLabel);

        _buttonRow = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _buttonRow.AddThemeConstantOverride("separation", 10);
        vbox.AddChild(_buttonRow);

        _nextBtn = new Button
        {
            Text = "Next",
            CustomMinimumSize = new Vector2(84f, 32f),
        };
        _nextBtn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // Only raises NextPressed; moving to the next step is up to the subscriber.
        _nextBtn.Pressed += () => NextPressed?.Invoke();
        _buttonRow.AddChild(_nextBtn);

        _okBtn = new Button
        {
            Text = "OK",
            CustomMinimumSize = new Vector2(84f, 32f),
            Visible = false,
        };
        _okBtn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // OK closes the overlay directly through HideAll and raises no event.
        _okBtn.Pressed += HideAll;
        _buttonRow.AddChild(_okBtn);

        // Expanding spacer that pushes Skip to the far right of the row.
        var spacer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        _buttonRow.AddChild(spacer);

        _skipBtn = new Button
        {
            Text = "Skip tutorial",
            CustomMinimumSize = new Vector2(104f, 32f),
        };
        _skipBtn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // Skip first opens the inline confirmation. The relayout is deferred so the container has
        // grown before the panel is measured and placed.
        _skipBtn.Pressed += () =>
        {
            _skipConfirmBox.Visible = true;
            CallDeferred(nameof(UpdateLayoutNow));
        };
        _buttonRow.AddChild(_skipBtn);

        _skipConfirmBox = new VBoxContainer { Visible = false, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _skipConfirmBox.AddThemeConstantOverride("separation", 6);
        vbox.AddChild(_skipConfirmBox);

        var sep = new HSeparator();
        _skipConfirmBox.AddChild(sep);

        var confirmText = new Label
        {
            Text = "Skip the tutorial? You can restart it from ☰ → Restart Tutorial.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        confirmText.AddThemeFontSizeOverride("font_size", 12);
        confirmText.AddThemeColorOverride("font_color", new Color(0.95f, 0.85f, 0.65f, 1f));
        _skipConfirmBox.AddChild(confirmText);

        var confirmRow = new HBoxContainer();
        confirmRow.AddThemeConstantOverride("separation", 8);
        _skipConfirmBox.AddChild(confirmRow);

        _skipYesBtn = new Button
        {
            Text = "Yes",
            CustomMinimumSize = new Vector2(76f, 28f),
        };
        _skipYesBtn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // Yes only raises SkipConfirmed; hiding the overlay is left to the subscriber.
        _skipYesBtn.Pressed += () => SkipConfirmed?.Invoke();
        confirmRow.AddChild(_skipYesBtn);

        _skipNoBtn = new Button
        {
            Text = "No",
            CustomMinimumSize = new Vector2(76f, 28f),
        };
        _skipNoBtn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        _skipNoBtn.Pressed += () =>
        {
            // No collapses the confirmation and, like Skip, relayouts a frame later so the panel
            // shrinks back.
            _skipConfirmBox.Visible = false;
            CallDeferred(nameof(UpdateLayoutNow));
        };
        confirmRow.AddChild(_skipNoBtn);
    }

    private void BuildOfferDialog()
    {
        _offerBackdrop = new ColorRect
        {
            Name = "TutorialOfferBackdrop",
            Color = new Color(0f, 0f, 0f, 0.55f),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        // The backdrop covers the whole screen and stops the mouse, so while the offer is up
        // nothing below it can be clicked.
        _offerBackdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_offerBackdrop);

        // The center container ignores the mouse itself; only the panel and its buttons stop input
        // on top of the backdrop.
        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _offerBackdrop.AddChild(center);

        _offerPanel = new PanelContainer
        {
            Name = "TutorialOfferPanel",
            ClipContents = true,
            MouseFilter = Control.MouseFilterEnum.Stop,
            CustomMinimumSize = new Vector2(360f, 0f),
        };
        _offerPanel.AddThemeStyleboxOverride("panel", CreateGoldPanelStyle());
        center.AddChild(_offerPanel);

        var vbox = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        vbox.AddThemeConstantOverride("separation", 12);
        _offerPanel.AddChild(vbox);

        var title = new Label
        {
            Text = "New to Rich Kingdoms?",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        title.AddThemeFontSizeOverride("font_size", 17);
        title.AddThemeColorOverride("font_color", new Color(1f, 0.84f, 0.35f, 1f));
        vbox.AddChild(title);

        var body = new Label
        {
            Text = "Take a quick guided tour (about 5 minutes).",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        body.AddThemeFontSizeOverride("font_size", 13);
        body.AddThemeColorOverride("font_color", new Color(0.92f, 0.94f, 0.98f, 1f));
        vbox.AddChild(body);

        var buttons = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        buttons.AddThemeConstantOverride("separation", 8);
        vbox.AddChild(buttons);

        _offerStartBtn = new Button
        {
            Text = "Start tutorial",
            CustomMinimumSize = new Vector2(0f, 36f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _offerStartBtn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        _offerStartBtn.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.48f, 1f));
        _offerStartBtn.Pressed += () => StartPressed?.Invoke();
        buttons.AddChild(_offerStartBtn);

        _offerSkipBtn = new Button
        {
            Text = "Skip (I know how to play)",
            CustomMinimumSize = new Vector2(0f, 34f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _offerSkipBtn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        _offerSkipBtn.Pressed += () => OfferSkipPressed?.Invoke();
        buttons.AddChild(_offerSkipBtn);
    }

    // ── Public API ──

    /// <summary>
    /// Called when the resolved target changes shape or phase (a panel toggling open/closed, a
    /// card swapping, etc.), so the next layout pass re-picks the callout side from scratch
    /// instead of reusing a cached choice.
    /// </summary>
    public void OnTargetPhaseChanged()
    {
        // Drops the remembered side so the next pass searches SideOrder afresh. The settle runs
        // only when a step is actually on screen.
        _cachedSide = null;
        if (_dialoguePanel != null && _dialoguePanel.Visible && _currentStep != null)
        {
            BeginLayoutSettle();
        }
    }

    /// <summary>
    /// Hides the panel via modulate (it still reserves layout, no visible pop), then finishes the
    /// layout in a deferred call once pending container updates have run.
    /// </summary>
    private void BeginLayoutSettle()
    {
        if (_dialoguePanel != null)
        {
            // Alpha 0 instead of Visible = false, so the panel still takes part in container
            // sizing while it can't be seen.
            _dialoguePanel.Modulate = new Color(1f, 1f, 1f, 0f);
        }
        // Deferred so FinishLayoutSettle runs after the pending container resizes have been
        // applied.
        CallDeferred(nameof(FinishLayoutSettle));
    }

    private void FinishLayoutSettle()
    {
        UpdateLayoutNow();
        // Alpha is restored only if the panel is still visible. HideAll also resets it, in case a
        // hide lands between the two calls.
        if (_dialoguePanel != null && _dialoguePanel.Visible)
        {
            _dialoguePanel.Modulate = Colors.White;
        }
    }

    public void ShowOffer()
    {
        // Clears step state and the input lock so the offer backdrop is the only thing taking
        // input; SetBusy re-enables its buttons.
        _currentStep = null;
        _isCompletedMode = false;
        _modalPassthrough = false;
        _cachedSide = null;
        LockEnabled = false;
        AllowCameraPan = false;
        _statusMessage = string.Empty;
        _hintMessage = string.Empty;
        HideHighlight();
        HideBlockers();
        _dialoguePanel.Visible = false;
        _offerBackdrop.Visible = true;
        SetBusy(false);
    }

    /// <summary>
    /// stepIndexOneBased goes straight into the counter, so step 0 of a 5-step list must be passed
    /// as 1 to read "Step 1 of 5".
    /// </summary>
    public void ShowStep(TutorialStepDef step, int stepIndexOneBased, int totalSteps)
    {
        _currentStep = step;
        _isCompletedMode = false;
        _modalPassthrough = false;
        _cachedSide = null;
        _statusMessage = string.Empty;
        _hintMessage = string.Empty;
        _offerBackdrop.Visible = false;

        _stepCounterLabel.Text = $"Step {stepIndexOneBased} of {totalSteps}";
        _stepCounterLabel.Visible = true;
        _titleLabel.Text = step.Title;
        // Undoes any scroll fallback left by the previous step before new body text is measured.
        RestoreNormalBodyLayout();
        _bodyLabel.Text = step.Body;

        _nextBtn.Text = "Next";
        // Only Info steps show Next. Action steps keep it hidden until SetActionRetryButton shows
        // it.
        _nextBtn.Visible = step.Kind == TutorialStepKind.Info;
        _okBtn.Visible = false;
        _skipBtn.Visible = true;
        _skipConfirmBox.Visible = false;
        RefreshHintLabel();

        SetBusy(false);
        _dialoguePanel.Visible = true;

        // The panel goes transparent and is laid out at once, then laid out again in the deferred
        // call and revealed with its final container sizes.
        BeginLayoutSettle();
        UpdateLayoutNow();
    }

    public void ShowCompleted(string message)
    {
        _currentStep = null;
        _isCompletedMode = true;
        _modalPassthrough = false;
        _cachedSide = null;
        LockEnabled = false;
        AllowCameraPan = false;
        _statusMessage = string.Empty;
        _hintMessage = string.Empty;
        _offerBackdrop.Visible = false;
        HideHighlight();
        HideBlockers();

        _stepCounterLabel.Visible = false;
        _titleLabel.Text = "Tutorial Complete!";
        RestoreNormalBodyLayout();
        _bodyLabel.Text = message;
        _nextBtn.Visible = false;
        _okBtn.Visible = true;
        _skipBtn.Visible = false;
        _skipConfirmBox.Visible = false;
        RefreshHintLabel();
        SetBusy(false);
        // Revealed immediately, without the deferred settle.
        _dialoguePanel.Modulate = Colors.White;
        _dialoguePanel.Visible = true;

        // No target is involved here; with _currentStep null, UpdateLayoutNow measures at full
        // width and centers the panel.
        UpdateLayoutNow();
        // Re-run once more next frame so the text/visibility changes above are reflected in the
        // measured size.
        CallDeferred(nameof(UpdateLayoutNow));
    }

    /// <summary>
    /// Hides the dialogue box + highlight while a gameplay panel takes over the screen, so the
    /// tutorial dialogue and the panel never overlap. Re-show with
    /// <c>SetModalPassthrough(false)</c> when the panel closes.
    /// </summary>
    public void SetModalPassthrough(bool active)
    {
        // A repeated call with the same value returns early, so it doesn't hide things again or
        // restart the settle.
        if (_modalPassthrough == active)
        {
            return;
        }

        // The step, its message strings and LockEnabled are kept as they are; only visibility
        // changes.
        _modalPassthrough = active;
        if (active)
        {
            HideHighlight();
            HideBlockers();
            if (_dialoguePanel != null)
            {
                _dialoguePanel.Visible = false;
            }
        }
        else if (_currentStep != null && _dialoguePanel != null)
        {
            // Restores only when a step is active. With no step the panel simply stays hidden.
            _dialoguePanel.Visible = true;
            // Same deferred settle as a step transition, so the panel reappears already laid out.
            BeginLayoutSettle();
        }
    }

    /// <summary>
    /// Shows or hides the Next button as a retry button (with the given text) on Action steps.
    /// </summary>
    public void SetActionRetryButton(bool visible, string text = "Check")
    {
        // Only Action steps take a retry button; the call is ignored for Info steps, the offer and
        // the completed screen.
        if (_nextBtn == null || _currentStep == null || _currentStep.Kind != TutorialStepKind.Action)
        {
            return;
        }

        // Returns early when nothing changed, so callers can invoke this every frame without
        // reassigning the button.
        if (_nextBtn.Visible == visible && string.Equals(_nextBtn.Text, text, StringComparison.Ordinal))
        {
            return;
        }

        _nextBtn.Text = text;
        _nextBtn.Visible = visible;
    }

    public void ShowStatusMessage(string message)
    {
        // Null becomes empty, which hides the hint row unless a per-step hint is set.
        _statusMessage = message ?? string.Empty;
        RefreshHintLabel();
        // The hint row can change height when it appears or wraps; re-run the layout next frame
        // so the panel grows to fit it.
        CallDeferred(nameof(UpdateLayoutNow));
    }

    /// <summary>
    /// Per-step instruction hint, kept separate from <see cref="ShowStatusMessage"/> — it does not
    /// disturb <c>_statusMessage</c>, and takes precedence over it while set.
    /// </summary>
    public void SetHint(string hint)
    {
        // Null is treated as empty and an unchanged value returns early. Unlike ShowStatusMessage,
        // no deferred relayout is queued here.
        var normalized = hint ?? string.Empty;
        if (_hintMessage == normalized)
        {
            return;
        }
        _hintMessage = normalized;
        RefreshHintLabel();
    }

    /// <summary>
    /// Disables Next, Skip, Yes and both offer buttons while work is pending. OK and No are not
    /// touched.
    /// </summary>
    public void SetBusy(bool busy)
    {
        if (_nextBtn != null)
        {
            _nextBtn.Disabled = busy;
        }
        if (_skipBtn != null)
        {
            _skipBtn.Disabled = busy;
        }
        if (_skipYesBtn != null)
        {
            _skipYesBtn.Disabled = busy;
        }
        if (_offerStartBtn != null)
        {
            _offerStartBtn.Disabled = busy;
        }
        if (_offerSkipBtn != null)
        {
            _offerSkipBtn.Disabled = busy;
        }
    }

    public void HideAll()
    {
        // Full reset of step, mode, lock, camera pan and messages. Modulate goes back to white so
        // a settle cut short by this call can't leave the panel transparent the next time it is
        // shown.
        _currentStep = null;
        _isCompletedMode = false;
        _modalPassthrough = false;
        _cachedSide = null;
        LockEnabled = false;
        AllowCameraPan = false;
        _statusMessage = string.Empty;
        _hintMessage = string.Empty;
        HideHighlight();
        HideBlockers();
        if (_dialoguePanel != null)
        {
            _dialoguePanel.Visible = false;
            _dialoguePanel.Modulate = Colors.White;
        }
        if (_offerBackdrop != null)
        {
            _offerBackdrop.Visible = false;
        }
        if (_skipConfirmBox != null)
        {
            _skipConfirmBox.Visible = false;
        }
    }

    /// <summary>
    /// True if this point lands on the tutorial's own UI (offer backdrop or dialogue panel) or on
    /// an active input blocker.
    /// </summary>
    public bool IsPointerBlocked(Vector2 screenPoint)
    {
        // While the offer is up, every point counts as blocked, because the backdrop covers the
        // whole screen.
        if (_offerBackdrop != null && _offerBackdrop.Visible)
        {
            return true; // full-screen dim — swallows everything anyway
        }

        // Uses global rects, so screenPoint must be in the same screen coordinates as this layer's
        // controls.
        if (_dialoguePanel != null && _dialoguePanel.Visible && _dialoguePanel.GetGlobalRect().HasPoint(screenPoint))
        {
            return true;
        }

        if (_blockTop != null && _blockTop.Visible && _blockTop.GetGlobalRect().HasPoint(screenPoint))
        {
            return true;
        }
        if (_blockBottom != null && _blockBottom.Visible && _blockBottom.GetGlobalRect().HasPoint(screenPoint))
        {
            return true;
        }
        if (_blockLeft != null && _blockLeft.Visible && _blockLeft.GetGlobalRect().HasPoint(screenPoint))
        {
            return true;
        }
        if (_blockRight != null && _blockRight.Visible && _blockRight.GetGlobalRect().HasPoint(screenPoint))
        {
            return true;
        }

        // The hole blocker is visible only for non-interactive targets, so a point on an
        // interactive target falls through every check and returns false.
        if (_blockHole != null && _blockHole.Visible && _blockHole.GetGlobalRect().HasPoint(screenPoint))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True if <paramref name="screenPoint"/> falls on the narrator dialogue box or the offer
    /// dialog. Unlike <see cref="IsPointerBlocked"/>, this deliberately excludes the input
    /// blockers.
    /// </summary>
    public bool ContainsDialogueOrOfferPoint(Vector2 screenPoint)
    {
        // During the offer any point counts, since the backdrop covers the whole screen.
        if (_offerBackdrop != null && _offerBackdrop.Visible)
        {
            return true;
        }

        if (_dialoguePanel != null && _dialoguePanel.Visible && _dialoguePanel.GetGlobalRect().HasPoint(screenPoint))
        {
            return true;
        }

        return false;
    }

    public override void _Process(double delta)
    {
        if (IsOfferVisible || IsStepVisible)
        {
            // The tick runs before layout, so the owner can refresh whatever ResolveTarget reads
            // before this frame's UpdateLayoutNow uses it.
            OnProcessTick?.Invoke();
        }

        if (_dialoguePanel == null)
        {
            return;
        }

        // Keep following the live target every frame while a step is active, including while in
        // modal passthrough.
        if (_currentStep != null && (_dialoguePanel.Visible || _modalPassthrough))
        {
            // Relayout every frame follows a moving or resizing target. During passthrough this
            // keeps the panel hidden.
            UpdateLayoutNow();
            return;
        }

        if (_isCompletedMode && _dialoguePanel.Visible)
        {
            // The completed screen has no step, so each frame it only re-centres the panel and
            // makes sure no blocker is left up.
            HideBlockers();
            PositionDialogueCentered();
        }
    }

    private void OnViewportSizeChanged()
    {
        // Any resize invalidates the remembered side, since the space on each side has changed.
        _cachedSide = null;
        if (_dialoguePanel != null && _dialoguePanel.Visible)
        {
            UpdateLayoutNow();
        }
    }

    // ── Layout ──

    private void RefreshHintLabel()
    {
        if (_hintLabel == null)
        {
            return;
        }
        // The explicit per-step instruction outranks the status message; only one is shown.
        var hint = !string.IsNullOrEmpty(_hintMessage) ? _hintMessage : _statusMessage;
        // The label is hidden whenever both strings are empty, so an empty hint row takes no
        // height.
        _hintLabel.Text = hint;
        _hintLabel.Visible = !string.IsNullOrEmpty(hint);
    }

    private void RestoreNormalBodyLayout()
    {
        // Reverts ApplyScrollFallback so the body reports its full natural height at the next
        // measurement.
        if (_bodyLabel == null) return;
        _bodyLabel.FitContent = true;
        _bodyLabel.ScrollActive = false;
        _bodyLabel.CustomMinimumSize = Vector2.Zero;
    }

    private void HideHighlight()
    {
        if (_dimTop != null) _dimTop.Visible = false;
        if (_dimBottom != null) _dimBottom.Visible = false;
        if (_dimLeft != null) _dimLeft.Visible = false;
        if (_dimRight != null) _dimRight.Visible = false;
        if (_outline != null) _outline.Visible = false;
        if (_arrowLabel != null) _arrowLabel.Visible = false;
    }

    private void HideBlockers()
    {
        if (_blockTop != null) _blockTop.Visible = false;
        if (_blockBottom != null) _blockBottom.Visible = false;
        if (_blockLeft != null) _blockLeft.Visible = false;
        if (_blockRight != null) _blockRight.Visible = false;
        if (_blockHole != null) _blockHole.Visible = false;
    }

    /// <summary>
    /// Used when the lock is on but there is no usable hole: one blocker covers the whole viewport
    /// and the rest are hidden, so nothing under the overlay can be clicked.
    /// </summary>
    private void ShowFullScreenBlocker(Vector2 vpSize)
    {
        _blockTop.Visible = true;
        _blockTop.Position = Vector2.Zero;
        _blockTop.Size = vpSize;

        _blockBottom.Visible = false;
        _blockLeft.Visible = false;
        _blockRight.Visible = false;
        _blockHole.Visible = false;
    }

    private void UpdateBlockersForHole(Rect2 hole, Vector2 vpSize, bool interactive)
    {
        // With the lock off, every blocker is hidden and the hole geometry is ignored.
        if (!LockEnabled)
        {
            HideBlockers();
            return;
        }

        // Example: in an 800×600 viewport, hole (100,50) sized 200×80 gives top 800×50 at the
        // origin, bottom 800×470 at y 130, left 100×80 at (0,50) and right 500×80 at (300,50). A
        // blocker whose edge meets the viewport edge is hidden.
        float hx = hole.Position.X;
        float hy = hole.Position.Y;
        float hr = hole.End.X;
        float hb = hole.End.Y;

        _blockTop.Visible = hy > 0;
        _blockTop.Position = Vector2.Zero;
        _blockTop.Size = new Vector2(vpSize.X, hy);

        _blockBottom.Visible = hb < vpSize.Y;
        _blockBottom.Position = new Vector2(0f, hb);
        _blockBottom.Size = new Vector2(vpSize.X, Mathf.Max(0f, vpSize.Y - hb));

        _blockLeft.Visible = hx > 0 && hole.Size.Y > 0;
        _blockLeft.Position = new Vector2(0f, hy);
        _blockLeft.Size = new Vector2(hx, hole.Size.Y);

        _blockRight.Visible = hr < vpSize.X && hole.Size.Y > 0;
        _blockRight.Position = new Vector2(hr, hy);
        _blockRight.Size = new Vector2(Mathf.Max(0f, vpSize.X - hr), hole.Size.Y);

        // Covers the hole only for non-interactive targets, so a highlighted but passive target
        // can't be clicked.
        _blockHole.Visible = !interactive && hole.Size.X > 0 && hole.Size.Y > 0;
        _blockHole.Position = hole.Position;
        _blockHole.Size = hole.Size;
    }

    private float MeasureDialogueHeight(float width)
    {
        // The width goes into the minimum size so that wrapped labels report heights for exactly
        // this width.
        _dialoguePanel.CustomMinimumSize = new Vector2(width, 0f);
        // Collapse the height first so a panel left taller by an earlier pass (e.g. after
        // ApplyScrollFallback) doesn't report that stale height back.
        _dialoguePanel.Size = new Vector2(width, 0f);
        // The combined minimum height includes the panel style's margins, the label heights and
        // the separations.
        float h = _dialoguePanel.GetCombinedMinimumSize().Y;
        // Leaves the panel sized width × measured height, which callers may then override.
        _dialoguePanel.Size = new Vector2(width, h);
        return h;
    }

    private void UpdateLayoutNow()
    {
        var vp = GetViewport();
        // Runs while the panel is visible, or during passthrough so the passthrough branch below
        // can keep it hidden.
        if (vp == null || _dialoguePanel == null || (!_dialoguePanel.Visible && !_modalPassthrough))
        {
            return;
        }

        Vector2 vpSize = vp.GetVisibleRect().Size;
        float maxW = Mathf.Min(MaxDialogueWidth, Mathf.Max(MinDialogueWidth, vpSize.X - ArrowGap));

        // The completed screen has no step: no highlight or blockers, just a full-width measure
        // and a centered box.
        if (_currentStep == null)
        {
            HideHighlight();
            HideBlockers();
            RestoreNormalBodyLayout();
            MeasureDialogueHeight(maxW);
            PositionDialogueCentered();
            return;
        }

        // Resolved before the passthrough check, so ResolveTarget is still called every frame
        // during passthrough.
        TutorialTargetInfo? maybeTarget = ResolveTarget?.Invoke(_currentStep);

        // While in modal passthrough the dialogue box and highlight stand down entirely.
        if (_modalPassthrough)
        {
            HideHighlight();
            HideBlockers();
            _dialoguePanel.Visible = false;
            return;
        }

        // No target: the highlight is gone and, with the lock on, the whole screen is blocked, so
        // the player can only use the dialogue.
        if (!maybeTarget.HasValue)
        {
            HideHighlight();
            if (LockEnabled)
            {
                ShowFullScreenBlocker(vpSize);
            }
            else
            {
                HideBlockers();
            }

            RestoreNormalBodyLayout();
            float noTargetHeight = MeasureDialogueHeight(maxW);
            Vector2 noTargetBox = new Vector2(maxW, noTargetHeight);

            // A TargetKey of "none" marks a step with no target, which is centered. Any other key
            // that resolves to nothing gets its panel placed 76 px above the bottom edge.
            if (string.Equals(_currentStep.TargetKey, "none", StringComparison.Ordinal))
            {
                PositionDialogueCentered();
            }
            else
            {
                // A named target key that resolved to nothing (control hidden/missing) is
                // anchored near the bottom of the screen rather than centered.
                float botX = (vpSize.X - noTargetBox.X) * 0.5f;
                // After this, ClampBoxPosition keeps the box 12 px inside each edge.
                float botY = vpSize.Y - noTargetBox.Y - 76f;
                _dialoguePanel.Position = ClampBoxPosition(new Vector2(botX, botY), noTargetBox, vpSize);
            }
            return;
        }

        TutorialTargetInfo target = maybeTarget.Value;
        Rect2 highlight = target.Highlight;
        // The hole is the highlight grown by 4 and clamped into the viewport, with right and
        // bottom kept at or beyond left and top. Example: highlight (-10,20) sized 50×30 gives the
        // hole (0,16) sized 44×38.
        float padLeft = Mathf.Clamp(highlight.Position.X - HighlightPadding, 0f, vpSize.X);
        float padTop = Mathf.Clamp(highlight.Position.Y - HighlightPadding, 0f, vpSize.Y);
        float padRight = Mathf.Clamp(highlight.End.X + HighlightPadding, padLeft, vpSize.X);
        float padBottom = Mathf.Clamp(highlight.End.Y + HighlightPadding, padTop, vpSize.Y);
        var hole = new Rect2(padLeft, padTop, padRight - padLeft, padBottom - padTop);

        // A hole under 2 px in either direction, for example a target pushed fully off screen and
        // clamped flat against an edge, is handled like a missing target with a bottom-anchored
        // panel.
        if (hole.Size.X < 2 || hole.Size.Y < 2)
        {
            HideHighlight();
            if (LockEnabled)
            {
                ShowFullScreenBlocker(vpSize);
            }
            else
            {
                HideBlockers();
            }
            RestoreNormalBodyLayout();
            float fallbackHeight = MeasureDialogueHeight(maxW);
            Vector2 fallbackBox = new Vector2(maxW, fallbackHeight);
            float fallbackX = (vpSize.X - fallbackBox.X) * 0.5f;
            float fallbackY = vpSize.Y - fallbackBox.Y - 76f;
            _dialoguePanel.Position = ClampBoxPosition(new Vector2(fallbackX, fallbackY), fallbackBox, vpSize);
            return;
        }

        // Dim rects use the same geometry as UpdateBlockersForHole but are shown whatever
        // LockEnabled says.
        _dimTop.Visible = hole.Position.Y > 0;
        _dimTop.Position = Vector2.Zero;
        _dimTop.Size = new Vector2(vpSize.X, hole.Position.Y);

        _dimBottom.Visible = hole.End.Y < vpSize.Y;
        _dimBottom.Position = new Vector2(0f, hole.End.Y);
        _dimBottom.Size = new Vector2(vpSize.X, Mathf.Max(0f, vpSize.Y - hole.End.Y));

        _dimLeft.Visible = hole.Position.X > 0 && hole.Size.Y > 0;
        _dimLeft.Position = new Vector2(0f, hole.Position.Y);
        _dimLeft.Size = new Vector2(hole.Position.X, hole.Size.Y);

        _dimRight.Visible = hole.End.X < vpSize.X && hole.Size.Y > 0;
        _dimRight.Position = new Vector2(hole.End.X, hole.Position.Y);
        _dimRight.Size = new Vector2(Mathf.Max(0f, vpSize.X - hole.End.X), hole.Size.Y);

        _outline.Visible = true;
        // The outline rect is the hole grown by 2 px on each side; QueueRedraw also keeps its
        // pulse animating.
        _outline.Position = hole.Position - new Vector2(2f, 2f);
        _outline.Size = hole.Size + new Vector2(4f, 4f);
        _outline.QueueRedraw();

        UpdateBlockersForHole(hole, vpSize, target.Interactive);

        // The avoid rect, grown by 8 and clamped to the screen, is what the callout must not
        // overlap. The box is centred on the hole, not on the avoid rect.
        Rect2 avoid = ClampRectToViewport(target.Avoid.Grow(AvoidPadding), vpSize);

        // The width is measured with the scroll fallback undone each pass, so a scrolled state
        // from an earlier frame doesn't shrink this measurement.
        RestoreNormalBodyLayout();
        float measuredH = MeasureDialogueHeight(maxW);

        // Try the previously-chosen placement first so the callout doesn't jump between sides;
        // fall back to the ordered search when it no longer fits.
        CalloutSide? chosenSide = null;
        Rect2 chosenRect = default;
        // The remembered side is tried first at full width; it is kept only if its box still fits.
        if (_cachedSide.HasValue)
        {
            Rect2 cachedBox = ComputeBoxRectForSide(_cachedSide.Value, avoid, hole, maxW, measuredH, vpSize);
            if (BoxFits(cachedBox, avoid, vpSize))
            {
                chosenSide = _cachedSide;
                chosenRect = cachedBox;
            }
        }

        if (chosenSide == null)
        {
            // Every side tries the same maxW × measuredH box, so only the position differs between
            // candidates.
            foreach (CalloutSide side in SideOrder)
            {
                Rect2 box = ComputeBoxRectForSide(side, avoid, hole, maxW, measuredH, vpSize);
                if (BoxFits(box, avoid, vpSize))
                {
                    chosenSide = side;
                    chosenRect = box;
                    break;
                }
            }
        }

        // No side fits. The four free spans are measured beyond the avoid rect after subtracting
        // the margin and ArrowGap, and these can be negative. The largest wins, and a tie keeps
        // the earlier side in Right, Left, Below, Above order because the comparisons are strict.
        if (chosenSide == null)
        {
            // No ideal side fits; pick the one with the most contiguous space and clamp the
            // callout into the viewport, scrolling body text if the content still overflows.
            float sRight = vpSize.X - ViewportMargin - avoid.End.X - ArrowGap;
            float sLeft = avoid.Position.X - ArrowGap - ViewportMargin;
            float sBelow = vpSize.Y - ViewportMargin - avoid.End.Y - ArrowGap;
            float sAbove = avoid.Position.Y - ArrowGap - ViewportMargin;

            CalloutSide best = CalloutSide.Right;
            float bestSpace = sRight;
            if (sLeft > bestSpace)
            {
                bestSpace = sLeft;
                best = CalloutSide.Left;
            }
            if (sBelow > bestSpace)
            {
                bestSpace = sBelow;
                best = CalloutSide.Below;
            }
            if (sAbove > bestSpace)
            {
                bestSpace = sAbove;
                best = CalloutSide.Above;
            }

            chosenSide = best;

            if (best == CalloutSide.Left || best == CalloutSide.Right)
            {
                // For a Left or Right box, the free span becomes its width, clamped to 220–420.
                // The height is capped at the viewport height minus 24 (at least 80), and beyond
                // that cap the body scrolls.
                float boxW = Mathf.Clamp(bestSpace, MinDialogueWidth, MaxDialogueWidth);
                float boxH = MeasureDialogueHeight(boxW);
                float maxH = Mathf.Max(80f, vpSize.Y - ArrowGap);
                if (boxH > maxH)
                {
                    ApplyScrollFallback(boxW, boxH, maxH);
                    // After the fallback, the height is whichever is smaller: the new combined
                    // minimum or the cap.
                    boxH = Mathf.Min(_dialoguePanel.GetCombinedMinimumSize().Y, maxH);
                    _dialoguePanel.Size = new Vector2(boxW, boxH);
                }

                // Only y is clamped on this path; x sits against the avoid rect as on the fitted
                // path.
                float x = best == CalloutSide.Right
                    ? avoid.End.X + ArrowGap
                    : avoid.Position.X - ArrowGap - boxW;
                float centerY = hole.GetCenter().Y - boxH * 0.5f;
                // The Max keeps the clamp range valid when the box is taller than the viewport
                // minus margins; y then stays at the margin.
                float y = Mathf.Clamp(centerY, ViewportMargin, Mathf.Max(ViewportMargin, vpSize.Y - boxH - ViewportMargin));
                chosenRect = new Rect2(x, y, boxW, boxH);
            }
            else
            {
                // For Above or Below, the width stays maxW and the free span (at least 80) caps
                // the height. Taller content triggers the scroll fallback at that cap.
                float maxW2 = Mathf.Max(80f, bestSpace);
                float boxH = measuredH;
                if (boxH > maxW2)
                {
                    ApplyScrollFallback(maxW, boxH, maxW2);
                    boxH = Mathf.Min(_dialoguePanel.GetCombinedMinimumSize().Y, maxW2);
                    _dialoguePanel.Size = new Vector2(maxW, boxH);
                }

                float y = best == CalloutSide.Below
                    ? avoid.End.Y + ArrowGap
                    : avoid.Position.Y - ArrowGap - boxH;
                // The box is centred horizontally on the hole and clamped between the margins.
                float centerX = hole.GetCenter().X - maxW * 0.5f;
                float x = Mathf.Clamp(centerX, ViewportMargin, Mathf.Max(ViewportMargin, vpSize.X - maxW - ViewportMargin));
                chosenRect = new Rect2(x, y, maxW, boxH);
            }
        }

        // Whatever side was chosen, including the fallback one, is remembered and tried first on
        // the next frame.
        _cachedSide = chosenSide;
        _dialoguePanel.Position = chosenRect.Position;
        _dialoguePanel.Size = chosenRect.Size;

        // chosenSide always has a value here, because the fallback above assigns one.
        PositionArrow(chosenSide.Value, chosenRect, avoid, hole, vpSize);
    }

    /// <summary>
    /// Chrome is the total height minus the body's natural height, and the body is capped at
    /// max(40, maxH − chrome). Example: total 500, body 380, maxH 300 gives chrome 120, a body of
    /// 180 and a panel set to width × 300.
    /// </summary>
    private void ApplyScrollFallback(float width, float currentTotalH, float maxH)
    {
        float bodyNatural = _bodyLabel.GetCombinedMinimumSize().Y;
        float chrome = Mathf.Max(0f, currentTotalH - bodyNatural);
        float capped = Mathf.Max(40f, maxH - chrome);
        _bodyLabel.FitContent = false;
        _bodyLabel.ScrollActive = true;
        _bodyLabel.CustomMinimumSize = new Vector2(0f, capped);
        _dialoguePanel.CustomMinimumSize = new Vector2(width, 0f);
        _dialoguePanel.Size = new Vector2(width, maxH);
    }

    /// <summary>
    /// Where a callout box for the given side would land, centered on the highlight along the
    /// other axis and clamped into the viewport margins.
    /// </summary>
    private static Rect2 ComputeBoxRectForSide(CalloutSide side, Rect2 avoid, Rect2 highlight, float w, float h, Vector2 vpSize)
    {
        // Along the other axis, the box is centred on the highlight and clamped. Along the
        // placement axis it is not clamped, which leaves BoxFits to reject boxes that leave the
        // viewport.
        Vector2 center = highlight.GetCenter();
        // The Max keeps the clamp range from inverting in a narrow viewport; the box then pins to
        // the margin.
        float maxX = Mathf.Max(ViewportMargin, vpSize.X - w - ViewportMargin);
        float maxY = Mathf.Max(ViewportMargin, vpSize.Y - h - ViewportMargin);
        switch (side)
        {
            case CalloutSide.Right:
                return new Rect2(avoid.End.X + ArrowGap, Mathf.Clamp(center.Y - h * 0.5f, ViewportMargin, maxY), w, h);
            case CalloutSide.Left:
                return new Rect2(avoid.Position.X - ArrowGap - w, Mathf.Clamp(center.Y - h * 0.5f, ViewportMargin, maxY), w, h);
            case CalloutSide.Below:
                return new Rect2(Mathf.Clamp(center.X - w * 0.5f, ViewportMargin, maxX), avoid.End.Y + ArrowGap, w, h);
            default:
                return new Rect2(Mathf.Clamp(center.X - w * 0.5f, ViewportMargin, maxX), avoid.Position.Y - ArrowGap - h, w, h);
        }
    }

    private static bool BoxFits(Rect2 box, Rect2 avoid, Vector2 vpSize)
    {
        // Allows half a pixel of tolerance at each margin, so float rounding doesn't reject an
        // exact fit. Any overlap with the avoid rect fails.
        if (box.Position.X < ViewportMargin - 0.5f) return false;
        if (box.Position.Y < ViewportMargin - 0.5f) return false;
        if (box.End.X > vpSize.X - ViewportMargin + 0.5f) return false;
        if (box.End.Y > vpSize.Y - ViewportMargin + 0.5f) return false;
        if (box.Intersects(avoid)) return false;
        return true;
    }

    private void PositionArrow(CalloutSide side, Rect2 box, Rect2 avoid, Rect2 highlight, Vector2 vpSize)
    {
        _arrowLabel.Visible = true;
        // The glyph points from the box toward the target: a box on the Left gets a right-pointing
        // arrow, and so on.
        _arrowLabel.Text = side switch
        {
            CalloutSide.Left => "▶",
            CalloutSide.Right => "◀",
            CalloutSide.Below => "▲",
            _ => "▼",
        };

        Vector2 arrowSize = _arrowLabel.GetCombinedMinimumSize();
        Vector2 targetCenter = highlight.GetCenter();
        float arrowX;
        float arrowY;

        if (side == CalloutSide.Right || side == CalloutSide.Left)
        {
            // The arrow is centred in the ArrowGap strip. For Left the strip starts at the box's
            // right edge, for Right at the avoid rect's right edge. Example: an arrow 14 wide sits
            // 5 px into the 24 px gap.
            arrowX = side == CalloutSide.Left
                ? box.End.X + (ArrowGap - arrowSize.X) * 0.5f
                : avoid.End.X + (ArrowGap - arrowSize.X) * 0.5f;
            float center = box.Position.Y + 4f;
            // The arrow slides along the box edge to line up with the target centre, kept 4 px
            // inside the box ends; the Max holds the range valid when the box is shorter than the
            // arrow plus 8.
            float side2 = Mathf.Max(center, box.End.Y - arrowSize.Y - 4f);
            arrowY = Mathf.Clamp(targetCenter.Y - arrowSize.Y * 0.5f, center, side2);
        }
        else
        {
            arrowY = side == CalloutSide.Below
                ? avoid.End.Y + (ArrowGap - arrowSize.Y) * 0.5f
                : box.End.Y + (ArrowGap - arrowSize.Y) * 0.5f;
            float center = box.Position.X + 4f;
            float side2 = Mathf.Max(center, box.End.X - arrowSize.X - 4f);
            arrowX = Mathf.Clamp(targetCenter.X - arrowSize.X * 0.5f, center, side2);
        }

        // A final clamp keeps the arrow at least 2 px inside the viewport, even when the fallback
        // box overhangs it.
        arrowX = Mathf.Clamp(arrowX, 2f, Mathf.Max(2f, vpSize.X - arrowSize.X - 2f));
        arrowY = Mathf.Clamp(arrowY, 2f, Mathf.Max(2f, vpSize.Y - arrowSize.Y - 2f));
        _arrowLabel.Position = new Vector2(arrowX, arrowY);
    }

    private static Rect2 ClampRectToViewport(Rect2 rect, Vector2 vpSize)
    {
        // Keeps a non-negative size; a rect fully off one side collapses to zero width or height
        // at that edge.
        float x0 = Mathf.Clamp(rect.Position.X, 0f, vpSize.X);
        float y0 = Mathf.Clamp(rect.Position.Y, 0f, vpSize.Y);
        float x1 = Mathf.Clamp(rect.End.X, x0, vpSize.X);
        float y1 = Mathf.Clamp(rect.End.Y, y0, vpSize.Y);
        return new Rect2(x0, y0, x1 - x0, y1 - y0);
    }

    private void PositionDialogueCentered()
    {
        var vp = GetViewport();
        if (vp == null || _dialoguePanel == null) return;

        Vector2 vpSize = vp.GetVisibleRect().Size;
        // Uses the panel's current size, so callers normally measure it first.
        Vector2 boxSize = _dialoguePanel.Size;
        // A panel that hasn't been sized yet is measured from its content instead.
        if (boxSize.Y < 40f)
        {
            boxSize = _dialoguePanel.GetCombinedMinimumSize();
        }

        float centerX = (vpSize.X - boxSize.X) * 0.5f;
        float centerY = (vpSize.Y - boxSize.Y) * 0.5f;
        _dialoguePanel.Position = ClampBoxPosition(new Vector2(centerX, centerY), boxSize, vpSize);
    }

    private static Vector2 ClampBoxPosition(Vector2 pos, Vector2 boxSize, Vector2 vpSize)
    {
        // The top-left corner is clamped so the box stays 12 px inside. A box larger than the
        // viewport minus margins pins to the top-left margin.
        float maxX = Mathf.Max(ViewportMargin, vpSize.X - boxSize.X - ViewportMargin);
        float maxY = Mathf.Max(ViewportMargin, vpSize.Y - boxSize.Y - ViewportMargin);
        return new Vector2(
            Mathf.Clamp(pos.X, ViewportMargin, maxX),
            Mathf.Clamp(pos.Y, ViewportMargin, maxY));
    }

    /// <summary>
    /// Values follow SideOrder. The default branches in ComputeBoxRectForSide and in the arrow
    /// glyph switch handle Above.
    /// </summary>
    private enum CalloutSide
    {
        Right = 0,
        Left = 1,
        Below = 2,
        Above = 3,
    }
}
