/*
 * Runs the client's per-frame game loop and several event handlers for the main game node. Each
 * frame, _Process keeps the 3D camera in step with the 2D camera's pan and zoom. Over the city or
 * capital that camera is a tilted perspective view, and over the world map it is a top-down
 * orthographic view. The same loop drives the building placement preview, completes finished
 * upgrades, training and scout research, and about once a second adds locally interpolated
 * resource income. Building slots are registered into the shared _slots list, which the frame
 * loop, the placement overlap check and the income step all walk. Server pushes and battle results
 * update the incursion toast and report panels, and the disconnect and log-off paths reset the UI
 * back to the login screen.
 */
using Godot;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Kingdom.Shared;
using System.Linq;
using System;
using Kingdom.Shared.DarkRealm;
using Kingdom.Client.World;

public partial class GameLoopManager : Node
{
    // ==========================================
    // DARK REALM SOLO INCURSION ALERTS
    // ==========================================

    private void HandleDarkRealmIncursionPush(DarkRealmIncursionPushDto evt)
    {
        // A null push is ignored entirely: nothing is logged, nothing is refreshed, and the toast
        // is left as it is.
        if (evt == null) return;

        if (!string.IsNullOrWhiteSpace(evt.Message))
        {
            Log(evt.Message);
        }

        // Refresh state silently to sync Infirmary, Protected Floor, and runback timer
        _ = RefreshGameStateSilentAsync();
        // Neither refresh is awaited, so the toast below is updated from the push itself before
        // either refresh finishes.
        _ = RefreshWorldZonesAndNodesAsync();

        // Only a planned or marching incursion shows the toast; any other state
        // hides it, but only if it matches the incursion that is currently shown.
        if (evt.Incursion != null && 
            (evt.Incursion.State == IncursionState.Marching || evt.Incursion.State == IncursionState.Planned))
        {
            // Show dynamic warning toast
            SetupDarkIncursionWarningToast();
            
            // The shown incursion is stored even when the toast controls are missing, because the
            // intercept handler and the hide branch below both read it.
            _activeToastIncursion = evt.Incursion;
            if (_incursionToastLabel != null && _incursionToastPanel != null)
            {
                // Negative times are clamped to zero and then split into minutes and seconds, so
                // 125 seconds gives 02:05. The 00 format pads to two digits but does not cap them,
                // so 6000 seconds shows 100:00.
                int secondsRemain = Math.Max(0, evt.Incursion.SecondsUntilArrival);
                string countdown = $"{secondsRemain / 60:00}:{secondsRemain % 60:00}";
                string enemyEmoji = evt.Incursion.IsVoidHeraldSiege ? "👁️ Void Herald siege" : "💜 A Voidspawn host";
                _incursionToastLabel.Text = $"{enemyEmoji} approaches {evt.Incursion.TargetDisplayName}, arrives in {countdown}";
                _incursionToastLabel.TooltipText = evt.Incursion.ProtectionFloorNotice;
                if (_incursionToastInterceptBtn != null)
                {
                    // The intercept button follows the CanIntercept flag on every push, so it can
                    // disappear while the toast stays up.
                    _incursionToastInterceptBtn.Visible = evt.Incursion.CanIntercept;
                }
                _incursionToastPanel.Visible = true;
            }
        }
        else if (_incursionToastPanel != null && _activeToastIncursion != null && evt.Incursion != null &&
                 evt.Incursion.IncursionId == _activeToastIncursion.IncursionId)
        {
            // Hide warning toast on resolution/arrival/loss
            _incursionToastPanel.Visible = false;
        }
    }

    /// <summary>
    /// Sends every local troop type with a positive count to intercept the incursion shown in the
    /// toast. Scouts are not part of the army that is sent.
    /// </summary>
    private async Task OnInterceptActiveIncursionFromToastAsync()
    {
        var incursion = _activeToastIncursion;
        if (incursion == null || NetworkClient.Instance == null) return;

        // Prepare local troops
        var troops = new Dictionary<TroopType, int>();
        // A type with a zero or negative count is left out of the dictionary rather than sent as
        // zero.
        if (KnightsCount > 0) troops[TroopType.Knights] = KnightsCount;
        if (SpearmenCount > 0) troops[TroopType.Spearmen] = SpearmenCount;
        if (CavalryCount > 0) troops[TroopType.Cavalry] = CavalryCount;
        if (BowmenCount > 0) troops[TroopType.Bowmen] = BowmenCount;
        if (MagesCount > 0) troops[TroopType.Mages] = MagesCount;

        var response = await NetworkClient.Instance.InterceptIncursionAsync(incursion.IncursionId, troops);

        // On failure the toast stays visible and only the message is logged, so the intercept can
        // be tried again.
        if (response.Success)
        {
            Log("⚔️ " + response.Message);
            if (_incursionToastPanel != null)
            {
                _incursionToastPanel.Visible = false;
            }
            // Here the two refreshes are awaited one after the other, unlike the fire-and-forget
            // refreshes in the push handler.
            await RefreshGameStateSilentAsync();
            await RefreshWorldZonesAndNodesAsync();
        }
        else
        {
            Log("⚠️ " + response.Message);
        }
    }

