/*
 * Holds the alliance hub panel's per-instance view state: nullable node references, the current
 * tab and sub-tab choices, filter and paging values, and draft values for invites, browsing,
 * coalitions, banner and capital placement, garrison settings, banner editing and alliance
 * creation. All of it is plain instance fields with defaults, so the values last as long as the
 * panel object does.
 */
using Godot;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Chat;
using Kingdom.Shared.DarkRealm;

/// <summary>
/// Alliance Management Hub Panel — Full Screen
/// </summary>
public partial class AllianceHubPanel : PanelContainer
{
	#region Fields

    /// <summary>
    /// The node references are nullable and start null until assigned, so reading them needs a null
    /// check or a guarantee that they were set first.
    /// </summary>
    private Label? _headerTitleLabel;
	private Label? _statusBannerLabel;
	private HBoxContainer? _navTabsBox;
	private ScrollContainer? _bodyScroll;
	private VBoxContainer? _bodyVBox;

	private PanelContainer? _subModalPanel;
	private Label? _subModalTitle;
	private VBoxContainer? _subModalBody;

	private string _activeTab = TabHall;
	private string _membersSubTab = SubRoster;
	/// <summary>
	/// Invite paging starts at page 1, not 0, while the query starts empty and the sort index
	/// starts at 0.
	/// </summary>
	private int _invitePage = 1;
	private string _inviteQuery = "";
	private int _inviteSort = 0;
	private VBoxContainer? _inviteListHost;
	private Label? _inviteSentLabel;
    private string _rewardsSubTab = RewardsSubDaily;

    private int _techBranchFilter = 0;
    private int _noticeCategoryFilter = 0;


    // Alliance Browse filter state (Diplomacy → Browse)
    private string _browseSearchQuery = "";
    private int _browseLanguageFilter = 0;
    private bool _browseOpenOnly = false;
    private bool _mailViewSent;

    // Coalition draft state
    private string _coalitionDraftName = "";

    // Banner placement tab state
    private int _bannerPreviewX = 100;
    private int _bannerPreviewY = 100;

    // Capital placement tab state
    private int _capitalPreviewX = 75;
    private int _capitalPreviewY = 75;
	private int _capitalSelectedZoneId = 0;
	private HBoxContainer? _placementDock;
    private string _capitalSubTab = CapitalSubLedger;

    // Build menu catalog filter state
    private string _capitalBuildMenuCatFilter = "All";

    // Garrison defense distribution draft state
    private bool _garrisonDraftInitialized = false;
    private int _garrisonDraftAllianceId = -1;
    /// <summary>
    /// The three draft arrays are readonly, so the array objects are never replaced, only their
    /// elements; each has three slots that start at zero.
    /// </summary>
    private readonly int[] _garrisonDraftEnabled = new int[3];
    private readonly int[] _garrisonDraftMinValue = new int[3];
    private readonly int[] _garrisonDraftIsPercent = new int[3];

    // Training panel state
    private int _garrisonTrainType = 0;
    private int _garrisonTrainTier = 1;
    private int _garrisonTrainCount = 100;

    // Member Distribution draft state
    private int _distDraftAllianceId = -1;

    // Banner Editor draft state
    private int _editEmblemAllianceId = -1;
    private int _editShapeIdx = 0;
    private int _editPrimaryColorIdx = 0;
    private int _editSecondaryColorIdx = 0;
    private int _editBorderColorIdx = 0;
    private int _editSymbolIdx = 0;

    // Create Alliance draft state
    private string _createName = "";
    private string _createTag = "";
    private string _createDesc = "";
    private int _createLang = 0;
    private int _createRecruitment = 0;
    /// <summary>
    /// The minimum castle level and minimum power are kept as text, defaulting to "1" and "0", so
    /// they must be parsed before being used as numbers.
    /// </summary>
    private string _createMinCastle = "1";
    private string _createMinPower = "0";
    private bool _createUseCharter = false;
    private int _createEmblemBg = 0;
    private int _createEmblemSymbol = 0;
    private int _createEmblemBorder = 0;


    #endregion

    #region Node References

	private bool _isRefreshing;

	#endregion


}
