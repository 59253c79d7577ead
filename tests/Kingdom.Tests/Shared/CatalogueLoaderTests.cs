using System.Text;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Camps;
using Kingdom.Shared.Capital;
using Kingdom.Shared.Quests;
using Kingdom.Shared.Territory;
using Xunit;

namespace Kingdom.Tests.Shared;

[Collection(CatalogueCollection.Name)]
public class CatalogueLoaderTests
{
    private static readonly string[] WildernessCamps = ["wildland_lair", "brigand_hold", "relic_vault", "voidspawn_rift"];

    [Fact]
    public void CampDefinitionLoader_ReturnsTheShippedCamps_WithRingTargetsAndPopulationSettings()
    {
        Assert.Equal([.. WildernessCamps, "starfall_crater", "corruption_heart"], CampDefinitionLoader.GetAllCamps().Select(c => c.Id));
        var vault = CampDefinitionLoader.Get("RELIC_VAULT")!;
        Assert.Equal(0.25, vault.MagicDamageTakenModifier);
        Assert.Equal(TroopType.Mages, vault.UnitTemplates[1].TroopType);
        Assert.True(CampDefinitionLoader.GetCamp("corruption_heart")!.RallyOnly);
        Assert.Null(CampDefinitionLoader.GetCamp("no_camp"));

        Assert.Equal(40, CampDefinitionLoader.GetRingTargets()[1]["wildland_lair"]);
        var pop = CampDefinitionLoader.GetPopulationDefaults();
        Assert.Equal(200, pop.MaxSpawnsPerTick);
        Assert.Equal((8, 20), pop.GetRingLevelBand(2));
        Assert.Equal(30, pop.GetRingMinimum(9));
    }

    [Fact]
    public void CampPopulation_PicksOnlyWeightedWildernessTypes_AndLevelsInsideTheRingBand()
    {
        var rng = new Random(11);
        var ring1 = Enumerable.Range(0, 200).Select(_ => CampDefinitionLoader.PickWeightedCampTypeForRing(1, rng)).ToHashSet();
        Assert.Equal(["brigand_hold", "wildland_lair"], ring1.Order());
        // Rings outside 1–4 clamp to the nearest ring.
        var ring9 = Enumerable.Range(0, 200).Select(_ => CampDefinitionLoader.PickWeightedCampTypeForRing(9, rng)).ToHashSet();
        Assert.Equal(["relic_vault", "voidspawn_rift"], ring9.Order());

        var brigand = CampDefinitionLoader.GetCamp("brigand_hold")!;
        var rift = CampDefinitionLoader.GetCamp("voidspawn_rift")!;
        for (int i = 0; i < 100; i++)
        {
            Assert.InRange(CampDefinitionLoader.PickRandomLevelForRingAndType(2, brigand, rng), 8, 20);
            // Ring 1 (1–10) and the rift (15–30) do not overlap: the type's own range is used.
            Assert.InRange(CampDefinitionLoader.PickRandomLevelForRingAndType(1, rift, rng), 15, 30);

            var (type, level) = CampDefinitionLoader.PickCampTypeAndLevelForCastle(1, 12, 3, 2, rng);
            var def = CampDefinitionLoader.GetCamp(type)!;
            Assert.InRange(level, Math.Max(9, def.LevelMin), Math.Min(14, def.LevelMax));
        }

        Assert.True(CampDefinitionLoader.IsExcludedFromAutoPopulation("Starfall_Crater"));
        Assert.True(CampDefinitionLoader.IsExcludedFromAutoPopulation(""));
        Assert.False(CampDefinitionLoader.IsExcludedFromAutoPopulation("relic_vault"));
    }

