/*
 * Drives the real client against the in-process server through ClientSession. Each test seeds the
 * server's PlayerStore and world nodes directly, logs in, opens the world map, then presses
 * buttons and runs frames until the server's state and the client's labels match what it expects.
 * The helpers at the end share this path: PlayNear moves a player's city beside a target with set
 * troops and opens the map, ClickNode waits for a node's button and presses its hit area, and
 * Attack presses the planner's three buttons in order. Several tests cut server timers short by
 * setting a march's ArrivesUtc to now. A few post to the HTTP API with a bearer token to make
 * requests that no client control sends.
 */
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>The world map: nodes and zones, stamina, marches and their pushes, camps, scouting and rallies, through the real client.</summary>
[Collection(ClientCollection.Name)]
public sealed class WorldTests
{
    [Fact]
    public void The_world_map_shows_the_servers_nodes()
    {
        using var s = new ClientSession();
        // The neighbour is created before the client starts and before erin logs in, so the server
        // already holds her city when the map is first read.
        var neighbour = s.Store.GetOrCreate("erina", "pw1");
        s.StartClient();
        s.LogInToGame("erin");

        OpenWorldMap(s);

        // The ids of all node buttons on the map. Every standing wild node on the server must be
        // among them; the set may also hold city nodes.
        var shown = NodeButtons(s).Select(b => b.NodeData.Id).ToHashSet();
        Assert.All(s.Store.StandingWildNodes(), n => Assert.Contains(n.Id, shown));
        Assert.True(s.FindButton("Return to City") != null);

        // A city whose owner's name holds the player's is another player's city, open to attack.
        ClickNode(s, neighbour.CityNode.Id);
        // Clicking the neighbour's city must open the attack planner. The next line checks that
        // the own-capital text is absent, so the click did not open erin's own city view.
        s.RunUntil(() => s.FindButton("Prepare Attack") != null, "the attack planner on the neighbour's city");
        Assert.False(s.ShowsText("Your Royal Capital"));
        // Compares SceneTree.CaughtExceptions with the count taken when the session was made, so
        // any exception the frame loop caught during the test fails it.
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Stamina_regained_over_time_shows_on_the_hud_and_a_ration_pack_refills_it_while_gems_are_refused_without_gems()
    {
        using var s = new ClientSession();
        s.Store.GetOrCreate("fay", "pw1").Update(p =>
        {
            // The next regeneration is already 13 minutes overdue, so the server adds the points
            // due since then. The HUD wait below expects 30 + 3 = 33.
            p.Stamina = p.Stamina with { Current = 30, NextRegenAt = DateTime.UtcNow.AddMinutes(-13) };
            p.RationPacks = 1;
            // No diamonds, so the gem refill further down must be refused.
            p.State.Resources.Diamonds = 0;
        });
        s.StartClient();
        s.LogInToGame("fay");
        s.RunUntil(() => s.ShowsText("⚡ 33/100"), "the server's stamina, 3 points regained in 13 minutes, on the HUD");

        // This button is found by its node name; PressButton searches only by visible text.
        ClientSession.Press(s.All<Button>().First(b => b.Name == "StaminaRefillBtn"));
        s.PressButton("Ration Pack");
        s.RunUntil(() => s.ShowsText("Stamina refilled (+50)!"), "the refill's message");
        // 33 + 50 = 83 on the server, and the only pack has been spent.
        Assert.Equal(83, s.Store.Find("fay")!.Stamina.Current);
        Assert.Equal(0, s.Store.Find("fay")!.RationPacks);

        // A second try with no pack left must be refused with a message.
        s.PressButton("Ration Pack");
        s.RunUntil(() => s.ShowsText("You have no Ration Packs"), "the refusal without a pack");
        // The gem option takes two presses, the offer and then its confirmation; with 0 diamonds
        // the confirmation is refused.
        s.PressButton("50 Gems (+50)");
        s.PressButton("Confirm 50 Gems");
        s.RunUntil(() => s.ShowsText("You do not have enough Gems"), "the refusal without gems");
        // Neither refusal changed the stamina the pack gave.
        Assert.Equal(83, s.Store.Find("fay")!.Stamina.Current);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_harvest_march_goes_out_gathers_the_field_and_comes_home_with_its_resources()
    {
        using var s = new ClientSession();
        var field = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.ResourceNode);
        // A small field, gathered in a few seconds.
        field.ResourceType = ResourceType.Food;
        // Twenty food is a load that 100 knights gather quickly, so the march's whole round trip
        // fits within RunUntil's 30-second timeout.
        field.CurrentResources = 20;
        var player = s.Store.GetOrCreate("gus", "pw1");
        PlayNear(s, player, field, knights: 100);

        ClickNode(s, field.Id);
        s.PressButton("Send All / Fill Max");
        s.PressButton("Harvest");

        // Waiting for the march on the server before looking at the map ensures the map's marker
        // belongs to this march.
        s.RunUntil(() => player.Read(p => p.State.ActiveMarches.Count) == 1, "the march on the server");
        s.RunUntil(() => s.ShowsText("Harvesting (100)"), "the march gathering on the map");
        s.RunUntil(() => player.Read(p => p.State.ActiveMarches.Count) == 0, "the march home");
        // FoodShown returns -1 when the tooltip does not parse, so the wait keeps running until
        // the city's food tooltip reaches the expected 1220.
        s.RunUntil(() => FoodShown(s) >= 1220, "the gathered food in the city");
        // The field is emptied, and all 100 knights are home again.
        Assert.Equal(0, field.CurrentResources);
        Assert.Equal(100, player.Read(p => p.State.KnightsCount));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_camp_scouted_and_attacked_from_the_planner_spends_stamina_is_beaten_cleared_and_its_rewards_come_home()
    {
        using var s = new ClientSession();
        var camp = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.MonsterCamp && n.Level == 1);
        var player = s.Store.GetOrCreate("hal", "pw1");
        PlayNear(s, player, camp, spearmen: 250);

        ClickNode(s, camp.Id);
        // The wait needs a shown label with this tooltip and with text, so an empty description
        // does not pass.
        s.RunUntil(() => s.ShowsText("📋 TARGET OVERVIEW") && s.All<Label>().Any(l => l.TooltipText == "Camp lore and tactical overview."
            && l.IsVisibleInTree() && l.Text.Length > 0), "the planner's overview section with the camp's description");
        // The button text names the cost: 2 stamina for the scout.
        s.PressButton("Scout (2 Stamina)");
        s.RunUntil(() => s.ShowsText("Scout report received!"), "the camp's scout report");
        s.PressButton("Prepare Attack");
        s.PressButton("Send All / Fill Max");
        s.PressButton("Dispatch March");

        s.RunUntil(() => player.Read(p => p.State.ActiveMarches.Count) == 1, "the march on the server");
        // Stamina is read only once the march is on the server, so 88 reflects both the scout's
        // cost and the attack's cost.
        Assert.Equal(88, player.Stamina.Current);
        s.RunUntil(() => player.Read(p => p.BattleReports.Count) == 1, "the camp battle's report");
        Assert.Equal(Kingdom.Shared.Camps.BattleOutcome.Victory, player.Read(p => p.BattleReports[0].Report.Outcome));
        // A beaten camp is removed from the client's map once the client reads the nodes again.
        s.RunUntil(() => NodeButtons(s).All(b => b.NodeData.Id != camp.Id), "the cleared camp gone from the map");
        s.RunUntil(() => player.Read(p => p.State.ActiveMarches.Count) == 0, "the march home");
        // FoodShown counts all of the city's food, so this checks only that the total has reached
        // at least the camp's reward.
        s.RunUntil(() => FoodShown(s) >= camp.RewardFood, "the camp's food in the city");
        // The toast's "View" button appears only when the march returns.
        s.RunUntil(() => s.FindButton("View") != null, "the camp-return toast offering the report");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_camps_first_clear_pays_three_times_and_a_tome_and_the_next_clear_of_its_type_and_level_once_without_the_badge()
    {
        using var s = new ClientSession();
        var camps = s.Store.StandingWildNodes().Where(n => n.NodeType == WorldNodeType.MonsterCamp).ToList();
        var first = camps.First(n => n.Level == 1);
        // The world holds one camp a level: a second Wildland Lair Lv.1 stands beside the first.
        var second = camps.First(n => n.Level == 2);
        (second.Level, second.CampLevel, second.WorldX, second.WorldY) = (1, 1, first.WorldX + 120, first.WorldY + 120);
        var player = s.Store.GetOrCreate("pia", "pw1");
        PlayNear(s, player, first, spearmen: 500);

        ClickNode(s, first.Id);
        // Single() also asserts that the map holds exactly one preview panel. The test keeps a
        // reference to its badge label and checks the same label again for the second camp.
        var badge = s.All<CampPreviewPanel>().Single().GetNode<Label>("VBox/TopBar/FirstClearBadge");
        s.RunUntil(() => badge.Visible, "the first-clear badge");
        Attack(s);
        var detail = s.All<BattleReportDetailPanel>().Single();
        // The first clear pays three times the camp's food, formatted with N0. For example, a
        // RewardFood of 1500 reads "Food: +4,500" under a comma-grouping culture.
        s.RunUntil(() => detail.Visible && s.ShowsText("🎁 Spoils & Rewards (★ First-Clear Bonus!)", detail)
            && s.ShowsText($"Food: +{3 * first.RewardFood:N0}", detail) && s.ShowsText("Minor Tome of Valor: +1", detail), "the first clear's report");
        Assert.True(player.Read(p => p.Heroes.ItemCounts["tome_minor"]) >= 1);
        // Closing the report hides it, so the wait on detail.Visible after the second attack can
        // only pass on the second camp's report.
        ClientSession.Press(detail.GetNode<Button>("VBox/TopBar/CloseBtn"));
        // The second attack needs the troops home again first, because Attack sends all of the
        // city's troops.
        s.RunUntil(() => player.Read(p => p.State.ActiveMarches.Count) == 0, "the march home");

        ClickNode(s, second.Id);
        // The planner must show the rewards while the badge stays hidden: the camp's type and
        // level have already been cleared once.
        s.RunUntil(() => s.ShowsText("🎁 POSSIBLE REWARDS") && !badge.Visible, "the planner without the badge");
        Attack(s);
        s.RunUntil(() => detail.Visible && s.ShowsText("🎁 Spoils & Rewards", detail) && s.ShowsText($"Food: +{second.RewardFood:N0}", detail), "the second clear's report");
        // This one pays single food and carries no first-clear label.
        Assert.False(s.ShowsText("First-Clear Bonus", detail));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_starfall_craters_first_clear_at_a_starstone_level_pays_a_starstone_into_the_report()
    {
        using var s = new ClientSession();
        // The world's Starfall Crater, raised to level 20, the first of its bonus's Starstone levels.
        var crater = s.Store.StandingWildNodes().First(n => n.CampTypeId == "starfall_crater");
        (crater.Level, crater.CampLevel) = (20, 20);
        var player = s.Store.GetOrCreate("uma", "pw1");
        // The castle level is set on the server before the client starts, so the client reads it
        // at login.
        player.Update(p => p.State.Buildings.Single(b => b.Type == BuildingType.Castle).Level = 30);
        PlayNear(s, player, crater, spearmen: 6000);

        ClickNode(s, crater.Id);
        Attack(s);
        var detail = s.All<BattleReportDetailPanel>().Single();
        s.RunUntil(() => detail.Visible && s.ShowsText("(★ First-Clear Bonus!)", detail) && s.ShowsText("Starstone: +1", detail), "the Starstone in the first clear's report");
        // Exactly one Starstone reaches the hero inventory on the server, matching the report
        // line.
        Assert.Equal(1, player.Read(p => p.Heroes.ItemCounts["starstone"]));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Scouts_sent_from_the_planner_bring_a_report_by_push_and_the_survivors_home()
    {
        using var s = new ClientSession();
        var rival = s.Store.GetOrCreate("ivy", "pw1");
        var player = s.Store.GetOrCreate("jon", "pw1");
        // No knights or spearmen, so only the player's scouts leave the city.
        PlayNear(s, player, rival.CityNode);

        ClickNode(s, rival.CityNode.Id);
        s.PressButton("Scout (send Scouts)");
        s.PressButton("Dispatch Scouts");

        // Either outcome counts; the assertions below handle both.
        s.RunUntil(() => s.ShowsText("Scout report arrived!") || s.ShowsText("Scout attempt failed"), "the scout report pushed to the planner");
        var report = Assert.Single(player.Read(p => p.PvpScoutReports));
        Assert.Equal(rival.Id, report.DefenderPlayerId);
        s.RunUntil(() => player.Read(p => p.State.ActiveMarches.Count) == 0, "the scouts home");
        // The player starts with 10 scouts. Those sent on a failed attempt do not return: if 3
        // fail, 7 remain.
        Assert.Equal(report.Success ? 10 : 10 - report.ScoutsSent, player.Read(p => p.State.ScoutsCount));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_rally_on_an_enemy_city_gathers_for_its_preparation_time_then_marches_fights_and_reports_the_battle()
    {
        using var s = new ClientSession();
        var rival = s.Store.GetOrCreate("mia", "pw1");
        var player = s.Store.GetOrCreate("kim", "pw1");
        PlayNear(s, player, rival.CityNode, spearmen: 250);

        ClickNode(s, rival.CityNode.Id);
        s.PressButton("Prepare Attack");
        s.PressButton("Send All / Fill Max");
        // A rally holds its troops for a preparation time, shown on the button as 30 seconds,
        // before it marches.
        s.PressButton("Rally (30s)");

        s.RunUntil(() => s.ShowsText("RALLY (250)"), "the rally on the map");
        var rally = Assert.Single(player.Read(p => p.State.ActiveRallies));
        Assert.Equal(rival.CityNode.Id, rally.TargetNodeId);
        // All 250 spearmen are committed to the rally, none are left in the city, and the march
        // waits in RallyPrep.
        Assert.Equal(0, player.Read(p => p.State.SpearmenCount));
        Assert.Equal(MarchState.RallyPrep, player.Read(p => p.State.ActiveMarches[0].State));

        // Moving the arrival to now ends the preparation on the server's clock without waiting the
        // 30 seconds.
        player.Update(p => p.State.ActiveMarches[0].ArrivesUtc = DateTime.UtcNow);
        s.RunUntil(() => s.ShowsText("VICTORY!"), "the battle report");
        // The rival's knights are all beaten, and the finished rally is removed from the player's
        // list.
        Assert.Equal(0, rival.Read(p => p.State.KnightsCount));
        Assert.Empty(player.Read(p => p.State.ActiveRallies));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_attack_on_a_fields_farmers_beats_the_weaker_gatherers_and_harvests_the_field_in_their_place()
    {
        using var s = new ClientSession();
        // pia's 20 knights are already gathering the field before this player's city is placed
        // beside it.
        var (field, farmer) = FarmersOnARichField(s);
        var player = s.Store.GetOrCreate("rex", "pw1");
        PlayNear(s, player, field, knights: 200);

        ClickNode(s, field.Id);
        s.PressButton("Send All / Fill Max");
        s.PressButton("Attack Farmers");

        s.RunUntil(() => s.ShowsText("VICTORY!"), "the battle report");
        // The report panel is closed so that the node click below reaches the map.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BattleReportPanel/VBox/CloseReportBtn"));
        // The field's occupants must be exactly the attacker; the beaten farmers are no longer
        // listed.
        s.RunUntil(() => NodeButtons(s).Any(b => b.NodeData.Id == field.Id && b.NodeData.OccupyingPlayerIds.SequenceEqual(new[] { player.Id })), "the field held by the attacker on the map");
        ClickNode(s, field.Id);
        s.RunUntil(() => s.ShowsText("You are harvesting this node"), "the attacker harvesting the field");
        // After the battle the winning march stays on the field as a gathering march.
        Assert.Equal(MarchState.Gathering, player.Read(p => p.State.ActiveMarches.Single().State));
        // CombatEngine's battle ends only when a side has no troops left: the beaten farmers' march is gone.
        Assert.Empty(farmer.Read(p => p.State.ActiveMarches));
        // No knights return to pia's city, since the beaten march is gone.
        Assert.Equal(0, farmer.Read(p => p.State.KnightsCount));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_rally_from_the_fields_modal_outlasts_its_preparation_fights_the_farmers_and_its_marker_turns_to_harvesting()
    {
        using var s = new ClientSession();
        var (field, farmer) = FarmersOnARichField(s);
        var player = s.Store.GetOrCreate("sol", "pw1");
        PlayNear(s, player, field, knights: 200);

        ClickNode(s, field.Id);
        s.PressButton("Send All / Fill Max");
        // This is the field modal's own rally button, with its emoji; its text differs from the
        // planner's "Rally (30s)".
        s.PressButton("🚩 Rally (30s)");
        s.RunUntil(() => s.ShowsText("🚩 RALLY (200)"), "the rally on the map");
        // The farmers still gather when the preparation time has passed on the server's clock.
        player.Update(p => p.State.ActiveMarches[0].ArrivesUtc = DateTime.UtcNow);

        s.RunUntil(() => s.ShowsText("VICTORY!"), "the battle report");
        // Once the rally wins, its map marker changes from the rally label to a harvesting label
        // with its troop count.
        s.RunUntil(() => s.ShowsText("🚜 Harvesting ("), "the rally's marker harvesting the field");
        // The rally's march has become a Gather march on the field.
        Assert.Equal(MarchType.Gather, player.Read(p => p.State.ActiveMarches.Single().MarchType));
        Assert.Empty(farmer.Read(p => p.State.ActiveMarches));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void When_a_fields_farmers_go_home_another_players_node_modal_offers_harvest_again()
    {
        // The server increments this counter on its own threads, so the test reads it with
        // Volatile.Read.
        int nodeReads = 0;
        // The middleware is added before the server starts and counts each request for the world's
        // node list.
        using var s = new ClientSession(app => app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path == "/api/world/nodes") Interlocked.Increment(ref nodeReads);
            await next();
        }));
        var (field, farmer) = FarmersOnARichField(s);
        var player = s.Store.GetOrCreate("tam", "pw1");
        PlayNear(s, player, field, knights: 200);

        ClickNode(s, field.Id);
        // pia is the farmer from FarmersOnARichField; the modal names the occupying enemy lords.
        s.RunUntil(() => s.ShowsText("FARMING IN PROGRESS by enemy Lord(s): pia") && s.FindButton("Attack Farmers") != null, "the farmers in the modal");
        s.PressButton("Close");
        // The map's reads at login and on opening the map are done: only a push reads it again.
        s.RunUntil(() => Volatile.Read(ref nodeReads) >= 2, "the map's own reads");
        // The farmers' gathering ends on the server's clock.
        farmer.Update(p => p.State.ActiveMarches[0].ArrivesUtc = DateTime.UtcNow);
        // The farmer's march gets the same treatment as in FarmersOnARichField: arrival set to
        // now, then Settle.
        farmer.Settle();
        // Since the client's own reads have already been counted, a free field appearing here must
        // come from a read made after the farmers left.
        s.RunUntil(() => NodeButtons(s).Any(b => b.NodeData.Id == field.Id && b.NodeData.OccupyingPlayerIds.Count == 0), "the field free on the map");

        ClickNode(s, field.Id);
        s.RunUntil(() => s.ShowsText("Node is unclaimed and ready for harvest.") && s.FindButton("🌾 Harvest") != null, "the field free again in the modal");
        // With no farmers left, the modal offers harvest and no longer offers an attack.
        Assert.Null(s.FindButton("Attack Farmers"));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_server_refuses_a_march_to_a_blocked_target_and_a_camp_attack_without_stamina_and_the_client_shows_why()
    {
        using var s = new ClientSession();
        var field = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.ResourceNode);
        (field.WorldX, field.WorldY) = (150, 150);
        var camp = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.MonsterCamp);
        var player = s.Store.GetOrCreate("lou", "pw1");
        // Five stamina is too little for the camp attack that follows.
        player.Update(p => p.Stamina = p.Stamina with { Current = 5 });
        PlayNear(s, player, camp, knights: 100, spearmen: 100);

        ClickNode(s, field.Id);
        s.PressButton("Send All / Fill Max");
        s.PressButton("Harvest");
        // The refusal text for the blocked field appears in a rich-text log, not in a plain label.
        s.RunUntil(() => LogText(s).Contains("March destination is in the outer sea."), "the blocked target's refusal");

        ClickNode(s, camp.Id);
        s.PressButton("Prepare Attack");
        s.PressButton("Send All / Fill Max");
        s.PressButton("Dispatch March");
        s.RunUntil(() => s.ShowsText("You don't have enough Stamina for this action."), "the stamina refusal");

        // Neither refused march reached the server's list, and the 100 spearmen are still in the
        // city.
        Assert.Empty(player.Read(p => p.State.ActiveMarches));
        Assert.Equal(100, player.Read(p => p.State.SpearmenCount));
        s.AssertNoCallbackErrors();
    }

    /// <summary>No client control reaches these: the client refuses fewer than 20 troops itself, and the admin console is another area's.</summary>
    [Fact]
    public void A_march_with_no_troops_is_refused_and_complete_marches_brings_a_march_home_at_once()
    {
        using var s = new ClientSession();
        var field = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.ResourceNode);
        // A thousand units, so one march cannot empty the field, and the remainder can be checked.
        field.CurrentResources = 1000;
        var player = s.Store.GetOrCreate("ned", "pw1");
        // The admin console's "complete marches" ends the march at once.
        player.Update(p => { WorldRoutes.AddTroops(p.State, TroopType.Knights, 40); p.State.Player.Role = "Admin"; });
        // Requests go straight to the server with the player's own bearer token, bypassing the
        // client.
        using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri(s.ServerUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", s.Store.IssueToken(player));
        // Runs each post on the thread pool, because the test thread's synchronization context
        // only runs continuations during frames.
        System.Net.Http.HttpResponseMessage Post(string path, object body) =>
            ClientSession.OffLoop(() => System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, path, body));

        // A march with zero units must get 400 Bad Request from the server, with the reason in the
        // body.
        var empty = Post("/api/world/march", new LaunchMarchRequest { TargetNodeId = field.Id, MarchType = MarchType.Gather, UnitCount = 0 });
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("at least one troop", ClientSession.OffLoop(() => empty.Content.ReadAsStringAsync()));

        Assert.True(Post("/api/world/march", new LaunchMarchRequest { TargetNodeId = field.Id, MarchType = MarchType.Gather, UnitCount = 50 }).IsSuccessStatusCode);
        // No knights are left in the city, so the 50-unit march took every knight the player had.
        Assert.Equal(0, player.Read(p => p.State.KnightsCount));
        // The admin role set above permits this route, which ends the player's marches at once.
        Assert.True(Post("/api/game/admin/complete-marches", new { }).IsSuccessStatusCode);

        Assert.Empty(player.Read(p => p.State.ActiveMarches));
        // All 50 knights are back home.
        Assert.Equal(50, player.Read(p => p.State.KnightsCount));
        Assert.True(player.Read(p => p.State.Resources.Food + p.State.Resources.Wood + p.State.Resources.Stone + p.State.Resources.Iron + p.State.Resources.Diamonds) >= 500);
        // The field lost exactly 500, and the player's resources together grew by at least that
        // amount.
        Assert.Equal(500, field.CurrentResources);
    }

    /// <summary>The client reuses an attack's request id on a retry; the battle it seeds is the same one.</summary>
    [Fact]
    public void A_camp_attack_fights_the_same_battle_for_the_same_request_id()
    {
        // One request id is shared by both fights. Each fight runs in a new session with its own
        // server.
        var requestId = Guid.NewGuid();
        (int Lost, int Defeated) Fight()
        {
            using var s = new ClientSession();
            var camp = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.MonsterCamp && n.Level == 3);
            var player = s.Store.GetOrCreate("oz", "pw1");
            // 60 spearmen for the attack, plus the admin role so the route can complete the march
            // at once.
            player.Update(p => { WorldRoutes.AddTroops(p.State, TroopType.Spearmen, 60); p.State.Player.Role = "Admin"; });
            using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri(s.ServerUrl) };
            http.DefaultRequestHeaders.Authorization = new("Bearer", s.Store.IssueToken(player));
            // The request carries the shared id, the camp, and the 60 spearmen sent.
            var attack = new Kingdom.Shared.Camps.AttackCampRequest(requestId, camp.Id, new() { [TroopType.Spearmen] = 60 }, new());
            Assert.True(ClientSession.OffLoop(() => System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, $"/api/camps/{camp.Id}/attack", attack)).IsSuccessStatusCode);
            Assert.True(ClientSession.OffLoop(() => System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, "/api/game/admin/complete-marches", new { })).IsSuccessStatusCode);
            // No client runs in this session, so the test polls the server's store for the report
            // for up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => player.Read(p => p.BattleReports.Count) == 1, TimeSpan.FromSeconds(5)));
            var report = player.Read(p => p.BattleReports[0].Report);
            return (report.PlayerTroopsLost, report.EnemyTroopsDefeated);
        }

