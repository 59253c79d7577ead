/*
 * Runs the client's Alliance Hub end to end against a ClientSession. Each test seeds players,
 * alliances, sanctions and coalitions directly in s.Store and only then calls StartClient and
 * LogInToGame. It then presses buttons by their text, runs frames until the expected text shows,
 * and checks the store's objects afterwards. Some tests change the store while the client is open
 * and press a tab again so the client reads the change. The private helpers find Godot controls in
 * the scene tree and skip the old copies a redrawn view leaves queued for deletion. Every test
 * ends with AssertNoCallbackErrors.
 */
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;
using Kingdom.Shared.DarkRealm;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>
/// The Alliance Hub's second half through the real client: tech, shop, treasury and storehouse,
/// rewards, discipline, notices, settings and leaving. The alliance is set up through the store.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class AllianceTwoTests
{
    [Fact]
    public void Tech_is_recommended_donated_to_and_researched_until_its_time_ends_on_the_server()
    {
        using var s = new ClientSession();
        var (ann, alliance) = KingOf(s, "ann");
        // 15,000 Food allows exactly one 10,000 batch, which leaves 5,000. That is below the
        // 10,000 the second press needs, so the refusal further down follows from this number.
        ann.Update(p => p.State.Resources.Food = 15_000);
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("🔬 Tech");
        s.PressButton("🌾 Economy");
        // The Lv.0/10 text shows the Economy branch is drawn, so the Recommend and Donate buttons
        // found next belong to this view.
        s.RunUntil(() => s.ShowsText("[Tier 1] Bountiful Fields  (Lv.0/10)"), "the Economy branch of the tree");

        PressEnabled(s, "⭐ Recommend");
        s.RunUntil(() => s.ShowsText("Bountiful Fields is now the Recommended Tech."), "the recommendation");
        PressEnabled(s, "🌾 Donate 10K Food (+120🎖️)");
        s.RunUntil(() => s.ShowsText("Donated 10,000 Food to Bountiful Fields: +120 Honor & Tech Points, +100 Alliance Funds."), "the donation");
        // The 1,000 after the slash is the goal the store edit below fills exactly, and that edit
        // opens the Research button.
        PressUntil(s, "🔬 Tech", () => s.ShowsText("Points: 120/1,000"), "the donated points");
        Assert.InRange(ann.Read(p => p.State.Resources.Food), 5_000, 5_500);
        // The 120 Honor on the membership matches the +120 named on the Donate button.
        Assert.Equal(120, alliance.Member(ann.Id)!.Honor);

        // Too little Food left for a second batch: the server refuses in the client's words.
        PressEnabled(s, "🌾 Donate 10K Food (+120🎖️)");
        s.RunUntil(() => s.ShowsText("Not enough Food (needs 10,000)."), "the refusal");

        // The refusal's own refresh may still be on its way with the old points, so Tech is pressed until the new ones show.
        alliance.Update(a => { a.TechPoints["bountiful_fields"] = 1_000; a.Funds = 500; });
        PressUntil(s, "🔬 Tech", () => s.FindButton("🔬 Research Lv.1 (500 Funds)") is { Disabled: false }, "the research open to the King");
        PressEnabled(s, "🔬 Research Lv.1 (500 Funds)");
        s.RunUntil(() => s.ShowsText("⏳ Researching: Bountiful Fields → Lv.1"), "the research under way");
        Assert.Equal(0, alliance.Funds);

        // The research's end time comes; the next read settles it.
        alliance.Update(a => a.ResearchQueue[0] = a.ResearchQueue[0] with { CompletesUtc = DateTime.UtcNow });
        s.PressButton("🔬 Tech");
        s.RunUntil(() => s.ShowsText("Bountiful Fields  (Lv.1/10)"), "the researched level");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Treasury_takes_donations_and_deposits_distributes_to_a_member_and_an_admin_grants_funds_storehouse_xp_honor_and_charges()
    {
        using var s = new ClientSession();
        var (ann, alliance) = KingOf(s, "ann");
        var bob = Member(s, alliance, "bob");
        // The Admin role is what exposes the grant buttons used below. 20,000 Food covers the
        // 10,000 donation and then one 10,000 deposit, after which the second deposit has nothing
        // left.
        ann.Update(p => { p.State.Resources.Food = 20_000; p.State.Player.Role = "Admin"; });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("🏦 Treasury");

        PressEnabled(s, "🌾 10K Food");
        s.RunUntil(() => s.ShowsText("Donated 10,000 Food: +100 Honor, +100 Alliance XP, +1,000 Alliance Funds."), "the donation");
        // The donation uses one of the ten charges and adds 1,000 Funds. PressUntil repeats the
        // tab until both effects show in the same view.
        PressUntil(s, "🏦 Treasury", () => s.ShowsText("⚡ Remaining Donations: 9/10") && s.ShowsText("Alliance Funds: 1,000"), "the donation booked");
        Assert.Equal(100, alliance.Xp);

        // The storehouse is locked below Alliance Level 3: the admin's +10K XP twice lifts it there.
        PressEnabled(s, "⭐ +10K XP");
        // Waiting on the store's value instead of on text makes sure the first grant landed (100 +
        // 10,000 = 10,100) before the second press.
        s.RunUntil(() => alliance.Xp == 10_100, "the first XP grant");
        PressEnabled(s, "⭐ +10K XP");
        s.RunUntil(() => s.ShowsText("🏦 Alliance Storehouse (Unlocked)"), "the unlocked storehouse");
        PressEnabled(s, "💰 +100K Funds");
        // The 1,000 Funds from the donation plus the 100,000 grant give 101,000.
        s.RunUntil(() => s.ShowsText("Alliance Funds: 101,000"), "the granted funds");
        PressEnabled(s, "🏦 +1M Storehouse");
        s.RunUntil(() => s.ShowsText("🪵 Wood: 1,000,000"), "the granted reserves");
        PressEnabled(s, "🎖️ +10K Honor");
        // The 100 Honor from the donation plus the 10,000 grant give 10,100.
        s.RunUntil(() => s.ShowsText("🎖️ Your Honor: 10,100"), "the granted honor");
        PressEnabled(s, "⚡ Refill Charges");
        s.RunUntil(() => s.ShowsText("⚡ Remaining Donations: 10/10"), "the refilled charges");

        PressEnabled(s, "📥 Deposit to Storehouse");
        // The deposit takes the remaining 10,000 Food and books 1,000 as upkeep, so 9,000 reaches
        // the storehouse: 1,000,000 + 9,000 = 1,009,000.
        s.RunUntil(() => s.ShowsText("🌾 Food: 1,009,000") && s.ShowsText("ann: deposited 9,000 Food (1,000 upkeep)"), "the deposit and its ledger line");
        Assert.InRange(ann.Read(p => p.State.Resources.Food), 0, 500);

        // Past bob's 50,000 a day the server refuses; within it the Food reaches him.
        double bobFood = bob.Read(p => p.State.Resources.Food);
        // 60,000 is over the 50,000 cap, so it is refused and the storehouse stays at 1,009,000.
        // The next 50,000 sits exactly at the cap and goes through.
        Distribute(s, 60_000);
        s.RunUntil(() => s.ShowsText("Exceeds bob's daily receiving cap (50,000 left today)."), "the capped distribution refused");
        Distribute(s, 50_000);
        // 1,009,000 − 50,000 = 959,000 left in the storehouse.
        s.RunUntil(() => s.ShowsText("Sent 50,000 Food to bob.") && s.ShowsText("🌾 Food: 959,000"), "the distribution");
        Assert.Equal(bobFood + 50_000, bob.Read(p => p.State.Resources.Food), 1.0);

        // Nothing left to deposit: the server refuses in the client's words.
        PressEnabled(s, "📥 Deposit to Storehouse");
        s.RunUntil(() => s.ShowsText("Not enough Food (needs 10,000)."), "the refusal");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_member_leaves_and_a_King_saves_the_settings_and_disbands_after_typing_the_tag()
    {
        using var s = new ClientSession();
        // Here bob is King and ann is a plain member, added through the store without a JoinedAt.
        var (bob, bands) = KingOf(s, "bob");
        var ann = s.Store.GetOrCreate("ann", "pw1");
        bands.Update(a => a.Members.Add(new AllianceMembership { PlayerId = ann.Id }));
        // Membership lives in two places, the alliance's Members list and the player's AllianceId.
        // Both are set here, and both are checked as cleared after leaving.
        ann.Update(p => p.State.Player.AllianceId = bands.Id);
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("⚙️ Settings");
        PressEnabled(s, "🚪 Leave Alliance");
        s.RunUntil(() => s.ShowsText("FIND OR FOUND A REALM"), "the hub of a player without an alliance");
        Assert.Null(s.Store.AllianceOf(ann.Id));
        Assert.Null(ann.Read(p => p.State.Player.AllianceId));

        // The alliance is founded behind the open client's back. Its tag KEEP is what the disband
        // confirmation asks for later.
        var keep = s.Store.CreateAlliance(ann, "Closed Keep", "KEEP");
        // The emblem starts from known colors, border and symbol, so the assertion can show that
        // cycling the shape changed only Shape, from round to kite.
        keep.Update(a => a.EmblemJson = "{\"Shape\":\"round\",\"PrimaryColor\":\"#b91c1c\",\"SecondaryColor\":\"#15803d\",\"BorderColor\":\"#cbd5e1\",\"SymbolId\":\"wolf\"}");
        // Refresh is pressed until the Settings tab exists, which means the client has picked up
        // ann's new alliance.
        PressUntil(s, "🔄 Refresh", () => s.FindButton("⚙️ Settings") != null, "the member's tabs");
        s.PressButton("⚙️ Settings");
        // One press of the Shape button cycles the shape once, which the saved JSON shows as round
        // becoming kite.
        PressEnabled(s, "🛡️ Shape:");
        // The description field (MaxLength 300) is kept as a reference so the wait after Save can
        // tell when the view was built anew.
        var description = Current(s.All<LineEdit>().Where(f => f.MaxLength == 300 && f.IsVisibleInTree()));
        ClientSession.Type(description, "We hold the pass.");
        var recruitment = Current(s.All<OptionButton>().Where(o => o.ItemCount == 3 && o.IsVisibleInTree()));
        // Setting Selected does not run the client's handler by itself. ItemSelected is emitted by
        // hand with the same index, and index 1 is saved as ApplicationOnly.
        recruitment.Selected = 1;
        recruitment.EmitSignal(OptionButton.SignalName.ItemSelected, 1);
        // The SpinBox with MaxValue 50 is the minimum castle level, saved as 9.
        Current(s.All<SpinBox>().Where(b => b.MaxValue == 50 && b.IsVisibleInTree())).Value = 9;
        PressEnabled(s, "💾 Save Emblem & Settings");
        // The wait needs both the message and a different description node, so the save's round
        // trip and the redraw have finished before the store is checked.
        s.RunUntil(() => s.ShowsText("Alliance settings saved.") && Current(s.All<LineEdit>().Where(f => f.MaxLength == 300 && f.IsVisibleInTree())) != description,
            "the saved settings, the view drawn again");
        Assert.Equal("We hold the pass.", keep.Description);
        Assert.Equal(RecruitmentMode.ApplicationOnly, keep.RecruitmentMode);
        Assert.Equal(9, keep.MinCastleLevel);
        // Only the shape was cycled: the saved colors, border and crest stay as they were.
        Assert.Equal("{\"Shape\":\"kite\",\"PrimaryColor\":\"#b91c1c\",\"SecondaryColor\":\"#15803d\",\"BorderColor\":\"#cbd5e1\",\"SymbolId\":\"wolf\"}", keep.EmblemJson);

        // The tag typed wrong: the client asks again and sends nothing.
        LineEdit Confirm() => Current(s.All<LineEdit>().Where(f => f.PlaceholderText == "Type 'KEEP' to confirm disband" && f.IsVisibleInTree()));
        ClientSession.Type(Confirm(), "KEPT");
        PressEnabled(s, "💥 Disband Alliance");
        s.RunUntil(() => s.ShowsText("Please type 'KEEP' to confirm disbanding the alliance."), "the confirmation prompt");
        Assert.NotNull(s.Store.AllianceOf(ann.Id));
        // The tag is typed in lower case and the disband is still expected to go through.
        ClientSession.Type(Confirm(), "keep");
        PressEnabled(s, "💥 Disband Alliance");
        s.RunUntil(() => s.ShowsText("FIND OR FOUND A REALM"), "the hub after disbanding");
        // After disbanding, the alliance's id is gone from the store's Alliances.
        Assert.False(s.Store.Alliances.ContainsKey(keep.Id));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Gifts_are_claimed_one_and_then_all_the_King_sends_one_the_rankings_sum_the_contributions_and_a_title_is_granted()
    {
        using var s = new ClientSession();
        var (ann, alliance) = KingOf(s, "ann");
        // ann's Food is zeroed so the Weekly Chest's 5,000 Food can be seen after the first claim.
        alliance.Update(a =>
        {
            ann.Update(p => p.State.Resources.Food = 0);
            a.AddGift("Quest", ann, "Weekly Chest", 300, food: 5_000);
            a.AddGift("Bastion", ann, "Bastion Spoils", 200);
            // Contribute(120) gives the 120 Honor that the 420 below builds on (120 + 300). It
            // also gives the 120 Monthly Points the ranking shows later.
            a.Member(ann.Id)!.Contribute(120);
            // 500 Funds is exactly what the King's Gift costs, so sending it leaves 0.
            a.Funds = 500;
        });
        var bob = Member(s, alliance, "bob");
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("🎁 Rewards");
        s.RunUntil(() => s.ShowsText("🎁 Claimable Alliance Gifts: 2"), "the gifts");

        // PressExactly is used because PressEnabled matches by substring, and "🎁 Claim" is also
        // part of "🎁 Claim All (2)". The first claim is expected to be the Weekly Chest: 120 + 300
        // = 420 Honor.
        PressExactly(s, "🎁 Claim");
        s.RunUntil(() => s.ShowsText("🎁 Claimable Alliance Gifts: 1"), "one gift claimed");
        Assert.Equal(420, alliance.Member(ann.Id)!.Honor);
        Assert.InRange(ann.Read(p => p.State.Resources.Food), 5_000, 5_500);

        PressEnabled(s, "🎁 Claim All (1)");
        s.RunUntil(() => s.ShowsText("Claimed 1 gift: +200 Honor."), "the rest claimed");
        // The Bastion Spoils add 200, so 420 + 200 = 620.
        Assert.Equal(620, alliance.Member(ann.Id)!.Honor);

        // Nothing left to claim: the client offers no Claim All.
        s.RunUntil(() => s.FindButton("🎁 Claim All (0)") is { Disabled: true }, "Claim All disabled");

        // The King's Gift to bob: 500 Honor paid from the Alliance Funds.
        var recipient = Current(s.All<OptionButton>().Where(o => o.IsVisibleInTree() && o.TooltipText.StartsWith("Select an alliance member")));
        // Index 1 is the second member in the picker, bob.
        recipient.Selected = 1;
        PressEnabled(s, "👑 Send Gift");
        // Replaced(recipient) waits for the gifts view to be redrawn with a new picker, so the
        // store is read after the send.
        s.RunUntil(() => s.ShowsText("King's Gift sent to bob.") && Replaced(recipient), "the King's Gift and the gifts drawn again");
        Assert.Equal(0, alliance.Funds);
        Assert.Equal(500, alliance.Gifts.Single(g => g.Source == "King").Honor);

        s.PressButton("🏆 Rankings & Hall");
        // Only ann contributed, so she is first with the 120 from Contribute.
        s.RunUntil(() => s.ShowsText("#1  ann (King)  —  Monthly Points: 120"), "the monthly ranking");

        // A custom title with no name is refused; named, bob holds it.
        s.PressButton("👑 Custom Titles");
        PressEnabled(s, "👑 Save Title");
        // The nameless field is captured after the press, so Replaced can show the titles view was
        // drawn again after the refusal.
        var nameless = Current(s.All<LineEdit>().Where(f => f.MaxLength == 24 && f.IsVisibleInTree()));
        s.RunUntil(() => s.ShowsText("A title must be 1–") && Replaced(nameless), "the nameless title refused and the titles drawn again");
        ClientSession.Type(Current(s.All<LineEdit>().Where(f => f.MaxLength == 24 && f.IsVisibleInTree())), "Warden of the Pass");
        // The member picker is the one whose first item starts with "ann ("; index 1 picks bob.
        Current(s.All<OptionButton>().Where(o => o.IsVisibleInTree() && o.GetItemText(0).StartsWith("ann ("))).Selected = 1;
        PressEnabled(s, "👑 Save Title");
        s.RunUntil(() => s.ShowsText("bob now holds the title \"Warden of the Pass\".") && s.ShowsText("Holder: bob"), "the granted title");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_King_declines_and_accepts_coalition_invites_claims_a_chest_invites_an_ally_leaves_and_founds_another()
    {
        using var s = new ClientSession();
        var (ann, star) = KingOf(s, "ann");
        var band = OtherAlliance(s, "bob", "Band of the Vale", "BAND");
        var crow = OtherAlliance(s, "carl", "Crow Watch", "CROW");
        // Each pair of the three alliances is made Ally, so CROW is a mutual ally of both STAR and
        // BAND when invited later.
        foreach (var (one, two) in new[] { (star, band), (star, crow), (band, crow) })
            s.Store.AllianceRelations.Add(new AllianceRelation { Id = s.Store.NextRelationId(), LowId = one.Id, HighId = two.Id, Status = DiplomacyStatus.Ally });
        // The capital is established with the Embassy at level 1. That level's two-alliance limit
        // is what refuses the first invite below.
        star.Update(a => CapitalRoutes.Establish(a, 2, 24000, 10500).Levels[CapitalBuildingId.Embassy] = 1);
        // Crow's invitation is created before Band's, which gives the #1 and #2 the tab shows.
        var crowPact = Invitation(s, crow, "Crow Pact", star);
        var bandPact = Invitation(s, band, "Band Pact", star);
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("🌅 Coalition (2)");
        s.RunUntil(() => s.ShowsText("🌅 Crow Pact (#1)") && s.ShowsText("🌅 Band Pact (#2)"), "the two invitations");

        // The first Decline belongs to Crow Pact (#1). A two-seat pact losing its invitee
        // dissolves, as the status check below confirms.
        PressEnabled(s, "✖ Decline");
        s.RunUntil(() => s.ShowsText("The coalition dissolved. Declined the invitation to \"Crow Pact\".") && !s.ShowsText("🌅 Crow Pact (#1)"), "the declined invitation");
        PressEnabled(s, "✅ Accept");
        s.RunUntil(() => s.ShowsText("🌅 Band Pact  [🟢 ACTIVE]"), "the joined coalition");
        Assert.Equal(DawnCoalitionStatus.Dissolved, crowPact.Status);

        // ann's Bastion clears (set through the store) bring the shared progress to 30%.
        lock (s.Store.DawnCoalitions) bandPact.BreachByPlayer[ann.Id] = 300;
        PressUntil(s, "🌅 Coalition", () => s.ShowsText("⚡ Shared Breach Progress: 300 / 1000 (30%)"), "the shared progress");
        PressEnabled(s, "🎁 Claim");
        s.RunUntil(() => s.ShowsText("Claimed the 25% Coalition Milestone Chest.") && s.FindButton("✅ Claimed") != null, "the claimed chest");

        // A third alliance needs Embassy Lv.7 (CapitalRules); the King raises it and invites again.
        PressEnabled(s, "➕ Invite Mutual Ally");
        // STAR and BAND already fill the two seats an Embassy at Lv.1 holds, so a third is
        // refused.
        s.RunUntil(() => s.ShowsText("Your Embassy (Lv.1) holds a coalition of 2 alliances."), "the invitation past the Embassy's capacity refused");
        star.Update(a => a.Capital!.Levels[CapitalBuildingId.Embassy] = 7);
        PressEnabled(s, "➕ Invite Mutual Ally");
        s.RunUntil(() => s.ShowsText("Invited [CROW] to \"Band Pact\".") && s.ShowsText("• [CROW] Crow Watch"), "the invited ally");

        PressEnabled(s, "🚪 Leave Coalition");
        s.RunUntil(() => s.ShowsText("Your alliance left \"Band Pact\".") && s.ShowsText("👑 Found a New Dawn Coalition"), "the founding form again");
        // The pact stays Active after STAR leaves, with BAND still seated.
        Assert.Equal(DawnCoalitionStatus.Active, bandPact.Status);

        // Too short a name: the client asks again and sends nothing.
        var name = Current(s.All<LineEdit>().Where(f => f.MaxLength == 60 && f.IsVisibleInTree()));
        ClientSession.Type(name, "Da");
        Current(s.All<CheckBox>().Where(c => c.Text.StartsWith("[CROW]") && c.IsVisibleInTree())).ButtonPressed = true;
        PressEnabled(s, "🌅 Found Dawn Coalition");
        s.RunUntil(() => s.ShowsText("Coalition name must be at least 3 characters."), "the name refused");
        ClientSession.Type(name, "Dawn Pact");
        PressEnabled(s, "🌅 Found Dawn Coalition");
        s.RunUntil(() => s.ShowsText("🌅 Dawn Pact  [⏳ PENDING KING CONFIRMATIONS]"), "the founded coalition");
        // The founder's alliance comes first in SeatedIds, then the ticked CROW.
        Assert.Equal(new[] { star.Id, crow.Id }, s.Store.DawnCoalitions.Last().SeatedIds);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_Dawn_Coalition_is_founded_right_after_the_capital_Embassys_build_ends()
    {
        using var s = new ClientSession();
        var (ann, star) = KingOf(s, "ann");
        var crow = OtherAlliance(s, "carl", "Crow Watch", "CROW");
        s.Store.AllianceRelations.Add(new AllianceRelation { Id = s.Store.NextRelationId(), LowId = star.Id, HighId = crow.Id, Status = DiplomacyStatus.Ally });
        // The capital starts with an Embassy build project under way. The founding below depends
        // on that build counting as finished.
        star.Update(a => CapitalRoutes.Establish(a, 2, 24000, 10500).Projects.Add(CapitalTests.BuildingProject(a.Capital!, CapitalBuildingId.Embassy, ann, 600)));
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        // The overview is waited for so the hub is loaded before the project's end time is moved.
        s.RunUntil(() => s.ShowsText("[STAR] Order of the Star (Lv.1)"), "the hub's overview");

        // The Embassy's build ends on the server's clock; the Coalition tab reads no capital before the founding.
        star.Update(a => a.Capital!.Projects[0] = a.Capital.Projects[0] with { BuildEndsUtc = DateTime.UtcNow.AddSeconds(-1) });
        s.PressButton("🌅 Coalition");
        s.RunUntil(() => s.ShowsText("👑 Found a New Dawn Coalition"), "the founding form");
        ClientSession.Type(Current(s.All<LineEdit>().Where(f => f.MaxLength == 60 && f.IsVisibleInTree())), "Dawn Pact");
        Current(s.All<CheckBox>().Where(c => c.Text.StartsWith("[CROW]") && c.IsVisibleInTree())).ButtonPressed = true;
        PressEnabled(s, "🌅 Found Dawn Coalition");
        s.RunUntil(() => s.ShowsText("🌅 Dawn Pact  [⏳ PENDING KING CONFIRMATIONS]"), "the founded coalition");
        // Level 1 shows the finished build was applied when the founding read the capital.
        Assert.Equal(1, star.Read(a => a.Capital!.LevelOf(CapitalBuildingId.Embassy)));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_King_posts_a_pinned_dispatch_that_shows_in_alliance_chat_and_deletes_it()
    {
        using var s = new ClientSession();
        var (_, alliance) = KingOf(s, "ann");
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("📯 Dispatches");

        // No title: the server refuses in the client's words.
        PressEnabled(s, "➕ Post Dispatch");
        PressEnabled(s, "📯 Publish Dispatch");
        s.RunUntil(() => s.ShowsText("A dispatch needs a title."), "the refusal");

        PressEnabled(s, "➕ Post Dispatch");
        ClientSession.Type(Current(s.All<LineEdit>().Where(f => f.PlaceholderText == "Dispatch Title (max 120 chars)" && f.IsVisibleInTree())), "Muster at dawn");
        // The body's TextChanged is emitted by hand after Text is set, so the client's handler
        // sees the new body.
        var body = Current(s.All<TextEdit>().Where(f => f.IsVisibleInTree()));
        body.Text = "All marches to the pass.";
        body.EmitSignal(TextEdit.SignalName.TextChanged);
        Current(s.All<CheckBox>().Where(c => c.Text.StartsWith("Pin to top") && c.IsVisibleInTree())).ButtonPressed = true;
        PressEnabled(s, "📯 Publish Dispatch");
        s.RunUntil(() => s.ShowsText("Dispatch \"Muster at dawn\" published."), "the published dispatch");
        // Dispatches is pressed until the board shows the pinned marker.
        PressUntil(s, "📯 Dispatches", () => s.ShowsText("📌 [PINNED] "), "the pinned dispatch on the board");
        Assert.True(alliance.Notices.Single().IsPinned);

        // The search is limited to the hub panel, which picks out that panel's Chat button.
        s.PressButton("💬 Chat", s.All<AllianceHubPanel>().Single());
        s.RunUntil(() => s.ShowsText("Muster at dawn: All marches to the pass."), "the pinned strip in alliance chat");

        // The HUD's button, not the open chat's tab of the same name.
        ClientSession.Press(s.All<Button>().First(b => b.Name == "AllianceHudButton"));
        PressEnabled(s, "🗑️ Delete");
        s.RunUntil(() => s.ShowsText("Dispatch \"Muster at dawn\" deleted."), "the deleted dispatch");
        Assert.Empty(alliance.Notices);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_urgent_dispatch_pops_up_at_login_counts_on_the_mailbox_and_is_acknowledged()
    {
        using var s = new ClientSession();
        var (ann, alliance) = KingOf(s, "ann");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        alliance.Update(a =>
        {
            a.Members.Add(new AllianceMembership { PlayerId = bob.Id });
            // An urgent BattleOrder that must be acknowledged is what the login popup and the
            // mailbox badge are expected to show.
            a.PostNotice(ann, new CreateNoticeRequest(Guid.NewGuid(), "Hold the gate", "Every banner to the east gate.", MustAcknowledge: true,
                Type: DispatchType.BattleOrder, Priority: DispatchPriority.Urgent));
        });
        bob.Update(p => p.State.Player.AllianceId = alliance.Id);
        // The dispatch state is synced after the notice and bob's membership are written and
        // before the client starts. Bob's login is expected to see the unread dispatch at once.
        AllianceNoticeRoutes.SyncDispatchState(s.Store, alliance);
        s.StartClient();
        s.LogInToGame("bob");

        s.RunUntil(() => s.ShowsText("⚠️ URGENT ALLIANCE DISPATCHES") && s.ShowsText("Hold the gate"), "the urgent popup");
        var mailbox = s.FindButton("📯 General Mailbox")!;
        // The badge check is limited to the mailbox button, so a "1" elsewhere does not count.
        s.RunUntil(() => s.ShowsText("1", mailbox), "the unread badge on the mailbox");

        s.PressButton("📯 Open Dispatches");
        PressEnabled(s, "✅ Acknowledge");
        s.RunUntil(() => s.ShowsText("Acknowledged \"Hold the gate\"."), "the acknowledgement");
        Assert.True(alliance.Notices.Single().AcknowledgedBy.ContainsKey(bob.Id));
        s.RunUntil(() => !s.ShowsText("1", mailbox), "the badge cleared");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_Dawn_Exchange_button_leads_to_the_shop_where_Honor_buys_Funds_restock_and_Dawnmarks_exchange()
    {
        using var s = new ClientSession();
        var (ann, alliance) = KingOf(s, "ann");
        // These amounts allow each purchase once: 600 Honor less 500 leaves 100, 250 Funds less
        // the 250 restock leaves 0, and 150 Dawnmarks less 100 leaves 50.
        ann.Update(p => p.Dawnmarks = 150);
        alliance.Update(a => { a.Member(ann.Id)!.Honor = 600; a.Funds = 250; });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        // The button's label carries the Dawnmark count, here 150.
        s.PressButton("🌅 Dawn Exchange (150)");
        s.RunUntil(() => s.ShowsText("🌅 My Dawnmarks: 150") && s.ShowsText("📦 Muster Writ (Starwardens)"), "the shop and the exchange");

        PressEnabled(s, "🛒 Buy (500 🎖️)");
        // Stock drops from 20 to 19 with the purchase, and the restock brings it back to 20.
        s.RunUntil(() => s.ShowsText("Bought 1x Muster Writ.") && s.ShowsText("Stock: 19/20"), "the purchase");
        Assert.Equal(100, alliance.Member(ann.Id)!.Honor);
        Assert.Equal(1, ann.Heroes.ItemCounts["muster_writ"]);
        // 100 Honor left: the client offers no second Muster Writ.
        s.RunUntil(() => s.FindButton("🛒 Buy (500 🎖️)") is { Disabled: true }, "Buy disabled for too little Honor");

        PressEnabled(s, "📥 +1 Stock (250💰)");
        s.RunUntil(() => s.ShowsText("Restocked 1x Muster Writ.") && s.ShowsText("Stock: 20/20"), "the restock");
        Assert.Equal(0, alliance.Funds);

        PressEnabled(s, "🌅 Exchange (100)");
        s.RunUntil(() => s.ShowsText("Exchanged 100 Dawnmarks for 1x Muster Writ.") && s.ShowsText("🌅 My Dawnmarks: 50"), "the exchange");
        Assert.Equal(2, ann.Heroes.ItemCounts["muster_writ"]);
        // 50 Dawnmarks left: the client offers no second writ.
        s.RunUntil(() => s.FindButton("🌅 Exchange (100)") is { Disabled: true }, "Exchange disabled for too few Dawnmarks");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_member_appeals_a_warning_after_an_empty_try()
    {
        using var s = new ClientSession();
        var (ann, alliance) = KingOf(s, "ann");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        alliance.Update(a =>
        {
            a.Members.Add(new AllianceMembership { PlayerId = bob.Id });
            // The warning is issued by ann, which is the name the Discipline list shows.
            a.Sanctions.Add(Sanction(a, ann, bob, SanctionType.Warning, "Spamming the chat"));
        });
        bob.Update(p => p.State.Player.AllianceId = alliance.Id);
        s.StartClient();
        s.LogInToGame("bob");
        s.PressButton("🛡️ Alliance");
        s.PressButton("⚖️ Discipline");
        s.RunUntil(() => s.ShowsText("• [Warning] RuleViolation: \"Spamming the chat\" — Issued by ann"), "the member's warning");

        PressEnabled(s, "📜 Appeal");
        // Submitting right after opening the form sends an empty appeal.
        PressEnabled(s, "📜 Submit Formal Appeal");
        s.RunUntil(() => s.ShowsText("Explain why the sanction should be overturned."), "the empty appeal refused");

        PressEnabled(s, "📜 Appeal");
        // The appeal box is the one visible TextEdit in the current view. Its TextChanged is
        // emitted by hand as for the dispatch body.
        var text = Current(s.All<TextEdit>().Where(f => f.IsVisibleInTree()));
        text.Text = "It was a rally call, not spam.";
        text.EmitSignal(TextEdit.SignalName.TextChanged);
        PressEnabled(s, "📜 Submit Formal Appeal");
        s.RunUntil(() => s.ShowsText("Appeal submitted for review."), "the appeal");
        Assert.Equal("It was a rally call, not spam.", alliance.Appeals.Single().Text);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_Marshals_heavy_fine_awaits_the_King_after_a_try_without_a_reason()
    {
        using var s = new ClientSession();
        var (_, alliance) = KingOf(s, "ann");
        var bob = Member(s, alliance, "bob");
        var carl = Member(s, alliance, "carl");
        // carl is raised to Marshal, and a 30% fine issued by him waits for the King.
        alliance.Update(a => a.Member(carl.Id)!.Rank = AllianceRank.Marshal);
        s.StartClient();
        s.LogInToGame("carl");
        s.PressButton("🛡️ Alliance");
        s.PressButton("⚖️ Discipline");

        // An empty note gives the refusal. The second try adds a reason.
        IssueFine(s, 30, "");
        s.RunUntil(() => s.ShowsText("A reason note is required."), "the fine without a reason refused");
        IssueFine(s, 30, "Skipped the rally");
        s.RunUntil(() => s.ShowsText("The 30% fine on bob awaits the King's confirmation."), "the fine sent up to the King");
        var fine = alliance.Sanctions.Single();
        Assert.True(fine.AwaitingKing);
        // Target, type and note are compared as one tuple so a failure shows all three.
        Assert.Equal((bob.Id, SanctionType.ContributionPenalty, "Skipped the rally"), (fine.TargetPlayerId, fine.Type, fine.Note));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_King_overturns_an_appealed_warning_and_confirms_a_Marshals_heavy_fine()
    {
        using var s = new ClientSession();
        var (ann, alliance) = KingOf(s, "ann");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var carl = s.Store.GetOrCreate("carl", "pw1");
        alliance.Update(a =>
        {
            a.Members.Add(new AllianceMembership { PlayerId = bob.Id });
            a.Members.Add(new AllianceMembership { PlayerId = carl.Id, Rank = AllianceRank.Marshal });
            // Contribute(1,000) gives bob 1,000 Honor. The confirmed 30% fine takes 300, which
            // leaves the 700 asserted below.
            a.Member(bob.Id)!.Contribute(1_000);
            var warning = Sanction(a, carl, bob, SanctionType.Warning, "Spamming the chat");
            a.Sanctions.Add(warning);
            // The appeal points at the warning by its id, so overturning it names the Warning on
            // bob.
            a.Appeals.Add(new AllianceAppeal { Id = a.NextAppealId(), SanctionId = warning.Id, AppellantPlayerId = bob.Id, Text = "It was a rally call." });
            var fine = Sanction(a, carl, bob, SanctionType.ContributionPenalty, "Skipped the rally");
            fine.PenaltyPercent = 30;
            fine.AwaitingKing = true;
            a.Sanctions.Add(fine);
        });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("⚖️ Discipline");

        PressEnabled(s, "✅ Overturn");
        s.RunUntil(() => s.ShowsText("Appeal overturned: Warning on bob."), "the overturned warning");
        Assert.Equal(AppealOutcome.Overturned, alliance.Appeals.Single().Outcome);

        PressEnabled(s, "✅ Confirm");
        s.RunUntil(() => s.ShowsText("Confirmed the 30% fine on bob."), "the confirmed fine");
        Assert.Equal(700, alliance.Member(bob.Id)!.Honor);
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// Builds a sanction with the alliance's next id and both players' ids and names. It is called
    /// inside alliance.Update lambdas, where `a` is the alliance being changed.
    /// </summary>
    private static AllianceSanction Sanction(Alliance a, Player issuer, Player target, SanctionType type, string note) => new()
    {
        Id = a.NextSanctionId(), IssuerPlayerId = issuer.Id, IssuerName = issuer.Username, TargetPlayerId = target.Id,
        TargetName = target.Username, Type = type, Note = note,
    };

    /// <summary>
    /// Presses <paramref name="text"/> (a tab or Refresh) until <paramref name="done"/> holds: the
    /// hub drops a refresh asked for while another is still loading, as a user would press again.
    /// </summary>
    internal static void PressUntil(ClientSession s, string text, Func<bool> done, string what)
    {
        // Up to six presses, each waiting with a limit of 5. The exception filter swallows
        // timeouts only for attempts 1 to 5, so the sixth timeout reaches the test.
        for (int attempt = 1; ; attempt++)
        {
            s.PressButton(text);
            try { s.RunUntil(done, what, 5); return; }
            catch (TimeoutException) when (attempt < 6) { }
        }
    }

    /// <summary>Runs frames until a button with this text shows enabled (after the refresh it waits for), then presses it.</summary>
    private static void PressEnabled(ClientSession s, string text)
    {
        Button? button = null;
        // The button is assigned inside the predicate, so the pressed node is the exact one found.
        // Matching is an ordinal substring, and Live drops old copies from a rebuilt view.
        s.RunUntil(() => (button = s.All<Button>().FirstOrDefault(b => b.Text.Contains(text, StringComparison.Ordinal) && b.IsVisibleInTree() && !b.Disabled && Live(b))) != null, $"an enabled button '{text}'");
        ClientSession.Press(button!);
    }

    /// <summary>The one control of the current view among <paramref name="candidates"/> (a rebuilt view's old copy is left out).</summary>
    private static T Current<T>(IEnumerable<T> candidates) where T : Node => candidates.Single(c => Live(c));

    /// <summary>Runs frames until a shown button reads exactly <paramref name="text"/>, then presses it.</summary>
    internal static void PressExactly(ClientSession s, string text)
    {
        Button? button = null;
        // Matching is by whole text, and unlike PressEnabled it does not wait for the button to be
        // enabled.
        s.RunUntil(() => (button = s.All<Button>().FirstOrDefault(b => b.Text == text && b.IsVisibleInTree() && Live(b))) != null, $"a button '{text}'");
        ClientSession.Press(button!);
    }

    /// <summary>The view holding <paramref name="node"/> was drawn again: the node is freed, out of the tree or queued for deletion.</summary>
    private static bool Replaced(Node node) => !GodotObject.IsInstanceValid(node) || !node.IsInsideTree() || !Live(node);

    /// <summary>Neither the node nor a parent is queued for deletion (a rebuilt view's old copy is).</summary>
    private static bool Live(Node node) => node == null || (!node.IsQueuedForDeletion() && Live(node.GetParent()));

    /// <summary>A member who joined (through the store) five days ago, old enough for gifts and the storehouse.</summary>
    private static Player Member(ClientSession s, Alliance alliance, string user)
    {
        var member = s.Store.GetOrCreate(user, "pw1");
        // Both sides of membership are written, the alliance's Members list and the player's
        // AllianceId, as the hub reads one or the other.
        alliance.Update(a => a.Members.Add(new AllianceMembership { PlayerId = member.Id, JoinedAt = DateTime.UtcNow.AddDays(-5) }));
        member.Update(p => p.State.Player.AllianceId = alliance.Id);
        return member;
    }

    /// <summary>Picks the second member (bob) and <paramref name="amount"/> Food in the storehouse's Distribute row and presses it.</summary>
    private static void Distribute(ClientSession s, long amount)
    {
        SpinBox? box = null;
        // The wait ensures the storehouse row is drawn before its member picker is looked up.
        s.RunUntil(() => (box = s.All<SpinBox>().FirstOrDefault(b => b.TooltipText.StartsWith("Amount to distribute") && b.IsVisibleInTree() && Live(b))) != null, "the Distribute row");
        // Index 1 is the second member, bob in the treasury test.
        Current(s.All<OptionButton>().Where(o => o.IsVisibleInTree() && o.TooltipText.StartsWith("Select a member to receive"))).Selected = 1;
        box!.Value = amount;
        PressEnabled(s, "📤 Distribute");
    }

    /// <summary>Sets the discipline console to a <paramref name="percent"/>% contribution fine on its first member with this note, and presses Issue.</summary>
    private static void IssueFine(ClientSession s, int percent, string note)
    {
        SpinBox? fine = null;
        s.RunUntil(() => (fine = s.All<SpinBox>().FirstOrDefault(b => b.Prefix == "Fine " && b.IsVisibleInTree() && Live(b))) != null, "the discipline console");
        // The type picker is picked out by its six items and first item "Warning". Index 3 is the
        // type the test checks as ContributionPenalty.
        Current(s.All<OptionButton>().Where(o => o.IsVisibleInTree() && o.ItemCount == 6 && o.GetItemText(0) == "Warning")).Selected = 3;
        fine!.Value = percent;
        // An empty note is typed as it is, which is how the reason refusal is produced.
        ClientSession.Type(Current(s.All<LineEdit>().Where(f => f.PlaceholderText.StartsWith("Mandatory reason note") && f.IsVisibleInTree())), note);
        PressEnabled(s, "⚖️ Issue");
    }

    /// <summary>Another King's alliance, founded through the store.</summary>
    private static Alliance OtherAlliance(ClientSession s, string user, string name, string tag)
    {
        var king = s.Store.GetOrCreate(user, "pw1");
        var alliance = s.Store.CreateAlliance(king, name, tag);
        king.Update(p => p.State.Player.AllianceId = alliance.Id);
        return alliance;
    }

    /// <summary>A Dawn Coalition <paramref name="founder"/> founded (through the store) with <paramref name="invited"/> invited.</summary>
    private static DawnCoalition Invitation(ClientSession s, Alliance founder, string name, Alliance invited)
    {
        // The founder's seat is Active and the invited one Invited, which is what the Coalition
        // tab lists as a pending invitation.
        var coalition = new DawnCoalition { Id = s.Store.NextDawnCoalitionId(), Name = name, FounderAllianceId = founder.Id };
        coalition.Seats.Add(new DawnCoalitionSeat { AllianceId = founder.Id, Status = DawnCoalitionMemberStatus.Active });
        coalition.Seats.Add(new DawnCoalitionSeat { AllianceId = invited.Id, Status = DawnCoalitionMemberStatus.Invited });
        // The add takes the lock on DawnCoalitions, the same object the breach edit locks.
        lock (s.Store.DawnCoalitions) s.Store.DawnCoalitions.Add(coalition);
        return coalition;
    }

    /// <summary>The player founds (through the store) an alliance and is its King.</summary>
    internal static (Player Player, Alliance Alliance) KingOf(ClientSession s, string user)
    {
        var player = s.Store.GetOrCreate(user, "pw1");
        // Every alliance from KingOf is named Order of the Star with tag STAR, which is the text
        // the Embassy test waits for.
        var alliance = s.Store.CreateAlliance(player, "Order of the Star", "STAR");
        player.Update(p => p.State.Player.AllianceId = alliance.Id);
        return (player, alliance);
    }
}
