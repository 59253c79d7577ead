using Godot;
using Kingdom.Client.Content;
using Kingdom.Shared;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Text.Json;

public partial class GameLoopManager : Node
{
    /// <summary>
    /// Builds up frame time between ticks of the game loop.
    /// </summary>
    private double _tickTimer;

    /// <summary>The last full game state applied; null until the first state arrives.</summary>
    private GameStateDto _lastGameState;

    /// <summary>The player's alliance id; null while the player is in no alliance.</summary>
    private int? _myAllianceId;

    /// <summary>The player's commander; its stats follow the server's commander on each state sync.</summary>
    public Kingdom.Client.Simulation.Immortal PlayerImmortal { get; private set; }

    [ExportGroup("Chat Tab Unread Badge")]
    [Export]
    private Label _chatToggleUnreadBadge;

    [Export]
    private Label _tabChatUnreadBadge;

    [Export]
    private Label _tabAllianceUnreadBadge;

    [ExportGroup("Main Menu Panels")]
    [Export]
    private ContentUpdateScreen _contentUpdateScreen;

    [Export]
    private AboutModalPanel _aboutModalPanel;

    /// <summary>Main menu version string — starts unchecked; opens About.</summary>
    [Export]
    private Button _loginVersionBtn;

    [Export]
    private PanelContainer _offlineBanner;

    [Export]
    private Label _offlineBannerLabel;

    /// <summary>True while viewing a friendly city from the Locate City banner.</summary>
    public bool IsInCapitalView { get; private set; }

    [Export]
    private CapitalTerrain3D _capitalTerrain3D;

    /// <summary>The capital shown in capital view; null outside it.</summary>
    private Kingdom.Shared.Capital.CapitalDto _currentCapitalData;

    /// <summary>Enter Capital button — visible only in Capital banner mode.</summary>
    [Export]
    private Button _enterCapitalBtn;

    /// <summary>Embedded Capital banner panel with mode-specific rows and button.</summary>
    [Export]
    private PanelContainer _capitalTopBanner;

    [Export]
    private Label _capitalBannerTitleLabel;

    [Export]
    private Label _capitalBannerStoresLabel;

    [Export]
    private Label _capitalBannerStatusLabel;

    [ExportGroup("Capital Building Modal")]
    [Export]
    private PanelContainer _capitalBuildingModal;

    [Export]
    private Label _capitalBuildingModalTitle;

    [Export]
    private Label _capitalBuildingModalBody;

    [Export]
    private Button _capitalBuildingModalWallPostsBtn;

    // Scout System Properties
    public bool IsScoutUpgrading { get; private set; } = false;
    /// <summary>
    /// Stored as a time value in seconds, while RemainingScoutUpgradeSeconds keeps the whole-second
    /// countdown shown in the UI.
    /// </summary>
    public double ScoutUpgradeEndTime { get; private set; } = 0;
    public int RemainingScoutUpgradeSeconds => Math.Max(0, (int)Math.Ceiling(ScoutUpgradeEndTime - Time.GetTicksMsec() / 1000.0));
    
    [ExportGroup("City Defenses Panel")]
    [Export] private Panel _cityDefensesPanel;
    [Export] private Label _defensesGatesStatus;
    [Export] private Label _castleStatusLabel;
    [Export] private Button _repairCastleBtn;
    [Export] private Button _requestAidBtn;
    [Export] private Label _wallsHeaderLabel;
    [Export] private Label _wall1Label, _wall2Label, _wall3Label;
    [Export] private Button _repairWall1Btn, _repairWall2Btn, _repairWall3Btn;
    [Export] private Label _magicShieldLabel, _wallArchersLabel, _boilingOilLabel, _moatLabel, _wallHealthLabel;

    // Systems Bottom Buttons
    [Export] private Button _defensesBtn;
    [Export] private Button _logoffBtn;
    [Export] private Button _guideBtn;
    [Export] private Panel _gameGuidePanel;
    [Export] private Button _tabCastleBtn;
    [Export] private Button _tabWallsBtn;
    [Export] private Button _tabSiegeBtn;
    [Export] private Button _tabRepairsBtn;
    [Export] private Button _tabWorldBtn;
    [Export] private RichTextLabel _guideContent;
    [Export] private Button _closeGuideBtn;
    
