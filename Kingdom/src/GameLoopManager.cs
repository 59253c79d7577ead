/*
 * Sets up and tears down the client's main game scene as a Godot node. `_Ready` first registers
 * the static `Instance` and creates any missing network, anti-cheat and hero-state children. It
 * then subscribes handlers to `NetworkClient` push events and resolves HUD, panel and login nodes
 * by scene path. Next it inserts extra buttons and inputs at runtime, builds the 3D terrains,
 * camera and lights, and runs the `Setup*` helpers. Last, it either starts a command-line
 * verification run or shows the last verified content manifest version. `GetNodeOrNull` results
 * are null-checked before use, and `_ExitTree` clears `Instance` only while it still refers to
 * this node.
 */
using Godot;
using System;
using System.Linq;
using Kingdom.Shared;
using Kingdom.Client.Simulation;

/// <summary>
/// Master game loop controller. Attached to the root GameRoot node.
/// Bridges the client UI with the NetworkClient session and master MarchController.
/// </summary>
public partial class GameLoopManager : Node
{
    /// <summary>The main scene's manager while it is in the tree; null before _Ready and after _ExitTree.</summary>
    public static GameLoopManager Instance { get; private set; }

    /// <summary>
    /// Godot calls this once when the node is ready. The steps run in a fixed order: network and UI
    /// fields are filled in before the handlers that use them are wired, and view state is
    /// reasserted near the end.
    /// </summary>
    public override void _Ready()
    {
        // `Instance` is assigned before anything else, so every later step of this method, and
        // anything those steps call, already sees this manager.
        Instance = this;

        // Initialize default player Immortal
        PlayerImmortal = new Immortal("Brynhild", ElementType.Lightning, TroopType.Infantry, 28f, 15f, 22f);

        // Secure static singleton instances
        if (NetworkClient.Instance == null)
        {
            // A new client is created only when none is registered yet, and it becomes a child of
            // this node. The event subscriptions below read `NetworkClient.Instance`, so they rely
            // on this child having registered itself by the time they run.
            var nc = new NetworkClient();
            AddChild(nc);
        }
        // The same create-if-missing rule applies to the anti-cheat manager and the hero state. An
        // existing instance is reused rather than duplicated.
        if (AntiCheatManager.Instance == null)
        {
            var ac = new AntiCheatManager();
            AddChild(ac);
        }
        if (HeroState.Instance == null)
        {
            var hs = new HeroState();
            AddChild(hs);
        }

        // Settings are loaded before the `OnSettingsChanged` handler is attached further down, so
        // this load never reaches `HandleGraphicsSettingsChanged`.
        GameSettings.Load();

        // Initialize smooth camera
        _camera = GetNodeOrNull<CityCamera>("Camera2D");
        // A `Camera2D` child that already exists in the scene is reused. Otherwise one is created
        // and given the same name, so lookups by that path find it either way.
        if (_camera == null)
        {
            _camera = new CityCamera();
            _camera.Name = "Camera2D";
            AddChild(_camera);
        }

        // Subscribe to NetworkClient updates
        NetworkClient.Instance.OnStateReceived += HandleStateReceived;
        // Each push event is routed to its own handler method. The anonymous lambdas further down
        // cannot be removed later by reference, because no reference to them is kept.
        NetworkClient.Instance.OnBattleFinished += HandleBattleFinished;
        NetworkClient.Instance.OnCampBattleFinished += HandleCampBattleFinished;
        NetworkClient.Instance.OnPvpScoutReportReceived += HandlePvpScoutReportReceived;
        NetworkClient.Instance.OnPvpScoutNoticeReceived += HandlePvpScoutNoticeReceived;
        NetworkClient.Instance.OnStaminaUpdated += HandleStaminaUpdated;
        NetworkClient.Instance.OnMarchReturned += HandleMarchReturned;
        NetworkClient.Instance.OnChatMessageReceived += HandleChatMessageReceived;

        // World-map events follow. Camp spawns reuse the world-map-updated handler, so a spawn
        // triggers the same refresh as a full map update.
        NetworkClient.Instance.OnWorldMarchesUpdated += HandleWorldMarchesUpdated;
        NetworkClient.Instance.OnWorldMapUpdated += HandleWorldMapUpdated;
        NetworkClient.Instance.OnCampCleared += HandleCampCleared;
        NetworkClient.Instance.OnCampSpawned += HandleWorldMapUpdated;
        NetworkClient.Instance.OnResourceNodeTick += HandleResourceNodeTick;
        NetworkClient.Instance.OnConnectionStatusChanged += HandleConnectionStatusChanged;
        NetworkClient.Instance.OnAllianceStateUpdated += HandleAllianceStateUpdated;
        NetworkClient.Instance.OnCapitalChanged += UpdateEnterCapitalHudButton;
        NetworkClient.Instance.OnDarkRealmThreatUpdated += UpdateThreatHudDisplay;

        // Compact pinned strip: on alliance notice events
        NetworkClient.Instance.OnAllianceNoticeEvent += _ => RefreshAlliancePinnedNoticeStripAsync();

        // Real-time unread dispatches / contracts count badge: on alliance notice events
        NetworkClient.Instance.OnAllianceNoticeEvent += _ =>
        {
            RefreshAlliancePinnedNoticeStripAsync();
            // Neither refresh is awaited, so the handler returns at once and the two requests may
            // finish in either order.
            RefreshUnreadDispatchesCountAsync();
        };

        NetworkClient.Instance.OnAllianceChatDeletedEvent += HandleAllianceChatDeleted;
        NetworkClient.Instance.OnAllianceHelpToastReceived += msg =>
        {
            // Blank or whitespace-only help messages are dropped entirely, with no log entry and
            // no state refresh.
            if (!string.IsNullOrWhiteSpace(msg))
            {
                Log("🤝 " + msg);
                // A successful help shortens a timer on the server, so game state is refetched
                // quietly to pick up the new times.
                RefreshGameStateSilentAsync();
            }
        };
        NetworkClient.Instance.OnZoneUpdateEvent += _ =>
        {
            // The zone payload is ignored, and a full zone-and-node refresh is run instead.
            RefreshWorldZonesAndNodesAsync();
        };
        NetworkClient.Instance.OnDarkRealmCorruptionEvent += corrJson =>
        {
            try
            {
                // Blank input is replaced by "{}" because `System.Text.Json` throws on an empty
                // string. Case-insensitive matching tolerates either property casing from the
                // server.
                var push = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.DarkRealmCorruptionPushDto>(
                    string.IsNullOrWhiteSpace(corrJson) ? "{}" : corrJson,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // `Deserialize` returns null for a JSON literal null, so both the object and its
                // `Message` are checked before logging.
                if (push != null && !string.IsNullOrWhiteSpace(push.Message))
                {
                    Log(push.Message);
                }
            }
            catch
            {
            }

            // Any parse failure is swallowed by the empty catch above, so these two refreshes run
            // whether or not the push could be read.
            RefreshWorldZonesAndNodesAsync();
            RefreshGameStateSilentAsync();
        };
        NetworkClient.Instance.OnDarkRealmIncursionPushed += HandleDarkRealmIncursionPush;
        NetworkClient.Instance.OnRelationUpdateEvent += HandleRelationUpdatePush;
        GameSettings.OnSettingsChanged += HandleGraphicsSettingsChanged;

        // Find HUD labels
        _foodLabel = GetNode<Label>("CanvasLayer/HUD/FoodLabel");
        // The core resource and troop labels use `GetNode`, so the scene must provide every one of
        // these paths.
        _woodLabel = GetNode<Label>("CanvasLayer/HUD/WoodLabel");
        _stoneLabel = GetNode<Label>("CanvasLayer/HUD/StoneLabel");
        _ironLabel = GetNode<Label>("CanvasLayer/HUD/IronLabel");
        _diamondLabel = GetNode<Label>("CanvasLayer/HUD/DiamondLabel");
        _troopsLabel = GetNode<Label>("CanvasLayer/HUD/TroopsLabel");
        _playerInfoLabel = GetNode<Label>("CanvasLayer/HUD/PlayerInfoLabel");
        // The wall-building button is optional. `EnterWallBuildMode` is wired only when the node
        // exists.
        _buildWallsBtn = GetNodeOrNull<Button>("CanvasLayer/HUD/BuildWallsButton");
        if (_buildWallsBtn != null) _buildWallsBtn.Pressed += EnterWallBuildMode;
        _defensesBtn = GetNode<Button>("CanvasLayer/RightActionBar/DefensesButton");
        _logoffBtn = GetNode<Button>("CanvasLayer/HUD/LogOffButton");

        _starwardensBtn = GetNode<Button>("CanvasLayer/RightActionBar/StarwardensButton");
        if (_starwardensBtn != null)
        {
            // Both roster and summon buttons use `GetNode` but are still null-checked before their
            // handlers are wired.
            _starwardensBtn.Pressed += () => OpenStarwardensRoster();
        }

        _summonBtn = GetNode<Button>("CanvasLayer/RightActionBar/SummonButton");
        if (_summonBtn != null)
        {
            _summonBtn.Pressed += () => OpenSummon();
        }

        // The admin button starts hidden and is not added to the tree by this method. It exists
        // here so its colour and toggle handler are ready.
        _adminMenuBtn = new Button { Text = "⚡ Admin", CustomMinimumSize = new Vector2(85, 30), Visible = false };
        _adminMenuBtn.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.25f));
        _adminMenuBtn.Pressed += ToggleAdminMenu;

