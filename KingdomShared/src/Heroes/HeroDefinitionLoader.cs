/*
 * Loads hero and skill definitions from two embedded JSON resources on first use, checks them, and
 * serves them through static lookups and display-text helpers. The lookups call EnsureLoaded,
 * which runs Load once. Load, TryApplyStreamedDisplayData and ResetToEmbeddedDefaults each replace
 * the shared _heroes and _skills lists and rebuild both id maps, but only after their checks pass.
 * Streamed UTF-8 payloads can replace either list, and the merged result is cross-checked before
 * anything is published. The display helpers prefer inline text, fall back to a trimmed key, and
 * pass through an optional registered localization resolver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kingdom.Shared.Content;

namespace Kingdom.Shared.Heroes
{
    public static class HeroDefinitionLoader
    {
        private static IReadOnlyList<HeroDefinition> _heroes;
        private static IReadOnlyList<SkillDefinition> _skills;
        /// <summary>
        /// This is set only after Load returns, so a Load that throws leaves it false and the next
        /// lookup tries again.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// The resolver receives a localization key and a fallback text and returns the text to
        /// show. While it is unset, the helpers return the fallback directly.
        /// </summary>
        private static Func<string, string, string> _localizationResolver;

        /// <summary>
        /// This is the root shape of the heroes JSON. The "_note" key binds to Note, and the heroes
        /// array binds to Heroes case-insensitively through JsonOptions.
        /// </summary>
        public class HeroJsonRoot
        {
            [JsonPropertyName("_note")]
            public string Note { get; set; }
            public List<HeroDefinition> Heroes { get; set; }
        }

        public class SkillJsonRoot
        {
            [JsonPropertyName("_note")]
            public string Note { get; set; }
            public List<SkillDefinition> Skills { get; set; }
        }

        /// <summary>
        /// Property names match regardless of case, so "heroes" fills Heroes. Enum values are read
        /// from their string names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static IReadOnlyList<HeroDefinition> GetAllHeroes()
        {
            EnsureLoaded();
            return _heroes;
        }

        public static IReadOnlyList<HeroDefinition> GetSummonableHeroes()
        {
            EnsureLoaded();
            // A new filtered list is built on every call, excluding heroes flagged
            // CapitalExclusive.
            return _heroes.Where(h => !h.CapitalExclusive).ToList();
        }

        /// <summary>
        /// Both maps use the default comparer, so lookups are case-sensitive even though the
        /// duplicate checks that fill them ignore case.
        /// </summary>
        private static readonly Dictionary<string, HeroDefinition> _heroMap = new Dictionary<string, HeroDefinition>();
        private static readonly Dictionary<string, SkillDefinition> _skillMap = new Dictionary<string, SkillDefinition>();

        public static HeroDefinition GetHero(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureLoaded();

            // An exact id match always wins, so a hero whose own id ends in "_oath" is found
            // before the suffix fallback runs.
            if (_heroMap.TryGetValue(id, out var hero)) return hero;

            // Support backward-compatibility with legacy double-row Oath IDs
            if (id.EndsWith("_oath", StringComparison.OrdinalIgnoreCase))
            {
                // Five characters strip the "_oath" suffix: "ember_oath" (10 chars) becomes
                // "ember". If that core id is also missing, the method still returns null.
                string coreId = id.Substring(0, id.Length - 5);
                _heroMap.TryGetValue(coreId, out hero);
            }

            return hero;
        }

        public static IReadOnlyList<SkillDefinition> GetAllSkills()
        {
            EnsureLoaded();
            return _skills;
        }

        public static SkillDefinition GetSkill(string id)
        {
            EnsureLoaded();
            _skillMap.TryGetValue(id, out var skill);
            return skill;
        }

        private static void EnsureLoaded()
        {
            // Load runs only on the first call, and later calls return the cached lists.
            if (_loaded) return;
            Load();
            _loaded = true;
        }

        private static void Load()
        {
            // LoadEmbeddedJson throws FileNotFoundException when a manifest name does not match an
            // embedded resource.
            string embeddedHeroesJson = LoadEmbeddedJson("Kingdom.Shared.Data.heroes.json");
            string embeddedSkillsJson = LoadEmbeddedJson("Kingdom.Shared.Data.skills.json");

            // A JSON null literal deserializes to null, so an empty root is used instead and the
            // lists below can be null-coalesced.
            var heroesRoot = JsonSerializer.Deserialize<HeroJsonRoot>(embeddedHeroesJson, JsonOptions) ?? new HeroJsonRoot();
            var skillsRoot = JsonSerializer.Deserialize<SkillJsonRoot>(embeddedSkillsJson, JsonOptions) ?? new SkillJsonRoot();

            var heroes = heroesRoot.Heroes ?? new List<HeroDefinition>();
            var skills = skillsRoot.Skills ?? new List<SkillDefinition>();

            // Ids are compared case-insensitively, so "Ember" and "ember" count as duplicates. Any
            // throw here leaves the previous lists and maps untouched, because nothing is assigned
            // until every check passes.
            var heroIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hero in heroes)
            {
                if (!heroIds.Add(hero.Id))
                    throw new InvalidOperationException($"Duplicate hero id: {hero.Id}");
                // All four skill slots must be non-blank before the existence pass below.
                if (string.IsNullOrWhiteSpace(hero.OathSkillId) || string.IsNullOrWhiteSpace(hero.BattleSkillId) ||
                    string.IsNullOrWhiteSpace(hero.AuraSkillId) || string.IsNullOrWhiteSpace(hero.RampartSkillId))
                    throw new InvalidOperationException($"Hero {hero.Id} missing one or more skill ids");
            }

            var skillIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var skill in skills)
            {
                if (!skillIds.Add(skill.Id))
                    throw new InvalidOperationException($"Duplicate skill id: {skill.Id}");
            }

            // This pass runs only after skillIds is complete, so a hero may reference a skill
            // listed anywhere in the file.
            foreach (var hero in heroes)
            {
                if (!skillIds.Contains(hero.OathSkillId))
                    throw new InvalidOperationException($"Hero {hero.Id} references missing skill {hero.OathSkillId}");
                if (!skillIds.Contains(hero.BattleSkillId))
                    throw new InvalidOperationException($"Hero {hero.Id} references missing skill {hero.BattleSkillId}");
                if (!skillIds.Contains(hero.AuraSkillId))
                    throw new InvalidOperationException($"Hero {hero.Id} references missing skill {hero.AuraSkillId}");
                if (!skillIds.Contains(hero.RampartSkillId))
                    throw new InvalidOperationException($"Hero {hero.Id} references missing skill {hero.RampartSkillId}");
            }

            // The lists are published only after every check above has passed, so a failed load
            // never exposes partial data.
            _heroes = heroes;
            _skills = skills;

            // The maps are cleared before refilling so ids from an earlier load or stream do not
            // linger.
            _heroMap.Clear();
            foreach (var h in _heroes) _heroMap[h.Id] = h;
            _skillMap.Clear();
            foreach (var s in _skills) _skillMap[s.Id] = s;
        }

        public static void RegisterLocalizationResolver(Func<string, string, string> resolver)
        {
            _localizationResolver = resolver;
        }

        /// <summary>
        /// Either span may be empty, which keeps the current list for that kind. Each non-empty
        /// payload is parsed and validated through a callback, then every merged hero's skill
        /// references are checked. Any failure returns false with errorReason set and leaves the
        /// current data unchanged. For example, if only skill bytes arrive, the current heroes are
        /// kept and each must still point only at skills in the new list.
        /// </summary>
        public static bool TryApplyStreamedDisplayData(ReadOnlySpan<byte> heroesUtf8Bytes, ReadOnlySpan<byte> skillsUtf8Bytes, out string errorReason)
        {
            errorReason = null;

            // The embedded data is loaded first so an absent payload falls back to it rather than
            // to null.
            EnsureLoaded();

            List<HeroDefinition> parsedHeroes = null;
            List<SkillDefinition> parsedSkills = null;

            if (skillsUtf8Bytes.Length > 0)
            {
                var skillDecode = SafeContentDecoders.TryParseStrictJson<SkillJsonRoot>(
                    skillsUtf8Bytes,
                    root =>
                    {
                        // The callback returns (false, reason) to reject the payload. Ids must be
                        // non-blank, at most 64 characters, and unique regardless of case.
                        if (root.Skills == null || root.Skills.Count == 0)
                            return (false, "Streamed skills list is empty.");
                        var seenSkillIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var skill in root.Skills)
                        {
                            if (skill == null || string.IsNullOrWhiteSpace(skill.Id) || skill.Id.Length > 64)
                                return (false, "Skill definition has missing or invalid id.");
                            if (!seenSkillIds.Add(skill.Id))
                                return (false, $"Duplicate skill id '{skill.Id}'.");
                        }
                        return (true, (string)null);
                    },
                    true);
                // Parsing is treated as failed even on success if the value or its list is null.
                // The generic message is used when the decoder gives no reason.
                if (!skillDecode.IsSuccess || skillDecode.Value?.Skills == null)
                {
                    errorReason = skillDecode.ErrorReason ?? "Failed to parse streamed skills JSON.";
                    return false;
                }
                parsedSkills = skillDecode.Value.Skills;
            }

            if (heroesUtf8Bytes.Length > 0)
            {
                var heroDecode = SafeContentDecoders.TryParseStrictJson<HeroJsonRoot>(
                    heroesUtf8Bytes,
                    root =>
                    {
                        if (root.Heroes == null || root.Heroes.Count == 0)
                            return (false, "Streamed heroes list is empty.");
                        var seenHeroIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var hero in root.Heroes)
                        {
                            if (hero == null || string.IsNullOrWhiteSpace(hero.Id) || hero.Id.Length > 64)
                                return (false, "Hero definition has missing or invalid id.");
                            if (!seenHeroIds.Add(hero.Id))
                                return (false, $"Duplicate hero id '{hero.Id}'.");
                            // Streamed heroes must also carry non-negative base stats in all six
                            // fields, which the embedded Load does not check.
                            if (hero.BaseStats == null ||
                                hero.BaseStats.Might < 0 ||
                                hero.BaseStats.Arcana < 0 ||
                                hero.BaseStats.Guard < 0 ||
                                hero.BaseStats.Vitality < 0 ||
                                hero.BaseStats.Swiftness < 0 ||
                                hero.BaseStats.Command < 0)
                                return (false, $"Hero '{hero.Id}' has missing or negative baseStats.");
                            if (string.IsNullOrWhiteSpace(hero.OathSkillId) ||
                                string.IsNullOrWhiteSpace(hero.BattleSkillId) ||
                                string.IsNullOrWhiteSpace(hero.AuraSkillId) ||
                                string.IsNullOrWhiteSpace(hero.RampartSkillId))
                                return (false, $"Hero '{hero.Id}' is missing one or more required skill references.");
                        }
                        return (true, (string)null);
                    },
                    true);
                if (!heroDecode.IsSuccess || heroDecode.Value?.Heroes == null)
                {
                    errorReason = heroDecode.ErrorReason ?? "Failed to parse streamed heroes JSON.";
                    return false;
                }
                parsedHeroes = heroDecode.Value.Heroes;
            }

            // When a payload is absent, a copy of the current list is used, so the published list
            // is always a fresh instance.
            var mergedSkills = parsedSkills ?? (_skills != null ? new List<SkillDefinition>(_skills) : new List<SkillDefinition>());
            var mergedHeroes = parsedHeroes ?? (_heroes != null ? new List<HeroDefinition>(_heroes) : new List<HeroDefinition>());

            var mergedSkillIds = new HashSet<string>(mergedSkills.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var hero in mergedHeroes)
            {
                if (!mergedSkillIds.Contains(hero.OathSkillId) ||
                    !mergedSkillIds.Contains(hero.BattleSkillId) ||
                    !mergedSkillIds.Contains(hero.AuraSkillId) ||
                    !mergedSkillIds.Contains(hero.RampartSkillId))
                {
                    errorReason = $"Streamed hero '{hero.Id}' references an unknown skill id.";
                    return false;
                }
            }

            // Replacement happens only after the merged cross-check succeeds.
            _heroes = mergedHeroes;
            _skills = mergedSkills;

            _heroMap.Clear();
            foreach (var h in _heroes) _heroMap[h.Id] = h;
            _skillMap.Clear();
            foreach (var s in _skills) _skillMap[s.Id] = s;

            return true;
        }

        /// <summary>
        /// This reloads the embedded resources and discards streamed data. _loaded is cleared
        /// first, so if Load throws, the next lookup retries it.
        /// </summary>
        public static void ResetToEmbeddedDefaults()
        {
            _loaded = false;
            Load();
            _loaded = true;
        }

        /// <summary>
        /// A blank id returns "Starwarden", and "lead" in any case returns "Lead Commander",
        /// without touching hero data. An unknown id is returned unchanged. With no DisplayName, a
        /// NameKey of "hero.ember.name" falls back to "ember". The resolver is consulted only when
        /// NameKey is non-blank.
        /// </summary>
        public static string GetHeroDisplayName(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return "Starwarden";
            
            if (string.Equals(id, "lead", StringComparison.OrdinalIgnoreCase)) return "Lead Commander";
            
            var hero = GetHero(id);
            if (hero == null) return id;

            string defaultName = !string.IsNullOrWhiteSpace(hero.DisplayName) 
                ? hero.DisplayName 
                : (hero.NameKey ?? "").Replace("hero.", "").Replace(".name", "");

            if (_localizationResolver != null && !string.IsNullOrWhiteSpace(hero.NameKey))
            {
                return _localizationResolver(hero.NameKey, defaultName);
            }

            return defaultName;
        }

        /// <summary>
        /// An unknown id yields an empty string. The fallback strips "hero." and ".title" from
        /// TitleKey wherever they occur.
        /// </summary>
        public static string GetHeroTitle(string id)
        {
            var hero = GetHero(id);
            if (hero == null) return "";

            string defaultTitle = !string.IsNullOrWhiteSpace(hero.Title)
                ? hero.Title
                : (hero.TitleKey ?? "").Replace("hero.", "").Replace(".title", "");

            if (_localizationResolver != null && !string.IsNullOrWhiteSpace(hero.TitleKey))
            {
                return _localizationResolver(hero.TitleKey, defaultTitle);
            }

            return defaultTitle;
        }

        public static string GetHeroDescription(string id)
        {
            var hero = GetHero(id);
            if (hero == null) return "";

            string defaultDesc = !string.IsNullOrWhiteSpace(hero.Description)
                ? hero.Description
                : "";

            // The key is built from the id rather than a stored key, so id "ember" asks for
            // "hero.ember.desc". The resolver is called whenever one is registered, even when the
            // fallback is empty.
            if (_localizationResolver != null)
            {
                string key = "hero." + hero.Id + ".desc";
                return _localizationResolver(key, defaultDesc);
            }

            return defaultDesc;
        }

        /// <summary>
        /// An unknown skill id is returned unchanged. The fallback strips "skill." and ".name" from
        /// NameKey.
        /// </summary>
        public static string GetSkillDisplayName(string id)
        {
            var skill = GetSkill(id);
            if (skill == null) return id;

            string defaultName = !string.IsNullOrWhiteSpace(skill.DisplayName)
                ? skill.DisplayName
                : (skill.NameKey ?? "").Replace("skill.", "").Replace(".name", "");

            if (_localizationResolver != null && !string.IsNullOrWhiteSpace(skill.NameKey))
            {
                return _localizationResolver(skill.NameKey, defaultName);
            }

            return defaultName;
        }

        /// <summary>
        /// An unknown id yields an empty string. The fallback strips "skill." and ".desc" from
        /// DescriptionKey.
        /// </summary>
        public static string GetSkillDescription(string id)
        {
            var skill = GetSkill(id);
            if (skill == null) return "";

            string defaultDesc = !string.IsNullOrWhiteSpace(skill.Description)
                ? skill.Description
                : (skill.DescriptionKey ?? "").Replace("skill.", "").Replace(".desc", "");

            if (_localizationResolver != null && !string.IsNullOrWhiteSpace(skill.DescriptionKey))
            {
                return _localizationResolver(skill.DescriptionKey, defaultDesc);
            }

            return defaultDesc;
        }

        /// <summary>
        /// The named resource is read from the assembly containing this loader and returned as a
        /// whole string. The stream and reader are disposed when the method returns.
        /// </summary>
        private static string LoadEmbeddedJson(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException($"Embedded resource not found: {resourceName}. Ensure it is set as EmbeddedResource in csproj.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