    // Terrain 3D
    [Export] private CityTerrain3D _terrain3D;
    [Export] private WorldMapTerrain3D _worldMapTerrain3D;
    [Export] private Camera3D _camera3D;
    /// <summary>Primary fixed camera for any 3D content. Serializes with legacy <c>_camera3D</c> so existing .tscn bindings survive.</summary>
    [Export]
    public Camera3D MainCamera3D { get => _camera3D; set => _camera3D = value; }
    [Export] private Node3D _sunLight;
    [Export] private City3DLandmarkLayer _landmarks3D;
    [Export] private CityWallsManager _wallsManager;

    /// <summary>City-view tile terrain node (formerly <c>_terrain3D</c>; renamed for clarity, serialized name unchanged).</summary>
    [Export]
    public CityTerrain3D CityTerrain3D { get => _terrain3D; set => _terrain3D = value; }

    /// <summary>City-view control that CityMapCoords projects through in 2D; unset, it looks up the "CityView" node.</summary>
    [Export] public Control CityViewControl;

    /// <summary>World map tile terrain node (formerly <c>_worldMapTerrain3D</c>; renamed for clarity, serialized name unchanged).</summary>
    [Export]
    public WorldMapTerrain3D WorldTerrain3D { get => _worldMapTerrain3D; set => _worldMapTerrain3D = value; }

    /// <summary>Wall yield/overhang manager (formerly <c>_wallsManager</c>; renamed for clarity, serialized name unchanged).</summary>
    [Export]
    public CityWallsManager WallsManager { get => _wallsManager; set => _wallsManager = value; }

    /// <summary>Primary 2D camera: the "Camera2D" child, held in <c>_camera</c>.</summary>
    [Export]
    public CityCamera Camera2D
    {
        get => _camera;
        set => _camera = value;
    }

    [Export] private Panel _wallModalPanel;
    [Export] private Label _wallModalTitle;
    [Export] private Label _wallModalMaterial;
    [Export] private Label _wallModalHP;
    [Export] private Label _wallModalBuildings;
    [Export] private Label _wallModalPenalty;
    [Export] private Label _wallModalSegment;
    /// <summary>The wall segment the wall modal was opened on; null when opened for a whole layer.</summary>
    private WallSegmentDto _selectedWallSegment;
    [Export] private Button _wallBuildUpgradeBtn;
    [Export] private Button _wallRepairBtn;
    [Export] private Button _wallModalCloseBtn;

    [Export] private Button _gateNorthBtn;
    [Export] private Button _gateSouthBtn;
    [Export] private Button _gateEastBtn;
    [Export] private Button _gateWestBtn;

    [Export] private VBoxContainer _wallTowersVBox;

    [Export] private Label _wallScoutDefenseSummaryLabel;

    // Wall Building System
    [Export] private Button _buildWallsBtn;
    [Export] private PanelContainer _wallBuilderHud;
    [Export] private Button _toolWallBtn;
    [Export] private Button _toolGateBtn;
    [Export] private Button _toolInspectBtn;
    [Export] private Button _toolDemolishBtn;
    [Export] private Button _tierWoodBtn;
    [Export] private Button _tierStoneBtn;
    [Export] private Button _tierIronBtn;
    [Export] private Button _layerOuterBtn;
    [Export] private Button _layerMiddleBtn;
    [Export] private Button _layerInnerBtn;
    [Export] private Button _closeWallBuilderBtn;

    // Admin Tools
    [Export] private Button _adminMenuBtn;
    [Export] private Panel _adminMenuPanel;
    [Export] private CheckBox _instantLevelToggle;
    [Export] private CheckBox _instantTrainToggle;
    [Export] private CheckBox _infiniteResourcesToggle;
    [Export] private Label _adminStatusLabel;
    [Export] private Label _adminSelectedBuildingLabel;
    [Export] private Button _adminMenuCloseBtn;

    // System dropdown (Roster, Guide, Admin Tools, Logoff)
    [Export] private Button _systemMenuBtn;
    [Export] private Button _menuWallsBtn;
    [Export] private Button _menuEnterCityBtn;
    [Export] private PanelContainer _systemDropdownPanel;
    [Export] private ScrollContainer _systemDropdownScroll;
    [Export] private VBoxContainer _systemDropdownScrollVBox;
    [Export] private Label _systemDropdownTitle;
    [Export] private HSeparator _systemDropdownSeparator;
    [Export] private Button _systemDropdownLogoffBtn;
    /// <summary>
    /// Makes sure the viewport resize handler is connected only once.
    /// </summary>
    private bool _viewportSizeHooked;

    /// <summary>Full-width spacers under logoff; grow when the viewport is wider than the layout.</summary>
    [Export] private Control _hudLeftSpacer;
    [Export] private Control _hudRightSpacer;