        _cityDefensesPanel = GetNode<Panel>("CanvasLayer/CityDefensesPanel");
        _defensesGatesStatus = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/GatesStatus");
        _castleStatusLabel = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/CastleStatusLabel");
        _repairCastleBtn = GetNode<Button>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/CastleButtonsHBox/RepairCastleBtn");
        _requestAidBtn = GetNode<Button>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/CastleButtonsHBox/RequestAidBtn");
        _wallsHeaderLabel = GetNodeOrNull<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/WallsHeader");
        _wall1Label = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/Wall1Label");
        _repairWall1Btn = GetNode<Button>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/RepairWall1Btn");
        _wall2Label = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/Wall2Label");
        _repairWall2Btn = GetNode<Button>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/RepairWall2Btn");
        _wall3Label = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/Wall3Label");
        _repairWall3Btn = GetNode<Button>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/RepairWall3Btn");
        _magicShieldLabel = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/MagicShieldLabel");
        _wallArchersLabel = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/WallArchersLabel");
        _boilingOilLabel = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/BoilingOilLabel");
        _moatLabel = GetNode<Label>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox/MoatLabel");
        // Kept as a local because it is only used by the lambdas below, which capture it.
        var closeDefBtn = GetNode<Button>("CanvasLayer/CityDefensesPanel/VBox/CloseButton");

