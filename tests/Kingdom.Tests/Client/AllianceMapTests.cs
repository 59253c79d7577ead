/*
 * Runs the real client against the test server to check how alliance territory and diplomacy reach
 * the world map. Each test seeds the store directly, then starts the client, logs one player in,
 * presses buttons by their shown text and waits with RunUntil until the store, the renderer's zone
 * tooltip or the map's node buttons show the expected state. Moves by the second player go through
 * Post, an HTTP call authorised with a token the store issues and run off the client's loop. Every
 * test that drives the client ends with AssertNoCallbackErrors.
 */
using System.Net.Http.Json;
using Godot;
using Kingdom.GameServer;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Territory;
using Xunit;

namespace Kingdom.Tests.Client;

/// <summary>
/// The alliances on the world map through the real client: a banner reinforced by march from the
/// hub, the zones an alliance holds, and the map recoloured as two alliances' standing changes.
/// </summary>
[Collection(ClientCollection.Name)]
public sealed class AllianceMapTests
{
    [Fact]
    public void A_banners_Reinforce_sends_the_world_maps_march_whose_troops_stay_in_its_garrison_until_it_is_dismantled_and_the_map_shows_the_zone_held()
    {
        // uma's alliance holds a banner placed straight into the store, with no claim request and
        // no cost.
        using var s = new ClientSession();
        var uma = s.Store.GetOrCreate("uma", "pw1");
        var banner = Claim(s, s.Store.CreateAlliance(uma, "Order of the Star", "STAR"), uma);
        // AddTroops gets the difference to 100, so uma ends with exactly 100 knights whatever she
        // started with: from 30 it adds 70. Both the state's city and its map node are moved 120
        // units east of the banner, so the two agree on where the march starts.
        uma.Update(p =>
        {
            WorldRoutes.AddTroops(p.State, TroopType.Knights, 100 - p.State.KnightsCount);
            (p.State.City.WorldX, p.State.City.WorldY) = (banner.WorldX + 120, banner.WorldY);
            (p.CityNode.WorldX, p.CityNode.WorldY) = (banner.WorldX + 120, banner.WorldY);
        });
        s.StartClient();
        s.LogInToGame("uma");
        // Pressing before the client reports all 100 knights could send a smaller march than the
        // asserts below expect.
        s.RunUntil(() => s.Main.GetAvailableTroopCount(TroopType.Knights) == 100, "the server's troops in the client");

        // Hub, Territory tab, the banner's Reinforce, the full count, then the send: Reinforce
        // Banner launches the march with the count the press before it set.
        s.PressButton("🛡️ Alliance");
        s.PressButton("🚩 Territory");
        s.PressButton("🛡️ Reinforce");
        s.PressButton("Send All / Fill Max");
        s.PressButton("🛡️ Reinforce Banner");

        // One garrison entry means the march arrived and was stationed; its 100 units and uma's
        // zero knights show every troop left the city.
        s.RunUntil(() => AllianceTerritoryRoutes.Garrison(s.Store, banner).Count == 1, "the march stationed at the banner");
        Assert.Equal(100, AllianceTerritoryRoutes.Garrison(s.Store, banner).Single().March.UnitCount);
        Assert.Equal(0, uma.Read(p => p.State.KnightsCount));
        // The map learns of the garrison on its own: the banner's node button must list uma among
        // its occupiers.
        s.RunUntil(() => WorldTests.NodeButtons(s).Any(b => b.NodeData.Id == banner.NodeId && b.NodeData.OccupyingPlayerNames.Contains("uma")), "the garrison on the map's banner");
        WorldTests.ClickNode(s, banner.NodeId);
        // 1/5 counts stationed marches against the garrison's march limit, the limit the refusal
        // test fills to 5/5.
        s.RunUntil(() => s.ShowsText("🛡️ Garrison: 100 troops across 1/5 marches (uma)"), "the garrison on the banner's node");
        // uma is a member, so the zone tooltip marks STAR as her own alliance.
        Assert.Contains("[STAR] Order of the Star (Your Alliance)", Renderer(s).GetZoneTooltipText(banner.ZoneId));

        s.PressButton("🛡️ Alliance");
        s.PressButton("🚩 Territory");
        // Dismantling frees both the zone, shown Unclaimed again, and the garrison, whose only
        // march turns for home.
        s.PressButton("🗑️ Dismantle");
        s.RunUntil(() => Renderer(s).GetZoneTooltipText(banner.ZoneId).Contains("Unclaimed"), "the zone free again on the map");
        s.RunUntil(() => uma.Read(p => p.State.ActiveMarches.Single().State) == MarchState.ReturningHome, "the garrison marching home");
        s.AssertNoCallbackErrors();
    }