    // Admin state: off until the admin console's toggles turn it on.
    public bool IsInstantLevelingEnabled { get; private set; }
    public bool IsInstantTrainingEnabled { get; private set; }
    public bool IsInfiniteResourcesEnabled { get; private set; }

    // Resource Labels
    [Export] private Label _foodLabel;
    [Export] private Label _woodLabel;
    [Export] private Label _stoneLabel;
    [Export] private Label _ironLabel;
    [Export] private Label _goldLabel;
    [Export] private Label _diamondLabel;
    [Export] private Label _troopsLabel;
    [Export] private Label _playerInfoLabel;
    [Export] private Button _starwardensBtn;

    // Roster Elements
    [Export] private RosterPanel _rosterPanel;             
    [Export] private HeroDetailPanel _heroDetailPanel;         
    [Export] private WallDefensePanel _wallDefensePanel;
    [Export] private Button _summonBtn;            
    [Export] private SummonPanel _summonPanel;
    [Export] private CampPreviewPanel _campPreviewPanel;
    [Export] private Label _nodeActionErrorLabel;

    // Global Stamina system HUD bindings
    [Export] private Control _staminaHudBox;
    [Export] private Label _staminaLabel;
    [Export] private Button _staminaRefillBtn;
    [Export] private Panel _staminaRefillPanel;
    [Export] private Label _staminaRefillInfoLabel;
    [Export] private Label _staminaRefillStatusLabel;
    [Export] private Control _staminaGemConfirmBox;
    [Export] private Button _useRationPackBtn;
    [Export] private Button _askUseGemsBtn;
    [Export] private Button _confirmUseGemsBtn;
    [Export] private Button _cancelUseGemsBtn;
    [Export] private Button _closeStaminaRefillBtn;
    /// <summary>
    /// Set while a stamina refill request is outstanding, so a second click does not send a
    /// duplicate purchase.
    /// </summary>
    private bool _staminaRefillInFlight = false;

    // Battle Reports UI
    [Export] private Button _battleReportsBtn;
    [Export] private Label _battleReportsUnreadBadge;
    [Export] private BattleReportListPanel _battleReportListPanel;
    [Export] private BattleReportDetailPanel _battleReportDetailPanel;
    /// <summary>The latest camp battle report, which the camp-return toast's View button opens.</summary>
    private Kingdom.Client.World.ClientBattleReportDetail _lastCampBattleReport;
    [Export] private AllianceHubPanel _allianceHubPanel;
    [Export] private QuestBoardPanel _questBoardPanel;
    [Export] private FeedbackPanel _feedbackPanel;
    [Export] private Button _allianceHudBtn;
    [Export] private Button _dispatchesHudBtn;           // labeled "General Mailbox" (id kept for .tscn compat)
    [Export] private Label _dispatchesUnreadBadge;       // numeric badge reused for unread general mailbox
    /// <summary>
    /// Drives the urgent dispatches popup.
    /// </summary>
    private bool _hasUrgentDispatches = false;
    [Export] private PanelContainer _urgentDispatchesPopup;
    [Export] private Button _threatHudBtn;
    [Export] private Label _allianceUnreadBadge;         // "Alliance" red count badge.
    [Export] private Button _tabAllianceChatBtn;
    [Export] private ScrollContainer _allianceChatScroll;
    [Export] private VBoxContainer _allianceChatMessagesVBox;
    [Export] private PanelContainer _allianceChatPinnedStrip;     // sticky Pinned strip in system tab.
    [Export] private Label _allianceChatPinnedLabel;
    [Export] private PanelContainer _campReturnToastPanel;
    [Export] private Label _campReturnToastLabel;
    [Export] private Button _campReturnToastViewBtn;
    [Export] private PanelContainer _incursionToastPanel;
    [Export] private Label _incursionToastLabel;
    [Export] private Button _incursionToastReinforceBtn;
    [Export] private Button _incursionToastInterceptBtn;
    [Export] private Button _incursionToastShieldInfoBtn;
    /// <summary>The incursion the warning toast shows; the intercept button acts on it.</summary>
    private Kingdom.Shared.DarkRealm.DarkIncursionDto _activeToastIncursion;
    [Export] private Panel _upgradePanel;
    [Export] private Label _panelTitle, _panelCostLabel;
    [Export] private Button _upgradeBtn, _trainBtn, _trainScoutsBtn, _upgradeScoutLevelBtn;
    [Export] private Button _askAllianceHelpBtn;
    [Export] private Button _closeBtn, _moveBtn;
    /// <summary>
    /// Keeps the last reason an upgrade was refused, so the panel can show it again. Empty means
    /// nothing is blocking.
    /// </summary>
    private string _lastUpgradeBlockReason = "";

