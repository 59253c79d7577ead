/*
 * Declares the shared state of the GameLoopManager Godot node: the player's resource and troop
 * counts, scout upgrade progress, admin and view flags, and references to the 3D scene, cameras
 * and the UI controls for the HUD, panels, chat, login, client updates and the tutorial. Since the
 * class is partial, every one of these members is visible to all parts of GameLoopManager, which
 * share a single set of values per node instance. Resource and troop values are public
 * auto-properties with starting defaults that any caller can read or overwrite. The private scene
 * and control references have no initializers, so they hold null until assigned.
 */
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;



public partial class GameLoopManager : Node
{
    /// <summary>
    /// Public settable flag that starts false, so a fresh instance is not in the capital view until
    /// something sets it.
    /// </summary>
    public bool IsInCapitalView { get; set; }

        // Player resources
    public double Food { get; set; } = 500;
    /// <summary>
    /// Resources are doubles, so fractional amounts can build up, while Diamonds below is a
    /// whole-number int; Food, Wood and Stone start at 500 and Iron at 300.
    /// </summary>
    public double Wood { get; set; } = 500;
    public double Stone { get; set; } = 500;
    public double Iron { get; set; } = 300;
    /// <summary>
    /// Gold starts at zero, unlike the other four resources, so a new instance holds none.
    /// </summary>
    public double Gold { get; set; } = 0.0;
    /// <summary>
    /// Diamonds is an int that starts at zero, so only whole units are stored, with no fractional
    /// part as the double resources allow.
    /// </summary>
    public int Diamonds { get; set; } = 0;
    /// <summary>
    /// The troop counts are plain public int properties with no setter checks, so nothing here
    /// stops a caller from storing a negative value.
    /// </summary>
    public int AvailableTroops { get; set; } = 0;
    public int KnightsCount { get; set; } = 0;
    public int SpearmenCount { get; set; } = 0;
    public int CavalryCount { get; set; } = 0;
    public int BowmenCount { get; set; } = 0;
    public int MagesCount { get; set; } = 0;
    public int ScoutsCount { get; set; } = 0;
    /// <summary>
    /// The property itself does not clamp, so keeping the value inside the commented range is up to
    /// whoever sets it.
    /// </summary>
    public int ScoutLevel { get; set; } = 0; // 0-5
    public bool IsScoutUpgrading { get; set; } = false;
    /// <summary>
    /// Held as a long, which leaves room for large timestamp-style values that an int could not
    /// hold; zero is the default before any upgrade has been started.
    /// </summary>
    public long ScoutUpgradeEndTime { get; set; } = 0;
    /// <summary>
    /// Kept as a separate int from the end time, so the two can disagree unless they are updated
    /// together.
    /// </summary>
    public int RemainingScoutUpgradeSeconds { get; set; } = 0;

    /// <summary>
    /// Starts at (-1, -1), a value that no coordinate with non-negative components can equal.
    /// </summary>
    Vector2I PlayerCityCoord = new(-1, -1);
    /// <summary>
    /// Fields without an access modifier are private in C#, just like the explicitly private ones
    /// below.
    /// </summary>
    Camera3D MainCamera3D;
    Terrain3D CityTerrain3D;
    CityViewControl CityViewControl;
    Terrain3D WorldTerrain3D;
    CityWallsManager WallsManager;
    Camera2D Camera2D;

/// <summary>
/// All admin toggles start off, so a fresh instance behaves normally until one of them is switched
/// on.
/// </summary>
private bool IsInstantLevelingEnabled = false;
private bool IsInstantTrainingEnabled = false;
private	bool IsInfiniteResourcesEnabled = false;
private	bool IsMovingOrPlacingBuilding = false;
private	bool IsWorldMapView = false;    // False = City, True = World Map
private	bool IsTutorialInputLocked = false;
private	bool IsTutorialCameraLocked = false;
private Label _chatToggleUnreadBadge;
private Label _tabChatUnreadBadge;
private Label _tabAllianceUnreadBadge;

