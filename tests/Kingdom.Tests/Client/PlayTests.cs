using Godot;
using Kingdom.Client.Content;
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

    private static void OpenFromMenu(ClientSession s, string entry)
    {
        s.PressButton("☰");
        s.PressButton(entry);
    }
}
