/*
 * Holds the per-panel state of the alliance hub as fields only. The state covers Godot node
 * references for the header, status banner, tab strip, scrolling body and a sub-modal, plus UI
 * selections and draft values for invites, browsing, rewards, capital placement, garrison
 * settings, emblem editing and alliance creation.
 */
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Transports;
using Kingdom.Shared.World;

public partial class AllianceHubPanel : PanelContainer
{
    /// <summary>
    /// The null! initializers only silence nullable warnings, so each of these node references is
    /// actually null until it is assigned, and reading one earlier gives null.
    /// </summary>
    private Label _headerTitleLabel = null!;
    private Label _statusBannerLabel = null!;
    private HFlowContainer _navTabsBox = null!;
    /// <summary>
    /// Tab selections are string keys, so the panel opens on "home", with the members view on
    /// "roster".
    /// </summary>
    private string _activeTab = "home";
    private string _membersSubTab = "roster";

    private ScrollContainer _bodyScroll = null!;
    private VBoxContainer _bodyVBox = null!;

    private PanelContainer _subModalPanel = null!;
    private Label _subModalTitle = null!;
    private VBoxContainer _subModalBody = null!;
    private bool _browseOpenOnly;
    private int _invitePage;
    private string _inviteQuery = "";
    private string _inviteSort = "power";
    private VBoxContainer _inviteListHost = null!;
    private Label _inviteSentLabel = null!;
    private bool _mailViewSent;
    private string _rewardsSubTab = "tech";
    private string _techBranchFilter = "econ";
    private string _noticeCategoryFilter = "";
    private string _browseSearchQuery = "";
    private string _browseLanguageFilter = "";
    private string _coalitionDraftName = "";
    private int _bannerPreviewX;
    private int _bannerPreviewY;
    /// <summary>
    /// The capital preview coordinates and selected zone start at -1, while the banner preview
    /// coordinates start at 0.
    /// </summary>
    private int _capitalPreviewX = -1;
    private int _capitalPreviewY = -1;
    private int _capitalSelectedZoneId = -1;
    private CapitalPlacementDock? _placementDock;
    private string _capitalSubTab = AllianceCapitalSubTabs.Overview;
    private string _capitalBuildMenuCatFilter = TownBuildings.CatResource;
    private bool _garrisonDraftInitialized;
    /// <summary>
    /// Garrison draft values sit beside the alliance id they were drafted for and a flag recording
    /// whether they have been filled in.
    /// </summary>
    private int _garrisonDraftAllianceId;
    private bool _garrisonDraftEnabled;
    private int _garrisonDraftMinValue;
    private bool _garrisonDraftIsPercent;
    private TroopType _garrisonTrainType = TroopType.Spearman;
    private int _garrisonTrainTier = 1;
    private int _garrisonTrainCount = 10;
    private int _distDraftAllianceId;
    private int _editEmblemAllianceId;
    private int _editShapeIdx;
    private int _editPrimaryColorIdx;
    private int _editSecondaryColorIdx;
    private int _editBorderColorIdx;
    private int _editSymbolIdx;
    private string _createName = "";
    private string _createTag = "";
    private string _createDesc = "";
    private string _createLang = "";
    /// <summary>
    /// Creation drafts start with empty text, open recruitment, zero minimums and emblem index 0.
    /// </summary>
    private RecruitmentMode _createRecruitment = RecruitmentMode.Open;
    private int _createMinCastle;
    private long _createMinPower;
    private bool _createUseCharter;
    private int _createEmblemBg;
    private int _createEmblemSymbol;
    private int _createEmblemBorder;
    private bool _isRefreshing;
}