    /// <summary>
    /// Builds the fixed protection rules text first. The live shield and daily counters are
    /// appended only when a status came back, so with no network client the popup shows the rules
    /// alone.
    /// </summary>
    public async Task ShowProtectionShieldInfoPopupAsync()
    {
        // Query backend status
        PlayerVoidShieldStatusDto? status = null;
        if (NetworkClient.Instance != null)
        {
            status = await NetworkClient.Instance.GetVoidShieldStatusAsync();
        }

        _reportTitle.Text = "🛡️ DARK REALM PROTECTION & VOID WARD SHIELD";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("🛡️ Your protected troops cannot be lost to the Dark Realm.");
        sb.AppendLine();
        sb.AppendLine("• Protected Troop Floor: Your troops can NEVER drop below max(30% of pre-battle garrison, Castle minimum floor).");
        sb.AppendLine("• Infirmary Only (Zero Permanent Dead): All Dark Realm incursion casualties go to your Infirmary as wounded—never permanently killed.");
        sb.AppendLine("• Capped Resource Loss: At most 5% of unprotected resources per hit and 10% per day. Protected Storehouse capacity is 100% safe.");
        sb.AppendLine("• Never Ruined: Dark Realm incursions never destroy buildings or put your city into Ruin State.");
        sb.AppendLine("• Void Ward Shield: Suffering a defeat against an incursion automatically grants an 8-hour Void Ward Shield.");

        if (status != null)
        {
            sb.AppendLine();
            // The shield reads as active only if its flag is set and an end time exists. The end
            // time is printed as hours and minutes with no date.
            string shieldTime = status.HasVoidWardShield && status.ShieldEndsUtc.HasValue
                ? $"ACTIVE until {status.ShieldEndsUtc.Value:HH:mm} UTC"
                : "Inactive";
            sb.AppendLine($"Current Void Ward Shield: {shieldTime}");
            sb.AppendLine($"Incursions Today: {status.IncursionsReceivedToday} / {status.MaxDailyIncursions}");
            sb.AppendLine($"Reward Wins Today: {status.RewardWinsToday} / {status.MaxDailyRewardWins}");
            // Both fractions are scaled to percent with at most one decimal, so 0.035 prints as
            // 3.5% and 0.1 prints as 10%.
            sb.AppendLine($"Unprotected Resource Loss Today: {status.UnprotectedResourceLostTodayFraction * 100.0:0.#}% / {status.MaxDailyUnprotectedResourceLossFraction * 100.0:0.#}%");
        }

        // Trim removes the trailing newline left by the last AppendLine.
        _reportDetails.Text = sb.ToString().Trim();
        _battleReportPanel.Visible = true;
        _closeReportBtn?.GrabFocus();
    }

    private async void HandleCampBattleFinished(ClientBattleReportDetail detail)
    {
        // The report is stored, and any report panel already open is hidden before the new detail
        // view opens.
        _lastCampBattleReport = detail;
        if (_battleReportPanel != null)
        {
            _battleReportPanel.Visible = false;
        }
        _marchController?.SetMarchReturning(0, -1);
        HandleWorldMapUpdated();
        // The badge counts the new report before the detail opens and marks it read, so that
        // mark is taken off the fresh counts rather than raced by them.
        if (_battleReportListPanel != null) await _battleReportListPanel.RefreshUnreadBadgeSilentAsync();
        // The detail opens only after the badge refresh completes, or straight away when there is
        // no report list panel.
        OpenBattleReportDetail(detail);
        // The tutorial is told of the outcome before the log line, and both use the same Victory
        // flag.
        NotifyTutorialCampBattleFinished(detail.Victory);
        Log(detail.Victory
            ? $"🏆 Victory over Level {detail.Level} {detail.CampDisplayName}! March returning with rewards."
            : $"💀 Defeat at Level {detail.Level} {detail.CampDisplayName}. Troops returning.");
    }