    // Move Confirmation
    [Export] private Panel _moveConfirmPanel;
    [Export] private Label _moveConfirmLabel;
    [Export] private Button _moveYesBtn, _moveNoBtn;

    // Building Menu
    [Export] private Button _buildMenuBtn;
    [Export] private Panel _buildMenuPanel;
    [Export] private MarginContainer _buildMenuMargin;
    [Export] private Label _buildMenuTitleLabel;
    [Export] private VBoxContainer _buildMenuContentVBox;
    private bool _isPlacingNew = false;
    /// <summary>
    /// The building type being placed. It only matters while _isPlacingNew is true.
    /// </summary>
    private BuildingType _placingType;

    // Chat System
    [Export] private Panel _chatPanel;
    [Export] private Button _chatToggleBtn;
    [Export] private RichTextLabel _chatBox;
    [Export] private ScrollContainer _chatScroll;
    [Export] private VBoxContainer _chatMessagesVBox;
    [Export] private LineEdit _chatInput;
    [Export] private Button _sendChatBtn;
    [Export] private HBoxContainer _chatInputHBox;
    [Export] private RichTextLabel _systemLogBox;
    [Export] private Button _tabChatBtn;
    [Export] private Button _tabLogBtn;

    // World Map & Node Action Panel System
    [Export] private Button _locateCityBtn;
    [Export] private Button _darkRealmBtn;
    [Export] private Button _mapLegendBtn;
    private Control _mapLegendPanel;
    private VBoxContainer _mapLegendContentVBox;
    private CheckBox _menuColorblindCheck;
    private CheckBox _menuReduceEffectsCheck;
    private CheckBox _menuAutoReinforceOptOutCheck;
    [Export] private Button _zoomInBtn;
    [Export] private Button _zoomOutBtn;
    [Export] private Button _rerollTerrainBtn;
    /// <summary>
    /// The F3 debug overlay that _Ready creates on the CanvasLayer.
    /// </summary>
    [Export] private CityMapDebugOverlay _debugOverlay;
    [Export] private MeshInstance3D _footprintMarker3D;
    [Export] private StandardMaterial3D _footprintMarkerMat;
    private bool _movingSlotOutsideBounds;
    [Export] private Panel _loginPanel;
    [Export] private Control _loginBackdrop;
    [Export] private OptionButton _serverInput;
    [Export] private LineEdit _usernameInput;
    [Export] private LineEdit _passwordInput;
    [Export] private LineEdit _displayNameInput;
    [Export] private LineEdit _twoFactorInput;
    [Export] private CheckBox _savePasswordCheck;
    [Export] private Button _loginBtn;
    [Export] private Button _registerBtn;
    [Export] private Label _authStatusLabel;
    [Export] private Panel _battleReportPanel;
    [Export] private Label _reportTitle;
    [Export] private Label _reportDetails;
    [Export] private Button _closeReportBtn;
    [Export] private PanelContainer _nodeActionPanel;
    [Export] private Label _nodeTitleLabel;
    [Export] private Label _nodeDetailsLabel;
    [Export] private Label _nodeTroopCountLabel;
    [Export] private Button _nodeGatherBtn;
    [Export] private Button _nodeAttackBtn;
    [Export] private Button _nodeRallyBtn;
    [Export] private Button _nodeScoutBtn;
    [Export] private Button _nodeCloseBtn;
    [Export] private HSlider _nodeTroopSlider;
    [Export] private OptionButton _nodeTroopTypeOption;
    [Export] private VBoxContainer _multiTroopContainer;
    [Export] private VBoxContainer _singleTroopContainer;
    [Export] private VBoxContainer _pvpScoutContainer;
    [Export] private Label _pvpScoutCountLabel;
    [Export] private HSlider _pvpScoutSlider;
    [Export] private Button _fillAllTroopsBtn;
    [Export] private Button _clearAllTroopsBtn;
    [Export] private Label _multiTroopTotalLabel;
    /// <summary>The world node the node action modal acts on.</summary>
    private WorldNodeDto _activeSelectedNode;
    
    // Core 2D/3D Views
    [Export] private Control _cityView;
    [Export] private Node2D _worldMapView;
    [Export] private Button _switchViewBtn;
    [Export] private Label _eventLogLabel;
    [Export] private Label _coordLabel; 
    [Export] private WorldMapRenderer _worldMapRenderer;
    