        _defensesBtn.Pressed += () => 
        {
            // The defense labels are refreshed before visibility flips, so they are updated even
            // on the press that closes the panel. Focus moves to the close button only when the
            // panel opens.
            UpdateDefensesUI();
            _cityDefensesPanel.Visible = !_cityDefensesPanel.Visible;
            if (_cityDefensesPanel.Visible) closeDefBtn?.GrabFocus();
        };
        _logoffBtn.Pressed += OnLogoffClicked;
        closeDefBtn.Pressed += () => _cityDefensesPanel.Visible = false;

        // Castle repair calls `RepairWall` directly with index 0. The three wall buttons instead
        // pass 1, 2 and 3 to `OnWallDefensesButtonClicked`.
        _repairCastleBtn.Pressed += () => { RepairWall(0); };
        _requestAidBtn.Pressed += OnRequestAllianceAidClicked;

        _repairWall1Btn.Pressed += () => { OnWallDefensesButtonClicked(1); };
        _repairWall2Btn.Pressed += () => { OnWallDefensesButtonClicked(2); };
        _repairWall3Btn.Pressed += () => { OnWallDefensesButtonClicked(3); };

        var defVbox = GetNodeOrNull<VBoxContainer>("CanvasLayer/CityDefensesPanel/VBox/DefScroll/ScrollVBox");
        if (defVbox != null)
        {
            var wallPostsBtn = new Button();
            wallPostsBtn.Name = "OpenWallPostsBtn";
            wallPostsBtn.Text = "⭐ Post Starwardens on Walls & Keep (Defense)";
            wallPostsBtn.CustomMinimumSize = new Vector2(0, 34);
            wallPostsBtn.TooltipText = "Assign Starwardens to Outer, Middle, Inner walls and Keep commander post.";
            // Opens the wall defense panel on index 0.
            wallPostsBtn.Pressed += () => { OpenWallDefensePanel(0); };
            defVbox.AddChild(wallPostsBtn);
            // Moving the new button to the walls header's current index places it directly above
            // the header and pushes the header down one. Without the header, the button stays last
            // in the list.
            if (_wallsHeaderLabel != null) defVbox.MoveChild(wallPostsBtn, _wallsHeaderLabel.GetIndex());
        }

        _guideBtn = GetNode<Button>("CanvasLayer/HUD/GuideButton");
        _gameGuidePanel = GetNode<Panel>("CanvasLayer/GameGuidePanel");
        _tabCastleBtn = GetNode<Button>("CanvasLayer/GameGuidePanel/VBox/TabsHBox/TabCastleBtn");
        _tabWallsBtn = GetNode<Button>("CanvasLayer/GameGuidePanel/VBox/TabsHBox/TabWallsBtn");
        _tabSiegeBtn = GetNode<Button>("CanvasLayer/GameGuidePanel/VBox/TabsHBox/TabSiegeBtn");
        _tabRepairsBtn = GetNode<Button>("CanvasLayer/GameGuidePanel/VBox/TabsHBox/TabRepairsBtn");
        _tabWorldBtn = GetNode<Button>("CanvasLayer/GameGuidePanel/VBox/TabsHBox/TabWorldBtn");
        _guideContent = GetNode<RichTextLabel>("CanvasLayer/GameGuidePanel/VBox/GuideScroll/GuideContent");
        _closeGuideBtn = GetNode<Button>("CanvasLayer/GameGuidePanel/VBox/CloseGuideBtn");

