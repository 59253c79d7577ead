using Godot;
using Kingdom.Client.Content;
using Kingdom.GameServer;
using Kingdom.Shared;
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
        s.LogInToGame("menu1");

        s.PressButton("☰");
        s.RunUntil(() => s.FindButton("📜 Quests") != null, "the Kingdom Menu");
        Assert.NotNull(s.FindButton("🧱 Wall Builder"));
        Assert.Null(s.FindButton("🏰 Enter City"));
        Assert.Null(s.FindButton("⚡ Admin"));

        s.PressButton("About");
        s.RunUntil(() => s.All<AboutModalPanel>().Any(p => p.IsVisibleInTree()), "the About window");
        Assert.Null(s.FindButton("📜 Quests"));

        OpenFromMenu(s, "Map Legend");
        s.RunUntil(() => s.ShowsText("ALLIANCE RELATION LEGEND"), "the map legend");

        OpenFromMenu(s, "📜 Quests");
        s.RunUntil(() => s.All<QuestBoardPanel>().Any(p => p.IsVisibleInTree()), "the quest board");

        OpenFromMenu(s, "💬 Feedback");
        s.RunUntil(() => s.All<FeedbackPanel>().Any(p => p.IsVisibleInTree()), "the feedback panel");

        OpenFromMenu(s, "📖 Game Guide");
        s.RunUntil(() => s.Main.GetNode<Panel>("CanvasLayer/GameGuidePanel").IsVisibleInTree(), "the game guide");

        OpenFromMenu(s, "🚪 Log Off");
        s.RunUntil(() => s.LoginPanel.Visible, "the login panel");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_admin_console_changes_the_city_through_the_servers_admin_routes()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("admin1", "pw1");
        player.Update(p => p.State.Player.Role = "Admin");
        s.StartClient();
        s.LogInToGame("admin1");
        OpenFromMenu(s, "⚡ Admin");

        s.PressButton("⚡ Instant Upgrade (+1 Lv)");
        s.RunUntil(() => s.ShowsText("Please select a building first!"), "the console's ask for a building");

        // A building is picked on the map with the console closed, as its label asks.
        s.PressButton("✖ Close");
        BuildingSlot? castle = null;
        s.RunUntil(() => (castle = s.All<BuildingSlot>().FirstOrDefault(slot => slot.BuildingData?.Type == BuildingType.Castle)) != null, "the castle");
        ClientSession.Press(castle!);
        OpenFromMenu(s, "⚡ Admin");
        s.RunUntil(() => s.ShowsText("Selected: Castle (Level 1)"), "the castle selected in the console");
        s.PressButton("⚡ Instant Upgrade (+1 Lv)");
        s.RunUntil(() => s.ShowsText("Castle upgraded to Level 2.") && castle.BuildingData.Level == 2, "the castle at level 2");
        s.PressButton("Set Lv 10");
        s.RunUntil(() => s.ShowsText("Castle set to Level 10.") && CastleLevel(player) == 10, "the castle at level 10");
        s.PressButton("🏰 Max All");
        s.RunUntil(() => CastleLevel(player) == GameConstants.MaxLevel, "every building at the top level");
        s.PressButton("⚠️ Reset City");
        s.RunUntil(() => CastleLevel(player) == 1 && castle.BuildingData.Level == 1, "the city reset to level 1");

        s.PressButton("💰 +1M All Resources");
        s.RunUntil(() => s.FoodLabel.TooltipText == "Food: 1,000,000", "a million food on screen");
        s.PressButton("⚔️ +10K Troops");
        s.RunUntil(() => s.ShowsText("+10,000 added to all 5 troop types!") && player.Read(p => p.State.MagesCount) == 10000, "the troops");
        Assert.Equal(GameConstants.StarterKnightCount + 50000, player.Read(p => p.State.AvailableTroops));
        s.PressButton("🛡️ Max Defenses");
        s.RunUntil(() => s.ShowsText("Defenses maxed"), "the defenses maxed");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Realm_chat_shows_the_history_sends_to_the_realm_and_pans_to_a_shared_coordinate()
    {
        using var s = new ClientSession();
        var other = s.Store.GetOrCreate("chat2", "pw1");
        ClientSession.OffLoop(() => s.Store.PostChatAsync(other, new ChatMessageDto { Message = "hail from chat2" }, s.Hub));
        s.StartClient();
        s.LogInToGame("chat1");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/ChatToggleButton"));
        s.PressButton("💬 Realm Chat");
        s.RunUntil(() => s.ShowsText("chat2: hail from chat2"), "the realm's history");

        // An empty line is not sent.
        var input = s.Main.GetNode<LineEdit>("CanvasLayer/ChatPanel/VBox/HBox/ChatInput");
        ClientSession.Type(input, "   ");
        input.EmitSignal(LineEdit.SignalName.TextSubmitted, "   ");
        ClientSession.Type(input, "rally at [coord:120,340]");
        input.EmitSignal(LineEdit.SignalName.TextSubmitted, input.Text);
        s.RunUntil(() => s.ShowsText("chat1: rally at 📍(120,340)"), "the pushed message");
        Assert.Equal(new[] { "hail from chat2", "rally at [coord:120,340]" }, s.Store.WorldChat.Select(m => m.Message));

        var line = s.All<RichTextLabel>().Single(l => l.GetParsedText().Contains("rally at") && l.Name != "ChatBox");
        line.EmitSignal(RichTextLabel.SignalName.MetaClicked, "coord:120,340");
        s.RunUntil(() => s.Main.IsWorldMapView, "the world map on the shared coordinate");
        s.AssertNoCallbackErrors();
    }

    private static int CastleLevel(Player player) =>
        player.Read(p => p.State.Buildings.Single(b => b.Type == BuildingType.Castle).Level);

    private static void OpenFromMenu(ClientSession s, string entry)
    {
        s.PressButton("☰");
        s.PressButton(entry);
    }
}
