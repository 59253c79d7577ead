/*
 * Builds a hidden About panel in code that shows client, build, server and content versions,
 * platform and environment, and lets callers refresh and show it. The constructor creates every
 * label through BuildUi, so UpdateVersions and OpenCentered work only after construction. The
 * server and content fields feed both their grid rows and the summary line, which is rebuilt from
 * them on each update. OpenCentered shows, sizes and centres the panel, while both close buttons
 * only hide it so it can be opened again.
 */
using System;
using Godot;

namespace Kingdom.Client.Content;

/// <summary>
/// An "About" panel that exposes client/server/content versions, platform, environment,
/// and dev-override presence.
/// </summary>
public sealed partial class AboutModalPanel : PanelContainer
{
    /// <summary>
    /// Assigned in BuildUi during construction; the null! initialisers only satisfy nullability
    /// until then.
    /// </summary>
    private Label _summaryLabel = null!;
    private Label _devOverrideLabel = null!;
    private Label _clientVersionLabel = null!;
    private Label _clientBuildLabel = null!;
    private Label _serverVersionLabel = null!;
    private Label _contentVersionLabel = null!;
    private Label _platformLabel = null!;
    private Label _environmentLabel = null!;
    private Button _closeButton = null!;

    /// <summary>
    /// Starting values shown until UpdateVersions supplies others; both feed the grid rows and
    /// FormatSummaryLine.
    /// </summary>
    private int _currentContentVersion = 0;
    private string _currentServerVersion = "1.6.1";

    public AboutModalPanel()
    {
        Name = nameof(AboutModalPanel);
        Visible = false;
        ClipContents = true;
        // Stop keeps clicks on the panel from reaching controls behind it.
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(460, 0);
        AddThemeStyleboxOverride("panel", UiStyle.PanelBox());
        // Built in the constructor, so UpdateVersions can fill the labels before the panel is ever
        // shown.
        BuildUi();
    }

    private void BuildUi()
    {
        var root = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 10);
        AddChild(root);

        var header = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        header.AddThemeConstantOverride("separation", 10);
        root.AddChild(header);

        var title = new Label
        {
            Text = "ℹ️ About",
            ThemeTypeVariation = "TitleLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.AddChild(title);

        var x = UiStyle.CloseButton();
        // Hides without freeing, so the same instance and its labels are reused on the next open.
        x.Pressed += () => Visible = false;
        header.AddChild(x);

        _summaryLabel = new Label
        {
            Text = FormatSummaryLine(),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = "Content is the data/art pack set; it updates at launch without reinstalling the app.",
        };
        root.AddChild(_summaryLabel);

        // Initial visibility comes from the resolver; UpdateVersions re-evaluates it on each call.
        _devOverrideLabel = new Label
        {
            Text = "Dev content override",
            ThemeTypeVariation = "MutedLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Visible = ContentPathResolver.HasDevOverrideActive(),
        };
        root.AddChild(_devOverrideLabel);

        root.AddChild(new HSeparator());

        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 8);
        root.AddChild(grid);

        // With two columns, each AddRow fills exactly one row, so call order sets row order; the
        // client version text is fixed and UpdateVersions never changes it.
        AddRow(grid, "Client", out _clientVersionLabel, "v1.2.9");
        AddRow(grid, "Build", out _clientBuildLabel, "Build 121");
        AddRow(grid, "Server", out _serverVersionLabel, "v" + _currentServerVersion);
        AddRow(grid, "Content", out _contentVersionLabel, $"Content {_currentContentVersion}");
        _contentVersionLabel.TooltipText =
            "Content is the data/art pack set; it updates at launch without reinstalling the app.";
        AddRow(grid, "Platform", out _platformLabel, ContentStreamingService.DetectRuntimePlatform());
        AddRow(grid, "Environment", out _environmentLabel, ContentSecurityConfig.ExpectedEnvironment);

        root.AddChild(new HSeparator());

