/*
 * Records GameLoopManager's state in a Godot serialization record so the engine can rebuild the
 * managed object later, for example when the script assembly is reloaded. Godot calls
 * SaveGodotObjectData through its C# bridge. The method first lets the base class write its own
 * entries, then adds one entry per member, keyed by that member's PropertyName StringName and
 * wrapped with Variant.From. Nothing is computed, checked or reordered: every value is written
 * exactly as it stands when the call runs. Code that reads the record back must ask for the same
 * names to get the values.
 */
using Godot;
using Kingdom.Shared;
using System.ComponentModel;

public partial class GameLoopManager
{
    #region Godot Serialization
    /// <summary>
    /// Hiding the override from editor completion keeps it out of normal autocomplete. The method
    /// is still public to the engine's bridge, which is the only caller it needs, so the attribute
    /// changes nothing at run time.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    protected override void SaveGodotObjectData(Godot.Bridge.GodotSerializationInfo info)
    {
        // The base class writes its own entries before this class adds any. Dropping this call
        // would leave the inherited state out of the record, so a rebuilt object would restore
        // only the members listed below.
        base.SaveGodotObjectData(info);
        // Each entry is keyed by a PropertyName StringName, not a literal string. Renaming a
        // member therefore renames its key too, and a record saved under the old name will not
        // find it under the new one.
        info.AddProperty(PropertyName.IsInCapitalView, Variant.From(IsInCapitalView));
        // The six values named after resources are written one per key with no clamping or
        // rounding. A zero, negative or very large value is saved as it is, so any limits the game
        // applies must already hold before this runs.
        info.AddProperty(PropertyName.Food, Variant.From(Food));
        info.AddProperty(PropertyName.Wood, Variant.From(Wood));
        info.AddProperty(PropertyName.Stone, Variant.From(Stone));
        info.AddProperty(PropertyName.Iron, Variant.From(Iron));
        info.AddProperty(PropertyName.Gold, Variant.From(Gold));
        info.AddProperty(PropertyName.Diamonds, Variant.From(Diamonds));
        // AvailableTroops and the per-unit counts get separate keys, and nothing here ties them
        // together. If the counts are meant to add up to the total, that only survives if it was
        // true when this ran. For example, 5 knights, 3 spearmen and 0 of each other kind with
        // AvailableTroops at 8 is written as those seven plain numbers.
        info.AddProperty(PropertyName.AvailableTroops, Variant.From(AvailableTroops));
        info.AddProperty(PropertyName.KnightsCount, Variant.From(KnightsCount));
        info.AddProperty(PropertyName.SpearmenCount, Variant.From(SpearmenCount));
        info.AddProperty(PropertyName.CavalryCount, Variant.From(CavalryCount));
        info.AddProperty(PropertyName.BowmenCount, Variant.From(BowmenCount));
        info.AddProperty(PropertyName.MagesCount, Variant.From(MagesCount));
        info.AddProperty(PropertyName.ScoutsCount, Variant.From(ScoutsCount));
        // The scout level, the upgrading flag and the end time are written together but not
        // checked against one another. ScoutUpgradeEndTime keeps its stored value and is not
        // converted to time remaining, so any time that passes before the record is read back is
        // not subtracted here.
        info.AddProperty(PropertyName.ScoutLevel, Variant.From(ScoutLevel));
        info.AddProperty(PropertyName.IsScoutUpgrading, Variant.From(IsScoutUpgrading));
        info.AddProperty(PropertyName.ScoutUpgradeEndTime, Variant.From(ScoutUpgradeEndTime));
        // PlayerCityCoord goes through the same Variant.From call as the numbers above.
        // Variant.From accepts only types Godot's Variant can hold, so this member's type must
        // stay within that set or the line stops compiling.
        info.AddProperty(PropertyName.PlayerCityCoord, Variant.From(PlayerCityCoord));
        // The three IsInstant/IsInfinite flags are saved alongside the gameplay values. A restored
        // object keeps whichever switches were on, rather than falling back to the members'
        // defaults.
        info.AddProperty(PropertyName.IsInstantLevelingEnabled, Variant.From(IsInstantLevelingEnabled));
        info.AddProperty(PropertyName.IsInstantTrainingEnabled, Variant.From(IsInstantTrainingEnabled));
        info.AddProperty(PropertyName.IsInfiniteResourcesEnabled, Variant.From(IsInfiniteResourcesEnabled));
        // From here on almost every key is an underscore-prefixed private member, and many of them
        // are named after interface controls. When a member's type is a Godot object, the Variant
        // holds a reference to that same object, not a copy of the node. A null reference is
        // written the same way as a live one.
        info.AddProperty(PropertyName._chatToggleUnreadBadge, Variant.From(_chatToggleUnreadBadge));
        info.AddProperty(PropertyName._tabChatUnreadBadge, Variant.From(_tabChatUnreadBadge));
        info.AddProperty(PropertyName._tabAllianceUnreadBadge, Variant.From(_tabAllianceUnreadBadge));
        info.AddProperty(PropertyName._contentUpdateScreen, Variant.From(_contentUpdateScreen));
        info.AddProperty(PropertyName._aboutModalPanel, Variant.From(_aboutModalPanel));
        info.AddProperty(PropertyName._loginVersionBtn, Variant.From(_loginVersionBtn));
        info.AddProperty(PropertyName._offlineBanner, Variant.From(_offlineBanner));
        info.AddProperty(PropertyName._offlineBannerLabel, Variant.From(_offlineBannerLabel));
        // The capital's 3D terrain and the capital banner and modal members are saved with the
        // rest. Saving the references means a rebuilt manager can point at the same scene objects,
        // provided those objects still exist when the record is read back.
        info.AddProperty(PropertyName._capitalTerrain3D, Variant.From(_capitalTerrain3D));
        info.AddProperty(PropertyName._enterCapitalBtn, Variant.From(_enterCapitalBtn));
        info.AddProperty(PropertyName._capitalTopBanner, Variant.From(_capitalTopBanner));
        info.AddProperty(PropertyName._capitalBannerTitleLabel, Variant.From(_capitalBannerTitleLabel));
        info.AddProperty(PropertyName._capitalBannerStoresLabel, Variant.From(_capitalBannerStoresLabel));
        info.AddProperty(PropertyName._capitalBannerStatusLabel, Variant.From(_capitalBannerStatusLabel));
        info.AddProperty(PropertyName._capitalBuildingModal, Variant.From(_capitalBuildingModal));
        info.AddProperty(PropertyName._capitalBuildingModalTitle, Variant.From(_capitalBuildingModalTitle));
        info.AddProperty(PropertyName._capitalBuildingModalBody, Variant.From(_capitalBuildingModalBody));
        info.AddProperty(PropertyName._capitalBuildingModalWallPostsBtn, Variant.From(_capitalBuildingModalWallPostsBtn));
        // _tickTimer is saved like any other member. If it is a Godot Timer object, the record
        // holds only a reference to it, so its countdown lives on the node itself and not in this
        // entry.
        info.AddProperty(PropertyName._tickTimer, Variant.From(_tickTimer));
        // The defenses panel, castle and wall labels, and repair buttons are grouped here in the
        // same order as the tab buttons that follow. Their order in the record has no effect,
        // because every entry is found by its name.
        info.AddProperty(PropertyName._cityDefensesPanel, Variant.From(_cityDefensesPanel));
        info.AddProperty(PropertyName._defensesGatesStatus, Variant.From(_defensesGatesStatus));
        info.AddProperty(PropertyName._castleStatusLabel, Variant.From(_castleStatusLabel));
        info.AddProperty(PropertyName._repairCastleBtn, Variant.From(_repairCastleBtn));
        info.AddProperty(PropertyName._requestAidBtn, Variant.From(_requestAidBtn));
        info.AddProperty(PropertyName._wallsHeaderLabel, Variant.From(_wallsHeaderLabel));
        info.AddProperty(PropertyName._wall1Label, Variant.From(_wall1Label));
        info.AddProperty(PropertyName._wall2Label, Variant.From(_wall2Label));
        info.AddProperty(PropertyName._wall3Label, Variant.From(_wall3Label));
        info.AddProperty(PropertyName._repairWall1Btn, Variant.From(_repairWall1Btn));
        info.AddProperty(PropertyName._repairWall2Btn, Variant.From(_repairWall2Btn));
        info.AddProperty(PropertyName._repairWall3Btn, Variant.From(_repairWall3Btn));
        info.AddProperty(PropertyName._magicShieldLabel, Variant.From(_magicShieldLabel));
        info.AddProperty(PropertyName._wallArchersLabel, Variant.From(_wallArchersLabel));
        info.AddProperty(PropertyName._boilingOilLabel, Variant.From(_boilingOilLabel));
        info.AddProperty(PropertyName._moatLabel, Variant.From(_moatLabel));
        info.AddProperty(PropertyName._wallHealthLabel, Variant.From(_wallHealthLabel));
        info.AddProperty(PropertyName._defensesBtn, Variant.From(_defensesBtn));
        info.AddProperty(PropertyName._logoffBtn, Variant.From(_logoffBtn));
        info.AddProperty(PropertyName._guideBtn, Variant.From(_guideBtn));
        info.AddProperty(PropertyName._gameGuidePanel, Variant.From(_gameGuidePanel));
        info.AddProperty(PropertyName._tabCastleBtn, Variant.From(_tabCastleBtn));
        info.AddProperty(PropertyName._tabWallsBtn, Variant.From(_tabWallsBtn));
        info.AddProperty(PropertyName._tabSiegeBtn, Variant.From(_tabSiegeBtn));
        info.AddProperty(PropertyName._tabRepairsBtn, Variant.From(_tabRepairsBtn));
        info.AddProperty(PropertyName._tabWorldBtn, Variant.From(_tabWorldBtn));
        info.AddProperty(PropertyName._guideContent, Variant.From(_guideContent));
        info.AddProperty(PropertyName._closeGuideBtn, Variant.From(_closeGuideBtn));
        // The 3D scene members (terrain, world map terrain, camera, sun light, landmarks, walls
        // manager, debug overlay) are written as entries next to the plain values. A rebuilt
        // manager can reconnect to them without searching the scene tree again.
        info.AddProperty(PropertyName._terrain3D, Variant.From(_terrain3D));
        info.AddProperty(PropertyName._worldMapTerrain3D, Variant.From(_worldMapTerrain3D));
        info.AddProperty(PropertyName._camera3D, Variant.From(_camera3D));
        info.AddProperty(PropertyName._sunLight, Variant.From(_sunLight));
        info.AddProperty(PropertyName._landmarks3D, Variant.From(_landmarks3D));
        info.AddProperty(PropertyName._wallsManager, Variant.From(_wallsManager));
        info.AddProperty(PropertyName._debugOverlay, Variant.From(_debugOverlay));
        // _footprintMarkerMat is saved next to the marker that uses it. If it is a Godot Resource,
        // the record holds a reference to that shared resource, not a duplicate, so later edits to
        // it show up through every holder.
        info.AddProperty(PropertyName._footprintMarker3D, Variant.From(_footprintMarker3D));
        info.AddProperty(PropertyName._footprintMarkerMat, Variant.From(_footprintMarkerMat));
        // _movingSlotOutsideBounds is an interaction flag saved mid-flow. If a rebuild happens
        // while a move is under way, the restored object keeps this flag as it was, so the move
        // logic continues from the same place.
        info.AddProperty(PropertyName._movingSlotOutsideBounds, Variant.From(_movingSlotOutsideBounds));
        info.AddProperty(PropertyName._wallModalPanel, Variant.From(_wallModalPanel));
        info.AddProperty(PropertyName._wallModalTitle, Variant.From(_wallModalTitle));
        info.AddProperty(PropertyName._wallModalMaterial, Variant.From(_wallModalMaterial));
        info.AddProperty(PropertyName._wallModalHP, Variant.From(_wallModalHP));
        info.AddProperty(PropertyName._wallModalBuildings, Variant.From(_wallModalBuildings));
        info.AddProperty(PropertyName._wallModalPenalty, Variant.From(_wallModalPenalty));
        info.AddProperty(PropertyName._wallModalSegment, Variant.From(_wallModalSegment));
        info.AddProperty(PropertyName._wallBuildUpgradeBtn, Variant.From(_wallBuildUpgradeBtn));
        info.AddProperty(PropertyName._wallRepairBtn, Variant.From(_wallRepairBtn));
        info.AddProperty(PropertyName._wallModalCloseBtn, Variant.From(_wallModalCloseBtn));
        info.AddProperty(PropertyName._gateNorthBtn, Variant.From(_gateNorthBtn));
        info.AddProperty(PropertyName._gateSouthBtn, Variant.From(_gateSouthBtn));
        info.AddProperty(PropertyName._gateEastBtn, Variant.From(_gateEastBtn));
        info.AddProperty(PropertyName._gateWestBtn, Variant.From(_gateWestBtn));
        info.AddProperty(PropertyName._wallTowersVBox, Variant.From(_wallTowersVBox));
        info.AddProperty(PropertyName._wallScoutDefenseSummaryLabel, Variant.From(_wallScoutDefenseSummaryLabel));
        // _selectedWallLayer stores which layer the wall builder has selected, next to the outer,
        // middle and inner layer buttons below. Saving it keeps that choice instead of resetting
        // to the member's default.
        info.AddProperty(PropertyName._selectedWallLayer, Variant.From(_selectedWallLayer));
        info.AddProperty(PropertyName._buildWallsBtn, Variant.From(_buildWallsBtn));
        info.AddProperty(PropertyName._wallBuilderHud, Variant.From(_wallBuilderHud));
        info.AddProperty(PropertyName._toolWallBtn, Variant.From(_toolWallBtn));
        info.AddProperty(PropertyName._toolGateBtn, Variant.From(_toolGateBtn));
        info.AddProperty(PropertyName._toolInspectBtn, Variant.From(_toolInspectBtn));
        info.AddProperty(PropertyName._toolDemolishBtn, Variant.From(_toolDemolishBtn));
        info.AddProperty(PropertyName._tierWoodBtn, Variant.From(_tierWoodBtn));
        info.AddProperty(PropertyName._tierStoneBtn, Variant.From(_tierStoneBtn));
        info.AddProperty(PropertyName._tierIronBtn, Variant.From(_tierIronBtn));
        info.AddProperty(PropertyName._layerOuterBtn, Variant.From(_layerOuterBtn));
        info.AddProperty(PropertyName._layerMiddleBtn, Variant.From(_layerMiddleBtn));
        info.AddProperty(PropertyName._layerInnerBtn, Variant.From(_layerInnerBtn));
        info.AddProperty(PropertyName._closeWallBuilderBtn, Variant.From(_closeWallBuilderBtn));
        // The admin menu controls are saved separately from the three Is* flags written earlier.
        // The toggles and the flags each keep their own value, and nothing here makes them agree.
        info.AddProperty(PropertyName._adminMenuBtn, Variant.From(_adminMenuBtn));
        info.AddProperty(PropertyName._adminMenuPanel, Variant.From(_adminMenuPanel));
        info.AddProperty(PropertyName._instantLevelToggle, Variant.From(_instantLevelToggle));
        info.AddProperty(PropertyName._instantTrainToggle, Variant.From(_instantTrainToggle));
        info.AddProperty(PropertyName._infiniteResourcesToggle, Variant.From(_infiniteResourcesToggle));
        info.AddProperty(PropertyName._adminStatusLabel, Variant.From(_adminStatusLabel));
        info.AddProperty(PropertyName._adminSelectedBuildingLabel, Variant.From(_adminSelectedBuildingLabel));
        info.AddProperty(PropertyName._adminMenuCloseBtn, Variant.From(_adminMenuCloseBtn));
        info.AddProperty(PropertyName._systemMenuBtn, Variant.From(_systemMenuBtn));
        info.AddProperty(PropertyName._menuWallsBtn, Variant.From(_menuWallsBtn));
        info.AddProperty(PropertyName._menuEnterCityBtn, Variant.From(_menuEnterCityBtn));
        info.AddProperty(PropertyName._systemDropdownPanel, Variant.From(_systemDropdownPanel));
        info.AddProperty(PropertyName._systemDropdownScroll, Variant.From(_systemDropdownScroll));
        info.AddProperty(PropertyName._systemDropdownScrollVBox, Variant.From(_systemDropdownScrollVBox));
        info.AddProperty(PropertyName._systemDropdownTitle, Variant.From(_systemDropdownTitle));
        info.AddProperty(PropertyName._systemDropdownSeparator, Variant.From(_systemDropdownSeparator));
        info.AddProperty(PropertyName._systemDropdownLogoffBtn, Variant.From(_systemDropdownLogoffBtn));
        // _systemDropdownMinWidth is a plain value among node references. It keeps whatever width
        // was last stored, including zero if it was never set.
        info.AddProperty(PropertyName._systemDropdownMinWidth, Variant.From(_systemDropdownMinWidth));
        // Guard flags like _viewportSizeHooked are saved too. A restored instance therefore sees
        // the same true or false value the old one had, not the member's default, and any code
        // that checks this flag before attaching a handler will act on that saved value.
        info.AddProperty(PropertyName._viewportSizeHooked, Variant.From(_viewportSizeHooked));
        info.AddProperty(PropertyName._hudLeftSpacer, Variant.From(_hudLeftSpacer));
        info.AddProperty(PropertyName._hudRightSpacer, Variant.From(_hudRightSpacer));
        // The resource and troop label members are saved separately from the values at the top.
        // The record holds both the numbers and the controls; nothing here rebuilds the label text
        // from the numbers.
        info.AddProperty(PropertyName._foodLabel, Variant.From(_foodLabel));
        info.AddProperty(PropertyName._woodLabel, Variant.From(_woodLabel));
        info.AddProperty(PropertyName._stoneLabel, Variant.From(_stoneLabel));
        info.AddProperty(PropertyName._ironLabel, Variant.From(_ironLabel));
        info.AddProperty(PropertyName._goldLabel, Variant.From(_goldLabel));
        info.AddProperty(PropertyName._diamondLabel, Variant.From(_diamondLabel));
        info.AddProperty(PropertyName._troopsLabel, Variant.From(_troopsLabel));
        info.AddProperty(PropertyName._playerInfoLabel, Variant.From(_playerInfoLabel));
        info.AddProperty(PropertyName._starwardensBtn, Variant.From(_starwardensBtn));
        info.AddProperty(PropertyName._rosterPanel, Variant.From(_rosterPanel));
        info.AddProperty(PropertyName._heroDetailPanel, Variant.From(_heroDetailPanel));
        info.AddProperty(PropertyName._wallDefensePanel, Variant.From(_wallDefensePanel));
        info.AddProperty(PropertyName._summonBtn, Variant.From(_summonBtn));
        info.AddProperty(PropertyName._summonPanel, Variant.From(_summonPanel));
        info.AddProperty(PropertyName._campPreviewPanel, Variant.From(_campPreviewPanel));
        // _pendingCampAttackTargetId is written as it stands. An empty or unset value is recorded
        // too, so the restored object can tell whether a target was pending from the value alone.
        info.AddProperty(PropertyName._pendingCampAttackTargetId, Variant.From(_pendingCampAttackTargetId));
        info.AddProperty(PropertyName._nodeActionErrorLabel, Variant.From(_nodeActionErrorLabel));
        info.AddProperty(PropertyName._staminaHudBox, Variant.From(_staminaHudBox));
        info.AddProperty(PropertyName._staminaLabel, Variant.From(_staminaLabel));
        info.AddProperty(PropertyName._staminaRefillBtn, Variant.From(_staminaRefillBtn));
        info.AddProperty(PropertyName._staminaRefillPanel, Variant.From(_staminaRefillPanel));
        info.AddProperty(PropertyName._staminaRefillInfoLabel, Variant.From(_staminaRefillInfoLabel));
        info.AddProperty(PropertyName._staminaRefillStatusLabel, Variant.From(_staminaRefillStatusLabel));
        info.AddProperty(PropertyName._staminaGemConfirmBox, Variant.From(_staminaGemConfirmBox));
        info.AddProperty(PropertyName._useRationPackBtn, Variant.From(_useRationPackBtn));
        info.AddProperty(PropertyName._askUseGemsBtn, Variant.From(_askUseGemsBtn));
        info.AddProperty(PropertyName._confirmUseGemsBtn, Variant.From(_confirmUseGemsBtn));
        info.AddProperty(PropertyName._cancelUseGemsBtn, Variant.From(_cancelUseGemsBtn));
        info.AddProperty(PropertyName._closeStaminaRefillBtn, Variant.From(_closeStaminaRefillBtn));
        // _staminaRefillInFlight is saved with its current value. If a refill request was still
        // running when this ran, the restored object starts with the flag set, and anything that
        // waits on the flag waits for a reply to clear it.
        info.AddProperty(PropertyName._staminaRefillInFlight, Variant.From(_staminaRefillInFlight));
        info.AddProperty(PropertyName._battleReportsBtn, Variant.From(_battleReportsBtn));
        info.AddProperty(PropertyName._battleReportsUnreadBadge, Variant.From(_battleReportsUnreadBadge));
        info.AddProperty(PropertyName._battleReportListPanel, Variant.From(_battleReportListPanel));
        info.AddProperty(PropertyName._battleReportDetailPanel, Variant.From(_battleReportDetailPanel));
        info.AddProperty(PropertyName._allianceHubPanel, Variant.From(_allianceHubPanel));
        info.AddProperty(PropertyName._questBoardPanel, Variant.From(_questBoardPanel));
        info.AddProperty(PropertyName._feedbackPanel, Variant.From(_feedbackPanel));
        info.AddProperty(PropertyName._allianceHudBtn, Variant.From(_allianceHudBtn));
        info.AddProperty(PropertyName._dispatchesHudBtn, Variant.From(_dispatchesHudBtn));
        info.AddProperty(PropertyName._dispatchesUnreadBadge, Variant.From(_dispatchesUnreadBadge));
        // _hasUrgentDispatches and _firstLoginStateReceived are state flags mixed in with node
        // references. Keeping _firstLoginStateReceived means work that checks it runs as if the
        // first state has, or has not, arrived already.
        info.AddProperty(PropertyName._hasUrgentDispatches, Variant.From(_hasUrgentDispatches));
        info.AddProperty(PropertyName._firstLoginStateReceived, Variant.From(_firstLoginStateReceived));
        info.AddProperty(PropertyName._urgentDispatchesPopup, Variant.From(_urgentDispatchesPopup));
        info.AddProperty(PropertyName._threatHudBtn, Variant.From(_threatHudBtn));
        info.AddProperty(PropertyName._allianceUnreadBadge, Variant.From(_allianceUnreadBadge));
        info.AddProperty(PropertyName._tabAllianceChatBtn, Variant.From(_tabAllianceChatBtn));
        info.AddProperty(PropertyName._allianceChatScroll, Variant.From(_allianceChatScroll));
        info.AddProperty(PropertyName._allianceChatMessagesVBox, Variant.From(_allianceChatMessagesVBox));
        info.AddProperty(PropertyName._allianceChatPinnedStrip, Variant.From(_allianceChatPinnedStrip));
        info.AddProperty(PropertyName._allianceChatPinnedLabel, Variant.From(_allianceChatPinnedLabel));
        // _activeChatChannel keeps the chat channel last selected, so a rebuild leaves the player
        // on the same tab instead of the member's default.
        info.AddProperty(PropertyName._activeChatChannel, Variant.From(_activeChatChannel));
        info.AddProperty(PropertyName._campReturnToastPanel, Variant.From(_campReturnToastPanel));
        info.AddProperty(PropertyName._campReturnToastLabel, Variant.From(_campReturnToastLabel));
        info.AddProperty(PropertyName._campReturnToastViewBtn, Variant.From(_campReturnToastViewBtn));
        // _lastDispatchedCampName is text kept for the camp return toast. It is saved whether or
        // not a toast is showing, so an empty or old name is carried over as well.
        info.AddProperty(PropertyName._lastDispatchedCampName, Variant.From(_lastDispatchedCampName));
        info.AddProperty(PropertyName._incursionToastPanel, Variant.From(_incursionToastPanel));
        info.AddProperty(PropertyName._incursionToastLabel, Variant.From(_incursionToastLabel));
        info.AddProperty(PropertyName._incursionToastReinforceBtn, Variant.From(_incursionToastReinforceBtn));
        info.AddProperty(PropertyName._incursionToastInterceptBtn, Variant.From(_incursionToastInterceptBtn));
        info.AddProperty(PropertyName._incursionToastShieldInfoBtn, Variant.From(_incursionToastShieldInfoBtn));
        info.AddProperty(PropertyName._upgradePanel, Variant.From(_upgradePanel));
        info.AddProperty(PropertyName._panelTitle, Variant.From(_panelTitle));
        info.AddProperty(PropertyName._panelCostLabel, Variant.From(_panelCostLabel));
        info.AddProperty(PropertyName._upgradeBtn, Variant.From(_upgradeBtn));
        info.AddProperty(PropertyName._trainBtn, Variant.From(_trainBtn));
        info.AddProperty(PropertyName._trainScoutsBtn, Variant.From(_trainScoutsBtn));
        info.AddProperty(PropertyName._upgradeScoutLevelBtn, Variant.From(_upgradeScoutLevelBtn));
        info.AddProperty(PropertyName._askAllianceHelpBtn, Variant.From(_askAllianceHelpBtn));
        info.AddProperty(PropertyName._closeBtn, Variant.From(_closeBtn));
        info.AddProperty(PropertyName._moveBtn, Variant.From(_moveBtn));
        // _lastUpgradeBlockReason holds the last reason recorded next to the upgrade panel
        // controls, and it is saved even when the panel is closed.
        info.AddProperty(PropertyName._lastUpgradeBlockReason, Variant.From(_lastUpgradeBlockReason));
        info.AddProperty(PropertyName._moveConfirmPanel, Variant.From(_moveConfirmPanel));
        info.AddProperty(PropertyName._moveConfirmLabel, Variant.From(_moveConfirmLabel));
        info.AddProperty(PropertyName._moveYesBtn, Variant.From(_moveYesBtn));
        info.AddProperty(PropertyName._moveNoBtn, Variant.From(_moveNoBtn));
        info.AddProperty(PropertyName._buildMenuBtn, Variant.From(_buildMenuBtn));
        info.AddProperty(PropertyName._buildMenuPanel, Variant.From(_buildMenuPanel));
        info.AddProperty(PropertyName._buildMenuMargin, Variant.From(_buildMenuMargin));
        info.AddProperty(PropertyName._buildMenuTitleLabel, Variant.From(_buildMenuTitleLabel));
        info.AddProperty(PropertyName._buildMenuContentVBox, Variant.From(_buildMenuContentVBox));
        // _isPlacingNew and _placingType are written together. A restored object with the first
        // set to true uses the second to know which kind of placement it is in; if only one of
        // them were saved, a rebuild during placement could pair a true flag with a default type.
        info.AddProperty(PropertyName._isPlacingNew, Variant.From(_isPlacingNew));
        info.AddProperty(PropertyName._placingType, Variant.From(_placingType));
        info.AddProperty(PropertyName._chatPanel, Variant.From(_chatPanel));
        info.AddProperty(PropertyName._chatToggleBtn, Variant.From(_chatToggleBtn));
        info.AddProperty(PropertyName._chatBox, Variant.From(_chatBox));
        info.AddProperty(PropertyName._chatScroll, Variant.From(_chatScroll));
        info.AddProperty(PropertyName._chatMessagesVBox, Variant.From(_chatMessagesVBox));
        info.AddProperty(PropertyName._chatInput, Variant.From(_chatInput));
        info.AddProperty(PropertyName._sendChatBtn, Variant.From(_sendChatBtn));
        info.AddProperty(PropertyName._chatInputHBox, Variant.From(_chatInputHBox));
        info.AddProperty(PropertyName._systemLogBox, Variant.From(_systemLogBox));
        info.AddProperty(PropertyName._tabChatBtn, Variant.From(_tabChatBtn));
        info.AddProperty(PropertyName._tabLogBtn, Variant.From(_tabLogBtn));
        info.AddProperty(PropertyName._locateCityBtn, Variant.From(_locateCityBtn));
        info.AddProperty(PropertyName._darkRealmBtn, Variant.From(_darkRealmBtn));
        info.AddProperty(PropertyName._mapLegendBtn, Variant.From(_mapLegendBtn));
        info.AddProperty(PropertyName._zoomInBtn, Variant.From(_zoomInBtn));
        info.AddProperty(PropertyName._zoomOutBtn, Variant.From(_zoomOutBtn));
        info.AddProperty(PropertyName._rerollTerrainBtn, Variant.From(_rerollTerrainBtn));
        info.AddProperty(PropertyName._mapLegendPanel, Variant.From(_mapLegendPanel));
        info.AddProperty(PropertyName._mapLegendContentVBox, Variant.From(_mapLegendContentVBox));
        info.AddProperty(PropertyName._menuColorblindCheck, Variant.From(_menuColorblindCheck));
        info.AddProperty(PropertyName._menuReduceEffectsCheck, Variant.From(_menuReduceEffectsCheck));
        info.AddProperty(PropertyName._menuAutoReinforceOptOutCheck, Variant.From(_menuAutoReinforceOptOutCheck));
        // _lastWorldFlagLodZoom stores a zoom value for comparison. After a restore it holds the
        // old zoom, so a comparison that uses it measures change from that saved value, not from
        // zero.
        info.AddProperty(PropertyName._lastWorldFlagLodZoom, Variant.From(_lastWorldFlagLodZoom));
        info.AddProperty(PropertyName._loginPanel, Variant.From(_loginPanel));
        info.AddProperty(PropertyName._loginBackdrop, Variant.From(_loginBackdrop));
        // The login input controls are saved as references only. The text the player typed stays
        // inside the controls themselves and is not copied into this record.
        info.AddProperty(PropertyName._serverInput, Variant.From(_serverInput));
        info.AddProperty(PropertyName._usernameInput, Variant.From(_usernameInput));
        info.AddProperty(PropertyName._passwordInput, Variant.From(_passwordInput));
        info.AddProperty(PropertyName._displayNameInput, Variant.From(_displayNameInput));
        info.AddProperty(PropertyName._twoFactorInput, Variant.From(_twoFactorInput));
        info.AddProperty(PropertyName._savePasswordCheck, Variant.From(_savePasswordCheck));
        info.AddProperty(PropertyName._loginBtn, Variant.From(_loginBtn));
        info.AddProperty(PropertyName._registerBtn, Variant.From(_registerBtn));
        info.AddProperty(PropertyName._authStatusLabel, Variant.From(_authStatusLabel));
        info.AddProperty(PropertyName._battleReportPanel, Variant.From(_battleReportPanel));
        info.AddProperty(PropertyName._reportTitle, Variant.From(_reportTitle));
        info.AddProperty(PropertyName._reportDetails, Variant.From(_reportDetails));
        info.AddProperty(PropertyName._closeReportBtn, Variant.From(_closeReportBtn));
        info.AddProperty(PropertyName._nodeActionPanel, Variant.From(_nodeActionPanel));
        info.AddProperty(PropertyName._nodeTitleLabel, Variant.From(_nodeTitleLabel));
        info.AddProperty(PropertyName._nodeDetailsLabel, Variant.From(_nodeDetailsLabel));
        info.AddProperty(PropertyName._nodeTroopCountLabel, Variant.From(_nodeTroopCountLabel));
        info.AddProperty(PropertyName._nodeGatherBtn, Variant.From(_nodeGatherBtn));
        info.AddProperty(PropertyName._nodeAttackBtn, Variant.From(_nodeAttackBtn));
        info.AddProperty(PropertyName._nodeRallyBtn, Variant.From(_nodeRallyBtn));
        info.AddProperty(PropertyName._nodeScoutBtn, Variant.From(_nodeScoutBtn));
        info.AddProperty(PropertyName._nodeCloseBtn, Variant.From(_nodeCloseBtn));
        info.AddProperty(PropertyName._nodeTroopSlider, Variant.From(_nodeTroopSlider));
        info.AddProperty(PropertyName._nodeTroopTypeOption, Variant.From(_nodeTroopTypeOption));
        info.AddProperty(PropertyName._multiTroopContainer, Variant.From(_multiTroopContainer));
        info.AddProperty(PropertyName._singleTroopContainer, Variant.From(_singleTroopContainer));
        info.AddProperty(PropertyName._pvpScoutContainer, Variant.From(_pvpScoutContainer));
        info.AddProperty(PropertyName._pvpScoutCountLabel, Variant.From(_pvpScoutCountLabel));
        info.AddProperty(PropertyName._pvpScoutSlider, Variant.From(_pvpScoutSlider));
        info.AddProperty(PropertyName._fillAllTroopsBtn, Variant.From(_fillAllTroopsBtn));
        info.AddProperty(PropertyName._clearAllTroopsBtn, Variant.From(_clearAllTroopsBtn));
        info.AddProperty(PropertyName._multiTroopTotalLabel, Variant.From(_multiTroopTotalLabel));
        // The city view, world map view, renderer, camera and march controller members are saved
        // so the rebuilt manager keeps links to the same view objects instead of needing fresh
        // lookups.
        info.AddProperty(PropertyName._cityView, Variant.From(_cityView));
        info.AddProperty(PropertyName._worldMapView, Variant.From(_worldMapView));
        info.AddProperty(PropertyName._switchViewBtn, Variant.From(_switchViewBtn));
        info.AddProperty(PropertyName._eventLogLabel, Variant.From(_eventLogLabel));
        info.AddProperty(PropertyName._coordLabel, Variant.From(_coordLabel));
        info.AddProperty(PropertyName._worldMapRenderer, Variant.From(_worldMapRenderer));
        info.AddProperty(PropertyName._nodesContainer, Variant.From(_nodesContainer));
        info.AddProperty(PropertyName._camera, Variant.From(_camera));
        info.AddProperty(PropertyName._marchController, Variant.From(_marchController));
        info.AddProperty(PropertyName._marchHeroPicker, Variant.From(_marchHeroPicker));
        // _selectedSlot, _movingSlot, _originalSlotPosition and _awaitingMoveConfirmation describe
        // one move in progress. They are saved side by side so a restore keeps the slot being
        // moved, the position to go back to, and whether the confirm prompt is waiting.
        info.AddProperty(PropertyName._selectedSlot, Variant.From(_selectedSlot));
        info.AddProperty(PropertyName._movingSlot, Variant.From(_movingSlot));
        info.AddProperty(PropertyName._originalSlotPosition, Variant.From(_originalSlotPosition));
        info.AddProperty(PropertyName._awaitingMoveConfirmation, Variant.From(_awaitingMoveConfirmation));
        info.AddProperty(PropertyName._loginUpdateHintLabel, Variant.From(_loginUpdateHintLabel));
        info.AddProperty(PropertyName._loginCheckUpdatesBtn, Variant.From(_loginCheckUpdatesBtn));
        // _loginCheckGeneration is a counter saved as it stands. Any code that compares a reply
        // against it keeps comparing against the same number after a restore.
        info.AddProperty(PropertyName._loginCheckGeneration, Variant.From(_loginCheckGeneration));
        info.AddProperty(PropertyName._clientUpdateModal, Variant.From(_clientUpdateModal));
        info.AddProperty(PropertyName._clientUpdateCountdownLabel, Variant.From(_clientUpdateCountdownLabel));
        info.AddProperty(PropertyName._clientUpdateNowBtn, Variant.From(_clientUpdateNowBtn));
        // The client update timer, seconds remaining, target build and handoff flag are saved as a
        // set. _clientUpdateRemainingSeconds keeps its stored count; for example, a countdown
        // stopped at 12 comes back at 12, because nothing here subtracts time that passed in
        // between.
        info.AddProperty(PropertyName._clientUpdateTimer, Variant.From(_clientUpdateTimer));
        info.AddProperty(PropertyName._clientUpdateRemainingSeconds, Variant.From(_clientUpdateRemainingSeconds));
        info.AddProperty(PropertyName._clientUpdateTargetBuild, Variant.From(_clientUpdateTargetBuild));
        info.AddProperty(PropertyName._clientUpdateHandoffInProgress, Variant.From(_clientUpdateHandoffInProgress));
        info.AddProperty(PropertyName._menuCheckUpdatesBtn, Variant.From(_menuCheckUpdatesBtn));
        info.AddProperty(PropertyName._updateCheckModal, Variant.From(_updateCheckModal));
        info.AddProperty(PropertyName._updateCheckTitle, Variant.From(_updateCheckTitle));
        info.AddProperty(PropertyName._updateCheckMessage, Variant.From(_updateCheckMessage));
        info.AddProperty(PropertyName._updateCheckPrimaryBtn, Variant.From(_updateCheckPrimaryBtn));
        info.AddProperty(PropertyName._updateCheckSecondaryBtn, Variant.From(_updateCheckSecondaryBtn));
        info.AddProperty(PropertyName._updateBackgroundTimer, Variant.From(_updateBackgroundTimer));
        // _lastKnownServerVersion is saved as it stands, so a restored object compares later
        // version checks against this value, not against the member's default.
        info.AddProperty(PropertyName._lastKnownServerVersion, Variant.From(_lastKnownServerVersion));
        info.AddProperty(PropertyName._actionToastPanel, Variant.From(_actionToastPanel));
        info.AddProperty(PropertyName._actionToastLabel, Variant.From(_actionToastLabel));
        info.AddProperty(PropertyName._actionToastErrorStyle, Variant.From(_actionToastErrorStyle));
        info.AddProperty(PropertyName._actionToastSuccessStyle, Variant.From(_actionToastSuccessStyle));
        // _actionToastToken is saved with the two toast styles. Restoring the same token keeps the
        // object's current toast identity, so checks that match a token against it behave as they
        // did before the rebuild.
        info.AddProperty(PropertyName._actionToastToken, Variant.From(_actionToastToken));
        info.AddProperty(PropertyName._actionToastResizeHooked, Variant.From(_actionToastResizeHooked));
        info.AddProperty(PropertyName._tutorialOverlay, Variant.From(_tutorialOverlay));
        // The tutorial members form one group: the overlay, state, step ids, phase key and four
        // flags. Saving _tutorialAdvanceInFlight and _tutorialOfferScheduled means a restore
        // during a pending advance or offer keeps those flags set rather than cleared.
        info.AddProperty(PropertyName._tutorialState, Variant.From(_tutorialState));
        info.AddProperty(PropertyName._tutorialStepId, Variant.From(_tutorialStepId));
        info.AddProperty(PropertyName._displayedTutorialStepId, Variant.From(_displayedTutorialStepId));
        info.AddProperty(PropertyName._tutorialPhaseKey, Variant.From(_tutorialPhaseKey));
        info.AddProperty(PropertyName._tutorialCampAutoFocused, Variant.From(_tutorialCampAutoFocused));
        info.AddProperty(PropertyName._tutorialAdvanceInFlight, Variant.From(_tutorialAdvanceInFlight));
        info.AddProperty(PropertyName._tutorialOfferScheduled, Variant.From(_tutorialOfferScheduled));
        // This is the last entry. Anything added to the class after this point is not in the
        // record unless its own AddProperty line is added here, and the same name must be used
        // wherever the record is read back.
        info.AddProperty(PropertyName._tutorialSessionActive, Variant.From(_tutorialSessionActive));
    }
    #endregion
}