        _guideBtn.Pressed += () =>
        {
            _gameGuidePanel.Visible = !_gameGuidePanel.Visible;
            if (_gameGuidePanel.Visible)
            {
                // Each time the guide opens it starts on tab 0, whatever tab was shown before.
                // Tabs 0 to 4 map to the five tab buttons below.
                ShowGuideTab(0);
                _closeGuideBtn?.GrabFocus();
            }
        };

        _closeGuideBtn.Pressed += () => _gameGuidePanel.Visible = false;

        _tabCastleBtn.Pressed += () => ShowGuideTab(0);
        _tabWallsBtn.Pressed += () => ShowGuideTab(1);
        _tabSiegeBtn.Pressed += () => ShowGuideTab(2);
        _tabRepairsBtn.Pressed += () => ShowGuideTab(3);
        _tabWorldBtn.Pressed += () => ShowGuideTab(4);

        _upgradePanel = GetNode<Panel>("CanvasLayer/UpgradePanel");
        _panelTitle = GetNode<Label>("CanvasLayer/UpgradePanel/VBox/TitleLabel");
        _panelCostLabel = GetNode<Label>("CanvasLayer/UpgradePanel/VBox/CostLabel");
        _upgradeBtn = GetNode<Button>("CanvasLayer/UpgradePanel/VBox/ConfirmUpgradeButton");
        _trainBtn = GetNode<Button>("CanvasLayer/UpgradePanel/VBox/TrainTroopsButton");
        _moveBtn = GetNode<Button>("CanvasLayer/UpgradePanel/VBox/MoveButton");
        _closeBtn = GetNode<Button>("CanvasLayer/UpgradePanel/VBox/CloseButton");

        // Dynamically build Scout Train/Upgrade buttons and active timer help button
        var innerUpgradeVbox = GetNodeOrNull<VBoxContainer>("CanvasLayer/UpgradePanel/VBox");
        // All three buttons start hidden.
        _trainScoutsBtn = new Button { Name = "TrainScoutsButton", Text = "🕵️ Train Scouts", TooltipText = "Gathers intel on enemies. Cannot fight.", AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        _upgradeScoutLevelBtn = new Button { Name = "UpgradeScoutLevelButton", Text = "🕵️ Upgrade Scout Level", TooltipText = "Gathers intel on enemies. Cannot fight.", AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        _askAllianceHelpBtn = new Button { Name = "AskAllianceHelpButton", Text = "🤝 Ask Alliance Help", TooltipText = "Ask your alliance members to shorten this active timer (1% of original duration + 30s + Many Hands bonus per help).", AutowrapMode = TextServer.AutowrapMode.WordSmart, Visible = false };
        _askAllianceHelpBtn.Pressed += OnAskAllianceHelpForBuildingClicked;

        if (innerUpgradeVbox != null && _trainBtn != null)
        {
            int trainIdx = _trainBtn.GetIndex();
            innerUpgradeVbox.AddChild(_trainScoutsBtn);
            // Each button is appended and then moved, to train index plus 1, 2 and 3. For example,
            // with Train at index 3 they land at 4, 5 and 6, in this order, right after it.
            // Without the VBox or the Train button they are never parented, although their
            // handlers are still wired below.
            innerUpgradeVbox.MoveChild(_trainScoutsBtn, trainIdx + 1);
            innerUpgradeVbox.AddChild(_upgradeScoutLevelBtn);
            innerUpgradeVbox.MoveChild(_upgradeScoutLevelBtn, trainIdx + 2);
            innerUpgradeVbox.AddChild(_askAllianceHelpBtn);
            innerUpgradeVbox.MoveChild(_askAllianceHelpBtn, trainIdx + 3);
        }

        // Clipping plus word-smart autowrap keeps long titles, costs and button texts inside the
        // panel instead of overflowing it.
        _upgradePanel.ClipContents = true;
        _panelTitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _panelCostLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _upgradeBtn.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _trainBtn.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        _moveConfirmPanel = GetNode<Panel>("CanvasLayer/MoveConfirmPanel");
        _moveConfirmPanel.ClipContents = true;
        _moveConfirmLabel = GetNode<Label>("CanvasLayer/MoveConfirmPanel/VBox/Label");
        _moveConfirmLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _moveYesBtn = GetNode<Button>("CanvasLayer/MoveConfirmPanel/VBox/HBox/YesButton");
        _moveNoBtn = GetNode<Button>("CanvasLayer/MoveConfirmPanel/VBox/HBox/NoButton");

        _cityView = GetNode<Control>("CityView");
        _worldMapView = GetNode<Node2D>("WorldMapView");

        // Hide 2D views since Main3DScene handles 3D viewports now
        if (_worldMapView != null) _worldMapView.Visible = false;
        // Only the 2D world map is hidden here. City view and the view button are set again near
        // the end of this method.
        if (_cityView != null) _cityView.Visible = true;

        _switchViewBtn = GetNode<Button>("CanvasLayer/BottomBar/SwitchViewButton");
        _switchViewBtn.Text = "🗺️ World Map";

        _enterCapitalBtn = new Button
        {
            Name = "EnterCapitalButton",
            Text = "🏰 Capital",
            CustomMinimumSize = new Vector2(110, 36),
            Visible = false,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            TooltipText = "Alliance Capital"
        };
        _enterCapitalBtn.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.42f));
        _enterCapitalBtn.Pressed += () =>
        {
            // The same button toggles both ways, based on `IsInCapitalView`. Entering is
            // asynchronous and its task is discarded, so a failure there does not reach this
            // handler.
            if (IsInCapitalView)
            {
                ExitCapitalView(false);
            }
            else
            {
                _ = EnterCapitalViewAsync();
            }
        };
        var bottomBarNode = GetNodeOrNull<Control>("CanvasLayer/BottomBar");
        if (bottomBarNode != null)
        {
            bottomBarNode.AddChild(_enterCapitalBtn);
            int switchIdx = _switchViewBtn.GetIndex();
            // Placed immediately after the switch-view button. If the bottom bar is missing, the
            // capital button is never parented and cannot appear.
            bottomBarNode.MoveChild(_enterCapitalBtn, switchIdx + 1);
        }

