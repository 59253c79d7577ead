/*
 * Drives the client through battle reports from start to finish. Each test seeds reports on the
 * server by calling ReportRoutes.RecordAsync through Record, starts the client and logs in. It
 * then presses HUD, list and detail buttons and uses RunUntil to wait until both the panels and
 * the stored player data show the result. A report recorded before login reaches the UI only
 * through the unread badge and the list. One recorded after the socket is proven open opens the
 * detail panel by itself. The private helpers at the end hold the shared lookups and waits, so
 * every test reads the same panel nodes.
 */
using System.Text.Json;
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
using Kingdom.Shared.Camps;
using Xunit;
using CampBattleReportDto = Kingdom.Shared.Camps.BattleReportDto;

namespace Kingdom.Tests.Client;

/// <summary>
/// Battle reports through the real client: live results, the list, a report's detail and a report
/// shared in chat. The reports are written server-side as a camp battle writes them
/// (<see cref="ReportRoutes.RecordAsync"/>).
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class ReportTests
{
    /// <summary>
    /// A report recorded before login makes the badge 1. A second one, recorded once the socket is
    /// open, must open the detail panel by itself and be marked read on the server, so the badge
    /// stays at 1 instead of rising to 2. A PvP result then arrives as a raw BattleFinished push
    /// with a different DTO and must show in the separate popup, not the camp detail panel.
    /// </summary>
    [Fact]
    public void A_finished_camp_battle_opens_its_report_and_a_pvp_battle_its_popup()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("rita", "pw1");
        // The client is not running yet, so this report can reach the UI only through the counts
        // read at login.
        Record(s, player, BattleOutcome.Defeat);
        s.StartClient();
        s.LogInToGame("rita");
        var badge = ReportsBadge(s);
        s.RunUntil(() => badge.Visible && badge.Text == "1", "the unread badge of the earlier report");
        // Without this wait, the next Record could be pushed before the client listens, and the
        // detail panel would never open.
        WaitForSocket(s, player);

        var live = Record(s, player, BattleOutcome.Victory);

        var detail = s.All<BattleReportDetailPanel>().Single();
        s.RunUntil(() => detail.Visible && s.ShowsText("Victory over Level 3 Wildland Lair", detail), "the camp battle's report");
        // live is the stored report object itself, read under the player's lock, so this polls the
        // flag that opening it on the client sets.
        s.RunUntil(() => player.Read(p => live.IsRead), "the opened report marked read");
        s.RunUntil(() => badge.Text == "1", "the badge counting the earlier report only");

        var pvp = new Kingdom.Shared.BattleReportDto { Id = 99, TargetName = "sam's City", Won = false, PlayerLost = 30, EnemyLost = 5 };
        // JsonSerializerOptions.Web serializes with camelCase names.
        ClientSession.OffLoop(() => s.Hub.SendAsync(player.Id, "BattleFinished", JsonSerializer.Serialize(pvp, JsonSerializerOptions.Web)));

        var popup = s.Main.GetNode<Panel>("CanvasLayer/BattleReportPanel");
        s.RunUntil(() => popup.Visible && s.ShowsText("Target: sam's City", popup) && s.ShowsText("💀 DEFEAT", popup), "the PvP battle popup");
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// Seeds PageSize + 1 reports, one past a full page. The counts below expect 21 reports and a
    /// first page of 20, so page 2 holds only the oldest report.
    /// </summary>
    [Fact]
    public void The_reports_list_pages_favorites_deletes_marks_read_and_clears_keeping_favorites()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("lena", "pw1");
        // Even i records a Victory, so with i running from 0 to 20 the reports alternate and both
        // start and end on a Victory.
        for (int i = 0; i < ReportRoutes.PageSize + 1; i++) Record(s, player, i % 2 == 0 ? BattleOutcome.Victory : BattleOutcome.Defeat);
        s.StartClient();
        s.LogInToGame("lena");
        var badge = ReportsBadge(s);
        // The badge comes from the unread counts, not from a loaded page, so it already reads 21
        // before the list is opened.
        s.RunUntil(() => badge.Visible && badge.Text == "21", "the unread badge from the counts");

        s.PressButton("⚔️ Reports");
        var list = s.All<BattleReportListPanel>().Single();
        // Each render replaces this container's children, so every check re-reads them through
        // Rows instead of keeping a list.
        var rows = list.GetNode<VBoxContainer>("VBox/Scroll/RowsVBox");
        s.RunUntil(() => Rows(rows).Count == 20, "the first page");
        ClientSession.Press(list.GetNode<Button>("VBox/PagerRow/NextBtn"));
        s.RunUntil(() => Rows(rows).Count == 1 && s.ShowsText("Page 2", list), "the second page with the oldest report");
        ClientSession.Press(list.GetNode<Button>("VBox/PagerRow/PrevBtn"));
        s.RunUntil(() => Rows(rows).Count == 20, "the first page again");

        // The last stored report must be the one the first row shows, as the favorite check that
        // follows depends on.
        var newest = player.Read(p => p.BattleReports[^1]);
        s.PressButton("☆", Rows(rows)[0]);
        s.RunUntil(() => player.Read(p => newest.IsFavorite), "the newest report favorited");
        s.PressButton("⭐ Favorites", list);
        // Only the newest report is a favorite, so the Favorites tab shows one row with a filled
        // star.
        s.RunUntil(() => Rows(rows).Count == 1 && s.FindButton("★", rows) != null, "the Favorites tab");
        s.PressButton("📋 All", list);
        s.RunUntil(() => Rows(rows).Count == 20, "the All tab");

        // Row 1 is the second newest, not the favorite, so clear-all later still has only
        // non-favorites besides the newest to remove.
        s.PressButton("🗑️", Rows(rows)[1]);
        // Deleting needs a confirming press on the button that appears inside the rows.
        s.PressButton("Delete?", rows);
        // 21 stored minus one is 20. The page drops the row in place and shows 19 rather than
        // refilling from page 2.
        s.RunUntil(() => player.Read(p => p.BattleReports.Count) == 20 && Rows(rows).Count == 19, "one report deleted");

        s.PressButton("✓ Mark all read", list);
        // At zero unread the badge is hidden rather than showing 0.
        s.RunUntil(() => player.Read(p => p.BattleReports.All(r => r.IsRead)) && !badge.Visible, "every report read and the badge gone");
        Assert.True(s.FindButton("✓ Mark all read", list)!.Disabled);

        // Clear all also asks for a confirming press.
        s.PressButton("🗑️ Clear all", list);
        s.PressButton("🗑️ Delete", list);
        // 20 stored minus the one favorite is the 19 cleared, leaving one row.
        s.RunUntil(() => s.ShowsText("Cleared 19 non-favorite report(s). Favorites were kept.", list) && Rows(rows).Count == 1, "the clear-all result");
        // Comparing against the same stored object proves the favorite is the only report left.
        Assert.Equal(new[] { newest }, player.Read(p => p.BattleReports.ToArray()));
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// The first monster camp gets the type and level that Record writes, and the test waits for
    /// the map to cache it before Attack again is pressed from the report.
    /// </summary>
    [Fact]
    public void A_report_opened_from_the_list_is_read_favorited_shared_and_attacked_again()
    {
        using var s = new ClientSession();
        var camp = s.Store.WildNodes.First(n => n.NodeType == WorldNodeType.MonsterCamp);
        camp.CampTypeId = "wildland_lair";
        camp.CampLevel = 3;
        var player = s.Store.GetOrCreate("mira", "pw1");
        var report = Record(s, player, BattleOutcome.Victory);
        s.StartClient();
        s.LogInToGame("mira");
        s.RunUntil(() => s.Main.CachedWorldNodes.Any(n => n.Id == camp.Id), "the world map's camps");

        var detail = ViewNewestReport(s, "Victory over Level 3 Wildland Lair");
        s.RunUntil(() => player.Read(p => report.IsRead), "the report marked read");

        s.PressButton("☆ Favorite", detail);
        s.RunUntil(() => s.FindButton("★ Favorited", detail) != null && player.Read(p => report.IsFavorite), "the report favorited");

        s.PressButton("💬 Share to Chat", detail);
        s.PressButton("🚩 Alliance", detail);
        // Without an alliance the share is refused in the panel, and the report gets no share
        // token.
        s.RunUntil(() => s.ShowsText("Join an alliance to share reports in Alliance chat.", detail), "the refusal without an alliance");
        Assert.Null(player.Read(p => report.ShareToken));

        // World sharing needs no alliance. It gives the report a token and posts one World chat
        // card.
        ShareToWorld(s, detail);
        var card = s.Store.WorldChat.Single();
        // The card points at the report through the very token the report now stores.
        Assert.Equal(player.Read(p => report.ShareToken), card.ShareToken);
        Assert.Equal("Wildland Lair", card.SharedReportTargetName);

        s.PressButton("⚔️ Attack again", detail);
        var planner = s.All<CampPreviewPanel>().Single();
        // Attack again replaces the detail panel with the camp planner.
        s.RunUntil(() => planner.Visible && !detail.Visible, "the camp planner for the same camp");
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// A card in chat opens the report read-only, without a delete button. Once the owner deletes
    /// the report, the same card's View shows a not-found message in the same panel.
    /// </summary>
    [Fact]
    public void A_report_shared_in_chat_opens_read_only_from_its_card_until_it_is_deleted()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("nora", "pw1");
        Record(s, player, BattleOutcome.Defeat);
        s.StartClient();
        s.LogInToGame("nora");
        var detail = ViewNewestReport(s, "Defeat at Level 3 Wildland Lair");
        ShareToWorld(s, detail);

        var chat = s.Main.GetNode<Control>("CanvasLayer/ChatPanel");
        // Pressing the toggle while the chat is already open would close it, so it is pressed only
        // when hidden.
        if (!chat.Visible) s.PressButton("💬 Chat / Log");
        s.RunUntil(() => s.ShowsText("nora shared a report:", chat), "the report card in World chat");
        s.PressButton("View", chat);
        s.RunUntil(() => detail.Visible && s.ShowsText("Read-Only Shared Report · Shared by nora", detail)
            && s.ShowsText("Defeat at Lv.3 Wildland Lair (nora)", detail), "the read-only shared report");
        // The read-only view offers no delete.
        Assert.Null(s.FindButton("🗑️ Delete", detail));

        // Reopening the owner's copy from the list brings the delete button back.
        ViewNewestReport(s, "Defeat at Level 3 Wildland Lair");
        s.PressButton("🗑️ Delete", detail);
        s.PressButton("🗑️ Confirm Delete", detail);
        // A successful delete also closes the detail panel.
        s.RunUntil(() => player.Read(p => p.BattleReports.Count) == 0 && !detail.Visible, "the report deleted and its view closed");

        // The card stays in chat after its report is gone.
        s.PressButton("View", chat);
        s.RunUntil(() => s.ShowsText("Shared battle report could not be found.", detail), "the card of a deleted report");
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// One hero in group 0 and 20 spearmen attack a standing level-10 camp, and the expected header
    /// says the battle is lost. The hero must still gain EXP, and the report must show exactly the
    /// amount stored on the hero.
    /// </summary>
    [Fact]
    public void A_lost_camp_battles_report_shows_the_exp_its_hero_was_credited_with()
    {
        using var s = new ClientSession();
        var camp = s.Store.StandingWildNodes().First(n => n.NodeType == WorldNodeType.MonsterCamp && n.Level == 10);
        var player = s.Store.GetOrCreate("vera", "pw1");
        player.Update(p =>
        {
            HeroTests.Own(p, "ember");
            // The group's other three slots are left empty.
            p.StarwardenGroups[0] = new StarwardenGroupDto { Id = 0, Name = "Vanguard", HeroIds = ["ember", "", "", ""] };
        });
        WorldTests.PlayNear(s, player, camp, spearmen: 20);

        WorldTests.ClickNode(s, camp.Id);
        WorldTests.Attack(s);
        s.RunUntil(() => player.Read(p => p.BattleReports.Count) == 1, "the camp battle's report");
        var ember = player.Heroes.OwnedHeroes[0];
        // Exp above zero shows the lost battle still credited the hero.
        Assert.True(ember.Exp > 0);

        var detail = ViewNewestReport(s, $"Defeat at Level 10 {camp.CampDisplayName}");
        // The expected text formats the hero's stored Exp with N0, so the panel must show the
        // amount the server credited.
        s.RunUntil(() => s.ShowsText("Ember", detail) && s.ShowsText($"⭐ +{ember.Exp:N0} EXP", detail), "the hero's credited EXP");
        s.AssertNoCallbackErrors();
    }

    /// <summary>
    /// The report is cleared on the server while its detail is open on the client, so the delete
    /// the client then sends finds nothing.
    /// </summary>
    [Fact]
    public void Deleting_a_report_already_gone_from_the_server_is_refused()
    {
        using var s = new ClientSession();
        var player = s.Store.GetOrCreate("omar", "pw1");
        Record(s, player, BattleOutcome.Victory);
        s.StartClient();
        s.LogInToGame("omar");
        var detail = ViewNewestReport(s, "Victory over Level 3 Wildland Lair");

        // Cleared meanwhile from another device.
        player.Update(p => p.BattleReports.Clear());
        s.PressButton("🗑️ Delete", detail);
        s.PressButton("🗑️ Confirm Delete", detail);

        // The panel still shows the report, but the server refuses the delete and the panel
        // reports the failure.
        s.RunUntil(() => s.ShowsText("Failed to delete battle report.", detail), "the refused delete");
        s.AssertNoCallbackErrors();
    }

    /// <summary>Writes a level-3 Wildland Lair battle's report for the player as the camp battle does.</summary>
    private static StoredBattleReport Record(ClientSession s, Player player, BattleOutcome outcome) =>
        ClientSession.OffLoop(() => ReportRoutes.RecordAsync(player, s.Hub, new CampBattleReportDto(
            Guid.NewGuid(), "Wildland Lair", outcome, new(), new(), new(), string.Empty, DateTime.UtcNow,
            Level: 3, CampTypeId: "wildland_lair", PlayerTroopsLost: 12, EnemyTroopsDefeated: 40, ExpGained: 120)));

    /// <summary>Opens the list from the HUD, presses the newest row's View and waits for the detail's header.</summary>
    private static BattleReportDetailPanel ViewNewestReport(ClientSession s, string header)
    {
        s.PressButton("⚔️ Reports");
        s.PressButton("View", s.All<BattleReportListPanel>().Single());
        var detail = s.All<BattleReportDetailPanel>().Single();
        // The detail panel is one reused node, so visibility alone could match an earlier report;
        // the header text confirms this one.
        s.RunUntil(() => s.ShowsText(header, detail), $"the report '{header}'");
        return detail;
    }

    private static void ShareToWorld(ClientSession s, BattleReportDetailPanel detail)
    {
        // Share to Chat reveals the channel buttons. Waiting for the confirmation means the token
        // and chat card exist before the caller checks them.
        s.PressButton("💬 Share to Chat", detail);
        s.PressButton("🌍 World", detail);
        s.RunUntil(() => s.ShowsText("Shared to World chat!", detail), "the share confirmation");
    }

    private static void WaitForSocket(ClientSession s, Player player) =>
        s.RunUntil(() => ClientSession.OffLoop(() => s.Hub.PushStateAsync(player)) > 0, "the client's WebSocket");

    /// <summary>
    /// The unread badge is a Label child of the HUD's Reports button.
    /// </summary>
    private static Label ReportsBadge(ClientSession s) => s.FindButton("⚔️ Reports")!.GetNode<Label>("UnreadBadge");

    /// <summary>The list's rows (those a re-render let go are freed at the end of the frame).</summary>
    private static List<Node> Rows(VBoxContainer rows) => rows.GetChildren().ToList();
}
