/*
 * Checks HeroDefinitionLoader's static hero and skill catalogues: the shipped contents, id
 * lookups, display-text fallbacks with and without a localisation resolver, and replacement of the
 * catalogue by streamed JSON payloads. The loader keeps shared static state, so every test that
 * swaps the resolver or the catalogue restores it in a finally block. The class also joins a
 * non-parallel collection, so no other catalogue reader can run while that state is swapped. The
 * counts of four heroes and sixteen skills are the embedded defaults, so asserting them after a
 * refused load or a reset also shows that nothing leaked.
 */
using System.Text;
using Kingdom.Shared.Heroes;
using Xunit;

namespace Kingdom.Tests.Shared;

/// <summary>Tests that read or replace the loaders' shared catalogues run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class CatalogueCollection
{
    /// <summary>
    /// The constant links the classes: every class tagged [Collection] with this name shares one
    /// collection and so inherits DisableParallelization.
    /// </summary>
    public const string Name = "Shared catalogues";
}

[Collection(CatalogueCollection.Name)]
public class HeroCatalogueTests
{
    /// <summary>
    /// This is a one-hero payload with every base stat at 1. The oath skill id is left as the %S
    /// placeholder so that each test chooses what it points at.
    /// </summary>
    private const string HeroJson = """
        {"heroes":[{"id":"nova","nameKey":"hero.nova.name","titleKey":"hero.nova.title","rarity":"Gold","class":"Blade","voidbaneRating":1,
          "baseStats":{"might":1,"arcana":1,"guard":1,"vitality":1,"swiftness":1,"command":1},
          "oathSkillId":"%S","battleSkillId":"ember_battle","auraSkillId":"ember_aura","rampartSkillId":"ember_rampart","preferredTroopTypes":["Cavalry"]}]}
        """;

    /// <summary>
    /// The placeholder is replaced before encoding. Passing "ember_oath" gives a hero whose oath
    /// skill resolves against the embedded skills.
    /// </summary>
    private static byte[] Heroes(string oathSkill) => Encoding.UTF8.GetBytes(HeroJson.Replace("%S", oathSkill));

    [Fact]
    public void ShippedCatalogue_HasHeroesWhoseSkillsAllResolve_AndHidesCapitalHeroesFromSummons()
    {
        var heroes = HeroDefinitionLoader.GetAllHeroes();
        // Assert.Equal on sequences compares element by element, so this fixes the enumeration
        // order of the catalogue as well as its members.
        Assert.Equal(["ember", "lyra", "orin", "aurelia"], heroes.Select(h => h.Id));
        // All four skill slots of every hero must resolve, so any hero that names a missing skill
        // fails here.
        Assert.All(heroes, h => Assert.All(new[] { h.OathSkillId, h.BattleSkillId, h.AuraSkillId, h.RampartSkillId },
            id => Assert.NotNull(HeroDefinitionLoader.GetSkill(id))));
        Assert.Equal(16, HeroDefinitionLoader.GetAllSkills().Count);

        // aurelia appears in GetAllHeroes but not in the summon list, so three of the four heroes
        // are summonable.
        Assert.DoesNotContain(HeroDefinitionLoader.GetSummonableHeroes(), h => h.Id == "aurelia");
        Assert.Equal(3, HeroDefinitionLoader.GetSummonableHeroes().Count);
        Assert.Equal(HeroClass.Marksman, HeroDefinitionLoader.GetHero("lyra")!.Class);
    }

    [Fact]
    public void GetHero_AcceptsLegacyOathIds_AndReturnsNullForUnknownOrBlankIds()
    {
        // "ember_oath" finds ember, but "nobody_oath" still returns null, so a name ending in
        // _oath is not accepted on its own.
        Assert.Equal("ember", HeroDefinitionLoader.GetHero("ember_oath")!.Id);
        Assert.Null(HeroDefinitionLoader.GetHero("nobody_oath"));
        Assert.Null(HeroDefinitionLoader.GetHero(" "));
        Assert.Null(HeroDefinitionLoader.GetSkill("no_such_skill"));
    }