        var first = Fight();
        // The first fight must cost troops, so equal results below cannot come simply from two
        // lossless battles.
        Assert.True(first.Lost > 0);
        // The second session fights with the same request id and must lose and defeat the same
        // numbers.
        Assert.Equal(first, Fight());
    }

    [Fact]
    public void An_alliances_emblem_is_asked_for_by_its_hash_and_shown_on_its_banner_and_its_members_city_flag()
    {
        // A thread-safe bag, because the middleware records requests on server threads.
        var asked = new System.Collections.Concurrent.ConcurrentBag<string>();
        using var s = new ClientSession(app => app.Use(async (ctx, next) =>
        {
            // The client asks for emblems as a comma-separated list in the hashes query parameter.
            if (ctx.Request.Path == "/api/alliance/emblems") asked.Add(ctx.Request.Query["hashes"].ToString());
            await next();
        }));
        var xia = s.Store.GetOrCreate("xia", "pw1");
        var alliance = s.Store.CreateAlliance(xia, "Jade Court", "JADE");
        // A random primary colour gives this run's emblem a hash that the static emblem cache is
        // unlikely to hold from an earlier test.
        string emblem = $"{{\"Shape\":\"round\",\"PrimaryColor\":\"#{Random.Shared.Next(0x1000000):x6}\",\"SymbolId\":\"crown\"}}";
        alliance.Update(a => a.EmblemJson = emblem);
        string hash = Kingdom.Shared.Territory.ZoneRules.ComputeEmblemHash(emblem);
        var banner = AllianceMapTests.Claim(s, alliance, xia);
        s.StartClient();
        // yan is not in the alliance; he sees its banner and xia's city flag as another player
        // would.
        s.LogInToGame("yan");

        OpenWorldMap(s);

        // The requested hash list is split, because the client may ask for several emblems in one
        // request.
        s.RunUntil(() => asked.Any(h => h.Split(',').Contains(hash)), "the emblem asked for by its hash");
        // GetOrRender returns null until the emblem's JSON is cached; the wait below retries until
        // it returns a texture.
        var texture = Kingdom.Client.UI.EmblemTextureCache.GetOrRender(hash, null, 128);
        s.RunUntil(() => (texture ??= Kingdom.Client.UI.EmblemTextureCache.GetOrRender(hash, null, 128)) != null, "the emblem's JSON in the cache");
        // A banner drawn before its emblem's JSON came keeps its plain sprite until the map is drawn again.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/SwitchViewButton"));
        // Switching away and back redraws the map, so the banner is drawn again with the cached
        // emblem.
        OpenWorldMap(s);
        s.RunUntil(() => NodeButtons(s).Any(b => b.NodeData.Id == banner.NodeId && b.GetNode<TextureRect>("NodeSprite").Texture == texture), "the emblem on the banner");
        // Exactly one node button belongs to xia, her city; its flag must carry the alliance's
        // hash and tag.
        var flag = NodeButtons(s).Single(b => b.NodeData.OwnerPlayerId == xia.Id).GetNode<FlagView>("AllianceFlag");
        Assert.True(flag.Visible);
        Assert.Equal(hash, flag.EmblemHash);
        Assert.Equal("JADE", flag.AllianceTag);
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// Twenty of pia's knights gathering a rich field, reached at once: a full load there takes
    /// the stand-in's three minutes, longer than a test runs.
    /// </summary>
    private static (WorldNodeDto Field, Player Farmer) FarmersOnARichField(ClientSession s)
    {
        var field = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.ResourceNode);
        // Ten thousand units keeps the field far from empty for the length of any test.
        field.MaxResources = field.CurrentResources = 10_000;
        var farmer = s.Store.GetOrCreate("pia", "pw1");
        // Adds the difference needed to leave pia with exactly 20 knights, whatever she had
        // before.
        farmer.Update(p => WorldRoutes.AddTroops(p.State, TroopType.Knights, 20 - p.State.KnightsCount));
        using var http = new System.Net.Http.HttpClient { BaseAddress = new Uri(s.ServerUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", s.Store.IssueToken(farmer));
        var gather = new LaunchMarchRequest { TargetNodeId = field.Id, MarchType = MarchType.Gather, UnitCount = 20 };
        Assert.True(ClientSession.OffLoop(() => System.Net.Http.Json.HttpClientJsonExtensions.PostAsJsonAsync(http, "/api/world/march", gather)).IsSuccessStatusCode);
        // The march arrives at once on the server's clock, and Settle then makes it gather before
        // the helper returns.
        farmer.Update(p => p.State.ActiveMarches[0].ArrivesUtc = DateTime.UtcNow);
        farmer.Settle();
        return (field, farmer);
    }

    /// <summary>
    /// Joins the parsed text of every RichTextLabel, shown or not, into one string to search.
    /// </summary>
    private static string LogText(ClientSession s) => string.Join("\n", s.All<RichTextLabel>().Select(l => l.GetParsedText()));

    /// <summary>
    /// Puts the player's city beside <paramref name="node"/> (a second's march away) with these
    /// troops, logs in, waits for the server's troops in the client and opens the world map.
    /// </summary>
    internal static void PlayNear(ClientSession s, Player player, WorldNodeDto node, int knights = 0, int spearmen = 0)
    {
        player.Update(p =>
        {
            // Knights are set to exactly the given count, while spearmen are added on top of any
            // the player has. The wait below therefore holds only for a player with no spearmen to
            // start with.
            WorldRoutes.AddTroops(p.State, TroopType.Knights, knights - p.State.KnightsCount);
            WorldRoutes.AddTroops(p.State, TroopType.Spearmen, spearmen);
            (p.State.City.WorldX, p.State.City.WorldY) = (node.WorldX + 120, node.WorldY);
            (p.CityNode.WorldX, p.CityNode.WorldY) = (node.WorldX + 120, node.WorldY);
        });
        // The city is moved before the client starts, so the client reads the new position at
        // login.
        s.StartClient();
        s.LogInToGame(player.Username);
        // Waits until the client's available troops equal the given counts, so that "Send All"
        // sends exactly these troops.
        s.RunUntil(() => s.Main.GetAvailableTroopCount(TroopType.Knights) == knights && s.Main.GetAvailableTroopCount(TroopType.Spearmen) == spearmen,
            "the server's troops in the client");
        OpenWorldMap(s);
    }

    /// <summary>Sends all the city's troops from the open planner.</summary>
    internal static void Attack(ClientSession s)
    {
        // The order matters: the planner must be open before the fill button appears, and the
        // troops must be filled before the march is dispatched.
        s.PressButton("Prepare Attack");
        s.PressButton("Send All / Fill Max");
        s.PressButton("Dispatch March");
    }

    /// <summary>
    /// Parses the food tooltip, for example "Food: 1,220" becomes 1220. It returns -1 when parsing
    /// fails, so waits that use it keep running.
    /// </summary>
    private static double FoodShown(ClientSession s) =>
        double.TryParse(s.FoodLabel.TooltipText.Replace("Food: ", "").Replace(",", ""), out var food) ? food : -1;

    private static void OpenWorldMap(ClientSession s)
    {
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/SwitchViewButton"));
        // Waits until at least one button shows a node the server holds as a standing wild node.
        s.RunUntil(() => NodeButtons(s).Any(b => s.Store.StandingWildNodes().Any(n => n.Id == b.NodeData.Id)), "the server's nodes on the map");
    }

    /// <summary>
    /// Skips buttons with no node data and buttons queued for deletion, which still stay in the
    /// tree until the frame ends.
    /// </summary>
    internal static List<WorldNodeButton> NodeButtons(ClientSession s) =>
        s.All<WorldNodeButton>().Where(b => b.NodeData != null && !b.IsQueuedForDeletion()).ToList();

    internal static void ClickNode(ClientSession s, int nodeId)
    {
        WorldNodeButton? button = null;
        // Runs frames until the node's button exists. A click right after a redraw could otherwise
        // find nothing.
        s.RunUntil(() => (button = NodeButtons(s).FirstOrDefault(b => b.NodeData.Id == nodeId)) != null, $"node {nodeId} on the map");
        // Presses the button's HitArea child; the node button itself is not the control that
        // reacts to the press.
        ClientSession.Press(button!.GetNode<Button>("HitArea"));
    }
}
