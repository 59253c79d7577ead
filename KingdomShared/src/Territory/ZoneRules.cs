/*
 * Holds the alliance territory rules as constants and static calculations: zone tier from level,
 * banner caps, claim cost, refund and upkeep, and whether a zone may be claimed. ValidateZoneClaim
 * runs its checks one after another, drawing on IsInnermostDarkRealmZone, HasAdjacency,
 * GetZoneTierFromLevel and GetBannerClaimCostFunds, and returns a reason code and message for the
 * first check that fails. Zone adjacency comes from ComputeVoronoiAdjacency, which compares
 * territory polygons, and GetDefaultVoronoiAdjacency caches that result for the world map in a
 * static field. ComputeEmblemHash and IsCityInAllianceTerritory are standalone helpers for emblem
 * identity and city location.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.Territory
{
    /// <summary>
    /// Consolidated shared rule set for the alliance territory layer.
    /// Pure data + math.
    /// </summary>
    public static class ZoneRules
    {
        public const long BaseClaimCostPerTierFunds = 50_000L;
        public const long BaseDailyUpkeepPerTierFunds = 5_000L;
        public const int DefaultEstablishDurationSeconds = 30 * 60;
        public const double DefeatEstablishRefundFraction = 0.50;
        public const int BaseMaxReinforceMarches = 5;
        public const int WarLossReclaimBlockHours = 12;
        public const int UnpaidUpkeepDecayDays = 3;

        /// <summary>
        /// Built from WorldMapGenerator.Territories on the first call to GetDefaultVoronoiAdjacency
        /// and reused after that.
        /// </summary>
        private static Dictionary<int, IReadOnlyCollection<int>>? _cachedAdjacency;

        /// <summary>
        /// Each band of 10 levels is one tier: level 25 gives tier 3, level 0 or below gives tier
        /// 1, and anything above 40 gives tier 5.
        /// </summary>
        public static int GetZoneTierFromLevel(int zoneLevel) =>
            zoneLevel <= 10 ? 1 : zoneLevel <= 20 ? 2 : zoneLevel <= 30 ? 3 : zoneLevel <= 40 ? 4 : 5;

        /// <summary>
        /// True for Dark Realm zones, the central zones (IDs up to 5) and zones above level 50.
        /// All other zones are claimable.
        /// </summary>
        public static bool IsInnermostDarkRealmZone(int zoneId, int zoneLevel, bool isDarkRealmFlag)
        {
            if (isDarkRealmFlag || zoneId <= 5)
            {
                return true;
            }
            return zoneLevel > 50;
        }

        /// <summary>
        /// Returns true if the zone cannot be claimed. Delegates to IsInnermostDarkRealmZone.
        /// </summary>
        public static bool IsCapitalOrInnerDarkRealmRing(int zoneId)
        {
            // Looks the zone up in the generated map so that its level and Dark Realm flag go
            // through the same rule that ValidateZoneClaim applies.
            var terr = WorldMapGenerator.Territories.FirstOrDefault(x => x.Id == zoneId);
            if (terr == null)
            {
                // fallback for hardcoded IDs
                return zoneId <= 5;
            }
            return IsInnermostDarkRealmZone(terr.Id, terr.ZoneLevel, terr.IsDarkRealm);
        }

        /// <summary>
        /// Passes a Capital Castle level of 0, so this overload adds no castle bonus.
        /// </summary>
        public static int GetBannerLimit(int allianceLevel, int extraTechBannerCap) =>
            GetBannerLimit(allianceLevel, capitalCastleLevel: 0, extraTechBannerCap: extraTechBannerCap);

        /// <summary>
        /// Banner cap comes from the alliance level table. The Capital Castle then layers one extra
        /// banner at CC1 and one at every CC5 milestone, plus any tech bonus.
        /// </summary>
        public static int GetBannerLimit(int allianceLevel, int capitalCastleLevel, int extraTechBannerCap = 0)
        {
            // Alliance levels below 1 are looked up as level 1.
            var safeLevel = Math.Max(1, allianceLevel);
            var levelSpec = Alliances.AllianceLevelTable.GetLevel(safeLevel);
            int allianceLevelCap = levelSpec.MaxTerritoryBanners;
            // Castle level is clamped to 25. CC1 to CC4 give 1, CC5 gives 2, CC12 gives 1 + 12/5 =
            // 3, and CC25 or higher gives 6.
            int ccBonus = capitalCastleLevel <= 0 ? 0 : 1 + Math.Clamp(capitalCastleLevel, 1, 25) / 5;
            // A negative tech bonus counts as zero, and the total is floored at 0.
            return Math.Max(0, allianceLevelCap + ccBonus + Math.Max(0, extraTechBannerCap));
        }

        /// <summary>
        /// Maximum banner reinforcement marches per day: a base of 5, plus one at War Room level 10.
        /// </summary>
        public static int GetMaxBannerReinforceMarches(int warRoomLevel = 0)
        {
            // Every War Room level from 10 upward gives the same single extra march, so the cap is
            // either 5 or 6.
            int bonus = warRoomLevel >= 10 ? 1 : 0;
            return BaseMaxReinforceMarches + bonus;
        }

        public static int GetBannerBaseHp(int zoneTier = 1)
        {
            // Max HP comes from the tier benefits table, and the tier is passed through unclamped.
            var b = ZoneBenefitsLoader.GetTierBenefits(zoneTier);
            return b.BannerMaxHp;
        }

        public static long GetBannerClaimCostFunds(int zoneTier)
        {
            // Out-of-range tiers are clamped, so tier 3 costs 150,000 and tier 0 is charged as
            // tier 1.
            int tier = Math.Clamp(zoneTier, 1, 5);
            return BaseClaimCostPerTierFunds * tier;
        }

        /// <summary>
        /// Half the claim cost: a tier 3 defeat refunds 75,000.
        /// </summary>
        public static long GetDefeatEstablishRefundFunds(int zoneTier) =>
            (long)Math.Round(GetBannerClaimCostFunds(zoneTier) * DefeatEstablishRefundFraction);

        public static long GetBannerDailyUpkeepFunds(int zoneTier)
        {
            int tier = Math.Clamp(zoneTier, 1, 5);
            // Clamped the same way as the claim cost, so tier 5 upkeep is 25,000 per day.
            return BaseDailyUpkeepPerTierFunds * tier;
        }

        public static bool HasAdjacency(int targetZoneId, IReadOnlyCollection<int> ownedOrEstablishingZoneIds, IReadOnlyDictionary<int, IReadOnlyCollection<int>>? adjacencyMap = null)
        {
            // An alliance with no zones may claim anywhere, so its first banner passes the
            // adjacency check.
            if (ownedOrEstablishingZoneIds == null || ownedOrEstablishingZoneIds.Count == 0) return true;

            var map = adjacencyMap ?? GetDefaultVoronoiAdjacency();
            foreach (var ownedId in ownedOrEstablishingZoneIds)
            {
                // The target itself is skipped, so owning only the target returns false. Both
                // directions are looked up because a caller's map need not list every edge on both
                // sides.
                if (ownedId == targetZoneId) continue;
                if (map.TryGetValue(ownedId, out var vIds) && vIds.Contains(targetZoneId)) return true;
                if (map.TryGetValue(targetZoneId, out var tIds) && tIds.Contains(ownedId)) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned, so a zone that is both
        /// occupied and corrupted reports ZONE_OCCUPIED. On success the code and message are both
        /// empty.
        /// </summary>
        public static (bool Allowed, string ReasonCode, string Message) ValidateZoneClaim(
            int targetZoneId,
            int zoneLevel,
            bool isDarkRealmOrForbiddenRing,
            int? currentOwnerAllianceId,
            bool hasActiveOrEstablishingBannerInZone,
            ZoneCorruptionState corruptionState,
            DateTime? sameAllianceWarLossBlockUntilUtc,
            DateTime nowUtc,
            int currentAllianceBannerCount,
            int maxAllianceBanners,
            long currentAllianceFunds,
            IReadOnlyCollection<int> allianceOwnedZoneIds,
            IReadOnlyDictionary<int, IReadOnlyCollection<int>>? adjacencyMap = null)
        {
            if (IsInnermostDarkRealmZone(targetZoneId, zoneLevel, isDarkRealmOrForbiddenRing))
            {
                return (false, "DARK_REALM_FORBIDDEN", "The Dark Citadel and the Forbidden Gates cannot be claimed by mortal banners.");
            }

            if (currentOwnerAllianceId != null || hasActiveOrEstablishingBannerInZone)
            {
                return (false, "ZONE_OCCUPIED", "This territory zone is already claimed or has a banner being established.");
            }

            if (corruptionState == ZoneCorruptionState.Corrupted)
            {
                return (false, "ZONE_CORRUPTED", "This zone is Corrupted by the Dark Realm. Destroy all Corruption Hearts to cleanse it before placing a banner.");
            }

            if (sameAllianceWarLossBlockUntilUtc != null && sameAllianceWarLossBlockUntilUtc > nowUtc)
            {
                // Minutes are rounded up with a floor of 1, so 90 seconds left shows as 2 minutes.
                int minsLeft = (int)Math.Max(1, Math.Ceiling((sameAllianceWarLossBlockUntilUtc.Value - nowUtc).TotalMinutes));
                return (false, "WAR_LOSS_COOLDOWN", $"Your alliance lost this zone recently and cannot re-claim it for another {minsLeft} minutes.");
            }

            // A cap of 0 or less is reported as too low an alliance level, before the banner count
            // is compared.
            if (maxAllianceBanners <= 0)
            {
                return (false, "ALLIANCE_LEVEL_LOW", "Requires Alliance Level 4 to establish Territory Banners.");
            }

            if (currentAllianceBannerCount >= maxAllianceBanners)
            {
                return (false, "BANNER_LIMIT_REACHED", $"Banner limit reached ({currentAllianceBannerCount}/{maxAllianceBanners}). Raise your Alliance Level, Capital Castle, or Border Forts tech to expand.");
            }

            if (!HasAdjacency(targetZoneId, allianceOwnedZoneIds, adjacencyMap))
            {
                return (false, "NOT_ADJACENT", "After claiming your first territory zone, every additional zone must share a border with one of your alliance's existing zones.");
            }

            // Cost uses the tier derived from zone level: level 35 is tier 4 and needs 200,000
            // funds.
            int tier = GetZoneTierFromLevel(zoneLevel);
            long cost = GetBannerClaimCostFunds(tier);
            if (currentAllianceFunds < cost)
            {
                return (false, "INSUFFICIENT_FUNDS", $"Requires {cost:N0} Alliance Funds to establish a Tier {tier} Territory Banner (current: {currentAllianceFunds:N0}).");
            }

            return (true, string.Empty, string.Empty);
        }

        public static IReadOnlyDictionary<int, IReadOnlyCollection<int>> GetDefaultVoronoiAdjacency()
        {
            // Filled on the first call and not refreshed, so later changes to
            // WorldMapGenerator.Territories are not reflected.
            if (_cachedAdjacency != null) return _cachedAdjacency;
            var territories = WorldMapGenerator.Territories;
            _cachedAdjacency = ComputeVoronoiAdjacency(territories);
            return _cachedAdjacency;
        }

        /// <summary>
        /// Two zones count as neighbours when any vertex of one lies within 950 units of any vertex
        /// of the other. Every zone gets an entry, and the result is symmetric with neighbour ids
        /// sorted ascending.
        /// </summary>
        public static Dictionary<int, IReadOnlyCollection<int>> ComputeVoronoiAdjacency(IReadOnlyList<TerritoryData> territories)
        {
            const int ReachFallbackDistance = 950;
            var graph = new Dictionary<int, HashSet<int>>();
            foreach (var terr in territories) graph[terr.Id] = new HashSet<int>();

            for (int i = 0; i < territories.Count; i++)
            {
                var a = territories[i];
                // A zone with fewer than 3 polygon points keeps an empty neighbour set.
                if (a.Polygon == null || a.Polygon.Length < 3) continue;

                for (int j = i + 1; j < territories.Count; j++)
                {
                    var b = territories[j];
                    if (b.Polygon == null || b.Polygon.Length < 3) continue;

                    float cdx = a.CenterX - b.CenterX;
                    float cdy = a.CenterY - b.CenterY;
                    // Distances are compared squared to avoid square roots. Pairs whose centres
                    // are farther apart are never tested vertex by vertex.
                    if (cdx * cdx + cdy * cdy > 196_000_000f) continue; // 14000 unit max center hop

                    // The break exits only the inner loop; the outer loop's !isAdjacent condition
                    // then ends the scan at the first close vertex pair.
                    bool isAdjacent = false;

                    // Vertex proximity
                    for (int i1 = 0; i1 < a.Polygon.Length && !isAdjacent; i1++)
                    {
                        float ax = a.Polygon[i1].x, ay = a.Polygon[i1].y;
                        for (int j2 = 0; j2 < b.Polygon.Length; j2++)
                        {
                            float bx = b.Polygon[j2].x, by = b.Polygon[j2].y;
                            float vdx = ax - bx, vdy = ay - by;
                            if (vdx * vdx + vdy * vdy <= ReachFallbackDistance * ReachFallbackDistance)
                            {
                                isAdjacent = true;
                                break;
                            }
                        }
                    }

                    if (isAdjacent)
                    {
                        graph[a.Id].Add(b.Id);
                        graph[b.Id].Add(a.Id);
                    }
                }
            }

            return graph.ToDictionary(kvp => kvp.Key, kvp => (IReadOnlyCollection<int>)kvp.Value.OrderBy(x => x).ToList());
        }

        public static string ComputeEmblemHash(string emblemJson)
        {
            // Blank input is hashed as "{}". Only outer whitespace is trimmed, so any change to
            // inner formatting gives a different hash.
            var data = string.IsNullOrWhiteSpace(emblemJson) ? "{}" : emblemJson.Trim();
            using var sha = System.Security.Cryptography.SHA256.Create();
            var hashBytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(data));
            var sb = new System.Text.StringBuilder(16);
            // Keeps the first 8 of the 32 SHA-256 bytes, giving a 16-character lowercase hex
            // string.
            for (int i = 0; i < 8; i++)
            {
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static bool IsCityInAllianceTerritory(int cityWorldX, int cityWorldY, int playerAllianceId, IReadOnlyCollection<int> allianceOwnedZoneIds, out int resolvedZoneId)
        {
            var terr = WorldMapGenerator.GetTerritoryAt(cityWorldX, cityWorldY);
            // Set before the guards, so the caller receives the zone at the city's position even
            // when the result is false. A value of 0 means no territory was found there.
            resolvedZoneId = terr?.Id ?? 0;

            if (playerAllianceId <= 0 || resolvedZoneId <= 0 || allianceOwnedZoneIds == null || allianceOwnedZoneIds.Count == 0)
            {
                return false;
            }

            return allianceOwnedZoneIds.Contains(resolvedZoneId);
        }
    }
}