    /// <summary>
    /// The ? on these reference fields marks them as possibly null, so code that uses them has to
    /// allow for them not being set yet.
    /// </summary>
    private Control? _contentUpdateScreen;

    private PanelContainer? _aboutModalPanel;
    private Button? _loginVersionBtn;
    private Control? _offlineBanner;
    private Label? _offlineBannerLabel;

    // --- CAPITAL VIEW ---
    private Terrain3D? _capitalTerrain3D;
    private Button? _enterCapitalBtn;
    private Control? _capitalTopBanner;
    private Label? _capitalBannerTitleLabel;
    private Label? _capitalBannerStoresLabel;
    private Label? _capitalBannerStatusLabel;
    private Control? _capitalBuildingModal;
    private Label? _capitalBuildingModalTitle;
    private Label? _capitalBuildingModalBody;
    private Button? _capitalBuildingModalWallPostsBtn;

    /// <summary>
    /// Holds a Godot Timer node; like the other node references it is null until assigned.
    /// </summary>
    private Timer _tickTimer;

    // --- CITY DEFENSES UI ---
    private Control _cityDefensesPanel;
    private Label _defensesGatesStatus;
    private Label _castleStatusLabel;
    private Button _repairCastleBtn;
    private Button _requestAidBtn;
    private Label _wallsHeaderLabel;
    private Label _wall1Label;
    private Label _wall2Label;
    private Label _wall3Label;
    private Button _repairWall1Btn;
    private Button _repairWall2Btn;
    private Button _repairWall3Btn;
    private Label _magicShieldLabel;
    private Label _wallArchersLabel;
    private Label _boilingOilLabel;
    private Label _moatLabel;
    private Label _wallHealthLabel;
    private Button _defensesBtn;
    private Button _logoffBtn;

    // --- GAME GUIDE UI ---
    private Button _guideBtn;
    private Control _gameGuidePanel;
    private Button _tabCastleBtn;
    private Button _tabWallsBtn;
    private Button _tabSiegeBtn;
    private Button _tabRepairsBtn;
    private Button _tabWorldBtn;
    private RichTextLabel _guideContent;
    private Button _closeGuideBtn;

    private Terrain3D _terrain3D;
    private Terrain3D _worldMapTerrain3D;
    private Camera3D _camera3D;
    private DirectionalLight3D _sunLight;
    private Node3D _landmarks3D;
    private CityWallsManager _wallsManager;

private	DebugOverlay						  _debugOverlay;
private	MeshInstance3D							 _footprintMarker3D;
private	StandardMaterial3D							 _footprintMarkerMat;
/// <summary>
/// Starts false and sits with the footprint marker fields; it holds one bool per instance, not one
/// per slot.
/// </summary>
private	bool									 _movingSlotOutsideBounds = false;

// WALL DEFENSE 3-COLUMN MODAL ---
private	PanelContainer	 _wallModalPanel;
private	Label			 _wallModalTitle;
private	Label								  _wallModalMaterial;
private	Label								  _wallModalHP;
private	Label   _wallModalBuildings;
private	Label					  _wallModalPenalty;
private	Label						_wallModalSegment;
private	Button								 _wallBuildUpgradeBtn;
private	Button								   _wallRepairBtn;
private	Button								  _wallModalCloseBtn;
private	Button								   _gateNorthBtn;
private	Button					 _gateSouthBtn;
private	Button						   _gateEastBtn;
private	Button							  _gateWestBtn;
private	VBoxContainer							  _wallTowersVBox;
private	Label							  _wallScoutDefenseSummaryLabel;
/// <summary>
/// Defaults to 0, so before any selection this index already points at the first layer value rather
/// than at "none".
/// </summary>
private	int								  _selectedWallLayer;
private	Button _buildWallsBtn;
private	PanelContainer  _wallBuilderHud;
private	Button						 _toolWallBtn;
private	Button						 _toolGateBtn;
private	Button						 _toolInspectBtn;
private	Button						 _toolDemolishBtn;
private	Button						 _tierWoodBtn;
private	Button						 _tierStoneBtn;
private	Button						 _tierIronBtn;
private	Button						 _layerOuterBtn;
private	Button						 _layerMiddleBtn;
private	Button						 _layerInnerBtn;
private	Button						 _closeWallBuilderBtn;
// --- MASTER TOOL / CHEAT MENU ---
private	Button				 _adminMenuBtn;
private	Control				  _adminMenuPanel;
private	CheckButton						_instantLevelToggle;
private	CheckButton						_instantTrainToggle;
private	CheckButton							_infiniteResourcesToggle;
private	Label				  _adminStatusLabel;
private	Label					  _adminSelectedBuildingLabel;
private	Button				 _adminMenuCloseBtn;

private	Button						_systemMenuBtn;
private	Button						_menuWallsBtn;
private	Button						_menuEnterCityBtn;
private	Control					_systemDropdownPanel;
private	ScrollContainer				_systemDropdownScroll;
private	VBoxContainer	_systemDropdownScrollVBox;
private	Label			_systemDropdownTitle;
private	Control				_systemDropdownSeparator;
private	Button						_systemDropdownLogoffBtn;
/// <summary>
/// The only dropdown field with a starting value; it begins at 120 and, being a plain field, can be
/// changed at runtime.
/// </summary>
private	int						_systemDropdownMinWidth = 120;
    /// <summary>
    /// Starts false on each new instance.
    /// </summary>
    private bool     _viewportSizeHooked;
    private Control? _hudLeftSpacer;
private	Control								  _hudRightSpacer;

