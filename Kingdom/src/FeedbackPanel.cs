/*
 * Builds a Godot panel where the player picks a bug, idea or feedback category, types a message of
 * up to 1000 characters and sends it through NetworkClient. All controls are created once in the
 * constructor. Typing runs through OnTextChanged, which trims overlong text and refreshes the
 * counter and Send button. Send starts SendAsync, which marks the panel in flight and builds a
 * request from the category, the text and ContextProvider. After the reply it either clears and
 * hides the panel with a toast or shows the error. Open and CenterInViewport size and place the
 * panel, and ResetForNewSession clears the text and the in-flight state.
 */
using System;
using System.Threading.Tasks;
using Godot;
using Kingdom.Client.Content;
using Kingdom.Shared.Feedback;
using Kingdom.Client.UI;

public partial class FeedbackPanel : PanelContainer
{
    /// <summary>
    /// Character limit for the message. OnTextChanged cuts text to this length and the counter
    /// shows it as the denominator.
    /// </summary>
    private const int MaxLength = 1000;

    private Button _bugChip = null!;
    private Button _ideaChip = null!;
    private Button _feedbackChip = null!;
    private Label _hintLabel = null!;
    private TextEdit _textEdit = null!;
    private Label _counterLabel = null!;
    private Label _errorLabel = null!;
    private Button _sendButton = null!;

    /// <summary>
    /// Category sent with the request. It starts as "feedback" to match the chip pressed in
    /// BuildUi, and only ApplyCategorySelection changes it.
    /// </summary>
    private string _selectedCategory = "feedback";
    /// <summary>
    /// True from the start of SendAsync until its reply is handled. It keeps Send disabled and
    /// makes OnSendPressed ignore presses, so one message is not submitted twice.
    /// </summary>
    private bool _inFlight;
    /// <summary>
    /// Re-entry guard: assigning _textEdit.Text inside OnTextChanged can raise TextChanged again,
    /// and this flag makes that nested call return at once.
    /// </summary>
    private bool _clampingText;

    /// <summary>
    /// Read at send time for the view and the map and home coordinates. If it is unset, SendAsync
    /// uses a "city" context with null coordinates.
    /// </summary>
    public Func<FeedbackContext> ContextProvider { get; set; }
    public Action<string, bool> Toast { get; set; }

    /// <summary>
    /// Starts hidden until Open is called. MouseFilter Stop keeps clicks on the panel from reaching
    /// controls underneath.
    /// </summary>
    public FeedbackPanel()
    {
        Name = "FeedbackPanel";
        Visible = false;
        ZIndex = 40;
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", UiStyle.PanelBox());
        // Controls exist from construction, so Open and ResetForNewSession can use the fields
        // before the panel enters the scene tree.
        BuildUi();
    }