        var oldEventLog = GetNodeOrNull<Label>("CanvasLayer/BottomBar/EventLog");
        if (oldEventLog != null)
        {
            // `QueueFree` only frees the node at the end of the frame, so it is hidden first so
            // that it disappears at once.
            oldEventLog.Visible = false;
            oldEventLog.QueueFree();
        }
        SetupWorldMap();

        _chatPanel = GetNode<Panel>("CanvasLayer/ChatPanel");
        _chatToggleBtn = GetNode<Button>("CanvasLayer/BottomBar/ChatToggleButton");
        _chatToggleBtn.Text = "💬 Chat / Log";
        _chatBox = GetNode<RichTextLabel>("CanvasLayer/ChatPanel/VBox/ChatBox");
        _chatInput = GetNode<LineEdit>("CanvasLayer/ChatPanel/VBox/HBox/ChatInput");
        _sendChatBtn = GetNode<Button>("CanvasLayer/ChatPanel/VBox/HBox/SendChatBtn");
        _chatInputHBox = GetNode<HBoxContainer>("CanvasLayer/ChatPanel/VBox/HBox");

        SetupChatPanelTabs();

        SetupChatUnreadBadges();

        _loginPanel = GetNode<Panel>("CanvasLayer/LoginPanel");
        _loginBackdrop = GetNodeOrNull<Control>("CanvasLayer/LoginBackdrop");
        if (_loginBackdrop != null)
        {
            // If the background image fails to load and the backdrop is a `ColorRect`, a flat dark
            // colour is used instead. A loaded image is dimmed to 60% brightness and fills the
            // backdrop.
            var loginBgTex = GD.Load<Texture2D>("res://assets/ui/login_background.jpg");
            if (loginBgTex != null)
            {
                var bgRect = new TextureRect
                {
                    Texture = loginBgTex,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    Modulate = new Color(0.6f, 0.6f, 0.6f, 1.0f)
                };
                bgRect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                _loginBackdrop.AddChild(bgRect);
            }
            else if (_loginBackdrop is ColorRect cr)
            {
                cr.Color = new Color(0.10f, 0.12f, 0.16f, 1.0f);
            }
        }
        _serverInput = GetNode<OptionButton>("CanvasLayer/LoginPanel/VBox/ServerInput");
        _serverInput.Clear();
        for (int i = 0; i < ServerOptions.Length; i++)
        {
            // Each entry's item id is its array index, which ties the selection back to
            // `ServerOptions`. The first entry is preselected.
            _serverInput.AddItem(ServerOptions[i].Label, i);
        }
        _serverInput.Selected = 0;

        _usernameInput = GetNode<LineEdit>("CanvasLayer/LoginPanel/VBox/UsernameInput");
        _usernameInput.PlaceholderText = "Username or Email";
        _passwordInput = GetNode<LineEdit>("CanvasLayer/LoginPanel/VBox/PasswordInput");
        // Pressing Enter in the password field submits the login, just like the login button.
        _passwordInput.TextSubmitted += _ => OnLoginClicked();
        _savePasswordCheck = GetNodeOrNull<CheckBox>("CanvasLayer/LoginPanel/VBox/SavePasswordCheck");
        _displayNameInput = GetNodeOrNull<LineEdit>("CanvasLayer/LoginPanel/VBox/DisplayNameInput");
        // The display-name field, when present, is hidden on this panel.
        if (_displayNameInput != null) _displayNameInput.Visible = false;