    [Fact]
    public void The_map_recolours_the_other_alliances_zone_and_city_as_they_become_allies_go_to_war_and_agree_a_ceasefire()
    {
        using var s = new ClientSession();
        // uma founds STAR and vic founds VIC; SeenAs looks for VIC's name on the map.
        var (uma, vic, ours, theirs) = TwoAlliances(s);
        // Adding the cumulative XP of level 6 lifts each new alliance to level 6; ours also gets
        // 6000 funds, which declaring war draws on (the hub's diplomacy test sees 1000 left).
        ours.Update(a => { a.AddXp(AllianceLevelTable.GetLevel(6).CumulativeXpRequired); a.Funds = 6000; });
        theirs.Update(a => a.AddXp(AllianceLevelTable.GetLevel(6).CumulativeXpRequired));
        // Only vic's alliance holds a zone, so SeenAs watches that zone and vic's city as uma's
        // view of VIC changes.
        int zoneId = Claim(s, theirs, vic).ZoneId;
        s.StartClient();
        s.LogInToGame("uma");
        // Leaves the city view; SeenAs reads the world map renderer and its node buttons.
        ClientSession.Press(s.Main.GetNode<Button>("CanvasLayer/BottomBar/SwitchViewButton"));
        // Before any proposal the two alliances are Neutral to each other.
        SeenAs(s, zoneId, ViewerRelation.Neutral);

        s.PressButton("🛡️ Alliance");
        s.PressButton("🕊️ Diplomacy");
        s.PressButton("📜 Propose / Set");
        s.RunUntil(() => s.Store.AllianceRelations.Any(r => r.ProposedStatus == DiplomacyStatus.Ally), "the Ally proposal");
        // vic has no client here, so he confirms over HTTP; the store holds exactly one relation,
        // whose id the request carries.
        Post(s, vic, "/api/alliance/diplomacy/confirm", new ConfirmDiplomacyRequest(Guid.NewGuid(), s.Store.AllianceRelations.Single().Id));
        SeenAs(s, zoneId, ViewerRelation.Ally);

        // The End Treaty button comes only with a refreshed Diplomacy tab, so Refresh is pressed
        // until it appears.
        AllianceTwoTests.PressUntil(s, "🔄 Refresh", () => s.FindButton("✖ End Treaty") != null, "the treaty's End button");
        s.PressButton("✖ End Treaty");
        // War is declared only after the store shows the treaty ended.
        s.RunUntil(() => s.Store.AllianceRelations.Single().Status == DiplomacyStatus.Neutral, "the treaty ended");
        s.PressButton("🔥 Declare War");
        SeenAs(s, zoneId, ViewerRelation.AtWar);

        s.PressButton("🕊️ Propose Ceasefire");
        // One endpoint both proposes and accepts a ceasefire: uma's side proposed, so vic's call
        // accepts and the relation goes back to Neutral.
        s.RunUntil(() => s.Store.AllianceWars.Single().CeasefireProposedByAllianceId == ours.Id, "the ceasefire proposed");
        Post(s, vic, "/api/alliance/war/ceasefire", new ProposeOrAcceptCeasefireRequest(Guid.NewGuid(), s.Store.AllianceWars.Single().Id));
        SeenAs(s, zoneId, ViewerRelation.Neutral);
        s.AssertNoCallbackErrors();
    }

    /// <summary>No client control reaches these: the node modal offers Reinforce only on the player's own alliance's banners, and not on a full garrison.</summary>
    [Fact]
    public void Reinforcing_another_alliances_banner_or_a_full_garrison_is_refused()
    {
        using var s = new ClientSession();
        var (uma, vic, ours, _) = TwoAlliances(s);
        // The banner is ours; both players then get exactly 50 knights, the size of the request
        // below, which is posted first as vic and then as uma.
        var banner = Claim(s, ours, uma);
        foreach (var player in new[] { uma, vic }) player.Update(p => WorldRoutes.AddTroops(p.State, TroopType.Knights, 50 - p.State.KnightsCount));
        var reinforce = new LaunchMarchRequest { TargetNodeId = banner.NodeId, MarchType = MarchType.Reinforce, TroopType = TroopType.Knights, UnitCount = 50 };

        // vic belongs to VIC, not STAR, so the server refuses before looking at the garrison.
        Assert.Contains("Only your own alliance's banners can be reinforced.", Post(s, vic, "/api/world/march", reinforce, expectSuccess: false));
        // Fills uma's marches with as many Completed Reinforce marches at the banner as the
        // garrison allows, ids -1, -2 and onward; the refusal's 5/5 shows completed marches still
        // count as stationed.
        uma.Update(p => p.State.ActiveMarches.AddRange(Enumerable.Range(1, ZoneRules.GetMaxBannerReinforceMarches()).Select(id => new MarchDto
        {
            Id = -id, TargetId = banner.NodeId, MarchType = MarchType.Reinforce, State = MarchState.Completed, UnitCount = 10,
        })));
        Assert.Contains("This banner's garrison is full (5/5 marches).", Post(s, uma, "/api/world/march", reinforce, expectSuccess: false));
        // The refused launch took none of uma's 50 knights.
        Assert.Equal(50, uma.Read(p => p.State.KnightsCount));
    }

