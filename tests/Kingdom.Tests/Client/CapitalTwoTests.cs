using Godot;
using Kingdom.GameServer;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Heroes;
using Xunit;
using static Kingdom.Tests.Client.CapitalTests;

namespace Kingdom.Tests.Client;

/// <summary>
/// The alliance capital's rewards (Shrine of Valor, Hall of Musters, milestones, merit shop, skins)
/// and its overview's placement, relocation, hero wall posts and towers, through the real client.
/// The alliance and its capital are set up through the store.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class CapitalTwoTests
{
    [Fact]
    public void Shrine_EXP_Muster_Writs_a_milestone_chest_and_a_merit_shop_item_are_claimed_from_the_rewards_hub()
    {
        using var s = new ClientSession();
        var alliance = AllianceWithCapital(s, "ann");
        var ann = s.Store.Find("ann")!;
        var def = HeroDefinitionLoader.GetAllHeroes()[0];
        var hero = new PlayerHeroDto { Id = def.Id, Stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, 1, 0) };
        ann.Update(p => p.Heroes.OwnedHeroes.Add(hero));
        alliance.Update(a =>
        {
            var c = a.Capital!;
            c.Levels[CapitalBuildingId.CapitalCastle] = 5;
            c.Levels[CapitalBuildingId.ShrineOfValor] = 1;
            c.Levels[CapitalBuildingId.HallOfMusters] = 1;
            c.LifetimeMerit[ann.Id] = 1000;
            c.SpendableMerit[ann.Id] = 600;
        });
        s.StartClient();
        s.LogInToGame("ann");
        OpenCapitalTab(s);
        s.PressButton("🏆 Tribute & Rewards");

        s.PressButton("⛩️ Claim Shrine EXP (+500)");
        s.RunUntil(() => s.ShowsText($"received 500 Shrine EXP."), "the shrine's EXP");
        var (level, exp, _) = HeroLevelRules.ApplyExpLevels(1, 0, 500, 1, 0);
        Assert.Equal((level, exp), ann.Read(p => (hero.Level, hero.Exp)));
        s.RunUntil(() => s.FindButton("⛩️ Shrine Lv.1 (Claimed today)") is { Disabled: true }, "the claimed shrine");

        s.PressButton("📯 Claim 1x Muster Writ");
        s.RunUntil(() => s.ShowsText("📯 1x Muster Writ claimed."), "the writ");
        Assert.Equal(1, ann.Read(p => p.Heroes.ItemCounts["muster_writ"]));

        double food = ann.Read(p => p.State.Resources.Food);
        ClientSession.Press(ButtonBeside(s, "🏰 Castle Lv.5 — Stone Keep Chest", "🎁 Claim Chest"));
        s.RunUntil(() => s.ShowsText("🏰 Stone Keep Chest claimed."), "the milestone chest");
        Assert.True(ann.Read(p => p.State.Resources.Food) >= food + 50_000);
        Assert.True(ButtonBeside(s, "🏰 Castle Lv.10 — Fortress Chest", "🔒 Locked").Disabled);

        // 600 Spendable Merit buys a Muster Writ (500); the Major EXP Tome (800) is then beyond it.
        ClientSession.Press(ButtonBeside(s, "🎖️ Muster Writ  —", "🛒 Buy (500)"));
        s.RunUntil(() => s.ShowsText("🛒 Bought 1x Muster Writ."), "the purchase");
        Assert.Equal(100, alliance.Read(a => a.Capital!.SpendableMerit[ann.Id]));
        Assert.Equal(1 + 2 + 1, ann.Read(p => p.Heroes.ItemCounts["muster_writ"]));
        s.RunUntil(() => s.ShowsText("🎖️ Muster Writ  —  Cost: 500 Merit  ·  Weekly Limit: 1/5"), "the week's purchase count");
        Assert.True(ButtonBeside(s, "🎖️ Major EXP Tome  —", "🛒 Buy (800)").Disabled);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_reached_skin_is_applied_to_the_members_city_and_by_the_King_to_the_capital_a_locked_one_cannot_be()
    {
        using var s = new ClientSession();
        var alliance = AllianceWithCapital(s, "ann");
        var ann = s.Store.Find("ann")!;
        alliance.Update(a => a.Capital!.Levels[CapitalBuildingId.CapitalCastle] = 5);
        s.StartClient();
        s.LogInToGame("ann");
        OpenCapitalTab(s);
        s.PressButton("🏆 Tribute & Rewards");

        s.PressButton("🏙️ Stone Keep");
        s.RunUntil(() => s.ShowsText("🎨 Stone Keep applied to your City."), "the city skin");
        Assert.Equal("skin_stone_keep", ann.Read(p => p.CityNode.SelectedCitySkin));
        s.RunUntil(() => s.FindButton("🏙️ Stone Keep [My City ✅]") is { Disabled: true }, "the city's skin marked");

        s.PressButton("🏰 Set Capital: Stone Keep");
        s.RunUntil(() => s.ShowsText("🎨 Stone Keep applied to the Alliance Capital."), "the capital skin");
        Assert.Equal("skin_stone_keep", alliance.Read(a => a.CapitalSkinId));
        s.RunUntil(() => s.FindButton("🏰 Capital Skin ✅") != null, "the capital's skin marked");

        // A skin of a castle level not reached stays locked and offers no capital button.
        Assert.True(s.FindButton("🏙️ Gilded Citadel")!.Disabled);
        Assert.Null(s.FindButton("🏰 Set Capital: Gilded Citadel"));
        s.AssertNoCallbackErrors();
    }
}
