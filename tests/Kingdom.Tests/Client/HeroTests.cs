/*
 * Drives the hero screens of the real client. Each test seeds the stored player's heroes, items,
 * shards, groups or posts through Update. It logs in with LogInWithHeroData, so definitions,
 * roster and banners have reached HeroState before any panel is used. The test then works the
 * roster, detail, summon, march picker and wall panels by their button texts, and checks both the
 * text shown and the stored player. The private helpers share one approach: RunUntil polls frames
 * until a matching control is visible and ready, and only then is it pressed or picked. Own is
 * internal, so other test classes in the assembly can seed owned heroes too.
 */
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>
/// Heroes through the real client: hero data at login, the roster and unlocking, developing a
/// hero, Starwarden groups, the march picker's presets, summoning and wall posts.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class HeroTests
{
    [Fact]
    public void Login_loads_definitions_roster_and_banners_into_the_hero_state_and_marks_the_wall_posts()
    {
        using var s = new ClientSession();
        s.Store.GetOrCreate("hera", "pw1").Update(p =>
        {
            // Own returns the new hero, so both sides of the post are set: the hero's layer and
            // the Keep's list of hero ids.
            Own(p, "ember").WallPostLayer = WallLayer.Keep;
            p.WallPosts[WallLayer.Keep] = ["ember"];
        });
        s.StartClient();

        LogInWithHeroData(s, "hera");

        // The marker is a Label3D in the city scene, so the post shows on the map and not only in
        // a panel.
        s.RunUntil(() => s.All<Label3D>().Any(l => l.Text == "⭐ Ember"), "the Keep's post marker");
        // The client's definition count must equal the loader's full list, so every hero reached
        // the client.
        Assert.Equal(HeroDefinitionLoader.GetAllHeroes().Count, HeroState.Instance.Definitions.Count);
        Assert.Equal(["ember"], HeroState.Instance.CurrentRoster.OwnedHeroes.Select(h => h.Id));
        // These two banners are also what LogInWithHeroData waits for.
        Assert.Equal(["muster", "starfall"], HeroState.Instance.Banners.Select(b => b.Id));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_roster_unlocks_a_hero_whose_shards_suffice_and_previews_one_whose_shards_fall_short()
    {
        using var s = new ClientSession();
        s.Store.GetOrCreate("ivo", "pw1").Update(p =>
        {
            // Ember gets exactly the shards a Silver hero needs to unlock, while lyra's 10 stay
            // short and the roster shows them against 50.
            p.Heroes.ShardCounts["ember"] = ShardRules.GetUnlockShards(HeroRarity.Silver);
            p.Heroes.ShardCounts["lyra"] = 10;
        });
        s.StartClient();
        LogInWithHeroData(s, "ivo");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/StarwardensButton"));
        var roster = s.All<RosterPanel>().Single();
        // The text is searched only under the roster, so text elsewhere on screen can't satisfy
        // the wait.
        s.RunUntil(() => s.ShowsText("Ready to unlock!", roster) && s.ShowsText("10/50 shards", roster), "the roster's shard progress");
        Assert.NotNull(s.FindButton("Preview", roster));

        PressEnabled(s, "✨ Unlock", roster);

        var player = s.Store.Find("ivo")!;
        // A fresh unlock shows level 1 and no stars, and the shards it used leave ember's count at
        // zero.
        s.RunUntil(() => s.ShowsText("Lv.1 ★0", roster), "the unlocked hero's card");
        Assert.Equal(["ember"], player.Heroes.OwnedHeroes.Select(h => h.Id));
        Assert.Equal(0, player.Heroes.ShardCounts["ember"]);
        // With ember owned and lyra still short of shards, no Unlock button is left.
        Assert.Null(s.FindButton("✨ Unlock", roster));

        // The sort button is reached by its node path, because its text changes with the sort.
        ClientSession.Press(roster.GetNode<Button>("VBox/SortHBox/SortRarity"));
        s.RunUntil(() => s.ShowsText("(Sort: Rarity)", roster), "the rarity sort");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_hero_levels_with_tomes_ascends_upgrades_a_skill_and_distills_shards_after_a_refusal_for_gold()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("jon", "pw1");
        player.Update(p =>
        {
            Own(p, "ember");
            p.Heroes.ItemCounts["tome_minor"] = 2;
            p.Heroes.ItemCounts["relic_codex"] = 5;
            p.Heroes.ShardCounts["ember"] = 20;
            // Gold starts at zero so that the first level-up press is refused on cost.
            p.State.Resources.Gold = 0;
        });
        s.StartClient();
        LogInWithHeroData(s, "jon");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/StarwardensButton"));
        PressEnabled(s, "Details", s.All<RosterPanel>().Single());
        var detail = s.All<HeroDetailPanel>().Single();

        // The Keep at level 1 caps heroes at level 2; two minor tomes reach it for 100 gold.
        PressEnabled(s, "Auto-Fill (+1 Level)", detail);
        s.RunUntil(() => s.ShowsText("Minor x2", detail), "two minor tomes selected");
        PressEnabled(s, "⬆️ Level Up with Selected Tomes", detail);
        // The hero is still level 1 after the refusal, so nothing was spent.
        s.RunUntil(() => s.ShowsText("Not enough Gold (Diamonds) for this action.", detail), "the refusal for gold");
        Assert.Equal(1, player.Heroes.OwnedHeroes[0].Level);

        // The 100 pays for the level-up, and the 2000 and 1000 cover the later steps. The final
        // check that less than 1 gold remains shows these three amounts are used up.
        player.Update(p => p.State.Resources.Gold = 100 + 2000 + 1000);
        PressEnabled(s, "⬆️ Level Up with Selected Tomes", detail);
        s.RunUntil(() => s.ShowsText("Ember reached Lv.2!", detail), "the level-up");
        Assert.Equal(0, player.Heroes.ItemCounts["tome_minor"]);

        // Ascending to ★1 spends 12 of ember's 20 shards, which leaves the 8 checked next as 20 -
        // 12.
        PressEnabled(s, "⭐ Ascend to ★1", detail);
        s.RunUntil(() => s.ShowsText("Ember ascended to ★1!", detail), "the ascension");
        var ember = player.Heroes.OwnedHeroes[0];
        Assert.Equal((1, 20 - 12), (ember.Stars, player.Heroes.ShardCounts["ember"]));

        // PressEnabled matches on Contains, so this presses the first visible, enabled button
        // whose text holds "Upgrade".
        PressEnabled(s, "Upgrade", detail);
        s.RunUntil(() => s.ShowsText("reached Lv.2!", detail), "the skill upgrade");
        // Ember has a single skill, and it reaches level 2 using all five relic codexes.
        Assert.Equal(2, ember.SkillLevels.Values.Single());
        Assert.Equal(0, player.Heroes.ItemCounts["relic_codex"]);
        Assert.True(player.State.Resources.Gold < 1);

        PressEnabled(s, "⚗️ Distill Shards", detail);
        // Distilling turns 1 shard into 5 Aether, so ember's 8 shards become 7 and aether ends at
        // 5.
        s.RunUntil(() => s.ShowsText("Distilled 1 shards into 5 Aether.", detail), "the distillation");
        Assert.Equal((7, 5), (player.Heroes.ShardCounts["ember"], player.Heroes.ItemCounts["aether"]));
        s.AssertNoCallbackErrors();
    }

    /// <summary>From a new player's start: a quest's tome and hero EXP develop a hero in the roster.</summary>
    [Fact]
    public void A_claimed_quests_tome_levels_a_hero_up_from_the_roster()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("tomas", "pw1");
        player.Update(p =>
        {
            Own(p, "ember");
            Own(p, "lyra");
            // As in ReturningPlayer, the tutorial's offer is already answered.
            p.State.Player.TutorialState = Kingdom.Shared.Tutorial.TutorialState.Skipped;
            // Chapter 1's hunt done: a Wildland Lair beaten.
            p.BattleReports.Add(new StoredBattleReport
            {
                Report = new(Guid.NewGuid(), "Wildland Lair", Kingdom.Shared.Camps.BattleOutcome.Victory, new(), new(), new(), "", DateTime.UtcNow, CampTypeId: "wildland_lair"),
            });
        });
        s.StartClient();
        LogInWithHeroData(s, "tomas");

        // The quest board is reached through the ☰ Kingdom menu.
        s.PressButton("☰");
        s.PressButton("📜 Quests");
        s.PressButton("🎁 Claim");
        s.RunUntil(() => s.ShowsText("Claimed Chapter 1: First Hunt!"), "the claimed chapter");
        // The claim gives 100 hero EXP to each of the two owned heroes.
        Assert.Equal([100, 100], player.Heroes.OwnedHeroes.Select(h => h.Exp));

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/StarwardensButton"));
        PressEnabled(s, "Details", s.All<RosterPanel>().Single());
        var detail = s.All<HeroDetailPanel>().Single();
        PressEnabled(s, "Auto-Fill (+1 Level)", detail);
        // The quest gives a single minor tome, and Auto-Fill selects only that one.
        s.RunUntil(() => s.ShowsText("Minor x1", detail), "the quest's tome selected");
        PressEnabled(s, "⬆️ Level Up with Selected Tomes", detail);
        s.RunUntil(() => s.ShowsText("reached Lv.2!", detail), "the level-up");
        // Exactly one of the two heroes levels up, the one the first Details button opened.
        Assert.Single(player.Heroes.OwnedHeroes, h => h.Level == 2);
        Assert.Equal(0, player.Heroes.ItemCounts["tome_minor"]);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Starwarden_groups_are_created_filled_renamed_and_deleted_up_to_the_castles_cap()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("kai", "pw1");
        player.Update(p =>
        {
            Own(p, "ember");
            // Two groups already exist under ids 0 and 1, and the list below shows the Castle's
            // cap as 3.
            p.StarwardenGroups[0] = new StarwardenGroupDto { Id = 0, Name = "Scouts" };
            p.StarwardenGroups[1] = new StarwardenGroupDto { Id = 1, Name = "Raiders" };
        });
        s.StartClient();
        LogInWithHeroData(s, "kai");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/StarwardensButton"));
        var roster = s.All<RosterPanel>().Single();
        PressEnabled(s, "🛡️ Starwarden Groups", roster);
        s.RunUntil(() => s.ShowsText("Loaded 2 / 3 Starwarden groups", roster), "the group list");

        PressEnabled(s, "➕ New Group", roster);
        // Ember fills the new group's Front-1 slot, and the other three slots stay empty strings
        // in the four-slot HeroIds.
        PressEnabled(s, "Assign to Front-1", roster);
        PressEnabled(s, "💾 Save", roster);
        s.RunUntil(() => s.ShowsText("Starwarden Groups (3 / 3)", roster), "the saved group");
        Assert.Equal(["ember", "", "", ""], player.StarwardenGroups[2].HeroIds);
        // At 3 / 3 the visible New Group button is disabled, which is the cap at work.
        Assert.True(s.All<Button>(roster).Single(b => b.Text == "➕ New Group" && b.IsVisibleInTree()).Disabled);

        // The last visible Rename belongs to the newest group, id 2, and its Pressed signal is
        // emitted just as a click would.
        s.All<Button>(roster).Where(b => b.Text == "Rename" && b.IsVisibleInTree()).Last().EmitSignal(BaseButton.SignalName.Pressed);
        var rename = s.All<ConfirmationDialog>(roster).Single(d => d.Title == "Rename Starwarden Group");
        ClientSession.Type(s.All<LineEdit>(rename).Single(), "Vanguard");
        rename.EmitSignal(AcceptDialog.SignalName.Confirmed);
        s.RunUntil(() => s.ShowsText("🛡️ Vanguard", roster), "the renamed group");
        Assert.Equal("Vanguard", player.StarwardenGroups[2].Name);

        // The last visible Delete removes the group made in this test, which leaves ids 0 and 1.
        s.All<Button>(roster).Where(b => b.Text == "Delete" && b.IsVisibleInTree()).Last().EmitSignal(BaseButton.SignalName.Pressed);
        s.All<ConfirmationDialog>(roster).Single(d => d.Title == "Delete Starwarden Group").EmitSignal(AcceptDialog.SignalName.Confirmed);
        s.RunUntil(() => s.ShowsText("Starwarden Groups (2 / 3)", roster), "the group list after the delete");
        Assert.Equal([0, 1], player.StarwardenGroups.Keys);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_march_picker_loads_a_preset_skipping_a_marching_hero_and_saves_one_with_its_capacity_bonus()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("lea", "pw1");
        player.Update(p =>
        {
            Own(p, "ember");
            // Lyra is marching, so loading a preset that names her skips her.
            Own(p, "lyra").AssignmentState = HeroAssignmentState.Marching;
            // Preset 2 is the group with id 1, because preset numbers count from 1 and group ids
            // from 0, as the Save 1 check against id 0 shows.
            p.StarwardenGroups[1] = new StarwardenGroupDto { Id = 1, Name = "Preset 2", HeroIds = ["lyra", "ember", "", ""] };
        });
        s.StartClient();
        LogInWithHeroData(s, "lea");
        // The picker is found only after HeroState holds both heroes, so the preset can resolve
        // them.
        s.RunUntil(() => HeroState.Instance.CurrentRoster.OwnedHeroes.Count == 2, "the roster");
        var picker = s.All<MarchHeroPicker>().Single();
        // This is an exact text match, unlike PressEnabled's Contains, so "Load 2" and "Save 1"
        // are told apart from similar buttons.
        Button PickerButton(string text) => s.All<Button>(picker).Single(b => b.Text == text);

        ClientSession.Press(PickerButton("Load 2"));
        s.RunUntil(() => Says(s, picker, "Loaded preset 2 (1 busy hero(es) skipped)."), "the loaded preset");
        Assert.Equal(["ember"], picker.GetSelectedHeroIds());
        var ember = player.Heroes.OwnedHeroes[0];
        // The expected bonus comes from ember's stats alone, because she is the only hero
        // selected.
        int bonus = HeroStatCalculator.CalculateMarchCapacityBonus([ember.Stats]);
        Assert.True(Says(s, picker, $"Cap Bonus: +{bonus}"));

        ClientSession.Press(PickerButton("Save 1"));
        s.RunUntil(() => Says(s, picker, "Saved to preset 1."), "the saved preset");
        // Ember keeps the second slot she held in preset 2, and lyra's slot is saved empty.
        Assert.Equal(["", "ember", "", ""], player.StarwardenGroups[0].HeroIds);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Summoning_spends_writs_reveals_the_pulls_and_refuses_a_pull_that_cannot_be_paid_for()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("max", "pw1");
        player.Update(p =>
        {
            // Eleven writs cover the ten-pull with one left over, and with no diamonds only writs
            // can pay.
            p.Heroes.ItemCounts["muster_writ"] = 11;
            p.State.Resources.Diamonds = 0;
        });
        s.StartClient();
        LogInWithHeroData(s, "max");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/SummonButton"));
        var summon = s.All<SummonPanel>().Single();
        PressEnabled(s, "Pull x10", summon);
        s.RunUntil(() => s.ShowsText("Revealed 10 summon results (in order):"), "the reveal");
        Assert.Equal(1, player.Heroes.ItemCounts["muster_writ"]);
        Assert.Equal(10, player.SummonHistory.Count);
        // This count holds only if every pull that did not add a roster hero granted shards.
        Assert.Equal(10, HeroState.Instance.CurrentRoster.OwnedHeroes.Count + player.SummonHistory.Count(h => h.ShardsGranted > 0));
        // The tenth pull comes due for the muster banner's Silver guarantee.
        Assert.Contains(player.SummonHistory, h => h.Rarity >= HeroRarity.Silver);

        ClientSession.Press(summon.GetNode<Button>("MainVBox/BottomBar/OddsBtn"));
        s.RunUntil(() => s.All<RichTextLabel>().Any(l => l.IsVisibleInTree() && l.GetParsedText().Contains("Muster Banner — Published Rarity Rates")), "the odds");
        ClientSession.Press(summon.GetNode<Button>("MainVBox/BottomBar/HistoryBtn"));
        s.RunUntil(() => s.ShowsText("Showing last 10 pulls"), "the history");

        // The last writ is spent elsewhere before the press: the server refuses and the panel says why.
        player.Update(p => p.Heroes.ItemCounts["muster_writ"] = 0);
        PressEnabled(s, "Pull x1", summon);
        s.RunUntil(() => s.ShowsText("Not enough summon items or Gems.", summon), "the refusal");
        // With neither writs nor diamonds, the pull buttons end up disabled.
        s.RunUntil(() => summon.GetNode<Button>("MainVBox/SummonBox/Summon1Btn").Disabled, "the pull buttons without writs or gems");
        Assert.Equal(10, player.SummonHistory.Count);

        // The panel closed while a pull is on its way opens again with its buttons usable.
        player.Update(p => p.Heroes.ItemCounts["muster_writ"] = 1);
        ClientSession.Press(summon.GetNode<Button>("MainVBox/TopBar/CloseBtn"));
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/SummonButton"));
        PressEnabled(s, "Pull x1", summon);
        // The panel closes while the pull is still on its way, and the reveal still shows
        // afterward.
        ClientSession.Press(summon.GetNode<Button>("MainVBox/TopBar/CloseBtn"));
        s.RunUntil(() => s.ShowsText("Revealed 1 summon result (in order):"), "the pull's reveal");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/SummonButton"));
        // The odds button being enabled again after reopening shows that the pull left no busy
        // state behind.
        s.RunUntil(() => !summon.GetNode<Button>("MainVBox/BottomBar/OddsBtn").Disabled, "the odds button usable again");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Wall_posts_take_a_picked_hero_refuse_a_marching_one_auto_fill_the_idle_and_clear()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("nia", "pw1");
        player.Update(p =>
        {
            Own(p, "ember");
            Own(p, "lyra");
            Own(p, "orin").AssignmentState = HeroAssignmentState.Marching;
        });
        s.StartClient();
        LogInWithHeroData(s, "nia");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/RightActionBar/DefensesButton"));
        PressEnabled(s, "⭐ Post Starwardens on Walls & Keep");
        var walls = s.All<WallDefensePanel>().Single();
        s.RunUntil(() => s.ShowsText("Outer Wall (0/3)", walls), "the wall posts");

        Pick(s, walls, "Post #1", "Orin");
        s.RunUntil(() => s.ShowsText("Orin is marching and cannot take a post.", walls), "the refusal");
        Pick(s, walls, "Post #1", "Ember");
        s.RunUntil(() => s.ShowsText("Outer Wall (1/3)", walls), "the posted hero");
        Assert.Equal(["ember"], player.WallPosts[WallLayer.Outer]);
        Assert.Equal(WallLayer.Outer, player.Heroes.OwnedHeroes[0].WallPostLayer);

        PressEnabled(s, "⚡ Auto-Fill Best Idle", walls);
        s.RunUntil(() => s.ShowsText("Posted 1 Starwarden.", walls), "the auto-fill");
        Assert.Equal(["ember", "lyra"], player.WallPosts[WallLayer.Outer]);

        ClientSession.Press(s.All<Button>(walls).First(b => b.TooltipText == "Unassign Starwarden from this post"));
        s.RunUntil(() => s.ShowsText("Outer Wall (1/3)", walls), "the cleared post");
        Assert.Null(player.Heroes.OwnedHeroes[0].WallPostLayer);
        s.AssertNoCallbackErrors();
    }

    /// <summary>Logs in and runs frames until the hero data the login loads has reached the hero state.</summary>
    private static void LogInWithHeroData(ClientSession s, string user)
    {
        s.LogInToGame(user);
        // The two banners (muster and starfall) arriving is the sign that the login's hero data
        // has reached the client.
        s.RunUntil(() => HeroState.Instance.Banners.Count == 2, "the hero data loaded at login");
    }

    /// <summary>Adds the hero to the player's roster at level 1 with its stats.</summary>
    internal static PlayerHeroDto Own(Player p, string heroId)
    {
        var def = HeroDefinitionLoader.GetHero(heroId);
        // The stats are worked out from the definition's base stats and rarity, so later stat
        // checks such as the march bonus have values to use.
        var hero = new PlayerHeroDto { Id = heroId, Stats = HeroStatCalculator.CalculateStats(def.BaseStats, def.Rarity, 1, 0) };
        p.Heroes.OwnedHeroes.Add(hero);
        return hero;
    }

    /// <summary>A label below <paramref name="root"/> holds the text, shown or not (the march picker sits in a closed modal).</summary>
    private static bool Says(ClientSession s, Node root, string text) =>
        s.All<Label>(root).Any(l => l.Text.Contains(text, StringComparison.Ordinal));

    /// <summary>Runs frames until an enabled button with this text shows, then presses it.</summary>
    private static void PressEnabled(ClientSession s, string text, Node? root = null)
    {
        Button? button = null;
        // The assignment inside the lambda keeps the match, so the pressed button is the one that
        // passed the wait. A hidden or disabled match is never taken.
        s.RunUntil(() => (button = s.All<Button>(root).FirstOrDefault(b =>
            b.Text.Contains(text, StringComparison.Ordinal) && b.IsVisibleInTree() && !b.Disabled)) != null, $"an enabled button '{text}'");
        // The button is set whenever the wait ended with its condition met.
        ClientSession.Press(button!);
    }

    /// <summary>Selects the hero in the first post picker whose text starts with the post's label.</summary>
    private static void Pick(ClientSession s, Node root, string post, string heroName)
    {
        OptionButton? picker = null;
        // The picker is matched by the start of its text, the post's label, and must be visible in
        // the tree.
        s.RunUntil(() => (picker = s.All<OptionButton>(root).FirstOrDefault(o => o.Text.StartsWith(post, StringComparison.Ordinal) && o.IsVisibleInTree())) != null, $"the picker of {post}");
        // First throws if no item names the hero, so the test fails at the picker.
        int index = Enumerable.Range(0, picker!.ItemCount).First(i => picker.GetItemText(i).Contains(heroName, StringComparison.Ordinal));
        picker.Selected = index;
        // The selection is set and then ItemSelected is emitted by hand, so the panel's handler
        // runs with that index.
        picker.EmitSignal(OptionButton.SignalName.ItemSelected, index);
    }
}