    // Bottom HUD Labels
private	Label				  _foodLabel, _woodLabel, _stoneLabel, _ironLabel, _goldLabel;
/// <summary>
/// Bottom HUD labels are declared several per line; each field still starts out null.
/// </summary>
private	Label							  _diamondLabel, _troopsLabel;
    private Label _playerInfoLabel;

    private Button? _starwardensBtn;

private	Control								   _rosterPanel;
private	Control							_heroDetailPanel;
private	Control							_wallDefensePanel;
private	Button								   _summonBtn;
private	Control							   _summonPanel;
private	Control								 _campPreviewPanel;
private	string						  _pendingCampAttackTargetId;
private	Label								_nodeActionErrorLabel;

    private VBoxContainer? _staminaHudBox;
    private Label? _staminaLabel;
    private Button? _staminaRefillBtn;
    private Control? _staminaRefillPanel;
    private Label? _staminaRefillInfoLabel;
    private Label? _staminaRefillStatusLabel;
    private HBoxContainer? _staminaGemConfirmBox;
    private Button? _useRationPackBtn;
    private Button? _askUseGemsBtn;
    private Button? _confirmUseGemsBtn;
    private Button? _cancelUseGemsBtn;
    private Button? _closeStaminaRefillBtn;
    /// <summary>
    /// Starts false; this single field holds the in-flight state for the stamina refill.
    /// </summary>
    private bool _staminaRefillInFlight = false;

    private Button? _battleReportsBtn;
    private Label? _battleReportsUnreadBadge;
    private Control?          _battleReportListPanel;   // List view
    private Control?          _battleReportDetailPanel;  // Detail view
    private Control?          _allianceHubPanel;
    private Control          _questBoardPanel;   // Player quest board panel
    private Control? _feedbackPanel;
    private Button? _allianceHudBtn; // Orange shield in HUD — opens hub
    private Button? _dispatchesHudBtn; // Player commands / system announcements
    private Label? _dispatchesUnreadBadge;
    /// <summary>
    /// Both starts false, so a new instance records no urgent dispatches and no first-login state
    /// until they are set.
    /// </summary>
    private bool _hasUrgentDispatches;
    private bool _firstLoginStateReceived;
    private Panel? _urgentDispatchesPopup;