        var info = new Label
        {
            Text = "Content updates download automatically at launch.",
            ThemeTypeVariation = "MutedLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = "Content is the data/art pack set; it updates at launch without reinstalling the app.",
        };
        root.AddChild(info);

        _closeButton = new Button { Text = "Close" };
        _closeButton.CustomMinimumSize = new Vector2(140, 48);
        _closeButton.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _closeButton.Pressed += () => Visible = false;
        root.AddChild(_closeButton);
    }

    private string FormatSummaryLine()
    {
        // Only the server and content parts vary; the build number is not part of the summary.
        return $"Client v1.2.9 · Server v{_currentServerVersion} · Content {_currentContentVersion}";
    }

    private static void AddRow(GridContainer grid, string labelText, out Label valLabel, string initialVal)
    {
        var l = new Label
        {
            Text = labelText,
            ThemeTypeVariation = "MutedLabel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        grid.AddChild(l);

        valLabel = new Label { Text = initialVal, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddChild(valLabel);
    }

    /// <summary>
    /// Updates the displayed versions dynamically at runtime.
    /// </summary>
    public void UpdateVersions(string? serverVersion = null, int? contentManifestVersion = null, int? clientBuild = null, bool? devOverrideActive = null)
    {
        // Null, empty or whitespace input keeps the current server version; " 2.0 " is shown as
        // v2.0.
        if (!string.IsNullOrWhiteSpace(serverVersion))
        {
            _currentServerVersion = serverVersion!.Trim();
            _serverVersionLabel.Text = "v" + _currentServerVersion;
        }

        // Negative versions are ignored but 0 is accepted, unlike the build check below, which
        // ignores 0.
        if (contentManifestVersion.HasValue && contentManifestVersion.Value >= 0)
        {
            _currentContentVersion = contentManifestVersion.Value;
            _contentVersionLabel.Text = $"Content {_currentContentVersion}";
        }

        if (clientBuild.HasValue && clientBuild.Value > 0)
        {
            _clientBuildLabel.Text = $"Build {clientBuild.Value}";
        }

        // Rebuilt on every call so it matches the fields even when every argument was rejected.
        _summaryLabel.Text = FormatSummaryLine();
        // A null argument asks the resolver again instead of keeping the previous visibility.
        _devOverrideLabel.Visible = devOverrideActive ?? ContentPathResolver.HasDevOverrideActive();
    }

    /// <summary>Centers the panel on the viewport; width is clamped to fit small screens.</summary>
    public void OpenCentered(Vector2 viewportSize)
    {
        Visible = true;
        // A 1920-wide viewport gives min(480, max(280, 1904)) = 480 and a 300-wide one gives 284;
        // below 296 the 280 floor wins, so 250 gives 280, wider than the screen.
        float w = Mathf.Min(480f, Mathf.Max(280f, viewportSize.X - 16f));
        CustomMinimumSize = new Vector2(w, 0);
        // Shrinks to the minimum so a size left from an earlier, larger open does not carry into
        // the measurement.
        ResetSize();
        Vector2 combinedMin = GetCombinedMinimumSize();
        // Width grows to the content minimum but is capped at the viewport less 16; height is
        // capped at viewport height less 16 (never below 200), with ClipContents hiding anything
        // cut off.
        Vector2 sz = new Vector2(
            Mathf.Min(Mathf.Max(w, combinedMin.X), Mathf.Max(280f, viewportSize.X - 16f)),
            Mathf.Min(combinedMin.Y, Mathf.Max(200f, viewportSize.Y - 16f)));
        Size = sz;
        // The 8 floor pins an oversized panel to the top-left margin: width 280 in a 250 viewport
        // gives (250-280)/2 = -15, so X becomes 8.
        Position = new Vector2(
            Mathf.Max(8f, (viewportSize.X - sz.X) / 2f),
            Mathf.Max(8f, (viewportSize.Y - sz.Y) / 2f));
        // Focusing Close lets a keyboard or gamepad accept press hide the panel straight away.
        _closeButton.GrabFocus();
    }
}
