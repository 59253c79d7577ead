/*
 * Holds the fixed rules and formulas for an alliance capital and offers them as stateless static
 * helpers. The helpers cover founding checks, merit from contributions with a daily soft cap,
 * per-level building costs, production, storage and bonuses, prestige, and a seeded plot layout.
 * Per-building numbers come from the definitions and rewards config served by
 * CapitalDefinitionLoader, and missing or non-positive config values fall back to defaults written
 * in the code. The display helpers FormatBuildingEffect, GetNextCastleUnlockSummary and
 * BuildRichBuildingTooltip combine the smaller helpers into player-facing text, so any change to a
 * formula also shows up in that text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital
{
    // ── Core Constants & Business Rules ──────────────────────────────────────────

    public static class CapitalRules
    {
        // 1. Founding requirements
        public const int MinAllianceLevelToFound = 5;
        /// <summary>
        /// EvaluateFoundingRequirements reads this constant rather than MinAllianceLevelToFound;
        /// both hold 5.
        /// </summary>
        public const int RequiredAllianceLevel = 5;
        /// <summary>
        /// The founding check compares against RequiredOwnedTerritoryZones, which holds the same
        /// value of 2.
        /// </summary>
        public const int MinOwnedZonesToFound = 2;
        public const int RequiredOwnedTerritoryZones = 2;
        /// <summary>
        /// The funds check in EvaluateFoundingRequirements reads this constant;
        /// FoundCapitalAllianceFundsCost on the next line holds the same amount.
        /// </summary>
        public const long FoundingCostAllianceFunds = 300000L;
        public const long FoundCapitalAllianceFundsCost = 300000L;
        /// <summary>
        /// Moving the capital costs half the founding amount.
        /// </summary>
        public const long MoveCapitalAllianceFundsCost = 150000L;

        // 2. Defeat Protected Storehouse Reserve
        public const long BaseProtectedCapPerResource = 200000L;

        // 3. Plot Footprint (3x3 Plot Footprint)
        public const int CapitalFootprintSizeTiles = 3;

        // 4. Distance from other cities (Min 10 tiles)
        public const int MinDistanceFromOtherCitiesTiles = 10;
        /// <summary>
        /// The founding check reads this one, and it fails only when the nearest city is strictly
        /// closer, so a distance of exactly 10 tiles passes.
        /// </summary>
        public const int MinTileDistanceFromOtherCity = 10;

        // 5. Relocation
        public const int MoveCapitalCooldownDays = 7;

        // 6. Defeat Penalties
        public const double DefeatUnprotectedPlunderFraction = 0.05; // 5%
        /// <summary>
        /// An unrest period lasts a day, and during it GetHourlyResourceProduction scales output by
        /// the factor below.
        /// </summary>
        public const int DefeatUnrestDurationHours = 24;
        /// <summary>
        /// Applied before rounding, so a building making 1,210 per hour yields 605 under unrest.
        /// </summary>
        public const double UnrestProductionMultiplier = 0.5; // 50%

        // 7. Conqueror's Shield
        public const int DefeatsWithin24hForShield = 3;
        public const int CapitalAutoShieldDurationHours = 12;
        /// <summary>
        /// Besides its own meaning, this value of 30 is the upper bound in GetUnlockedPlotCount,
        /// and it matches the 30 plots built by GenerateCapitalPlots.
        /// </summary>
        public const int MaxCapitalTimerHelps = 30;
        public const int MaxCapitalWallPosts = 4;
        /// <summary>
        /// 1,800 seconds is 30 minutes.
        /// </summary>
        public const int CapitalEstablishmentDurationSeconds = 1800;

        // 8. Capital Merit & Contribution
        public const double MeritPerFood = 0.01;       // 1 Merit per 100 Food
        public const double MeritPerWood = 0.01;       // 1 Merit per 100 Wood
        public const double MeritPerStone = 0.0125;    // 1 Merit per 80 Stone
        public const double MeritPerIron = 0.02;       // 1 Merit per 50 Iron
        public const double MeritPerGold = 0.04;       // 1 Merit per 25 Gold
        public const double MeritPerAllianceFunds = 0.05; // 1 Merit per 20 Funds
        /// <summary>
        /// ComputeRawMerit converts speedup seconds to minutes first, so 90 seconds is worth 1.5
        /// merit before rounding.
        /// </summary>
        public const double MeritPerSpeedupMinute = 1.0;

        /// <summary>
        /// ApplyDailyMeritSoftCap reads this constant; the threshold constant on the next line
        /// holds the same 20,000.
        /// </summary>
        public const long DailyMeritSoftCap = 20000L;
        public const long DailyMeritSoftCapThreshold = 20000L;
        /// <summary>
        /// Merit past the soft cap is granted at half rate and floored, for example 501 excess
        /// points give 250.
        /// </summary>
        public const double PostSoftCapMeritMultiplier = 0.5;

        // 9. New Members/Resident Tribute Lock
        public const int NewMemberTributeLockDays = 3;
        /// <summary>
        /// Holds the same three days as NewMemberTributeLockDays.
        /// </summary>
        public const int NewMemberTributeCooldownDays = 3;

        // ── Computed Helper Methods ──────────────────────────────────────────────

        public static CapitalBuildingDefinition GetBuildingDefinition(CapitalBuildingId id) =>
            CapitalDefinitionLoader.GetBuilding(id);

        /// <summary>
        /// The thresholds are tested from highest to lowest, so each level gets the first tier it
        /// reaches: 4 and below (0 and negatives too) map to Timber, 5–9 to Stone, 10–14 to
        /// Fortress, 15–19 to Starstone, and 20 or more to Dawnspire.
        /// </summary>
        public static CapitalVisualTier GetVisualTier(int castleLevel)
        {
            if (castleLevel >= 20) return CapitalVisualTier.Dawnspire;
            if (castleLevel >= 15) return CapitalVisualTier.Starstone;
            if (castleLevel >= 10) return CapitalVisualTier.Fortress;
            if (castleLevel >= 5) return CapitalVisualTier.Stone;
            return CapitalVisualTier.Timber;
        }

        /// <summary>
        /// Alias with the same result as GetVisualTier.
        /// </summary>
        public static CapitalVisualTier ResolveVisualTier(int castleLevel) => GetVisualTier(castleLevel);

        public static string GetVisualTierDisplayName(CapitalVisualTier tier)
        {
            // An enum value outside the five named tiers falls back to the lowest tier's name.
            return tier switch
            {
                CapitalVisualTier.Timber => "Timber Keep",
                CapitalVisualTier.Stone => "Stone Keep",
                CapitalVisualTier.Fortress => "Ironclad Fortress",
                CapitalVisualTier.Starstone => "Starstone Citadel",
                CapitalVisualTier.Dawnspire => "Dawnspire Sovereign",
                _ => "Timber Keep"
            };
        }

        public static string GetVisualTierName(CapitalVisualTier tier)
        {
            return tier switch
            {
                CapitalVisualTier.Timber => "Timber",
                CapitalVisualTier.Stone => "Stone",
                CapitalVisualTier.Fortress => "Fortress",
                CapitalVisualTier.Starstone => "Starstone",
                CapitalVisualTier.Dawnspire => "Dawnspire",
                _ => "Timber"
            };
        }

        /// <summary>
        /// The checks run in a fixed order and the first failing one decides the result, so an
        /// actor of low rank with too few funds gets INSUFFICIENT_RANK, not INSUFFICIENT_FUNDS. The
        /// failure code is a stable token for callers to branch on, and the message is player text
        /// that includes the current value.
        /// </summary>
        public static (bool canFound, string failureCode, string failureMessage) EvaluateFoundingRequirements(
            int allianceLevel, int ownedZonesCount, bool hasActiveWar, long allianceFunds,
            bool inOwnedZone, bool hasFree3x3, double nearestCityDistanceTiles, bool actorIsKingOrMarshal)
        {
            if (!actorIsKingOrMarshal)
                return (false, "INSUFFICIENT_RANK", "Only the Alliance King or a Marshal may found the Alliance Capital.");
            if (allianceLevel < RequiredAllianceLevel)
                return (false, "ALLIANCE_LEVEL_TOO_LOW", $"Alliance Level {RequiredAllianceLevel}+ is required to found a Capital (current: Lv.{allianceLevel}).");
            if (ownedZonesCount < RequiredOwnedTerritoryZones)
                return (false, "INSUFFICIENT_OWNED_ZONES", $"At least {RequiredOwnedTerritoryZones} owned territory zones are required to found a Capital (current: {ownedZonesCount}).");
            // A single flag covers both a war in preparation and an active war.
            if (hasActiveWar)
                return (false, "ACTIVE_WAR_BLOCKS_FOUNDING", "Cannot found an Alliance Capital while an Alliance War is preparing or active.");
            if (allianceFunds < FoundingCostAllianceFunds)
                return (false, "INSUFFICIENT_FUNDS", $"Founding an Alliance Capital requires {FoundingCostAllianceFunds:N0} Alliance Funds (current: {allianceFunds:N0}).");
            if (!inOwnedZone)
                return (false, "SITE_NOT_IN_OWNED_ZONE", "Target site must lie inside a territory zone owned by your alliance.");
            if (!hasFree3x3)
                return (false, "SITE_BLOCKED", "Target 3x3 capital footprint is blocked by another structure.");
            // The distance is printed with one decimal, so a site 9.96 tiles away fails while
            // showing "10.0".
            if (nearestCityDistanceTiles < MinTileDistanceFromOtherCity)
                return (false, "TOO_CLOSE_TO_CITY", $"Capital site must be at least {MinTileDistanceFromOtherCity} tiles from any other city (nearest: {nearestCityDistanceTiles:0.0} tiles).");

            // On success the code is empty but the message still carries confirmation text, so
            // callers should test canFound rather than the message.
            return (true, string.Empty, "Valid site — ready to found your Alliance Capital!");
        }

        /// <summary>
        /// Tiers change at wall levels 5, 10 and 15; levels below 5, including 0, are Palisade.
        /// </summary>
        public static string GetWallMaterialTierName(int wallLevel)
        {
            if (wallLevel >= 15) return "Starstone";
            if (wallLevel >= 10) return "Bastion";
            if (wallLevel >= 5) return "Stone";
            return "Palisade";
        }

        /// <summary>
        /// One queue below castle level 5, rising by one at 5, 10 and 15 to a maximum of four.
        /// </summary>
        public static int GetMaxBuildQueues(int castleLevel)
        {
            if (castleLevel >= 15) return 4;
            if (castleLevel >= 10) return 3;
            if (castleLevel >= 5) return 2;
            return 1;
        }

        public static int GetUnlockedPlotCount(int castleLevel)
        {
            // Levels below 1 count as 1 and levels above 20 count as 20, so the result stays
            // between 6 and 30.
            int clamped = Math.Clamp(castleLevel, 1, 20);
            // Two plots per level above the first: level 1 gives 6, level 12 gives 28, and level
            // 13 or higher reaches the cap of 30.
            return Math.Min(MaxCapitalTimerHelps, 6 + (clamped - 1) * 2);
        }

        public static string GetBuildingDisplayName(CapitalBuildingId id)
        {
            // Ids without a case get the generic name "Capital Structure".
            return id switch
            {
                CapitalBuildingId.CapitalCastle => "Capital Castle",
                CapitalBuildingId.CapitalWalls => "Capital Walls",
                CapitalBuildingId.Watchtower => "Watchtower",
                CapitalBuildingId.Farmstead => "Farm",
                CapitalBuildingId.LumberYard => "Lumber Yard",
                CapitalBuildingId.Quarry => "Quarry",
                CapitalBuildingId.IronMine => "Mine",
                CapitalBuildingId.Mint => "Gold Mint",
                CapitalBuildingId.CapitalStorehouse => "Storehouse",
                CapitalBuildingId.TradingPost => "Trading Post",
                CapitalBuildingId.Blacksmith => "Blacksmith",
                CapitalBuildingId.HouseOfMending => "House of Mending",
                CapitalBuildingId.WarRoom => "War Room",
                CapitalBuildingId.Barracks => "Barracks",
                CapitalBuildingId.ShrineOfValor => "Shrine of Valor",
                CapitalBuildingId.HallOfMusters => "Hall of Musters",
                CapitalBuildingId.WaystoneArray => "Waystone Array",
                CapitalBuildingId.ArchiveOfStars => "Archive of Stars",
                CapitalBuildingId.LanternSpire => "Lantern Spire",
                CapitalBuildingId.Embassy => "Embassy",
                CapitalBuildingId.HallOfLegends => "Hall of Legends",
                CapitalBuildingId.MeritExchange => "Merit Shop Upgrade",
                CapitalBuildingId.StarstoneForge => "Starstone Forge",
                CapitalBuildingId.DawnspireBeacon => "Dawnspire Beacon",
                CapitalBuildingId.DawnspireCrown => "Dawnspire Crown",
                _ => "Capital Structure"
            };
        }
        /// <summary>
        /// Each input is clamped to zero before weighting, so a negative amount cannot cancel a
        /// positive one. Example: 1,000 food (10) plus 160 stone (2) plus 90 speedup seconds (1.5)
        /// gives 13.5 raw.
        /// </summary>
        public static long ComputeRawMerit(long food, long wood, long stone, long iron, long gold = 0, long allianceFunds = 0, int speedupSeconds = 0)
        {
            double raw = Math.Max(0, food) * MeritPerFood
                       + Math.Max(0, wood) * MeritPerWood
                       + Math.Max(0, stone) * MeritPerStone
                       + Math.Max(0, iron) * MeritPerIron
                       + Math.Max(0, gold) * MeritPerGold
                       + Math.Max(0, allianceFunds) * MeritPerAllianceFunds
                       + Math.Max(0, speedupSeconds) / 60.0 * MeritPerSpeedupMinute;
            // Math.Round uses round-half-to-even by default, so 13.5 becomes 14 and 12.5 becomes
            // 12.
            return (long)Math.Round(raw);
        }

        /// <summary>
        /// Merit up to the day's remaining headroom under the soft cap is granted in full, and the
        /// rest is halved. Example: 19,500 already earned plus 1,000 raw leaves 500 at full rate
        /// and 500 excess worth 250, so 750 is granted with wasCapped true.
        /// </summary>
        public static (long meritPointsGranted, bool wasCapped) ApplyDailyMeritSoftCap(long rawMeritToGrant, long meritEarnedTodayBeforeThis)
        {
            // Zero or negative raw merit grants nothing; the flag still reports whether today's
            // total has already reached the cap.
            if (rawMeritToGrant <= 0) return (0, meritEarnedTodayBeforeThis >= DailyMeritSoftCap);
            // A negative earned-today value counts as zero, and the headroom never goes below zero
            // once the cap is passed.
            long remainingToSoftCap = Math.Max(0, DailyMeritSoftCap - Math.Max(0, meritEarnedTodayBeforeThis));

            // Exactly reaching the cap still counts as uncapped.
            if (rawMeritToGrant <= remainingToSoftCap)
            {
                return (rawMeritToGrant, false);
            }

            long fullRate = remainingToSoftCap;
            long excess = rawMeritToGrant - remainingToSoftCap;
            long reducedExcess = (long)Math.Floor(excess * PostSoftCapMeritMultiplier);

            // Once any raw merit is over the cap, at least 1 point is granted, so 1 raw merit past
            // the cap gives 1 rather than floor(0.5) = 0.
            return (Math.Max(1, fullRate + reducedExcess), true);
        }

        /// <summary>
        /// Same result as CalculateContributionMerit without the raw value; note that the
        /// earned-today argument comes first here and last there.
        /// </summary>
        public static (long meritPointsGranted, bool wasCapped) ComputeMeritEarned(
            long meritEarnedTodayBeforeThis, long food, long wood, long stone, long iron, long gold, long allianceFunds, int speedupSeconds)
        {
            long raw = ComputeRawMerit(food, wood, stone, iron, gold, allianceFunds, speedupSeconds);
            return ApplyDailyMeritSoftCap(raw, meritEarnedTodayBeforeThis);
        }

        public static (long meritPointsGranted, long rawMerit, bool wasCapped) CalculateContributionMerit(
            long food, long wood, long stone, long iron, long gold, long allianceFunds, int speedupSeconds, long meritEarnedTodayBeforeThis)
        {
            long raw = ComputeRawMerit(food, wood, stone, iron, gold, allianceFunds, speedupSeconds);
            var capped = ApplyDailyMeritSoftCap(raw, meritEarnedTodayBeforeThis);
            // Returns the pre-cap raw value as well, so callers can show how much the soft cap
            // removed.
            return (capped.meritPointsGranted, raw, capped.wasCapped);
        }

        /// <summary>
        /// The level is clamped to 1..MaxLevel, and a MaxLevel of 0 or less allows only level 1.
        /// Costs and build time grow geometrically from the level-1 base, and the primary effect
        /// grows linearly up to an optional cap. Example: 1,000 base food with a 1.2 multiplier
        /// costs 1,000 × 1.44 = 1,440 at level 3, which rounds to 1,400.
        /// </summary>
        public static CapitalBuildingLevelSpec CalculateLevelSpec(CapitalBuildingDefinition def, int targetLevel)
        {
            int lvl = Math.Clamp(targetLevel, 1, Math.Max(1, def.MaxLevel));
            // The exponent is lvl - 1, so level 1 costs exactly the base. Multipliers below 1.01
            // are raised to 1.01, so costs never stay flat or shrink with level.
            double costMult = Math.Pow(Math.Max(1.01, def.CostMultiplier), lvl - 1);
            double buildTimeMult = Math.Pow(Math.Max(1.01, def.TimeMultiplier), lvl - 1);

            // Each cost is rounded to the nearest hundred with half-to-even, so 40 becomes 0 and
            // 250 becomes 200, while 350 becomes 400.
            long food = (long)Math.Round(def.BaseCostFood * costMult / 100.0) * 100;
            long wood = (long)Math.Round(def.BaseCostWood * costMult / 100.0) * 100;
            long stone = (long)Math.Round(def.BaseCostStone * costMult / 100.0) * 100;
            long iron = (long)Math.Round(def.BaseCostIron * costMult / 100.0) * 100;
            long gold = (long)Math.Round(def.BaseCostGold * costMult / 100.0) * 100;
            long af = (long)Math.Round(def.BaseCostFunds * costMult / 100.0) * 100;

            // Build time never drops below 60 seconds, even when the base time is zero.
            int buildSec = Math.Max(60, (int)Math.Round(def.BaseBuildSeconds * buildTimeMult));

            // A MaxEffectCap of zero or less means the effect is uncapped.
            double effectCap = def.MaxEffectCap > 0 ? def.MaxEffectCap : double.MaxValue;
            double effectVal = Math.Min(effectCap, def.EffectPerLevel * lvl);
            // Unlike the primary effect, the secondary effect has no cap.
            double secondaryVal = def.SecondaryEffectPerLevel * lvl;

            return new CapitalBuildingLevelSpec(lvl, food, wood, stone, iron, gold, af, buildSec, effectVal, secondaryVal);
        }

        public static long GetHourlyResourceProduction(CapitalBuildingDefinition def, int currentLevel, bool isUnderUnrest = false)
        {
            // Unbuilt levels, and buildings without a positive base output, produce nothing.
            if (currentLevel <= 0 || def.BaseHourlyProduction <= 0) return 0;
            // A multiplier below 1 is treated as 1, so output never falls as the level rises.
            // Example: base 1,000 with multiplier 1.1 gives 1,210 at level 3.
            double mult = Math.Pow(Math.Max(1.0, def.ProductionMultiplier), currentLevel - 1);
            double raw = def.BaseHourlyProduction * mult;
            if (isUnderUnrest)
            {
                raw *= UnrestProductionMultiplier;
            }
            return (long)Math.Round(raw);
        }

        /// <summary>
        /// Any level below 1 counts as level 1. Missing or invalid definition values fall back to a
        /// 500,000 base, a 1.28 growth factor and a 40% protected share. With the defaults, level 3
        /// gives 500,000 × 1.6384 = 819,200, which rounds to 819,000 total; 40% of that is 327,600,
        /// which rounds to 328,000 protected.
        /// </summary>
        public static (long totalCapacity, long warChestProtected) GetStorehouseCapacities(CapitalBuildingDefinition storehouseDef, int currentLevel)
        {
            int lvl = Math.Max(1, currentLevel);
            long baseCap = storehouseDef.BaseStorageCapacity > 0 ? storehouseDef.BaseStorageCapacity : 500_000;
            // A multiplier of exactly 1.0 or below is replaced by the default as well, so capacity
            // always grows with level.
            double mult = Math.Pow(storehouseDef.StorageMultiplier > 1.0 ? storehouseDef.StorageMultiplier : 1.28, lvl - 1);
            long total = (long)Math.Round((baseCap * mult) / 1000.0) * 1000;
            double protectedFrac = storehouseDef.ProtectedFraction > 0 ? storehouseDef.ProtectedFraction : 0.40;
            // The protected share is taken from the already-rounded total and then rounded to the
            // nearest thousand again.
            long protectedAmt = (long)Math.Round((total * protectedFrac) / 1000.0) * 1000;
            return (total, protectedAmt);
        }

        public static int GetBarracksGarrisonCap(int barracksLevel)
        {
            if (barracksLevel <= 0) return 0;
            // Level 1 gives 7,500 and level 20 gives 55,000; there is no upper clamp on the level.
            return 5000 + (2500 * barracksLevel);
        }

        public static int GetMaxCrownLevyTier(int barracksLevel)
        {
            if (barracksLevel <= 0) return 0;
            // Levels 1–4 give tier 1, 5–9 tier 2, 10–14 tier 3, and 15 or higher tier 4.
            return barracksLevel >= 15 ? 4 : barracksLevel >= 10 ? 3 : barracksLevel >= 5 ? 2 : 1;
        }

        public static double GetCrownLevyTierMultiplier(int tier)
        {
            // Tiers outside 1..4 are clamped first, so 0 prices like tier 1 and 9 like tier 4.
            return Math.Clamp(tier, 1, 4) switch
            {
                4 => 1.75,
                3 => 1.45,
                2 => 1.20,
                _ => 1.00
            };
        }

        /// <summary>
        /// Crown Levies are paid in food like city troops: the city training food cost of the batch
        /// times the tier multiplier, rounded up (100 troops at tier 2 cost 200 x 1.20 = 240).
        /// </summary>
        public static long GetCrownLevyTrainingCost(TroopType troopType, int tier, int count)
        {
            // A zero or negative count returns before GameConstants is consulted.
            if (count <= 0) return 0;
            // The tier multiplier is applied to the whole batch cost before Ceiling, so only the
            // total is rounded up, not each troop.
            return (long)Math.Ceiling(GameConstants.GetTrainingFoodCost(1, count, troopType) * GetCrownLevyTierMultiplier(tier));
        }

        /// <summary>
        /// The city training time of the batch at this Barracks level (level 0 counts as 1), times
        /// the tier multiplier.
        /// </summary>
        public static double GetCrownLevyTrainingTimeSeconds(int count, int tier, int barracksLevel)
        {
            if (count <= 0) return 0;
            // Level 0 and negative levels are passed as 1 so that a duration is still computed.
            return GameConstants.GetTrainingDurationSeconds(Math.Max(1, barracksLevel), count) * GetCrownLevyTierMultiplier(tier);
        }

        public static double GetBlacksmithAttackDefenseBonusPercent(int blacksmithLevel)
        {
            if (blacksmithLevel <= 0) return 0.0;
            // Half a percent per level, reaching 10% at level 20; higher levels give no more.
            return 0.5 * Math.Clamp(blacksmithLevel, 0, 20);
        }

        public static double GetHouseOfMendingHealDiscountPercent(int houseOfMendingLevel)
        {
            if (houseOfMendingLevel <= 0) return 0.0;
            // 2% per level, up to 40% at level 20.
            return 2.0 * Math.Clamp(houseOfMendingLevel, 0, 20);
        }

        public static int GetHouseOfMendingHospitalCap(int houseOfMendingLevel)
        {
            if (houseOfMendingLevel <= 0) return 0;
            // 1,500 beds per level, up to 30,000 at level 20.
            return 1500 * Math.Clamp(houseOfMendingLevel, 0, 20);
        }

        public static double GetWarRoomCapitalDefensePercent(int warRoomLevel)
        {
            if (warRoomLevel <= 0) return 0.0;
            // 1% per level, up to 20% at level 20.
            return 1.0 * Math.Clamp(warRoomLevel, 0, 20);
        }

        public static int GetWarRoomExtraRallySlots(int warRoomLevel)
        {
            if (warRoomLevel <= 0) return 0;
            // One extra rally slot at level 5, two at 10 and three at 15 or higher.
            return warRoomLevel >= 15 ? 3 : warRoomLevel >= 10 ? 2 : warRoomLevel >= 5 ? 1 : 0;
        }

        public static int GetWarRoomExtraBannerGarrisonSlots(int warRoomLevel)
        {
            if (warRoomLevel <= 0) return 0;
            // A single extra banner garrison slot from level 10 on.
            return warRoomLevel >= 10 ? 1 : 0;
        }

        /// <summary>
        /// Each troop costs 8 food, 4 wood and 2 iron, scaled by the tier multiplier and the heal
        /// discount, and each resource is rounded up separately. Example: 100 troops at tier 1 with
        /// a 50% reduction cost 400 food, 200 wood and 100 iron.
        /// </summary>
        public static (long food, long wood, long iron) GetCrownLevyHealCost(int count, int tier, double healCostReductionPercent)
        {
            if (count <= 0) return (0, 0, 0);
            double mult = GetCrownLevyTierMultiplier(tier);
            // The factor is clamped to 0.1..1.0, so reductions above 90% act as 90% and negative
            // reductions never raise the cost above base.
            double discountFactor = Math.Clamp(1.0 - (healCostReductionPercent / 100.0), 0.1, 1.0);

            long food = (long)Math.Ceiling(count * 8.0 * mult * discountFactor);
            long wood = (long)Math.Ceiling(count * 4.0 * mult * discountFactor);
            long iron = (long)Math.Ceiling(count * 2.0 * mult * discountFactor);
            return (food, wood, iron);
        }

        /// <summary>
        /// The base experience per level comes from the rewards config, and 500 is used when it is
        /// not positive. Example with the fallback: level 4 gives 2,000 experience per day.
        /// </summary>
        public static int GetShrineOfValorDailyExp(int shrineLevel)
        {
            if (shrineLevel <= 0) return 0;
            // The rewards config is fetched on every call.
            int baseExp = CapitalDefinitionLoader.GetRewardsConfig().ShrineOfValor.BaseHeroExpPerLevel;
            if (baseExp <= 0) baseExp = 500;
            return baseExp * Math.Clamp(shrineLevel, 1, 20);
        }

        public static int GetHallOfMustersDailyWrits(int hallLevel)
        {
            if (hallLevel <= 0) return 0;
            var cfg = CapitalDefinitionLoader.GetRewardsConfig().HallOfMusters;
            // The level bands are 1–9, 10–17 and 18 or higher; each band uses its config value
            // when positive, otherwise 1, 2 or 3 writs.
            if (hallLevel >= 18) return cfg.WritsLevel18Plus > 0 ? cfg.WritsLevel18Plus : 3;
            if (hallLevel >= 10) return cfg.WritsLevel10To17 > 0 ? cfg.WritsLevel10To17 : 2;
            return cfg.WritsLevel1To9 > 0 ? cfg.WritsLevel1To9 : 1;
        }

        public static double GetHallOfMustersStarfallGemDiscountPercent(int hallLevel)
        {
            if (hallLevel <= 0) return 0.0;
            var cfg = CapitalDefinitionLoader.GetRewardsConfig().HallOfMusters;
            double discountPerLevel = cfg.StarfallGemDiscountPercentPerLevel > 0 ? cfg.StarfallGemDiscountPercentPerLevel : 0.25;
            double maxDiscount = cfg.MaxStarfallGemDiscountPercent > 0 ? cfg.MaxStarfallGemDiscountPercent : 5.0;
            // With the fallbacks, the discount is 0.25% per level, so level 8 gives 2% and level
            // 20 reaches the 5% ceiling.
            return Math.Min(maxDiscount, discountPerLevel * Math.Clamp(hallLevel, 1, 20));
        }

        public static int GetDiscountedStarfallGemCost(int baseGemCost, int hallLevel)
        {
            // A non-positive cost or level returns the cost unchanged, including zero or negative
            // costs.
            if (baseGemCost <= 0 || hallLevel <= 0) return baseGemCost;
            double discountPct = GetHallOfMustersStarfallGemDiscountPercent(hallLevel);
            // The discounted cost is rounded to the nearest gem, never below 1. Example with
            // fallbacks: 100 gems at hall level 8 cost 98.
            return Math.Max(1, (int)Math.Round(baseGemCost * (1.0 - (discountPct / 100.0))));
        }

        public static double GetWaystoneArrayRelocateDiscountPercent(int waystoneLevel)
        {
            if (waystoneLevel <= 0) return 0.0;
            // 4% per level, reaching 80% at level 20.
            return Math.Min(80.0, 4.0 * Math.Clamp(waystoneLevel, 1, 20));
        }

        public static bool HasWaystoneWeeklyFreeMove(int waystoneLevel)
        {
            // Only the level matters; no weekly tracking happens here.
            return waystoneLevel >= 5;
        }

        public static double GetArchiveOfStarsAllianceResearchSpeedPercent(int archiveLevel)
        {
            if (archiveLevel <= 0) return 0.0;
            // 1% per level for alliance research, up to 20%.
            return 1.0 * Math.Clamp(archiveLevel, 1, 20);
        }

        public static double GetArchiveOfStarsPersonalResearchSpeedPercent(int archiveLevel)
        {
            if (archiveLevel <= 0) return 0.0;
            // Twice the alliance rate: 2% per level, up to 40%.
            return 2.0 * Math.Clamp(archiveLevel, 1, 20);
        }

        public static double GetLanternSpireVoidResistancePercent(int lanternLevel)
        {
            if (lanternLevel <= 0) return 0.0;
            // 1% per level, up to 20%.
            return Math.Min(20.0, 1.0 * Math.Clamp(lanternLevel, 1, 20));
        }

        public static double GetLanternSpireCorruptionSlowPercent(int lanternLevel)
        {
            if (lanternLevel <= 0) return 0.0;
            // 5% per level, so level 20 reaches a full 100% slow.
            return Math.Min(100.0, 5.0 * Math.Clamp(lanternLevel, 1, 20));
        }

        public static double GetWatchtowerEarlyWarningMinutes(int watchtowerLevel)
        {
            if (watchtowerLevel <= 0) return 0.0;
            // A minute and a half per level, up to 30 minutes at level 20.
            return Math.Min(30.0, 1.5 * Math.Clamp(watchtowerLevel, 1, 20));
        }

        public static double GetTradingPostDepositFeeReductionPercent(int tradingPostLevel)
        {
            if (tradingPostLevel <= 0) return 0.0;
            // Half a percent per level, up to 10%.
            return Math.Min(10.0, 0.5 * Math.Clamp(tradingPostLevel, 1, 20));
        }

        public static int GetEmbassyExtraReinforcementCap(int embassyLevel)
        {
            if (embassyLevel <= 0) return 0;
            // 2,500 extra troops per level, up to 50,000.
            return 2500 * Math.Clamp(embassyLevel, 1, 20);
        }

        public static int GetEmbassyMaxCoalitionSize(int embassyLevel)
        {
            if (embassyLevel <= 0) return 0;
            int lvl = Math.Clamp(embassyLevel, 1, 20);
            // Integer division adds one slot per seven levels: levels 1–6 allow 2, 7–13 allow 3,
            // and 14–20 allow 4.
            return Math.Min(4, 2 + (lvl / 7));
        }

        public static double GetHallOfLegendsPrestigeBonusPercent(int hallOfLegendsLevel)
        {
            if (hallOfLegendsLevel <= 0) return 0.0;
            // 2% per level, up to 40%.
            return Math.Min(40.0, 2.0 * Math.Clamp(hallOfLegendsLevel, 1, 20));
        }

        /// <summary>
        /// Overload for callers without a zone count; zones then add no points.
        /// </summary>
        public static long CalculateCapitalPrestige(int castleLevel, int sumOtherBuildingLevels, int successfulSiegeDefenses, int incursionsRepelled, int hallOfLegendsLevel)
            => CalculateCapitalPrestige(castleLevel, sumOtherBuildingLevels, 0, successfulSiegeDefenses, incursionsRepelled, hallOfLegendsLevel);

        /// <summary>
        /// Points are castle level × 100 (the castle counts as at least 1), plus other building
        /// levels × 10, zones × 50, siege defenses × 50 and repelled incursions × 25, all boosted
        /// by the Hall of Legends bonus. Example: castle 10, 40 other levels, 2 zones, 3 defenses
        /// and 4 incursions give 1,750, and a level-5 hall adds 10% for 1,925.
        /// </summary>
        public static long CalculateCapitalPrestige(int castleLevel, int sumOtherBuildingLevels, int ownedZonesCount, int successfulSiegeDefenses, int incursionsRepelled, int hallOfLegendsLevel)
        {
            long rawConfigPoints = (Math.Max(1, castleLevel) * 100L)
                                 + (Math.Max(0, sumOtherBuildingLevels) * 10L)
                                 + (Math.Max(0, ownedZonesCount) * 50L)
                                 + (Math.Max(0, successfulSiegeDefenses) * 50L)
                                 + (Math.Max(0, incursionsRepelled) * 25L);

            double mult = 1.0 + (GetHallOfLegendsPrestigeBonusPercent(hallOfLegendsLevel) / 100.0);
            return (long)Math.Round(rawConfigPoints * mult);
        }

        /// <summary>
        /// Fills a building's effect template with values computed for the given level. Every
        /// placeholder is computed from that building's own level whatever the building is, so for
        /// example {visualTier} reflects this building's level, not the castle's. Placeholders
        /// missing from a template simply go unused.
        /// </summary>
        public static string FormatBuildingEffect(CapitalBuildingDefinition def, int level)
        {
            // Without a definition only a bare level or a not-constructed note can be given.
            if (def == null) return level <= 0 ? "Not yet constructed." : $"Level {level}";
            if (level <= 0) return $"Not constructed yet (Unlocks at Capital Castle Lv. {def.UnlockCastleLevel}).";

            int clamped = Math.Clamp(level, 1, Math.Max(1, def.MaxLevel));
            var spec = CalculateLevelSpec(def, clamped);
            // A blank template falls back to the description, which then has its placeholders
            // replaced too.
            string template = string.IsNullOrWhiteSpace(def.EffectSummaryTemplate) ? def.Description : def.EffectSummaryTemplate;
            string tierName = GetVisualTierDisplayName(GetVisualTier(clamped));
            int queues = GetMaxBuildQueues(clamped);
            // Integer half of the level: level 7 gives 3 extra banners.
            int extraBanners = Math.Max(0, clamped / 2);

            // These wall names are separate from GetWallMaterialTierName's, though they change at
            // the same levels 5, 10 and 15.
            string matTier = clamped >= 15 ? "Starstone Bastion" : clamped >= 10 ? "Iron-Reinforced Bastion" : clamped >= 5 ? "Dressed Stone Wall" : "Timber Palisade";
            var prod = GetHourlyResourceProduction(def, clamped);
            // Storehouse figures are computed for any building, using the defaults when the
            // definition has no storage values.
            var (cap, prot) = GetStorehouseCapacities(def, clamped);
            // Uses the same level bands as GetWarRoomExtraRallySlots,
            // GetWarRoomExtraBannerGarrisonSlots, GetMaxCrownLevyTier and
            // GetEmbassyMaxCoalitionSize, repeated inline for the clamped level.
            int extraRally = clamped >= 15 ? 3 : clamped >= 10 ? 2 : clamped >= 5 ? 1 : 0;
            int extraBanner = clamped >= 10 ? 1 : 0;
            int garrisonCap = GetBarracksGarrisonCap(clamped);
            int levyTier = clamped >= 15 ? 4 : clamped >= 10 ? 3 : clamped >= 5 ? 2 : 1;
            // Reads the rewards config on each call.
            int writs = GetHallOfMustersDailyWrits(clamped);
            int coalitionSize = Math.Min(4, 2 + (clamped / 7));

            // Whole values are printed with group separators and no decimals, such as "1,500", and
            // fractional ones with up to two decimals, such as "7.5", both in the current
            // culture's format.
            string primaryStr = spec.PrimaryEffectValue == Math.Floor(spec.PrimaryEffectValue)
                ? spec.PrimaryEffectValue.ToString("N0")
                : spec.PrimaryEffectValue.ToString("0.##");

            string secondaryStr = spec.SecondaryEffectValue == Math.Floor(spec.SecondaryEffectValue)
                ? spec.SecondaryEffectValue.ToString("N0")
                : spec.SecondaryEffectValue.ToString("0.##");

            // String.Replace is ordinal and case-sensitive, so a placeholder must match exactly,
            // braces included.
            return template
                .Replace("{visualTier}", tierName)
                .Replace("{queues}", queues.ToString())
                .Replace("{extraBanners}", extraBanners.ToString())
                .Replace("{wallMaterial}", matTier)
                .Replace("{effect}", primaryStr)
                .Replace("{secondary}", secondaryStr)
                .Replace("{level}", clamped.ToString())
                .Replace("{production}", prod.ToString("N0"))
                .Replace("{capacity}", cap.ToString("N0"))
                .Replace("{protectedCap}", prot.ToString("N0"))
                .Replace("{extraRallySlots}", extraRally.ToString())
                .Replace("{extraBannerSlots}", extraBanner.ToString())
                .Replace("{garrisonCap}", garrisonCap.ToString("N0"))
                .Replace("{levyTier}", levyTier.ToString())
                .Replace("{writs}", writs.ToString())
                .Replace("{coalitionSize}", coalitionSize.ToString());
        }

        // ── Capital Plot Layout & Pipeline Helpers ───────────────────────────────

        public static CapitalPlotRing GetRingForBuilding(CapitalBuildingId id)
        {
            // Ids without a case default to the resource ring.
            return id switch
            {
                CapitalBuildingId.CapitalCastle => CapitalPlotRing.CentralPlaza,
                CapitalBuildingId.CapitalStorehouse => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.Barracks => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.HouseOfMending => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.Blacksmith => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.Embassy => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.WarRoom => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.ArchiveOfStars => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.StarstoneForge => CapitalPlotRing.InnerCoreMilitary,
                CapitalBuildingId.Farmstead => CapitalPlotRing.MiddleResource,
                CapitalBuildingId.LumberYard => CapitalPlotRing.MiddleResource,
                CapitalBuildingId.Quarry => CapitalPlotRing.MiddleResource,
                CapitalBuildingId.IronMine => CapitalPlotRing.MiddleResource,
                CapitalBuildingId.TradingPost => CapitalPlotRing.MiddleResource,
                CapitalBuildingId.Mint => CapitalPlotRing.MiddleResource,
                CapitalBuildingId.HallOfMusters => CapitalPlotRing.OuterRewardsShrines,
                CapitalBuildingId.ShrineOfValor => CapitalPlotRing.OuterRewardsShrines,
                CapitalBuildingId.WaystoneArray => CapitalPlotRing.OuterRewardsShrines,
                CapitalBuildingId.HallOfLegends => CapitalPlotRing.OuterRewardsShrines,
                CapitalBuildingId.MeritExchange => CapitalPlotRing.OuterRewardsShrines,
                CapitalBuildingId.DawnspireCrown => CapitalPlotRing.OuterRewardsShrines,
                CapitalBuildingId.CapitalWalls => CapitalPlotRing.PerimeterDefense,
                CapitalBuildingId.Watchtower => CapitalPlotRing.PerimeterDefense,
                CapitalBuildingId.LanternSpire => CapitalPlotRing.PerimeterDefense,
                CapitalBuildingId.DawnspireBeacon => CapitalPlotRing.PerimeterDefense,
                _ => CapitalPlotRing.MiddleResource
            };
        }

        public static string GetPlotRingDisplayName(CapitalPlotRing ring)
        {
            // An unknown ring falls back to the resource ring's name.
            return ring switch
            {
                CapitalPlotRing.CentralPlaza => "Central Plaza (Castle)",
                CapitalPlotRing.InnerCoreMilitary => "Inner Ring (Military & Core)",
                CapitalPlotRing.MiddleResource => "Middle Ring (Resources)",
                CapitalPlotRing.OuterRewardsShrines => "Outer Ring (Rewards & Shrines)",
                CapitalPlotRing.PerimeterDefense => "Perimeter Ring (Walls & Towers)",
                _ => "Middle Ring (Resources)"
            };
        }

        /// <summary>
        /// A non-zero seed is used as its absolute value, so -5 and 5 give the same layout;
        /// int.MinValue makes Math.Abs throw an OverflowException.
        /// </summary>
        public static int NormalizeTerrainSeed(int terrainSeed, int capitalId = 1, int allianceId = 1)
        {
            if (terrainSeed != 0) return Math.Abs(terrainSeed);
            // A zero seed is replaced by a hash of the capital and alliance ids. The
            // multiplications may wrap around the int range, which is why the result is made
            // non-negative next.
            int derived = (capitalId * 73856093) ^ (allianceId * 19349663) ^ 1513734781;
            // The derived seed is raised to at least 10001.
            return Math.Max(10001, Math.Abs(derived));
        }

        /// <summary>
        /// Lays out 30 plots around a centre at (640, 360): the castle, then rings of 8, 8, 7 and 6
        /// plots. Each ring lies on an ellipse wider than it is tall, with small random jitter.
        /// Plot indexes follow insertion order, so the building-to-index mapping is fixed and the
        /// seed changes only positions. The random draws are consumed in a fixed sequence, so
        /// adding, removing or reordering any draw moves every later plot for existing seeds.
        /// </summary>
        public static List<CapitalPlotDefinition> GenerateCapitalPlots(int terrainSeed)
        {
            // Only the seed is passed here, so every zero seed resolves with the default ids and
            // gives the same layout.
            int seed = NormalizeTerrainSeed(terrainSeed);
            var rng = new Random(seed);
            float cx = 640f;
            float cy = 360f;
            // The whole layout is rotated by a random offset of up to 0.35π radians, shared by all
            // rings.
            float baseAngleOffset = (float)(rng.NextDouble() * Math.PI * 0.35);

            var plots = new List<CapitalPlotDefinition>(30);

            // The castle always takes index 0 at the exact centre and is the only plot placed
            // without a random draw.
            plots.Add(new CapitalPlotDefinition(0, CapitalPlotRing.CentralPlaza, GetPlotRingDisplayName(CapitalPlotRing.CentralPlaza), cx, cy, CapitalBuildingId.CapitalCastle, 1));

            // Array order fixes both angular order and plot index, and minCastle is the castle
            // level at which the plot opens.
            var innerBuildings = new (CapitalBuildingId? id, int minCastle)[]
            {
                (CapitalBuildingId.CapitalStorehouse, 1), (CapitalBuildingId.Barracks, 3), (CapitalBuildingId.HouseOfMending, 4),
                (CapitalBuildingId.Blacksmith, 5), (CapitalBuildingId.Embassy, 6), (CapitalBuildingId.WarRoom, 7),
                (CapitalBuildingId.ArchiveOfStars, 8), (CapitalBuildingId.StarstoneForge, 12)
            };

            // The loop count must match the array length; each plot takes three random draws in
            // this order.
            for (int i = 0; i < 8; i++)
            {
                // Eight slots spaced 45° apart.
                double angle = baseAngleOffset + (i * Math.PI * 2.0 / 8.0);
                double jitterAng = (rng.NextDouble() - 0.5) * 0.14;
                // The horizontal radius is 165 ± 9 and the vertical one 122 ± 7, which flattens
                // the ring into an ellipse.
                double r = 165.0 + ((rng.NextDouble() - 0.5) * 18.0);
                double ry = 122.0 + ((rng.NextDouble() - 0.5) * 14.0);
                // Coordinates are rounded to whole units before storage.
                float px = (float)Math.Round(cx + Math.Cos(angle + jitterAng) * r);
                float py = (float)Math.Round(cy + Math.Sin(angle + jitterAng) * ry);
                // plots.Count as the index keeps indexes contiguous across rings, so the inner
                // ring holds indexes 1–8.
                plots.Add(new CapitalPlotDefinition(plots.Count, CapitalPlotRing.InnerCoreMilitary, GetPlotRingDisplayName(CapitalPlotRing.InnerCoreMilitary), px, py, innerBuildings[i].id, innerBuildings[i].minCastle));
            }

            // The two null entries are plots with no preferred building, opening at castle levels
            // 3 and 6.
            var middleBuildings = new (CapitalBuildingId? id, int minCastle)[]
            {
                (CapitalBuildingId.Farmstead, 1), (CapitalBuildingId.LumberYard, 1), (CapitalBuildingId.Quarry, 2),
                (CapitalBuildingId.IronMine, 2), (CapitalBuildingId.TradingPost, 6), (CapitalBuildingId.Mint, 10),
                (null, 3), (null, 6)
            };

            for (int i = 0; i < 8; i++)
            {
                // Shifted by π/8, so middle plots sit halfway between inner plots.
                double angle = baseAngleOffset + (Math.PI / 8.0) + (i * Math.PI * 2.0 / 8.0);
                double jitterAng = (rng.NextDouble() - 0.5) * 0.12;
                // Horizontal radius 275 ± 10, vertical 192 ± 8.
                double r = 275.0 + ((rng.NextDouble() - 0.5) * 20.0);
                double ry = 192.0 + ((rng.NextDouble() - 0.5) * 16.0);
                float px = (float)Math.Round(cx + Math.Cos(angle + jitterAng) * r);
                float py = (float)Math.Round(cy + Math.Sin(angle + jitterAng) * ry);
                plots.Add(new CapitalPlotDefinition(plots.Count, CapitalPlotRing.MiddleResource, GetPlotRingDisplayName(CapitalPlotRing.MiddleResource), px, py, middleBuildings[i].id, middleBuildings[i].minCastle));
            }

            // Seven entries, the last being an open plot at castle level 9; DawnspireCrown waits
            // for castle level 20.
            var outerBuildings = new (CapitalBuildingId? id, int minCastle)[]
            {
                (CapitalBuildingId.HallOfMusters, 4), (CapitalBuildingId.ShrineOfValor, 5), (CapitalBuildingId.WaystoneArray, 5),
                (CapitalBuildingId.HallOfLegends, 8), (CapitalBuildingId.MeritExchange, 10), (CapitalBuildingId.DawnspireCrown, 20), (null, 9)
            };

            for (int i = 0; i < 7; i++)
            {
                // Seven slots about 51.4° apart, shifted 0.22 radians from the base offset.
                double angle = baseAngleOffset + 0.22 + (i * Math.PI * 2.0 / 7.0);
                double jitterAng = (rng.NextDouble() - 0.5) * 0.1;
                double r = 375.0 + ((rng.NextDouble() - 0.5) * 18.0);
                double ry = 246.0 + ((rng.NextDouble() - 0.5) * 14.0);
                float px = (float)Math.Round(cx + Math.Cos(angle + jitterAng) * r);
                float py = (float)Math.Round(cy + Math.Sin(angle + jitterAng) * ry);
                plots.Add(new CapitalPlotDefinition(plots.Count, CapitalPlotRing.OuterRewardsShrines, GetPlotRingDisplayName(CapitalPlotRing.OuterRewardsShrines), px, py, outerBuildings[i].id, outerBuildings[i].minCastle));
            }

            // Two open plots at castle levels 4 and 8 follow the four named defense structures.
            var perimeterBuildings = new (CapitalBuildingId? id, int minCastle)[]
            {
                (CapitalBuildingId.CapitalWalls, 2), (CapitalBuildingId.Watchtower, 2), (CapitalBuildingId.LanternSpire, 10),
                (CapitalBuildingId.DawnspireBeacon, 15), (null, 4), (null, 8)
            };

            // Perimeter plots have no angular jitter and take only two random draws each.
            for (int i = 0; i < 6; i++)
            {
                // Six slots 60° apart, shifted 0.45 radians.
                double angle = baseAngleOffset + 0.45 + (i * Math.PI * 2.0 / 6.0);
                double r = 465.0 + ((rng.NextDouble() - 0.5) * 16.0);
                double ry = 285.0 + ((rng.NextDouble() - 0.5) * 12.0);
                float px = (float)Math.Round(cx + Math.Cos(angle) * r);
                float py = (float)Math.Round(cy + Math.Sin(angle) * ry);
                plots.Add(new CapitalPlotDefinition(plots.Count, CapitalPlotRing.PerimeterDefense, GetPlotRingDisplayName(CapitalPlotRing.PerimeterDefense), px, py, perimeterBuildings[i].id, perimeterBuildings[i].minCastle));
            }

            return plots;
        }

        /// <summary>
        /// Builds the whole layout just to read one index. Because index assignment does not depend
        /// on the seed, the result is the same for any seed: Barracks gets 2 (castle 0, storehouse
        /// 1). An id absent from the layout falls back to its enum value.
        /// </summary>
        public static int GetDefaultPlotIndexForBuilding(CapitalBuildingId buildingId, int terrainSeed = 10001)
        {
            var plots = GenerateCapitalPlots(terrainSeed);
            var target = plots.FirstOrDefault(p => p.PreferredBuildingId == buildingId);
            return target != null ? target.PlotIndex : (int)buildingId;
        }

        /// <summary>
        /// Lists the definitions that unlock above the current castle level, sorted by unlock level
        /// and then id. The lowest unlock level is taken as the next milestone, and up to four
        /// later milestone levels follow as extra lines.
        /// </summary>
        public static (int nextUnlockLv, List<CapitalBuildingDefinition> unlockedBuildings, string summaryTitle, string fullListText) GetNextCastleUnlockSummary(int currentCastleLevel)
        {
            var upcoming = CapitalDefinitionLoader.Buildings.Values
                .Where(b => b.UnlockCastleLevel > currentCastleLevel)
                .OrderBy(b => b.UnlockCastleLevel)
                .ThenBy(b => b.Id)
                .ToList();

            if (upcoming.Count == 0)
            {
                // When nothing remains, 20 is returned as the milestone level along with an empty
                // list.
                return (20, new List<CapitalBuildingDefinition>(), "👑 All Capital structures and Dawnspire tiers are unlocked!", "Your Capital Castle has unlocked every structure in the realm.");
            }

            int nextUnlockLv = upcoming[0].UnlockCastleLevel;
            // Every structure sharing the lowest unlock level is reported together.
            var atNextLevel = upcoming.Where(b => b.UnlockCastleLevel == nextUnlockLv).ToList();
            string names = string.Join(", ", atNextLevel.Select(b => b.DisplayName));

            string summaryTitle = $"Castle Lv {nextUnlockLv} unlocks {names}";

            var descriptions = new List<string>
            {
                $"🔓 Next Capital Unlock Milestone — Castle Lv.{nextUnlockLv}:",
                $"• Unlocks Structures: {names}",
                $"• Unlocks Plot Capacity: {GetUnlockedPlotCount(nextUnlockLv)} / 30 Plots",
                $"• Build Queue Slots at Lv.{nextUnlockLv}: {GetMaxBuildQueues(nextUnlockLv)} / 4",
                $"• Visual Tier at Lv.{nextUnlockLv}: {GetVisualTierDisplayName(GetVisualTier(nextUnlockLv))}"
            };

            // GroupBy keeps first-appearance order, and the list is already sorted, so groups come
            // out in ascending level order before Take keeps four.
            var subsequentMilestones = upcoming.Where(b => b.UnlockCastleLevel > nextUnlockLv)
                .GroupBy(b => b.UnlockCastleLevel)
                .Take(4);

            foreach (var m in subsequentMilestones)
            {
                descriptions.Add($"• Castle Lv.{m.Key}: {string.Join(", ", m.Select(x => x.DisplayName))}");
            }

            return (nextUnlockLv, atNextLevel, summaryTitle, string.Join("\n", descriptions));
        }

        /// <summary>
        /// A building without a definition gets only its display name. Otherwise the tooltip shows
        /// the ring, description, current and next effect, a level cap and a lock notice.
        /// </summary>
        public static string BuildRichBuildingTooltip(CapitalBuildingId buildingId, int currentLevel, int castleLevel, int? plotIndex = null)
        {
            var def = GetBuildingDefinition(buildingId);
            if (def == null) return GetBuildingDisplayName(buildingId);

            var ring = GetRingForBuilding(buildingId);
            string ringName = GetPlotRingDisplayName(ring);

            bool isUnlocked = castleLevel >= def.UnlockCastleLevel;
            // Buildings other than the castle are capped by the castle level (at least 1) as well
            // as their own maximum; for example, castle level 6 limits a level-20 building to 6.
            int effectiveMaxLevel = buildingId == CapitalBuildingId.CapitalCastle ? def.MaxLevel : Math.Min(def.MaxLevel, Math.Max(1, castleLevel));

            string currentEffectStr = currentLevel <= 0 ? "None (Not yet built)" : FormatBuildingEffect(def, currentLevel);
            // At maximum level the next level equals the current one, and its text says the
            // maximum is reached.
            int nextLevel = Math.Min(def.MaxLevel, currentLevel + 1);
            string nextEffectStr = currentLevel >= def.MaxLevel ? "Maximum level reached" : FormatBuildingEffect(def, nextLevel);

            var lines = new List<string>
            {
                $"🏰 {def.DisplayName} ({def.Category})",
                $"📍 Plot Ring: {ringName}{(plotIndex.HasValue && plotIndex.Value >= 0 ? $" (Plot #{plotIndex.Value})" : "")}",
                $"{def.Description}",
                "",
                $"📊 Stats Transition (Lv.{currentLevel} → Lv.{nextLevel}):",
                $"  • Current (Lv.{currentLevel}): {currentEffectStr}",
                $"  • Next (Lv.{nextLevel}): {nextEffectStr}",
                $"  • Max Level Cap: Lv.{effectiveMaxLevel} (Capped by Capital Castle Lv.{castleLevel}; Absolute Max Lv.{def.MaxLevel})"
            };

            // The lock notice depends only on castle level against the unlock level, not on the
            // building's current level.
            if (!isUnlocked)
            {
                lines.Add("");
                lines.Add($"🔒 Locked: Requires Capital Castle Lv {def.UnlockCastleLevel} (Current Castle: Lv {castleLevel})");
            }

            return string.Join("\n", lines);
        }
    }
}