    private void UpdateDefensesUI()
    {
        // Returns early when either the gates label or the defense data is missing. In that case
        // no other defense label is updated, even one that exists.
        if (_defensesGatesStatus == null || CurrentDefenses == null) return;

        string gatesStatus = CurrentDefenses.IsGatesClosed
            ? "🏰 City Gates: [CLOSED (2x Defense Buff Active!)] - Gates close upon Log Off to protect your realm."
            : "🏰 City Gates: [OPEN (Lord Present)] - Gates close upon Log Off to grant 2x Defense Multiplier.";
        _defensesGatesStatus.Text = gatesStatus;

        if (_castleStatusLabel != null)
        {
            string ruinAlert = CurrentDefenses.IsRuined
                ? "⚠️ [RUIN STATE - CITY INCAPACITATED]\nAll building operations delayed and outgoing attacks blocked. Click Repair or request Alliance Aid!"
                : "🛡️ [REALM INTACT]";
            // Alliance helps are shown against a fixed cap of 5, the same number that disables the
            // aid button below.
            _castleStatusLabel.Text = $"👑 Castle Core Wall: {CurrentDefenses.CastleWallHealth:N0} / {CurrentDefenses.CastleMaxWallHealth:N0} HP\nStatus: {ruinAlert}\nAlliance Helps Received: {CurrentDefenses.AllianceHelpsReceived} / 5";
        }

        if (_requestAidBtn != null)
        {
            // At 5 or more helps the button is disabled, and below that it is enabled again on
            // each refresh.
            _requestAidBtn.Disabled = CurrentDefenses.AllianceHelpsReceived >= 5;
        }

        var wallLayers = CurrentDefenses.WallLayers;
        if (_wallsHeaderLabel != null)
        {
            // A null layer list counts as zero built layers.
            int builtCount = wallLayers?.FindAll(l => l.IsBuilt).Count ?? 0;
            // Any count other than 1, 2 or 3 falls through to the last arm and reads as none
            // constructed.
            string prog = builtCount switch
            {
                1 => "1 of 3 Constructed (Outer Wall Active)",
                2 => "2 of 3 Constructed (Outer & Middle Active)",
                3 => "3 of 3 Constructed (All Fortified)",
                _ => "0 of 3 Constructed (No Fortified Walls)"
            };
            _wallsHeaderLabel.Text = $"🏰 CONCENTRIC WALL PERIMETERS ({prog})";
        }

        // Per-layer rows update only when at least three layers exist, and only the first three
        // are shown. With fewer layers, the three rows keep whatever they showed before.
        if (wallLayers != null && wallLayers.Count >= 3)
        {
            UpdateWallLayerDisplay(_wall1Label, _repairWall1Btn, wallLayers[0], "Outer Wall");
            UpdateWallLayerDisplay(_wall2Label, _repairWall2Btn, wallLayers[1], "Middle Wall");
            UpdateWallLayerDisplay(_wall3Label, _repairWall3Btn, wallLayers[2], "Inner Wall");
        }

        if (_magicShieldLabel != null)
        {
            // P0 formats a fraction as a whole percent following the current culture, so 0.25
            // displays as about 25%.
            _magicShieldLabel.Text = $"🔮 Magic Shield (Lv. {CurrentDefenses.MagicShieldLevel}) - Magic Damage Reduction: -{CurrentDefenses.MagicShieldReductionPercent:P0}";
        }

        if (_wallArchersLabel != null)
        {
            _wallArchersLabel.Text = $"🏹 Wall Archers (Lv. {CurrentDefenses.WallArchersLevel}) - Retaliation Damage: {CurrentDefenses.WallArchersDamage:N0}/round";
        }

        if (_boilingOilLabel != null)
        {
            _boilingOilLabel.Text = $"🛢️ Boiling Oil Pitch (Lv. {CurrentDefenses.BoilingOilLevel}) - Pitch Burn: {CurrentDefenses.BoilingOilDamage:N0}/round";
        }

        if (_moatLabel != null)
        {
            _moatLabel.Text = $"🌊 Castle Moat (Lv. {CurrentDefenses.MoatLevel}) - Melee Attacker Power Reduction: -{CurrentDefenses.MoatMeleeDebuff:P0}";
        }
    }