    /// <summary>
    /// Both players are created first; each then founds one alliance, STAR for uma and VIC for vic.
    /// </summary>
    private static (Player Uma, Player Vic, Alliance Ours, Alliance Theirs) TwoAlliances(ClientSession s)
    {
        var uma = s.Store.GetOrCreate("uma", "pw1");
        var vic = s.Store.GetOrCreate("vic", "pw1");
        return (uma, vic, s.Store.CreateAlliance(uma, "Order of the Star", "STAR"), s.Store.CreateAlliance(vic, "Vic's Band", "VIC"));
    }

    /// <summary>A banner of the alliance at the centre of the first zone outside the Dark Realm that a march may reach.</summary>
    internal static AllianceBanner Claim(ClientSession s, Alliance alliance, Player placedBy)
    {
        // Always the first territory in generator order that lies outside the Dark Realm and whose
        // centre, cut to whole units, is not a blocked march destination, so every call picks the
        // same zone.
        var zone = WorldMapGenerator.Territories.First(t => !t.IsDarkRealm && !WorldMapGenerator.IsMarchDestinationBlocked((int)t.CenterX, (int)t.CenterY, out _));
        // The id comes from the store's counter; the banner sits at the zone's centre and no funds
        // or request are involved.
        var banner = new AllianceBanner { Id = s.Store.NextBannerId(), AllianceId = alliance.Id, ZoneId = zone.Id, WorldX = (int)zone.CenterX, WorldY = (int)zone.CenterY, PlacedByPlayerId = placedBy.Id };
        s.Store.Banners.Add(banner);
        return banner;
    }

    /// <summary>Runs frames until the map shows vic's zone and vic's city in the relation's colours and name.</summary>
    private static void SeenAs(ClientSession s, int zoneId, ViewerRelation relation)
    {
        // The expected name is read from RelationColors with the current colorblind setting rather
        // than written out, so it follows either palette.
        var style = RelationColors.GetStyle(relation, GameSettings.ColorblindPalette);
        s.RunUntil(() => Renderer(s).GetZoneTooltipText(zoneId).Contains($"[VIC] Vic's Band ({style.DisplayName})"), $"vic's zone shown as {style.DisplayName}");
        // Both the node's relation and the flag drawn on it must match; a city with no
        // AllianceFlag child gives null and keeps the wait going.
        s.RunUntil(() => WorldTests.NodeButtons(s).Any(b => b.NodeData.OwnerName == "vic" && b.NodeData.ViewerRelation == relation
            && b.GetNodeOrNull<FlagView>("AllianceFlag")?.Relation == relation), $"vic's city flying the {style.DisplayName} flag");
    }

    /// <summary>
    /// Single fails the test if the client holds no world map renderer or more than one.
    /// </summary>
    private static WorldMapRenderer Renderer(ClientSession s) => s.All<WorldMapRenderer>().Single();

    /// <summary>Posts as the player off the client's loop; returns the answer's body after checking it succeeded or was refused as expected.</summary>
    private static string Post(ClientSession s, Player player, string path, object body, bool expectSuccess = true) => ClientSession.OffLoop(async () =>
    {
        // A fresh HttpClient per call; the bearer token comes straight from the store, so the
        // player needs no login or client of his own.
        using var http = new HttpClient { BaseAddress = new Uri(s.ServerUrl) };
        http.DefaultRequestHeaders.Authorization = new("Bearer", s.Store.IssueToken(player));
        var response = await http.PostAsJsonAsync(path, body);
        string answer = await response.Content.ReadAsStringAsync();
        // The body is the assert message, so a wrong outcome shows the server's own words; a
        // refused call hands that body back for the caller's Contains check.
        Assert.True(response.IsSuccessStatusCode == expectSuccess, answer);
        return answer;
    });
}
