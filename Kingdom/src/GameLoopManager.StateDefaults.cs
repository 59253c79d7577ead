/*
 * Starting state for the partial GameLoopManager node: resource and troop totals, pending-request
 * markers, chat and march bookkeeping, caches for world data, and static lookup tables for the
 * server selector and build menu. Public values have private setters, so only GameLoopManager code
 * can change them. Sentinel defaults such as Guid.Empty, -1 and DateTime.MinValue stand for
 * "nothing yet".
 */
using Godot;
using System.Collections.Generic;
using Kingdom.Shared;
using System;
using System.Text.Json;

public partial class GameLoopManager : Node
{
	// Unread chat tab badges.
	private readonly ChatUnreadState _chatUnreadState = new();

	/// <summary>
	/// Starting food stock, stored as a double like the other resources so fractional amounts can
	/// build up.
	/// </summary>
	public double Food { get; private set; } = 1200.0;


	public double Wood { get; private set; } = 1000.0;


	public double Stone { get; private set; } = 800.0;


	public double Iron { get; private set; } = 400.0;

	/// <summary>
	/// Gold starts far above the other resources.
	/// </summary>
	public double Gold { get; private set; } = 500000.0;

	public double Diamonds  { get; private set;} = 150;

	/// <summary>
	/// 350 equals knights, spearmen, cavalry, bowmen and mages combined (150 + 50 + 50 + 50 + 50);
	/// the 10 scouts are not part of that total.
	/// </summary>
	public int AvailableTroops { get; private set; } = 350;
	public int KnightsCount { get; private set; } = 150;
	public int SpearmenCount { get; private set; } = 50;
	public int CavalryCount { get; private set; } = 50;
	public int BowmenCount { get; private set; } = 50;
	public int MagesCount { get; private set; } = 50;
	public int ScoutsCount { get; private set; } = 10;
	public int ScoutLevel { get; private set; } = 1;

	/// <summary>
	/// Wall layer selection starts at layer 1.
	/// </summary>
	private int _selectedWallLayer = 1;

	/// <summary>Player city grid cell.</summary>
	public Vector2 PlayerCityCoord { get; private set; } = new Vector2(5200f, 22500f);

	public CityDefensesDto CurrentDefenses { get; private set; } = new CityDefensesDto();
	private float _systemDropdownMinWidth = 280f;
	/// <summary>
	/// Guid.Empty here and -1 on the next line mark that no camp attack request is pending.
	/// </summary>
	private Guid _pendingCampAttackRequestId = Guid.Empty;
	private int _pendingCampAttackTargetId = -1;
	private Guid _staminaRefillRequestId = Guid.Empty;
	/// <summary>
	/// DateTime.MinValue is earlier than any real timestamp, so the first elapsed-time check sees
	/// an extremely old refresh.
	/// </summary>
	private DateTime _lastStaminaRefreshUtc = DateTime.MinValue;
	private bool _firstLoginStateReceived = true;
	/// <summary>
	/// Chat opens on the "World" channel.
	/// </summary>
	private string _activeChatChannel = "World";
	// Alliance chat: message id → RichTextLabel.
	private readonly Dictionary<int, RichTextLabel> _allianceChatMsgLabelsById = new();
	/// <summary>
	/// Empty until a dispatch is recorded.
	/// </summary>
	private string _lastDispatchedCampName = string.Empty;
	private List<string> _lastDispatchedHeroIds = new List<string>();
	// Per-type troop counts of the last dispatch.
	private Dictionary<TroopType, int> _lastDispatchedTroops = new Dictionary<TroopType, int>();
	// Camp march id → formatted target.
	private readonly Dictionary<int, string> _trackedCampMarches = new Dictionary<int, string>();
	// Last zoom applied to the world flags (-1 = none yet).
	private float _lastWorldFlagLodZoom = -1f;
	/// <summary>
	/// The slider and label for each troop type in the breakdown are keyed by that type, one entry
	/// of each per type.
	/// </summary>
	private Dictionary<TroopType, HSlider> _troopBreakdownSliders = new Dictionary<TroopType, HSlider>();
	private Dictionary<TroopType, Label> _troopBreakdownLabels = new Dictionary<TroopType, Label>();
	/// <summary>
	/// Readonly fixes the list reference; its contents can still be added and cleared.
	/// </summary>
	private readonly List<BuildingSlot> _slots = new List<BuildingSlot>();
	private readonly List<WorldNodeDto> _cachedWorldNodes = new List<WorldNodeDto>();
	private readonly List<MarchDto> _cachedMarches = new List<MarchDto>();
	/// <summary>
	/// One cleared flag per camp, indexes 0 to 2, all false at start.
	/// </summary>
	private readonly bool[] _campCleared = new bool[3];

	/// <summary>Footprint colors: green = placement valid; red = invalid.</summary>
	private static readonly Color FootprintValidColor = new(0.2f, 1f, 0.35f, 0.35f);
	/// <summary>
	/// Both footprint colors share alpha 0.35, so the cells under them stay visible.
	/// </summary>
	private static readonly Color FootprintInvalidColor = new(1f, 0.2f, 0.2f, 0.35f);

	// Connection selector options.
	private static readonly (string Label, string ServerUrl, string PortalUrl)[] ServerOptions =
	{
		("Production Server", "https://play.game.example", "https://portal.game.example"),
		("Development Server", "https://dev-play.game.example", "https://dev-portal.game.example"),
	};

	// Build menu subtitle text per building type (role hints).
	private static readonly Dictionary<BuildingType, string> BuildMenuRoleHints = new()
	{

		{ BuildingType.Farm, "Produces food" },
		{ BuildingType.LumberMill, "Produces wood" },
		{ BuildingType.Quarry, "Produces stone" },
		{ BuildingType.IronMine, "Produces iron" },
		{ BuildingType.Mint, "Produces gold" },
		{ BuildingType.Barracks, "Trains knights & scouts" },
		{ BuildingType.SpearmanBarracks, "Trains spearmen" },
		{ BuildingType.BowmanBarracks, "Trains bowmen" },
		{ BuildingType.CavalryBarracks, "Trains cavalry" },
		{ BuildingType.MageTower, "Trains mages" },
		{ BuildingType.DrillGrounds, "Troop training upgrades" },
		{ BuildingType.Hospital, "Heals wounded troops" },
		{ BuildingType.Academy, "Research" },
		{ BuildingType.Vault, "Protects resources" },
		{ BuildingType.HallOfStarwardens, "Starwarden heroes" },
		{ BuildingType.Embassy, "Alliance help" },
		{ BuildingType.TradingPost, "Trade with allies" },
	};
}