    /// <summary>
    /// Resets the client to the login screen on any disconnect path, logging the reason and showing
    /// it in the status label. Panels are only hidden, not freed, so they can be shown again after
    /// the next login.
    /// </summary>
    private void DisconnectToLoginScreen(string reason)
    {
        Log("[GameLoopManager] Returning to login screen: " + reason);

        // Leaves the capital view for the city view; the login screen takes over right after.
        if (IsInCapitalView)
        {
            ExitCapitalView(returnToWorldMap: false);
        }

        // Clear any guided-tutorial overlay immediately on every disconnect path
        // so it never lingers over the login screen or menus reachable while logged out.
        HideTutorialOnDisconnect();

        // Clear scene transitions cleanly (Force reset back to full visibility state)
        if (_loginBackdrop != null)
        {
            _loginBackdrop.Visible = true;
            // Modulate is set back to opaque white so a fade left partway through a transition
            // cannot leave the backdrop dimmed.
            _loginBackdrop.Modulate = Colors.White; 
        }

        if (_loginPanel != null)
        {
            _loginPanel.Visible = true;
        }

        if (_loginCheckUpdatesBtn != null)
        {
            _loginCheckUpdatesBtn.Visible = true;
        }
        UpdateLoginVersionCornerVisibility();
        // The background update timer is stopped, the update modal hidden and the badge cleared,
        // so no update check runs or shows while logged out.
        _updateBackgroundTimer?.Stop();
        if (_updateCheckModal != null)
        {
            _updateCheckModal.Visible = false;
        }
        SetUpdateBadge(null);

        _loginBtn?.GrabFocus();

        // Clear password field if "Save Password" is NOT checked, ensuring a focused, crystal clear login screen.
        if (!(_savePasswordCheck?.ButtonPressed ?? false) && _passwordInput != null)
        {
            // A missing checkbox counts as unchecked, so the password field is cleared in that
            // case too.
            _passwordInput.Text = "";
        }

        // Hide main gameplay panels behind the login screen
        if (_authStatusLabel != null) _authStatusLabel.Text = reason;
        // OnLogoffClicked overwrites this text right after this method returns.
        if (_playerInfoLabel != null) _playerInfoLabel.Text = "👑 Disconnected";
        
        if (_cityDefensesPanel != null) _cityDefensesPanel.Visible = false;
        if (_upgradePanel != null) _upgradePanel.Visible = false;
        if (_nodeActionPanel != null) _nodeActionPanel.Visible = false;
        if (_chatPanel != null) _chatPanel.Visible = false;
        // Chat unread state is reset together with hiding the chat panel.
        ResetChatUnreadOnDisconnect();
        if (_battleReportPanel != null) _battleReportPanel.Visible = false;
        if (_rosterPanel != null) _rosterPanel.Visible = false;
        if (_heroDetailPanel != null) _heroDetailPanel.Visible = false;
        if (_wallDefensePanel != null) _wallDefensePanel.Visible = false;
        if (_summonPanel != null) _summonPanel.Visible = false;
        if (_campPreviewPanel != null) _campPreviewPanel.Visible = false;
        if (_battleReportListPanel != null) _battleReportListPanel.Visible = false;
        if (_battleReportDetailPanel != null) _battleReportDetailPanel.Visible = false;
        if (_staminaRefillPanel != null) _staminaRefillPanel.Visible = false;
        if (_campReturnToastPanel != null) _campReturnToastPanel.Visible = false;
        if (_allianceHubPanel != null) _allianceHubPanel.Visible = false;
        if (_questBoardPanel != null) _questBoardPanel.Visible = false;
        if (_feedbackPanel != null)
        {
            _feedbackPanel.Visible = false;
            _feedbackPanel.ResetForNewSession();
        }
        if (_mapLegendPanel != null) _mapLegendPanel.Visible = false;
        if (_threatHudBtn != null) _threatHudBtn.Visible = false;
        if (_offlineBanner != null) _offlineBanner.Visible = false;
        if (_capitalTopBanner != null) _capitalTopBanner.Visible = false;
        if (_capitalBuildingModal != null) _capitalBuildingModal.Visible = false;
    }

    /// <summary>
    /// Awaits the server logout before switching to the login screen, so the UI changes only after
    /// the logout call has finished.
    /// </summary>
    private async void OnLogoffClicked()
    {
        Log("Logging off... City gates locked and 2x defense fortification activated.");
        await NetworkClient.Instance.LogoutAsync();
        DisconnectToLoginScreen("🛡️ Gates secured! Defenses are now doubled (2x) while you are away.");
        // Runs after DisconnectToLoginScreen and replaces the Disconnected text it set.
        _playerInfoLabel.Text = "👑 Logged Off";
    }

    /// <summary>The city's building slots (scene and server buildings), for the debug overlay.</summary>
    public IReadOnlyList<BuildingSlot> BuildingSlots => _slots;

    /// <summary>
    /// Scene slots are looked up by node path. A path that finds no BuildingSlot is skipped without
    /// error.
    /// </summary>
    private void SetupBuildingSlot(string nodePath, BuildingType type)
    {
        var slot = GetNodeOrNull<BuildingSlot>(nodePath);
        if (slot == null) return;

        RegisterBuildingSlot(slot, type, isSceneSlot: true);
    }