    [Fact]
    public void DisplayTexts_UseTheDefinition_TheLocalisationResolver_OrFixedFallbacks()
    {
        // With no resolver, a blank id gives "Starwarden", "LEAD" gives "Lead Commander" and an
        // unknown id echoes itself. An unknown hero's title and an unknown skill's description
        // come back as empty strings.
        Assert.Equal("Starwarden", HeroDefinitionLoader.GetHeroDisplayName(""));
        Assert.Equal("Lead Commander", HeroDefinitionLoader.GetHeroDisplayName("LEAD"));
        Assert.Equal("ghost", HeroDefinitionLoader.GetHeroDisplayName("ghost"));
        Assert.Equal("Lyra", HeroDefinitionLoader.GetHeroDisplayName("lyra"));
        Assert.Equal("Starlit Archer", HeroDefinitionLoader.GetHeroTitle("lyra"));
        Assert.Equal("", HeroDefinitionLoader.GetHeroTitle("ghost"));
        Assert.Equal("Star Volley", HeroDefinitionLoader.GetSkillDisplayName("lyra_battle"));
        Assert.Equal("ghost_skill", HeroDefinitionLoader.GetSkillDisplayName("ghost_skill"));
        Assert.Equal("", HeroDefinitionLoader.GetSkillDescription("ghost_skill"));

        // The resolver returns key|fallback, so each result shows both the localisation key the
        // loader asks for and the definition text it would otherwise use.
        HeroDefinitionLoader.RegisterLocalizationResolver((key, fallback) => $"{key}|{fallback}");
        try
        {
            Assert.Equal("hero.lyra.name|Lyra", HeroDefinitionLoader.GetHeroDisplayName("lyra"));
            Assert.Equal("hero.lyra.desc|A marksman whose volleys open every battle.", HeroDefinitionLoader.GetHeroDescription("lyra"));
            Assert.Equal("skill.lyra_battle.name|Star Volley", HeroDefinitionLoader.GetSkillDisplayName("lyra_battle"));
        }
        finally
        {
            // Null clears the resolver so later tests see the plain texts again. It sits in
            // finally so that a failed assertion cannot leave the resolver registered.
            HeroDefinitionLoader.RegisterLocalizationResolver(null!);
        }
    }

    [Fact]
    public void TryApplyStreamedDisplayData_ReplacesTheCatalogue_UntilResetToEmbeddedDefaults()
    {
        try
        {
            // An empty skills payload means skills are not streamed while heroes are replaced. The
            // error string is passed as the assertion message, so a refusal explains itself.
            Assert.True(HeroDefinitionLoader.TryApplyStreamedDisplayData(Heroes("ember_oath"), [], out var error), error);
            Assert.Equal("nova", Assert.Single(HeroDefinitionLoader.GetAllHeroes()).Id);
            Assert.Null(HeroDefinitionLoader.GetHero("lyra"));
            // Skills were not streamed, so the embedded ones stay.
            Assert.Equal(16, HeroDefinitionLoader.GetAllSkills().Count);
        }
        finally
        {
            // This brings back the embedded heroes and skills. The count after the finally block
            // confirms the reset.
            HeroDefinitionLoader.ResetToEmbeddedDefaults();
        }
        Assert.Equal(4, HeroDefinitionLoader.GetAllHeroes().Count);
    }

    [Theory]
    [InlineData("""{"heroes":[]}""", "", "empty")]
    [InlineData("""{"heroes":[{"id":"x"}]}""", "", "baseStats")]
    [InlineData("""{"heroes":[{"id":"x","evil":1}]}""", "", "Unmapped")]
    [InlineData("""{"heroes":[{"id":"x",""", "", "parse")]
    [InlineData("", """{"skills":[{"id":"a"},{"id":"A"}]}""", "Duplicate skill")]
    [InlineData("", """{"skills":[{"id":"only_skill"}]}""", "unknown skill")]
    public void TryApplyStreamedDisplayData_RefusesBadPayloads_AndKeepsTheCatalogue(string heroes, string skills, string reason)
    {
        // Each row breaks one thing: an empty hero list, a missing baseStats, an unmapped
        // property, truncated JSON, two skill ids that differ only in case, or a streamed skill
        // set that leaves the embedded heroes' skills unresolved. An empty byte array means that
        // half of the payload is not streamed.
        Assert.False(HeroDefinitionLoader.TryApplyStreamedDisplayData(
            Encoding.UTF8.GetBytes(heroes), Encoding.UTF8.GetBytes(skills), out var error));
        // The reason fragment is matched case-insensitively against the loader's error text.
        Assert.Contains(reason, error, StringComparison.OrdinalIgnoreCase);
        // A refused payload changes nothing, so the embedded heroes and skills are still in place.
        Assert.Equal(4, HeroDefinitionLoader.GetAllHeroes().Count);
        Assert.Equal(16, HeroDefinitionLoader.GetAllSkills().Count);
    }
}
