/*
 * Drives the client from login to a live world view and keeps local state matched to server
 * pushes. LoadSavedAuth and SaveAuth read and write the login form through a Godot ConfigFile.
 * OnLoginClicked runs in a fixed order: pick the server, check for client updates, log in, sync
 * content, then fetch and apply game state before loading world nodes and side data.
 * HandleStateReceived applies a GameStateDto to resources, troops, terrain, building slots,
 * marches, chat and defenses. The world-node handlers keep _cachedWorldNodes, the buttons under
 * _nodesContainer, the 2D renderer and the 3D banners in step.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared;
using Kingdom.Client.UI;

/// <summary>Main client UI/game loop; partial class splits networking, UI, autoplay, and HUD logic.</summary>
public partial class GameLoopManager : Node
{
    // Saved login, kept beside GameSettings' user://settings.cfg.
    private const string AuthConfigPath = "user://auth.cfg";

    /// <summary>
    /// Load saved server, username, and optional password from the auth config file into the login UI.
    /// </summary>
    private void LoadSavedAuth() {
        // ConfigFile.Load returns an Error; if loading fails, for example when no file exists yet,
        // the login inputs keep their current values.
        var cfg = new ConfigFile();
        var err = cfg.Load(AuthConfigPath);
        if (err == Error.Ok) {
            // The default passed to GetValue is used when the key is absent, so a file without a
            // server entry selects the first option.
            var serverKey = cfg.GetValue("auth", "server", ServerOptions[0].ServerUrl).AsString();
            int idx = 0;
            // The saved value is matched case-insensitively against each option's URL or its
            // label. If nothing matches, idx stays 0 and the first server is selected.
            for (int i = 0; i < ServerOptions.Length; i++) {
                if (string.Equals(serverKey, ServerOptions[i].ServerUrl, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(serverKey, ServerOptions[i].Label, StringComparison.OrdinalIgnoreCase)) {
                    idx = i;
                    break;
                }
            }
            if (_serverInput != null) {
                _serverInput.Selected = idx;
            }
            // The username input is dereferenced without a check, while the display-name input and
            // the checkbox are optional.
            _usernameInput!.Text = cfg.GetValue("auth", "username", "").AsString();
            if (_displayNameInput != null) {
                _displayNameInput.Text = cfg.GetValue("auth", "displayName", "").AsString();
            }
            bool savePass = cfg.GetValue("auth", "save_password", false).AsBool();
            if (_savePasswordCheck != null) {
                _savePasswordCheck.ButtonPressed = savePass;
            }
            // The password is restored only when the saved preference is true, which matches
            // SaveAuth writing an empty password otherwise.
            if (savePass) {
                _passwordInput!.Text = cfg.GetValue("auth", "password", "").AsString();
            }
        }
    }

    /// <summary>
    /// Persist server URL, credentials, and the save-password preference to the auth config file.
    /// </summary>
    private void SaveAuth(string server, string username, string displayName, string password, bool savePassword) {
        // A fresh ConfigFile is saved over the whole file, so any key not set here is lost from
        // the auth config.
        var cfg = new ConfigFile();
        cfg.SetValue("auth", "server", server);
        cfg.SetValue("auth", "username", username);
        cfg.SetValue("auth", "displayName", displayName);
        cfg.SetValue("auth", "save_password", savePassword);
        // Writing an empty string when the preference is off clears any password stored by an
        // earlier login.
        if (savePassword) {
            cfg.SetValue("auth", "password", password);
        } else {
            cfg.SetValue("auth", "password", "");
        }
        // The return value of Save is not checked, so a failed write goes unreported.
        cfg.Save(AuthConfigPath);
    }

    /// <summary>
    /// Login button handler: validates input, logs in, syncs content, and loads initial world state.
    /// </summary>
    public async void OnLoginClicked()
    {
        var server = GetSelectedServerUrl();
        var user = _usernameInput!.Text.Trim();
        var pass = _passwordInput!.Text;
        // A code is sent only after the 2FA field has been revealed by an earlier "2FA required"
        // failure and holds non-blank text; otherwise null is passed to LoginAsync.
        string? twoFactorCode = _twoFactorInput != null && _twoFactorInput.Visible && !string.IsNullOrWhiteSpace(_twoFactorInput.Text)
            ? _twoFactorInput.Text.Trim()
            : null;

        // The username is trimmed but the password is not, so a whitespace-only username is
        // rejected while spaces inside a password are kept.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) {
            _authStatusLabel!.Text = "Please enter username/email and password.";
            return;
        }

        // Content manifest lives on the server — switch base URL before startup/login downloads.
        try {
            // The base URL must change before the update check and login so that both requests go
            // to the selected server; a transport-security rejection stops the login with its
            // player-facing message.
            NetworkClient.Instance.SetServerUrl(server);
        } catch (Kingdom.Client.Content.ContentTransportSecurityException ex) {
            _authStatusLabel!.Text = ex.PlayerFacingMessage;
            return;
        }

        _authStatusLabel!.Text = "Checking for updates...";
        _loginBtn!.Disabled = true;
        var updateInfo = await NetworkClient.Instance.CheckClientUpdateAsync();
        if (updateInfo != null) {
            if (updateInfo.Response.UpdateRequired) {
                _loginBtn.Disabled = false;
                // Falls back to the minimum build when no latest build is reported. Example:
                // LatestBuild 0 and MinBuild 130 give a handoff target of 130.
                var latest = updateInfo.Response.LatestBuild > 0 ? updateInfo.Response.LatestBuild : updateInfo.Response.MinBuild;
                TriggerClientUpdateHandoff(latest, updateInfo.Response.MinBuild, server);
                return;
            }

            // The hint appears only for an optional update whose latest build is above 121. A
            // required update has already returned above.
            if (updateInfo.Response.UpdateAvailable && updateInfo.Response.LatestBuild > 121 && _loginUpdateHintLabel != null) {
                _loginUpdateHintLabel.Text = $"Update {updateInfo.Response.LatestBuild} will install next time you start the game.";
                _loginUpdateHintLabel.Visible = true;
            }
        }

        _authStatusLabel.Text = "Connecting to server...";
        var res = await NetworkClient.Instance.LoginAsync(user, pass, twoFactorCode);
        _loginBtn.Disabled = false;

        // A failed login that signals a required update goes to the update handoff instead of
        // showing an error message.
        if (!res.Success && res.UpdateRequired) {
            var latest = res.LatestClientBuild > 0 ? res.LatestClientBuild : res.MinClientBuild;
            TriggerClientUpdateHandoff(latest, res.MinClientBuild, server);
            return;
        }

        if (res.Success) {
            // The launcher server URL is stored only after a successful login.
            Kingdom.Client.Content.ClientUpdateHandoff.SaveLauncherServerUrl(server);
            StartBackgroundUpdateChecks();
            if (_loginCheckUpdatesBtn != null) {
                _loginCheckUpdatesBtn.Visible = false;
            }
            UpdateVersionCorner(res.ServerVersion, res.ContentManifestVersion);

            // Even a successful login is abandoned for the handoff when the server's minimum build
            // is above 121; credentials are not saved on this path because SaveAuth comes later.
            if (res.MinClientBuild > 121) {
                var latest = res.LatestClientBuild > 0 ? res.LatestClientBuild : res.MinClientBuild;
                TriggerClientUpdateHandoff(latest, res.MinClientBuild, server);
                return;
            }

            _authStatusLabel.Text = "Login successful! Verifying realm content...";

            bool savePass = _savePasswordCheck?.ButtonPressed == true;
            // The display name saved is the one returned by the server, not the text in the
            // display-name input.
            SaveAuth(server, user, res.DisplayName, pass, savePass);

            // The panel is hidden before the content sync; if the sync fails, the panel and
            // backdrop are shown again at full opacity and login stops.
            _loginPanel!.Visible = false;
            UpdateLoginVersionCornerVisibility();

            if (!await RunLaunchContentSyncAsync()) {
                _loginPanel.Visible = true;
                UpdateLoginVersionCornerVisibility();
                if (_loginBackdrop != null) {
                    _loginBackdrop.Visible = true;
                    _loginBackdrop.Modulate = Colors.White;
                }
                _authStatusLabel.Text = "Connection to server required. Offline play is not permitted.";
                return;
            }

            Log($"Logged in as {res.DisplayName}. Realm connected.");
            // Game state is fetched and applied before world nodes are loaded, because
            // HandleStateReceived sets PlayerCityCoord, which PopulateWorldNodes uses to recognise
            // the player's capital. The half-second wait runs only when a state was received.
            var sync = await NetworkClient.Instance.FetchGameStateAsync();
            if (sync != null) {
                HandleStateReceived(sync);
                await ToSignal(GetTree().CreateTimer(0.5f), SceneTreeTimer.SignalName.Timeout);
            }
            FetchAndDisplayWorldNodes();
            // Hero definitions and the roster are loaded only when a HeroState instance exists.
            if (HeroState.Instance != null) {
                await NetworkClient.Instance.LoadHeroDefinitionsAndRosterAsync();
            }

            // These calls are not awaited, so they run alongside the backdrop fade below.
            FetchAndRefreshWallPostMarkersAsync();
            NetworkClient.Instance.GetStaminaAsync();
            RefreshAllianceAndChatOnLoginAsync();
            if (_battleReportListPanel != null) {
                _ = _battleReportListPanel.RefreshUnreadBadgeSilentAsync();
            }

            if (_loginBackdrop != null) {
                // Fades the backdrop to transparent over 0.5 seconds, then hides it and resets
                // Modulate to white so it is fully opaque the next time it is shown.
                var tween = CreateTween();
                tween.TweenProperty(_loginBackdrop, "modulate", new Color(1, 1, 1, 0), 0.5f);
                tween.TweenCallback(Callable.From(() => {
                    _loginBackdrop.Visible = false;
                    _loginBackdrop.Modulate = Colors.White;
                }));
            }
        } else {
            _authStatusLabel.Text = "Error: " + res.Message;
            // Two-factor need is detected by a case-insensitive substring in the server message;
            // revealing the field makes the next click send its code.
            if (!string.IsNullOrEmpty(res.Message) &&
                res.Message.Contains("2FA required", StringComparison.OrdinalIgnoreCase) && _twoFactorInput != null) {
                _twoFactorInput.Visible = true;
                _twoFactorInput.GrabFocus();
            }
        }
    }

    /// <summary>
    /// Open the registration portal in the system browser; the player returns to the game to log in.
    /// </summary>
    private void OnRegisterClicked()
    {
        // Registration happens entirely in the external browser; nothing here waits for it or
        // checks its result.
        string portalUrl = GetSelectedPortalUrl();
        _authStatusLabel!.Text = "Opening secure registration portal in your browser...\n\nPlease register your Lord account, then return here to login.";
        OS.ShellOpen(portalUrl);
    }

    /// <summary>
    /// Apply server-reported balances, or subtract a spent cost locally before the next server sync.
    /// </summary>
    public void ApplyResourcesOrSpend(ResourcesDto? updatedBalances, ResourcesDto? resourcesSpent = null) {
        // Only Diamonds is read from either DTO. Server balances take precedence, and a local
        // spend is applied only when no balances are given. Example: 30 diamonds with 50 spent
        // gives 0, because the result is clamped to 0.
        if (updatedBalances != null) {
            Diamonds = updatedBalances.Diamonds;
            UpdateUI();
        } else if (resourcesSpent != null && resourcesSpent.Diamonds > 0) {
            Diamonds = Math.Max(0, Diamonds - resourcesSpent.Diamonds);
            UpdateUI();
        }
    }

    /// <summary>
    /// Rebuild city slots and world UI from server state, validating Shared.BuildingDto coordinates and types.
    /// </summary>
    public void HandleStateReceived(GameStateDto state)
    {
        // The full state is kept in _lastGameState before anything is applied.
        _lastGameState = state;

        // A terrain seed of 0 is ignored. The world terrain, the 3D world map and the renderer are
        // rebuilt only when the seed differs from the current one.
        if (state.WorldTerrainSeed != 0 && state.WorldTerrainSeed != WorldMapGenerator.CurrentWorldSeed) {
            WorldMapGenerator.RegenerateWorldTerrain(state.WorldTerrainSeed);
            _worldMapTerrain3D?.RebuildForSeed();
            _worldMapRenderer?.QueueRedraw();
        }

        if (state.Resources != null)
        {
            // The server clock is updated from the resource calculation timestamp before the
            // balances are copied.
            NetworkClient.Instance.UpdateServerTimeUtc(state.Resources.LastCalculatedAt);
            Food = state.Resources.Food;
            Wood = state.Resources.Wood;
            Stone = state.Resources.Stone;
            Iron = state.Resources.Iron;
            Gold = state.Resources.Gold;
            Diamonds = state.Resources.Diamonds;
        }
        // Troop fields are overwritten on every sync, even when Resources is null.
        AvailableTroops = state.AvailableTroops;
        
        // --- ROBUST STATE UPDATE ---
        // We revert to setting local counts directly to ensure 'Total Strength' 
        // doesn't drop due to naming/flag mismatches in BaseStrength.
        KnightsCount = state.KnightsCount;
        SpearmenCount = state.SpearmenCount;
        CavalryCount = state.CavalryCount;
        BowmenCount = state.BowmenCount;
        MagesCount = state.MagesCount;
        ScoutsCount = state.ScoutsCount;

        // The scout level is floored at 1; for example, 0 from the server becomes 1.
        ScoutLevel = Math.Max(1, state.ScoutLevel);
        // An upgrade counts as active only when the server also reports a positive remaining time.
        // The end time is in engine-tick seconds: 10000 ms of ticks plus 30 seconds left gives
        // 40.0.
        IsScoutUpgrading = state.IsScoutUpgrading && state.ScoutUpgradeSecondsLeft > 0;
        ScoutUpgradeEndTime = IsScoutUpgrading
            ? Time.GetTicksMsec() / 1000.0 + state.ScoutUpgradeSecondsLeft
            : 0.0;

        if (state.Player != null)
        {
            _myAllianceId = state.Player.AllianceId;

            // Sync auto-reinforce opt-out preference from server
            if (GameSettings.AutoReinforceOptOut != state.Player.AutoReinforceOptOut)
            {
                // The local setting is written and saved only when it differs, so routine syncs do
                // not rewrite the settings file.
                GameSettings.AutoReinforceOptOut = state.Player.AutoReinforceOptOut;
                GameSettings.Save();
            }

            // Authoritative auth: server-issued userId for reliable chat/alliance follow-ups
            NetworkClient.Instance.SetAuth(
                NetworkClient.Instance.AuthToken,
                state.Player.Id,
                state.Player.DisplayName,
                state.Player.Role,
                state.Player.Permissions);
            // Chat unread state and the tutorial are keyed by the server player id, which the
            // SetAuth call above applied while reusing the existing token.
            EnsureChatUnreadLoadedForPlayer(state.Player.Id);
            ApplyTutorialFromState(state.Player);
        }


        // City data with WorldX of 0 or less is skipped, leaving the previous PlayerCityCoord and
        // terrain in place.
        if (state.City != null && state.City.WorldX > 0)
        {
            PlayerCityCoord = new Vector2(state.City.WorldX, state.City.WorldY);
            if (_terrain3D != null)
            {
                // When the server gives no seed, one is built from the city id and coordinates by
                // XORing their products and taking the absolute value. A result of 0 is replaced
                // by 42 so the seed is never zero.
                int seed = state.City.TerrainSeed != 0
                    ? state.City.TerrainSeed
                    : Math.Abs((state.City.Id * 73856093) ^ (state.City.WorldX * 19349663) ^ (state.City.WorldY * 83492791));
                if (seed == 0) seed = 42;
                
                // Always update walls exclusion when terrain parameters apply
                var exclusions = new List<Vector2>();
                if (state.Buildings != null)
                {
                    foreach (var b in state.Buildings) exclusions.Add(new Vector2(b.PosX, b.PosY));
                }
                
                // Exclusions are set before SetSeed so a rebuilt terrain already uses them, and
                // landmarks are respawned only on a rebuild. With an unchanged seed, only the
                // exclusions are refreshed.
                bool needsRebuild = _terrain3D.CurrentTerrain == null || _terrain3D.CurrentTerrain.Seed != seed;
                if (needsRebuild)
                {
                    _terrain3D.SetExclusions(exclusions);
                    _terrain3D.SetSeed(seed);
                    _landmarks3D?.SpawnLandmarksForTerrain(_terrain3D.CurrentTerrain);
                }
                else
                {
                    _terrain3D.SetExclusions(exclusions);
                }
            }
        }

        if (state.Commander != null)
        {
            // Commander stats are copied field by field into PlayerImmortal, and only when the
            // state includes a commander.
            PlayerImmortal.Name = state.Commander.Name;
            PlayerImmortal.Level = state.Commander.Level;
            PlayerImmortal.PhysicalAttack = state.Commander.PhysicalAttack;
            PlayerImmortal.MagicAttack = state.Commander.MagicAttack;
            PlayerImmortal.Defense = state.Commander.Defense;
        }

        // Collects every server building id so the orphan pass below can tell which slots the
        // server no longer reports.
        var activeServerIds = new HashSet<int>();

        if (state.Buildings != null) foreach (var bDto in state.Buildings)
        {
            activeServerIds.Add(bDto.Id);
            
            // Priority search: physical ID match first, then ghost template type match
            var slot = _slots.Find(s => s.BuildingId == bDto.Id) 
                      ?? _slots.Find(s => s.IsSceneSlot && s.BuildingId == 0 && s.Type == bDto.Type);
            
            // When no slot has this building id and no free scene slot of the same type is left, a
            // new slot is created under _cityView. If _cityView is null, the building is skipped.
            if (slot == null && _cityView != null)
            {
                slot = new BuildingSlot
                {
                    Name = $"{bDto.Type}Slot_{bDto.Id}",
                    Type = bDto.Type,
                    Size = CityMapCoords.GetFootprintSize(bDto.Type),
                    Position = new Vector2(bDto.PosX, bDto.PosY)
                };
                _cityView.AddChild(slot);
                RegisterBuildingSlot(slot, bDto.Type, false);
            }
            
            if (slot != null)
            {
                // Every matched slot is made visible and clickable again; this undoes the hiding
                // done to orphaned scene slots.
                slot.Visible = true;
                slot.MouseFilter = Control.MouseFilterEnum.Stop;
                slot.BuildingData.SyncFromServer(bDto);
                slot.UpdateDisplay();

                // Always sync coordinates from server so client-side building layout
                // stays authoritative, even when also reacting to move animations.
                if (_movingSlot != slot)
                {
                    // Only update position if server values are non-zero
                    bool isDefaultZero = Mathf.Abs(bDto.PosX) < 0.001f && Mathf.Abs(bDto.PosY) < 0.001f;
                    // The position is left alone while the slot is being moved, and also when both
                    // server coordinates are within 0.001 of zero.
                    if (!isDefaultZero)
                    {
                        // Detect and fix corrupted city center coordinates from server
                        if (bDto.Type == BuildingType.Castle)
                        {
                            // Only X is compared, within 1 unit of either value; Y is not checked.
                            // On a match, the fixed position is used and the rest of this
                            // iteration is skipped.
                            if (Mathf.Abs(bDto.PosX - 540f) < 1f || Mathf.Abs(bDto.PosX - 520f) < 1f) // North Wall Center
                            {
                                slot.MapWorldPos = new Vector2(460f, 191.25f);
                                continue;
                            }
                        }
                        // Existing slots are positioned through MapWorldPos, while newly created
                        // slots also had Position set from the same values at creation.
                        slot.MapWorldPos = new Vector2(bDto.PosX, bDto.PosY);
                    }
                }
            }

        }

        // Orphan Cleanup: Remove slots not in server list
        if (state.Buildings != null) foreach (var slot in _slots.ToList())
        {
            // Iterates over a ToList copy because _slots.Remove changes the list. Scene slots are
            // reset to an empty Building of their type and hidden; created slots are removed and
            // freed. When Buildings is null, this pass does not run.
            if (!activeServerIds.Contains(slot.BuildingId))
            {
                if (slot.IsSceneSlot)
                {
                    // Restore to ghost/empty state
                    slot.BuildingData = new Building(slot.Type);
                    slot.Visible = false;
                }
                else
                {
                    _slots.Remove(slot);
                    slot.QueueFree();
                }

                // A removed or reset slot can no longer back the upgrade panel, so the panel is
                // closed and the selection cleared.
                if (_selectedSlot == slot)
                {
                    if (_upgradePanel != null) _upgradePanel.Visible = false;
                    _selectedSlot = null;
                }
            }
        }

        // Depth order is recomputed after all adds, moves and removals.
        ReorderBuildingSlotsByDepth();

        if (_buildMenuPanel != null && _buildMenuPanel.Visible)
        {
            RebuildBuildMenuContent();
        }

        // A null or empty node list leaves the current world nodes untouched.
        if (state.WorldNodes != null && state.WorldNodes.Count > 0)
        {
            PopulateWorldNodes(state.WorldNodes);
        }

        if (state.ActiveMarches != null)
        {
            // The march cache is replaced, not merged, and then passed to camp tracking, the march
            // controller and the renderer.
            _cachedMarches.Clear();
            _cachedMarches.AddRange(state.ActiveMarches);
            TrackCampMarchesFromServer(state.ActiveMarches);
            _marchController.SyncMarches(state.ActiveMarches);
            _worldMapRenderer?.SetIncursionMarches(state.ActiveMarches);
        }

        // History is added only while the chat box has no text, so later syncs do not duplicate
        // lines. Unread reconciliation below runs whether or not lines were added.
        if (state.RecentChatMessages != null && _chatBox != null && _chatBox.GetParsedText().Length == 0)
        {
            foreach (var m in state.RecentChatMessages)
            {
                AppendChatMessage(m);
            }
        }

        if (state.RecentChatMessages != null)
        {
            ReconcileWorldChatHistoryForUnread(state.RecentChatMessages);
        }

        if (state.Defenses != null)
        {
            CurrentDefenses = state.Defenses;
            UpdateDefensesUI();

            // Sync updated wall layers, segments, and towers into the wall manager mesh generator
            if (state.Defenses.WallLayers != null)
            {
                // Wall meshes are updated only when wall layers are present; segments and towers
                // are passed through as they come.
                _wallsManager?.UpdateWallsData(
                    state.Defenses.WallLayers,
                    state.Defenses.WallSegments,
                    state.Defenses.WallTowers
                );
            }

            // An open wall modal is refreshed so it reflects the new defenses.
            if (_wallModalPanel != null && _wallModalPanel.Visible)
            {
                RefreshWallModalDisplay();
            }
        }


        UpdateUI();

        // Refresh upgrade panel if it's open to show updated "Units" section
        if (_selectedSlot != null && _upgradePanel!.Visible)
        {
            // An open upgrade panel is refreshed so it reflects the new troop counts.
            RefreshPanel();
        }

        UpdateDispatchesHudBadge(
            state.UnreadDispatchesCount,
            state.UnreadUrgentDispatches != null && state.UnreadUrgentDispatches.Count > 0);

        // The urgent summary appears only while _firstLoginStateReceived is true. The flag is
        // cleared after every call, so later syncs do not repeat the summary.
        if (_firstLoginStateReceived &&
            state.UnreadUrgentDispatches != null &&
            state.UnreadUrgentDispatches.Count > 0)
        {
            ShowUrgentDispatchesLoginSummary(state.UnreadUrgentDispatches);
        }

        _firstLoginStateReceived = false;

        UpdateEnterCapitalHudButton();
    }

    private void TrackCampMarchesFromServer(List<MarchDto>? marches)
    {
        if (marches == null) return;
        foreach (var m in marches)
        {
            // Only the player's own marches are tracked. A target counts as a camp if its cached
            // node is a camp, or if the march target type contains "Camp" in any letter case.
            if (!m.IsPlayerMarch) continue;
            var node = GetCachedWorldNode(m.TargetId);
            bool isCampTarget = IsCampWorldNode(node) ||
                                (!string.IsNullOrEmpty(m.TargetType) &&
                                 m.TargetType.IndexOf("Camp", StringComparison.OrdinalIgnoreCase) >= 0);
            if (!isCampTarget)
                continue;

            // Name fallback order is the node's camp display name, then the march's target name,
            // then the node name, then _lastDispatchedCampName. Entries are keyed by march id and
            // overwritten, never removed here.
            var name = !string.IsNullOrEmpty(node?.CampDisplayName)
                       ? node!.CampDisplayName
                       : (string.IsNullOrEmpty(m.TargetName) ? node?.Name ?? _lastDispatchedCampName : m.TargetName);
            if (!string.IsNullOrEmpty(name))
                _trackedCampMarches[m.Id] = name;
        }
    }

    /// <summary>
    /// A node is a camp when it has a camp type id or is a gnome or monster camp.
    /// </summary>
    private static bool IsCampWorldNode(WorldNodeDto? node) =>
        node != null && (!string.IsNullOrEmpty(node.CampTypeId) ||
                         node.NodeType == WorldNodeType.GnomeCamp ||
                         node.NodeType == WorldNodeType.MonsterCamp);

    /// <summary>
    /// Server pushed a fresh march list: resync the march controller, relay to the renderer, and refresh the open node modal.
    /// </summary>
    private void HandleWorldMarchesUpdated(List<MarchDto>? marches)
    {
        // Unlike HandleStateReceived, a null list here still clears the cache and is passed on as
        // null to the controller and renderer.
        _cachedMarches.Clear();
        if (marches != null)
        {
            _cachedMarches.AddRange(marches);
            TrackCampMarchesFromServer(marches);
        }
        _marchController.SyncMarches(marches);
        _worldMapRenderer?.SetIncursionMarches(marches);
        if (_nodeActionPanel != null && _nodeActionPanel.Visible && _activeSelectedNode != null)
        {
            UpdateActiveNodeModalDisplay();
        }
    }

    private async void HandleWorldMapUpdated()
    {
        // Nodes and zones are fetched one after the other; an empty or null result leaves that
        // part of the display unchanged.
        var fresh = await NetworkClient.Instance.GetWorldNodesAsync();
        if (fresh != null && fresh.Count > 0)
        {
            PopulateWorldNodes(fresh);
        }

        var zones = await NetworkClient.Instance.GetWorldZonesAsync();
        if (zones != null && zones.Count > 0 && _worldMapRenderer != null)
        {
            // The viewer alliance is set on the renderer before the zones are handed over.
            _worldMapRenderer.ViewerAllianceId = _myAllianceId;
            _worldMapRenderer.SetWorldZones(zones);
        }
    }

    /// <summary>
    /// Handle a gone camp signal from the server: drop it from cache and map, then refresh the full node list.
    /// </summary>
    public void HandleCampGone(int nodeId)
    {
        // Logs the clear, then removes the node locally before the full refetch.
        Log("This camp has been cleared. Refreshing map...");
        RemoveWorldNodeFromMap(nodeId);
        FetchAndDisplayWorldNodes();
    }

    /// <summary>
    /// Server cleared a camp (battle/conquest won): remove the pin and refetch all world nodes.
    /// </summary>
    private void HandleCampCleared(int nodeId)
    {
        // Same steps as HandleCampGone, without the log message.
        RemoveWorldNodeFromMap(nodeId);
        FetchAndDisplayWorldNodes();
    }

    private void RemoveWorldNodeFromMap(int nodeId)
    {
        // Ids of zero or below are ignored.
        if (nodeId <= 0)
            return;

        // Removing the node from the cache, its buttons and the renderer right away means the pin
        // disappears before the refetch completes.
        _cachedWorldNodes.RemoveAll(n => n.Id == nodeId);

        if (_nodesContainer != null)
        {
            foreach (var child in _nodesContainer.GetChildren())
            {
                if (child is WorldNodeButton btn && btn.NodeData != null && btn.NodeData.Id == nodeId)
                    btn.QueueFree();
            }
        }

        if (_worldMapRenderer != null)
        {
            _worldMapRenderer.ViewerAllianceId = _myAllianceId;
            _worldMapRenderer.SetWorldNodes(_cachedWorldNodes);
        }
        _worldMapTerrain3D?.UpdateBannerModels3D(_cachedWorldNodes);
    }

    /// <summary>
    /// Rebuild the cached world nodes, resolve emblems and relation visuals, and spawn flag buttons under the map.
    /// </summary>
    private void PopulateWorldNodes(List<WorldNodeDto> nodes)
    {
        // The cache is cleared before the null check, so a null list empties the cache without
        // touching the buttons.
        _cachedWorldNodes.Clear();
        if (nodes == null) return;

        // 1. Identify if player's own city exists in the list
        int playerId = NetworkClient.Instance?.PlayerId ?? 0;
        // Display name and username are used as fallbacks for matching fort ownership by name.
        string playerDisplayName = NetworkClient.Instance?.DisplayName ?? "";
        string playerUsername = NetworkClient.Instance?.Username ?? "";
        WorldNodeDto? playerCapital = null;

        foreach (var n in nodes)
        {
            if (n == null) continue;
            string owner = n.OwnerName ?? "";
            
            // Match by coordinates (tolerance of 15 world units for handling server rounding/shift logic)
            bool isExactPlayerCoord = Math.Abs(n.WorldX - (int)PlayerCityCoord.X) < 15 &&
                                      Math.Abs(n.WorldY - (int)PlayerCityCoord.Y) < 15;

            // Match by owner name
            bool isPlayerOwned = false;
            // Only non-capital PlayerCity nodes count as forts. The coordinate check truncates
            // PlayerCityCoord: with X 500.7, a node at 512 is within 15 of 500, but one at 515 is
            // not.
            bool isFort = !n.IsCapital && n.NodeType == WorldNodeType.PlayerCity;
            if (isFort)
            {
                // Ownership is tried by player id, then display name, then username, with names
                // compared case-insensitively.
                if (playerId > 0 && n.OwnerPlayerId == playerId)
                {
                    isPlayerOwned = true;
                }
                else if (!string.IsNullOrEmpty(playerDisplayName) && !string.IsNullOrEmpty(owner) &&
                         string.Equals(owner, playerDisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    isPlayerOwned = true;
                }
                else if (!string.IsNullOrEmpty(playerUsername) && !string.IsNullOrEmpty(owner) &&
                         string.Equals(owner, playerUsername, StringComparison.OrdinalIgnoreCase))
                {
                    isPlayerOwned = true;
                }
            }

            // If a fort is owned by player OR matches exact coordinates, treat as player capital
            if (isFort && (isPlayerOwned || isExactPlayerCoord))
            {
                // Every fort that matches is left out of the cache; the first one is kept as the
                // source of alliance data for the single synthesized capital.
                if (playerCapital == null) playerCapital = n;
                continue;
            }
            _cachedWorldNodes.Add(n);
        }

        // 2. Inject player capital if not already present in list by ID
        if (!_cachedWorldNodes.Any(n => n.Id == 99999))
        {
            // The capital is injected only when no node already has id 99999. Its level comes from
            // the first Castle slot, or 1 if there is none.
            var cityCenter = _slots.Find(s => s.BuildingData != null && s.BuildingData.Type == BuildingType.Castle);
            int capLevel = cityCenter?.BuildingData.Level ?? 1;

            string displayName = !string.IsNullOrEmpty(playerDisplayName)
                ? playerDisplayName
                : (PlayerImmortal?.Name ?? "Me");

            var myAllianceSummary = NetworkClient.Instance?.MyAllianceDetail?.Summary;
            // Each alliance field comes from the matched fort when non-empty, otherwise from the
            // player's own alliance summary. For example, a fort with no tag takes the tag from
            // the summary.
            int? occupying = playerCapital?.OccupyingAllianceId ?? myAllianceSummary?.Id;
            string occupyingTag = !string.IsNullOrEmpty(playerCapital?.OccupyingAllianceTag)
                ? playerCapital!.OccupyingAllianceTag
                : myAllianceSummary?.Tag ?? string.Empty;
            string occupyingName = !string.IsNullOrEmpty(playerCapital?.OccupyingAllianceName)
                ? playerCapital!.OccupyingAllianceName
                : myAllianceSummary?.Name ?? string.Empty;
            string occupyingEmblem = !string.IsNullOrEmpty(playerCapital?.OccupyingAllianceEmblemJson)
                ? playerCapital!.OccupyingAllianceEmblemJson!
                : myAllianceSummary?.EmblemJson ?? string.Empty;
            // The emblem hash comes from the fort, otherwise is computed from the emblem JSON,
            // otherwise is empty.
            string emblemHash = !string.IsNullOrEmpty(playerCapital?.EmblemHash)
                ? playerCapital!.EmblemHash!
                : !string.IsNullOrEmpty(occupyingEmblem)
                    ? Kingdom.Shared.Territory.ZoneRules.ComputeEmblemHash(occupyingEmblem)
                    : string.Empty;

            // The relation is Ally whenever a positive occupying alliance id was found. Inserting
            // at index 0 makes the capital the first node and the first button.
            var localCapital = new WorldNodeDto
            {
                Id = 99999, // Stable fallback ID
                NodeType = WorldNodeType.PlayerCity,
                WorldX = (int)PlayerCityCoord.X,
                WorldY = (int)PlayerCityCoord.Y,
                Name = $"👑 {displayName}'s Realm",
                Level = capLevel,
                ZoneLevel = 1,
                OwnerPlayerId = playerId,
                OwnerName = displayName,
                OccupyingAllianceId = occupying,
                OccupyingAllianceTag = occupyingTag,
                OccupyingAllianceName = occupyingName,
                OccupyingAllianceEmblemJson = occupyingEmblem,
                EmblemHash = emblemHash,
                ViewerRelation = occupying.HasValue && occupying.Value > 0
                    ? Kingdom.Shared.Territory.ViewerRelation.Ally
                    : Kingdom.Shared.Territory.ViewerRelation.Neutral
            };
            _cachedWorldNodes.Insert(0, localCapital);
        }

        // Nodes that carry emblem JSON register it directly; nodes with only an uncached hash are
        // queued for fetching, and a hash may be queued more than once.
        var emblemHashesToFetch = new List<string>();
        foreach (var node in _cachedWorldNodes)
        {
            if (!string.IsNullOrWhiteSpace(node.OccupyingAllianceEmblemJson))
            {
                EmblemTextureCache.RegisterEmblem(node.OccupyingAllianceEmblemJson, node.EmblemHash);
            }
            else if (!string.IsNullOrWhiteSpace(node.EmblemHash) &&
                     !EmblemTextureCache.HasEmblemJson(node.EmblemHash))
            {
                emblemHashesToFetch.Add(node.EmblemHash);
            }
        }

        // The prefetch is not awaited. Buttons are created below right away and get their relation
        // visuals refreshed once the fetch finishes.
        if (emblemHashesToFetch.Count > 0)
            _ = PrefetchAndRefreshEmblemsAsync(emblemHashesToFetch);

        // 3. Clear existing nodes
        foreach (var child in _nodesContainer.GetChildren())
        {
            // QueueFree is deferred, so the old buttons stay in the container until the end of the
            // frame, alongside the new ones.
            child.QueueFree();
        }

        // 4. Create buttons and mark as 2D UI
        float initialZoom = _camera != null ? Mathf.Max(0.005f, _camera.Zoom.Y) : 0.25f;
        // New buttons start with a level of detail based on the camera's Y zoom, floored at 0.005,
        // or 0.25 when there is no camera. The value is also stored in _lastWorldFlagLodZoom.
        _lastWorldFlagLodZoom = initialZoom;
        foreach (var n in _cachedWorldNodes)
        {
            var btn = new WorldNodeButton();
            btn.Setup(n);
            btn.UpdateZoomLod(initialZoom);
            btn.NodeSelected += OnWorldNodeSelected;
            _nodesContainer.AddChild(btn);
        }

        if (_worldMapRenderer != null)
{
    // The viewer alliance is set before the nodes so the renderer has it along with the node list.
    _worldMapRenderer.ViewerAllianceId = _myAllianceId;
    _worldMapRenderer.SetWorldNodes(_cachedWorldNodes);
}
        _worldMapTerrain3D?.UpdateBannerModels3D(_cachedWorldNodes);
    }

    private async System.Threading.Tasks.Task PrefetchAndRefreshEmblemsAsync(List<string> hashes)
    {
        await EmblemTextureCache.RequestMissingHashesAsync(hashes);
        // The container is checked again after the await, before the buttons are walked.
        if (_nodesContainer == null) return;
        foreach (var child in _nodesContainer.GetChildren())
        {
            if (child is WorldNodeButton btn)
                btn.RefreshRelationVisuals();
        }
    }

    /// <summary>
    /// Handle a live resource tick from the server: update the cached node and its in-map reservoir display.
    /// </summary>
    private void HandleResourceNodeTick(int nodeId, double currentResources)
    {
        // The cached node, the first matching button and the open modal are each updated only when
        // their id matches.
        var cachedNode = _cachedWorldNodes.Find(n => n.Id == nodeId);
        if (cachedNode != null)
        {
            cachedNode.CurrentResources = currentResources;
        }

        foreach (var child in _nodesContainer.GetChildren())
        {
            if (child is WorldNodeButton btn && btn.NodeData != null && btn.NodeData.Id == nodeId)
            {
                btn.UpdateReserves(currentResources);
                break;
            }
        }

        if (_nodeActionPanel != null && _nodeActionPanel.Visible && _activeSelectedNode != null && _activeSelectedNode.Id == nodeId)
        {
            // The modal's selected node is updated as well as the cached entry before the display
            // is refreshed.
            _activeSelectedNode.CurrentResources = currentResources;
            UpdateActiveNodeModalDisplay();
        }
    }
}