        // Runtime create Save Password checkbox if missing from scene
        var loginVboxNode = GetNodeOrNull<VBoxContainer>("CanvasLayer/LoginPanel/VBox");
        // The checkbox is built only when the scene lacks one, and it is placed directly after the
        // password field when that field exists.
        if (_savePasswordCheck == null && loginVboxNode != null)
        {
            _savePasswordCheck = new CheckBox { Name = "SavePasswordCheck", Text = "Save Password" };
            loginVboxNode.AddChild(_savePasswordCheck);
            if (_passwordInput != null)
            {
                int idx = _passwordInput.GetIndex();
                loginVboxNode.MoveChild(_savePasswordCheck, idx + 1);
            }
        }

        // Runtime create 2FA input if missing from scene
        _twoFactorInput = new LineEdit { PlaceholderText = "6-Digit 2FA Code (Check Email)", Visible = false, Alignment = HorizontalAlignment.Center };
        // The 2FA field starts hidden.
        _twoFactorInput.AddThemeFontSizeOverride("font_size", 14);
        if (loginVboxNode != null)
        {
            loginVboxNode.AddChild(_twoFactorInput);
            // After `AddChild` the field is last, and moving it to count minus 3 puts it ahead of
            // the last two children that were there before. For example, with 6 children before
            // it, the count becomes 7 and the field moves to index 4, ahead of the children
            // formerly at 4 and 5.
            loginVboxNode.MoveChild(_twoFactorInput, loginVboxNode.GetChildCount() - 3);
        }

        _loginBtn = GetNode<Button>("CanvasLayer/LoginPanel/VBox/HBox/LoginBtn");
        _registerBtn = GetNode<Button>("CanvasLayer/LoginPanel/VBox/HBox/RegisterBtn");
        _registerBtn.Text = "🌐 Web Register";
        _authStatusLabel = GetNode<Label>("CanvasLayer/LoginPanel/VBox/StatusLabel");

