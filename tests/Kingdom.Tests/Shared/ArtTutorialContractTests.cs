using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Content;
using Kingdom.Shared.Territory;
using Kingdom.Shared.Tutorial;
using Xunit;

namespace Kingdom.Tests.Shared;

public class ArtTutorialContractTests
{
    [Fact]
    public void BuildingArtMapDefaults_DefaultMapIsValid_AndResolvesTheTierForALevel()
    {
        var map = BuildingArtMapDefaults.BuildDefaultMap();
        Assert.Equal((true, null), BuildingArtMapDefaults.Validate(map));
        Assert.All(CityBuildingRules.BuildMenuGroups.SelectMany(g => g.Types).Append(BuildingType.Castle),
            t => Assert.NotNull(BuildingArtMapDefaults.ResolveAssetName(map, t, 1)));

        Assert.Equal("castle_tier_3", BuildingArtMapDefaults.ResolveAssetName(map, BuildingType.Castle, 25));
        Assert.Equal("castle_tier_5", BuildingArtMapDefaults.ResolveAssetName(map, BuildingType.Castle, 60));
        Assert.Equal("building_farm_tier_1", BuildingArtMapDefaults.ResolveAssetName(map, BuildingType.Farm, 0));
        Assert.Equal("building_farm", BuildingArtMapDefaults.ResolveAssetName(map, BuildingType.Farm, 30));
        Assert.Null(BuildingArtMapDefaults.ResolveAssetName(null, BuildingType.Farm, 3));
        Assert.Null(BuildingArtMapDefaults.ResolveAssetName(new BuildingArtMapDto(1, new() { ["Castle"] = [new(1, "c")] }), BuildingType.Farm, 3));
    }

    [Theory]
    [InlineData("version", "version 0")]
    [InlineData("empty", "null or empty")]
    [InlineData("start", "must start at MinLevel 1")]
    [InlineData("order", "not strictly ascending")]
    [InlineData("level", "exceeds GameConstants.MaxLevel")]
    [InlineData("asset", "does not match")]
    [InlineData("tiers", "empty tier list")]
    public void BuildingArtMapDefaults_Validate_RefusesBrokenMaps(string change, string reason)
    {
        List<BuildingArtTierDto> tiers = change switch
        {
            "start" => [new(2, "farm")],
            "order" => [new(1, "farm"), new(10, "farm_2"), new(10, "farm_3")],
            "level" => [new(1, "farm"), new(61, "farm_2")],
            "asset" => [new(1, "Farm-Art")],
            "tiers" => [],
            _ => [new(1, "farm")],
        };
        var map = new BuildingArtMapDto(change == "version" ? 0 : 1, change == "empty" ? [] : new() { ["Farm"] = tiers });
        var (ok, why) = BuildingArtMapDefaults.Validate(map);
        Assert.False(ok);
        Assert.Contains(reason, why);
    }

    [Fact]
    public void BuildingArtMapDefaults_Validate_ReportsAndSkipsUnknownBuildings()
    {
        var unknown = new List<string>();
        var map = new BuildingArtMapDto(2, new() { ["castle"] = [], ["Farm"] = [new(1, "farm")] });
        Assert.True(BuildingArtMapDefaults.Validate(map, unknown.Add).ok);
        Assert.Equal(["castle"], unknown);
    }

    [Fact]
    public void TutorialSteps_WalkTheScriptInOrder_AndGateWidgetsPerStep()
    {
        var ids = new List<string>();
        for (var step = TutorialSteps.First; step != null; step = TutorialSteps.NextAfter(step.Id)) ids.Add(step.Id);
        Assert.Equal(["welcome", "resources", "upgrade_castle", "upgrade_farm", "attack_camp"], ids);
        Assert.Equal(TutorialSteps.All.Select(s => s.Id), ids);

        Assert.Equal(2, TutorialSteps.Index("upgrade_castle"));
        Assert.Equal(-1, TutorialSteps.Index("Upgrade_Castle"));
        Assert.Null(TutorialSteps.GetById("nope"));
        Assert.Null(TutorialSteps.NextAfter(null));
        Assert.True(TutorialSteps.IsKnown("attack_camp"));
        Assert.False(TutorialSteps.IsKnown(""));

        var castle = TutorialSteps.GetById(TutorialSteps.StepUpgradeCastleId);
        Assert.True(TutorialSteps.IsAllowed(castle, TutorialSteps.TargetCityCastle));
        Assert.False(TutorialSteps.IsAllowed(castle, TutorialSteps.TargetCityFarm));
        Assert.False(TutorialSteps.IsAllowed(castle, "City.building.Castle"));
        // An info step allows no widget, not even the one it highlights.
        Assert.False(TutorialSteps.IsAllowed(TutorialSteps.First, TutorialSteps.First.TargetKey));
        Assert.False(TutorialSteps.IsAllowed(null, TutorialSteps.TargetCityCastle));
    }

    [Fact]
    public void DtoContracts_RoundTripFromServerJsonToTheClientsCaseInsensitiveReader()
    {
        var client = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var state = new GameStateDto
        {
            Player = new PlayerDto { Id = 7, DisplayName = "Aldric", AllianceId = 3, Permissions = ["chat"], TutorialStep = "resources" },
            Resources = new ResourcesDto { Food = 1200.5, Diamonds = 40, LastCalculatedAt = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) },
            TroopCounts = new() { [(int)TroopType.Bowmen] = 30 },
        };
        var back = JsonSerializer.Deserialize<GameStateDto>(JsonSerializer.Serialize(state), client)!;
        Assert.Equal((7, "Aldric", 3, "resources"), (back.Player.Id, back.Player.DisplayName, back.Player.AllianceId!.Value, back.Player.TutorialStep));
        Assert.Equal((1200.5, 40.0, state.Resources.LastCalculatedAt), (back.Resources.Food, back.Resources.Diamonds, back.Resources.LastCalculatedAt));
        Assert.Equal(30, back.TroopCounts[(int)TroopType.Bowmen]);

        var zone = new WorldZoneDto(12, 3, "RK", "Rich Kings", null, ViewerRelation.Ally, ZoneCorruptionState.Tainted, 5, BannerState.Establishing);
        var zoneJson = JsonSerializer.Serialize(zone);
        Assert.Contains("\"ViewerRelation\":1", zoneJson);
        Assert.Equal(zone, JsonSerializer.Deserialize<WorldZoneDto>(zoneJson, client));

        // The client documents the envelope as { payloadJson, signatureBase64, keyId }.
        var envelope = JsonSerializer.Deserialize<ContentEnvelopeDto>("""{"payloadJson":"{}","signatureBase64":"c2ln","keyId":"k1","algorithm":"Ed25519"}""", client)!;
        Assert.Equal(new ContentEnvelopeDto("k1", "Ed25519", "{}", null, "c2ln"), envelope);
    }
}
