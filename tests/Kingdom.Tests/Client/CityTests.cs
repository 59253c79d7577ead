using Godot;
using Kingdom.Shared;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>The city's jobs through the real client: state, buildings, troops, scouts, walls and terrain.</summary>
[Collection(ClientCollection.Name)]
public sealed class CityTests
{
    [Fact]
    public void The_state_shows_what_the_city_produced_since_the_last_read_and_the_client_goes_on_at_the_same_rate()
    {
        using var s = new ClientSession();
        s.Store.GetOrCreate("erin", "pw1").Update(p =>
        {
            p.State.Resources.Food = 0;
            p.State.ScoutLevel = 3;
            p.State.Buildings.Add(new BuildingDto { Id = 2, Type = BuildingType.Farm, Level = 5, PosX = 200f, PosY = 500f });
            // Two hours since the city was last settled: a level-5 farm makes 75 food an hour.
            p.CitySettledAt = DateTime.UtcNow.AddHours(-2);
        });
        s.StartClient();

        s.LogInToGame("erin");

        s.RunUntil(() => s.FoodLabel.TooltipText == "Food: 150", "the food produced in two hours");
        Assert.Contains(s.All<BuildingSlot>(), slot => slot.BuildingId == 2 && slot.Visible && slot.BuildingData.Level == 5);
        Assert.Contains("Scouts: 10 (Lv.3)", s.Main.GetNode<Label>("CanvasLayer/HUD/TroopsLabel").TooltipText);
        // Between reads the client adds a second's share of the hourly rate each second.
        var later = DateTime.UtcNow.AddSeconds(1.5);
        s.RunUntil(() => DateTime.UtcNow >= later, "a second and a half");
        Assert.InRange(s.Main.Food, 150.0, 151.0);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Upgrading_the_castle_pays_the_cost_and_the_level_rises_when_the_servers_timer_ends()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("frank", "pw1");
        s.StartClient();
        s.LogInToGame("frank");

        ClickBuilding(s, 1);
        Assert.True(s.ShowsText("Castle (Level 1)"));
        s.PressButton("Upgrade to Lv. 2");

        var (food, wood, stone, _, _, seconds) = GameConstants.GetUpgradeCost(BuildingType.Castle, 2);
        s.RunUntil(() => player.Read(p => p.State.Buildings[0].IsUpgrading), "the upgrade on the server");
        player.Read(p =>
        {
            Assert.Equal(seconds, p.State.Buildings[0].UpgradeSecondsLeft);
            Assert.Equal((1200.0 - food, 1000.0 - wood, 800.0 - stone), (p.State.Resources.Food, p.State.Resources.Wood, p.State.Resources.Stone));
            // The server's clock runs on past the end of the timer.
            p.CitySettledAt = p.CitySettledAt!.Value.AddSeconds(-seconds);
            return 0;
        });
        PushState(s, player);

        s.RunUntil(() => s.ShowsText("Castle (Level 2)"), "the castle at level 2");
        Assert.Equal(2, player.Read(p => p.State.Buildings[0].Level));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_upgrade_the_server_cannot_pay_for_is_refused_with_its_message()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("gina", "pw1");
        s.StartClient();
        s.LogInToGame("gina");
        // The client still holds its last balances; the server's food is gone.
        player.Update(p => p.State.Resources.Food = 0);

        ClickBuilding(s, 1);
        s.PressButton("Upgrade to Lv. 2");

        s.RunUntil(() => s.ShowsText("Not enough resources to upgrade building!"), "the refusal");
        Assert.False(player.Read(p => p.State.Buildings[0].IsUpgrading));
        s.AssertNoCallbackErrors();
    }

    /// <summary>Clicks the city building with this server id, as a user clicks it on the map.</summary>
    private static void ClickBuilding(ClientSession s, int buildingId)
    {
        BuildingSlot? slot = null;
        s.RunUntil(() => (slot = s.All<BuildingSlot>().FirstOrDefault(x => x.BuildingId == buildingId && x.Visible)) != null, $"building {buildingId}");
        ClientSession.Press(slot!);
        s.RunUntil(() => s.Main.GetNode<Control>("CanvasLayer/UpgradePanel").Visible, "the building panel");
    }

    private static void PushState(ClientSession s, GameServer.Player player) =>
        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.PushStateAsync(player)) > 0, "the client's WebSocket");

    private static bool LogShows(ClientSession s, string text) =>
        s.All<RichTextLabel>().Any(l => l.GetParsedText().Contains(text, StringComparison.Ordinal));
}