    /// <summary>
    /// Gives the slot its type and a fresh Building of that type, subscribes to its click event,
    /// and adds it to _slots. The frame loop, the income step and the overlap check all iterate
    /// that list. UpdateDisplay runs last, after the slot is in the list.
    /// </summary>
    private void RegisterBuildingSlot(BuildingSlot slot, BuildingType type, bool isSceneSlot = false)
    {
        slot.Type = type;
        slot.IsSceneSlot = isSceneSlot;
        slot.BuildingData = new Building(type); 

        if (isSceneSlot)
        {
            // Scene slots start hidden, and hidden slots are skipped by the overlap check.
            slot.Visible = false;
        }
        
        slot.BuildingClicked += OnBuildingClicked;
        _slots.Add(slot);
        slot.UpdateDisplay();
    }

    private void EnsureFootprintMarker3D()
    {
        // The marker is created once and then reused. If the node has been freed, IsInstanceValid
        // fails and a new marker and material are built.
        if (_footprintMarker3D != null && GodotObject.IsInstanceValid(_footprintMarker3D)) return;

        // Unshaded and without depth testing, the marker draws over terrain and buildings. Culling
        // is off so it shows from either side.
        _footprintMarkerMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            NoDepthTest = true,
            RenderPriority = 1,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = FootprintValidColor
        };