    private Button? _threatHudBtn;
    private Label? _allianceUnreadBadge;
    private Label? _tabAllianceChatBtn;
    private ScrollContainer? _allianceChatScroll;
    private VBoxContainer? _allianceChatMessagesVBox;
    private ScrollContainer? _allianceChatPinnedStrip;
    private Label? _allianceChatPinnedLabel;
    /// <summary>
    /// Initialized to "world", so the world channel is the active one before any channel change.
    /// </summary>
    private string _activeChatChannel = "world"; // "world", "alliance", or "system"

    private Control? _campReturnToastPanel;
    private Label?   _campReturnToastLabel;
    private Label?   _campReturnToastViewBtn; // underlined "View" text link
    private string?  _lastDispatchedCampName;
    private Control? _incursionToastPanel;
    private Label?   _incursionToastLabel;
    private Button?  _incursionToastReinforceBtn;
    private Button?  _incursionToastInterceptBtn;
    private Button?  _incursionToastShieldInfoBtn;

    private Control _upgradePanel;
    private Label _panelTitle;
    private Label _panelCostLabel;
    private Button _upgradeBtn;
    private Button _trainBtn;
    private Button _trainScoutsBtn;
    private Button _upgradeScoutLevelBtn;
    private Button _askAllianceHelpBtn;
    private Button _closeBtn;
    private Button _moveBtn;
    private string _lastUpgradeBlockReason = "";

    private Panel _moveConfirmPanel;
    private Label _moveConfirmLabel;
    private Button _moveYesBtn;
    private Button _moveNoBtn;

	// --- NEW BUILD MENU ---
	private Button _buildMenuBtn;
	private PanelContainer _buildMenuPanel;
	private MarginContainer _buildMenuMargin;
	private Label _buildMenuTitleLabel;
	private VBoxContainer _buildMenuContentVBox;

	// Placement state for new buildings
	private bool _isPlacingNew = false;
	/// <summary>
	/// As an enum field this holds the member whose value is 0 until assigned, so on its own it
	/// cannot show whether a placement is pending; the bool above is kept separately.
	/// </summary>
	private Building.BuildingType _placingType;

    private Control _chatPanel;
    private TextureButton _chatToggleBtn;
    private VBoxContainer _chatBox;
    private ScrollContainer _chatScroll;
    private VBoxContainer _chatMessagesVBox;
    private LineEdit _chatInput;
    private Button _sendChatBtn;
    private HBoxContainer _chatInputHBox;
    private RichTextLabel _systemLogBox;
    private Label _tabChatBtn;
    private Label _tabLogBtn;

    private Button _locateCityBtn;
    private Button _darkRealmBtn;
    private Button _mapLegendBtn;
    private Button _zoomInBtn;
    private Button _zoomOutBtn;
    private Button _rerollTerrainBtn;

    private PanelContainer _mapLegendPanel;
    private VBoxContainer _mapLegendContentVBox;

    private Button? _menuColorblindCheck;
    private Button? _menuReduceEffectsCheck;
    private Button? _menuAutoReinforceOptOutCheck;

    /// <summary>
    /// Starts at -1, a value that differs from any non-negative zoom value it is compared with.
    /// </summary>
    private int _lastWorldFlagLodZoom = -1;

    // --- AUTHENTICATION UI ---
    private Control _loginPanel;
    private ColorRect _loginBackdrop;
    private LineEdit _serverInput;
    private LineEdit _usernameInput;
    private LineEdit _passwordInput;
    private LineEdit _displayNameInput;
    private LineEdit _twoFactorInput;
    private CheckBox _savePasswordCheck;
    private Button _loginBtn;
    private Button _registerBtn;
    private Label _authStatusLabel;

    // --- Battle Report UI ---
    private Panel _battleReportPanel;
    private Label _reportTitle;
    private RichTextLabel _reportDetails;
    private Button _closeReportBtn;