    [Fact]
    public void CampDefinitionLoader_AppliesValidStreamedCamps_RefusesBadOnes_AndResets()
    {
        const string valid = """{"campTypes":[{"id":"ice_den","levelMin":2,"levelMax":9,"unitTemplates":[{"unitId":"yeti","troopType":"Shieldmen","countBase":5}]}]}""";
        try
        {
            Assert.True(CampDefinitionLoader.TryApplyStreamedDisplayData(Encoding.UTF8.GetBytes(valid), out var error), error);
            var den = Assert.Single(CampDefinitionLoader.GetAllCamps());
            Assert.Equal(("ice_den", "yeti", TroopType.Knights), (den.DisplayName, den.UnitTemplates[0].DisplayName, den.UnitTemplates[0].TroopType));
        }
        finally
        {
            CampDefinitionLoader.ResetToEmbeddedDefaults();
        }
        Assert.Equal(6, CampDefinitionLoader.GetAllCamps().Count);

        foreach (var bad in new[]
                 {
                     """{"campTypes":[]}""",
                     """{"campTypes":[{"id":"a","levelMin":0,"levelMax":5,"unitTemplates":[{"unitId":"u"}]}]}""",
                     """{"campTypes":[{"id":"a","levelMin":1,"levelMax":5}]}""",
                     """{"campTypes":[{"id":"a","levelMin":1,"levelMax":5,"unitTemplates":[{"unitId":"u"},{"unitId":"U"}]}]}""",
                 })
        {
            Assert.False(CampDefinitionLoader.TryApplyStreamedDisplayData(Encoding.UTF8.GetBytes(bad), out var reason));
            Assert.False(string.IsNullOrEmpty(reason));
            Assert.Equal(6, CampDefinitionLoader.GetAllCamps().Count);
        }
    }

    [Fact]
    public void ResourceNodeDefinitionLoader_ReadsTheShippedWeights_AndPicksLevelsAndTypes()
    {
        var d = ResourceNodeDefinitionLoader.GetPopulationDefaults();
        Assert.Equal((30, 30, 25, 12, 3), (d.WeightFood, d.WeightWood, d.WeightStone, d.WeightIron, d.WeightDiamonds));
        Assert.Equal(180, d.GlobalCap);

        var rng = new Random(5);
        for (int i = 0; i < 100; i++)
        {
            Assert.InRange(ResourceNodeDefinitionLoader.PickNodeLevelForCastle(5, rng), 4, 7);
            Assert.InRange(ResourceNodeDefinitionLoader.PickNodeLevelForCastle(60, rng), 59, 60);
            Assert.InRange(ResourceNodeDefinitionLoader.PickNodeLevelForCastle(-3, rng), 1, 3);
        }

        Assert.Equal(ResourceType.Iron, ResourceNodeDefinitionLoader.PickWeightedResourceType(0, -5, 0, 4, 0, rng));
        Assert.Equal(ResourceType.Diamonds, ResourceNodeDefinitionLoader.PickWeightedResourceType(0, 0, 0, 0, 9, rng));
        Assert.Equal(ResourceType.Food, ResourceNodeDefinitionLoader.PickWeightedResourceType(0, 0, 0, 0, 9, rng, allowDiamonds: false));
        var all = Enumerable.Range(0, 500).Select(_ => ResourceNodeDefinitionLoader.PickWeightedResourceType(
            d.WeightFood, d.WeightWood, d.WeightStone, d.WeightIron, d.WeightDiamonds, rng)).ToHashSet();
        Assert.Equal(5, all.Count);
    }

    [Fact]
    public void AllianceDefinitionLoader_ReturnsTechShopAndQuests_LookedUpTrimmedAndIgnoringCase()
    {
        Assert.Equal(5, AllianceDefinitionLoader.GetAllTechs().Count);
        var ops = AllianceDefinitionLoader.GetTech(" BARRACKS_OPS ")!;
        Assert.Equal(("fortress_train", 3), (ops.PrerequisiteTechId, ops.PrerequisiteLevel));
        // Base plus one step per level above the first; levels below 1 cost the base.
        Assert.Equal(new AllianceTechLevelSpec(4, 2000 + 3 * 1500, 1000 + 3 * 750, 120 + 3 * 90), ops.GetLevelSpec(4));
        Assert.Equal(2000, ops.GetRequiredPointsForLevel(-2));

        Assert.Equal(500, AllianceDefinitionLoader.GetShopItem("muster_writ")!.HonorCost);
        Assert.Equal(4, AllianceDefinitionLoader.GetAllShopItems().Count);
        Assert.Equal("weekly", AllianceDefinitionLoader.GetQuest("weeklyattacks")!.Period);
        Assert.Equal(4, AllianceDefinitionLoader.GetAllQuests().Count);
        Assert.Null(AllianceDefinitionLoader.GetTechNode(""));
        Assert.Null(AllianceDefinitionLoader.GetShopItem("nothing"));
    }

