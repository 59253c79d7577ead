/*
 * Walks the client's general screens through the real client: the ☰ Kingdom menu, the admin
 * console and its server routes, realm chat, feedback, the quest and Hunter boards, the tutorial,
 * settings, the map legend, the event log and Esc. Players are usually seeded with
 * ReturningPlayer, so the tutorial's offer does not get in the way. Screens are opened with
 * OpenFromMenu, and each test waits with RunUntil on both the screen and the stored player read
 * through Read. GameSettings is static, so the settings tests reset it in finally and keep its
 * values from carrying into later tests.
 */
using Godot;
using Kingdom.Client.Content;
using Kingdom.GameServer;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Territory;
using Kingdom.Shared.Tutorial;
using BattleReportDto = Kingdom.Shared.Camps.BattleReportDto;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>
/// The ☰ Kingdom menu, the admin console, realm chat, feedback, quests, the tutorial, settings,
/// the map legend, the event log and Esc, through the real client.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class PlayTests
{
    [Fact]
    public void The_kingdom_menu_opens_what_each_entry_names()
    {
        using var s = new ClientSession();
        s.StartClient();
        // The store is changed after StartClient but before the login reads the player.
        ReturningPlayer(s, "menu1");
        s.LogInToGame("menu1");

        s.PressButton("☰");
        s.RunUntil(() => s.FindButton("📜 Quests") != null, "the Kingdom Menu");
        Assert.NotNull(s.FindButton("🧱 Wall Builder"));
        // In the city view the menu offers the Wall Builder and not Enter City, and a player
        // without the Admin role sees no Admin entry.
        Assert.Null(s.FindButton("🏰 Enter City"));
        Assert.Null(s.FindButton("⚡ Admin"));

        s.PressButton("About");
        s.RunUntil(() => s.All<AboutModalPanel>().Any(p => p.IsVisibleInTree()), "the About window");
        // Opening About closes the menu, so its Quests entry is gone.
        Assert.Null(s.FindButton("📜 Quests"));

        // OpenFromMenu opens ☰ again for each entry, because picking an entry closes the menu.
        OpenFromMenu(s, "Map Legend");
        s.RunUntil(() => s.ShowsText("ALLIANCE RELATION LEGEND"), "the map legend");

        OpenFromMenu(s, "📜 Quests");
        s.RunUntil(() => s.All<QuestBoardPanel>().Any(p => p.IsVisibleInTree()), "the quest board");

        OpenFromMenu(s, "💬 Feedback");
        s.RunUntil(() => s.All<FeedbackPanel>().Any(p => p.IsVisibleInTree()), "the feedback panel");

        OpenFromMenu(s, "📖 Game Guide");
        s.RunUntil(() => s.Main.GetNode<Panel>("CanvasLayer/GameGuidePanel").IsVisibleInTree(), "the game guide");

        OpenFromMenu(s, "🧱 Wall Builder");
        s.RunUntil(() => s.ShowsText("🏰 WALL BUILDER"), "the wall builder");
        // One Escape closes the Wall Builder.
        PressEscape(s);
        Assert.False(s.ShowsText("🏰 WALL BUILDER"));

        // On the world map the menu offers Enter City instead of the Wall Builder.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/SwitchViewButton"));
        s.RunUntil(() => s.Main.IsWorldMapView, "the world map");
        s.PressButton("☰");
        Assert.Null(s.FindButton("🧱 Wall Builder"));
        s.PressButton("🏰 Enter City");
        // Enter City takes the client back to the city.
        s.RunUntil(() => !s.Main.IsWorldMapView, "the city again");

        OpenFromMenu(s, "🚪 Log Off");
        s.RunUntil(() => s.LoginPanel.Visible, "the login panel");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_admin_console_changes_the_city_through_the_servers_admin_routes()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("admin1", "pw1");
        // The Admin role on the stored player enables the console. Food starts at 0, so the +1M
        // step shows exactly 1,000,000.
        player.Update(p => { p.State.Player.Role = "Admin"; p.State.Resources.Food = 0; });
        s.StartClient();
        ReturningPlayer(s, "admin1");
        s.LogInToGame("admin1");
        OpenFromMenu(s, "⚡ Admin");

        s.PressButton("⚡ Instant Upgrade (+1 Lv)");
        // With no building selected, the console only asks for one.
        s.RunUntil(() => s.ShowsText("Please select a building first!"), "the console's ask for a building");

        // A building is picked on the map with the console open, as its label asks.
        BuildingSlot? castle = null;
        s.RunUntil(() => (castle = s.All<BuildingSlot>().FirstOrDefault(slot => slot.BuildingData?.Type == BuildingType.Castle)) != null, "the castle");
        ClientSession.Press(castle!);
        s.RunUntil(() => s.ShowsText("Selected: Castle (Level 1)"), "the castle selected in the console");
        s.PressButton("⚡ Instant Upgrade (+1 Lv)");
        // Both the message and the slot's own BuildingData are checked, so the city view took the
        // new level as well as the server.
        s.RunUntil(() => s.ShowsText("Castle upgraded to Level 2.") && castle.BuildingData.Level == 2, "the castle at level 2");
        s.PressButton("Set Lv 10");
        s.RunUntil(() => s.ShowsText("Castle set to Level 10.") && CastleLevel(player) == 10, "the castle at level 10");
        s.PressButton("🏰 Max All");
        // Max All raises every building, and the castle reaching GameConstants.MaxLevel is the one
        // checked.
        s.RunUntil(() => CastleLevel(player) == GameConstants.MaxLevel, "every building at the top level");
        s.PressButton("⚠️ Reset City");
        // The reset is checked in both the store and the slot, back at level 1.
        s.RunUntil(() => CastleLevel(player) == 1 && castle.BuildingData.Level == 1, "the city reset to level 1");

        s.PressButton("💰 +1M All Resources");
        s.RunUntil(() => s.FoodLabel.TooltipText == "Food: 1,000,000", "a million food on screen");
        s.PressButton("⚔️ +10K Troops");
        // The 10,000 goes to each of the 5 troop types, so Mages is checked at exactly 10,000.
        s.RunUntil(() => s.ShowsText("+10,000 added to all 5 troop types!") && player.Read(p => p.State.MagesCount) == 10000, "the troops");
        // Five types at 10,000 each make 50,000 on top of the starter knights.
        Assert.Equal(GameConstants.StarterKnightCount + 50000, player.Read(p => p.State.AvailableTroops));
        s.PressButton("🛡️ Max Defenses");
        s.RunUntil(() => s.ShowsText("Defenses maxed"), "the defenses maxed");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_admin_named_at_the_servers_start_sets_a_building_level_from_the_console_and_a_player_not_named_is_refused()
    {
        // Boss1 is named admin at the server's start and has no Role set in the store.
        using var s = new ClientSession(admins: "boss1");
        ReturningPlayer(s, "boss1");
        ReturningPlayer(s, "pleb1");
        s.StartClient();
        s.LogInToGame("boss1");
        OpenFromMenu(s, "⚡ Admin");
        BuildingSlot? castle = null;
        s.RunUntil(() => (castle = s.All<BuildingSlot>().FirstOrDefault(slot => slot.BuildingData?.Type == BuildingType.Castle)) != null, "the castle");
        ClientSession.Press(castle!);
        s.PressButton("Set Lv 10");
        s.RunUntil(() => s.ShowsText("Castle set to Level 10.") && CastleLevel(s.Store.Find("boss1")!) == 10, "the castle at level 10");

        s.LogOff();
        s.RunUntil(() => s.LoginPanel.Visible, "the login panel");
        s.LogInToGame("pleb1");
        s.PressButton("☰");
        // The entry the admin's session showed goes once the new player's state is read.
        s.RunUntil(() => s.FindButton("📜 Quests") != null && s.FindButton("⚡ Admin") == null, "the Kingdom Menu without the admin entry");
        // The client call is made directly, past the hidden entry, so the server's own refusal is
        // what gets checked.
        var refused = ClientSession.OffLoop(() => NetworkClient.Instance.AdminSetBuildingLevelAsync(1, BuildingType.Castle, 10));
        Assert.Equal("Forbidden: Account lacks Admin privileges.", refused.Message);
        // Pleb1's castle stays at level 1 after the refusal.
        Assert.Equal(1, CastleLevel(s.Store.Find("pleb1")!));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_admin_consoles_instant_toggles_finish_an_upgrade_and_a_training_at_once_and_it_completes_the_marches()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("admin2", "pw1");
        // The attack march is an hour away, so only Complete Marches can bring it home during the
        // test.
        var march = MarchHome(MarchType.Attack);
        march.ArrivesUtc = DateTime.UtcNow.AddHours(1);
        // All the march's units are knights, so they later add to the knight count.
        march.TroopBreakdown = new() { [TroopType.Knights] = march.UnitCount };
        player.Update(p =>
        {
            p.State.Player.Role = "Admin";
            p.State.Buildings.Add(new BuildingDto { Id = 3, Type = BuildingType.Barracks, Level = 1, PosX = 1000f, PosY = 400f });
            p.State.ActiveMarches.Add(march);
        });
        s.StartClient();
        ReturningPlayer(s, "admin2");
        s.LogInToGame("admin2");
        OpenFromMenu(s, "⚡ Admin");
        // Setting ButtonPressed in code emits Godot's toggled signal, so the console takes up both
        // toggles.
        s.All<CheckBox>().Single(c => c.Text.StartsWith("⚡ Instant Leveling")).ButtonPressed = true;
        s.All<CheckBox>().Single(c => c.Text.StartsWith("⚔️ Instant Troop Training")).ButtonPressed = true;
        s.PressButton("⏩ Complete Marches");
        // The march counts as done only when the console reports it and the stored list is empty.
        s.RunUntil(() => s.ShowsText("1 march(es) completed.") && player.Read(p => p.State.ActiveMarches.Count) == 0, "the march home");
        s.PressButton("✖ Close");

        // Building 1 is the castle and building 3 is the barracks added above.
        ClickBuilding(s, 1);
        s.PressButton("⚡ Instant Level-Up (Lv. 2)");
        s.RunUntil(() => CastleLevel(player) == 2 && s.All<BuildingSlot>().Single(b => b.BuildingId == 1).BuildingData.Level == 2, "the castle at level 2 at once");
        // Instant leveling leaves no upgrade running.
        Assert.False(player.Read(p => p.State.Buildings[0].IsUpgrading));

        // The instant train button offers the training capacity of a level-1 barracks.
        int capacity = GameConstants.GetTrainingCapacity(1);
        ClickBuilding(s, 3);
        s.PressButton($"⚡ Instant Train ({capacity} Knights)");
        // The total is the starter knights, plus the march's 10 brought home, plus the trained
        // batch.
        int knights = GameConstants.StarterKnightCount + march.UnitCount + capacity;
        s.RunUntil(() => s.Main.GetNode<Label>("CanvasLayer/HUD/TroopsLabel").TooltipText.Contains($"Knights: {knights}"), "the trained knights at once");
        Assert.Equal(knights, player.Read(p => p.State.AvailableTroops));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Realm_chat_shows_the_history_sends_to_the_realm_and_pans_to_a_shared_coordinate()
    {
        using var s = new ClientSession();
        var other = s.Store.GetOrCreate("chat2", "pw1");
        // Chat2's message is posted before the client starts, so it arrives as history.
        ClientSession.OffLoop(() => s.Store.PostChatAsync(other, new ChatMessageDto { Message = "hail from chat2" }, s.Hub));
        s.StartClient();
        ReturningPlayer(s, "chat1");
        s.LogInToGame("chat1");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/ChatToggleButton"));
        s.PressButton("💬 Realm Chat");
        s.RunUntil(() => s.ShowsText("chat2: hail from chat2"), "the realm's history");

        // An empty line is not sent.
        var input = s.Main.GetNode<LineEdit>("CanvasLayer/ChatPanel/VBox/HBox/ChatInput");
        // A whitespace-only submit sends nothing, as the store's two messages show below.
        ClientSession.Type(input, "   ");
        input.EmitSignal(LineEdit.SignalName.TextSubmitted, "   ");
        // A `[coord:x,y]` tag shows as 📍(x,y) but stays raw in the store.
        ClientSession.Type(input, "rally at [coord:120,340]");
        input.EmitSignal(LineEdit.SignalName.TextSubmitted, input.Text);
        s.RunUntil(() => s.ShowsText("chat1: rally at 📍(120,340)"), "the pushed message");
        Assert.Equal(new[] { "hail from chat2", "rally at [coord:120,340]" }, s.Store.WorldChat.Select(m => m.Message));

        // The message's own line label carries the coordinate link, not ChatBox.
        var line = s.All<RichTextLabel>().Single(l => l.GetParsedText().Contains("rally at") && l.Name != "ChatBox");
        // The meta click with the link's meta switches the client to the world map.
        line.EmitSignal(RichTextLabel.SignalName.MetaClicked, "coord:120,340");
        s.RunUntil(() => s.Main.IsWorldMapView, "the world map on the shared coordinate");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Feedback_sends_a_bug_report_and_thanks_the_player()
    {
        using var s = new ClientSession();
        s.StartClient();
        ReturningPlayer(s, "feedback1");
        s.LogInToGame("feedback1");
        OpenFromMenu(s, "💬 Feedback");
        var panel = s.All<FeedbackPanel>().Single();
        var text = s.All<TextEdit>(panel).Single();
        var send = s.All<Button>(panel).Single(b => b.Text == "Send");

        // Too short: the client keeps Send off and sends nothing.
        TypeInto(text, " bug ");
        Assert.True(send.Disabled);

        // Choosing the Bug category and typing a long enough message enable Send.
        s.FindButton("🐞 Bug", panel)!.ButtonPressed = true;
        TypeInto(text, "The map flickers at night");
        Assert.False(send.Disabled);
        ClientSession.Press(send);
        // The toast hides itself after a moment; its text stays in the label and the event log.
        s.RunUntil(() => !panel.Visible && s.All<Label>().Any(l => l.Text == "Thanks! We got it 💌"), "the thanks toast");
        var sent = Assert.Single(s.Store.Feedback);
        // The view `city` records where the feedback was sent from.
        Assert.Equal(("bug", "The map flickers at night", "city"), (sent.Report.Category, sent.Report.Message, sent.Report.View));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_quest_board_reads_progress_from_camp_victories_pays_a_claim_once_ranks_the_hunters_and_locates_the_target()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("quest1", "pw1");
        // The first monster camp becomes a Wildland Lair, which gives Locate a target.
        s.Store.WildNodes.First(n => n.NodeType == WorldNodeType.MonsterCamp).CampTypeId = "wildland_lair";
        player.Update(p =>
        {
            p.BattleReports.Add(new StoredBattleReport
            {
                Report = new BattleReportDto(Guid.NewGuid(), "Wildland Lair", BattleOutcome.Victory, new(), new(), new(), "", DateTime.UtcNow, CampTypeId: "wildland_lair"),
            });
            // A camp cleared a week ago: last week's only hunter.
            p.BattleReports.Add(new StoredBattleReport
            {
                Report = new BattleReportDto(Guid.NewGuid(), "Camp", BattleOutcome.Victory, new(), new(), new(), "", DateTime.UtcNow.AddDays(-7)),
            });
        });
        s.StartClient();
        ReturningPlayer(s, "quest1");
        s.LogInToGame("quest1");

        OpenFromMenu(s, "📜 Quests");
        // The 1/5 comes from today's single lair victory alone, because the week-old report does
        // not count.
        s.RunUntil(() => s.ShowsText("Chapter 1: First Hunt") && s.FindButton("⏳ 1/5") != null, "the board with the day's progress");
        Assert.NotNull(s.FindButton("🔒 Locked"));
        var before = player.Read(p => (p.State.Resources.Food, p.State.Resources.Wood));
        s.PressButton("🎁 Claim");
        s.RunUntil(() => s.ShowsText("Claimed Chapter 1: First Hunt!") && s.FindButton("✅ Claimed") != null, "the claimed chapter");
        Assert.Null(s.FindButton("🔒 Locked"));
        Assert.Null(s.FindButton("🎁 Claim"));
        // The claim pays 5000 wood and 5000 food. Wood is compared exactly, and food within a
        // tolerance of 1.0.
        Assert.Equal(before.Wood + 5000, player.Read(p => p.State.Resources.Wood));
        Assert.Equal(before.Food + 5000, player.Read(p => p.State.Resources.Food), 1.0);

        s.PressButton("🏆 Hunters");
        // The week-old victory ranks quest1 first for last week with one clear.
        s.RunUntil(() => s.ShowsText("quest1 (You)") && s.ShowsText("Finished Rank #1 (1 clears)"), "the Hunter board");
        // This Claim is the Hunter board's reward for last week.
        s.PressButton("🎁 Claim");
        s.RunUntil(() => s.ShowsText("Hunter reward claimed!") && s.FindButton("✅ Claimed") != null, "last week's Hunter reward claimed");

        s.PressButton("📜 Quests");
        s.PressButton("📍 Locate");
        s.RunUntil(() => s.Main.IsWorldMapView && !s.All<QuestBoardPanel>().Single().Visible, "the world map on the quest's camp");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_gathering_quest_counts_the_gathering_marches_that_came_home_and_pays_its_claim()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("gatherq1", "pw1");
        player.Update(p =>
        {
            // Two gathering marches and one attack march come home, and only the gathering ones
            // count, giving 2/3.
            p.State.ActiveMarches.Add(MarchHome(MarchType.Gather));
            p.State.ActiveMarches.Add(MarchHome(MarchType.Gather));
            p.State.ActiveMarches.Add(MarchHome(MarchType.Attack));
        });
        s.StartClient();
        ReturningPlayer(s, "gatherq1");
        s.LogInToGame("gatherq1");

        OpenFromMenu(s, "📜 Quests");
        s.RunUntil(() => s.ShowsText("Gatherer's Round") && s.FindButton("⏳ 2/3") != null, "two gathering marches of three");
        Assert.Null(s.FindButton("🎁 Claim"));

        player.Update(p => p.State.ActiveMarches.Add(MarchHome(MarchType.Gather)));
        // The 🔄 refresh brings in the third gathering march, so the quest can be claimed.
        s.PressButton("🔄");
        var before = player.Read(p => p.State.Resources.Wood);
        s.PressButton("🎁 Claim");
        s.RunUntil(() => s.ShowsText("Claimed Gatherer's Round!") && s.FindButton("✅ Claimed") != null, "the claimed gathering quest");
        // The paid wood is checked to fall between 3000 and 3100.
        Assert.InRange(player.Read(p => p.State.Resources.Wood) - before, 3000, 3100);
        s.AssertNoCallbackErrors();
    }

    /// <summary>A march on its way home that reached the city a moment ago, as the world settles it next.</summary>
    private static MarchDto MarchHome(MarchType type) => new()
    {
        Id = Random.Shared.Next(1_000_000, int.MaxValue),
        MarchType = type,
        State = MarchState.ReturningHome,
        UnitCount = 10,
        TotalDurationSeconds = 10,
        ArrivesUtc = DateTime.UtcNow.AddSeconds(-1),
    };

    [Fact]
    public void A_new_player_is_offered_the_tutorial_whose_steps_advance_skip_and_restart()
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("tutor1");
        // The profile reads the stored tutorial state and step fresh on each call.
        var profile = () => s.Store.Find("tutor1")!.Read(p => (p.State.Player.TutorialState, p.State.Player.TutorialStep));

        s.PressButton("Start tutorial");
        s.RunUntil(() => s.ShowsText("Welcome, my Lord!"), "the first step");
        s.PressButton("Next");
        s.RunUntil(() => s.ShowsText("Your resources"), "the resources step");
        s.PressButton("Next");
        s.RunUntil(() => s.ShowsText("Upgrade your Castle"), "the castle step");

        // The step's own action moves it on: the castle's upgrade.
        BuildingSlot? castle = null;
        s.RunUntil(() => (castle = s.All<BuildingSlot>().FirstOrDefault(slot => slot.BuildingData?.Type == BuildingType.Castle)) != null, "the castle");
        ClientSession.Press(castle!);
        // Confirming the castle's upgrade is the step's own action, and it moves the tutorial to
        // the farm.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/UpgradePanel/VBox/ConfirmUpgradeButton"));
        s.RunUntil(() => s.ShowsText("Upgrade your Farm"), "the farm step");
        Assert.Equal((TutorialState.InProgress, TutorialSteps.StepUpgradeFarmId), profile());

        // The castle's timer ends on the server's clock; the new city's farm then upgrades.
        var player = s.Store.Find("tutor1")!;
        // The settle time moves back by the castle's UpgradeSecondsLeft, so the server's clock
        // sees the timer as run out.
        player.Update(p => p.CitySettledAt = p.CitySettledAt!.Value.AddSeconds(-p.State.Buildings[0].UpgradeSecondsLeft));
        // The state push is retried until the client's socket receives it.
        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.PushStateAsync(player)) > 0, "the client's WebSocket");
        s.RunUntil(() => castle.BuildingData.Level == 2, "the castle at level 2");
        // Only the visible farm slot is pressed.
        ClientSession.Press(s.All<BuildingSlot>().Single(slot => slot.BuildingData?.Type == BuildingType.Farm && slot.Visible));
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/UpgradePanel/VBox/ConfirmUpgradeButton"));
        s.RunUntil(() => s.ShowsText("March on a nearby camp"), "the camp step");
        Assert.Equal((TutorialState.InProgress, TutorialSteps.StepAttackCampId), profile());

        s.PressButton("Skip tutorial");
        // Skipping asks for confirmation first.
        s.PressButton("Yes");
        s.RunUntil(() => profile().TutorialState == TutorialState.Skipped && !s.ShowsText("March on a nearby camp"), "the tutorial skipped");

        // Restart puts the tutorial back at the welcome step, in progress.
        OpenFromMenu(s, "🎓 Restart Tutorial");
        s.RunUntil(() => s.ShowsText("Welcome, my Lord!"), "the tutorial from its start");
        Assert.Equal((TutorialState.InProgress, TutorialSteps.StepWelcomeId), profile());
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Settings_are_saved_applied_at_once_and_read_back_on_the_next_start()
    {
        using var s = new ClientSession();
        // The finally resets the static settings even when an assertion fails.
        try
        {
            s.StartClient();
            ReturningPlayer(s, "settings1");
            s.LogInToGame("settings1");
            s.PressButton("☰");
            MenuCheck(s, "🎨 Colorblind Palette").ButtonPressed = true;
            MenuCheck(s, "✨ Reduce Effects").ButtonPressed = true;

            var saved = new ConfigFile();
            // Both choices are on disk, and Reduce Effects is stored as AnimationFlare false.
            Assert.Equal(Error.Ok, saved.Load("user://settings.cfg"));
            Assert.True((bool)saved.GetValue("Graphics", "ColorblindPalette", false));
            Assert.False((bool)saved.GetValue("Graphics", "AnimationFlare", true));
            // Applied at once: the legend's own toggles follow.
            Assert.True(s.All<CheckBox>().Single(c => c.Text == "✨ Reduce Effects (Static Flags)").ButtonPressed);

            // The in-memory statics are cleared, so the next start has to read the choices back
            // from the file.
            ResetSettings();
            s.StartClient();
            Assert.True(MenuCheck(s, "🎨 Colorblind Palette").ButtonPressed);
            Assert.True(MenuCheck(s, "✨ Reduce Effects").ButtonPressed);
            s.AssertNoCallbackErrors();
        }
        finally
        {
            ResetSettings();
        }
    }

    [Fact]
    public void The_map_legend_shows_the_relation_colours_and_its_toggle_switches_the_palette()
    {
        using var s = new ClientSession();
        try
        {
            s.StartClient();
            ReturningPlayer(s, "legend1");
            s.LogInToGame("legend1");
            ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/SwitchViewButton"));
            s.PressButton("🗺️ Legend");
            s.RunUntil(() => s.ShowsText("ALLIANCE RELATION LEGEND"), "the legend");
            var legend = s.Main.GetNode<Control>("CanvasLayer/MapLegendPanel");
            // The swatches, read in row order, must match the normal palette's entries.
            Assert.Equal(RelationColors.GetAllLegendEntries(false).Select(e => Color.FromHtml(e.PrimaryHex)), Swatches(s, legend));

            s.All<CheckBox>(legend).Single(c => c.Text == "🎨 Colorblind Palette").ButtonPressed = true;
            s.RunUntil(() => Swatches(s, legend).SequenceEqual(RelationColors.GetAllLegendEntries(true).Select(e => Color.FromHtml(e.PrimaryHex))), "the colorblind palette");
            // The legend's checkbox changes the static setting, not only its own view.
            Assert.True(GameSettings.ColorblindPalette);
            Assert.True(s.ShowsText("At War  · pulsing border", legend));
            s.All<CheckBox>(legend).Single(c => c.Text == "✨ Reduce Effects (Static Flags)").ButtonPressed = true;
            // Reduce Effects drops the note about the pulsing border and keeps the At War row.
            s.RunUntil(() => !s.ShowsText("pulsing border", legend) && s.ShowsText("At War", legend), "the still borders");

            s.PressButton("✕ Close", legend);
            Assert.False(legend.Visible);
            s.AssertNoCallbackErrors();
        }
        finally
        {
            ResetSettings();
        }
    }

    [Fact]
    public void The_event_log_tab_shows_the_clients_log_lines_and_action_results()
    {
        using var s = new ClientSession();
        s.StartClient();
        ReturningPlayer(s, "log1");
        s.LogInToGame("log1");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/ChatToggleButton"));
        s.PressButton("📜 Event Log");
        s.RunUntil(() => s.ShowsText("Logged in as log1. Realm connected."), "the login line");

        BuildingSlot? castle = null;
        s.RunUntil(() => (castle = s.All<BuildingSlot>().FirstOrDefault(slot => slot.BuildingData?.Type == BuildingType.Castle)) != null, "the castle");
        ClientSession.Press(castle!);
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/UpgradePanel/VBox/ConfirmUpgradeButton"));
        s.RunUntil(() => s.ShowsText("Castle is upgrading to Level 2."), "the upgrade's line");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Escape_closes_one_overlay_at_a_time_in_order_and_cancels_move_mode()
    {
        using var s = new ClientSession();
        s.StartClient();
        ReturningPlayer(s, "esc1");
        s.LogInToGame("esc1");
        BuildingSlot? castle = null;
        s.RunUntil(() => (castle = s.All<BuildingSlot>().FirstOrDefault(slot => slot.BuildingData?.Type == BuildingType.Castle)) != null, "the castle");
        ClientSession.Press(castle!);
        var upgradePanel = s.Main.GetNode<Control>("CanvasLayer/UpgradePanel");
        Assert.True(upgradePanel.Visible);
        OpenFromMenu(s, "💬 Feedback");
        OpenFromMenu(s, "📜 Quests");
        var feedback = s.All<FeedbackPanel>().Single();
        var quests = s.All<QuestBoardPanel>().Single();

        PressEscape(s);
        Assert.Equal((false, true, true), (quests.Visible, feedback.Visible, upgradePanel.Visible));
        PressEscape(s);
        Assert.Equal((false, true), (feedback.Visible, upgradePanel.Visible));
        PressEscape(s);
        Assert.False(upgradePanel.Visible);

        ClientSession.Press(castle!);
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/UpgradePanel/VBox/MoveButton"));
        Assert.True(castle!.IsBeingMoved);
        PressEscape(s);
        Assert.False(castle.IsBeingMoved);
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// Escape reaches the client as a key event pushed through the viewport, as a real key press
    /// would.
    /// </summary>
    private static void PressEscape(ClientSession s) =>
        s.Main.GetViewport().PushInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });

    private static CheckBox MenuCheck(ClientSession s, string text) =>
        s.All<CheckBox>(s.Main.GetNode<Control>("CanvasLayer/SystemDropdownPanel")).Single(c => c.Text == text);

    /// <summary>The legend rows' swatch colours, as their panel style overrides hold them.</summary>
    private static List<Color> Swatches(ClientSession s, Control legend)
    {
        // Each Panel's private _themeOverrides dictionary is read by reflection, and its
        // `stylebox/panel` entry is taken.
        var overrides = typeof(Control).GetField("_themeOverrides", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        return s.All<Panel>(legend)
            .Select(p => ((System.Collections.IDictionary)overrides.GetValue(p)!)["stylebox/panel"])
            .OfType<StyleBoxFlat>().Where(box => box.BorderWidthLeft == 3).Select(box => box.BgColor).ToList();
    }

    private static void ResetSettings()
    {
        // These are static, so they outlive the session unless they are put back.
        GameSettings.ColorblindPalette = false;
        GameSettings.ReduceEffects = false;
    }

    private static void TypeInto(TextEdit field, string text)
    {
        field.Text = text;
        // TextChanged is emitted by hand after the text is set, so the panel's handler checks the
        // new text.
        field.EmitSignal(TextEdit.SignalName.TextChanged);
    }

    /// <summary>A player who has already answered the tutorial's offer, as a returning player has.</summary>
    private static void ReturningPlayer(ClientSession s, string user) =>
        s.Store.GetOrCreate(user, "pw1").Update(p => p.State.Player.TutorialState = TutorialState.Skipped);

    /// <summary>Clicks the city building with this server id, as a user clicks it on the map.</summary>
    private static void ClickBuilding(ClientSession s, int buildingId)
    {
        BuildingSlot? slot = null;
        // Only a visible slot is taken, so a slot in a hidden view is never clicked.
        s.RunUntil(() => (slot = s.All<BuildingSlot>().FirstOrDefault(x => x.BuildingId == buildingId && x.Visible)) != null, $"building {buildingId}");
        ClientSession.Press(slot!);
        // The click counts only once the building panel has opened.
        s.RunUntil(() => s.Main.GetNode<Control>("CanvasLayer/UpgradePanel").Visible, "the building panel");
    }

    private static int CastleLevel(Player player) =>
        player.Read(p => p.State.Buildings.Single(b => b.Type == BuildingType.Castle).Level);

    private static void OpenFromMenu(ClientSession s, string entry)
    {
        // The menu is opened each time, because choosing an entry closes it.
        s.PressButton("☰");
        s.PressButton(entry);
    }
}
