/*
 * Runs the Dark Realm features through the real client. Each test makes the player king of the
 * only alliance, then changes that alliance or player straight in the store. It then makes the
 * client read again, either with a button press or with an empty `darkrealm.threat` push from the
 * hub. Results are checked both on screen and on the stored alliance's incursions and the player's
 * Dawnmarks.
 */
using System.Text.Json;
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared.DarkRealm;
using Kingdom.Shared.Territory;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>
/// The Dark Realm through the real client: the threat on the HUD and in the hub, incursion
/// warnings with intercept and the shield info, and corruption notices. The alliance and the
/// player's standing are set up through the store.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class DarkRealmTests
{
    [Fact]
    public void The_HUD_shows_the_threat_tier_opens_the_hub_meter_and_reads_again_on_a_threat_push()
    {
        using var s = new ClientSession();
        // KingOf returns both the player and her alliance, and later steps change each of them
        // through Update.
        var (_, alliance) = AllianceTwoTests.KingOf(s, "ann");
        s.StartClient();
        s.LogInToGame("ann");

        // The only alliance holds all the power: ThreatRules give 0.30 × 100 + 0.15 × 100 = 45.
        s.PressButton("👁️ Unnoticed (45 ▶)");
        s.RunUntil(() => s.ShowsText("Tier 0: UNNOTICED") && s.ShowsText("Threat: 45.0 / 100"), "the hub's threat meter");
        // The threat is still Tier 0, but the hub already shows the pending escalation to
        // Stirring.
        Assert.True(s.ShowsText("⏳ Pending Tier Escalation → Stirring"));

        // The tier is raised only in the store, so the client learns of it only through the empty
        // push below, which makes it read the threat again.
        alliance.Update(a => a.ActiveTier = ThreatTier.Stirring);
        ClientSession.OffLoop(() => s.Hub.SendToAllAsync("darkrealm.threat", "{}"));
        s.RunUntil(() => s.FindButton("👁️ Stirring (45 ▶)") != null, "the HUD read again");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_incursion_warns_with_a_toast_shows_in_the_hub_and_is_intercepted()
    {
        using var s = new ClientSession();
        var (ann, alliance) = AllianceTwoTests.KingOf(s, "ann");
        // The first building goes to level 10 and the account is dated eight days back, so ann
        // counts as the eligible member the next comment relies on.
        ann.Update(p => { p.State.Buildings[0].Level = 10; p.CreatedUtc = DateTime.UtcNow.AddDays(-8); });
        s.StartClient();
        s.LogInToGame("ann");
        s.RunUntil(() => s.FindButton("👁️ Unnoticed") != null, "the threat on the HUD");

        // Stirring sends a host at each eligible member when the threat is next read.
        alliance.Update(a => a.ActiveTier = ThreatTier.Stirring);
        s.PressButton("👁️ Unnoticed");
        s.RunUntil(() => s.ShowsText("💜 A Voidspawn host approaches ann, arrives in 1"), "the incursion toast");
        // PressUntil keeps pressing Refresh until the hub lists exactly one incoming incursion.
        AllianceTwoTests.PressUntil(s, "🔄 Refresh", () => s.ShowsText("☄️ INCOMING DARK REALM INCURSIONS (1)"), "the incursion in the hub");

        // No troops at home: the hub's Intercept is refused in the server's words.
        ann.Update(p => p.State.TroopCounts.Clear());
        AllianceTwoTests.PressExactly(s, "⚔️ Intercept (+150 🌅)");
        s.RunUntil(() => s.ShowsText("You have no troops to send against the host."), "the refusal");

        AllianceTwoTests.PressExactly(s, "🛡️ Shield info");
        // Only the count's left side is matched, so the daily cap can change without breaking the
        // test.
        s.RunUntil(() => s.ShowsText("Incursions Today: 1 / "), "the shield info");

        // Ten knights at home let the second Intercept through, and the reward lands in ann's
        // Dawnmarks.
        ann.Update(p => p.State.TroopCounts[(int)Kingdom.Shared.TroopType.Knights] = 10);
        AllianceTwoTests.PressExactly(s, "⚔️ Intercept");
        // The wait is on the stored incursion rather than the screen, because its Intercepted
        // state is the proof of the interception.
        s.RunUntil(() => alliance.Incursions[0].State == IncursionState.Intercepted, "the interception");
        Assert.Equal(ProtectionFloorRules.InterceptionBonusDawnmarks, ann.Dawnmarks);
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void An_incursion_that_reaches_a_weak_city_breaks_through_and_raises_the_Void_Ward_shield()
    {
        using var s = new ClientSession();
        var (ann, alliance) = AllianceTwoTests.KingOf(s, "ann");
        ann.Update(p => { p.State.Buildings[0].Level = 10; p.CreatedUtc = DateTime.UtcNow.AddDays(-8); });
        alliance.Update(a => a.ActiveTier = ThreatTier.Stirring);
        s.StartClient();
        s.LogInToGame("ann");
        s.PressButton("👁️ Stirring");
        s.RunUntil(() => s.ShowsText("💜 A Voidspawn host approaches ann"), "the incursion toast");

        // The host's arrival time comes; the next threat read settles it against ann's 10 knights.
        alliance.Update(a => a.Incursions[0] = a.Incursions[0] with { ArrivesUtc = DateTime.UtcNow });
        ClientSession.OffLoop(() => s.Hub.SendToAllAsync("darkrealm.threat", "{}"));
        // The toast going away shows that the threat read has happened, so the store already holds
        // the settled incursion.
        s.RunUntil(() => !s.ShowsText("💜 A Voidspawn host approaches ann"), "the toast gone");
        Assert.Equal(IncursionState.DefendedLoss, alliance.Incursions[0].State);

        AllianceTwoTests.PressExactly(s, "🛡️ Shield info");
        // A defended loss raises the Void Ward shield, and the info shows it as active.
        s.RunUntil(() => s.ShowsText("Current Void Ward Shield: ACTIVE until"), "the shield in the info");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void A_corruption_push_is_logged()
    {
        using var s = new ClientSession();
        AllianceTwoTests.KingOf(s, "ann");
        s.StartClient();
        s.LogInToGame("ann");
        // Only the last field, the notice text, is looked for later in the event log.
        var push = new DarkRealmCorruptionPushDto(3, "Ashen Vale", null, ZoneCorruptionState.Corrupted, 2, "🩸 The Ashen Vale has fallen to corruption.");
        // The send is retried until it reaches at least one client, so the notice is not lost
        // before the socket is up.
        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.SendToAllAsync("darkrealm.corruption", JsonSerializer.Serialize(push))) > 0, "the client's WebSocket");
        // The Event Log tab lives in the chat panel, which the bottom bar's toggle opens.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/ChatToggleButton"));
        s.PressButton("📜 Event Log");
        // GetParsedText strips the label's markup, so the plain notice text can be matched.
        s.RunUntil(() => s.All<RichTextLabel>().Any(l => l.IsVisibleInTree() && l.GetParsedText().Contains("🩸 The Ashen Vale has fallen to corruption.")), "the logged notice");
        s.AssertNoCallbackErrors();
    }
}
