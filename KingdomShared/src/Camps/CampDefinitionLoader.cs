/*
 * Builds an in-memory catalog of camp types, per-ring target counts and population settings from
 * camps JSON, then answers lookups and weighted random picks against it. Each public reader calls
 * EnsureLoaded first, so the embedded resource is parsed on first use. TryApplyStreamedDisplayData
 * can later replace that catalog with validated streamed JSON, and ResetToEmbeddedDefaults reloads
 * the embedded copy. ApplyRoot is where raw JSON shapes become CampDefinition objects: it fills
 * defaults for zero or missing values and throws on blank or duplicate ids. All state lives in
 * static fields shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Camps
{
    /// <summary>
    /// Loads camp definitions from embedded camps.json.
    /// </summary>
    public static class CampDefinitionLoader
    {
        /// <summary>
        /// Case-insensitive names let camelCase JSON keys bind to the PascalCase properties, and
        /// the enum converter accepts enum values written as names; only the embedded load in Load
        /// uses these options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Null until the first ApplyRoot finishes; readers use the null-forgiving operator because
        /// EnsureLoaded has run before them.
        /// </summary>
        private static IReadOnlyList<CampDefinition>? _camps;
        /// <summary>
        /// ApplyRoot overwrites entries by id but never clears this map, so an id that exists only
        /// in an earlier load stays resolvable through GetCamp while missing from GetAllCamps.
        /// </summary>
        private static readonly Dictionary<string, CampDefinition> _campMap = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only after Load returns, so a load that throws leaves it false and the next reader
        /// retries.
        /// </summary>
        private static bool _loaded;

        // ---------- Ring Target Configuration ----------

        /// <summary>
        /// Ring target counts: Ring (1-4) -> campTypeId -> target count.
        /// Loaded from camps.json.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> _ringTargets = new();
        /// <summary>
        /// Replaced by a new object on every ApplyRoot rather than mutated, so a reference obtained
        /// earlier from GetPopulationDefaults keeps the old values after a reload.
        /// </summary>
        private static CampPopulationDefaults _populationDefaults = new();

        public static IReadOnlyList<CampDefinition> GetAllCamps()
        {
            EnsureLoaded();
            return _camps!;
        }

        public static CampDefinition? GetCamp(string id)
        {
            EnsureLoaded();
            // An unknown id leaves camp null; the lookup ignores case, so "Wildland_Lair" finds
            // "wildland_lair".
            _campMap.TryGetValue(id, out var camp);
            return camp;
        }

        /// <summary>
        /// Get ring target configuration. Returns Ring (1-4) -> campTypeId -> target count.
        /// </summary>
        public static IReadOnlyDictionary<int, IReadOnlyDictionary<string, int>> GetRingTargets()
        {
            EnsureLoaded();
            // The outer dictionary is a fresh copy per call; each inner one is a read-only view
            // over the stored table, and since ApplyRoot builds new tables on reload, a returned
            // snapshot keeps the values it was taken from.
            var result = new Dictionary<int, IReadOnlyDictionary<string, int>>();
            foreach (var kvp in _ringTargets)
                result[kvp.Key] = new ReadOnlyDictionary<string, int>(kvp.Value);
            return result;
        }

        /// <summary>
        /// Alias for GetCamp for consistency with other loaders.
        /// </summary>
        public static CampDefinition? Get(string id) => GetCamp(id);

        public static CampPopulationDefaults GetPopulationDefaults()
        {
            EnsureLoaded();
            return _populationDefaults;
        }

        /// <summary>
        /// Picks a camp type for the ring using ringWeights (rollable pool; wilderness order before named in JSON).
        /// </summary>
        public static string PickWeightedCampTypeForRing(int ring, Random rng)
        {
            EnsureLoaded();
            // Out-of-range rings are clamped rather than rejected: ring 0 is treated as 1 and ring
            // 7 as 4.
            ring = Math.Clamp(ring, 1, 4);
            if (_populationDefaults.RingWeights.TryGetValue(ring, out var weights) && weights.Count > 0)
            {
                var pool = new List<(CampDefinition def, int w)>();
                var total = 0;
                foreach (var kvp in weights)
                {
                    // Non-positive weights, excluded ids and ids with no loaded definition are
                    // dropped before summing, so total counts only reachable entries.
                    if (kvp.Value <= 0) continue;
                    if (IsExcludedFromAutoPopulation(kvp.Key))
                        continue;
                    var def = GetCamp(kvp.Key);
                    if (def != null)
                    {
                        pool.Add((def, kvp.Value));
                        total += kvp.Value;
                    }
                }
                if (total > 0)
                {
                    // Cumulative-weight walk: with the default ring 1 table (wildland_lair 70,
                    // brigand_hold 30), total is 100; if the pool holds them in that order, rolls
                    // 0–69 pick wildland_lair and 70–99 pick brigand_hold.
                    var roll = rng.Next(total);
                    var acc = 0;
                    foreach (var (def, w) in pool)
                    {
                        acc += w;
                        if (roll < acc)
                            return def.Id;
                    }
                    // roll is below total, which equals the final acc, so the loop returns first;
                    // this line gives the method a return on every path.
                    return pool[^1].def.Id;
                }
            }
            // Used when the ring has no weights or every entry was filtered out; prefers
            // wildland_lair and otherwise the first loaded camp, and indexing throws if no camps
            // were loaded.
            var fallback = GetCamp("wildland_lair") ?? _camps![0];
            return fallback.Id;
        }

        public static int PickRandomLevelForRingAndType(int ring, CampDefinition def, Random rng)
        {
            EnsureLoaded();
            ring = Math.Clamp(ring, 1, 4);
            var typeMin = def.LevelMin;
            // An inverted type range collapses to LevelMin, so the exclusive upper bound below
            // stays valid.
            var typeMax = Math.Max(def.LevelMin, def.LevelMax);
            if (_populationDefaults.RingLevelBands.TryGetValue(ring, out var band))
            {
                // Intersects the type range with the ring band, e.g. a 5–15 camp in ring 2 (band
                // 8–20) rolls from 8 to 15 inclusive; the +1 is needed because Random.Next
                // excludes its upper bound.
                var lo = Math.Max(typeMin, band.min);
                var hi = Math.Min(typeMax, band.max);
                // Disjoint ranges, e.g. a 1–5 camp in ring 3 (band 15–25), give lo 15 > hi 5 and
                // fall through to the camp's full range.
                if (lo <= hi)
                    return rng.Next(lo, hi + 1);
            }

            return rng.Next(typeMin, typeMax + 1);
        }

        /// <summary>
        /// Castle-relative pick: type weights stay data-driven per ring, but final level follows the
        /// castle's level so camps feel locally relevant (no higher than the castle's level when slackAbove = 0).
        /// </summary>
        public static (string campTypeId, int level) PickCampTypeAndLevelForCastle(
            int ring, int castleLevel, int levelSlackBelow, int levelSlackAbove, Random rng)
        {
            EnsureLoaded();
            ring = Math.Clamp(ring, 1, 4);
            var clvl = Math.Max(1, castleLevel);
            // Negative slack counts as 0 and castle levels below 1 as 1; with castle level 10,
            // slack below 3 and slack above 2, low is 7, high is 12 and target is uniform over
            // 7–12.
            var low = Math.Max(1, clvl - Math.Max(0, levelSlackBelow));
            // Keeps high at least low, so the inclusive roll below never gets an empty range.
            var high = Math.Max(low, clvl + Math.Max(0, levelSlackAbove));
            var target = rng.Next(low, high + 1);

            if (_populationDefaults.RingWeights.TryGetValue(ring, out var weights) && weights.Count > 0)
            {
                var pool = new List<(CampDefinition def, int w)>();
                var total = 0;
                foreach (var kvp in weights)
                {
                    if (kvp.Value <= 0) continue;
                    if (IsExcludedFromAutoPopulation(kvp.Key)) continue;
                    var def = GetCamp(kvp.Key);
                    if (def is null) continue;
                    // Unlike PickWeightedCampTypeForRing, a type is eligible only if its own level
                    // range contains the rolled target.
                    if (target < def.LevelMin || target > def.LevelMax) continue;
                    pool.Add((def, kvp.Value));
                    total += kvp.Value;
                }
                if (total > 0)
                {
                    var roll = rng.Next(total);
                    var acc = 0;
                    foreach (var (def, w) in pool)
                    {
                        acc += w;
                        if (roll < acc)
                        {
                            // The pool filter already put target inside this range, so the clamp
                            // leaves it unchanged here; it only matters on the fallback path.
                            var resolved = Math.Clamp(target, def.LevelMin, def.LevelMax);
                            return (def.Id, resolved);
                        }
                    }
                    var chosen = pool[^1].def;
                    return (chosen.Id, Math.Clamp(target, chosen.LevelMin, chosen.LevelMax));
                }
            }

            // The fallback may not cover the target, so the level is pulled into its range, e.g.
            // target 12 on a 1–10 camp gives 10.
            var fallback = GetCamp("wildland_lair") ?? _camps![0];
            return (fallback.Id, Math.Clamp(target, fallback.LevelMin, fallback.LevelMax));
        }

        /// <summary>
        /// Named fortressData camps that are already on the board as their own tiles; skip jittered fortress copies on ring spawn.
        /// </summary>
        public static bool IsExcludedFromAutoPopulation(string campTypeId)
        {
            // Blank ids count as excluded, so both pickers skip them before any lookup.
            if (string.IsNullOrWhiteSpace(campTypeId))
                return true;

            // Fixed ids, compared ignoring case, are never offered by either picker even when a
            // ring weight lists them.
            return campTypeId.Equals("starfall_crater", StringComparison.OrdinalIgnoreCase)
                   || campTypeId.Equals("corruption_heart", StringComparison.OrdinalIgnoreCase)
                   || campTypeId.Equals("dark_realm_bastion", StringComparison.OrdinalIgnoreCase);
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            Load();
            _loaded = true;
        }

        /// <summary>
        /// Applies camp JSON streamed while the player is on the loading screen (replaces embedded definitions for this session).
        /// </summary>
        public static bool TryApplyStreamedDisplayData(ReadOnlySpan<byte> campsUtf8Bytes, out string? errorReason)
        {
            errorReason = null;
            // Loading first marks the catalog as loaded, so a later EnsureLoaded does not
            // overwrite the streamed data with the embedded copy.
            EnsureLoaded();
            // The validator runs on the parsed root before any shared state changes, returning an
            // ok flag with a reason; its checks are stricter than ApplyRoot's own.
            var decode = Content.SafeContentDecoders.TryParseStrictJson<CampJsonRoot>(
                campsUtf8Bytes,
                static root =>
                {
                    if (root.CampTypes == null || root.CampTypes.Count == 0)
                        return (false, "Streamed campTypes list is empty.");

                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in root.CampTypes)
                    {
                        // Ids must be non-blank and at most 64 characters.
                        if (t == null || string.IsNullOrWhiteSpace(t.Id) || t.Id.Length > 64)
                            return (false, "Camp type has missing or invalid id.");
                        // HashSet.Add returns false on a repeat, so ids differing only by case
                        // also count as duplicates.
                        if (!seen.Add(t.Id))
                            return (false, $"Duplicate camp id '{t.Id}'.");

                        // Requires 1 ≤ LevelMin ≤ LevelMax ≤ 200; the embedded load does not apply
                        // these bounds.
                        if (t.LevelMin < 1 || t.LevelMax < t.LevelMin || t.LevelMax > 200)
                            return (false, $"Camp '{t.Id}' level range [{t.LevelMin}, {t.LevelMax}] is out of bounds.");

                        if (t.UnitTemplates == null || t.UnitTemplates.Count == 0)
                            return (false, $"Camp '{t.Id}' has no unitTemplates.");
                    }

                    return (true, (string?)null);
                },
                true);
            // On a parse or validation failure nothing has been replaced yet, so the current
            // catalog stays in use.
            if (!decode.IsSuccess || decode.Value == null)
            {
                errorReason = decode.ErrorReason ?? "Failed to parse streamed camps JSON.";
                return false;
            }

            try
            {
                // ApplyRoot can still throw, for example on blank or duplicate unit ids, after it
                // has already replaced ring targets and population defaults; the catch reloads the
                // embedded data instead of leaving that mix in place.
                ApplyRoot(decode.Value);
                return true;
            }
            catch (Exception ex)
            {
                errorReason = ex.Message;
                ResetToEmbeddedDefaults();
                return false;
            }
        }

        public static void ResetToEmbeddedDefaults()
        {
            // Cleared before reloading so that, if Load throws, the next reader tries to load
            // again.
            _loaded = false;
            Load();
            _loaded = true;
        }

        private static void Load()
        {
            // The name must match the manifest resource name in this assembly; LoadEmbeddedJson
            // throws FileNotFoundException when it is absent.
            var json = LoadEmbeddedJson("Kingdom.Shared.Data.camps.json");
            // A JSON literal null deserializes to null and becomes an empty root, which produces
            // no camps and class-default population settings.
            var root = JsonSerializer.Deserialize<CampJsonRoot>(json, JsonOptions) ?? new CampJsonRoot();
            ApplyRoot(root);
        }

        private static void ApplyRoot(CampJsonRoot root)
        {
            // Parse ring targets
            _ringTargets.Clear();
            if (root.RingTargets != null)
            {
                foreach (var kvp in root.RingTargets)
                {
                    // Non-numeric keys and null values are skipped; unlike the population maps,
                    // ring numbers here are not limited to 1–4.
                    if (int.TryParse(kvp.Key, out var ring) && kvp.Value != null)
                    {
                        _ringTargets[ring] = new Dictionary<string, int>(kvp.Value, StringComparer.OrdinalIgnoreCase);
                    }
                }
            }

            // Starts from CampPopulationDefaults; if populationConfig is present, keys it omits
            // take RawPopulationConfig's initializers, so an absent maxSpawnsPerTick gives 200,
            // not the class default of 400.
            var pop = new CampPopulationDefaults();
            if (root.PopulationConfig != null)
            {
                pop.Enabled = root.PopulationConfig.Enabled;
                // Only positive values override, so 0 or a negative number keeps the default.
                if (root.PopulationConfig.TickIntervalSeconds > 0) pop.TickIntervalSeconds = root.PopulationConfig.TickIntervalSeconds;
                if (root.PopulationConfig.MaxSpawnsPerTick > 0) pop.MaxSpawnsPerTick = root.PopulationConfig.MaxSpawnsPerTick;
                if (root.PopulationConfig.CampsPerPlayerCity >= 0d) pop.CampsPerPlayerCity = root.PopulationConfig.CampsPerPlayerCity;
                // Positive values are clamped, e.g. a radius of 100 becomes 400 and 9000 becomes
                // 8000.
                if (root.PopulationConfig.LocalRadius > 0) pop.LocalRadius = Math.Clamp(root.PopulationConfig.LocalRadius, 400, 8000);
                if (root.PopulationConfig.MinCampsNearActiveCity > 0) pop.MinCampsNearActiveCity = Math.Clamp(root.PopulationConfig.MinCampsNearActiveCity, 1, 30);
                if (root.PopulationConfig.ActiveWindowMinutes > 0) pop.ActiveWindowMinutes = Math.Clamp(root.PopulationConfig.ActiveWindowMinutes, 15, 10080);
                // Slack of 0 is accepted here, unlike the fields above; negative values keep the
                // defaults of 3 below and 2 above, and values over 20 become 20.
                if (root.PopulationConfig.LevelSlackBelow >= 0) pop.LevelSlackBelow = Math.Clamp(root.PopulationConfig.LevelSlackBelow, 0, 20);
                if (root.PopulationConfig.LevelSlackAbove >= 0) pop.LevelSlackAbove = Math.Clamp(root.PopulationConfig.LevelSlackAbove, 0, 20);
                if (root.PopulationConfig.GlobalCap > 0) pop.GlobalCap = Math.Clamp(root.PopulationConfig.GlobalCap, 50, 5000);
                pop.RespawnOnClear = root.PopulationConfig.RespawnOnClear;

                if (root.PopulationConfig.RingMinimums != null)
                {
                    foreach (var kvp in root.PopulationConfig.RingMinimums)
                    {
                        // Rings outside 1–4 are ignored and negative minimums become 0; rings left
                        // unlisted keep the prefilled defaults.
                        if (int.TryParse(kvp.Key, out var ring) && ring >= 1 && ring <= 4)
                            pop.RingMinimums[ring] = Math.Max(0, kvp.Value);
                    }
                }
                if (root.PopulationConfig.RingLevelBands != null)
                {
                    foreach (var kvp in root.PopulationConfig.RingLevelBands)
                    {
                        // Min is raised to at least 1 and max to at least the raw min, so {min:
                        // 12, max: 5} becomes (12, 12).
                        if (int.TryParse(kvp.Key, out var ring) && ring >= 1 && ring <= 4 && kvp.Value != null)
                            pop.RingLevelBands[ring] = (Math.Max(1, kvp.Value.Min), Math.Max(kvp.Value.Min, kvp.Value.Max));
                    }
                }
                if (root.PopulationConfig.RingWeights != null)
                {
                    foreach (var kvp in root.PopulationConfig.RingWeights)
                    {
                        // A listed ring's table replaces that ring's default weights entirely;
                        // unlisted rings keep their defaults.
                        if (int.TryParse(kvp.Key, out var ring) && ring >= 1 && ring <= 4 && kvp.Value != null)
                            pop.RingWeights[ring] = new Dictionary<string, int>(kvp.Value, StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            _populationDefaults = pop;

            // Ids are checked before any camp is built, but ring targets and population defaults
            // have already been replaced when these throws happen.
            var rawTypes = root.CampTypes ?? new List<RawCampType>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in rawTypes)
            {
                if (string.IsNullOrWhiteSpace(t.Id)) throw new InvalidOperationException("Camp type missing id");
                if (!seenIds.Add(t.Id)) throw new InvalidOperationException($"Duplicate camp id: {t.Id}");
            }

            var list = new List<CampDefinition>();
            foreach (var raw in rawTypes)
            {
                // A missing unitTemplates list becomes empty and is rejected by the check after
                // the loop; a blank display name falls back to the unit id.
                var unitTemplates = (raw.UnitTemplates ?? new List<RawUnitTemplate>())
                    .Select(t => new EnemyUnitTemplate(
                        t.UnitId ?? "",
                        string.IsNullOrWhiteSpace(t.DisplayName) ? t.UnitId ?? "" : t.DisplayName,
                        ParseTroopType(t.TroopType),
                        t.CountBase,
                        t.CountPerLevel)).ToList();
                // Unit ids must be non-blank and unique within a camp, ignoring case.
                var unitIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var tpl in unitTemplates)
                {
                    if (string.IsNullOrWhiteSpace(tpl.UnitId) || !unitIds.Add(tpl.UnitId))
                        throw new InvalidOperationException($"Invalid or duplicate unit template in camp {raw.Id}");
                }

                var rewards = raw.Rewards ?? new RawRewardTable();
                // A missing tome id becomes "minor_valor"; a blank display name falls back to the
                // raw tome id, or "Tome" if that is null.
                var tomeBands = (rewards.TomeBands ?? new List<RawTomeBand>()).Select(b => new TomeBand(
                    b.MinLevel, b.MaxLevel, b.TomeId ?? "minor_valor",
                    string.IsNullOrWhiteSpace(b.DisplayName) ? (b.TomeId ?? "Tome") : b.DisplayName,
                    b.Chance)).ToList();
                // Non-positive resource factor, exp base and exponent become 1.0, 80 and 1.3; the
                // remaining fields are passed as read, so 0 stays 0.
                var rewardTable = new CampRewardTable(
                    rewards.ResourceFactor > 0 ? rewards.ResourceFactor : 1.0,
                    rewards.ExpBase > 0 ? rewards.ExpBase : 80,
                    rewards.ExpExponent > 0 ? rewards.ExpExponent : 1.3,
                    tomeBands,
                    rewards.MusterWritsBase,
                    rewards.ShardsBase,
                    rewards.RelicCodicesChance,
                    rewards.AetherBase,
                    rewards.StarstoneChance,
                    rewards.DailyStarstoneCap,
                    rewards.GoldBase);

                // A missing firstClearBonus section takes RawFirstClear's defaults: multiplier 3.0
                // and a guaranteed tome.
                var firstRaw = raw.FirstClearBonus ?? new RawFirstClear();
                var firstClear = new CampFirstClearBonus(
                    firstRaw.ResourceMultiplier > 0 ? firstRaw.ResourceMultiplier : 3.0,
                    firstRaw.GuaranteedTome,
                    firstRaw.StarstoneLevels ?? new List<int>());

                var staminaRaw = raw.Stamina ?? new RawStamina();
                var stamina = new CampStaminaConfig(staminaRaw.AttackCost > 0 ? staminaRaw.AttackCost : 10,
                    staminaRaw.ScoutCost > 0 ? staminaRaw.ScoutCost : 2);

                // JSON stores whole percentages; 25 becomes 0.25.
                var magicDt = raw.MagicDamageTakenPercent / 100.0;
                var physicalDt = raw.PhysicalDamageTakenPercent / 100.0;
                var voidTier = raw.VoidAuraTier;

                var camp = new CampDefinition(
                    raw.Id,
                    string.IsNullOrWhiteSpace(raw.DisplayName) ? raw.Id : raw.DisplayName,
                    raw.LevelMin,
                    raw.LevelMax > 0 ? raw.LevelMax : raw.LevelMin,
                    raw.RespawnMinutes,
                    raw.DespawnAfterHours,
                    raw.OneClearPerPlayer,
                    raw.PowerBase > 0 ? raw.PowerBase : 100,
                    raw.PowerGrowth > 0 ? raw.PowerGrowth : 1.12,
                    unitTemplates,
                    rewardTable,
                    firstClear,
                    stamina,
                    magicDt,
                    physicalDt,
                    voidTier,
                    raw.RallyOnly,
                    raw.RequiredAllianceLevel);
                list.Add(camp);
                // The map is updated as each camp is built, before the template check below, so a
                // throw there leaves earlier entries in the map while _camps keeps its previous
                // list.
                _campMap[camp.Id] = camp;
            }
            foreach (var c in list)
            {
                if (c.UnitTemplates.Count == 0)
                    throw new InvalidOperationException($"Camp {c.Id} has no unit templates");
            }
            // The list is published last, after every camp has passed the checks above.
            _camps = list;
        }

        /// <summary>
        /// Blank and unrecognized names fall back to Knights, and "Shieldmen" also maps to Knights;
        /// case is ignored.
        /// </summary>
        private static TroopType ParseTroopType(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return TroopType.Knights;
            if (Enum.TryParse<TroopType>(s, true, out var tt)) return tt;
            if (s.Equals("Shieldmen", StringComparison.OrdinalIgnoreCase)) return TroopType.Knights;
            return TroopType.Knights;
        }

        private static string LoadEmbeddedJson(string resourceName)
        {
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException($"Embedded resource not found: {resourceName}. Ensure it is set as EmbeddedResource in csproj.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        // ---------- JSON shapes (allow extra props for documentation: _note, _comment, displayName) ----------

        private class CampJsonRoot
        {
            /// <summary>
            /// Bound for documentation only; the loader never reads it.
            /// </summary>
            [JsonPropertyName("_note")]
            public string? Note { get; set; }
            public List<RawCampType>? CampTypes { get; set; }
            /// <summary>Top-level field (not inside PopulationConfig).</summary>
            public Dictionary<string, Dictionary<string, int>>? RingTargets { get; set; }
            public RawPopulationConfig? PopulationConfig { get; set; }
        }

        /// <summary>
        /// These initializers are the values used when a key is missing from a present
        /// populationConfig section.
        /// </summary>
        private class RawPopulationConfig
        {
            public bool Enabled { get; set; } = true;
            public int TickIntervalSeconds { get; set; } = 300;
            public int MaxSpawnsPerTick { get; set; } = 200;
            public double CampsPerPlayerCity { get; set; } = 1;
            public int LocalRadius { get; set; } = 2400;
            public int MinCampsNearActiveCity { get; set; } = 8;
            public int ActiveWindowMinutes { get; set; } = 180;
            public int LevelSlackBelow { get; set; } = 3;
            public int LevelSlackAbove { get; set; } = 2;
            public int GlobalCap { get; set; } = 800;
            public bool RespawnOnClear { get; set; } = true;
            public Dictionary<string, int>? RingMinimums { get; set; }
            public Dictionary<string, RawLevelBand>? RingLevelBands { get; set; }
            public Dictionary<string, Dictionary<string, int>>? RingWeights { get; set; }
        }

        /// <summary>
        /// Min and max are 1 and 10 when omitted.
        /// </summary>
        private class RawLevelBand
        {
            public int Min { get; set; } = 1;
            public int Max { get; set; } = 10;
        }

        private class RawCampType
        {
            /// <summary>
            /// Defaults to empty, so a camp without an id fails the blank-id check in ApplyRoot.
            /// </summary>
            public string Id { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public int LevelMin { get; set; } = 1;
            /// <summary>
            /// An omitted levelMax gives 10, not LevelMin; only an explicit 0 or negative value
            /// makes ApplyRoot collapse it to LevelMin.
            /// </summary>
            public int LevelMax { get; set; } = 10;
            public int RespawnMinutes { get; set; }
            public double? DespawnAfterHours { get; set; }
            public bool OneClearPerPlayer { get; set; }
            /// <summary>
            /// Defaults to 0, which ApplyRoot replaces with 100.
            /// </summary>
            public double PowerBase { get; set; }
            public double PowerGrowth { get; set; } = 1.12;
            public List<RawUnitTemplate>? UnitTemplates { get; set; }
            public RawRewardTable? Rewards { get; set; }
            public RawFirstClear? FirstClearBonus { get; set; }
            public RawStamina? Stamina { get; set; }
            public double MagicDamageTakenPercent { get; set; }
            public double PhysicalDamageTakenPercent { get; set; }
            public int VoidAuraTier { get; set; }
            public bool RallyOnly { get; set; }
            public int RequiredAllianceLevel { get; set; }
        }

        private class RawUnitTemplate
        {
            public string UnitId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string TroopType { get; set; } = "Knights";
            public int CountBase { get; set; }
            public int CountPerLevel { get; set; }
        }

        private class RawRewardTable
        {
            public double ResourceFactor { get; set; } = 1.0;
            public double ExpBase { get; set; } = 80;
            public double ExpExponent { get; set; } = 1.3;
            public List<RawTomeBand>? TomeBands { get; set; }
            public int MusterWritsBase { get; set; } = 1;
            public int ShardsBase { get; set; } = 5;
            public double RelicCodicesChance { get; set; }
            public int AetherBase { get; set; }
            public double StarstoneChance { get; set; }
            public int DailyStarstoneCap { get; set; }
            public int GoldBase { get; set; }
        }

        private class RawTomeBand
        {
            public int MinLevel { get; set; }
            public int MaxLevel { get; set; }
            public string TomeId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public double Chance { get; set; }
        }

        private class RawFirstClear
        {
            public double ResourceMultiplier { get; set; } = 3.0;
            public bool GuaranteedTome { get; set; } = true;
            public List<int>? StarstoneLevels { get; set; }
        }

        private class RawStamina
        {
            public int AttackCost { get; set; } = 10;
            public int ScoutCost { get; set; } = 2;
        }
    }
}