        // Runtime shared content update hint label in the sign-in panel.
        if (loginVboxNode != null)
        {
            _loginUpdateHintLabel = new Label
            {
                Name = "LoginUpdateHintLabel",
                Visible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            };
            // The hint label is appended last in the login VBox and stays hidden until something
            // sets its text and shows it.
            _loginUpdateHintLabel.AddThemeFontSizeOverride("font_size", 12);
            _loginUpdateHintLabel.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.48f));
            loginVboxNode.AddChild(_loginUpdateHintLabel);
        }

        _battleReportPanel = GetNode<Panel>("CanvasLayer/BattleReportPanel");
        _reportTitle = GetNode<Label>("CanvasLayer/BattleReportPanel/VBox/ReportTitle");
        // Report details may sit inside a `ReportScroll` container or directly in the VBox. The
        // scrolled path is tried first.
        _reportDetails = GetNodeOrNull<Label>("CanvasLayer/BattleReportPanel/VBox/ReportScroll/ReportDetails")
                         ?? GetNode<Label>("CanvasLayer/BattleReportPanel/VBox/ReportDetails");
        _closeReportBtn = GetNode<Button>("CanvasLayer/BattleReportPanel/VBox/CloseReportBtn");

        // The march controller is required from the scene, through `GetNode`.
        _marchController = GetNode<MarchController>("MarchController");

        // These setup helpers run before the handlers below are wired and before the building
        // slots and 3D layers are created.
        SetupNodeActionModal();
        SetupBottomNavigationTools();
        SetupHeroPanels();
        SetupWallDefensePanel();
        SetupSummonPanel();

        // Upgrade-panel and move-confirmation buttons are wired here, including the runtime-built
        // scout buttons from earlier.
        _upgradeBtn.Pressed += OnUpgradeConfirmed;
        _trainBtn.Pressed += OnTrainTroopsConfirmed;
        _trainScoutsBtn.Pressed += OnTrainScoutsConfirmed;
        _upgradeScoutLevelBtn.Pressed += OnUpgradeScoutLevelConfirmed;
        _moveBtn.Pressed += OnMoveButtonClicked;
        _closeBtn.Pressed += () => _upgradePanel.Visible = false;

        _moveYesBtn.Pressed += OnMoveConfirmed;
        _moveNoBtn.Pressed += OnMoveCanceled;
        _switchViewBtn.Pressed += ToggleView;

        _chatToggleBtn.Pressed += OnChatTogglePressed;
        _sendChatBtn.Pressed += OnSendChat;
        _chatInput.TextSubmitted += _ => OnSendChat();

        // Login and register buttons are wired. The password field's Enter key was already routed
        // to `OnLoginClicked` earlier.
        _loginBtn.Pressed += OnLoginClicked;
        _registerBtn.Pressed += OnRegisterClicked;
        _closeReportBtn.Pressed += () => _battleReportPanel.Visible = false;

        // Each city slot path is bound to a fixed building type.
        SetupBuildingSlot("CityView/CastleSlot", BuildingType.Castle);
        SetupBuildingSlot("CityView/BarracksSlot", BuildingType.Barracks);
        SetupBuildingSlot("CityView/FarmSlot", BuildingType.Farm);
        SetupBuildingSlot("CityView/LumberSlot", BuildingType.LumberMill);
        SetupBuildingSlot("CityView/QuarrySlot", BuildingType.Quarry);
        SetupBuildingSlot("CityView/IronMineSlot", BuildingType.IronMine);
        SetupBuildingSlot("CityView/BowmanBarracksSlot", BuildingType.BowmanBarracks);
        SetupBuildingSlot("CityView/CavalryBarracksSlot", BuildingType.CavalryBarracks);
        SetupBuildingSlot("CityView/SpearmanBarracksSlot", BuildingType.SpearmanBarracks);
        SetupBuildingSlot("CityView/AcademySlot", BuildingType.Academy);

        // Initialize 3D City Terrain background layer
        _terrain3D = new CityTerrain3D();
        // The city 3D terrain is added as a child of this node, not of the 2D city view.
        AddChild(_terrain3D);

        // Capital Map 3D System orchestrator layer (Alliance Capital isometric mode)
        _capitalTerrain3D = new CapitalTerrain3D
        {
            Name = "CapitalTerrain3D",
            Visible = false
        };
        // `SetupAllianceHubPanel` is also called later in this method. This check calls it on
        // demand if the field is still null when a plot is clicked. The plot index is not used,
        // and the build menu always opens.
        _capitalTerrain3D.OnEmptyPlotClicked += plotIdx =>
        {
            if (_allianceHubPanel == null) SetupAllianceHubPanel();
            _allianceHubPanel?.OpenCapitalSubTab("BuildMenu");
        };
        _capitalTerrain3D.OnBuildingPlotClicked += (bState, plotIdx) =>
        {
            // Only the building state is passed on, and the plot index is ignored.
            OpenCapitalBuildingInspectionDirect(bState);
        };
        AddChild(_capitalTerrain3D);

        // 3D World Map HexGrid server-synced terrain engine layer
        _worldMapTerrain3D = new WorldMapTerrain3D();
        // The 3D world map starts hidden, since the game starts in city view.
        _worldMapTerrain3D.Visible = false;
        AddChild(_worldMapTerrain3D);

        // Create and add master Camera3D
        _camera3D = new Camera3D
        {
            Name = "Camera3D",
            Projection = Camera3D.ProjectionType.Perspective,
            Fov = CityMapCoords.CameraFovDeg,
            Near = CityMapCoords.CameraNear,
            Far = CityMapCoords.CameraFar,
            Current = true
        };
        // `Current` makes this the active 3D camera. Field of view and clip planes come from
        // `CityMapCoords` constants.
        AddChild(_camera3D);

        // Create area-wide ambient sunlight
        _sunLight = new DirectionalLight3D
        {
            Name = "SunLight",
            RotationDegrees = new Vector3(-55, -35, 0),
            LightColor = new Color(1.0f, 0.98f, 0.92f),
            LightEnergy = 0.9f,
            ShadowEnabled = false // disabled for massive perf gains on sloped hex grounds
        };
        // Shadows are off on both lights.
        AddChild(_sunLight);

        // Soft secondary fill light to dynamically dissolve hard shadows on slopes
        var fillLight = new DirectionalLight3D
        {
            Name = "FillLight",
            RotationDegrees = new Vector3(-65, 145, 0),
            LightColor = new Color(0.7f, 0.8f, 0.9f),
            LightEnergy = 0.5f,
            ShadowEnabled = false
        };
        // A cooler fill light from a different angle, at lower energy than the sun.
        AddChild(fillLight);

        try
        {
            _wallsManager = new CityWallsManager();
            _cityView.AddChild(_wallsManager);
            // `MoveChild` runs before `Setup(this)`.
            _cityView.MoveChild(_wallsManager, 1); // child index 1 (after terrain background ColorRect at 0)
            _wallsManager.Setup(this);
        }
        catch (Exception ex)
        {
            // A failure is logged and startup continues without walls. If `Setup` threw after
            // `AddChild`, the manager node stays in the city view.
            GD.PrintErr($"[GameLoopManager] Error initializing CityWallsManager: {ex.Message}");
        }

        // Initialize 3D City Landmarks layer
        try
        {
            _landmarks3D = new City3DLandmarkLayer();
            // Visibility comes from the static `LandmarksEnabled` flag as it stands at startup. As
            // with the walls, an exception is logged and startup goes on.
            _landmarks3D.Visible = City3DLandmarkLayer.LandmarksEnabled;
            AddChild(_landmarks3D);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[GameLoopManager] Error initializing City3DLandmarkLayer: {ex.Message}");
        }

        // Branded medieval HUD theme (buttons, panels, tooltips) + low-cost debug overlay.
        var uiLayer = GetNodeOrNull<CanvasLayer>("CanvasLayer");
        if (uiLayer != null)
        {
            // `UiTheme` styles the whole canvas layer, and the debug overlay is added as part of
            // that layer.
            uiLayer.Layer = 10; // Ensure CanvasLayer overlays 3D elements (Camera layer 0, Parallax 1)
            UiTheme.ApplyToCanvas(uiLayer);

            _debugOverlay = new CityMapDebugOverlay();
            uiLayer.AddChild(_debugOverlay);
        }

        // Hitbox Model Footprint ghost marker for 3D debugging
        EnsureFootprintMarker3D();

        // Initial top bar level strip
        SetupTopHud();

        // These setup helpers run after every node above has been resolved.
        // `SetupAllianceHubPanel` here is the call the capital plot handler relies on.
        SetupBattleReportPanels();
        SetupStaminaRefillModal();
        SetupCampReturnToast();
        SetupWallManagementModal();
        SetupWallBuilderHud();
        SetupAdminTestingMenuModal();
        SetupAllianceHubPanel();
        SetupContentStreamingUi();
        SetupTutorial();

        // Restore cached credentials quickly without waiting for login click.
        LoadSavedAuth();

        // The HUD is drawn once, after saved credentials have been restored and every label is
        // resolved.
        UpdateUI();

        // Subscribe to proactive update-required events from NetworkClient
        if (NetworkClient.Instance != null)
        {
            // The update-required subscription is attached only if a client instance is present.
            NetworkClient.Instance.OnClientUpdateRequired += HandleClientUpdateRequired;
        }

        // Signal the launcher that this client started successfully.
        Kingdom.Client.Content.ClientUpdateHandoff.WriteLaunchOkMarker();

        // Surface failed-update reason when launcher rolled back.
        var updateFailed = ExtractCmdlineOption("--rk-update-failed");
        // The reason is shown only when the option is present and not blank, and only if the
        // status label exists.
        if (!string.IsNullOrWhiteSpace(updateFailed) && _authStatusLabel != null)
        {
            _authStatusLabel.Text = "⚠️ Update failed: " + updateFailed;
        }

        // Start the world in CITY VIEW
        _cityView.Visible = true;
        // The starting view is reasserted here, whatever state the earlier steps left it in, and
        // the 2D camera is switched to city mode.
        _worldMapView.Visible = false;
        _switchViewBtn.Text = "🗺️ World Map";
        _camera.SetViewMode(false, new Vector2(640, 360));



        // Ghost placement CLI verification
        var cliArgs = Godot.OS.GetCmdlineUserArgs();
        // Flags match case-insensitively. Each verification mode starts its async run and then
        // returns from `_Ready`, which skips the version corner. If both flags are given, only
        // ghost placement runs, because it is checked first.
        if (cliArgs.Any(a => string.Equals(a, "--verify-ghost-placement", StringComparison.OrdinalIgnoreCase)))
        {
            _ = RunCliGhostPlacementVerificationAsync(cliArgs);
            return;
        }

        if (cliArgs.Any(a => string.Equals(a, "--verify-3d-worldmap", StringComparison.OrdinalIgnoreCase)))
        {
            _ = RunCliWorldMapVerificationAsync(cliArgs);
            return;
        }

        // Show the last verified shared-content manifest version in the corner.
        var lastManifest = Kingdom.Client.Content.ManifestVerifier.LoadLastGoodManifest();
        // With no stored manifest, the version corner is left as it is.
        if (lastManifest != null)
        {
            UpdateVersionCorner(null, contentManifestVersion: lastManifest.ManifestVersion);
        }
    }

    /// <summary>
    /// Godot calls this when the node leaves the tree. Clearing `Instance` here means it reads null
    /// until another manager's `_Ready` sets it.
    /// </summary>
    public override void _ExitTree()
    {
        // A newer manager that has already taken over keeps its place.
        if (Instance == this) Instance = null;
    }
}
