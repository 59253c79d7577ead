/*
 * Drives the real game client against an in-process game server to check the city's features from
 * end to end. Each test seeds a player's saved state in the session's store, starts the client,
 * logs in, clicks buttons or the map, and then waits for the server's state and the client's view
 * to agree. Timers are finished without waiting: a test moves the player's CitySettledAt (or a
 * tower's end time) back, then pushes fresh state to the client over its WebSocket. The private
 * helpers at the end turn map coordinates into mouse input, find buttons on build-menu cards, and
 * open building panels. Every test ends by checking that no client callback threw.
 */
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
using Kingdom.Shared.Tutorial;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>The city's jobs through the real client: state, buildings, troops, scouts, walls and terrain.</summary>
[Collection(ClientCollection.Name)]
public sealed class CityTests
{
    /// <summary>
    /// Seed that StartCity gives every city. Tests compare the server's seed against it to see that
    /// a reroll replaced it.
    /// </summary>
    private const int PlaceableTerrainSeed = 2050010192;

    [Fact]
    public void The_state_shows_what_the_city_produced_since_the_last_read_and_the_client_goes_on_at_the_same_rate()
    {
        // Disposing the session at the end of the test tears down the client and the server
        // together.
        using var s = new ClientSession();
        // Edits the stored player before the client starts, so the first state the client reads
        // already holds these values.
        s.Store.GetOrCreate("erin", "pw1").Update(p =>
        {
            p.State.Resources.Food = 0;
            p.State.ScoutLevel = 3;
            // Buildings[1] is the starting farm, which has server id 2, as the slot check below
            // shows.
            p.State.Buildings[1].Level = 5;
            // Two hours since the city was last settled: a level-5 farm makes 75 food an hour.
            p.CitySettledAt = DateTime.UtcNow.AddHours(-2);
        });
        s.StartClient();

        s.LogInToGame("erin");

        // The server settles 2 h × 75 food/h = 150 from a food balance of zero, so the tooltip
        // reads exactly 150 once the client has that state.
        s.RunUntil(() => s.FoodLabel.TooltipText == "Food: 150", "the food produced in two hours");
        Assert.Contains(s.All<BuildingSlot>(), slot => slot.BuildingId == 2 && slot.Visible && slot.BuildingData.Level == 5);
        Assert.Contains("Scouts: 10 (Lv.3)", s.Main.GetNode<Label>("CanvasLayer/HUD/TroopsLabel").TooltipText);
        // Between reads the client adds a second's share of the hourly rate each second.
        var later = DateTime.UtcNow.AddSeconds(1.5);
        s.RunUntil(() => DateTime.UtcNow >= later, "a second and a half");
        // The farm adds 75 / 3600 ≈ 0.021 food a second, so about 0.03 in 1.5 s. Anything from 150
        // to 151 counts as the client ticking at the server's rate, not jumping or resetting.
        Assert.InRange(s.Main.Food, 150.0, 151.0);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Upgrading_the_castle_pays_the_cost_and_the_level_rises_when_the_servers_timer_ends()
    {
        using var s = new ClientSession();
        // Returns the stored player so the test can read and edit the server's copy while the
        // client runs.
        var player = StartCity(s, "frank");

        // Server id 1 is the castle, which is also Buildings[0].
        ClickBuilding(s, 1);
        Assert.True(s.ShowsText("Castle (Level 1)"));
        s.PressButton("Upgrade to Lv. 2");

        // Only the food, wood, stone and duration parts of the level-2 castle cost are used. The
        // two discarded values play no part in this test.
        var (food, wood, stone, _, _, seconds) = GameConstants.GetUpgradeCost(BuildingType.Castle, 2);
        s.RunUntil(() => player.Read(p => p.State.Buildings[0].IsUpgrading), "the upgrade on the server");
        player.Read(p =>
        {
            Assert.Equal(seconds, p.State.Buildings[0].UpgradeSecondsLeft);
            // The balances assume a new player starts with 1200 food, 1000 wood and 800 stone.
            // Wood and stone must match exactly because nothing produced them in the meantime.
            Assert.Equal((1000.0 - wood, 800.0 - stone), (p.State.Resources.Wood, p.State.Resources.Stone));
            // The farm goes on producing a little food meanwhile.
            Assert.Equal(1200.0 - food, p.State.Resources.Food, 1.0);
            // The server's clock runs on past the end of the timer.
            p.CitySettledAt = p.CitySettledAt!.Value.AddSeconds(-seconds);
            // Read needs a return value, so the lambda returns a dummy 0 after shifting the settle
            // time.
            return 0;
        });
        // The client only learns of the finished timer when the server pushes state; without this
        // push the castle label would stay at level 1.
        PushState(s, player);

        s.RunUntil(() => s.ShowsText("Castle (Level 2)"), "the castle at level 2");
        Assert.Equal(2, player.Read(p => p.State.Buildings[0].Level));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_upgrade_the_server_cannot_pay_for_is_refused_with_its_message()
    {
        using var s = new ClientSession();
        // The client has already loaded full balances at this point, so it lets the button through
        // and the refusal can only come from the server.
        var player = StartCity(s, "gina");
        // The client still holds its last balances; the server's food is gone.
        player.Update(p => p.State.Resources.Food = 0);

        ClickBuilding(s, 1);
        s.PressButton("Upgrade to Lv. 2");

        s.RunUntil(() => s.ShowsText("Not enough resources to upgrade building!"), "the refusal");
        // The refused request must leave the castle idle on the server, not merely show a message.
        Assert.False(player.Read(p => p.State.Buildings[0].IsUpgrading));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_farm_chosen_in_the_build_menu_and_placed_on_free_ground_is_built_when_the_servers_timer_ends()
    {
        using var s = new ClientSession();
        var player = StartCity(s, "hank");

        // Opens the build menu. PressCardButton then waits for the Farm card's enabled Build
        // button.
        s.PressButton("🔨 Build");
        PressCardButton(s, "Farm", "Build");
        // Ten units right of the first farm: too close, the client keeps the building in hand.
        ClickMap(s, new Vector2(1000f + 160f + 10f + 80f, 765f));
        // The refusal appears in a RichTextLabel log, so it is matched with LogShows rather than
        // ShowsText.
        s.RunUntil(() => LogShows(s, "Too close to another building."), "the overlap refusal");
        // Map point intended as the farm's stored position. The click below aims at its footprint
        // centre instead.
        var topLeft = new Vector2(-300f, 700f);
        // Adding the footprint-centre offset means the farm should be stored with its position at
        // topLeft.
        ClickMap(s, topLeft + CityMapCoords.GetFootprintCenterOffset(BuildingType.Farm));
        s.RunUntil(() => s.ShowsText("Build Farm here?"), "the build confirmation");
        // Accepts the placement. Until this press the server has not been asked to build anything.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/MoveConfirmPanel/VBox/HBox/YesButton"));

        BuildingSlot? slot = null;
        // The slot is captured inside the wait so that the later wait can watch the same node's
        // BuildingData.
        s.RunUntil(() => (slot = s.All<BuildingSlot>().FirstOrDefault(x => x.BuildingId == 3 && x.Visible)) != null, "the farm under construction");
        var farm = player.Read(p => p.State.Buildings.Single(b => b.Id == 3));
        // A new building starts at level 0 with its upgrade timer running; it reaches level 1 only
        // when that timer ends.
        Assert.Equal((BuildingType.Farm, 0, true), (farm.Type, farm.Level, farm.IsUpgrading));
        // A ±5 unit tolerance allows for the trip from map point to screen pixel and back on the
        // client.
        Assert.InRange(farm.PosX, topLeft.X - 5f, topLeft.X + 5f);
        // The first farm goes on producing a little food meanwhile.
        double food = 1200.0 - GameConstants.GetConstructionCost(BuildingType.Farm).food;
        // The upper bound of +1 food allows for what the first farm produced between the purchase
        // and this read.
        Assert.InRange(player.Read(p => p.State.Resources.Food), food, food + 1);
        // Moves the settle point back by the farm's remaining build time, so the next settle on
        // the server finds the build complete.
        player.Update(p => p.CitySettledAt = p.CitySettledAt!.Value.AddSeconds(-farm.UpgradeSecondsLeft));
        PushState(s, player);

        // Watches the same slot node found above. Level 1 with no upgrade running means the client
        // applied the pushed state.
        s.RunUntil(() => slot!.BuildingData.Level == 1 && !slot.BuildingData.IsUpgrading, "the farm at level 1");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Knights_trained_in_the_barracks_join_the_troops_when_training_ends_and_the_servers_refusal_is_shown()
    {
        using var s = new ClientSession();
        var player = StartCity(s, "ivan", state =>
            state.Buildings.Add(new BuildingDto { Id = 3, Type = BuildingType.Barracks, Level = 1, PosX = 1000f, PosY = 400f }));
        // Capacity of a level-1 barracks. The same number appears in the button label and in the
        // expected knight count.
        int capacity = GameConstants.GetTrainingCapacity(1);
        ClickBuilding(s, 3);

        // The client still shows its food; the server has none left.
        player.Update(p => p.State.Resources.Food = 0);
        // The first press is refused because the server's food is zero. Food is then restored to
        // 1200 so the second press succeeds.
        s.PressButton($"Train {capacity} Knights");
        s.RunUntil(() => LogShows(s, "Not enough food to train Knights!"), "the server's refusal");
        player.Update(p => p.State.Resources.Food = 1200);
        s.PressButton($"Train {capacity} Knights");

        s.RunUntil(() => player.Read(p => p.State.Buildings[2].IsTraining), "the training on the server");
        // Expects 1200 minus the level-1 training food cost for a full batch. The 1.0 tolerance
        // absorbs farm production during the wait.
        Assert.Equal(1200.0 - GameConstants.GetTrainingFoodCost(1, capacity), player.Read(p => p.State.Resources.Food), 1.0);
        // Shifting the settle point back by the training duration lets the next settle complete
        // the batch.
        player.Update(p => p.CitySettledAt = p.CitySettledAt!.Value.AddSeconds(-GameConstants.GetTrainingDurationSeconds(1, capacity)));
        PushState(s, player);

        var troops = s.Main.GetNode<Label>("CanvasLayer/HUD/TroopsLabel");
        s.RunUntil(() => troops.TooltipText.Contains($"Knights: {GameConstants.StarterKnightCount + capacity}"), "the trained knights");
        // AvailableTroops on the server must grow by the same batch the client shows, starting
        // from the starter knights.
        Assert.Equal(GameConstants.StarterKnightCount + capacity, player.Read(p => p.State.AvailableTroops));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Scouts_trained_and_their_level_raised_in_the_barracks_arrive_on_the_servers_clock()
    {
        using var s = new ClientSession();
        var player = StartCity(s, "jane", state =>
            state.Buildings.Add(new BuildingDto { Id = 3, Type = BuildingType.Barracks, Level = 1, PosX = 1000f, PosY = 400f }));
        int capacity = GameConstants.GetTrainingCapacity(1);
        ClickBuilding(s, 3);

        s.PressButton($"🕵️ Train {capacity} Scouts");
        // Training is confirmed on the server before the level upgrade is pressed, so both timers
        // run at once.
        s.RunUntil(() => player.Read(p => p.State.Buildings[2].TrainingTroopType) == TroopType.Scout, "the scouts in training");
        s.PressButton("🕵️ Upgrade Scouts Lv.1→2");
        s.RunUntil(() => player.Read(p => p.State.IsScoutUpgrading), "the scout level upgrade");
        // A countdown above 0s shows that the client is counting down on its own clock while the
        // server still reports the upgrade as unfinished.
        s.RunUntil(() => s.FindButton("🕵️ Upgrading Scouts to Lv.2 (") is { } b && !b.Text.Contains("(0s)"), "the scout upgrade's countdown");
        // The HUD must not show the new level before the server's clock has reached the upgrade's
        // end.
        Assert.Contains("(Lv.1)", s.Main.GetNode<Label>("CanvasLayer/HUD/TroopsLabel").TooltipText);
        // One shift, by the scout upgrade's duration. The final check needs both the training
        // batch and the level upgrade to have ended after it.
        player.Update(p => p.CitySettledAt = p.CitySettledAt!.Value.AddSeconds(-GameConstants.GetScoutUpgradeCost(1).seconds));
        PushState(s, player);

        s.RunUntil(() => s.Main.GetNode<Label>("CanvasLayer/HUD/TroopsLabel").TooltipText
            .Contains($"Scouts: {GameConstants.StarterScoutCount + capacity} (Lv.2)"), "the scouts at level 2");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_moved_farm_goes_back_on_No_and_moves_on_Yes_for_the_servers_price()
    {
        using var s = new ClientSession();
        var player = StartCity(s, "kate");
        // Keeps the farm's client node so its position can be checked before and after the move.
        var farm = s.All<BuildingSlot>().Single(x => x.BuildingId == 2);
        var target = new Vector2(-300f, 700f);

        ClickBuilding(s, 2);
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/UpgradePanel/VBox/MoveButton"));
        ClickMap(s, target + CityMapCoords.GetFootprintCenterOffset(BuildingType.Farm));
        s.RunUntil(() => s.ShowsText("Move Farm here?"), "the move confirmation");
        // Declines the move. The asserted position shows the farm returned to (1000, 700) on the
        // client.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/MoveConfirmPanel/VBox/HBox/NoButton"));
        Assert.Equal(new Vector2(1000f, 700f), farm.MapWorldPos);

        ClickBuilding(s, 2);
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/UpgradePanel/VBox/MoveButton"));
        ClickMap(s, target + CityMapCoords.GetFootprintCenterOffset(BuildingType.Farm));
        s.RunUntil(() => s.ShowsText("Move Farm here?"), "the move confirmation");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/MoveConfirmPanel/VBox/HBox/YesButton"));

        // A negative PosX shows that the server applied the move to the point west of the origin.
        s.RunUntil(() => player.Read(p => p.State.Buildings[1].PosX) < 0f, "the farm moved on the server");
        var moved = player.Read(p => p.State.Buildings[1]);
        // The move price depends on the old and new positions, so it is computed from the position
        // the server actually stored.
        var (wood, _) = GameConstants.GetMoveCost(1000f, 700f, moved.PosX, moved.PosY);
        Assert.Equal(1000.0 - wood, player.Read(p => p.State.Resources.Wood));
        // The client's node must sit where the server put the farm, to one decimal place.
        Assert.Equal(moved.PosX, farm.MapWorldPos.X, 1);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void New_Terrain_rerolls_the_city_terrain_to_a_seed_the_server_keeps()
    {
        using var s = new ClientSession();
        // Grants the reroll permission. The admin test below sets only the role.
        var player = StartCity(s, "liam", state => state.Player.Permissions.Add("CanRerollTerrain"));

        s.PressButton("🎲 New Terrain");

        // The new seed is read back from the server, and the log line and the rendered terrain
        // must both name it.
        s.RunUntil(() => player.Read(p => p.State.City.TerrainSeed) != PlaceableTerrainSeed, "the new seed on the server");
        int seed = player.Read(p => p.State.City.TerrainSeed);
        // A new terrain is generated whole, which takes a while on a busy machine.
        s.RunUntil(() => LogShows(s, $"City terrain rerolled and saved! Seed: {seed}"), "the new terrain", timeoutSeconds: 90);
        Assert.Equal(seed, s.Main.CityTerrain3D.CurrentTerrain.Seed);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void New_Terrain_of_an_admin_is_served()
    {
        using var s = new ClientSession();
        // No permission is added here: the Admin role alone must be enough for the server to
        // accept the reroll.
        var player = StartCity(s, "ivy", state => state.Player.Role = "Admin");

        s.PressButton("🎲 New Terrain");

        s.RunUntil(() => player.Read(p => p.State.City.TerrainSeed) != PlaceableTerrainSeed, "the new seed on the server");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_damaged_wall_is_repaired_from_the_defenses_panel_then_upgraded_its_gate_moved_and_a_watch_tower_built_in_the_wall_dialog()
    {
        using var s = new ClientSession();
        // A damaged outer-wall segment, at 100 of 500 HP, for the repair button to act on.
        var player = StartCity(s, "mia", state => state.Defenses.WallSegments.Add(new WallSegmentDto
        {
            Id = 900, Layer = 1, Tier = 1, StartX = -400, StartY = -300, EndX = 100, EndY = -300, CurrentHealth = 100, MaxHealth = 500,
        }));

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/DefensesButton"));
        s.RunUntil(() => s.ShowsText("Layer 1 (Outer Wall - Wood Palisade Lv. 1): 100 / 500 HP"), "the damaged outer wall");
        s.PressButton("🔨 Repair Outer Wall (+2,000 HP)");
        // Health stops at the segment's 500 maximum, even though the button names a larger repair.
        s.RunUntil(() => s.ShowsText("Layer 1 (Outer Wall - Wood Palisade Lv. 1): 500 / 500 HP"), "the repaired outer wall");
        // Expects 80 of the starting 1000 wood spent on the repair.
        Assert.Equal(920.0, player.Read(p => p.State.Resources.Wood));

        s.PressButton("⚙️ Manage Wall & Gate (Lv. 1)");
        // Only the wood part of the level 1 → 2 wall upgrade is checked, against the balance left
        // after the repair.
        var (wood, _, _, _) = WallRules.GetWallUpgradeStats(1, 2);
        s.PressButton("⬆️ Upgrade to Lv. 2");
        s.RunUntil(() => s.ShowsText("Lv. 2/30 · Wood Palisade"), "the outer wall at level 2");
        Assert.Equal(920.0 - wood, player.Read(p => p.State.Resources.Wood));
        s.PressButton("⬆️ North");
        s.RunUntil(() => player.Read(p => p.State.Defenses.WallLayers[0].GatePosition) == "North", "the gate on the north side");

        // Cost of building a tower from level 0. Its stone and wood values make up the button's
        // label.
        var tower = WatchTowerConfig.GetUpgradeCost(0);
        s.PressButton($"Build Lv. 1 ({tower.Stone}S, {tower.Wood}W)");
        s.RunUntil(() => player.Read(p => p.State.Defenses.WallTowers.Count) == 1, "the watch tower under construction");
        // Ending the tower's build now on the server, then pushing, completes the build without
        // waiting.
        player.Update(p => p.State.Defenses.WallTowers[0].UpgradeEndUtc = DateTime.UtcNow);
        PushState(s, player);
        // Tower slots are numbered from 1 in the dialog, so slot index 0 appears as Slot 1.
        s.RunUntil(() => s.ShowsText($"Slot 1: Lv. 1 (Cap: {WatchTowerConfig.GetTowerCapacity(1)} scouts)"), "the watch tower at level 1");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_gates_stand_open_in_the_defenses_panel_while_logged_in_and_close_at_log_off()
    {
        using var s = new ClientSession();
        var player = StartCity(s, "gus");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/DefensesButton"));
        s.RunUntil(() => s.ShowsText("City Gates: [OPEN (Lord Present)]"), "the open gates");
        s.LogOff();
        // Logging off must close the gates on the server, with no further client action.
        s.RunUntil(() => player.Read(p => p.State.Defenses.IsGatesClosed), "the gates closed on the server");
        // Closed gates are expected to double the city's defense.
        Assert.Equal(2.0f, player.Read(p => p.State.Defenses.DefenseMultiplier));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_watch_towers_build_end_on_the_servers_clock_shows_it_built_in_the_wall_dialog()
    {
        using var s = new ClientSession();
        var player = StartCity(s, "ivy", state =>
        {
            state.Defenses.WallSegments.Add(new WallSegmentDto
            {
                Id = 901, Layer = 1, Tier = 1, StartX = -400, StartY = -300, EndX = 100, EndY = -300, CurrentHealth = 500, MaxHealth = 500,
            });
            // A tower in slot 0 of layer 1, still an hour away from finishing.
            state.Defenses.WallTowers.Add(new CityWallTowerDto { WallLayer = 1, Slot = 0, UpgradeEndUtc = DateTime.UtcNow.AddHours(1) });
        });
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/DefensesButton"));
        s.PressButton("⚙️ Manage Wall & Gate (Lv. 1)");
        s.RunUntil(() => s.ShowsText("In Progress"), "the watch tower under construction");

        // The server's clock reaches the build's end; the client reads nothing.
        player.Update(p => p.State.Defenses.WallTowers[0].UpgradeEndUtc = DateTime.UtcNow);
        s.RunUntil(() => s.ShowsText($"Slot 1: Lv. 1 (Cap: {WatchTowerConfig.GetTowerCapacity(1)} scouts)"), "the watch tower at level 1");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_city_view_shows_the_servers_terrain_zooms_and_switches_to_the_world_map_and_back()
    {
        using var s = new ClientSession();
        StartCity(s, "nora");
        // The terrain on screen must be the one built from the seed the server handed out.
        Assert.Equal(PlaceableTerrainSeed, s.Main.CityTerrain3D.CurrentTerrain.Seed);
        var camera = s.All<CityCamera>().Single();
        // Zoom is read before pressing +, so any increase shows that the button took effect.
        float zoom = camera.Zoom.X;

        s.PressButton("🔍 +");
        s.RunUntil(() => camera.Zoom.X > zoom, "the camera zoomed in");
        s.PressButton("🗺️ World Map");
        // The world map is detected only by the city view being hidden.
        s.RunUntil(() => !s.Main.GetNode<Control>("CityView").Visible, "the world map");
        s.PressButton("🏰 Return to City");

        s.RunUntil(() => s.Main.GetNode<Control>("CityView").Visible, "the city view again");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_game_guide_opens_on_its_castle_tab_and_shows_each_tab_pressed()
    {
        using var s = new ClientSession();
        StartCity(s, "otto");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/HUD/GuideButton"));
        // The guide must open on its castle tab without a tab being pressed.
        s.RunUntil(() => s.ShowsText("CASTLE EVOLUTION"), "the castle tab");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/GameGuidePanel/VBox/TabsHBox/TabWallsBtn"));

        s.RunUntil(() => s.ShowsText("3-LAYER CONCENTRIC WALLS"), "the walls tab");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_wall_drawn_in_the_wall_builder_is_kept_by_the_server_which_plans_its_gate_and_demolishes_it()
    {
        using var s = new ClientSession();
        var player = StartCity(s, "quin");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/DefensesButton"));
        s.PressButton("✏️ Design Outer Wall");
        var start = new Vector2(-600f, 1000f);
        // Six wall tiles long, in a straight line east of the start.
        var end = start + new Vector2(6 * WallRules.WallTileStep, 0f);

        var viewport = s.Main.GetViewport();
        MoveMouse(s, start);
        // Press and release are pushed at the mouse position the viewport reports after each
        // MoveMouse, so the drag runs from start to end.
        viewport.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = viewport.GetMousePosition() });
        MoveMouse(s, end);
        viewport.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = viewport.GetMousePosition() });

        s.RunUntil(() => s.All<CityWallsManager>().Single().Segments.Count == 1, "the wall the server keeps");
        var segment = player.Read(p => p.State.Defenses.WallSegments.Single());
        Assert.Equal((1, 1), (segment.Layer, segment.Tier));
        // Six tiles at 20 wood each: 1000 − 120 = 880 wood left.
        Assert.Equal(1000.0 - 6 * 20, player.Read(p => p.State.Resources.Wood));

        // Midpoint of the segment the server stored, used as the click point for both the gate and
        // the demolish tools.
        var middle = new Vector2((segment.StartX + segment.EndX) / 2f, (segment.StartY + segment.EndY) / 2f);
        s.PressButton("🚪 Gate");
        ClickMap(s, middle);
        s.RunUntil(() => s.All<CityWallsManager>().Single().Segments.Any(x => x.HasGate), "the gate the server planned");
        int parts = player.Read(p => p.State.Defenses.WallSegments.Count);
        // Planning a gate splits the wall, so the server must now hold more than one segment.
        Assert.True(parts > 1);

        s.PressButton("❌ Demolish");
        ClickMap(s, middle);

        // Demolishing at the middle removes one part, the gate, and leaves the rest of the wall
        // standing.
        s.RunUntil(() => s.All<CityWallsManager>().Single().Segments.Count == parts - 1, "the gate demolished");
        Assert.DoesNotContain(player.Read(p => p.State.Defenses.WallSegments.ToList()), x => x.HasGate);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void F3_in_the_debug_build_shows_the_city_map_debug_overlay_and_hides_it_again()
    {
        using var s = new ClientSession();
        StartCity(s, "rita");
        var overlay = s.All<CityMapDebugOverlay>().Single();
        Assert.False(overlay.IsVisibleInTree());
        var viewport = s.Main.GetViewport();

        viewport.PushInput(new InputEventKey { Pressed = true, Keycode = Key.F3 });
        // The assertion follows the key press straight away, so the overlay is expected to react
        // to the pushed event without running frames.
        Assert.True(overlay.IsVisibleInTree());
        // A few frames for the overlay to draw its readouts over the city.
        MoveMouse(s, new Vector2(460f, 191.25f));
        viewport.PushInput(new InputEventKey { Pressed = true, Keycode = Key.F3 });
        Assert.False(overlay.IsVisibleInTree());
        s.AssertNoCallbackErrors();
    }

    /// <summary>Presses the button with this text on the card (a panel of the build menu) that names <paramref name="card"/>.</summary>
    private static void PressCardButton(ClientSession s, string card, string button)
    {
        // Matches the card by exact label text, then takes its first visible, enabled button with
        // exactly the given text. Retrying inside RunUntil covers a menu that is still being
        // built.
        Button? found = null;
        s.RunUntil(() => (found = s.All<PanelContainer>()
            .Where(c => c.IsVisibleInTree() && s.All<Label>(c).Any(l => l.Text == card))
            .SelectMany(c => s.All<Button>(c))
            .FirstOrDefault(b => b.Text == button && b.IsVisibleInTree() && !b.Disabled)) != null, $"'{button}' on the {card} card");
        ClientSession.Press(found!);
    }

    /// <summary>Moves the mouse over this point of the city map and clicks it there.</summary>
    private static void ClickMap(ClientSession s, Vector2 mapPoint)
    {
        var screen = MoveMouse(s, mapPoint);
        // Sends only the press, with no release. Map clicks in these tests act on the press alone.
        s.Main.GetViewport().PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = screen, GlobalPosition = screen });
    }

    /// <summary>Moves the mouse over this point of the city map and runs frames for the client to follow it.</summary>
    private static Vector2 MoveMouse(ClientSession s, Vector2 mapPoint)
    {
        // Projects the map point at the terrain's ground height; the test fails here if the point
        // is off screen.
        Assert.True(CityMapCoords.TryMapToScreen(mapPoint, CityMapCoords.GroundHeight(mapPoint), out var screen));
        s.Main.GetViewport().PushInput(new InputEventMouseMotion { Position = screen, GlobalPosition = screen });
        var later = DateTime.UtcNow.AddSeconds(0.2);
        // Runs 0.2 s of frames so that hover and placement previews follow the pointer before any
        // click.
        s.RunUntil(() => DateTime.UtcNow >= later, "the client to follow the mouse");
        return screen;
    }

    /// <summary>
    /// A new player who has skipped the tutorial (whose offer would cancel a placement), set up
    /// further by <paramref name="setup"/>, logged in until the city shows the server's castle.
    /// </summary>
    private static Player StartCity(ClientSession s, string user, Action<GameStateDto>? setup = null)
    {
        var player = s.Store.GetOrCreate(user, "pw1");
        player.Update(p =>
        {
            // Skips the tutorial before login so that its offer cannot appear and cancel a
            // placement.
            p.State.Player.TutorialState = TutorialState.Skipped;
            // A terrain whose ground is buildable (neither water nor mountain) where the tests place buildings.
            p.State.City.TerrainSeed = PlaceableTerrainSeed;
            // Runs inside the same Update as the defaults, so the extra setup is saved before the
            // client starts.
            setup?.Invoke(p.State);
        });
        s.StartClient();
        s.LogInToGame(user);
        // Waits until the castle (server id 1) is visible, which means the client has loaded the
        // server's city.
        s.RunUntil(() => s.All<BuildingSlot>().Any(x => x.BuildingId == 1 && x.Visible), "the city's castle");
        return player;
    }

    /// <summary>Clicks the city building with this server id, as a user clicks it on the map.</summary>
    private static void ClickBuilding(ClientSession s, int buildingId)
    {
        BuildingSlot? slot = null;
        s.RunUntil(() => (slot = s.All<BuildingSlot>().FirstOrDefault(x => x.BuildingId == buildingId && x.Visible)) != null, $"building {buildingId}");
        // Presses the slot directly rather than clicking at its map position, then waits for the
        // building panel that the other helpers depend on.
        ClientSession.Press(slot!);
        s.RunUntil(() => s.Main.GetNode<Control>("CanvasLayer/UpgradePanel").Visible, "the building panel");
    }

    private static void PushState(ClientSession s, Player player) =>
        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.PushStateAsync(player)) > 0, "the client's WebSocket");

    private static bool LogShows(ClientSession s, string text) =>
        s.All<RichTextLabel>().Any(l => l.GetParsedText().Contains(text, StringComparison.Ordinal));
}
