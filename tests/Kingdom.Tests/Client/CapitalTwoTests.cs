/*
 * Runs the real client against the in-process server from ClientSession to check the alliance
 * capital's rewards hub and its overview. Each test first seeds the alliance and the player
 * through the store, before StartClient, so the first screen drawn after login already reflects
 * them. It then logs in, opens the capital tab, and presses buttons found by their visible text.
 * Results are checked both on screen and in the store through Read, and each test ends with
 * AssertNoCallbackErrors. The private helpers at the end locate the placement dock and the
 * relocation card's zone picker, and run its Auto-Find for a chosen zone.
 */
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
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
        // The expected level and EXP come from the same rules (level 1, 0 EXP, plus 500) instead
        // of fixed numbers, so the assertion follows any change to the level curve.
        var (level, exp, _) = HeroLevelRules.ApplyExpLevels(1, 0, 500, 1, 0);
        Assert.Equal((level, exp), ann.Read(p => (hero.Level, hero.Exp)));
        // Once claimed, the shrine button stays visible but disabled for the rest of the day.
        s.RunUntil(() => s.FindButton("⛩️ Shrine Lv.1 (Claimed today)") is { Disabled: true }, "the claimed shrine");

        s.PressButton("📯 Claim 1x Muster Writ");
        s.RunUntil(() => s.ShowsText("📯 1x Muster Writ claimed."), "the writ");
        Assert.Equal(1, ann.Read(p => p.Heroes.ItemCounts["muster_writ"]));

        double food = ann.Read(p => p.State.Resources.Food);
        ClientSession.Press(ButtonBeside(s, "🏰 Castle Lv.5 — Stone Keep Chest", "🎁 Claim Chest"));
        s.RunUntil(() => s.ShowsText("🏰 Stone Keep Chest claimed."), "the milestone chest");
        // Food is sampled just before the claim, and >= allows the chest to give more than 50,000.
        Assert.True(ann.Read(p => p.State.Resources.Food) >= food + 50_000);
        // Only castle level 5 was seeded, so the level 10 chest shows as locked and disabled.
        Assert.True(ButtonBeside(s, "🏰 Castle Lv.10 — Fortress Chest", "🔒 Locked").Disabled);

        // 600 Spendable Merit buys a Muster Writ (500); the Major EXP Tome (800) is then beyond it.
        ClientSession.Press(ButtonBeside(s, "🎖️ Muster Writ  —", "🛒 Buy (500)"));
        s.RunUntil(() => s.ShowsText("🛒 Bought 1x Muster Writ."), "the purchase");
        // 600 Spendable Merit minus the 500 cost leaves 100.
        Assert.Equal(100, alliance.Read(a => a.Capital!.SpendableMerit[ann.Id]));
        // One writ came from the Hall of Musters claim and one from the purchase; the 2 in the
        // middle can only have come from the Stone Keep chest claimed in between.
        Assert.Equal(1 + 2 + 1, ann.Read(p => p.Heroes.ItemCounts["muster_writ"]));
        s.RunUntil(() => s.ShowsText("🎖️ Muster Writ  —  Cost: 500 Merit  ·  Weekly Limit: 1/5"), "the week's purchase count");
        // 100 Merit is left, which is below the tome's cost of 800.
        Assert.True(ButtonBeside(s, "🎖️ Major EXP Tome  —", "🛒 Buy (800)").Disabled);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_reached_skin_is_applied_to_the_members_city_and_by_the_King_to_the_capital_a_locked_one_cannot_be()
    {
        using var s = new ClientSession();
        var alliance = AllianceWithCapital(s, "ann");
        var ann = s.Store.Find("ann")!;
        // Castle level 5 reaches the Stone Keep skin but not the Gilded Citadel checked at the
        // end.
        alliance.Update(a => a.Capital!.Levels[CapitalBuildingId.CapitalCastle] = 5);
        s.StartClient();
        s.LogInToGame("ann");
        OpenCapitalTab(s);
        s.PressButton("🏆 Tribute & Rewards");

        s.PressButton("🏙️ Stone Keep");
        s.RunUntil(() => s.ShowsText("🎨 Stone Keep applied to your City."), "the city skin");
        Assert.Equal("skin_stone_keep", ann.Read(p => p.CityNode.SelectedCitySkin));
        // The selected city skin is shown as a disabled button marked with the check mark.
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

    [Fact]
    public void Place_on_Map_opens_the_placement_dock_whose_Auto_Find_and_Confirm_found_the_capital_on_the_found_site()
    {
        using var s = new ClientSession();
        var alliance = AllianceReadyToFound(s, "ann");
        CapitalTests.HoldZones(s, alliance, 35, 36);
        s.StartClient();
        s.LogInToGame("ann");
        OpenCapitalTab(s);
        s.PressButton("🗺️ Place on Map");
        s.RunUntil(() => s.ShowsText("🏰 FOUND ALLIANCE CAPITAL (DRAG TO POSITION"), "the placement dock");

        s.PressButton("✨ Auto-Find Site", Dock(s));
        // Single throws unless exactly one placement ghost exists.
        var ghost = s.All<PlacementGhost3D>().Single();
        s.RunUntil(() => ghost.IsValid, "a valid site under the ghost");
        // The snapped site is read before confirming, because the dock is hidden afterwards.
        var (x, y) = (ghost.SnappedX, ghost.SnappedY);
        s.PressButton("✅ Confirm Placement", Dock(s));
        s.RunUntil(() => s.ShowsText("[STAR] Order of the Star Capital — Castle Lv.1"), "the founded capital in the hub");

        var capital = alliance.Read(a => a.Capital)!;
        // The founded capital's zone must be the territory that contains the chosen coordinates.
        Assert.Equal((WorldMapGenerator.GetTerritoryAt(x, y)!.Id, x, y), (capital.ZoneId, capital.WorldX, capital.WorldY));
        Assert.False(Dock(s).Visible);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Auto_Find_and_Move_Capital_are_refused_without_the_funds_then_move_the_capital_to_the_site_found_in_another_held_zone()
    {
        using var s = new ClientSession();
        var alliance = AllianceWithCapital(s, "ann");
        CapitalTests.HoldZones(s, alliance, 35, 36);
        // With zero funds, both Auto-Find and the move itself must be refused.
        alliance.Update(a => a.Funds = 0);
        s.StartClient();
        s.LogInToGame("ann");
        OpenCapitalTab(s);
        s.PressButton("🏛️ Capital Overview");
        var picker = MoveZonePicker(s);
        const string noFunds = "Relocating an Alliance Capital requires 150,000 Alliance Funds (current: 0).";
        // Auto-Find reports the same funds refusal as its status.
        AutoFindMoveSite(s, 36, noFunds);
        s.PressButton("🚚 Move Capital");
        // The test waits for a new picker instance, which shows the overview was rebuilt after the
        // refusal; without this, ShowsText could read the page as it was before the refusal.
        s.RunUntil(() => FindMoveZonePicker(s) is { } redrawn && redrawn != picker, "the overview drawn again after the refusal");
        Assert.True(s.ShowsText(noFunds));
        // The refused move leaves the capital in its original zone, 2.
        Assert.Equal(2, alliance.Read(a => a.Capital!.ZoneId));

        // Funds are set to exactly the relocation cost, so 0 remain after the move.
        alliance.Update(a => a.Funds = CapitalRules.MoveCapitalAllianceFundsCost);
        var site = AutoFindMoveSite(s, 36, "✅ Found valid site in");
        s.PressButton("🚚 Move Capital");
        s.RunUntil(() => s.ShowsText("🚚 The Alliance Capital moved to"), "the move");

        var capital = alliance.Read(a => a.Capital)!;
        Assert.Equal((36, site), (capital.ZoneId, (capital.WorldX, capital.WorldY)));
        Assert.Equal(0, alliance.Read(a => a.Funds));
        s.RunUntil(() => s.FindButton("🚚 Move Capital") is { Disabled: true } && s.ShowsText("⏳ Cooldown until"), "the move's cooldown");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_Starwarden_is_posted_on_the_capital_wall_and_unposted_and_a_watch_tower_is_built_once_the_member_has_the_stone()
    {
        using var s = new ClientSession();
        var alliance = AllianceWithCapital(s, "ann");
        var ann = s.Store.Find("ann")!;
        var def = HeroDefinitionLoader.GetAllHeroes()[0];
        ann.Update(p =>
        {
            p.Heroes.OwnedHeroes.Add(new PlayerHeroDto { Id = def.Id, Stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, 1, 0) });
            // With no stone and enough wood, the first tower build is refused.
            p.State.Resources.Stone = 0;
            p.State.Resources.Wood = 1000;
        });
        s.StartClient();
        s.LogInToGame("ann");
        OpenCapitalTab(s);
        s.PressButton("🏛️ Capital Overview");
        s.PressButton("🛡️ Post Starwarden");
        // Slot #1 on screen is index 0 of the Outer layer in WallPosts.
        string post = $"Outer Wall Slot #1: 🌟 {def.DisplayName} (Lv.1 · ★0) — Posted by ann";
        s.RunUntil(() => s.ShowsText(post), "the posted Starwarden");
        Assert.Equal((ann.Id, def.Id), alliance.Read(a => a.Capital!.WallPosts[(WallLayer.Outer, 0)]));
        s.PressButton("✖ Unpost");
        s.RunUntil(() => !s.ShowsText(post) && s.ShowsText("(0 Posted across 4 Layers)"), "the free post");

        // The cost of taking a tower from level 0 to level 1.
        var cost = WatchTowerConfig.GetUpgradeCost(0);
        string build = $"Build ({cost.Stone}S, {cost.Wood}W)";
        s.PressButton(build);
        s.RunUntil(() => s.ShowsText($"Insufficient resources! Need {cost.Wood} Wood, {cost.Stone} Stone, {cost.Iron} Iron for tower Lv. 1."), "the refusal");
        // Exactly the stone needed is granted, so the build leaves 0.
        ann.Update(p => p.State.Resources.Stone = cost.Stone);
        AllianceTwoTests.PressUntil(s, build, () => s.ShowsText("🗼 Capital watch tower Lv.1 under construction"), "the tower's build");
        Assert.Equal(0, ann.Read(p => p.State.Resources.Stone));

        // The build time passes on the server's clock.
        alliance.Update(a => a.Capital!.Towers.Single().UpgradeEndUtc = DateTime.UtcNow.AddSeconds(-1));
        AllianceTwoTests.PressUntil(s, "🔄 Refresh", () => s.ShowsText($"Slot #1: Lv.1 (Cap: {WatchTowerConfig.GetTowerCapacity(1)} scouts)"), "the built tower");
        s.AssertNoCallbackErrors();
    }


    /// <summary>
    /// Single throws unless exactly one dock exists in the scene.
    /// </summary>
    private static CapitalPlacementDock Dock(ClientSession s) => s.All<CapitalPlacementDock>().Single();

    /// <summary>The relocation card's zone picker, once the overview shows it.</summary>
    private static OptionButton MoveZonePicker(ClientSession s)
    {
        OptionButton? picker = null;
        // The picker is captured inside the condition so the node that satisfied it is the one
        // returned.
        s.RunUntil(() => (picker = FindMoveZonePicker(s)) != null, "the relocation card");
        return picker!;
    }

    /// <summary>
    /// The picker is recognised as a visible option button whose first item text begins with "Zone
    /// #".
    /// </summary>
    private static OptionButton? FindMoveZonePicker(ClientSession s) =>
        s.All<OptionButton>().FirstOrDefault(o => o.IsVisibleInTree() && o.ItemCount > 0 && o.GetItemText(0).StartsWith("Zone #"));

    /// <summary>Picks the zone in the relocation card and presses its Auto-Find; returns the site it put in X and Y once the status tells its check.</summary>
    private static (int X, int Y) AutoFindMoveSite(ClientSession s, int zoneId, string status)
    {
        var picker = MoveZonePicker(s);
        // The colon in the prefix stops "Zone #36" from also matching a zone such as "Zone #360",
        // and Single throws if no entry or several entries match.
        int index = Enumerable.Range(0, picker.ItemCount).Single(i => picker.GetItemText(i).StartsWith($"Zone #{zoneId}:"));
        picker.Selected = index;
        // In Godot, setting Selected does not emit ItemSelected, so the signal is emitted by hand,
        // as a user's pick would emit it.
        picker.EmitSignal(OptionButton.SignalName.ItemSelected, index);
        s.PressButton("✨ Auto-Find Site");
        s.RunUntil(() => s.ShowsText(status), $"the site Auto-Find picked, with '{status}'");
        // The site is read from the X and Y spin boxes, which Auto-Find fills in, through the Spin
        // helper imported from CapitalTests.
        return ((int)Spin(s, "X:").Value, (int)Spin(s, "Y:").Value);
    }
}