    [Export] private Node _nodesContainer;
    [Export] private CityCamera _camera;
    [Export] private MarchController _marchController;
    [Export] private MarchHeroPicker _marchHeroPicker;

    private BuildingSlot _selectedSlot = null;
    private BuildingSlot _movingSlot = null;
    /// <summary>
    /// The slot's position before a move started, used to put it back when the move is cancelled or
    /// refused.
    /// </summary>
    private Vector2 _originalSlotPosition = Vector2.Zero;
    private bool _awaitingMoveConfirmation = false;

    // Game Mode Accessors
    public bool IsMovingOrPlacingBuilding => _isPlacingNew || _movingSlot != null;
    /// <summary>
    /// False when the view node is unbound as well as when it is hidden, so it never throws during
    /// scene setup.
    /// </summary>
    public bool IsWorldMapView => _worldMapView != null && _worldMapView.Visible;

    [Export] private Label _loginUpdateHintLabel;
    [Export] private Button _loginCheckUpdatesBtn;
    /// <summary>
    /// Each update check raises this number; a result whose number no longer matches is out of date
    /// and is ignored.
    /// </summary>
    private int _loginCheckGeneration;
    /// <summary>The build the login corner's "Update now" button installs; null while none is offered.</summary>
    private int? _loginAvailableUpdateBuild;

    [Export] private PanelContainer _clientUpdateModal;
    [Export] private Label _clientUpdateCountdownLabel;
    [Export] private Button _clientUpdateNowBtn;
    [Export] private Godot.Timer _clientUpdateTimer;
    private int _clientUpdateRemainingSeconds;
    /// <summary>
    /// The client build that the forced update countdown is heading to.
    /// </summary>
    private int _clientUpdateTargetBuild;
    /// <summary>
    /// Set once the update handoff starts, so the timer or the Update Now button cannot start it a
    /// second time.
    /// </summary>
    private bool _clientUpdateHandoffInProgress;
    [Export] private Button _menuCheckUpdatesBtn;
    [Export] private PanelContainer _updateCheckModal;
    [Export] private Label _updateCheckTitle;
    [Export] private Label _updateCheckMessage;
    [Export] private Button _updateCheckPrimaryBtn;
    [Export] private Button _updateCheckSecondaryBtn;
    // What the update-check modal's two buttons do in its current state.
    private Action _updateCheckPrimaryAction;
    private Action _updateCheckSecondaryAction;
    /// <summary>The optional update the ☰ button announces; null when none.</summary>
    private int? _pendingOptionalUpdateBuild;
    [Export] private Godot.Timer _updateBackgroundTimer;
    /// <summary>
    /// Empty until the first version reply arrives, so the first background check has nothing to
    /// compare against.
    /// </summary>
    private string _lastKnownServerVersion = "";
    /// <summary>Content manifest version last reported; null until known.</summary>
    private int? _lastKnownContentVersion;
    /// <summary>Cancels the running launch content sync (the update screen's Cancel).</summary>
    private CancellationTokenSource _launchSyncCts;

    [ExportCategory("Action toast")]
    [Export] private PanelContainer _actionToastPanel;
    [Export] private Label _actionToastLabel;
    [Export] private StyleBox _actionToastErrorStyle;
    [Export] private StyleBox _actionToastSuccessStyle;
    /// <summary>
    /// Each new toast raises this token, so a hide timer from an older toast that no longer matches
    /// leaves the current toast visible.
    /// </summary>
    private int _actionToastToken;
    // one-time resize hook so toast stays bottom-centered after viewport changes
    private bool _actionToastResizeHooked;

    // ===== Tutorial / onboarding =====
    [ExportCategory("Tutorial")]
    [Export] private TutorialOverlay _tutorialOverlay;

    [Export] private Kingdom.Shared.Tutorial.TutorialState _tutorialState;

    // The step id currently rendered in the card.
    private string _tutorialStepId = "";
    /// <summary>
    /// Kept apart from _tutorialStepId so the card is rebuilt only when the step changes, not on
    /// every state update.
    /// </summary>
    private string _displayedTutorialStepId = "";

    // Last observed Phase string.
    private string _tutorialPhaseKey = "";

    // Set true once the player has been auto-placed at their capital after the
    // combat tutorial completed.
    private bool _tutorialCampAutoFocused = false;

    // Avoid sending overlapping tutorial advance requests.
    private bool _tutorialAdvanceInFlight = false;

    /// <summary>
    /// Stops the tutorial offer from being queued more than once per session.
    /// </summary>
    private bool _tutorialOfferScheduled = false;

    private bool _tutorialSessionActive = false;
}
