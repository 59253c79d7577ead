/*
 * Drives the game client against the server at s.ServerUrl through its UI to check the alliance
 * features. Each test builds a ClientSession and seeds players and alliances in s.Store. It then
 * starts the client, logs in and presses buttons found by their text, and waits with RunUntil for
 * a shown text or a store value to change. Other players act outside the client's loop, either
 * through OffLoopPost, an HTTP POST carrying a token the store issues for that player, or through
 * ClientSession.OffLoop directly. The client learns of those actions by pushes or by pressing
 * Refresh. Every test ends with AssertNoCallbackErrors.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Territory;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>
/// The Alliance Hub through the real client: opening it, browsing, joining and founding, members,
/// help, rallies, quests, territory, diplomacy, mail and alliance chat. The other players of a job
/// act through the store.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class AllianceTests
{
    [Fact]
    public void The_hub_opens_from_the_HUD_with_the_tabs_of_a_player_without_and_then_with_an_alliance()
    {
        using var s = new ClientSession();
        s.StartClient();
        s.LogInToGame("ann");

        s.PressButton("🛡️ Alliance");
        s.RunUntil(() => s.ShowsText("FIND OR FOUND A REALM"), "the hub of a player without an alliance");
        // ann has no alliance yet, so only the finding and founding tabs may show; the member tabs
        // such as Overview must be absent.
        foreach (var tab in new[] { "🔍 Browse Alliances", "👑 Create Alliance", "My Invites", "📬 Mail" })
            Assert.NotNull(s.FindButton(tab));
        Assert.Null(s.FindButton("Overview"));

        // bob's alliance is made in the store and ann is added to its members directly, so no push
        // tells the open hub; Refresh is pressed until the member's header appears.
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var alliance = s.Store.CreateAlliance(bob, "Order of the Star", "STAR");
        alliance.Update(a => a.Members.Add(new AllianceMembership { PlayerId = s.Store.Find("ann")!.Id }));
        AllianceTwoTests.PressUntil(s, "🔄 Refresh", () => s.ShowsText("[STAR] Order of the Star (Lv.1)"), "the member's hub");
        // The count 2 is bob and ann, the only two members.
        foreach (var tab in new[] { "Overview", "👥 Members (2/30)", "🤝 Help", "🚩 Territory", "Diplomacy", "⚙️ Settings", "📬 Mail" })
            Assert.NotNull(s.FindButton(tab));

        s.PressButton("✖ Close");
        // Closing hides the hub without freeing it: the same single panel is found after Close and
        // is reopened below.
        var hub = s.All<AllianceHubPanel>().Single();
        Assert.False(hub.Visible);
        s.PressButton("🛡️ Alliance");
        s.RunUntil(() => hub.Visible, "the hub again");
        // Escape is fed straight to Main's _UnhandledInput, and the check that follows runs no
        // frame, so the hub must hide within that call.
        s.Main._UnhandledInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Assert.False(hub.Visible);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Founding_an_alliance_makes_the_creator_its_King_and_takes_the_gems()
    {
        using var s = new ClientSession();
        var ann = FounderOnTheCreateTab(s);
        // The tag is typed in lower case; the overview awaited next shows it as STAR.
        Found(s, "star");

        s.RunUntil(() => s.ShowsText("[STAR] Order of the Star (Lv.1)"), "the new alliance's overview");
        var alliance = s.Store.AllianceOf(ann.Id)!;
        Assert.Equal(AllianceRank.King, alliance.Member(ann.Id)!.Rank);
        // FounderOnTheCreateTab set 600 gems and founding costs 500 (the button's label), which
        // leaves 100.
        Assert.Equal(100, ann.Read(p => p.State.Resources.Diamonds));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Founding_is_refused_for_a_taken_tag_and_for_too_few_gems()
    {
        using var s = new ClientSession();
        s.Store.CreateAlliance(s.Store.GetOrCreate("bob", "pw1"), "Bob's Band", "STAR");
        var ann = FounderOnTheCreateTab(s);
        // STAR is already bob's tag, so founding is refused and ann stays without an alliance.
        Found(s, "STAR");
        s.RunUntil(() => s.ShowsText("The tag [STAR] is already taken."), "the taken tag's refusal");
        Assert.Null(s.Store.AllianceOf(ann.Id));

        // Gems spent elsewhere since the client last read them: the server refuses in the client's words.
        ann.Update(p => p.State.Resources.Diamonds = 120);
        // A new tag, so that only the gem check can fail: 120 is below the 500 asked.
        Found(s, "ORDR");
        s.RunUntil(() => s.ShowsText("Requires 500 Gems (you have 120 Gems) or a Royal Charter."), "the gems refusal");
        Assert.Null(s.Store.AllianceOf(ann.Id));
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// ann, with the castle level and gems that founding asks, logged in on the hub's Create tab
    /// with the alliance's name typed.
    /// </summary>
    private static Player FounderOnTheCreateTab(ClientSession s)
    {
        // ann is made in the store before the client starts, so the login finds her with the
        // castle level and the gems already set; the 600 gems leave 100 after the 500 gem fee.
        var ann = s.Store.GetOrCreate("ann", "pw1");
        ann.Update(p => { p.State.Buildings[0].Level = AllianceRoutes.FoundingCastleLevel; p.State.Resources.Diamonds = 600; });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("👑 Create Alliance");
        // Field waits for the visible LineEdit with this placeholder, so the Create tab must have
        // built its form first.
        ClientSession.Type(Field(s, "e.g. Order of the Star"), "Order of the Star");
        return ann;
    }

    /// <summary>
    /// Found types only the tag: the refusal test calls it twice, with the name left in its field
    /// from FounderOnTheCreateTab.
    /// </summary>
    private static void Found(ClientSession s, string tag)
    {
        ClientSession.Type(Field(s, "e.g. STAR"), tag);
        s.PressButton("💎 Found Alliance (500 Gems)");
    }

    [Fact]
    public void Browsing_finds_alliances_to_join_now_or_apply_to_and_an_application_can_be_withdrawn()
    {
        using var s = new ClientSession();
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var open = s.Store.CreateAlliance(bob, "Open Gate", "OPEN");
        var carl = s.Store.GetOrCreate("carl", "pw1");
        var strict = s.Store.CreateAlliance(carl, "Closed Keep", "KEEP");
        // KEEP takes only applications, so its row is expected to offer Apply, while OPEN's offers
        // Join Now.
        strict.Update(a => a.RecruitmentMode = RecruitmentMode.ApplicationOnly);
        s.StartClient();
        s.LogInToGame("ann");
        var ann = s.Store.Find("ann")!;
        s.PressButton("🛡️ Alliance");
        s.RunUntil(() => s.ShowsText("[OPEN] Open Gate") && s.ShowsText("[KEEP] Closed Keep"), "both alliances listed");

        // The search is typed in lower case; only OPEN's disappearance is awaited, as the sign
        // that the list now holds just Closed Keep.
        ClientSession.Type(Field(s, "Search by name or [TAG]..."), "keep");
        s.PressButton("🔍 Search");
        s.RunUntil(() => !s.ShowsText("[OPEN] Open Gate"), "the search narrowed to Closed Keep");
        s.PressButton("📝 Apply");
        s.PressButton("Submit");
        s.RunUntil(() => s.ShowsText("Applied to [KEEP] Closed Keep"), "the own application");
        // The store is checked as well as the UI line, so an application that is only drawn and
        // never sent would fail here.
        Assert.Contains(s.Store.AllianceApplications, x => x.PlayerId == ann.Id && x.AllianceId == strict.Id && x.Status == 0);

        // Cancel withdraws ann's application; only the UI line is checked afterwards.
        s.PressButton("Cancel");
        s.RunUntil(() => !s.ShowsText("Applied to [KEEP] Closed Keep"), "the withdrawn application");

        // An empty search lists both alliances again, which brings OPEN's Join Now back.
        ClientSession.Type(Field(s, "Search by name or [TAG]..."), "");
        s.PressButton("🔍 Search");
        s.PressButton("⚡ Join Now");
        s.RunUntil(() => s.ShowsText("[OPEN] Open Gate (Lv.1)"), "the joined alliance's hub");
        // Joining directly gives the Squire rank, and the player's own state records the alliance
        // id as well as the alliance's member list.
        Assert.Equal(AllianceRank.Squire, open.Member(ann.Id)!.Rank);
        Assert.Equal(open.Id, ann.Read(p => p.State.Player.AllianceId));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_invitation_is_declined_and_another_accepted_from_the_Invites_tab()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var first = s.Store.CreateAlliance(s.Store.GetOrCreate("bob", "pw1"), "Bob's Band", "BOB");
        var second = s.Store.CreateAlliance(s.Store.GetOrCreate("carl", "pw1"), "Carl's Crew", "CARL");
        // Both invitations are written to the store before the client starts, so they are pending
        // at login.
        Invite(s, first, ann);
        Invite(s, second, ann);
        s.StartClient();
        s.LogInToGame("ann");
        // Two pending invitations show as "2" on the UnreadBadge label under the HUD's Alliance
        // button before the hub is even opened.
        s.RunUntil(() => s.FindButton("🛡️ Alliance")!.GetNode<Label>("UnreadBadge") is { Visible: true, Text: "2" } , "the badge of two invitations");

        s.PressButton("🛡️ Alliance");
        s.PressButton("My Invites");
        s.RunUntil(() => s.ShowsText("[BOB] Bob's Band — Invited by bob") && s.ShowsText("[CARL] Carl's Crew"), "both invitations");
        // PressButton is expected to hit the first Decline, the one in BOB's row, since the wait
        // below is for BOB's line to go.
        s.PressButton("✖ Decline");
        s.RunUntil(() => !s.ShowsText("[BOB] Bob's Band — Invited by bob"), "the declined invitation gone");
        // With BOB's row gone, the only Accept left is CARL's.
        s.PressButton("✅ Accept");
        s.RunUntil(() => second.Member(ann.Id) != null, "ann in carl's alliance");

        AllianceTwoTests.PressUntil(s, "🔄 Refresh", () => s.ShowsText("[CARL] Carl's Crew (Lv.1)"), "the joined alliance's hub");
        // Accepting one invitation must not also put ann into the alliance whose invitation she
        // declined.
        Assert.Null(first.Member(ann.Id));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_overview_shows_the_level_perks_and_a_Marshal_accepts_the_offered_crown()
    {
        using var s = new ClientSession();
        // ann is a Marshal in bob's alliance, and bob, its founder, is King.
        var (ann, bob, alliance) = AnnInBobsAlliance(s, AllianceRank.Marshal);
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.RunUntil(() => s.ShowsText("🌟 Alliance Level Perks") && s.ShowsText("Sworn Charter"), "the overview with its perks");

        // The King offers the crown from his own client; ann's hub hears of it by the alliance.member push.
        OffLoopPost(s, bob, "/api/alliance/transfer-crown", new TransferCrownRequest(Guid.NewGuid(), ann.Id));
        s.PressButton("🔄 Refresh");
        s.PressButton("👑 Accept Crown");

        s.RunUntil(() => alliance.Member(ann.Id)!.Rank == AllianceRank.King, "ann crowned");
        // Accepting swaps the ranks: the old King drops to Marshal, the rank ann held.
        Assert.Equal(AllianceRank.Marshal, alliance.Member(bob.Id)!.Rank);
        s.RunUntil(() => !s.ShowsText("offered to transfer the Alliance Crown"), "the offer gone from the overview");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_King_promotes_assigns_roles_offers_the_crown_and_kicks_from_the_roster()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var carl = s.Store.GetOrCreate("carl", "pw1");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        // ann founds the alliance, so she is its King; carl is a Marshal and bob's membership sets
        // no rank, so his takes AllianceMembership's default.
        var alliance = s.Store.CreateAlliance(ann, "Order of the Star", "STAR");
        alliance.Update(a =>
        {
            a.Members.Add(new AllianceMembership { PlayerId = carl.Id, Rank = AllianceRank.Marshal });
            a.Members.Add(new AllianceMembership { PlayerId = bob.Id });
        });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("👥 Members");

        // The Sworn promotion lands on bob, the member added without a rank.
        s.PressButton("⬆️ Sworn");
        s.RunUntil(() => alliance.Member(bob.Id)!.Rank == AllianceRank.Sworn, "bob promoted");

        s.PressButton("🎭 Roles");
        s.RunUntil(() => s.All<CheckBox>().Any(c => c.Text.StartsWith("📯 Post Alliance Dispatches") && c.IsVisibleInTree()), "the roles dialog");
        // The Herald box is found through the role name the client displays, so a changed display
        // name still matches.
        var herald = s.All<CheckBox>().First(c => c.Text.StartsWith(AllianceDisplayNames.GetRoleName(AllianceRole.Herald)) && c.IsVisibleInTree());
        herald.ButtonPressed = true;
        s.All<CheckBox>().First(c => c.Text.StartsWith("📯 Post Alliance Dispatches")).ButtonPressed = true;
        s.PressButton("💾 Save Roles & Permissions");
        // Both flags must hold exactly: PermissionFlags is only FlagPostDispatch and Roles only
        // Herald, which shows the dialog saved carl's row and nothing more.
        s.RunUntil(() => alliance.Member(carl.Id)!.PermissionFlags == AlliancePermissions.FlagPostDispatch, "carl's roles and flags");
        Assert.Equal(AllianceRole.Herald, alliance.Member(carl.Id)!.Roles);

        // The crown is only offered after this: carl stays Marshal until he accepts, as in the
        // Marshal crown test.
        s.PressButton("👑 Crown");
        s.RunUntil(() => alliance.PendingCrownTargetPlayerId == carl.Id, "the crown offered to carl");

        s.PressButton("🥾 Kick");
        // A kick needs a reason in a confirmation step; "idle" is typed before Confirm Kick.
        ClientSession.Type(Field(s, "Reason for removal (recorded in alliance log)..."), "idle");
        s.PressButton("🥾 Confirm Kick");
        s.RunUntil(() => alliance.Member(carl.Id) == null, "carl kicked");
        // Kicking clears the player's own AllianceId as well as removing the membership.
        Assert.Null(carl.Read(p => p.State.Player.AllianceId));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_Marshal_sees_why_a_fellow_Marshal_cannot_be_kicked_and_is_refused_past_the_daily_kick_limit()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var king = s.Store.GetOrCreate("king", "pw1");
        var alliance = s.Store.CreateAlliance(king, "Order of the Star", "STAR");
        var marshal = s.Store.GetOrCreate("mara", "pw1");
        var squire = s.Store.GetOrCreate("sam", "pw1");
        alliance.Update(a =>
        {
            a.Members.Add(new AllianceMembership { PlayerId = ann.Id, Rank = AllianceRank.Marshal });
            a.Members.Add(new AllianceMembership { PlayerId = marshal.Id, Rank = AllianceRank.Marshal });
            a.Members.Add(new AllianceMembership { PlayerId = squire.Id });
            // ann's kick count for today's UTC date is set to a Marshal's whole daily limit, so
            // any kick she tries is one too many; the refusal awaited below names that limit as 5.
            a.Kicks[(ann.Id, DateOnly.FromDateTime(DateTime.UtcNow))] = AlliancePermissions.GetDailyKickLimit(AllianceRank.Marshal);
        });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("👥 Members");
        List<Button> kicks = new();
        // The lambda stores the list in kicks so that it can be read after RunUntil; the three
        // Kick buttons are expected in the order king, mara, sam.
        s.RunUntil(() => (kicks = s.All<Button>().Where(b => b.Text == "🥾 Kick" && b.IsVisibleInTree()).ToList()).Count == 3, "the roster's three other members");
        Assert.True(kicks[0].Disabled);
        // The King's and the fellow Marshal's buttons are disabled by rank, and the tooltip is
        // matched word for word.
        Assert.Equal("You cannot kick members on a member of equal or higher rank (King).", kicks[0].TooltipText);
        Assert.True(kicks[1].Disabled);
        // sam's button is pressed although the limit is used up: the refusal comes only after the
        // confirmation, and sam must remain a member.
        ClientSession.Press(kicks[2]);
        s.PressButton("🥾 Confirm Kick");
        s.RunUntil(() => s.ShowsText("You have used all 5 kicks for today."), "the daily limit's refusal");
        Assert.NotNull(alliance.Member(squire.Id));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_application_is_accepted_a_lord_is_invited_and_both_show_in_the_activity_log()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        // ann is a Banneret: she may take members in, though not edit the alliance's settings.
        var alliance = s.Store.CreateAlliance(s.Store.GetOrCreate("king", "pw1"), "Order of the Star", "STAR");
        alliance.Update(a =>
        {
            a.RecruitmentMode = RecruitmentMode.ApplicationOnly;
            a.Members.Add(new AllianceMembership { PlayerId = ann.Id, Rank = AllianceRank.Banneret });
        });
        var dave = s.Store.GetOrCreate("dave", "pw1");
        var eve = s.Store.GetOrCreate("eve", "pw1");
        // dave applies through his own POST before ann logs in, so the application exists when her
        // Members tab loads.
        OffLoopPost(s, dave, "/api/alliance/apply", new ApplyToAllianceRequest(Guid.NewGuid(), alliance.Id, "let me in"));
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("👥 Members");
        // The Applications tab may first render disabled; the test waits until it is enabled for a
        // Banneret.
        s.RunUntil(() => s.FindButton("📝 Applications & Invites") is { Disabled: false }, "the Applications tab open to a Banneret");
        s.PressButton("📝 Applications & Invites");
        s.RunUntil(() => s.ShowsText("Note: \"let me in\""), "dave's application");
        s.PressButton("✅ Accept");
        s.RunUntil(() => alliance.Member(dave.Id) != null, "dave accepted");

        s.PressButton("➕ Invite Members");
        s.RunUntil(() => s.All<Label>().Any(l => l.Text == "eve" && l.IsVisibleInTree()), "eve among the candidates");
        // With dave accepted, eve is the only player in the store outside STAR, so exactly one
        // Invite button is expected; Single fails if more show.
        ClientSession.Press(s.All<Button>().Single(b => b.Text == "Invite" && b.IsVisibleInTree()));
        s.RunUntil(() => s.FindButton("✓ Invited") != null, "eve shown as invited");
        Assert.Contains(s.Store.AllianceInvites, i => i.TargetPlayerId == eve.Id && i.AllianceId == alliance.Id && i.Status == 0);

        s.PressButton("📜 Activity Logs");
        // Both actions are logged under Membership with ann as the actor.
        s.RunUntil(() => s.ShowsText("[Membership] ann invited eve.") && s.ShowsText("[Membership] ann accepted dave's application."), "the log entries");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Marshals_vote_for_a_successor_of_a_long_absent_King_and_inactive_Squires_are_removed()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var king = s.Store.GetOrCreate("king", "pw1");
        var carl = s.Store.GetOrCreate("carl", "pw1");
        var idle = s.Store.GetOrCreate("idle", "pw1");
        // The poll and the auto-kick below rest on these ages: the King has been away eight days
        // and idle fifteen.
        king.LastActiveUtc = DateTime.UtcNow.AddDays(-8);
        idle.LastActiveUtc = DateTime.UtcNow.AddDays(-15);
        var alliance = s.Store.CreateAlliance(king, "Order of the Star", "STAR");
        alliance.Update(a =>
        {
            a.Members.Add(new AllianceMembership { PlayerId = ann.Id, Rank = AllianceRank.Marshal });
            a.Members.Add(new AllianceMembership { PlayerId = carl.Id, Rank = AllianceRank.Marshal });
            a.Members.Add(new AllianceMembership { PlayerId = idle.Id });
            // carl's entry holds his own id and the time, so one of the two Marshal votes is
            // already cast.
            a.SuccessionVotes[carl.Id] = (carl.Id, DateTime.UtcNow);
        });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("👥 Members");
        s.PressButton("👑 Succession");
        // 2/2 means that both Marshals, ann and carl, must vote.
        s.RunUntil(() => s.ShowsText("Marshal Succession Poll is OPEN (requires 2/2 Marshal votes)"), "the open poll");

        // The second Vote button is expected to be carl's row; ann's vote there joins carl's own
        // and reaches the two needed.
        var carlsVote = s.All<Button>().Where(b => b.Text == "🗳️ Vote" && b.IsVisibleInTree()).ToList()[1];
        ClientSession.Press(carlsVote);
        s.RunUntil(() => alliance.Member(carl.Id)!.Rank == AllianceRank.King, "carl crowned by the majority");
        // The deposed King stays in the alliance as a Marshal.
        Assert.Equal(AllianceRank.Marshal, alliance.Member(king.Id)!.Rank);

        s.RunUntil(() => s.All<CheckBox>().Any(c => c.Text.StartsWith("🧹") && c.IsVisibleInTree()), "the auto-kick toggle");
        // The auto-kick toggle is found by its broom prefix; ticking it is the only step before
        // idle's removal is awaited.
        s.All<CheckBox>().First(c => c.Text.StartsWith("🧹") && c.IsVisibleInTree()).ButtonPressed = true;
        s.RunUntil(() => alliance.Member(idle.Id) == null, "the inactive Squire removed");
        Assert.True(alliance.AutoKickInactiveSquires);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Asking_the_alliance_for_help_on_an_upgrade_lets_an_ally_shorten_it()
    {
        using var s = new ClientSession();
        var (ann, bob, alliance) = AnnInBobsAlliance(s);
        // 600 seconds left on Buildings[0]'s upgrade, the figure from which the help cut below is
        // computed.
        ann.Update(p => { p.State.Buildings[0].IsUpgrading = true; p.State.Buildings[0].UpgradeSecondsLeft = 600; });
        s.StartClient();
        s.LogInToGame("ann");

        // The General Mailbox button is taken as the sign that the client has loaded ann's
        // alliance.
        s.RunUntil(() => s.FindButton("📯 General Mailbox") != null, "the alliance known after login");
        // As main.tscn holds them: hidden until the code opens them.
        foreach (var panel in new[] { "UpgradePanel", "MoveConfirmPanel", "CityDefensesPanel", "GameGuidePanel", "BattleReportPanel" })
            s.Main.GetNode<Control>("CanvasLayer/" + panel).Visible = false;
        // The slot with BuildingId 1 is pressed to open its upgrade panel, where the help button
        // stands.
        ClientSession.Press(s.All<BuildingSlot>().First(b => b.BuildingId == 1));
        s.PressButton("🤝 Ask Alliance Help (Upgrade Castle)");
        s.RunUntil(() => alliance.HelpRequests.Any(h => h.RequesterPlayerId == ann.Id && h.RequestType == "BuildingUpgrade"), "ann's help request");

        // bob helps from his client; ann hears of it by the alliance.help push.
        OffLoopPost(s, bob, "/api/alliance/help/all", new SendAllianceHelpAllRequest(Guid.NewGuid()));
        // cut is the help's reduction for a 600 s timer, rounded; with a fraction of 0.1, for
        // example, it is 60 and the check allows at most 540, or less as the server's clock runs
        // on.
        int cut = (int)Math.Round(600 * GameConstants.GetHelpReductionFraction(600));
        // This is read right after the POST returns, with no frame run, so the server must already
        // have applied the help.
        Assert.True(ann.Read(p => p.State.Buildings[0].UpgradeSecondsLeft) <= 600 - cut);
        // SystemLogBox is the rich-text log that gets the toast; GetParsedText strips its markup
        // before the match.
        s.RunUntil(() => s.All<RichTextLabel>().Any(l => l.Name == "SystemLogBox" && l.GetParsedText().Contains("🤝 bob helped you")), "the help toast in the log");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Helping_an_allys_request_shortens_the_allys_timer_and_earns_honor()
    {
        using var s = new ClientSession();
        var (ann, bob, alliance) = AnnInBobsAlliance(s);
        bob.Update(p => { p.State.IsScoutUpgrading = true; p.State.ScoutUpgradeSecondsLeft = 10000; });
        // bob's scout upgrade has 10000 s left, and his help request is posted before ann logs in,
        // so her Help tab counts 1.
        OffLoopPost(s, bob, "/api/alliance/help/request", new CreateAllianceHelpRequest(Guid.NewGuid(), "ScoutUpgrade"));
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("🤝 Help (1)");
        s.RunUntil(() => s.ShowsText("👤 bob") && s.ShowsText("Upgrade Scouts to Lv.2"), "bob's request");

        // PressButton matches a prefix ("👥 Members" reaches "👥 Members (2/30)"), so it could hit
        // the tab "🤝 Help (1)"; PressExact wants the exact text on a visible, enabled button.
        PressExact(s, "🤝 Help");
        // One help earns 10 honor, shown against a daily cap of 300.
        s.RunUntil(() => s.ShowsText("Honor Earned Today: 10 / 300"), "the honor earned");
        // The help takes 100 s off; the server's clock has also run down the seconds the test took.
        Assert.InRange(bob.Read(p => p.State.ScoutUpgradeSecondsLeft), 10000 - 100 - 60, 10000 - 100);
        // Exactly one request exists and ann is its only helper.
        Assert.Equal(1, alliance.HelpRequests.Single().Helpers.Count);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_badge_and_castle_flag_follow_the_alliance_pushes_after_login()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var carl = s.Store.GetOrCreate("carl", "pw1");
        var dave = s.Store.GetOrCreate("dave", "pw1");
        // carl's castle upgrade has time left, so his BuildingUpgrade help request below has a
        // timer to shorten.
        carl.Update(p => { p.State.Buildings[0].IsUpgrading = true; p.State.Buildings[0].UpgradeSecondsLeft = 900; });
        var alliance = s.Store.CreateAlliance(bob, "Order of the Star", "STAR");
        alliance.Update(a =>
        {
            // ApplicationOnly, so dave's POST makes an application rather than a membership.
            a.RecruitmentMode = RecruitmentMode.ApplicationOnly;
            a.Members.Add(new AllianceMembership { PlayerId = ann.Id, Rank = AllianceRank.Marshal });
            a.Members.Add(new AllianceMembership { PlayerId = carl.Id });
        });
        s.StartClient();
        s.LogInToGame("ann");
        // flag and badge are lambdas so that each poll reads the current nodes; badge gives ""
        // while the label is hidden.
        Func<Node?> flag = () => s.All<BuildingSlot>().FirstOrDefault(b => b.BuildingId == 1)?.GetNodeOrNull<Control>("CastleAllianceFlag");
        Func<string> badge = () => s.FindButton("🛡️ Alliance")!.GetNode<Label>("UnreadBadge") is { Visible: true } l ? l.Text : "";
        s.RunUntil(() => flag() is Control { Visible: true } && s.FindButton("📯 General Mailbox") != null, "the castle flag after login");

        OffLoopPost(s, dave, "/api/alliance/apply", new ApplyToAllianceRequest(Guid.NewGuid(), alliance.Id));
        // The badge adds pending applications and help requests: 1 after dave's application, then
        // 2 after carl's request.
        s.RunUntil(() => badge() == "1", "the application counted on alliance.member");
        OffLoopPost(s, carl, "/api/alliance/help/request", new CreateAllianceHelpRequest(Guid.NewGuid(), "BuildingUpgrade", 1));
        s.RunUntil(() => badge() == "2", "the help request counted on alliance.help");

        // bob, the King, kicks ann; the castle flag, the mailbox button and the badge must all go.
        OffLoopPost(s, bob, "/api/alliance/members/kick", new KickMemberRequest(Guid.NewGuid(), ann.Id));
        s.RunUntil(() => flag() is not Control { Visible: true } && s.FindButton("📯 General Mailbox") == null && badge() == "", "the flag and badge gone after the kick");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Mail_is_read_replied_to_sent_to_the_whole_alliance_and_deleted()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var carl = s.Store.GetOrCreate("carl", "pw1");
        var alliance = s.Store.CreateAlliance(ann, "Order of the Star", "STAR");
        alliance.Update(a => a.Members.Add(new AllianceMembership { PlayerId = carl.Id }));
        // bob's mail is sent before ann's client starts, so it waits unread in her inbox.
        OffLoopPost(s, bob, "/api/mail/send", new SendMailRequest(Guid.NewGuid(), null, "ann", "Hello", "Trade wood for stone?"));
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("📬 Mail");
        s.RunUntil(() => s.ShowsText("🔴 Hello (From: bob"), "bob's unread mail");

        s.PressButton("Mark Read");
        // The 🔴 mark of an unread mail becomes ✉️ once it is marked read.
        s.RunUntil(() => s.ShowsText("✉️ Hello (From: bob"), "the mail read");
        Compose(s, "✉️ Reply");
        TextEdit(s, "Write your message (up to 2,000 characters)...").Text = "Gladly.";
        s.PressButton("✉️ Send Mail");
        s.RunUntil(() => s.ShowsText("Mail sent to bob."), "the reply sent");
        // The reply prefixes "Re: " to the subject and goes to bob.
        Assert.Contains(s.Store.Mail, m => m.ToPlayerId == bob.Id && m.Subject == "Re: Hello" && m.Body == "Gladly.");

        Compose(s, "✉️ Compose Mail");
        s.RunUntil(() => s.All<CheckBox>().Any(c => c.Text.StartsWith("📢 Send as Alliance Mail") && c.IsVisibleInTree()), "the alliance mail option");
        // Only a subject is typed; the empty body must be refused by the client's own check.
        ClientSession.Type(Field(s, "Mail Subject (max 120 chars)"), "Muster");
        s.PressButton("✉️ Send Mail");
        s.RunUntil(() => s.ShowsText("Subject and body cannot be empty."), "the client's refusal of an empty body");
        // Compose waits until exactly one visible Send Mail button exists, so the earlier dialog's
        // controls must be gone before the second mail.
        Compose(s, "✉️ Compose Mail");
        s.All<CheckBox>().First(c => c.Text.StartsWith("📢 Send as Alliance Mail") && c.IsVisibleInTree()).ButtonPressed = true;
        ClientSession.Type(Field(s, "Mail Subject (max 120 chars)"), "Muster");
        TextEdit(s, "Write your message (up to 2,000 characters)...").Text = "At dawn.";
        s.PressButton("✉️ Send Mail");
        // Alliance mail goes to the other members: ann sends it and bob is not a member, so carl
        // alone gets it, hence "1 members".
        s.RunUntil(() => s.ShowsText("Alliance mail sent to 1 members."), "the alliance mail sent");
        Assert.Contains(s.Store.Mail, m => m.ToPlayerId == carl.Id && m.MailType == "Alliance" && m.Subject == "Muster");

        s.PressButton("📤 Sent");
        s.RunUntil(() => s.ShowsText("Re: Hello (To: bob"), "the sent reply");
        s.PressButton("📥 Inbox");
        s.RunUntil(() => s.ShowsText("Hello (From: bob"), "the inbox again");
        s.PressButton("🗑️ Delete");
        s.RunUntil(() => s.ShowsText("Your mailbox is empty."), "the inbox emptied");
        // Delete hides the mail from ann only: the store keeps it, flagged DeletedByRecipient.
        Assert.True(s.Store.Mail.Single(m => m.FromPlayerId == bob.Id).DeletedByRecipient);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Alliance_chat_shows_history_and_live_messages_and_a_Marshal_deletes_and_reports()
    {
        using var s = new ClientSession();
        var (ann, bob, alliance) = AnnInBobsAlliance(s, AllianceRank.Marshal);
        var carl = s.Store.GetOrCreate("carl", "pw1");
        alliance.Update(a => a.Members.Add(new AllianceMembership { PlayerId = carl.Id }));
        // carl's message goes through the store outside the client's loop before login, so ann
        // sees it only as history.
        ClientSession.OffLoop(() => s.Store.PostChatAsync(carl, new ChatMessageDto { Channel = "Alliance", Message = "spam spam" }, s.Hub));
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        PressExact(s, "💬 Chat");
        s.RunUntil(() => AllianceChat(s).Contains("[Squire] carl: spam spam"), "the alliance chat history");
        // Opening the chat tab hides the hub.
        Assert.False(s.All<AllianceHubPanel>().Single().Visible);

        // bob's message is posted while ann is logged in, so it arrives as a live push.
        ClientSession.OffLoop(() => s.Store.PostChatAsync(bob, new ChatMessageDto { Channel = "Alliance", Message = "rally at dawn" }, s.Hub));
        s.RunUntil(() => AllianceChat(s).Contains("bob: rally at dawn"), "bob's live message");

        // 🗑️ is expected to hit carl's message, the first in the chat (ChatMessages[0]); ann
        // deletes it as a Marshal and the store keeps it, flagged IsDeleted.
        s.PressButton("🗑️");
        s.RunUntil(() => AllianceChat(s).Contains("Message removed by ann"), "carl's message removed on alliance.chat.deleted");
        Assert.True(alliance.ChatMessages[0].IsDeleted);

        // The last visible 🚩 is taken to be that of bob's message, the newest line.
        ClientSession.Press(s.All<Button>().Where(b => b.Text == "🚩" && b.IsVisibleInTree()).Last());
        s.RunUntil(() => alliance.ChatReports.Any(r => r.ReportedPlayerId == bob.Id && r.ReporterPlayerId == ann.Id), "bob's message reported");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Alliance_chat_is_sent_from_the_chat_box_to_another_member_and_a_dispatch_is_quoted_in_a_reply()
    {
        using var s = new ClientSession();
        var (ann, bob, alliance) = AnnInBobsAlliance(s);
        // The dispatch is posted straight on the alliance for the Dispatches tab used further
        // down.
        alliance.Update(a => a.PostNotice(bob, new CreateNoticeRequest(Guid.NewGuid(), "Muster at dawn", "All marches to the pass.")));
        using var bobsSocket = new ClientWebSocket();
        // bob's own websocket connects outside the client's loop with a token the store issues,
        // and bobHears reads it on a pool task until a ChatMessage push arrives.
        ClientSession.OffLoop(async () =>
        {
            await bobsSocket.ConnectAsync(new Uri($"{s.ServerUrl.Replace("http://", "ws://")}/ws?token={s.Store.IssueToken(bob)}"), CancellationToken.None);
            return true;
        });
        var bobHears = Task.Run(() => NextChatMessageAsync(bobsSocket));
        s.StartClient();
        s.LogInToGame("ann");

        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/ChatToggleButton"));
        // The Alliance channel button is looked up inside ChatPanel only, since the HUD's Alliance
        // button has the same text.
        s.PressButton("🛡️ Alliance", s.Main.GetNode<Panel>("CanvasLayer/ChatPanel"));
        var input = s.Main.GetNode<LineEdit>("CanvasLayer/ChatPanel/VBox/HBox/ChatInput");
        ClientSession.Type(input, "hold the bridge");
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/ChatPanel/VBox/HBox/SendChatBtn"));
        s.RunUntil(() => bobHears.IsCompleted, "the message pushed to bob");
        Assert.Equal(("ann", "Alliance", "hold the bridge"), (bobHears.Result.SenderName, bobHears.Result.Channel, bobHears.Result.Message));
        s.RunUntil(() => AllianceChat(s).Contains("[Squire] ann: hold the bridge"), "ann's own message in the alliance tab");

        OffLoopPost(s, bob, "/api/chat/send", new SendChatRequest { Channel = "Alliance", Message = "on my way" });
        // ann's own line shows her rank, Squire, and bob's shows King.
        s.RunUntil(() => AllianceChat(s).Contains("[King] bob: on my way"), "bob's answer with his rank");

        // A dispatch's "Reply in Chat" opens the same tab with the dispatch quoted.
        ClientSession.Press(s.All<Button>().First(b => b.Name == "AllianceHudButton"));
        s.PressButton("📯 Dispatches");
        s.PressButton("💬 Reply in Chat");
        // The quote is the dispatch's title in [quote] tags and ends with a space, so that the
        // typing continues after it.
        Assert.Equal("[quote]Muster at dawn[/quote] ", input.Text);
        ClientSession.Type(input, input.Text + "aye");
        // TextSubmitted is emitted as Enter would be, instead of pressing Send.
        input.EmitSignal(LineEdit.SignalName.TextSubmitted, input.Text);
        s.RunUntil(() => AllianceChat(s).Contains("ann: [quote]Muster at dawn[/quote] aye"), "the quoting reply");
        Assert.Equal("[quote]Muster at dawn[/quote] aye", alliance.ChatMessages.Last().Message);

        // Removed from the alliance meanwhile: the server's refusal is written to the event log.
        alliance.Update(a => a.Members.RemoveAll(m => m.PlayerId == ann.Id));
        ClientSession.Type(input, "still there?");
        input.EmitSignal(LineEdit.SignalName.TextSubmitted, input.Text);
        s.PressButton("📜 Event Log");
        s.RunUntil(() => s.ShowsText("⚠️ [Alliance Chat] You are not in an alliance."), "the refusal in the event log");
        // The refused message must not reach the store.
        Assert.DoesNotContain(alliance.ChatMessages, m => m.Message == "still there?");
        s.AssertNoCallbackErrors();
    }

    /// <summary>The alliance tab's lines as the chat panel shows them.</summary>
    private static string AllianceChat(ClientSession s) =>
        string.Join("\n", s.All<RichTextLabel>(s.All<VBoxContainer>().First(v => v.Name == "AllianceChatMessagesVBox")).Select(l => l.GetParsedText()));

    /// <summary>Reads a member's socket until a ChatMessage push arrives.</summary>
    private static async Task<ChatMessageDto> NextChatMessageAsync(ClientWebSocket socket)
    {
        // A message may arrive in several frames: chunks of up to 64 KiB are appended until
        // EndOfMessage, and then the whole is parsed.
        var buffer = new byte[64 * 1024];
        while (true)
        {
            using var frame = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                frame.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            var message = JsonSerializer.Deserialize<WsMessage>(frame.ToArray(), JsonSerializerOptions.Web)!;
            // The envelope's PayloadJson holds the chat message; any other action is skipped and
            // reading goes on.
            if (message.Action == "ChatMessage") return JsonSerializer.Deserialize<ChatMessageDto>(message.PayloadJson, JsonSerializerOptions.Web)!;
        }
    }

    /// <summary>Opens the compose dialog and waits for the last dialog's controls to be freed.</summary>
    private static void Compose(ClientSession s, string button)
    {
        s.PressButton(button);
        s.RunUntil(() => s.All<Button>().Count(b => b.Text == "✉️ Send Mail" && b.IsVisibleInTree()) == 1, "the compose dialog");
    }

    private static TextEdit TextEdit(ClientSession s, string placeholder)
    {
        // Like Field, but for a multi-line TextEdit; the assignment in the lambda keeps the found
        // box for the return.
        TextEdit? field = null;
        s.RunUntil(() => (field = s.All<TextEdit>().FirstOrDefault(f => f.PlaceholderText == placeholder && f.IsVisibleInTree())) != null, $"the text box '{placeholder}'");
        return field!;
    }

    [Fact]
    public void A_completed_alliance_quest_is_claimed_once_and_its_XP_raises_the_alliance_level()
    {
        using var s = new ClientSession();
        var (ann, bob, alliance) = AnnInBobsAlliance(s);
        var helps = AllianceDefinitionLoader.GetQuest("DailyHelps")!;
        alliance.Update(a =>
        {
            // XP is set just short of level 2: level 2's cumulative XP less the quest's reward, so
            // if level 2 needed 1000 and the reward were 200 it would add 800, and claiming
            // reaches level 2 exactly.
            a.AddXp(AllianceLevelTable.GetLevel(2).CumulativeXpRequired - helps.RewardAllianceXp);
            // TargetCount help.given entries in the log complete the DailyHelps quest.
            for (int i = 0; i < helps.TargetCount; i++) a.Log("Help", "help.given", bob, ann, "bob helped ann.");
        });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("📜 Quests");
        s.RunUntil(() => s.ShowsText($"🎯 {helps.Title}  ({helps.TargetCount} / {helps.TargetCount})"), "the completed quest");
        // Another quest shows 0/5 with a disabled button: an unfinished quest cannot be claimed.
        Assert.True(s.FindButton("⏳ 0/5")!.Disabled);

        s.PressButton("🎁 Claim Reward");
        s.RunUntil(() => s.FindButton("✅ Claimed") != null && s.ShowsText("[STAR] Order of the Star (Lv.2)"), "the claimed quest and the alliance at level 2");
        Assert.Equal(helps.RewardHonor, alliance.Member(ann.Id)!.Honor);
        // The funds equal the reward exactly, since the alliance started with none.
        Assert.Equal(helps.RewardAllianceFunds, alliance.Funds);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Diplomacy_proposes_an_alliance_ends_it_declares_war_and_agrees_a_ceasefire()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var ours = s.Store.CreateAlliance(ann, "Order of the Star", "STAR");
        var theirs = s.Store.CreateAlliance(bob, "Bob's Band", "BOB");
        // Both alliances reach level 6, and ours gets 6000 funds: declaring war below leaves 1000,
        // so the war costs 5000.
        ours.Update(a => { a.AddXp(AllianceLevelTable.GetLevel(6).CumulativeXpRequired); a.Funds = 6000; });
        theirs.Update(a => a.AddXp(AllianceLevelTable.GetLevel(6).CumulativeXpRequired));
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("🕊️ Diplomacy");

        // Propose / Set uses the form's first choices, an Ally proposal to BOB, the only other
        // alliance.
        s.PressButton("📜 Propose / Set");
        s.RunUntil(() => s.ShowsText("Pending Proposal: " + AllianceDisplayNames.GetDiplomacyStatusName(DiplomacyStatus.Ally)), "the pending Ally proposal");
        var relationId = s.Store.AllianceRelations.Single().Id;
        // bob confirms the one relation by its id from his own client.
        OffLoopPost(s, bob, "/api/alliance/diplomacy/confirm", new ConfirmDiplomacyRequest(Guid.NewGuid(), relationId));
        AllianceTwoTests.PressUntil(s, "🔄 Refresh", () => s.ShowsText("[BOB] Bob's Band (Lv.6)  —  Status: " + AllianceDisplayNames.GetDiplomacyStatusName(DiplomacyStatus.Ally)), "the alliance with BOB");

        s.PressButton("✖ End Treaty");
        s.RunUntil(() => s.Store.AllianceRelations.Single().Status == DiplomacyStatus.Neutral, "the treaty ended");
        s.PressButton("🔥 Declare War");
        s.RunUntil(() => s.ShowsText("⚔️ War #1: [STAR] Order of the Star"), "the declared war");
        Assert.Equal(1000, ours.Funds);
        Assert.Equal(DiplomacyStatus.AtWar, s.Store.AllianceRelations.Single().Status);

        s.PressButton("🕊️ Propose Ceasefire");
        s.RunUntil(() => s.Store.AllianceWars.Single().CeasefireProposedByAllianceId == ours.Id, "the ceasefire proposed");
        // bob accepts the ceasefire on war 1, the "War #1" above; the relation is read right after
        // the POST returns, with no frame run.
        OffLoopPost(s, bob, "/api/alliance/war/ceasefire", new ProposeOrAcceptCeasefireRequest(Guid.NewGuid(), 1));
        Assert.Equal(DiplomacyStatus.Neutral, s.Store.AllianceRelations.Single().Status);
        AllianceTwoTests.PressUntil(s, "🔄 Refresh", () => s.ShowsText("Your alliance is currently at peace"), "peace again");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_zone_is_previewed_claimed_within_the_banner_limit_dismantled_and_an_enemy_banner_razed()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var ours = s.Store.CreateAlliance(ann, "Order of the Star", "STAR");
        var theirs = s.Store.CreateAlliance(bob, "Bob's Band", "BOB");
        // Level 4 and 300,000 funds, enough for one banner claim.
        ours.Update(a => { a.AddXp(AllianceLevelTable.GetLevel(4).CumulativeXpRequired); a.Funds = 300_000; });
        // far is a territory outside the Dark Realm other than the one holding ann's city, and
        // bob's banner is set at its centre.
        var far = WorldMapGenerator.Territories.First(t => !t.IsDarkRealm && t.Id != WorldMapGenerator.GetTerritoryAt(ann.State.City.WorldX, ann.State.City.WorldY)?.Id);
        s.Store.Banners.Add(new AllianceBanner { Id = s.Store.NextBannerId(), AllianceId = theirs.Id, ZoneId = far.Id, WorldX = (int)far.CenterX, WorldY = (int)far.CenterY, PlacedByPlayerId = bob.Id });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("🚩 Territory");

        s.PressButton("🔍 Preview Zone");
        s.RunUntil(() => s.ShowsText("can be claimed!"), "the claimable zone");
        s.PressButton("🚩 Claim Zone");
        s.RunUntil(() => s.ShowsText("🏰 Our Zone Banners (1/1)"), "the claimed zone");
        var banner = s.Store.Banners.Single(b => b.AllianceId == ours.Id);
        // The funds drop by exactly the claim cost for the tier of the claimed zone's level.
        Assert.Equal(300_000 - ZoneRules.GetBannerClaimCostFunds(ZoneRules.GetZoneTierFromLevel(WorldMapGenerator.Territories.First(t => t.Id == banner.ZoneId).ZoneLevel)), ours.Funds);
        // (1/1): the one banner allowed at this level is placed, so Claim Zone is disabled.
        Assert.True(s.FindButton("🚩 Claim Zone")!.Disabled);

        s.PressButton("🔥 Raze Banner");
        // Only our banners remain once bob's is razed.
        s.RunUntil(() => s.Store.Banners.All(b => b.AllianceId == ours.Id), "bob's banner razed");
        s.PressButton("🗑️ Dismantle");
        s.RunUntil(() => s.ShowsText("Your alliance has not claimed any Territory Zones yet."), "the banner dismantled");
        Assert.Empty(s.Store.Banners);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Rallies_are_joined_left_started_launched_and_cancelled()
    {
        using var s = new ClientSession();
        var (ann, bob, alliance) = AnnInBobsAlliance(s, AllianceRank.Banneret);
        // The cavalry added brings ann's troops to 190: the starter knights plus 190 minus their
        // count.
        ann.Update(p => WorldRoutes.AddTroops(p.State, TroopType.Cavalry, 190 - GameConstants.StarterKnightCount));
        // camp is the first wild node that is not a resource node, the target of bob's rally.
        var camp = s.Store.WildNodes.First(n => n.NodeType != WorldNodeType.ResourceNode);
        OffLoopPost(s, bob, "/api/alliance/rallies/start", new StartAllianceRallyRequest(Guid.NewGuid(), camp.Id));
        var bobsRally = alliance.Rallies.Single();
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("Rallies");

        // The committed troops leave the city (the HUD's count) and come home on leaving.
        s.RunUntil(() => s.ShowsText("⚔️ Troops: 190"), "ann's troops at home");
        s.PressButton("🛡️ Join Rally");
        // Joining commits all 190 troops, so the HUD's count falls to 0.
        s.RunUntil(() => bobsRally.Members.Any(m => m.PlayerId == ann.Id) && s.ShowsText("⚔️ Troops: 0") && s.ShowsText("You joined the rally."), "ann's troops in bob's rally");
        // The scouts stay at the starter count: joining commits no scouts.
        Assert.Equal(GameConstants.StarterScoutCount, ann.Read(p => p.State.ScoutsCount));
        // Her troops are away: a rally of her own is refused in the server's words.
        s.PressButton("⚔️ Start Rally");
        s.RunUntil(() => s.ShowsText("Your troops are already in a rally."), "the refusal of a second rally");
        Assert.Single(alliance.Rallies);
        s.PressButton("↩️ Leave");
        s.RunUntil(() => bobsRally.Members.All(m => m.PlayerId != ann.Id) && s.FindButton("🛡️ Join Rally") != null && s.ShowsText("⚔️ Troops: 190"), "ann out again with her troops");

        s.PressButton("⚔️ Start Rally");
        s.RunUntil(() => s.FindButton("🚀 Launch Now") != null && s.ShowsText("⚔️ Troops: 0"), "ann's own rally");
        s.PressButton("🚀 Launch Now");
        var annsRally = alliance.Rallies.Single(r => r.LeaderPlayerId == ann.Id);
        // Launching sends ann's rally off, and her 190 troops are expected home once its report
        // shows.
        s.RunUntil(() => annsRally.Status != AllianceRallyStatus.Preparing && s.ShowsText($"[#{annsRally.Id}]") && s.ShowsText("⚔️ Troops: 190"), "the launched rally's report and its troops home");

        // All of bob's troops are committed to his own rally.
        Assert.Equal(0, bob.Read(p => p.State.AvailableTroops));
        s.PressButton("✖ Cancel");
        s.RunUntil(() => bobsRally.Status == AllianceRallyStatus.Cancelled, "bob's rally cancelled by a Banneret");
        // Cancelling returns bob's troops, so his available troops again equal his knights, the
        // starter count; a Banneret may cancel another's rally.
        Assert.Equal((GameConstants.StarterKnightCount, GameConstants.StarterKnightCount), bob.Read(p => (p.State.AvailableTroops, p.State.KnightsCount)));
        s.AssertNoCallbackErrors();
    }

    /// <summary>bob's alliance, [STAR] Order of the Star, with ann in it at <paramref name="rank"/>.</summary>
    private static (Player Ann, Player Bob, Alliance Alliance) AnnInBobsAlliance(ClientSession s, AllianceRank rank = AllianceRank.Squire)
    {
        // bob founds the alliance, so he is its King and ann joins at the given rank.
        var ann = s.Store.GetOrCreate("ann", "pw1");
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var alliance = s.Store.CreateAlliance(bob, "Order of the Star", "STAR");
        alliance.Update(a => a.Members.Add(new AllianceMembership { PlayerId = ann.Id, Rank = rank }));
        return (ann, bob, alliance);
    }

    private static void PressExact(ClientSession s, string text)
    {
        Button? button = null;
        s.RunUntil(() => (button = s.All<Button>().FirstOrDefault(b => b.Text == text && b.IsVisibleInTree() && !b.Disabled)) != null, $"a button '{text}'");
        ClientSession.Press(button!);
    }

    /// <summary>
    /// Invitations are added straight to the store with the King as inviter, status 0 and an expiry
    /// three days on.
    /// </summary>
    private static void Invite(ClientSession s, Alliance alliance, Player target) =>
        s.Store.AllianceInvites.Add(new AllianceInviteDto(s.Store.NextAllianceInviteId(), alliance.Id, alliance.Name, alliance.Tag,
            alliance.King.PlayerId, s.Store.FindPlayer(alliance.King.PlayerId)!.Username, target.Id, target.Username, null, 0,
            DateTime.UtcNow, DateTime.UtcNow.AddDays(3)));

    /// <summary>Another player's client call: a POST with that player's session.</summary>
    internal static string OffLoopPost(ClientSession s, Player player, string path, object body) => ClientSession.OffLoop(async () =>
    {
        // A new HttpClient per call carries the player's bearer token; the body is returned
        // whatever the status, so a refused POST does not throw.
        using var http = new HttpClient { BaseAddress = new Uri(s.ServerUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", s.Store.IssueToken(player));
        var res = await http.PostAsJsonAsync(path, body);
        return await res.Content.ReadAsStringAsync();
    });

    private static LineEdit Field(ClientSession s, string placeholder)
    {
        LineEdit? field = null;
        // The assignment in the lambda keeps the found field, so RunUntil serves as both the wait
        // and the lookup.
        s.RunUntil(() => (field = s.All<LineEdit>().FirstOrDefault(f => f.PlaceholderText == placeholder && f.IsVisibleInTree())) != null, $"the field '{placeholder}'");
        return field!;
    }
}
