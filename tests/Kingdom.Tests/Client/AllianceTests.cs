using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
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
        foreach (var tab in new[] { "🔍 Browse Alliances", "👑 Create Alliance", "My Invites", "📬 Mail" })
            Assert.NotNull(s.FindButton(tab));
        Assert.Null(s.FindButton("Overview"));

        var bob = s.Store.GetOrCreate("bob", "pw1");
        var alliance = s.Store.CreateAlliance(bob, "Order of the Star", "STAR");
        alliance.Update(a => a.Members.Add(new AllianceMembership { PlayerId = s.Store.Find("ann")!.Id }));
        s.PressButton("🔄 Refresh");
        s.RunUntil(() => s.ShowsText("[STAR] Order of the Star (Lv.1)"), "the member's hub");
        foreach (var tab in new[] { "Overview", "👥 Members (2/30)", "🤝 Help", "🚩 Territory", "Diplomacy", "⚙️ Settings", "📬 Mail" })
            Assert.NotNull(s.FindButton(tab));

        s.PressButton("✖ Close");
        var hub = s.All<AllianceHubPanel>().Single();
        Assert.False(hub.Visible);
        s.PressButton("🛡️ Alliance");
        s.RunUntil(() => hub.Visible, "the hub again");
        s.Main._UnhandledInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Assert.False(hub.Visible);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Founding_an_alliance_makes_the_creator_its_King_and_takes_the_gems()
    {
        using var s = new ClientSession();
        var ann = s.Store.GetOrCreate("ann", "pw1");
        ann.Update(p => { p.State.Buildings[0].Level = 8; p.State.Resources.Diamonds = 600; });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("👑 Create Alliance");

        ClientSession.Type(Field(s, "e.g. Order of the Star"), "Order of the Star");
        ClientSession.Type(Field(s, "e.g. STAR"), "star");
        s.PressButton("💎 Found Alliance (500 Gems)");

        s.RunUntil(() => s.ShowsText("[STAR] Order of the Star (Lv.1)"), "the new alliance's overview");
        var alliance = s.Store.AllianceOf(ann.Id)!;
        Assert.Equal(AllianceRank.King, alliance.Member(ann.Id)!.Rank);
        Assert.Equal(100, ann.Read(p => p.State.Resources.Diamonds));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Founding_is_refused_for_a_taken_tag_and_for_too_few_gems()
    {
        using var s = new ClientSession();
        s.Store.CreateAlliance(s.Store.GetOrCreate("bob", "pw1"), "Bob's Band", "STAR");
        var ann = s.Store.GetOrCreate("ann", "pw1");
        ann.Update(p => { p.State.Buildings[0].Level = 8; p.State.Resources.Diamonds = 600; });
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("🛡️ Alliance");
        s.PressButton("👑 Create Alliance");

        ClientSession.Type(Field(s, "e.g. Order of the Star"), "Order of the Star");
        ClientSession.Type(Field(s, "e.g. STAR"), "STAR");
        s.PressButton("💎 Found Alliance (500 Gems)");
        s.RunUntil(() => s.ShowsText("The tag [STAR] is already taken."), "the taken tag's refusal");
        Assert.Null(s.Store.AllianceOf(ann.Id));

        // Gems spent elsewhere since the client last read them: the server refuses in the client's words.
        ann.Update(p => p.State.Resources.Diamonds = 120);
        ClientSession.Type(Field(s, "e.g. STAR"), "ORDR");
        s.PressButton("💎 Found Alliance (500 Gems)");
        s.RunUntil(() => s.ShowsText("Requires 500 Gems (you have 120 Gems) or a Royal Charter."), "the gems refusal");
        Assert.Null(s.Store.AllianceOf(ann.Id));
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void Browsing_finds_alliances_to_join_now_or_apply_to_and_an_application_can_be_withdrawn()
    {
        using var s = new ClientSession();
        var bob = s.Store.GetOrCreate("bob", "pw1");
        var open = s.Store.CreateAlliance(bob, "Open Gate", "OPEN");
        var carl = s.Store.GetOrCreate("carl", "pw1");
        var strict = s.Store.CreateAlliance(carl, "Closed Keep", "KEEP");
        strict.Update(a => a.RecruitmentMode = RecruitmentMode.ApplicationOnly);
        s.StartClient();
        s.LogInToGame("ann");
        var ann = s.Store.Find("ann")!;
        s.PressButton("🛡️ Alliance");
        s.RunUntil(() => s.ShowsText("[OPEN] Open Gate") && s.ShowsText("[KEEP] Closed Keep"), "both alliances listed");

        ClientSession.Type(Field(s, "Search by name or [TAG]..."), "keep");
        s.PressButton("🔍 Search");
        s.RunUntil(() => !s.ShowsText("[OPEN] Open Gate"), "the search narrowed to Closed Keep");
        s.PressButton("📝 Apply");
        s.PressButton("Submit");
        s.RunUntil(() => s.ShowsText("Applied to [KEEP] Closed Keep"), "the own application");
        Assert.Contains(s.Store.AllianceApplications, x => x.PlayerId == ann.Id && x.AllianceId == strict.Id && x.Status == 0);

        s.PressButton("Cancel");
        s.RunUntil(() => !s.ShowsText("Applied to [KEEP] Closed Keep"), "the withdrawn application");

        ClientSession.Type(Field(s, "Search by name or [TAG]..."), "");
        s.PressButton("🔍 Search");
        s.PressButton("⚡ Join Now");
        s.RunUntil(() => s.ShowsText("[OPEN] Open Gate (Lv.1)"), "the joined alliance's hub");
        Assert.Equal(AllianceRank.Squire, open.Member(ann.Id)!.Rank);
        Assert.Equal(open.Id, ann.Read(p => p.State.Player.AllianceId));
        s.AssertNoCallbackErrors();
    }

    private static LineEdit Field(ClientSession s, string placeholder)
    {
        LineEdit? field = null;
        s.RunUntil(() => (field = s.All<LineEdit>().FirstOrDefault(f => f.PlaceholderText == placeholder && f.IsVisibleInTree())) != null, $"the field '{placeholder}'");
        return field!;
    }
}