        // The plane starts at the generic footprint size, and _Process resizes it for each
        // building type being placed.
        _footprintMarker3D = new MeshInstance3D
        {
            Name = "PlacementFootprintMarker3D",
            Mesh = new PlaneMesh
            {
                Size = CityMapCoords.FootprintSize,
                Orientation = PlaneMesh.OrientationEnum.Z
            },
            MaterialOverride = _footprintMarkerMat,
            Visible = false
        };
        // Added as a child of this node and kept hidden until a move or placement starts.
        AddChild(_footprintMarker3D);
    }

    private BuildingType GetActivePlacementType()
    {
        // A new placement uses the chosen type. A move uses the moving slot's building data type,
        // then the slot's own type, and falls back to Farm when neither is available.
        if (_isPlacingNew) return _placingType;
        return _movingSlot?.BuildingData?.Type ?? _movingSlot?.Type ?? BuildingType.Farm;
    }

    private BuildingFootprintEntry? FindCityBuildingOverlap(
        BuildingType candidateType,
        Vector2 candidatePos,
        int excludeBuildingId)
    {
        // Collects the footprints of the other placed buildings and asks CityBuildingLayout for
        // one that overlaps the candidate. A null result means the spot is free.
        var footprints = new List<BuildingFootprintEntry>(_slots.Count);
        foreach (var s in _slots)
        {
            // Skips the slot being moved, hidden slots, and slots with no positive id or no data,
            // so only visible buildings with an id can block a spot.
            if (s == null || s == _movingSlot || !s.Visible || s.BuildingId <= 0 || s.BuildingData == null)
            {
                continue;
            }
            footprints.Add(new BuildingFootprintEntry(
                s.BuildingId,
                s.BuildingData.Type,
                s.MapWorldPos.X,
                s.MapWorldPos.Y));
        }
        // excludeBuildingId is passed as well, so a moved building is not matched against its own
        // id. New placements pass 0.
        return CityBuildingLayout.FindOverlap(
            candidateType,
            candidatePos.X,
            candidatePos.Y,
            footprints,
            excludeBuildingId);
    }

    /// <summary>
    /// Places the perspective 3D camera to match the 2D camera. The look point is the 2D position
    /// with Y negated, and the eye sits back from it and above it along the configured pitch.
    /// </summary>
    public void SyncCityCamera3D()
    {
        if (_camera == null || _camera3D == null) return;

        _camera3D.Projection = Camera3D.ProjectionType.Perspective;
        _camera3D.Fov = CityMapCoords.CameraFovDeg;
        _camera3D.Near = CityMapCoords.CameraNear;
        _camera3D.Far = CityMapCoords.CameraFar;

        // Zoom is floored at 0.005 to avoid dividing by zero. Higher zoom brings the camera
        // closer, so zoom 2 halves the base distance and zoom 0.5 doubles it.
        float zoom = Mathf.Max(0.005f, _camera.Zoom.Y);
        float distance = CityMapCoords.CameraBaseDistance / zoom;
        float pitch = Mathf.DegToRad(CityMapCoords.CameraPitchDeg);
        float lookX = _camera.Position.X;
        float lookY = _camera.Position.Y;
        float eyeX = lookX;
        // Because Y is negated between 2D and 3D, the eye moves toward negative Y by the
        // horizontal share of the distance and rises on Z by the vertical share.
        float eyeY = -lookY - distance * Mathf.Cos(pitch);
        float eyeZ = distance * Mathf.Sin(pitch);
        // Ground height is sampled under the eye, with the 3D Y negated back to map coordinates.
        float groundBelowEye = CityMapCoords.GroundHeight(new Vector2(eyeX, -eyeY));
        // When the eye would sit below the ground plus the minimum clearance, only its height is
        // raised. The look point stays fixed, so the view angle gets steeper.
        if (eyeZ < groundBelowEye + CityMapCoords.CameraMinClearance)
        {
            eyeZ = groundBelowEye + CityMapCoords.CameraMinClearance;
        }
        _camera3D.Position = new Vector3(eyeX, eyeY, eyeZ);
        _camera3D.LookAt(new Vector3(lookX, -lookY, 0f), Vector3.Up);
    }

    /// <summary>
    /// Each frame runs, in this order: camera sync, the dispatch button pulse, the one-second
    /// income tick, the placement preview, building timers, scout research, and the world map
    /// coordinate label.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_camera != null)
        {
            var viewportSize = GetViewport().GetVisibleRect().Size;
            // A zero-width viewport falls back to 1280 by 720, so the orthographic size below is
            // never computed from zero.
            if (viewportSize.X <= 0) viewportSize = new Vector2(1280, 720);

            if (_cityView.Visible || IsInCapitalView)
            {
                if (_landmarks3D != null && _landmarks3D.Visible)
                {
                    _landmarks3D.SyncCamera(_camera);
                }
                // Separate city terrain + building clicks; tilted 3D — same pan/zoom as _camera.
                SyncCityCamera3D();
            }
            else if (_worldMapView != null && _worldMapView.Visible)
            {
                float zoom = Mathf.Max(0.005f, _camera.Zoom.Y);

                // Top-down WORLD MAP — orthographic, following the 2D camera's position and zoom.
                if (_camera3D != null)
                {
                    _camera3D.Projection = Camera3D.ProjectionType.Orthogonal;
                    // The orthographic size is the visible height in world units, so a 720 pixel
                    // tall viewport at zoom 0.5 shows 1440 units.
                    _camera3D.Size = viewportSize.Y / zoom;
                    _camera3D.Near = 10f;
                    _camera3D.Far = 30000f;
                    // The camera sits at z 5000 with zero rotation, looking down negative Z onto
                    // the map plane. Near 10 and Far 30000 keep that plane inside the view range.
                    _camera3D.Position = new Vector3(_camera.Position.X, -_camera.Position.Y, 5000f);
                    _camera3D.RotationDegrees = Vector3.Zero;
                }

                // Re-evaluate village/city 3D flags once zoom crosses a LOD threshold
                if (Mathf.Abs(zoom - _lastWorldFlagLodZoom) > 0.015f && _nodesContainer != null)
                {
                    // Flags are re-evaluated only after zoom has moved more than 0.015 from the
                    // last evaluated zoom. The new zoom then becomes the reference for the next
                    // check.
                    _lastWorldFlagLodZoom = zoom;
                    foreach (var child in _nodesContainer.GetChildren())
                    {
                        if (child is WorldNodeButton node)
                        {
                            // Only WorldNodeButton children are updated, and other children of the
                            // container are skipped.
                            node.UpdateZoomLod(zoom);
                        }
                    }
                }
            }
        }

        // Dispatches HUD: pulse red when an urgent dispatch exists.
        if (_hasUrgentDispatches && _dispatchesHudBtn != null && _dispatchesHudBtn.Visible)
        {
            // Ticks divided by 150 give a sine period of about 942 ms, and the sine is mapped from
            // the range -1..1 to 0..1.
            float pulse = (Mathf.Sin(Time.GetTicksMsec() / 150.0f) + 1.0f) * 0.5f;
            // Red stays at full while green and blue swing between 0.35 and 1, so the button fades
            // between white and red.
            _dispatchesHudBtn.Modulate = new Color(1f, 0.35f + 0.65f * pulse, 0.35f + 0.65f * pulse, 1f);
        }
        else if (_dispatchesHudBtn != null)
        {
            // Without an urgent dispatch, or while the button is hidden, it is set back to white
            // so no partial tint remains.
            _dispatchesHudBtn.Modulate = Colors.White;
        }

        _tickTimer += delta;
        if (_tickTimer >= 1.0)
        {
            RunLocalInterpolation();
            // The timer resets to zero rather than dropping by one second, so any time past the
            // second is not carried into the next tick.
            _tickTimer = 0.0;
        }

        if (_movingSlot != null)
        {
            var placementType = GetActivePlacementType();
            // While a move awaits confirmation the building stays where it was dropped, and only
            // the marker and tint are recomputed.
            if (!_awaitingMoveConfirmation)
            {
                var mousePos = GetViewport().GetMousePosition();
                // The cursor moves the building only when it maps onto the city map; otherwise the
                // last position is kept.
                if (CityMapCoords.TryScreenToMap(mousePos, out _))
                {
                    var topLeft = CityMapCoords.BuildingTopLeftFromCursor(mousePos, placementType);
                    // Bounds are checked before clamping. The building is held at the edge of the
                    // buildable area but is still reported as invalid while the cursor is past it.
                    _movingSlotOutsideBounds = topLeft.X < CityMapCoords.BuildableMin.X ||
                                               topLeft.X > CityMapCoords.BuildableMax.X ||
                                               topLeft.Y < CityMapCoords.BuildableMin.Y ||
                                               topLeft.Y > CityMapCoords.BuildableMax.Y;
                    float cl = Mathf.Clamp(topLeft.X, CityMapCoords.BuildableMin.X, CityMapCoords.BuildableMax.X);
                    float ct = Mathf.Clamp(topLeft.Y, CityMapCoords.BuildableMin.Y, CityMapCoords.BuildableMax.Y);
                    _movingSlot.MapWorldPos = new Vector2(cl, ct);
                }
            }

            EnsureFootprintMarker3D();

            if (_footprintMarker3D != null && _footprintMarkerMat != null)
            {
                var footprintSize = CityMapCoords.GetFootprintSize(placementType);
                var planeMesh = _footprintMarker3D.Mesh as PlaneMesh;
                // The mesh is resized only when the footprint size differs, which happens when the
                // placement type changes.
                if (planeMesh != null && planeMesh.Size != footprintSize)
                {
                    planeMesh.Size = footprintSize;
                }

                var footprintCenter = _movingSlot.MapWorldPos + CityMapCoords.GetFootprintCenterOffset(placementType);
                float groundY = CityMapCoords.GroundHeight(footprintCenter);

                // A new building has no id yet, so 0 is excluded, while a moved building excludes
                // its own id.
                int excludeFootprintId = _isPlacingNew ? 0 : (_movingSlot.BuildingId);
                bool overlapsOtherBuilding = FindCityBuildingOverlap(
                    placementType,
                    _movingSlot.MapWorldPos,
                    excludeFootprintId).HasValue;

                // A spot is valid only when it is inside bounds, clear of other buildings, and the
                // ground height at the footprint center is between -2 and 30.
                bool isValidHere = !_movingSlotOutsideBounds &&
                                   !overlapsOtherBuilding &&
                                   groundY >= -2f &&
                                   groundY <= 30f;

                _footprintMarker3D.Visible = true;
                // The marker is placed at the footprint center, raised by 2 through MapToWorld3D.
                _footprintMarker3D.Position = CityMapCoords.MapToWorld3D(footprintCenter, 2f);
                _footprintMarkerMat.AlbedoColor = isValidHere ? FootprintValidColor : FootprintInvalidColor;

                // New buildings stay translucent at 0.6 alpha whether valid or not. A moved
                // building shows in full color when valid and a red tint at 0.85 alpha otherwise.
                if (_isPlacingNew)
                {
                    _movingSlot.SetVisualTint(isValidHere
                        ? new Color(1f, 1f, 1f, 0.6f)
                        : new Color(1f, 0.35f, 0.35f, 0.6f));
                }
                else
                {
                    _movingSlot.SetVisualTint(isValidHere
                        ? Colors.White
                        : new Color(1f, 0.35f, 0.35f, 0.85f));
                }
            }
        }
        else if (_footprintMarker3D != null && _footprintMarker3D.Visible)
        {
            // The marker is hidden once no move or placement is in progress.
            _footprintMarker3D.Visible = false;
        }

        foreach (var slot in _slots)
        {
            // Only slots with a nonzero id and building data are ticked.
            if (slot.BuildingId != 0 && slot.BuildingData != null)
            {
                if (slot.BuildingData.IsUpgrading)
                {
                    if (slot.BuildingData.CheckUpgradeComplete())
                    {
                        slot.UpdateDisplay();
                        // On completion the panel refreshes whenever any slot is selected, while
                        // during the upgrade it refreshes only when this slot is the one selected.
                        if (_selectedSlot != null && _upgradePanel.Visible) RefreshPanel();
                        UpdateUI();
                        Log($"✨ {slot.BuildingData.Type} upgrade complete! Now Level {slot.BuildingData.Level}.");
                    }
                    else
                    {
                        slot.UpdateDisplay();
                        if (_selectedSlot == slot && _upgradePanel.Visible) RefreshPanel();
                    }
                }
                else if (slot.BuildingData.IsTraining)
                {
                    // The troop type is read before CheckTrainingComplete, which returns the count
                    // recruited on this call; a result of 0 leaves the totals unchanged.
                    var trained = slot.BuildingData.TrainingTroopType;
                    int recruitedCount = slot.BuildingData.CheckTrainingComplete();
                    if (recruitedCount > 0)
                    {
                        // Scouts go to their own count, and every other troop type goes to the
                        // shared AvailableTroops pool.
                        if (trained == TroopType.Scout)
                        {
                            ScoutsCount += recruitedCount;
                            Log($"🕵️ Training complete! Recruited {recruitedCount} Scouts.");
                        }
                        else
                        {
                            AvailableTroops += recruitedCount;
                            Log($"⚔️ Training complete! Recruited {recruitedCount} troops.");
                        }
                        slot.UpdateDisplay();
                        if (_selectedSlot == slot && _upgradePanel.Visible) RefreshPanel();
                        UpdateUI();
                    }
                    else
                    {
                        slot.UpdateDisplay();
                        if (_selectedSlot == slot && _upgradePanel.Visible) RefreshPanel();
                    }
                }
            }
        }

        if (IsScoutUpgrading)
        {
            if (RemainingScoutUpgradeSeconds <= 0)
            {
                IsScoutUpgrading = false;
                // The level rises by one when the remaining time reaches zero or below, but never
                // past MaxScoutLevel.
                ScoutLevel = System.Math.Min(GameConstants.MaxScoutLevel, ScoutLevel + 1);
                if (_selectedSlot != null && _upgradePanel.Visible) RefreshPanel();
                UpdateUI();
                Log($"🕵️ Scout research complete! Scouts are now Level {ScoutLevel}.");
            }
            else
            {
                if (_selectedSlot != null && _upgradePanel.Visible)
                {
                    // While research runs, the panel refreshes only when a Barracks is selected.
                    if (_selectedSlot.BuildingData?.Type == BuildingType.Barracks)
                    {
                        RefreshPanel();
                    }
                }
            }
        }

        // Shown only on the world map. The camera position is rounded for display, and its zone
        // level gives the zone name.
        if (_coordLabel != null && _camera != null && _worldMapView != null && _worldMapView.Visible)
        {
            Vector2 pos = _camera.Position;
            var level = WorldMapGenerator.GetZoneLevel(pos.X, pos.Y);
            var name = WorldMapGenerator.GetZoneName(level);
            _coordLabel.Text = $"📍 ({Mathf.Round(pos.X)}, {Mathf.Round(pos.Y)}) | {name}";
        }
    }

    /// <summary>
    /// Called about once a second from _Process. Each building with an id adds one second of its
    /// hourly rate to the matching resource, so a Farm at 720 per hour adds 0.2 Food. Types other
    /// than the five listed add nothing.
    /// </summary>
    private void RunLocalInterpolation()
    {
        foreach (var slot in _slots)
        {
            if (slot.BuildingId != 0 && slot.BuildingData != null)
            {
                var b = slot.BuildingData;
                // One second's share of the hourly rate.
                double perSecond = b.GetResourceRate() / 3600.0;
                if (b.Type == BuildingType.Farm) Food += perSecond;
                if (b.Type == BuildingType.LumberMill) Wood += perSecond;
                if (b.Type == BuildingType.Quarry) Stone += perSecond;
                if (b.Type == BuildingType.IronMine) Iron += perSecond;
                if (b.Type == BuildingType.Mint) Gold += perSecond;
            }
        }
        // The UI and stamina display are redrawn once per tick, after all slots have added their
        // share.
        UpdateUI();
        UpdateStaminaHudDisplay();
    }

    private string GetSelectedServerUrl()
    {
        // A server given on the command line (--server <url>, as the launcher takes it) wins over
        // the listed servers.
        string cmdlineServer = ExtractCmdlineOption("--server");
        if (!string.IsNullOrWhiteSpace(cmdlineServer)) return cmdlineServer;
        // Without a server dropdown, or with an index outside ServerOptions such as a negative
        // one, the first listed server is used.
        int idx = _serverInput != null ? _serverInput.Selected : 0;
        if (idx < 0 || idx >= ServerOptions.Length) idx = 0;
        return ServerOptions[idx].ServerUrl;
    }

    /// <summary>
    /// Uses the same selection and fallback as GetSelectedServerUrl but ignores the --server
    /// option, so a command-line server is paired with the listed portal.
    /// </summary>
    private string GetSelectedPortalUrl()
    {
        int idx = _serverInput != null ? _serverInput.Selected : 0;
        if (idx < 0 || idx >= ServerOptions.Length) idx = 0;
        return ServerOptions[idx].PortalUrl;
    }
}
