using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Kingdom.Shared.Content
{
    /// <summary>
    /// Wire DTO for the building-art map: a schema <c>Version</c> plus, per
    /// building key, the list of art tiers to use by building level.
    ///
    /// The <c>Version</c> field allows future schema evolution (e.g.
    /// additional optional fields on <see cref="BuildingArtTierDto"/>);
    /// <see cref="BuildingArtMapDefaults.Validate"/> accepts any version at
    /// or above <see cref="BuildingArtMapDefaults.CurrentSchemaVersion"/>.
    /// </summary>
    public sealed record BuildingArtMapDto(
        int Version,
        Dictionary<string, List<BuildingArtTierDto>> Buildings);

    /// <summary>
    /// One tier of building art: the <see cref="Asset"/> is selected
    /// whenever the owning building's level is <c>>= MinLevel</c> (and below
    /// the next tier's <c>MinLevel</c>). Tier 1 MUST have
    /// <c>MinLevel == 1</c>; tiers MUST be supplied in ascending
    /// <c>MinLevel</c> order. See <see cref="BuildingArtMapDefaults.Validate"/>
    /// for the full contract.
    /// </summary>
    public sealed record BuildingArtTierDto(int MinLevel, string Asset);

    /// <summary>
    /// Schema-identity helpers for the building-art map: the schema version,
    /// the default map, validation of inbound maps and per-level asset
    /// resolution, without any drawing-related dependency.
    /// </summary>
    public static class BuildingArtMapDefaults
    {
        /// <summary>
        /// Schema version understood by this build. Inbound maps with a lower
        /// version are rejected by <see cref="Validate"/>.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Default tier layout consulted by the asset resolver (see
        /// <see cref="ResolveAssetName"/>). Every list has at least tier 1;
        /// the castle has five tiers and the resource buildings (farm,
        /// lumber mill, quarry, iron mine) have four, all other buildings
        /// a single tier.
        /// </summary>
        public static BuildingArtMapDto BuildDefaultMap()
        {
            // Keys compare ordinally, matching the case-sensitive enum parse in Validate.
            // MageTower and Academy share one asset.
            var empty = new Dictionary<string, List<BuildingArtTierDto>>(StringComparer.Ordinal)
            {
                ["Castle"] = new List<BuildingArtTierDto>
                {
                    new BuildingArtTierDto(1,  "castle_tier_1"),
                    new BuildingArtTierDto(11, "castle_tier_2"),
                    new BuildingArtTierDto(21, "castle_tier_3"),
                    new BuildingArtTierDto(31, "castle_tier_4"),
                    new BuildingArtTierDto(41, "castle_tier_5")
                },
                ["Barracks"]          = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_barracks") },
                ["BowmanBarracks"]    = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_bowman_barracks") },
                ["CavalryBarracks"]   = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_cavalry_barracks") },
                ["SpearmanBarracks"]  = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_spearman_barracks") },
                ["MageTower"]         = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_academy") },
                ["Academy"]           = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_academy") },
                ["Farm"]              = BuildResourceTiers("building_farm"),
                ["LumberMill"]        = BuildResourceTiers("building_lumber_mill"),
                ["Quarry"]            = BuildResourceTiers("building_quarry"),
                ["IronMine"]          = BuildResourceTiers("building_iron_mine"),
                ["Vault"]             = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_vault") },
                ["Hospital"]          = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_hospital") },
                ["HallOfStarwardens"] = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_hall_of_starwardens") },
                ["Embassy"]           = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_embassy") },
                ["DrillGrounds"]      = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_drill_grounds") },
                ["TradingPost"]       = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_trading_post") },
                ["Mint"]              = new List<BuildingArtTierDto> { new BuildingArtTierDto(1, "building_mint") }
            };
            return new BuildingArtMapDto(CurrentSchemaVersion, empty);
        }

        /// <summary>
        /// Resource tiers break at 1, 10, 20, 30 (castle uses 1, 11, 21, 31, 41). The top tier uses
        /// the bare base name with no suffix, so level 30 and above resolves to e.g.
        /// "building_farm".
        /// </summary>
        private static List<BuildingArtTierDto> BuildResourceTiers(string baseName) =>
            new List<BuildingArtTierDto>
            {
                new BuildingArtTierDto(1,  $"{baseName}_tier_1"),
                new BuildingArtTierDto(10, $"{baseName}_tier_2"),
                new BuildingArtTierDto(20, $"{baseName}_tier_3"),
                new BuildingArtTierDto(30, baseName)
            };

        /// <summary>
        /// Soft-fail validator for an inbound <see cref="BuildingArtMapDto"/>.
        /// Returns a non-null reason on the first violation found. Checks the
        /// data-class invariants the JSON schema can't express compactly:
        /// ascending MinLevel, tier-1-starts-at-1, AssetNameRegex on every
        /// asset, MinLevel bounded by the maximum level (60), and
        /// per-building / version sanity. Unknown building keys are tolerated
        /// and reported through <paramref name="onUnknownBuildingKey"/>, so a
        /// key the current build doesn't know about doesn't reject the whole
        /// map.
        /// </summary>
        public static (bool ok, string reason) Validate(BuildingArtMapDto? dto, Action<string>? onUnknownBuildingKey = null)
        {
            // Each check returns on the first failure, so only one reason is ever reported.
            if (dto is null)
                return (false, "BuildingArtMapDto is null.");

            // Higher versions pass, so fields added later do not reject the map here.
            if (dto.Version < CurrentSchemaVersion)
                return (false, $"Invalid BuildingArtMapDto version {dto.Version} (must be >= {CurrentSchemaVersion}).");

            // An empty table is rejected even though every entry would otherwise be valid.
            if (dto.Buildings is null || dto.Buildings.Count == 0)
                return (false, "BuildingArtMapDto.Buildings is null or empty.");

            foreach (var kvp in dto.Buildings)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key))
                    return (false, "BuildingArtMapDto contains an empty building key.");

                // Matching is case-sensitive and by enum name, so "castle" is reported as unknown
                // rather than accepted; unknown keys skip all tier checks and never fail the map.
                if (!Enum.TryParse<Kingdom.Shared.BuildingType>(kvp.Key, ignoreCase: false, out _))
                {
                    // Reported and skipped, so a key the current build lacks cannot reject the
                    // whole map.
                    onUnknownBuildingKey?.Invoke(kvp.Key);
                    continue;
                }

                var tiers = kvp.Value;
                if (tiers is null || tiers.Count == 0)
                    return (false, $"Building '{kvp.Key}' has an empty tier list.");

                // Checked before the loop so a map whose lowest tier starts above 1 gets a
                // specific reason; a null first entry is rejected here too.
                if (tiers[0] is null || tiers[0].MinLevel != 1)
                    return (false, $"Building '{kvp.Key}' first tier must start at MinLevel 1.");

                int prev = 0;
                for (int i = 0; i < tiers.Count; i++)
                {
                    var t = tiers[i];
                    if (t is null)
                        return (false, $"Building '{kvp.Key}' has a null tier entry at index {i}.");

                    // prev starts at 0, so the first pass re-checks MinLevel >= 1; afterwards a
                    // duplicate MinLevel (e.g. 10 after 10) is rejected because equality counts as
                    // out of order.
                    if (t.MinLevel <= prev)
                        return (false, $"Building '{kvp.Key}' tiers are not strictly ascending by MinLevel (saw {t.MinLevel} after {prev}).");

                    // The bound 60 is the maximum building level; a tier above it could never be
                    // selected.
                    if (t.MinLevel > GameConstants.MaxLevel)
                        return (false, $"Building '{kvp.Key}' tier MinLevel {t.MinLevel} exceeds GameConstants.MaxLevel ({60}).");

                    // The empty check keeps a null Asset away from IsMatch; the pattern limits
                    // names to 1–64 lowercase letters, digits and underscores.
                    if (string.IsNullOrEmpty(t.Asset) || !AssetNameRegex.IsMatch(t.Asset))
                        return (false, $"Building '{kvp.Key}' tier asset '{t.Asset}' does not match ^[a-z0-9_]{{1,64}}$.");

                    prev = t.MinLevel;
                }
            }

            // Reason is null on success; callers should read ok first.
            return (true, null);
        }

        /// <summary>
        /// CultureInvariant keeps the lowercase range independent of the current culture.
        /// </summary>
        private static readonly Regex AssetNameRegex = new Regex(
            @"^[a-z0-9_]{1,64}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Resolves the asset name to use for a building of <paramref name="type"/>
        /// at <paramref name="level"/>. Walks tiers in ascending MinLevel order and
        /// stops at the first tier whose MinLevel exceeds the building's level —
        /// i.e. "the highest tier whose MinLevel <= level" wins.
        ///
        /// Returns null when the supplied map (or its building table) is null or
        /// when no non-empty tier list exists for the type, so callers can fall
        /// back to their own single-asset value.
        ///
        /// Notably: this method does NOT validate the map — call
        /// <see cref="Validate"/> once up front instead of paying the cost on
        /// every lookup.
        /// </summary>
        public static string? ResolveAssetName(BuildingArtMapDto? map, Kingdom.Shared.BuildingType type, int level)
        {
            if (map?.Buildings is null) return null;
            // Lookup uses the enum's name as the key, matching the ordinal keys built in
            // BuildDefaultMap; a map keyed in another case finds nothing and returns null.
            if (!map.Buildings.TryGetValue(type.ToString(), out var tiers) || tiers is null || tiers.Count == 0)
                return null;

            // Default to tier-1 so a building below the first tier's level
            // (e.g. level 0) still renders its baseline art.
            string resolved = tiers[0].Asset;
            for (int i = 0; i < tiers.Count; i++)
            {
                // The early break relies on ascending order from Validate; with unvalidated,
                // unsorted tiers a later lower MinLevel would never be reached. Example: castle at
                // level 25 passes 1, 11, 21, stops at 31 and returns "castle_tier_3".
                if (tiers[i].MinLevel <= level)
                    resolved = tiers[i].Asset;
                else
                    break;
            }
            return resolved;
        }
    }
}