    private void BuildUi()
    {
        var rootVBox = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        rootVBox.AddThemeConstantOverride("separation", 10);
        AddChild(rootVBox);

        var headerRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        headerRow.AddThemeConstantOverride("separation", 10);
        rootVBox.AddChild(headerRow);

        var title = new Label
        {
            Text = "💬 Feedback",
            ThemeTypeVariation = "TitleLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerRow.AddChild(title);

        var closeButton = UiStyle.CloseButton();
        closeButton.Pressed += () => Visible = false;
        headerRow.AddChild(closeButton);

        var chipRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        chipRow.AddThemeConstantOverride("separation", 10);
        rootVBox.AddChild(chipRow);

        // Sharing one ButtonGroup makes the three toggle chips mutually exclusive: pressing one
        // releases the others.
        var buttonGroup = new ButtonGroup();
        _bugChip = CreateCategoryChip("🐞 Bug", "bug", buttonGroup);
        _ideaChip = CreateCategoryChip("💡 Idea", "idea", buttonGroup);
        _feedbackChip = CreateCategoryChip("💬 Feedback", "feedback", buttonGroup);
        chipRow.AddChild(_bugChip);
        chipRow.AddChild(_ideaChip);
        chipRow.AddChild(_feedbackChip);

        _hintLabel = new Label
        {
            Text = "Tell us what you think.",
            ThemeTypeVariation = "MutedLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        rootVBox.AddChild(_hintLabel);

        _textEdit = new TextEdit
        {
            CustomMinimumSize = new Vector2(0, 160),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            WrapMode = TextEdit.LineWrappingMode.Boundary,
            PlaceholderText = "Type here..."
        };
        _textEdit.AddThemeStyleboxOverride("normal", UiStyle.Box(UiStyle.CardBg, UiStyle.CardBorder, 10, 1, 10, 8));
        _textEdit.AddThemeStyleboxOverride("focus", UiStyle.Box(UiStyle.CardBg, UiStyle.Accent, 10, 2, 10, 8));
        _textEdit.AddThemeColorOverride("font_color", UiStyle.Text);
        _textEdit.AddThemeColorOverride("font_placeholder_color", UiStyle.TextMuted);
        _textEdit.AddThemeFontSizeOverride("font_size", 16);
        _textEdit.TextChanged += OnTextChanged;
        rootVBox.AddChild(_textEdit);

        _counterLabel = new Label
        {
            Text = $"0 / {MaxLength}",
            ThemeTypeVariation = "MutedLabel",
            HorizontalAlignment = HorizontalAlignment.Right,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        rootVBox.AddChild(_counterLabel);

        _errorLabel = new Label
        {
            Visible = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _errorLabel.AddThemeColorOverride("font_color", UiStyle.Danger);
        _errorLabel.AddThemeFontSizeOverride("font_size", 14);
        rootVBox.AddChild(_errorLabel);

        _sendButton = new Button
        {
            Text = "Send",
            ThemeTypeVariation = "PrimaryButton",
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Disabled = true
        };
        _sendButton.Pressed += OnSendPressed;
        rootVBox.AddChild(_sendButton);

        // The explicit ApplyCategorySelection call sets the hint and chip styles whether or not
        // setting ButtonPressed fires the Toggled handler.
        _feedbackChip.ButtonPressed = true;
        ApplyCategorySelection("feedback");
        // The text starts empty, so the counter reads "0 / 1000" and Send stays disabled.
        UpdateCounterAndSendState();
    }

    private Button CreateCategoryChip(string label, string category, ButtonGroup group)
    {
        var button = new Button
        {
            Text = label,
            ToggleMode = true,
            ButtonGroup = group,
            CustomMinimumSize = new Vector2(0, 48),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = false
        };

        var btn = button;
        UiStyle.SetTabActive(btn, false);
        // Toggled fires both for the chip being pressed and for the one the group releases.
        // Styling follows each state, but only the pressed chip changes the category.
        btn.Toggled += (pressed) =>
        {
            UiStyle.SetTabActive(btn, pressed);
            if (pressed)
            {
                ApplyCategorySelection(category);
            }
        };
        return button;
    }

    private void ApplyCategorySelection(string category)
    {
        _selectedCategory = category;
        // Restyles all three chips from their actual pressed state, so styles stay consistent even
        // when this is called directly rather than from a Toggled event.
        UiStyle.SetTabActive(_bugChip, _bugChip.ButtonPressed);
        UiStyle.SetTabActive(_ideaChip, _ideaChip.ButtonPressed);
        UiStyle.SetTabActive(_feedbackChip, _feedbackChip.ButtonPressed);

        // Any category other than bug or idea gets the generic hint.
        _hintLabel.Text = category switch
        {
            "bug" => "What went wrong?",
            "idea" => "What should we add?",
            _ => "Tell us what you think.",
        };
    }

    private void OnTextChanged()
    {
        if (_clampingText)
        {
            return;
        }

        // A paste that makes 1005 characters is cut to the first 1000. The caret is then put at
        // the end of the last line, so typing continues after the kept text.
        if (_textEdit.Text.Length > MaxLength)
        {
            _clampingText = true;
            try
            {
                _textEdit.Text = _textEdit.Text.Substring(0, MaxLength);
                var lastLine = Math.Max(0, _textEdit.GetLineCount() - 1);
                _textEdit.SetCaretLine(lastLine, adjustViewport: true, canBeHidden: true);
                _textEdit.SetCaretColumn(_textEdit.GetLine(lastLine).Length);
            }
            finally
            {
                // The finally block clears the guard even if a caret call throws, so later edits
                // are still handled.
                _clampingText = false;
            }
        }

        UpdateCounterAndSendState();
    }

    private void UpdateCounterAndSendState()
    {
        var length = _textEdit.Text.Length;
        _counterLabel.Text = $"{length} / {MaxLength}";
        // The counter turns the Danger colour at 950 characters, the last 50 before the limit, and
        // loses the override below that.
        if (length >= 950)
        {
            _counterLabel.AddThemeColorOverride("font_color", UiStyle.Danger);
        }
        else
        {
            _counterLabel.RemoveThemeColorOverride("font_color");
        }

        // Send needs at least 5 characters after trimming. For example, "  hi  " trims to 2 and
        // stays disabled. Send is also disabled while a request is pending.
        _sendButton.Disabled = _inFlight || _textEdit.Text.Trim().Length < 5;
    }

    private void OnSendPressed()
    {
        // Repeats the button's own rule, so a press arriving while the state has changed still
        // cannot send short text or a second request.
        if (_inFlight || _textEdit.Text.Trim().Length < 5)
        {
            return;
        }

        // The task is discarded: the handler returns at once, and SendAsync carries on across its
        // await.
        _ = SendAsync();
    }

    private async Task SendAsync()
    {
        // Set before the await, so presses during the network call are ignored.
        _inFlight = true;
        _errorLabel.Visible = false;
        _errorLabel.Text = string.Empty;
        _sendButton.Text = "Sending...";
        _sendButton.Disabled = true;

        var context = ContextProvider != null
            ? ContextProvider()
            : new FeedbackContext("city", null, null, null, null);

        var request = new SubmitFeedbackRequest(
            Category: _selectedCategory,
            Message: _textEdit.Text,
            ClientVersion: NetworkClient.ClientVersion,
            ClientBuild: Kingdom.Shared.Versioning.VersionInfo.ClientBuild,
            Platform: ContentStreamingService.DetectRuntimePlatform(),
            View: context.View,
            MapX: context.MapX,
            MapY: context.MapY,
            HomeX: context.HomeX,
            HomeY: context.HomeY);

        // The panel may have been freed while awaiting. The IsInstanceValid check stops the code
        // from touching disposed controls.
        var result = await NetworkClient.Instance.SubmitFeedbackAsync(request);
        if (!IsInstanceValid(this))
        {
            return;
        }

        _inFlight = false;
        _sendButton.Text = "Send";

        // On success the text is cleared and the counter refreshed explicitly. Then the panel
        // hides and Toast, if set, gets the thanks message with false.
        if (result.Success)
        {
            _textEdit.Text = string.Empty;
            _errorLabel.Visible = false;
            _errorLabel.Text = string.Empty;
            UpdateCounterAndSendState();
            Visible = false;
            Toast?.Invoke("Thanks! We got it 💌", false);
        }
        else
        {
            // Uses the server's message when it is not blank, otherwise a generic one. The typed
            // text is kept so the player can retry.
            _errorLabel.Text = string.IsNullOrWhiteSpace(result.Message)
                ? "Couldn't send. Try again."
                : result.Message;
            _errorLabel.Visible = true;
            UpdateCounterAndSendState();
        }
    }

    public void CenterInViewport(Vector2 viewportSize)
    {
        // For a 1280-wide viewport: 1264, capped at 480. For a 250-wide viewport: 234, raised to
        // 280, so the panel never goes below 280 even when wider than the viewport.
        var width = Mathf.Min(480f, Mathf.Max(280f, viewportSize.X - 16f));
        CustomMinimumSize = new Vector2(width, 0);
        // Shrinking to the minimum first makes GetCombinedMinimumSize reflect the new width rather
        // than an older, larger size.
        ResetSize();

        var minSize = GetCombinedMinimumSize();
        // Height is the content's minimum height, capped at the viewport height minus 16 but never
        // below 200. ClipContents hides any overflow.
        var panelSize = new Vector2(
            Mathf.Min(Mathf.Max(width, minSize.X), Mathf.Max(280f, viewportSize.X - 16f)),
            Mathf.Min(minSize.Y, Mathf.Max(200f, viewportSize.Y - 16f)));
        Size = panelSize;
        // Centres the panel but keeps it at least 8 px from the top and left. For example,
        // 1280x720 with a 480x400 panel gives (400, 160).
        Position = new Vector2(
            Mathf.Max(8f, (viewportSize.X - panelSize.X) / 2f),
            Mathf.Max(8f, (viewportSize.Y - panelSize.Y) / 2f));
    }

    /// <summary>
    /// Clears the last error but keeps any typed text and the chosen category. The panel is made
    /// visible before it is centred.
    /// </summary>
    public void Open(Vector2 viewportSize)
    {
        _errorLabel.Visible = false;
        _errorLabel.Text = string.Empty;
        Visible = true;
        CenterInViewport(viewportSize);
        UpdateCounterAndSendState();
        if (OS.GetName() != "Android" && OS.GetName() != "iOS")
        {
            _textEdit.GrabFocus();
        }
    }

    /// <summary>
    /// Clears the text, the error and the in-flight flag, and restores the button label. It leaves
    /// the category and visibility as they are.
    /// </summary>
    public void ResetForNewSession()
    {
        _inFlight = false;
        _sendButton.Text = "Send";
        _textEdit.Text = string.Empty;
        _errorLabel.Visible = false;
        _errorLabel.Text = string.Empty;
        UpdateCounterAndSendState();
    }
}