    [Fact]
    public void AllianceDefinitionLoader_AppliesStreamedCategoriesIndependently_AndRefusesBadValues()
    {
        var shop = Encoding.UTF8.GetBytes("""{"items":[{"id":"banner_cloth","honorPrice":50}]}""");
        try
        {
            Assert.True(AllianceDefinitionLoader.TryApplyStreamedDisplayData([], shop, [], out var error), error);
            Assert.Equal("banner_cloth", Assert.Single(AllianceDefinitionLoader.GetAllShopItems()).Id);
            Assert.Equal(5, AllianceDefinitionLoader.GetAllTechNodes().Count);
        }
        finally
        {
            AllianceDefinitionLoader.ResetToEmbeddedDefaults();
        }
        Assert.Equal(4, AllianceDefinitionLoader.GetAllShopItems().Count);

        Assert.False(AllianceDefinitionLoader.TryApplyStreamedDisplayData(Encoding.UTF8.GetBytes("""{"nodes":[{"id":"t","maxLevel":0}]}"""), [], [], out var techError));
        Assert.Contains("out-of-range", techError);
        Assert.False(AllianceDefinitionLoader.TryApplyStreamedDisplayData([], Encoding.UTF8.GetBytes("""{"items":[{"id":"i","honorPrice":-1}]}"""), [], out _));
        Assert.False(AllianceDefinitionLoader.TryApplyStreamedDisplayData([], [], Encoding.UTF8.GetBytes("""{"quests":[{"id":"q","targetCount":0}]}"""), out _));
        Assert.Equal(5, AllianceDefinitionLoader.GetAllTechNodes().Count);
        Assert.Equal(4, AllianceDefinitionLoader.GetAllQuests().Count);
    }

    [Fact]
    public void PlayerQuestDefinitionLoader_ReturnsTheQuestChain_AndMapsTomes()
    {
        var quests = PlayerQuestDefinitionLoader.GetAllQuests();
        Assert.Equal(5, quests.Count);
        var second = PlayerQuestDefinitionLoader.GetQuest(" CHAPTER_2_BRIGANDS ")!;
        Assert.Equal(("once", 2), (second.Period, second.Chapter));
        Assert.NotNull(PlayerQuestDefinitionLoader.GetQuest(second.RequiresQuestId!));
        Assert.NotNull(CampDefinitionLoader.GetCamp(second.CampTypeId!));
        Assert.Null(PlayerQuestDefinitionLoader.GetQuest("nope"));

        Assert.Equal("tome_minor", PlayerQuestDefinitionLoader.MapTomeIdToItemId(" Minor_Valor "));
        Assert.Equal("tome_grand", PlayerQuestDefinitionLoader.MapTomeIdToItemId("tome_grand"));
        Assert.Equal("starstone", PlayerQuestDefinitionLoader.MapTomeIdToItemId("StarStone"));
        Assert.Equal("Major Tome of Valor", PlayerQuestDefinitionLoader.GetTomeDisplayName("major_valor"));
        Assert.Equal("Odd Tome", PlayerQuestDefinitionLoader.GetTomeDisplayName("Odd Tome"));
    }

    [Fact]
    public void ZoneBenefitsLoader_ReturnsEachTier_AndTheNearestTierOutsideTheTable()
    {
        Assert.Equal(300_000, ZoneBenefitsLoader.GetTierBenefits(3).BannerMaxHp);
        Assert.Equal(5, ZoneBenefitsLoader.GetTierBenefits(9).Tier);
        Assert.Equal(1, ZoneBenefitsLoader.GetTierBenefits(-1).Tier);
        Assert.Equal(100_000, ZoneRules.GetBannerBaseHp());
    }

    [Fact]
    public void CapitalDefinitionLoader_DefinesEveryCapitalBuilding_AndTheRewardSettings()
    {
        Assert.Equal(Enum.GetValues<CapitalBuildingId>().ToHashSet(), CapitalDefinitionLoader.Buildings.Keys.ToHashSet());
        Assert.Equal("Military", CapitalDefinitionLoader.GetBuilding(CapitalBuildingId.Barracks).Category);
        Assert.Equal([1, 2, 3], CapitalDefinitionLoader.GetRewardsConfig().TributeTiers.Select(t => t.Tier));
        Assert.Equal(500, CapitalDefinitionLoader.GetRewardsConfig().ShrineOfValor.BaseHeroExpPerLevel);
    }
}