    // --- Node Action UI ---
    private Panel _nodeActionPanel;
    private Label _nodeTitleLabel;
    private RichTextLabel _nodeDetailsLabel;
    private Label _nodeTroopCountLabel;
    private Button _nodeGatherBtn;
    private Button _nodeAttackBtn;
    private Button _nodeRallyBtn;
    private Button _nodeScoutBtn;
    private Button _nodeCloseBtn;
    private HSlider _nodeTroopSlider;
    private OptionButton _nodeTroopTypeOption;
    private VBoxContainer _multiTroopContainer;
    private VBoxContainer _singleTroopContainer;

    private HBoxContainer? _pvpScoutContainer;
    private Label? _pvpScoutCountLabel;
    private HSlider? _pvpScoutSlider;

    private Button? _fillAllTroopsBtn;
    private Button? _clearAllTroopsBtn;
    private Label? _multiTroopTotalLabel;

    // --- View Switching UI ---
    private Control? _cityView;              // Container for city view
    private WorldMapRenderer? _worldMapRenderer; // Handles world map rendering and interaction
    private Control? _worldMapView;          // Container for world map view
    private Button? _switchViewBtn;          // Button to toggle between views
    private RichTextLabel? _eventLogLabel;   // Event log display
    private Label? _coordLabel;              // Coordinate helper display
    private Node2D? _nodesContainer;
    private Camera2D? _camera;

    private MarchRewardController? _marchController;
    private MarchHeroPicker? _marchHeroPicker;
    private Control? _selectedSlot = null;
    private Control? _movingSlot = null;
    /// <summary>
    /// A Vector2 value type, so it holds (0, 0) by default, never null.
    /// </summary>
    private Vector2 _originalSlotPosition;
    private bool _awaitingMoveConfirmation = false;

    private Label? _loginUpdateHintLabel;
    private Button? _loginCheckUpdatesBtn;
    /// <summary>
    /// Plain int counter that starts at 0 on every new instance.
    /// </summary>
    private int _loginCheckGeneration;
    private Control? _clientUpdateModal;
    private Label?   _clientUpdateCountdownLabel;
    private Button?  _clientUpdateNowBtn;
    private Timer?   _clientUpdateTimer;
    private int      _clientUpdateRemainingSeconds;
    /// <summary>
    /// Starts at -1, which differs from any non-negative build number.
    /// </summary>
    private int      _clientUpdateTargetBuild = -1;
    private bool     _clientUpdateHandoffInProgress;
    private Button?  _menuCheckUpdatesBtn;
    private Control? _updateCheckModal;
    private Label?   _updateCheckTitle;
    private Label?   _updateCheckMessage;
    private Button?  _updateCheckPrimaryBtn;
    private Button?  _updateCheckSecondaryBtn;
    private Timer?   _updateBackgroundTimer;
    /// <summary>
    /// Starts at -1, so any non-negative version stored later will differ from the initial value.
    /// </summary>
    private int      _lastKnownServerVersion = -1;

    private PanelContainer? _actionToastPanel;
    private Label?          _actionToastLabel;
    private StyleBoxFlat?   _actionToastErrorStyle;
    private StyleBoxFlat?   _actionToastSuccessStyle;
    /// <summary>
    /// Int token that starts at 0; as a plain counter it can be compared against a value saved
    /// earlier.
    /// </summary>
    private int             _actionToastToken;
    private bool            _actionToastResizeHooked;

    // --- TUTORIAL ---
    private Control? _tutorialOverlay;
    /// <summary>
    /// Uses Godot's untyped Variant dictionary rather than a .NET generic one, so its values are
    /// Variants that must be converted when read.
    /// </summary>
    private Godot.Collections.Dictionary? _tutorialState;
    /// <summary>
    /// These step and phase keys start as empty strings, not null, so string comparisons on them
    /// work without a null check.
    /// </summary>
    private string _tutorialStepId = "";
    private string _displayedTutorialStepId = "";
    private string _tutorialPhaseKey = "";
    /// <summary>
    /// All four tutorial flags start false on each new instance.
    /// </summary>
    private bool _tutorialCampAutoFocused;
    private bool _tutorialAdvanceInFlight;
    private bool _tutorialOfferScheduled;
    private bool _tutorialSessionActive;
}
