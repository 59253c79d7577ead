using Godot;
using RichKingdoms.UI.Managers;
using RichKingdoms.Game.Managers;
using RichKingdoms.UI.Styles;
using Kingdom.Shared.Marches;
using Kingdom.Shared.Maps;
using Kingdom.Shared.Heroes;

/// <summary>
/// CampPreviewPanel — the "Crosshairs" camp overlay.
/// 
/// Opens when the player taps a wilderness camp/tile on the map. Two steps live
/// inside a single panel so the user never has to leave the context:
/// Step 1 (Scout/Intel): shows target info + a Send Scout form.
/// Step 2 (Attack): troop composition, live group power, verdict, and dispatch actions.
/// </summary>
public partial class CampPreviewPanel : Panel
{
	// ── Scene References ──────────────────────────────────────────────
	#region UI Nodes
 
	private VBoxContainer _rootVBox;
	private HBoxContainer _topBar;
	private Label _iconLabel;
	private Label _titleLabel;
	private Label _stepIndicatorLabel;
	private Panel _firstClearBadge;
	private Button _closeBtn;
 
	// ── Scroll Viewport (contains Step 1 & Step 2) ─────
	private ScrollContainer _scroll;
	private VBoxContainer _contentVBox;
 
	// ── Step 1 Visiblity area ──────────────────────────
	private Label _statusLabel;
	private HBoxContainer _actionRow;
	private Button _scoutBtn;
	private Button _attackBtn;
 
	// ── Step 2 Visiblity area ──────────────────────────
	private VBoxContainer _step2Container;
	/// <summary>
	/// The banner's panel and its label are held separately, so the banner's frame and its text can
	/// each be changed.
	/// </summary>
	private Panel _autoFillBannerPanel;
	private Label _autoFillBannerLabel;
	private Label _armyCapacityLabel;
 
	// Group Selector Section
	private OptionButton _groupDropdown;
	private Button _viewGroupBtn;
	private Label _groupStatusNoteLabel;
	private HBoxContainer _createGroupLinkBtn;
	private GridContainer _groupSlotsPreviewBox;
 
	// Compact Summary Bar between Groups and Troop Counter
	private HBoxContainer _bottomSummaryBar;
	private Label _powerComparisonLabel;
	private Label _verdictBadgeLabel;
	private Label _staminaCostBottomLabel;
 
	// Step 2 dedicated buttons row
	private HBoxContainer _step2ButtonsRow;
	private Button _backToStep1Btn;
	private Button _dispatchMarchBtn;
	private Button _rallyBtn;
 
	// Group Composition Popup Modal
	private Panel _groupPopupModal;
	private Label _groupPopupTitle;
	private VBoxContainer _groupPopupContent;
 
	// Scout Picker Popup Modal
	private Panel _scoutPickerModal;
	private Label _scoutPickerInfoLabel;
	private HSlider _scoutPickerSlider;
	/// <summary>
	/// The slider and this spin box are separate controls for the scout picker, so both need to
	/// show the same scout count.
	/// </summary>
	private SpinBox _scoutPickerSpinBox;
	private Label _scoutPickerChanceLabel;
	private Label _scoutPickerStatusLabel;
	private Button _scoutPickerSendBtn;
	/// <summary>
	/// Plain state rather than a scene reference; it starts false, so the scout picker controls
	/// begin outside any update.
	/// </summary>
	private bool _updatingScoutPickerControls = false;
 
	#endregion
}
