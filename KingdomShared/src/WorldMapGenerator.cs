/*
 * Builds and queries a fixed 48000×27000 world map. It splits the map into a weighted Voronoi
 * partition of 74 hard-coded territories with noise-jagged borders, adds seed-driven rivers,
 * tributaries, bridges and mountain chains, and samples them into a 240×135 grid of terrain masks.
 * The static constructor runs InitializeCountryMap before RegenerateWorldTerrain, because river
 * jitter and bridge placement read the finished Territories and their centers. Placement checks,
 * camp samplers and node factories all read this shared static state. FindMarchPath tries a
 * straight line first, then a bridge detour, then an A* search over the mask grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Territory;

namespace Kingdom.Shared
{
    /// <summary>
    /// All members are static. The territory partition does not depend on the seed, so
    /// RegenerateWorldTerrain can later swap rivers, chains, crossings and the grid while
    /// Territories stays as built.
    /// </summary>
    public static class WorldMapGenerator
    {
        public const float MapWidth = 48000f;   // 240 columns × 200u
        public const float MapHeight = 27000f;  // 135 rows × 200u
        public const float MapSize = 48000f;
        public const float MapCenterX = 24000f; // center col=120·Cell
        public const float MapCenterY = 13500f; // center row=67.5·Cell
        public const float DarkRealmRadius = 3600f; // 18×200u dark citadel
        /// <summary>
        /// Seed the static constructor passes to RegenerateWorldTerrain; CurrentWorldSeed starts at
        /// the same value.
        /// </summary>
        public const int DefaultWorldSeed = 133742;
        
        /// <summary>
        /// Written only by RegenerateWorldTerrain; GetElevationAt falls back to it when no override
        /// seed is given.
        /// </summary>
        public static int CurrentWorldSeed { get; private set; } = 133742;
        /// <summary>
        /// Filled once by InitializeCountryMap in ZoneId order. GetTerritoryAt returns the first
        /// polygon hit in this order after checking the Dark Realm, so list order decides which
        /// territory wins where smoothed polygons overlap.
        /// </summary>
        public static List<TerritoryData> Territories { get; private set; } = new List<TerritoryData>();
        /// <summary>
        /// The entry with ZoneId 1, kept separately so GetTerritoryAt can test it before every
        /// other polygon.
        /// </summary>
        public static TerritoryData? DarkRealmTerritory { get; private set; }

        /// <summary>
        /// Plain (X, Y) copies of each NaturalRivers vertex list without widths, rebuilt on every
        /// regeneration.
        /// </summary>
        public static List<(float X, float Y)[]> Rivers { get; private set; } = new List<(float X, float Y)[]>();
        /// <summary>
        /// Jittered ridge polylines from Build3DHeightmapMountainChains. Elevation,
        /// IsOnMountainPeak and the grid painter all read this list rather than MountainRanges.
        /// </summary>
        public static List<(float X, float Y)[]> MountainChains { get; private set; } = new List<(float X, float Y)[]>();

        /// <summary>
        /// Rivers with per-vertex widths. During generation, tributary joins widen the parent's
        /// downstream vertices in place, so parents must be generated before their tributaries.
        /// </summary>
        public static List<WorldRiverData> NaturalRivers { get; private set; } = new List<WorldRiverData>();
        public static List<WorldLakeData> Lakes { get; private set; } = new List<WorldLakeData>();
        /// <summary>
        /// Bridges found where lines between adjacent territory centers meet a river, plus one
        /// mid-river fallback for any main river that got none.
        /// </summary>
        public static List<WorldRiverCrossingData> RiverCrossings { get; private set; } = new List<WorldRiverCrossingData>();
        public static List<WorldMountainRangeData> MountainRanges { get; private set; } = new List<WorldMountainRangeData>();
        public static List<WorldDecorativePatch> DecorativePatches { get; private set; } = new List<WorldDecorativePatch>();
        public static List<WorldLandmarkData> Landmarks { get; private set; } = new List<WorldLandmarkData>();
        /// <summary>
        /// First entry is a fixed label above the Dark Citadel; each further entry is one
        /// province's mean territory center, in the order provinces first appear in Territories.
        /// </summary>
        public static List<(float X, float Y)> ProvinceLabelPositions { get; private set; } = new List<(float X, float Y)>();

        // Coarse sampled grid of world terrain masks.
        public const float GridCellSize = 200f;
        public const int GridCols = 240;  // 48000 / 200 = 240
        public const int GridRows = 135;  // 27000 / 200 = 135
        /// <summary>
        /// Indexed [col, row]. It is replaced by a new array as a whole at the end of
        /// RebuildWalkabilityAndPlacementGrid, so a reader holds either the old grid or the new
        /// one, never a half-painted one.
        /// </summary>
        private static TerrainCellMask[,] _terrainGrid = new TerrainCellMask[GridCols, GridRows];
        /// <summary>
        /// Only RegenerateWorldTerrain takes this lock, so two regenerations cannot interleave
        /// their assignments of the terrain lists.
        /// </summary>
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Shared generator behind GetRandomCoordInZone, GetRandomCoordInTerritory, node creation,
        /// zone ordering and unseeded camp sampling. With a fixed seed, the sequence repeats from
        /// process start only if calls happen in the same order.
        /// </summary>
        private static readonly Random _rng = new Random(133742);

        /// <summary>
        /// Territories must exist before RegenerateWorldTerrain. River jitter pushes points away
        /// from territory centers, and GenerateRiverCrossings looks up territories by id.
        /// </summary>
        static WorldMapGenerator()
        {
            _terrainGrid = new TerrainCellMask[GridCols, GridRows];
            InitializeCountryMap();
            RegenerateWorldTerrain(DefaultWorldSeed);
        }

        /// <summary>
        /// Turns the hard-coded zone table into TerritoryData. It builds a weighted Voronoi cell
        /// per seed point, clips it to the map, roughens and smooths its borders, then derives
        /// centroid, area, bounding box and ring. A second pass normalizes areas against the
        /// playable average, and a final pass places province labels.
        /// </summary>
        private static void InitializeCountryMap()
        {
            // 1. Coordinates and characteristics of all 74 territories
            var rawZones = new List<(int ZoneId, string Name, string Province, string Faction, int MinLevel, int MaxLevel, BiomeType Biome, float StartX, float StartY, float Weight, float ColorR, float ColorG, float ColorB, float ColorA)>
            {
                // ── Zone 1: Dark Citadel ──
                (1,  "The Dark Citadel",        "Forbidden Zone", "Dark",    55, 55, BiomeType.NetherBorderlands, MapCenterX,        MapCenterY,              1.10f, 0.14f, 0.06f, 0.22f, 1f),

                // ── Gates ──
                (2, "Northern Gate",            "Forbidden Zone", "Neutral", 51, 54, BiomeType.ObsidianCrags,     MapCenterX,        11000f,                  0.90f, 0.18f, 0.32f, 0.18f, 1f),
                (3, "Eastern Gate",             "Forbidden Zone", "Neutral", 51, 54, BiomeType.ObsidianCrags,     MapHeight,         MapCenterY,              0.90f, 0.18f, 0.32f, 0.18f, 1f),
                (4, "Southern Gate",            "Forbidden Zone", "Neutral", 51, 54, BiomeType.ObsidianCrags,     MapCenterX,        16000f,                  0.95f, 0.18f, 0.32f, 0.18f, 1f),
                (5, "Western Gate",             "Forbidden Zone", "Neutral", 51, 54, BiomeType.ObsidianCrags,     21000f,            MapCenterY,              0.90f, 0.18f, 0.32f, 0.18f, 1f),

                // ── Frozen Realm provinces ──
                (6, "Frostfall Glacier",        "Frozen Realm",   "Neutral", 1, 10,  BiomeType.FrostpeakSummit,    4800f,  2200f, 1.40f, 0.25f, 0.38f, 0.35f, 1f),
                (7, "Wintercrown Heights",      "Frozen Realm",   "Neutral", 1, 10,  BiomeType.FrostpeakSummit,    14500f, 2100f, 1.50f, 0.25f, 0.38f, 0.35f, 1f),
                (8, "Boreas Expanse",           "Frozen Realm",   "Neutral", 11, 20,  BiomeType.FrostpeakSummit,  24000f, 2000f, 1.65f, 0.25f, 0.38f, 0.35f, 1f),
                (9, "Icecrown Ridge",           "Frozen Realm",   "Neutral", 1,  10,  BiomeType.FrostpeakSummit,  33500f, 2100f, 1.50f, 0.25f, 0.38f, 0.35f, 1f),
                (10, "Glacial Horn",            "Frozen Realm",   "Neutral", 1,  10,  BiomeType.FrostpeakSummit,   43200f, 2200f, 1.40f, 0.25f, 0.38f, 0.35f, 1f),

                // ── Drifta provinces ──
                (11, "Drifta Peak",                "Drifta",      "Neutral", 1,  10,  BiomeType.IronRidge,         5500f, 5200f, 1.60f, 0.18f, 0.30f, 0.20f, 1f),
                (12, "Stonecrag Pass",             "Drifta",      "Neutral", 11, 20,  BiomeType.IronRidge,        11200f, 4800f, 0.75f, 0.18f, 0.30f, 0.20f, 1f),
                (13, "Thunder Bastion",            "Drifta",      "Neutral", 21, 30,  BiomeType.IronRidge,        11500f, 7200f, 1.35f, 0.18f, 0.30f, 0.20f, 1f),
                (14, "Eagle's Spire",              "Drifta",      "Neutral", 1,  10,  BiomeType.IronRidge,         4200f, 7800f, 1.45f, 0.18f, 0.30f, 0.20f, 1f),
                (15, "Mistvale Hold",              "Drifta",      "Neutral", 21, 30,  BiomeType.IronRidge,         8200f, 7600f, 1.05f, 0.18f, 0.30f, 0.20f, 1f),
                (16, "Ironwatch Foothills",        "Drifta",      "Neutral", 11, 20,  BiomeType.IronRidge,         4800f, 10200f, 1.30f, 0.18f, 0.30f, 0.20f, 1f),
                (17, "Stormgate Barony",           "Drifta",      "Neutral", 31, 40,  BiomeType.IronRidge,         9800f, 9900f, 0.85f, 0.18f, 0.30f, 0.20f, 1f),
                (18, "Highpine Ridge",             "Drifta",      "Neutral", 31, 40,  BiomeType.IronRidge,        14200f, 8800f, 1.25f, 0.18f, 0.30f, 0.20f, 1f),

                // ── Hayyot provinces ──
                (19, "Hayyot Basin",               "Hayyot",      "Neutral", 11, 20,  BiomeType.SilverRiverlands, 18500f, 4900f, 1.40f, 0.19f, 0.32f, 0.22f, 1f),
                (20, "Northwatch Plain",           "Hayyot",      "Neutral", 21, 30,  BiomeType.SilverRiverlands, 23800f, 5000f, 1.55f, 0.19f, 0.32f, 0.22f, 1f),
                (21, "Silverford Barony",          "Hayyot",      "Neutral", 21, 30,  BiomeType.SilverRiverlands, 28200f, 5100f, 1.20f, 0.19f, 0.32f, 0.22f, 1f),
                (22, "Highbank Crossing",          "Hayyot",      "Neutral", 31, 40,  BiomeType.SilverRiverlands, 17800f, 7800f, 0.80f, 0.19f, 0.32f, 0.22f, 1f),
                (23, "Crown Hollow",               "Hayyot",      "Neutral", 41, 50,  BiomeType.SilverRiverlands, 21800f, 7700f, 1.10f, 0.19f, 0.32f, 0.22f, 1f),
                (24, "Breezevale Barony",          "Hayyot",      "Neutral", 41, 50,  BiomeType.SilverRiverlands, 25800f, 7800f, 1.25f, 0.19f, 0.32f, 0.22f, 1f),

                // ── Anurisi provinces ──
                (25, "Anurisi Citadel",           "Anurisi",      "Neutral", 11, 20,  BiomeType.DragonHighlands,  37500f, 5200f, 1.50f, 0.21f, 0.28f, 0.19f, 1f),
                (26, "Cloudrest Heights",         "Anurisi",      "Neutral", 1,  10,  BiomeType.DragonHighlands,  42800f, 5300f, 1.30f, 0.21f, 0.28f, 0.19f, 1f),
                (27, "Sunfire Crags",             "Anurisi",      "Neutral", 11, 20,  BiomeType.DragonHighlands,  33200f, 5000f, 1.20f, 0.21f, 0.28f, 0.19f, 1f),
                (28, "Hawk's Roost",              "Anurisi",      "Neutral", 31, 40,  BiomeType.DragonHighlands,  30800f, 7600f, 0.80f, 0.21f, 0.28f, 0.19f, 1f),
                (29, "Dragonhorn Pass",           "Anurisi",      "Neutral", 21, 30,  BiomeType.DragonHighlands,  35500f, 7400f, 1.40f, 0.21f, 0.28f, 0.19f, 1f),
                (30, "Ironcrest Ridge",           "Anurisi",      "Neutral", 21, 30,  BiomeType.DragonHighlands,  40200f, 7500f, 1.15f, 0.21f, 0.28f, 0.19f, 1f),
                (31, "Eastmark Timberland",       "Anurisi",      "Neutral", 1,  10,  BiomeType.DragonHighlands,  43500f, 9800f, 1.60f, 0.21f, 0.28f, 0.19f, 1f),
                (32, "Ashen Gap",                 "Anurisi",      "Neutral", 21, 30,  BiomeType.DragonHighlands,  38500f, 9900f, 0.90f, 0.21f, 0.28f, 0.19f, 1f),

                // ── Ninnursag provinces ──
                (33, "Ninnursag Heartwood",      "Ninnursag",     "Neutral", 41, 50,  BiomeType.AncientSylvan,  11800f, 13800f, 1.45f, 0.14f, 0.35f, 0.18f, 1f),
                (34, "Elderwood Glade",          "Ninnursag",     "Neutral", 41, 50,  BiomeType.AncientSylvan,  15500f, 12200f, 1.10f, 0.14f, 0.35f, 0.18f, 1f),
                (35, "Whispering Canopy",        "Ninnursag",     "Neutral", 31, 40,  BiomeType.AncientSylvan,   7800f, 12800f, 1.30f, 0.14f, 0.35f, 0.18f, 1f),
                (36, "Shadowfen Hollow",         "Ninnursag",     "Neutral", 11, 20,  BiomeType.AncientSylvan,   4200f, 13500f, 1.40f, 0.14f, 0.35f, 0.18f, 1f),
                (37, "Sylvan Crags",             "Ninnursag",     "Neutral", 21, 30,  BiomeType.AncientSylvan,   5500f, 16200f, 1.20f, 0.14f, 0.35f, 0.18f, 1f),
                (38, "Verdant Deep",             "Ninnursag",     "Neutral", 31, 40,  BiomeType.AncientSylvan,   9800f, 15800f, 0.85f, 0.14f, 0.35f, 0.18f, 1f),
                (39, "Oakheart Bastion",         "Ninnursag",     "Neutral", 41, 50,  BiomeType.AncientSylvan,  15200f, 15400f, 1.30f, 0.14f, 0.35f, 0.18f, 1f),

                // ── Fornax provinces ──
                (40, "Fornax Caldera",           "Fornax",        "Neutral", 31, 40,  BiomeType.ScorchedCaldera,    36500f, 13500f, 1.50f, 0.35f, 0.22f, 0.16f, 1f),
                (41, "Brimstone Ridge",          "Fornax",        "Neutral", 41, 50,  BiomeType.ScorchedCaldera,    32500f, 11800f, 1.05f, 0.35f, 0.22f, 0.16f, 1f),
                (42, "Redrock Canyon",           "Fornax",        "Neutral", 21, 30,  BiomeType.GraniteBadlands,    36800f, 11000f, 0.80f, 0.35f, 0.22f, 0.16f, 1f),
                (43, "Dustwind Gorges",          "Fornax",        "Neutral", 11, 20,  BiomeType.GraniteBadlands,    41200f, 12200f, 1.35f, 0.35f, 0.22f, 0.16f, 1f),
                (44, "Vulture's Roost",          "Fornax",        "Neutral", 1,  10,  BiomeType.GraniteBadlands,    43800f, 14800f, 1.40f, 0.35f, 0.22f, 0.16f, 1f),
                (45, "Obsidian Barrens",         "Fornax",        "Neutral", 41, 50,  BiomeType.ScorchedCaldera,    32800f, 15800f, 1.10f, 0.35f, 0.22f, 0.16f, 1f),
                (46, "Magma Basin",              "Fornax",        "Neutral", 31, 40,  BiomeType.ScorchedCaldera,    37200f, 16200f, 1.25f, 0.35f, 0.22f, 0.16f, 1f),
                (47, "Cinder Plateau",           "Fornax",        "Neutral", 11, 20,  BiomeType.GraniteBadlands,    42000f, 17200f, 1.55f, 0.35f, 0.22f, 0.16f, 1f),

                // ── Tepoztecatl provinces ──
                (48, "Emerald Sanctuary",        "Tepoztecatl",   "Neutral", 1,  10, BiomeType.Plains,             5200f, 22500f, 1.70f, 0.18f, 0.33f, 0.19f, 1f),
                (49, "Verdant Basin",            "Tepoztecatl",   "Neutral", 1,  10, BiomeType.EmeraldMeadows,    4500f, 19200f, 1.40f, 0.18f, 0.33f, 0.19f, 1f),
                (50, "Willowbrook Meadow",       "Tepoztecatl",   "Neutral", 11, 20, BiomeType.EmeraldMeadows,    9200f, 18500f, 1.15f, 0.18f, 0.33f, 0.19f, 1f),
                (51, "Tepoztecatl Hold",         "Tepoztecatl",   "Neutral", 11, 20, BiomeType.EmeraldMeadows,    7500f, 21200f, 0.75f, 0.18f, 0.33f, 0.19f, 1f),
                (52, "Clover Downs",             "Tepoztecatl",   "Neutral", 1,  10, BiomeType.Plains,             4800f, 25200f, 1.55f, 0.18f, 0.33f, 0.19f, 1f),
                (53, "Highland Pastures",        "Tepoztecatl",   "Neutral", 21, 30, BiomeType.EmeraldMeadows,    12200f, 20200f, 1.25f, 0.18f, 0.33f, 0.19f, 1f),
                (54, "Serpent's Delta",          "Tepoztecatl",   "Neutral", 31, 40, BiomeType.VerdantWetlands,   14200f, 18200f, 0.85f, 0.18f, 0.33f, 0.19f, 1f),
                (55, "Sunstone Valley",          "Tepoztecatl",   "Neutral", 21, 30, BiomeType.EmeraldMeadows,    11500f, 23500f, 1.40f, 0.18f, 0.33f, 0.19f, 1f),

                // ── Somnus provinces ──
                (56, "Somnus Vale",              "Somnus",        "Neutral", 21, 30, BiomeType.GoldenSavanna,      20500f, 23800f, 1.40f, 0.28f, 0.32f, 0.16f, 1f),
                (57, "King's Crossing",          "Somnus",        "Neutral", 41, 50, BiomeType.SilverRiverlands,   20500f, 18500f, 1.05f, 0.28f, 0.32f, 0.16f, 1f),
                (58, "Lion's Crest",             "Somnus",        "Neutral", 31, 40, BiomeType.GoldenSavanna,      17200f, 21000f, 1.25f, 0.28f, 0.32f, 0.16f, 1f),
                (59, "Sunreach Savanna",         "Somnus",        "Neutral", 1,  10, BiomeType.GoldenSavanna,      16800f, 24500f, 1.35f, 0.28f, 0.32f, 0.16f, 1f),
                (60, "Amber Hollow",             "Somnus",        "Neutral", 11, 20, BiomeType.GoldenSavanna,      24200f, 24800f, 1.20f, 0.28f, 0.32f, 0.16f, 1f),
                (61, "Reedfen Barony",           "Somnus",        "Neutral", 31, 40, BiomeType.VerdantWetlands,    24500f, 21500f, 0.80f, 0.28f, 0.32f, 0.16f, 1f),
                (62, "Southguard Barony",        "Somnus",        "Neutral", 41, 50, BiomeType.SilverRiverlands,   22200f, 19800f, 0.90f, 0.28f, 0.32f, 0.16f, 1f),

                // ── Azcatl provinces ──
                (63, "Azcatl Heartland",         "Azcatl",        "Neutral", 41, 50, BiomeType.AmberSteppes,       27500f, 18200f, 1.10f, 0.24f, 0.31f, 0.18f, 1f),
                (64, "Golden Steppes",           "Azcatl",        "Neutral", 31, 40, BiomeType.AmberSteppes,       31200f, 18500f, 1.25f, 0.24f, 0.31f, 0.18f, 1f),
                (65, "Heron Waters",             "Azcatl",        "Neutral", 31, 40, BiomeType.SilverRiverlands,   33500f, 20800f, 1.45f, 0.24f, 0.31f, 0.18f, 1f),
                (66, "Millstone Pass",           "Azcatl",        "Neutral", 21, 30, BiomeType.SilverRiverlands,   28500f, 21200f, 0.70f, 0.24f, 0.31f, 0.18f, 1f),
                (67, "Greystone Hold",           "Azcatl",        "Neutral", 21, 30, BiomeType.AmberSteppes,       31800f, 23500f, 1.20f, 0.24f, 0.31f, 0.18f, 1f),
                (68, "Sunfall Prairie",          "Azcatl",        "Neutral", 11, 20, BiomeType.AmberSteppes,       27200f, 24200f, 1.30f, 0.24f, 0.31f, 0.18f, 1f),
                (69, "Southgate Stronghold",     "Azcatl",        "Neutral", 41, 50, BiomeType.AmberSteppes,       28800f, 16200f, 0.85f, 0.24f, 0.31f, 0.18f, 1f),

                // ── St. Fides provinces ──
                (70, "St. Fides Citadel",       "St. Fides",      "Neutral", 21, 30, BiomeType.VerdantWetlands,    38800f, 21500f, 1.35f, 0.20f, 0.34f, 0.24f, 1f),
                (71, "Cape of Storms",          "St. Fides",      "Neutral", 11, 20, BiomeType.Plains,             43500f, 20500f, 1.40f, 0.20f, 0.34f, 0.24f, 1f),
                (72, "Fairbreeze Shore",        "St. Fides",      "Neutral", 1,  10, BiomeType.Plains,             42800f, 24500f, 1.50f, 0.20f, 0.34f, 0.24f, 1f),
                (73, "Gull's Landing",          "St. Fides",      "Neutral", 1,  10, BiomeType.Plains,             38200f, 24800f, 1.10f, 0.20f, 0.34f, 0.24f, 1f),
                (74, "Ironwood Bluff",          "St. Fides",      "Neutral", 11, 20, BiomeType.Plains,             35500f, 24200f, 1.25f, 0.20f, 0.34f, 0.24f, 1f)
            };

            // Extract center coordinates to build the global Voronoi seed point array
            var allSeeds = rawZones.Select(s => (X: s.StartX, Y: s.StartY, W: s.Weight)).ToList();

            // 2. Generate polygons natively in C#
            var rawPolygons = new List<List<(float X, float Y)>>();
            // Every cell is cut against all 74 seeds, so each polygon depends on the whole table.
            // Moving or reweighting one seed changes its neighbours' borders too.
            for (int i = 0; i < rawZones.Count; i++)
            {
                var zone = rawZones[i];
                // Weight tilts each bisector slightly toward the lighter seed. Because the shift
                // is antisymmetric, two neighbours compute the same dividing line and the cells
                // still tile.
                var rawPoly = GenerateVoronoiCell(zone.StartX, zone.StartY, zone.Weight, allSeeds);
                // The Voronoi cell starts from a box larger than the map, so the outer cells must
                // be cut back to 0..MapWidth × 0..MapHeight.
                rawPoly = ClipPolygonToBoundingBox(rawPoly, 0f, 0f, MapWidth, MapHeight);
                rawPolygons.Add(rawPoly);
            }

            // 3. Compute smooth natural borders, compute area, and finalize Territory records
            Territories = new List<TerritoryData>();
            // Only ring 1–4 territories feed the average area. The citadel and the four gates are
            // left out, so they do not skew AreaNormalized for playable zones.
            float sumZoneArea = 0f;
            int playableZoneCount = 0;
            for (int i = 0; i < rawZones.Count; i++)
            {
                var zone = rawZones[i];
                var rawPoly = rawPolygons[i];

                // Shared edges are displaced identically from both sides (see
                // GenerateNaturalBorders), so neighbouring territories keep matching borders after
                // jagging.
                var smoothPoly = GenerateNaturalBorders(rawPoly, zone.Biome);
                // The centroid is taken from the smoothed polygon and clamped to an 800-unit
                // inset. It becomes CenterX/CenterY, which labels, camp clearance, river push-away
                // and crossings all use.
                var centroid = ComputePolygonCentroid(smoothPoly);

                float cx = centroid.X;
                float cy = centroid.Y;
                float area = ComputePolygonArea(smoothPoly);

                // The bounding box is a cheap prefilter in GetTerritoryAt and
                // FindFreeCampPositionInZone, and the sampling box for random and camp
                // coordinates.
                float minX = float.MaxValue;
                float maxX = float.MinValue;
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                foreach (var pt in smoothPoly)
                {
                    if (pt.X < minX) minX = pt.X;
                    if (pt.X > maxX) maxX = pt.X;
                    if (pt.Y < minY) minY = pt.Y;
                    if (pt.Y > maxY) maxY = pt.Y;
                }

                // Ring 0 covers ids 1–5. The others are banded by MaxLevel alone: 10 → ring 1, 20
                // → 2, 30 → 3, anything higher → 4. For example, Boreas Expanse (11–20) is ring 2.
                int ring = zone.ZoneId <= 5 ? 0
                    : zone.MaxLevel <= 10 ? 1
                    : zone.MaxLevel <= 20 ? 2
                    : zone.MaxLevel <= 30 ? 3
                    : 4;
                if (ring > 0)
                {
                    sumZoneArea += area;
                    playableZoneCount++;
                }

                var terr = new TerritoryData
                {
                    Id = zone.ZoneId,
                    Name = zone.Name,
                    ProvinceName = zone.Province,
                    Faction = zone.Faction,
                    ZoneLevel = zone.MaxLevel,   // Use higher end of the level stamp as base zone level
                    MinLevel = zone.MinLevel,
                    MaxLevel = zone.MaxLevel,
                    Biome = zone.Biome,
                    CenterX = cx,
                    CenterY = cy,
                    Polygon = smoothPoly.ToArray(),
                    IsDarkRealm = zone.ZoneId == 1,
                    ColorRgba = (zone.ColorR, zone.ColorG, zone.ColorB, zone.ColorA),
                    Ring = ring,
                    AreaSqUnits = area,
                    MinX = minX,
                    MaxX = maxX,
                    MinY = minY,
                    MaxY = maxY,
                };

                Territories.Add(terr);

                if (terr.IsDarkRealm) DarkRealmTerritory = terr;
            }

            // Falls back to 1.75e7 square units when no playable territory exists, so the division
            // below always has a positive denominator.
            float avgZoneArea = playableZoneCount > 0 ? sumZoneArea / playableZoneCount : 1.75f * 10000000f;
            foreach (var t in Territories)
            {
                // Area relative to the playable average, clamped to [0.45, 2.2]. With an average
                // of 1.75e7, an area of 3.5e7 gives 2.0, 5e7 gives 2.86 and is capped at 2.2, and
                // 0.5e7 gives 0.29 and is raised to 0.45.
                t.AreaNormalized = Math.Clamp(t.AreaSqUnits / Math.Max(1f, avgZoneArea), 0.45f, 2.2f);
            }

            // Fixed label above the Dark Citadel, then one label per province at the mean of its territory centers.
            ProvinceLabelPositions = new List<(float X, float Y)>
            {
                (MapCenterX, 11350f),
            };
            // The Forbidden Zone is excluded because the fixed citadel label already covers it.
            // GroupBy keeps provinces in first-appearance order, Frozen Realm first.
            foreach (var grp in Territories.Where(t => !string.IsNullOrEmpty(t.ProvinceName) && t.ProvinceName != "Forbidden Zone").GroupBy(t => t.ProvinceName))
            {
                // The label sits at the plain average of the member centers, not an area-weighted
                // one, so a small outlying territory pulls it as much as a large one.
                float labelX = grp.Average(t => t.CenterX);
                float labelY = grp.Average(t => t.CenterY);
                ProvinceLabelPositions.Add((labelX, labelY));
            }
        }

        // ── Value noise primitives for natural borders ──

        private static float HashFloat(int x, int y, int seed)
        {
            // Deterministic hash in [0, 1]
            unchecked
            {
                // Mixes the lattice coordinates and seed with multiplies, a rotate and xor-shifts;
                // unchecked lets the products wrap instead of throwing on overflow.
                int h = seed;
                h ^= x * 374761393;
                h = (h << 13) | (int)((uint)h >> 19);
                h ^= y * 668265263;
                h = (h ^ (h >> 13)) * 1274126177;
                h ^= h >> 16;
                // Masking the sign bit and dividing by int.MaxValue maps the hash into [0, 1]; the
                // same (x, y, seed) always gives the same value.
                return (h & 0x7FFFFFFF) / (float)int.MaxValue;
            }
        }

        /// <summary>
        /// Cubic ease with zero slope at 0 and 1, used both for noise interpolation and fades. For
        /// example, 0.25 maps to 0.15625.
        /// </summary>
        private static float SmoothStep(float t) => t * t * (3f - 2f * t);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Bilinear value noise with smoothstepped weights, returned in [-1, 1]. At integer
        /// coordinates it equals the corner hash mapped by ×2−1.
        /// </summary>
        public static float SampleValueNoise2D(float x, float y, int seed)
        {
            // Floor rather than truncation keeps negative inputs on the correct cell: x = −0.3
            // gives x0 = −1 and tx = 0.7.
            int x0 = (int)MathF.Floor(x);
            int y0 = (int)MathF.Floor(y);
            float tx = x - x0;
            float ty = y - y0;
            float sx = SmoothStep(tx);
            float sy = SmoothStep(ty);

            float v00 = HashFloat(x0, y0, seed);
            float v10 = HashFloat(x0 + 1, y0, seed);
            float v01 = HashFloat(x0, y0 + 1, seed);
            float v11 = HashFloat(x0 + 1, y0 + 1, seed);

            float lx0 = Lerp(v00, v10, sx);
            float lx1 = Lerp(v01, v11, sx);
            return Lerp(lx0, lx1, sy) * 2f - 1f;
        }

        /// <summary>
        /// Sums octaves of value noise with rising frequency and falling amplitude, then divides by
        /// the total amplitude so the result stays in [-1, 1]. With the defaults the divisor is 1 +
        /// 0.5 + 0.25 + 0.125 = 1.875. Zero or negative octaves return 0.
        /// </summary>
        public static float SampleFbm2D(float x, float y, int seed, int octaves = 4, float lacunarity = 2.05f, float gain = 0.5f)
        {
            float sum = 0f;
            float amp = 1f;
            float freq = 1f;
            float maxAmp = 0f;
            for (int i = 0; i < octaves; i++)
            {
                // Offsetting the seed by 1013 per octave keeps octaves from reusing the same
                // lattice values at scaled coordinates.
                sum += SampleValueNoise2D(x * freq, y * freq, seed + i * 1013) * amp;
                maxAmp += amp;
                amp *= gain;
                freq *= lacunarity;
            }
            return maxAmp > 0f ? sum / maxAmp : 0f;
        }

        /// <summary>
        /// Ridged multifractal noise — produces high crests along ridge lines and lower valleys
        /// perpendicular, matching real mountain topography more than plain FBM.
        /// </summary>
        public static float SampleRidgedFbm2D(float x, float y, int seed, int octaves = 4)
        {
            // The sum starts at amplitude 0.5 and halves each octave, so four octaves give at most
            // 0.5 + 0.25 + 0.125 + 0.0625 = 0.9375.
            float sum = 0f;
            float amp = 0.5f;
            float freq = 1f;
            float prev = 1f;
            for (int i = 0; i < octaves; i++)
            {
                float n = SampleValueNoise2D(x * freq, y * freq, seed + i * 1619);
                // Folding turns the zero-crossings of the noise into crests of height 1, and
                // squaring sharpens them into narrow ridges.
                n = 1f - MathF.Abs(n);
                n = n * n;
                // Weighting by the previous octave's value keeps fine detail mostly on existing
                // crests and damps it in valleys.
                sum += n * amp * prev;
                prev = n;
                freq *= 2.1f;
                amp *= 0.5f;
            }
            return sum;
        }

        /// <summary>
        /// Deterministic terrain height.
        /// Mountain chains raise ridges; rivers carve thalwegs.
        /// </summary>
        public static float GetElevationAt(
            float x,
            float y,
            int? overrideSeed = null,
            IReadOnlyList<WorldMountainRangeData>? ranges = null,
            IReadOnlyList<WorldRiverData>? rivers = null,
            IReadOnlyList<WorldLakeData>? lakes = null)
        {
            // An explicit seed lets callers preview another world's heights without touching
            // CurrentWorldSeed.
            int seed = overrideSeed ?? CurrentWorldSeed;

            // With no list passed, the live NaturalRivers are carved. Callers can pass a
            // snapshot's rivers to evaluate terrain that has not been published yet.
            var riverSet = rivers ?? (IReadOnlyList<WorldRiverData>)NaturalRivers;

            // Domain warp so contour lines flow instead of grid-aligned.
            float wx = x + SampleFbm2D(x * 0.00018f, y * 0.00018f, seed + 17, 3) * 1400f;
            // Both warp offsets come from the same coordinates with different seeds, so x and y
            // move independently by up to about 1400 units.
            float wy = y + SampleFbm2D(x * 0.00018f, y * 0.00018f, seed + 53, 3) * 1400f;

            // FBM in [-1, 1] puts the base height between 0.06 and 0.50 before edge fading.
            float baseHeight = 0.28f + 0.22f * SampleFbm2D(wx * 0.00012f, wy * 0.00012f, seed + 101, 4);

            // Distance to the nearest map side. Within 1200 units, height is eased down toward
            // −0.15 so the rim reads as low coast; at 600 units the smoothstepped weight is 0.5.
            float edge = MathF.Min(MathF.Min(x, MapWidth - x), MathF.Min(y, MapHeight - y));
            if (edge < 1200f)
            {
                float t = Math.Clamp(edge / 1200f, 0f, 1f);
                baseHeight = Lerp(-0.15f, baseHeight, SmoothStep(t));
            }

            // Ridge height takes the maximum over all chain segments rather than the sum, so where
            // chains or segments overlap the peak does not stack.
            float ridgeHeight = 0f;
            if (MountainChains != null)
            {
                for (int ci = 0; ci < MountainChains.Count; ci++)
                {
                    var chain = MountainChains[ci];
                    for (int i = 0; i < chain.Length - 1; i++)
                    {
                        var a = chain[i];
                        var b = chain[i + 1];
                        // Ridges are measured from the warped point (wx, wy), while rivers below
                        // use the raw (x, y). Ridges therefore wander with the contours, and river
                        // beds stay on their drawn centerlines.
                        float d = DistanceToSegmentWithT(wx, wy, a.X, a.Y, b.X, b.Y, out _);
                        const float outer = 1050f;
                        if (d >= outer) continue;
                        // The falloff reaches zero at 1050 units. At 525 units the factor is 0.5,
                        // giving 0.5^1.65 × 1.15 ≈ 0.37 before the detail multiplier.
                        float ridgeFactor = 1f - d / outer;
                        // The detail multiplier runs from 0.65 up to about 1.17, given the ridged
                        // FBM range of 0 to 0.9375.
                        float shape = MathF.Pow(ridgeFactor, 1.65f) * 1.15f;
                        float detail = 0.65f + 0.55f * SampleRidgedFbm2D(wx * 0.00045f, wy * 0.00045f, seed + 307, 4);
                        float chainContribution = shape * detail;
                        if (chainContribution > ridgeHeight) ridgeHeight = chainContribution;
                    }
                }
            }

            float final = baseHeight + ridgeHeight;

            // Carve river thalwegs.
            if (riverSet != null)
            {
                for (int ri = 0; ri < riverSet.Count; ri++)
                {
                    var river = riverSet[ri];
                    var pts = river.Vertices;
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        var a = pts[i];
                        var b = pts[i + 1];
                        float d = DistanceToSegmentWithT(x, y, a.X, a.Y, b.X, b.Y, out float segT);
                        // Half the width interpolated at the nearest point. The carve reaches 2.8
                        // half-widths plus 90 units: a 200-wide river carves out to 370 units.
                        float carveRadius = Lerp(a.Width, b.Width, segT) * 0.5f;
                        float carve = carveRadius * 2.8f + 90f;
                        if (d < carve)
                        {
                            float t = 1f - d / carve;
                            // Each nearby segment subtracts its own smoothstepped depth of up to
                            // 0.55. Where consecutive segments are both close, the cuts add up.
                            final -= SmoothStep(t) * 0.55f;
                        }
                    }
                }
            }
            return final;
        }

        /// <summary>
        /// Holds the lock while the snapshot is built and published. MountainChains is rebuilt
        /// after the snapshot, and the grid is repainted last because it reads chains, rivers and
        /// crossings.
        /// </summary>
        public static void RegenerateWorldTerrain(int seed)
        {
            lock (_syncLock)
            {
                CurrentWorldSeed = seed;
                // Rivers and crossings depend on Territories, which the static constructor has
                // already filled.
                var snapshot = BuildTerrainSnapshot(seed);
                
                MountainRanges = snapshot.MountainRanges;
                Lakes = snapshot.Lakes;
                NaturalRivers = snapshot.Rivers;
                RiverCrossings = snapshot.Crossings;
                DecorativePatches = snapshot.DecorativePatches;
                Landmarks = snapshot.Landmarks;
                // Must follow the NaturalRivers assignment so the point-only view matches the new
                // rivers.
                Rivers = NaturalRivers.Select(r => r.Vertices.Select(v => (v.X, v.Y)).ToArray()).ToList();
                
                MountainChains = Build3DHeightmapMountainChains(seed);
                // Runs only after NaturalRivers, RiverCrossings and MountainChains hold the new
                // seed's data; otherwise the grid would mix old and new terrain.
                RebuildWalkabilityAndPlacementGrid();
            }
        }

        /// <summary>
        /// Five fixed guide polylines are jittered per seed and kept clear of territory centers.
        /// Only vertices move, so each chain keeps its vertex count and order.
        /// </summary>
        private static List<(float X, float Y)[]> Build3DHeightmapMountainChains(int seed)
        {
            var baseChains = new[]
            {
                // Northern spine across the whole map
                new[] { (2600f, 2900f), (9500f, 3100f), (16500f, 2800f), (24000f, 2900f), (31500f, 2800f), (38500f, 3100f), (45400f, 2900f) },
                // West wing break
                new[] { (2400f, 9800f), (4600f, 6800f), (8200f, 4400f) },
                // East Eastmark Timberland spur
                new[] { (40200f, 4400f), (43800f, 7400f), (45600f, 12200f), (45400f, 16800f) },
                // Central feeder ridge
                new[] { (20400f, 9600f), (24000f, 8900f), (27600f, 9600f) },
                // Southern ridge below the citadel
                new[] { (20600f, 17400f), (24000f, 18100f), (27400f, 17400f) },
            };
            var result = new List<(float X, float Y)[]>(baseChains.Length);
            for (int ci = 0; ci < baseChains.Length; ci++)
            {
                var chain = baseChains[ci];
                var displaced = new (float, float)[chain.Length];
                for (int i = 0; i < chain.Length; i++)
                {
                    // Two-octave FBM × 280 shifts each vertex by up to ±280 units. The seed mixes
                    // in chain and vertex index, so equal coordinates in different chains jitter
                    // differently.
                    float jx = SampleFbm2D(chain[i].Item1 * 0.0003f, chain[i].Item2 * 0.0003f, seed + ci * 193 + i * 29, 2) * 280f;
                    float jy = SampleFbm2D(chain[i].Item2 * 0.0003f, chain[i].Item1 * 0.0003f, seed + ci * 317 + i * 43, 2) * 280f;
                    // Clamped to a 1200-unit inset, inside the band where GetElevationAt fades
                    // height toward the sea.
                    float rx = Math.Clamp(chain[i].Item1 + jx, 1200f, 46800f);
                    float ry = Math.Clamp(chain[i].Item2 + jy, 1200f, 25800f);
                    // A vertex within 560 units of any territory center is moved out to exactly
                    // 560, keeping ridges off labels and pins.
                    PushAwayFromTerritoryCenters(ref rx, ref ry, 560f);
                    displaced[i] = (rx, ry);
                }
                result.Add(displaced);
            }
            return result;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // PUBLIC DATA GENERATION AND TERRAIN BAKING
        // ═══════════════════════════════════════════════════════════════════════

        public static WorldTerrainSnapshotDto BuildTerrainSnapshot(int seed)
        {
            // Order matters: each generator receives the outputs of the earlier ones, and
            // crossings need finished river vertices.
            var ranges = GenerateMountainRanges(seed);
            var lakes  = GenerateLakes(seed, ranges);
            var rivers = GenerateNaturalRivers(seed, ranges, lakes);
            var crossings = GenerateRiverCrossings(seed, rivers);
            var landmarks = GenerateLandmarks(seed, ranges, lakes, rivers, crossings);
            var decorativePatches = GenerateDecorativePatches(seed, ranges, lakes, rivers, landmarks);

            return new WorldTerrainSnapshotDto
            {
                Seed = seed,
                MountainRanges = ranges,
                Lakes = lakes,
                Rivers = rivers,
                Crossings = crossings,
                Landmarks = landmarks,
                DecorativePatches = decorativePatches
            };
        }

        private static List<WorldMountainRangeData> GenerateMountainRanges(int seed)
        {
            return new List<WorldMountainRangeData>();
        }

        private static List<WorldLakeData> GenerateLakes(int seed, List<WorldMountainRangeData> mountains)
        {
            return new List<WorldLakeData>();
        }

        /// <summary>
        /// River paths come from fixed guide waypoints; the seed only changes jitter, meander and
        /// width noise. Tributaries are added after their parents because joining widens the
        /// parent's vertices.
        /// </summary>
        private static List<WorldRiverData> GenerateNaturalRivers(int seed, List<WorldMountainRangeData> mountains, List<WorldLakeData> lakes)
        {
            var rivers = new List<WorldRiverData>();

            // Turns guide waypoints into a meandering, widening polyline. It jitters interior
            // waypoints, samples a Catmull-Rom curve, offsets each sample sideways by noise under
            // an envelope that vanishes at both ends, smooths once with Chaikin, then assigns
            // widths along a fan curve.
            WorldRiverData MakeRiver(int id, string name, (float X, float Y)[] guideWaypoints, float startWidth, float endWidth, bool isTributary, int? parentRiverId = null, int? sourceLakeId = null, int? mouthLakeId = null)
            {
                var controlPoints = new List<(float X, float Y)>(guideWaypoints.Length);
                for (int i = 0; i < guideWaypoints.Length; i++)
                {
                    float cx = guideWaypoints[i].X;
                    float cy = guideWaypoints[i].Y;
                    // Source and mouth waypoints stay exact, so rivers still start and end where
                    // the guide says, such as on the map edge.
                    if (i > 0 && i < guideWaypoints.Length - 1)
                    {
                        // Each interior waypoint moves by up to ±380 units, then is clamped to the
                        // map and pushed 380 units clear of territory centers.
                        float jx = SampleFbm2D(cx * 0.00025f, cy * 0.00025f, seed + id * 503 + i * 31, 2) * 380f;
                        float jy = SampleFbm2D(cy * 0.00025f, cx * 0.00025f, seed + id * 709 + i * 47, 2) * 380f;
                        cx = Math.Clamp(cx + jx, 0f, MapWidth);
                        cy = Math.Clamp(cy + jy, 0f, MapHeight);
                        PushAwayFromTerritoryCenters(ref cx, ref cy, 380f);
                    }
                    controlPoints.Add((cx, cy));
                }

                var denseControl = new List<(float X, float Y)>();
                for (int i = 0; i < controlPoints.Count - 1; i++)
                {
                    // Clamped neighbour indices repeat the end points, so the first and last
                    // segments still have four control points and pass through the ends.
                    var p0 = controlPoints[Math.Max(0, i - 1)];
                    var p1 = controlPoints[i];
                    var p2 = controlPoints[i + 1];
                    var p3 = controlPoints[Math.Min(controlPoints.Count - 1, i + 2)];
                    float segLen = MathF.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
                    // About one sample per 220 units, at least 8 and at most 28 per segment: a
                    // 3000-unit segment gets 13.
                    int subdiv = Math.Clamp((int)(segLen / 220f), 8, 28);
                    for (int j = 0; j < subdiv; j++)
                    {
                        // Sampling runs over t from 0 up to but not including 1. From the second
                        // segment on, the t = 0 sample is also skipped, and the final control
                        // point is appended after the loop.
                        if (i > 0 && j == 0) continue;
                        float t = (float)j / subdiv;
                        var (cx, cy) = CatmullRom(p0, p1, p2, p3, t);
                        var (tx, ty) = CatmullRomTangent(p0, p1, p2, p3, t);
                        float tl = MathF.Max(0.001f, MathF.Sqrt(tx * tx + ty * ty));
                        // Unit normal to the curve tangent. The 0.001 floor on its length avoids
                        // dividing by zero where the tangent vanishes.
                        float nx = -ty / tl;
                        float ny = tx / tl;
                        float u = (i + t) / (controlPoints.Count - 1);
                        // u is the fraction along the whole river, and sin(uπ) is 0 at both ends
                        // and 1 at the middle, so meandering is strongest mid-river and absent at
                        // source and mouth.
                        float envelope = MathF.Sin(u * MathF.PI);
                        // A sine wave (5 cycles for tributaries, 7.5 for main rivers, phase
                        // shifted by the seed) of ±240 units plus FBM of up to ±310 units.
                        float flow = MathF.Sin(u * MathF.PI * (isTributary ? 5f : 7.5f) + seed % 97 * 0.13f) * 240f
                                   + SampleFbm2D(cx * 0.00045f, cy * 0.00045f, seed + id * 1237, 3) * 310f;
                        float hx = SampleFbm2D((cx + nx * 250f) * 0.0003f, (cy + ny * 250f) * 0.0003f, seed + 19, 2);
                        float hy = SampleFbm2D((cx - nx * 250f) * 0.0003f, (cy - ny * 250f) * 0.0003f, seed + 19, 2);
                        // Compares noise 250 units either side of the curve and shifts toward the
                        // lower side by up to 280 units, so the channel leans toward lower noise.
                        float terrainBias = (hx - hy) * -140f;
                        float lateral = (flow + terrainBias) * envelope;
                        cx += nx * lateral;
                        cy += ny * lateral;
                        // The inset clamp and the 330-unit push are skipped near the ends, so a
                        // mouth placed at x = 0 or y = MapHeight is not dragged 150 units inland.
                        if (u > 0.04f && u < 0.96f)
                        {
                            cx = Math.Clamp(cx, 150f, MapWidth - 150f);
                            cy = Math.Clamp(cy, 150f, MapHeight - 150f);
                            PushAwayFromTerritoryCenters(ref cx, ref cy, 330f);
                        }
                        denseControl.Add((cx, cy));
                    }
                }
                // Adds back the exact last control point, which the t < 1 sampling never reaches.
                denseControl.Add(controlPoints[controlPoints.Count - 1]);

                // One Chaikin pass roughly doubles the vertex count and keeps both end points.
                var smooth = SmoothPolylineChaikin(denseControl, 1);
                var verts = new List<WorldRiverVertex>(smooth.Count);
                for (int i = 0; i < smooth.Count; i++)
                {
                    float t = smooth.Count > 1 ? (float)i / (smooth.Count - 1) : 1f;
                    // Width grows along t^0.82, slightly faster than linear early on. For 42 → 230
                    // at t = 0.5 it gives 42 + 188 × 0.566 ≈ 148 before noise.
                    float fanCurve = MathF.Pow(t, 0.82f);
                    // Noise scales width by 0.92 to 1.08, varying along t and per river id.
                    float noiseScale = 0.92f + 0.16f * (SampleValueNoise2D(t * 9f, id * 3.7f, seed + 881) * 0.5f + 0.5f);
                    float width = Lerp(startWidth, endWidth, fanCurve) * noiseScale;
                    verts.Add(new WorldRiverVertex(smooth[i].X, smooth[i].Y, width));
                }

                return new WorldRiverData
                {
                    Id = id,
                    Name = name,
                    IsTributary = isTributary,
                    ParentRiverId = parentRiverId,
                    SourceLakeId = sourceLakeId,
                    MouthLakeId = mouthLakeId,
                    Vertices = verts
                };
            }

            // Builds a tributary from a source and mid point to a vertex on the parent, records
            // it, and widens the parent downstream of the join.
            void AddTributary(int tribId, string name, (float X, float Y) sourcePt, (float X, float Y) midPt, WorldRiverData parentRiver, float joinFraction)
            {
                // Picks the join vertex as a fraction of the parent's vertex count, kept at least
                // 4 vertices from either end; for 300 vertices and 0.56 that is index 168. The
                // parent needs at least 8 vertices or Math.Clamp throws.
                int join = Math.Clamp((int)(parentRiver.Vertices.Count * joinFraction), 4, parentRiver.Vertices.Count - 4);
                var joinVert = parentRiver.Vertices[join];
                // The mouth takes 72% of the parent width there, capped at 115: a 140-wide parent
                // gives 100.8, a 200-wide one gives 115.
                float tribMouthWidth = MathF.Min(joinVert.Width * 0.72f, 115f);

                var tributary = MakeRiver(
                    tribId,
                    name,
                    new[]
                    {
                        sourcePt,
                        midPt,
                        (joinVert.X, joinVert.Y)
                    },
                    startWidth: 28f,
                    endWidth: tribMouthWidth,
                    isTributary: true,
                    parentRiverId: parentRiver.Id);

                if (tributary.Vertices.Count > 0)
                {
                    // Pins the final vertex to the join point with the exact mouth width,
                    // replacing the 0.92–1.08 noise factor MakeRiver applied.
                    tributary.Vertices[tributary.Vertices.Count - 1] = new WorldRiverVertex(joinVert.X, joinVert.Y, tribMouthWidth);
                }

                for (int i = join; i < parentRiver.Vertices.Count; i++)
                {
                    // Over the first 8 vertices past the join, the parent's extra width eases from
                    // 0 up to 28% of the mouth width, then stays there to the parent's mouth.
                    // Several tributaries on one parent add their widening together.
                    float localT = SmoothStep(Math.Clamp((i - join) / 8f, 0f, 1f));
                    parentRiver.Vertices[i].Width += localT * (tribMouthWidth * 0.28f);
                }

                rivers.Add(tributary);
            }

            // The six main rivers take ids 1–6 and are added before tributaries 7–12, which keeps
            // list order equal to id order for the shown data.
            var silverfrostRiver = MakeRiver(1, "Silverfrost River",
                new[]
                {
                    (14800f,  3400f),
                    (16200f,  6400f),
                    (15200f,  9200f),
                    (10400f,  12100f),
                    (6800f,   11800f),
                    (3000f,   11500f),
                    (0f,      11600f)
                },
                startWidth: 42f, endWidth: 230f, isTributary: false);
            rivers.Add(silverfrostRiver);

            var royalSomnusRiver = MakeRiver(2, "Royal Somnus River",
                new[]
                {
                    (21200f,  17400f),
                    (23200f,  20600f),
                    (22400f,  23200f),
                    (21200f,  25200f),
                    (20600f,  MapHeight)
                },
                startWidth: 46f, endWidth: 245f, isTributary: false);
            rivers.Add(royalSomnusRiver);

            var emeraldSerpentRiver = MakeRiver(3, "Emerald Serpent River",
                new[]
                {
                    (12800f,  15200f),
                    (13200f,  19200f),
                    (10600f,  20400f),
                    (8800f,   22400f),
                    (8200f,   24800f),
                    (7800f,   MapHeight)
                },
                startWidth: 40f, endWidth: 220f, isTributary: false);
            rivers.Add(emeraldSerpentRiver);

            var fornaxRedRiver = MakeRiver(4, "Fornax Redwater River",
                new[]
                {
                    (32200f,  11400f),
                    (34800f,  14400f),
                    (39400f,  14600f),
                    (44200f,  13800f),
                    (48000f,  14100f)
                },
                startWidth: 44, endWidth: 215f, isTributary: false);
            rivers.Add(fornaxRedRiver);

            var dragonhornRiver = MakeRiver(5, "Dragonhorn River",
                new[]
                {
                    (31800f,  3800f),
                    (34600f,  5800f),
                    (38800f,  6800f),
                    (43800f,  8800f),
                    (48000f,  9400f)
                },
                startWidth: 38f, endWidth: 205f, isTributary: false);
            rivers.Add(dragonhornRiver);

            var heronRiver = MakeRiver(6, "Heron Tidewater",
                new[]
                {
                    (30400f,  17800f),
                    (32800f,  19800f),
                    (35200f,  21800f),
                    (36800f,  24400f),
                    (37200f,  MapHeight)
                },
                startWidth: 38f, endWidth: 200f, isTributary: false);
            rivers.Add(heronRiver);

            // ── Drifta: Silverfrost River mountain tributaries ───────────────
            AddTributary(7, "Drifta Snowmelt Fork",
                sourcePt: (9600f,  6200f), midPt: (11200f, 8800f),
                parentRiver: silverfrostRiver, joinFraction: 0.56f);

            // ── Hayyot: Silverfrost River plains tributaries ─────────────────
            AddTributary(8, "Hayyot Northbrook",
                sourcePt: (21200f, 4200f), midPt: (18600f, 5600f),
                parentRiver: silverfrostRiver, joinFraction: 0.24f);

            // ── Sylvan: Silverfrost River forest fork ────────────────────────
            AddTributary(9, "Sylvan Whisper Creek",
                sourcePt: (6800f, 14600f), midPt: (5200f, 13200f),
                parentRiver: silverfrostRiver, joinFraction: 0.78f);

            // ── Tepoztecatl meadows: Emerald Serpent feeder ──────────────────
            AddTributary(10, "Willowbrook Fork",
                sourcePt: (6600f, 17600f), midPt: (8600f, 19600f),
                parentRiver: emeraldSerpentRiver, joinFraction: 0.48f);

            // ── Somnus: Royal Somnus meadow feeder ───────────────────────────
            AddTributary(11, "King's Meadow Stream",
                sourcePt: (18400f, 19800f), midPt: (20400f, 21200f),
                parentRiver: royalSomnusRiver, joinFraction: 0.52f);

            // ── Fornax: north-side arroyo on Redwater ────────────────────────
            AddTributary(12, "Brimstone Wash",
                sourcePt: (35800f, 11800f), midPt: (37600f, 13200f),
                parentRiver: fornaxRedRiver, joinFraction: 0.46f);

            // Returns main rivers first, then tributaries. BuildBridgeRouteForCrossedRivers relies
            // on ParentRiverId to find a tributary's bridges through its parent.
            return rivers;
        }

        /// <summary>
        /// Places bridges in two passes. First, wherever the straight line between two adjacent
        /// territory centers crosses a river segment; second, one mid-river bridge for any main
        /// river still without one. Names cycle through a fixed list of 12.
        /// </summary>
        private static List<WorldRiverCrossingData> GenerateRiverCrossings(int seed, List<WorldRiverData> rivers)
        {
            var crossings = new List<WorldRiverCrossingData>();
            // Adjacency comes from ZoneRules rather than the polygons built here, so a pair is
            // only considered if that table lists it.
            var voronoiAdjs = Kingdom.Shared.Territory.ZoneRules.GetDefaultVoronoiAdjacency();
            // Reads the territories built by InitializeCountryMap; the static constructor runs it
            // before any terrain is generated.
            var terrById = Territories.ToDictionary(t => t.Id);

            int nextId = 1;
            var bridgeNames = new[]
            {
                "Silverford Stone Bridge", "King's Crossing Span", "Emerald Archbridge", "Hayyot Highbridge",
                "Fornax Basalt Span", "Dragonhorn Viaduct", "Somnus Royal Bridge", "Heron Stone Arch",
                "Sylvan Mossbridge", "Drifta Timber Span", "Anurisi Guarded Bridge", "St. Fides Causeway",
            };

            // 1. Crossings where the line between adjacent territory centers meets a river
            foreach (var kvp in voronoiAdjs)
            {
                int idA = kvp.Key;
                if (!terrById.TryGetValue(idA, out var tA)) continue;

                foreach (int idB in kvp.Value)
                {
                    // Each pair is handled once, from its lower id. Ids not in Territories are
                    // skipped rather than throwing.
                    if (idB <= idA) continue;
                    if (!terrById.TryGetValue(idB, out var tB)) continue;

                    foreach (var river in rivers)
                    {
                        var pts = river.Vertices;
                        for (int i = 0; i < pts.Count - 1; i++)
                        {
                            var a = pts[i];
                            var b = pts[i + 1];
                            // Crossing point between the center-to-center line and a river
                            // segment. tSeg is the fraction along the river segment, used for the
                            // width there.
                            if (!TrySegmentIntersection(tA.CenterX, tA.CenterY, tB.CenterX, tB.CenterY, a.X, a.Y, b.X, b.Y,
                                out var ix, out var iy, out var tSeg))
                                continue;

                            // A candidate within 950 units of any bridge already placed, on any
                            // river, is dropped. Where two rivers meet, only the first-found
                            // crossing survives.
                            bool duplicate = crossings.Any(c => {
                                float dx = c.X - ix;
                                float dy = c.Y - iy;
                                return (dx * dx + dy * dy) < 950f * 950f;
                            });
                            if (duplicate) continue;

                            float width = Lerp(a.Width, b.Width, tSeg);
                            // DirX/DirY store the river's local flow direction, normalized with a
                            // floor of 1 on its length. Bridge routing takes its perpendicular to
                            // place approach and exit points.
                            float dirX = b.X - a.X;
                            float dirY = b.Y - a.Y;
                            float len = MathF.Max(1f, MathF.Sqrt(dirX * dirX + dirY * dirY));
                            // Ids start at 1, so names cycle from the first entry: id 13 reuses
                            // the first name.
                            string name = bridgeNames[(nextId - 1) % bridgeNames.Length];

                            crossings.Add(new WorldRiverCrossingData
                            {
                                Id = nextId++, Name = name, X = ix, Y = iy,
                                DirX = dirX / len, DirY = dirY / len, RiverWidth = width,
                                IsBridge = true, RiverId = river.Id, ZoneA = idA, ZoneB = idB
                            });
                        }
                    }
                }
            }

            // 2. Fallback crossings for interior major rivers
            foreach (var river in rivers.Where(r => !r.IsTributary))
            {
                // Tributaries and rivers that already have a crossing are skipped; rivers with
                // fewer than 6 vertices get none.
                if (crossings.Any(c => c.RiverId == river.Id)) continue;
                if (river.Vertices.Count < 6) continue;

                int mid = river.Vertices.Count / 2;
                var a = river.Vertices[mid];
                var b = river.Vertices[Math.Min(river.Vertices.Count - 1, mid + 1)];
                float dirX = b.X - a.X;
                float dirY = b.Y - a.Y;
                float len = MathF.Max(1f, MathF.Sqrt(dirX * dirX + dirY * dirY));

                // ZoneA and ZoneB stay 0 because this bridge does not come from a territory pair.
                crossings.Add(new WorldRiverCrossingData
                {
                    Id = nextId++, Name = bridgeNames[(nextId - 1) % bridgeNames.Length],
                    X = a.X, Y = a.Y, DirX = dirX / len, DirY = dirY / len,
                    RiverWidth = a.Width, IsBridge = true, RiverId = river.Id, ZoneA = 0, ZoneB = 0
                });
            }

            return crossings;
        }

        private static List<WorldLandmarkData> GenerateLandmarks(int seed, List<WorldMountainRangeData> mountains, List<WorldLakeData> lakes, List<WorldRiverData> rivers, List<WorldRiverCrossingData> crossings)
        {
            return new List<WorldLandmarkData>();
        }

        private static List<WorldDecorativePatch> GenerateDecorativePatches(int seed, List<WorldMountainRangeData> mountains, List<WorldLakeData> lakes, List<WorldRiverData> rivers, List<WorldLandmarkData> landmarks)
        {
            return new List<WorldDecorativePatch>();
        }

        /// <summary>
        /// Paints a fresh mask grid in a fixed priority order: walkable, then a sea border,
        /// mountain ridges, river channels, and finally bridge discs. Each later layer overwrites
        /// the earlier ones except sea, which nothing overwrites, so bridges can cut through both
        /// rivers and ridges.
        /// </summary>
        private static void RebuildWalkabilityAndPlacementGrid()
        {
            var grid = new TerrainCellMask[GridCols, GridRows];

            // Start by marking everything as walkable
            for (int col = 0; col < GridCols; col++)
            {
                for (int row = 0; row < GridRows; row++)
                {
                    grid[col, row] = TerrainCellMask.Walkable;
                }
            }

            // Mark outer sea border as impassable water
            int borderCols = (int)MathF.Ceiling(2f);
            // Two cells, i.e. 400 units, of sea on every side.
            int borderRows = (int)MathF.Ceiling(2f);

            for (int col = 0; col < GridCols; col++)
            {
                for (int r = 0; r < borderRows; r++)
                {
                    grid[col, r] = TerrainCellMask.WaterSea;
                    grid[col, GridRows - 1 - r] = TerrainCellMask.WaterSea;
                }
            }
            for (int row = 0; row < GridRows; row++)
            {
                for (int c = 0; c < borderCols; c++)
                {
                    grid[c, row] = TerrainCellMask.WaterSea;
                    grid[GridCols - 1 - c, row] = TerrainCellMask.WaterSea;
                }
            }

            // Paint mountain chains using (col, row) loops
            if (MountainChains != null)
            {
                foreach (var chain in MountainChains)
                {
                    for (int i = 0; i < chain.Length - 1; i++)
                    {
                        var a = chain[i];
                        var b = chain[i + 1];
                        // Only cells inside the segment's bounding box padded by the 165-unit
                        // radius are tested, instead of the whole grid.
                        int minC = Math.Clamp((int)((MathF.Min(a.X, b.X) - 165f) / GridCellSize), 0, GridCols - 1);
                        int maxC = Math.Clamp((int)((MathF.Max(a.X, b.X) + 165f) / GridCellSize), 0, GridCols - 1);
                        int minR = Math.Clamp((int)((MathF.Min(a.Y, b.Y) - 165f) / GridCellSize), 0, GridRows - 1);
                        int maxR = Math.Clamp((int)((MathF.Max(a.Y, b.Y) + 165f) / GridCellSize), 0, GridRows - 1);

                        for (int col = minC; col <= maxC; col++)
                        {
                            // Tests are made at cell centers: column 10 is sampled at x = 2100. A
                            // cell counts as mountain when its center lies within 165 units of a
                            // ridge segment, while IsOnMountainPeak uses 135 units plus a margin.
                            float px = (col + 0.5f) * GridCellSize;
                            for (int row = minR; row <= maxR; row++)
                            {
                                float py = (row + 0.5f) * GridCellSize;
                                float dist = DistanceToSegmentWithT(px, py, a.X, a.Y, b.X, b.Y, out _);
                                const float radius = 165f;
                                if (dist <= radius)
                                {
                                    if (grid[col, row] != TerrainCellMask.WaterSea)
                                    {
                                        grid[col, row] = TerrainCellMask.MountainPeak;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Paint natural rivers
            foreach (var river in NaturalRivers)
            {
                var pts = river.Vertices;
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var a = pts[i];
                    var b = pts[i + 1];
                    float maxWidth = MathF.Max(a.Width, b.Width) * 0.5f;
                    // Padding uses the wider end of the segment plus 40 units, so the box covers
                    // every cell the interpolated radius test below can reach.
                    float halfPaint = maxWidth + 40f;
                    int minC = Math.Clamp((int)((MathF.Min(a.X, b.X) - halfPaint) / GridCellSize), 0, GridCols - 1);
                    int maxC = Math.Clamp((int)((MathF.Max(a.X, b.X) + halfPaint) / GridCellSize), 0, GridCols - 1);
                    int minR = Math.Clamp((int)((MathF.Min(a.Y, b.Y) - halfPaint) / GridCellSize), 0, GridRows - 1);
                    int maxR = Math.Clamp((int)((MathF.Max(a.Y, b.Y) + halfPaint) / GridCellSize), 0, GridRows - 1);

                    for (int col = minC; col <= maxC; col++)
                    {
                        float px = (col + 0.5f) * GridCellSize;
                        for (int row = minR; row <= maxR; row++)
                        {
                            float py = (row + 0.5f) * GridCellSize;
                            float d = DistanceToSegmentWithT(px, py, a.X, a.Y, b.X, b.Y, out float t);
                            // A cell is river when its center lies within the local half-width
                            // plus 40 units. A 200-wide river paints cells whose centers are
                            // within 140 units of the centerline.
                            float radius = Lerp(a.Width, b.Width, t) * 0.5f;
                            if (d <= radius + 40f)
                            {
                                if (grid[col, row] != TerrainCellMask.WaterSea)
                                {
                                    grid[col, row] = TerrainCellMask.WaterRiver;
                                }
                            }
                        }
                    }
                }
            }

            // Paint bridges and fords over water/mountain cells
            foreach (var crossing in RiverCrossings)
            {
                // Disc radius is at least 180; a 200-wide river gets 0.95 × 200 + 230 = 420, wide
                // enough to span the painted channel on both banks.
                float bridgeRadius = MathF.Max(180f, crossing.RiverWidth * 0.95f + 230f);
                int minC = Math.Clamp((int)((crossing.X - bridgeRadius) / GridCellSize), 0, GridCols - 1);
                int maxC = Math.Clamp((int)((crossing.X + bridgeRadius) / GridCellSize), 0, GridCols - 1);
                int minR = Math.Clamp((int)((crossing.Y - bridgeRadius) / GridCellSize), 0, GridRows - 1);
                int maxR = Math.Clamp((int)((crossing.Y + bridgeRadius) / GridCellSize), 0, GridRows - 1);
                float brSq = bridgeRadius * bridgeRadius;

                for (int col = minC; col <= maxC; col++)
                {
                    float px = (col + 0.5f) * GridCellSize;
                    for (int row = minR; row <= maxR; row++)
                    {
                        float py = (row + 0.5f) * GridCellSize;
                        float dx = px - crossing.X;
                        float dy = py - crossing.Y;
                        if (dx * dx + dy * dy <= brSq)
                        {
                            if (grid[col, row] != TerrainCellMask.WaterSea)
                            {
                                grid[col, row] = TerrainCellMask.BridgeOrFord;
                            }
                        }
                    }
                }
            }

            // Publishes the finished grid in one reference assignment.
            _terrainGrid = grid;
        }

        /// <summary>
        /// Coordinates outside the map clamp to the nearest edge cell, which is sea, so
        /// out-of-range queries read as water rather than throwing.
        /// </summary>
        public static TerrainCellMask GetTerrainCellMask(float worldX, float worldY)
        {
            int col = Math.Clamp((int)(worldX / GridCellSize), 0, GridCols - 1);
            int row = Math.Clamp((int)(worldY / GridCellSize), 0, GridRows - 1);
            return _terrainGrid[col, row];
        }

        // Natural terrain queries

        public static bool IsNearRiverCrossing(float x, float y, float extraRadius, out WorldRiverCrossingData? crossing)
        {
            crossing = null;
            foreach (var c in RiverCrossings)
            {
                // Radius is max(180, 0.95 × width + extraRadius). With extraRadius 80, a 200-wide
                // river gives 270.
                float r = MathF.Max(180f, c.RiverWidth * 0.95f + extraRadius);
                float dx = x - c.X;
                float dy = y - c.Y;
                if (dx * dx + dy * dy <= r * r)
                {
                    // Returns the first crossing in list order that contains the point, not the
                    // nearest one.
                    crossing = c;
                    return true;
                }
            }
            return false;
        }

        public static bool IsInLake(float x, float y, float margin, IReadOnlyList<WorldLakeData>? lakes, out WorldLakeData? hitLake)
        {
            hitLake = null;
            return false;
        }

        /// <summary>
        /// Hit when the point is within the river's interpolated half-width plus margin of any
        /// segment. Returns the first river found, and passing null uses the live NaturalRivers.
        /// </summary>
        public static bool IsInRiverChannel(float x, float y, float margin, IReadOnlyList<WorldRiverData>? rivers, out WorldRiverData? hitRiver)
        {
            hitRiver = null;
            var riverSet = rivers ?? (IReadOnlyList<WorldRiverData>)NaturalRivers;
            for (int ri = 0; ri < riverSet.Count; ri++)
            {
                var river = riverSet[ri];
                var pts = river.Vertices;
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var a = pts[i];
                    var b = pts[i + 1];
                    float d = DistanceToSegmentWithT(x, y, a.X, a.Y, b.X, b.Y, out float t);
                    float radius = Lerp(a.Width, b.Width, t) * 0.5f;
                    if (d <= radius + margin)
                    {
                        hitRiver = river;
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool IsInRiverOrLake(float x, float y, float margin, IReadOnlyList<WorldRiverData>? rivers, IReadOnlyList<WorldLakeData>? lakes)
            => IsInRiverChannel(x, y, margin, rivers, out _);

        /// <summary>
        /// Tests distance to every MountainChains segment against 135 plus margin.
        /// </summary>
        public static bool IsOnMountainPeak(float x, float y, float margin, IReadOnlyList<WorldMountainRangeData>? ranges = null)
        {
            const float ridgeRadius = 135f;
            if (MountainChains != null)
            {
                for (int ci = 0; ci < MountainChains.Count; ci++)
                {
                    var chain = MountainChains[ci];
                    for (int i = 0; i < chain.Length - 1; i++)
                    {
                        var a = chain[i];
                        var b = chain[i + 1];
                        float d = DistanceToSegmentWithT(x, y, a.X, a.Y, b.X, b.Y, out _);
                        if (d <= ridgeRadius + margin) return true;
                    }
                }
            }
            return false;
        }

        public static bool IsInsideLandmarkFootprint(float x, float y, float margin, IReadOnlyList<WorldLandmarkData> landmarks, out WorldLandmarkData? hitLandmark)
        {
            hitLandmark = null;
            return false;
        }

        /// <summary>
        /// Checks every territory center and every province label position with a strict less-than,
        /// so a point exactly at minLabelDist is allowed.
        /// </summary>
        public static bool IsTooCloseToLabel(float x, float y, float minLabelDist = 250f)
        {
            float minLabelDistSq = minLabelDist * minLabelDist;
            for (int i = 0; i < Territories.Count; i++)
            {
                var t = Territories[i];
                float dx = x - t.CenterX;
                float dy = y - t.CenterY;
                if (dx * dx + dy * dy < minLabelDistSq) return true;
            }
            for (int i = 0; i < ProvinceLabelPositions.Count; i++)
            {
                var lp = ProvinceLabelPositions[i];
                float dx = x - lp.X;
                float dy = y - lp.Y;
                if (dx * dx + dy * dy < minLabelDistSq) return true;
            }
            return false;
        }

        public static bool IsInsideLabelClearance(float x, float y, float minLabelDist = 250f)
            => IsTooCloseToLabel(x, y, minLabelDist);

        /// <summary>
        /// The given territory's own pin is checked at the full distance; the cap applies only to
        /// the shared pass. Passing 400 checks the own center at 400 and all labels at 280.
        /// </summary>
        public static bool IsInsideLabelClearance(float x, float y, TerritoryData? terr, float minLabelDist = 250f)
        {
            if (terr != null)
            {
                float tdx = x - terr.CenterX;
                float tdy = y - terr.CenterY;
                if (tdx * tdx + tdy * tdy < minLabelDist * minLabelDist) return true;
            }
            // All other labels are checked with a radius capped at 280.
            return IsTooCloseToLabel(x, y, MathF.Min(minLabelDist, 280f));
        }

        /// <summary>
        /// Same result as DistanceToPolygonEdge; the polygon is treated as closed.
        /// </summary>
        public static float DistanceToPolygonBoundary(float x, float y, (float X, float Y)[] polygon)
            => DistanceToPolygonEdge(x, y, polygon);

        public static bool IsNearTerritoryEdge(float x, float y, float minEdgeDist = 160f)
        {
            var terr = GetTerritoryAt(x, y);
            // GetTerritoryAt returns null only when Territories is empty; that case counts as near
            // an edge.
            if (terr == null) return true;
            return DistanceToPolygonEdge(x, y, terr.Polygon) < minEdgeDist;
        }

        /// <summary>
        /// Checks in a fixed order and reports the first failure in reason. The order is: outside
        /// the 500-unit inset, inside a river widened by objectRadius + 35, on a ridge widened by
        /// objectRadius + 20, then, only if asked, within 250 units of a label. With the default
        /// radius 60, rivers block within half-width + 95.
        /// </summary>
        public static bool IsPlacementBlocked(float x, float y, out string reason, float objectRadius = 60f, bool checkLabelMargin = false)
        {
            // Outer sea border
            if (x < 500f || x > 47500f || y < 500f || y > 26500f)
            {
                // The 500-unit inset lies past the two-cell sea border painted in the grid (400
                // units), so there is an unpainted strip of 100 units where placement is still
                // refused.
                reason = "Target coordinates are in the outer sea or outside playable realm bounds.";
                return true;
            }

            // Rivers
            if (IsInRiverChannel(x, y, objectRadius + 35f, NaturalRivers, out var riverHit))
            {
                reason = $"Target location is in the {riverHit?.Name ?? "river"} channel (water is blocked).";
                return true;
            }

            // Mountain peaks
            if (IsOnMountainPeak(x, y, objectRadius + 20f))
            {
                reason = "Target location sits on impassable 3D mountain peaks.";
                return true;
            }

            // Fortress labels/pins clearance
            if (checkLabelMargin && IsTooCloseToLabel(x, y, 250f))
            {
                reason = "Target location overlaps a territory fortress pin or label.";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Uses a tighter 400-unit inset and 15-unit margins. Lakes and label clearance are not
        /// checked here.
        /// </summary>
        public static bool IsMarchDestinationBlocked(float x, float y, out string reason)
        {
            if (x < 400f || x > 47600f || y < 400f || y > 26600f)
            {
                reason = "March destination is in the outer sea.";
                return true;
            }

            // This check must come before the river test: a destination within a bridge's radius
            // (extra 80) is accepted even though it lies inside the channel.
            if (IsNearRiverCrossing(x, y, 80f, out _))
            {
                reason = string.Empty;
                return false;
            }

            if (IsInRiverChannel(x, y, 15f, NaturalRivers, out var riverHit))
            {
                reason = $"Cannot stop inside {riverHit?.Name ?? "a river"}; marches must cross at a bridge.";
                return true;
            }

            if (IsOnMountainPeak(x, y, 15f))
            {
                reason = "Cannot march onto impassable mountain peaks.";
                return true;
            }

            reason = string.Empty;
            return false;
        }

        /// <summary>
        /// Resolves the territory id, then defers to the main overload with label checks on. An
        /// unknown id gives null, and the main overload then uses the territory under the start
        /// point instead.
        /// </summary>
        public static (int X, int Y) FindNearestValidPlacement(float startX, float startY,
            float objectRadius, int? targetTerritoryId,
            IReadOnlyList<(int X, int Y)>? occupiedPositions = null, float minSpacing = 140f)
        {
            var targetTerr = targetTerritoryId.HasValue
                ? Territories.FirstOrDefault(t => t.Id == targetTerritoryId.Value)
                : null;
            return FindNearestValidPlacement(startX, startY, occupiedPositions, minSpacing, objectRadius, true, targetTerr);
        }

        /// <summary>
        /// Returns the start point if valid; otherwise it walks a golden-angle spiral outward, then
        /// repeats the spiral with relaxed rules. The target territory is the explicit one or the
        /// one under the start point.
        /// </summary>
        public static (int X, int Y) FindNearestValidPlacement(float startX, float startY,
            IReadOnlyList<(int X, int Y)>? occupiedPositions = null, float minSpacing = 140f, float objectRadius = 60f,
            bool checkLabelMargin = true, TerritoryData? constrainTerritory = null)
        {
            TerritoryData? targetTerr = constrainTerritory ?? GetTerritoryAt(startX, startY);

            float minSpacingSq = minSpacing * minSpacing;
            float cx0 = startX;
            float cy0 = startY;
            // A start outside the target polygon is moved to the territory center, so the spiral
            // searches inside the right territory.
            if (targetTerr != null && targetTerr.Polygon.Length >= 3)
            {
                if (!IsPointInPolygon(cx0, cy0, targetTerr.Polygon))
                {
                    cx0 = targetTerr.CenterX;
                    cy0 = targetTerr.CenterY;
                }
            }

            // A candidate must pass IsPlacementBlocked, lie inside the target polygon, and be
            // resolved by GetTerritoryAt to the same territory. That last test matters where
            // smoothed polygons overlap and another territory wins the lookup. It must also keep
            // the edge margin and stay apart from occupied positions by the given spacing.
            bool IsValidPos(float cx, float cy, float edgeMargin, float spacingSq, bool checkLabels)
            {
                if (IsPlacementBlocked(cx, cy, out _, objectRadius, checkLabels))
                    return false;

                if (targetTerr != null && targetTerr.Polygon.Length >= 3)
                {
                    if (!IsPointInPolygon(cx, cy, targetTerr.Polygon)) return false;
                    var evTerr = GetTerritoryAt(cx, cy);
                    if (evTerr == null || evTerr.Id != targetTerr.Id) return false;
                    if (edgeMargin > 0f && DistanceToPolygonEdge(cx, cy, targetTerr.Polygon) < edgeMargin) return false;
                }

                if (occupiedPositions != null && spacingSq > 0f)
                {
                    for (int oi = 0; oi < occupiedPositions.Count; oi++)
                    {
                        float dx = occupiedPositions[oi].X - cx;
                        float dy = occupiedPositions[oi].Y - cy;
                        if (dx * dx + dy * dy < spacingSq) return false;
                    }
                }
                return true;
            }

            // The start point uses the same 130-unit edge margin as the first spiral pass.
            if (IsValidPos(cx0, cy0, 130f, minSpacingSq, checkLabelMargin))
            {
                return ((int)MathF.Round(cx0), (int)MathF.Round(cy0));
            }

            // Golden-angle spiral search around the start point.
            const float safeEdgeMargin = 130f;
            for (int i = 1; i <= 700; i++)
            {
                // The radius grows with √i, so samples cover the disc at roughly even density;
                // step 700 reaches about 55 × 26.5 ≈ 1455 units.
                float radius = 55f * MathF.Sqrt(i);
                // 2.3999631 radians is the golden angle of about 137.5°, which keeps successive
                // samples from lining up along spokes.
                float angle = i * 2.3999631f;
                float cx = cx0 + MathF.Cos(angle) * radius;
                float cy = cy0 + MathF.Sin(angle) * radius;
                // Candidates are clamped to a 600-unit inset, which keeps them clear of the
                // 500-unit outer block in IsPlacementBlocked.
                cx = Math.Clamp(cx, 600f, 47400f);
                cy = Math.Clamp(cy, 600f, 26400f);

                if (IsValidPos(cx, cy, safeEdgeMargin, minSpacingSq, checkLabelMargin))
                {
                    return ((int)MathF.Round(cx), (int)MathF.Round(cy));
                }
            }

            // Scale spacing down, drop the label margin and try again
            float minSpacingSqSmall = (minSpacing * 0.55f) * (minSpacing * 0.55f);
            const float relaxedEdge = 60f;
            for (int i = 1; i <= 700; i++)
            {
                float radius = 55f * MathF.Sqrt(i);
                float angle = i * 2.3999631f;
                float cx = cx0 + MathF.Cos(angle) * radius;
                float cy = cy0 + MathF.Sin(angle) * radius;
                cx = Math.Clamp(cx, 600f, 47400f);
                cy = Math.Clamp(cy, 600f, 26400f);

                if (IsValidPos(cx, cy, relaxedEdge, minSpacingSqSmall, false))
                {
                    return ((int)MathF.Round(cx), (int)MathF.Round(cy));
                }
            }

            // If both spirals fail, the start point is returned unchecked after clamping to an
            // 800-unit inset and truncating to int, so it may lie on water or a ridge.
            return ((int)Math.Clamp(cx0, 800f, 47200f), (int)Math.Clamp(cy0, 800f, 26200f));
        }

        public static List<MarchWaypointDto> FindMarchPath(float startX, float startY, float targetX, float targetY, out float totalDistance)
        {
            var (wps, len, _) = FindMarchPath(startX, startY, targetX, targetY);
            totalDistance = len;
            return wps;
        }

        /// <summary>
        /// Returns the waypoints, their length and the first bridge name used. It goes straight
        /// when nothing blocks the line. Otherwise it tries a bridge detour (if a river was crossed
        /// and the detour is clear), then grid A*, then the bridge detour without the clearance
        /// check, and as a last resort the straight line.
        /// </summary>
        public static (List<MarchWaypointDto> Waypoints, float Length, string? BridgeHint) FindMarchPath(float startX, float startY, float targetX, float targetY)
        {
            var basicWaypoints = new List<MarchWaypointDto>();

            bool crossesRiver = DoesSegmentCrossRiverWithoutBridge(startX, startY, targetX, targetY, out var crossedRiverIds);
            // Thanks to short-circuiting, the sampled lake and peak test runs only when no
            // unbridged river crossing was found.
            bool crossesImpassable = crossesRiver || DoesSegmentCrossLakeOrPeak(startX, startY, targetX, targetY);

            if (!crossesImpassable)
            {
                basicWaypoints.Add(new MarchWaypointDto(startX, startY, false, null));
                basicWaypoints.Add(new MarchWaypointDto(targetX, targetY, false, null));
                float dist = MathF.Sqrt((targetX - startX) * (targetX - startX) + (targetY - startY) * (targetY - startY));
                // Length has a floor of 1, so callers dividing by it never divide by zero, even
                // when start equals target.
                return (basicWaypoints, MathF.Max(1f, dist), null);
            }

            if (crossesRiver && crossedRiverIds.Count > 0)
            {
                var bridgeRoute = BuildBridgeRouteForCrossedRivers(startX, startY, targetX, targetY, crossedRiverIds, out var bName);
                // The detour is accepted only if none of its legs samples a lake or peak;
                // otherwise A* gets a chance first.
                if (bridgeRoute != null && bridgeRoute.Count >= 2 && !DoesPolylineCrossLakeOrPeak(bridgeRoute))
                {
                    return (bridgeRoute, ComputeWaypointLength(bridgeRoute), bName);
                }
            }

            var coarseRoute = RunCoarseGridAStar(startX, startY, targetX, targetY, out var coarseBridge);
            if (coarseRoute != null && coarseRoute.Count >= 2)
            {
                return (coarseRoute, ComputeWaypointLength(coarseRoute), coarseBridge);
            }

            if (crossedRiverIds.Count > 0)
            {
                var fallbackBridge = BuildBridgeRouteForCrossedRivers(startX, startY, targetX, targetY, crossedRiverIds, out var fbName);
                if (fallbackBridge != null && fallbackBridge.Count >= 2)
                {
                    return (fallbackBridge, ComputeWaypointLength(fallbackBridge), fbName);
                }
            }

            basicWaypoints.Add(new MarchWaypointDto(startX, startY, false, null));
            basicWaypoints.Add(new MarchWaypointDto(targetX, targetY, false, null));
            float fallbackDist = MathF.Sqrt((targetX - startX) * (targetX - startX) + (targetY - startY) * (targetY - startY));
            return (basicWaypoints, MathF.Max(1f, fallbackDist), null);
        }

        /// <summary>
        /// For each river, only the first segment the line intersects (in vertex order) is tested,
        /// then the loop moves to the next river. A river counts as crossed unless that
        /// intersection lies within a bridge radius (width-based, extra 120).
        /// </summary>
        private static bool DoesSegmentCrossRiverWithoutBridge(float x1, float y1, float x2, float y2, out List<int> crossedRiverIds)
        {
            crossedRiverIds = new List<int>();
            foreach (var river in NaturalRivers)
            {
                var pts = river.Vertices;
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var a = pts[i];
                    var b = pts[i + 1];
                    if (TrySegmentIntersection(x1, y1, x2, y2, a.X, a.Y, b.X, b.Y, out var ix, out var iy, out _))
                    {
                        if (!IsNearRiverCrossing(ix, iy, 120f, out _))
                        {
                            // Ids are collected in NaturalRivers order, which is the order
                            // BuildBridgeRouteForCrossedRivers visits bridges.
                            if (!crossedRiverIds.Contains(river.Id)) crossedRiverIds.Add(river.Id);
                        }
                        break;
                    }
                }
            }
            return crossedRiverIds.Count > 0;
        }

        /// <summary>
        /// Samples the segment roughly every 180 units, with at least 4 steps, and tests only
        /// interior points. A 1000-unit segment uses 5 steps and checks t = 0.2, 0.4, 0.6 and 0.8,
        /// so the endpoints themselves are never tested.
        /// </summary>
        private static bool DoesSegmentCrossLakeOrPeak(float x1, float y1, float x2, float y2)
        {
            const float step = 180f;
            float dx = x2 - x1;
            float dy = y2 - y1;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            int steps = Math.Max(4, (int)(dist / step));
            for (int s = 1; s < steps; s++)
            {
                float t = (float)s / steps;
                float px = x1 + dx * t;
                float py = y1 + dy * t;
                if (IsInLake(px, py, 20f, Lakes, out _)) return true;
                if (IsOnMountainPeak(px, py, 20f, MountainRanges)) return true;
            }
            return false;
        }

        private static bool DoesPolylineCrossLakeOrPeak(List<MarchWaypointDto> pts)
        {
            for (int i = 0; i < pts.Count - 1; i++)
            {
                if (DoesSegmentCrossLakeOrPeak(pts[i].X, pts[i].Y, pts[i + 1].X, pts[i + 1].Y)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds start → (approach, bridge, exit) per crossed river → target. Each bridge
        /// minimizes the distance from the current position to the bridge plus the distance from
        /// the bridge to the final target, and the next choice starts from the previous exit point.
        /// </summary>
        private static List<MarchWaypointDto>? BuildBridgeRouteForCrossedRivers(float startX, float startY, float targetX, float targetY, List<int> crossedRiverIds, out string? firstBridgeName)
        {
            firstBridgeName = null;
            var wps = new List<MarchWaypointDto> { new MarchWaypointDto(startX, startY, false, null) };
            float curX = startX;
            float curY = startY;

            foreach (int riverId in crossedRiverIds)
            {
                var riverBridges = RiverCrossings.Where(c => c.RiverId == riverId).ToList();
                // A tributary with no bridges of its own uses its parent river's bridges.
                if (riverBridges.Count == 0)
                {
                    var parentRiver = NaturalRivers.FirstOrDefault(r => r.Id == riverId);
                    if (parentRiver?.ParentRiverId.HasValue == true)
                    {
                        riverBridges = RiverCrossings.Where(c => c.RiverId == parentRiver.ParentRiverId.Value).ToList();
                    }
                }

                // A river with no usable bridge adds no waypoints, so the route can still pass
                // over it.
                if (riverBridges.Count == 0) continue;

                WorldRiverCrossingData? bestBridge = null;
                float bestDist = float.MaxValue;
                foreach (var br in riverBridges)
                {
                    float d1 = MathF.Sqrt((br.X - curX) * (br.X - curX) + (br.Y - curY) * (br.Y - curY));
                    float d2 = MathF.Sqrt((targetX - br.X) * (targetX - br.X) + (targetY - br.Y) * (targetY - br.Y));
                    float total = d1 + d2;
                    if (total < bestDist)
                    {
                        bestDist = total;
                        bestBridge = br;
                    }
                }

                if (bestBridge != null)
                {
                    if (firstBridgeName == null) firstBridgeName = bestBridge.Name;

                    // The perpendicular to the river direction points across the water; the sign
                    // of the dot product tells which bank the current position is on.
                    float bpx = -bestBridge.DirY;
                    float bpy = bestBridge.DirX;
                    // Approach and exit points sit at least 150 units from the bridge center, or
                    // 0.85 × width if larger: 170 for a 200-wide river.
                    float offset = MathF.Max(150f, bestBridge.RiverWidth * 0.85f);
                    float dot = (curX - bestBridge.X) * bpx + (curY - bestBridge.Y) * bpy;
                    float side = dot >= 0 ? 1f : -1f;

                    float enterX = bestBridge.X + bpx * side * offset;
                    float enterY = bestBridge.Y + bpy * side * offset;
                    float exitX = bestBridge.X - bpx * side * offset;
                    float exitY = bestBridge.Y - bpy * side * offset;

                    // All three bridge waypoints carry the bridge flag and name and are rounded to
                    // whole units, while start and target stay unrounded.
                    wps.Add(new MarchWaypointDto(MathF.Round(enterX), MathF.Round(enterY), true, bestBridge.Name));
                    wps.Add(new MarchWaypointDto(MathF.Round(bestBridge.X), MathF.Round(bestBridge.Y), true, bestBridge.Name));
                    wps.Add(new MarchWaypointDto(MathF.Round(exitX), MathF.Round(exitY), true, bestBridge.Name));

                    curX = exitX;
                    curY = exitY;
                }
            }

            wps.Add(new MarchWaypointDto(targetX, targetY, false, null));
            return wps;
        }

        /// <summary>
        /// A* over the 240×135 mask grid with 8-way moves, a binary heap and lazy deletion, capped
        /// at 16000 expanded cells. The cell path is then reduced to key points joined by straight
        /// legs that pass the river and peak checks, with bridge cells kept as key points.
        /// </summary>
        private static List<MarchWaypointDto>? RunCoarseGridAStar(float startX, float startY, float targetX, float targetY, out string? bridgeName)
        {
            bridgeName = null;

            int colStart = Math.Clamp((int)(startX / GridCellSize), 0, GridCols - 1);
            int rowStart = Math.Clamp((int)(startY / GridCellSize), 0, GridRows - 1);
            int colTarget = Math.Clamp((int)(targetX / GridCellSize), 0, GridCols - 1);
            int rowTarget = Math.Clamp((int)(targetY / GridCellSize), 0, GridRows - 1);

            int totalNodes = GridCols * GridRows;
            var gScore = new float[totalNodes];
            var cameFrom = new int[totalNodes];
            var closedSet = new bool[totalNodes];

            Array.Fill(gScore, float.MaxValue);
            Array.Fill(cameFrom, -1);

            // Cells are flattened as row × GridCols + col; decoding below uses % and / by
            // GridCols.
            int startNodeIdx = rowStart * GridCols + colStart;
            int targetNodeIdx = rowTarget * GridCols + colTarget;

            gScore[startNodeIdx] = 0f;
            var openHeap = new List<(int Node, float FScore)>(256);
            
            // Sift-up insert into a min-heap on FScore. A cell may be queued more than once with
            // different scores; stale entries are skipped when dequeued because the cell is
            // already closed.
            void Enqueue(int nodeIdx, float fVal)
            {
                openHeap.Add((nodeIdx, fVal));
                int idx = openHeap.Count - 1;
                while (idx > 0)
                {
                    int parentIdx = (idx - 1) >> 1;
                    if (openHeap[idx].FScore >= openHeap[parentIdx].FScore) break;
                    var temp = openHeap[idx];
                    openHeap[idx] = openHeap[parentIdx];
                    openHeap[parentIdx] = temp;
                    idx = parentIdx;
                }
            }

            // Removes the root, moves the last entry to the top and sifts it down toward the
            // smaller child. Callers only dequeue while the heap is non-empty.
            int Dequeue()
            {
                int bestNode = openHeap[0].Node;
                int lastIdx = openHeap.Count - 1;
                openHeap[0] = openHeap[lastIdx];
                openHeap.RemoveAt(lastIdx);

                int colCount = openHeap.Count;
                int idx = 0;
                while (true)
                {
                    int leftChild = (idx << 1) + 1;
                    if (leftChild >= colCount) break;
                    int rightChild = leftChild + 1;
                    int childIdx = (rightChild < colCount && openHeap[rightChild].FScore < openHeap[leftChild].FScore) ? rightChild : leftChild;
                    if (openHeap[idx].FScore <= openHeap[childIdx].FScore) break;

                    var temp = openHeap[idx];
                    openHeap[idx] = openHeap[childIdx];
                    openHeap[childIdx] = temp;
                    idx = childIdx;
                }
                return bestNode;
            }

            Enqueue(startNodeIdx, 0f);

            int[] dx = { -1, 1, 0, 0, -1, -1, 1, 1 };
            int[] dy = { 0, 0, -1, 1, -1, 1, -1, 1 };
            // Diagonal moves cost √2 ≈ 1.4142 in cell units, matching the Euclidean heuristic.
            float[] moveCost = { 1.0f, 1.0f, 1.0f, 1.0f, 1.4142f, 1.4142f, 1.4142f, 1.4142f };

            bool found = false;
            int iterations = 0;

            while (openHeap.Count > 0 && iterations < 16000)
            {
                int curIdx = Dequeue();
                // The target is checked when dequeued, before the closed test, so the first pop of
                // the target ends the search.
                if (curIdx == targetNodeIdx) { found = true; break; }
                // Duplicate heap entries for an already expanded cell are dropped here, and only
                // new expansions count toward the 16000 cap.
                if (closedSet[curIdx]) continue;
                closedSet[curIdx] = true;
                iterations++;

                int curC = curIdx % GridCols;
                int curR = curIdx / GridCols;

                for (int d = 0; d < 8; d++)
                {
                    int nextC = curC + dx[d];
                    int nextR = curR + dy[d];
                    if (nextC < 0 || nextC >= GridCols || nextR < 0 || nextR >= GridRows) continue;

                    int nextIdx = nextR * GridCols + nextC;
                    if (closedSet[nextIdx]) continue;

                    var mask = _terrainGrid[nextC, nextR];
                    // Start and target cells are exempt from blocking, so a route can begin or end
                    // in a river, sea or peak cell.
                    if (nextIdx != targetNodeIdx && nextIdx != startNodeIdx)
                    {
                        if (mask == TerrainCellMask.WaterRiver || mask == TerrainCellMask.WaterLake || mask == TerrainCellMask.WaterSea || mask == TerrainCellMask.MountainPeak)
                            continue;
                    }

                    // A diagonal step is refused only when both cells it would cut between are
                    // river or peak; the sides are already in bounds because the diagonal target
                    // passed the bounds check.
                    if (d >= 4)
                    {
                        var adjX = _terrainGrid[curC + dx[d], curR];
                        var adjY = _terrainGrid[curC, curR + dy[d]];
                        bool adjX_Blocked = adjX == TerrainCellMask.WaterRiver || adjX == TerrainCellMask.MountainPeak;
                        bool adjY_Blocked = adjY == TerrainCellMask.WaterRiver || adjY == TerrainCellMask.MountainPeak;
                        if (adjX_Blocked && adjY_Blocked) continue;
                    }

                    // Bridge cells cost 0.8, so among similar routes the search prefers to stay on
                    // bridges.
                    float stepCost = (mask == TerrainCellMask.BridgeOrFord) ? 0.8f : 1.0f;
                    float tentativeG = gScore[curIdx] + moveCost[d] * stepCost;
                    if (tentativeG < gScore[nextIdx])
                    {
                        gScore[nextIdx] = tentativeG;
                        cameFrom[nextIdx] = curIdx;
                        // Straight-line distance to the target in cell units.
                        float h = MathF.Sqrt((float)((colTarget - nextC) * (colTarget - nextC) + (rowTarget - nextR) * (rowTarget - nextR)));
                        Enqueue(nextIdx, tentativeG + h);
                    }
                }
            }

            if (!found) return null;

            var pathCells = new List<(int Col, int Row)>();
            int trace = targetNodeIdx;
            // Follows cameFrom back from the target; the start cell has −1 and ends the walk.
            while (trace != -1)
            {
                pathCells.Add((trace % GridCols, trace / GridCols));
                trace = cameFrom[trace];
            }
            pathCells.Reverse();

            var waypoints = new List<MarchWaypointDto>();
            waypoints.Add(new MarchWaypointDto(startX, startY, false, null));

            int keyIdx = 0;
            while (keyIdx < pathCells.Count - 1)
            {
                int bestJ = keyIdx + 1;
                // Scans back from the last cell to find the farthest cell reachable by one clear
                // straight leg. A bridge cell strictly between the key point and the candidate
                // rules that shortcut out, so bridges stay as key points. If nothing qualifies,
                // the next cell is used.
                for (int j = pathCells.Count - 1; j > keyIdx + 1; j--)
                {
                    bool hasBridgeInBetween = false;
                    for (int k = keyIdx + 1; k < j; k++)
                    {
                        if (_terrainGrid[pathCells[k].Col, pathCells[k].Row] == TerrainCellMask.BridgeOrFord) { hasBridgeInBetween = true; break; }
                    }
                    if (hasBridgeInBetween) continue;

                    float p1X = (pathCells[keyIdx].Col + 0.5f) * GridCellSize;
                    float p1Y = (pathCells[keyIdx].Row + 0.5f) * GridCellSize;
                    float p2X = (pathCells[j].Col + 0.5f) * GridCellSize;
                    float p2Y = (pathCells[j].Row + 0.5f) * GridCellSize;

                    // Shortcuts are tested between cell centers, the same points emitted as
                    // waypoints.
                    if (!DoesSegmentCrossRiverWithoutBridge(p1X, p1Y, p2X, p2Y, out _) &&
                        !DoesSegmentCrossLakeOrPeak(p1X, p1Y, p2X, p2Y))
                    {
                        bestJ = j;
                        break;
                    }
                }

                // Only intermediate key points are emitted; the target cell is replaced by the
                // exact target appended after the loop.
                if (bestJ < pathCells.Count - 1)
                {
                    float cellX = (pathCells[bestJ].Col + 0.5f) * GridCellSize;
                    float cellY = (pathCells[bestJ].Row + 0.5f) * GridCellSize;

                    // A key point within a bridge's radius (extra 260) snaps to the bridge center
                    // and is flagged; the first such name is reported as the route's bridge.
                    bool isBridge = IsNearRiverCrossing(cellX, cellY, 260f, out var br);
                    if (isBridge && br != null)
                    {
                        cellX = br.X;
                        cellY = br.Y;
                        if (bridgeName == null) bridgeName = br.Name;
                    }

                    waypoints.Add(new MarchWaypointDto(MathF.Round(cellX), MathF.Round(cellY), isBridge, br?.Name));
                }

                keyIdx = bestJ;
            }

            waypoints.Add(new MarchWaypointDto(targetX, targetY, false, null));
            return waypoints;
        }

        /// <summary>
        /// Sum of leg lengths with a floor of 1; null or a single point also gives 1.
        /// </summary>
        public static float ComputeWaypointLength(IReadOnlyList<MarchWaypointDto>? waypoints)
        {
            if (waypoints == null || waypoints.Count < 2) return 1f;
            float total = 0f;
            for (int i = 0; i < waypoints.Count - 1; i++)
            {
                float dx = waypoints[i + 1].X - waypoints[i].X;
                float dy = waypoints[i + 1].Y - waypoints[i].Y;
                total += MathF.Sqrt(dx * dx + dy * dy);
            }
            return MathF.Max(1f, total);
        }

        /// <summary>
        /// Walks legs until the accumulated length reaches progress × total, then interpolates
        /// within that leg. Progress at or below 0 or at or above 1 returns the first or last
        /// point. For (0,0), (300,0), (300,400), progress 0.5 is 350 units along, landing at (300,
        /// 50).
        /// </summary>
        public static (float X, float Y) InterpolateAlongWaypoints(IReadOnlyList<MarchWaypointDto>? waypoints, float progress01)
        {
            if (waypoints == null || waypoints.Count == 0) return (0f, 0f);
            if (waypoints.Count == 1 || progress01 <= 0f) return (waypoints[0].X, waypoints[0].Y);
            if (progress01 >= 1f)
            {
                var last = waypoints[waypoints.Count - 1];
                return (last.X, last.Y);
            }

            float totalLen = ComputeWaypointLength(waypoints);
            float targetDist = progress01 * totalLen;
            float accum = 0f;

            for (int i = 0; i < waypoints.Count - 1; i++)
            {
                var p1 = waypoints[i];
                var p2 = waypoints[i + 1];
                float segLen = MathF.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Y - p1.Y) * (p2.Y - p1.Y));
                // Legs shorter than 0.001 are skipped so localT is never divided by zero.
                if (accum + segLen >= targetDist && segLen > 1e-3f)
                {
                    float localT = (targetDist - accum) / segLen;
                    return (Lerp(p1.X, p2.X, localT), Lerp(p1.Y, p2.Y, localT));
                }
                accum += segLen;
            }
            var fin = waypoints[waypoints.Count - 1];
            return (fin.X, fin.Y);
        }

        // PROCEDURAL CAMP AND ZONE DENSITY CALCULATIONS

        public static int CalculateTerritoryCampTarget(TerritoryData territory, int playerCitiesInTerritory, int minPerTerritory)
        {
            // The citadel, the gates and ring-0 territories get no camps. Ring 2 has the largest
            // ring-wide target (34) and ring 4 the smallest (18).
            if (territory == null || territory.Id <= 5 || territory.Ring <= 0)
                return 0;

            // Ring-wide camp target by ring
            int baseRingTarget = territory.Ring switch
            {
                1 => 28,
                2 => 34,
                3 => 32,
                4 => 18,
                _ => 24,
            };
            return CalculateTerritoryCampTarget(territory, playerCitiesInTerritory,
                campsPerCityRatio: 3.0, ringMinTarget: baseRingTarget, minPerTerritory: minPerTerritory);
        }

        /// <summary>
        /// Computes a zone's monster camp count from its area share of the ring target,
        /// an area-scaled minimum and the player city count, capped by the zone's area.
        /// </summary>
        public static int CalculateTerritoryCampTarget(
            TerritoryData territory,
            int playerCitiesInTerritory,
            double campsPerCityRatio,
            int minPerTerritory,
            int ringMinTarget,
            int territoriesInRingCount)
            => CalculateTerritoryCampTarget(territory, playerCitiesInTerritory, campsPerCityRatio, ringMinTarget, minPerTerritory);

        /// <summary>
        /// Combines an area share of the ring target, an area-scaled minimum and city pressure,
        /// then clamps to an area-scaled cap. Example: ring 2 target 34 with area share 0.08,
        /// AreaNormalized 1.2, minimum 3, 2 cities and ratio 3. ringScaled is 2.72, minScaled 3.6,
        /// city term min(6, 3) = 3, target 6.6 → 7, cap max(7, 14) = 14, result 7.
        /// </summary>
        public static int CalculateTerritoryCampTarget(
            TerritoryData territory,
            int playerCitiesInTerritory,
            double campsPerCityRatio,
            int ringMinTarget,
            int minPerTerritory = 3)
        {
            if (territory == null || territory.Id <= 5 || territory.Ring <= 0)
                return 0;

            var ringTerritories = GetTerritoriesForRingOrZone(territory.Ring);
            // Each area is floored at 1 before summing, so a non-empty ring always has a positive
            // total.
            float ringArea = ringTerritories.Sum(t => MathF.Max(1f, t.AreaSqUnits));
            float areaShare = ringArea > 0f
                ? territory.AreaSqUnits / ringArea
                : 1f / Math.Max(1, ringTerritories.Count);

            // Driver 1: the zone's area share of the ring target.
            double ringScaled = ringMinTarget * areaShare;

            // Driver 2: minimum baseline, scaled by the zone's area. Floor at minPerTerritory.
            double minScaled = minPerTerritory * Math.Clamp(territory.AreaNormalized, 0.75f, 1.65f);

            // The larger of the area share and the area-scaled minimum; minScaled uses
            // AreaNormalized clamped to [0.75, 1.65].
            double baseline = Math.Max(ringScaled, minScaled);

            // Driver 3: city count pressure — each city in-zone is worth 0.5 camps × ratio,
            // capped by an area-scaled limit.
            double cityPressure = Math.Max(4.0, Math.Round(5.0 * Math.Clamp(territory.AreaNormalized, 0.8f, 1.5f)));
            // Each city adds half the ratio; the total is capped at max(4, round(5 × clamped
            // AreaNormalized)). Negative city counts and ratios count as zero.
            double cityDriven = Math.Min(cityPressure, Math.Max(0, playerCitiesInTerritory) * Math.Max(0.0, campsPerCityRatio * 0.5));

            double target = baseline + cityDriven;

            // Cap scales with area so larger zones can hold more camps.
            int hardCap = Math.Max(minPerTerritory + 4, (int)Math.Ceiling(
                11.0 * Math.Clamp(territory.AreaNormalized, 0.75f, 1.5f)));
            // The lower bound minPerTerritory holds even when the area terms are small.
            return Math.Clamp((int)Math.Ceiling(target), minPerTerritory, hardCap);
        }

        /// <summary>
        /// Resolves the territory by id and rounds the float distances to ints. An unknown id
        /// returns an empty list. It passes no seed, so the shared generator is used.
        /// </summary>
        public static List<(int X, int Y)> SampleCampPositionsInTerritory(
            int territoryId,
            int countNeeded,
            IReadOnlyList<(int X, int Y)> occupiedNodes,
            IReadOnlyList<(int X, int Y)> playerCities,
            float minDistFromCities = 320f,
            float minDistBetweenCamps = 340f)
        {
            var t = Territories.FirstOrDefault(terr => terr.Id == territoryId);
            if (t == null) return new List<(int, int)>();
            return SampleCampPositionsInTerritory(t, countNeeded, occupiedNodes, playerCities,
                (int)MathF.Round(minDistFromCities), (int)MathF.Round(minDistBetweenCamps), null);
        }

        /// <summary>Overload taking (territoryId, count, occupied, cities, rng, campSpacing, citySpacing, labelSpacing, edgeMargin).</summary>
        public static List<(int X, int Y)> SampleCampPositionsInTerritory(
            int territoryId,
            int countNeeded,
            IReadOnlyList<(int X, int Y)> occupiedNodes,
            IReadOnlyList<(int X, int Y)> playerCities,
            Random rng,
            float minCampSpacing = 340f,
            float minCitySpacing = 320f,
            float minLabelSpacing = 290f,
            float minEdgeMargin = 160f)
        {
            // Forwards the caller's Random along with the explicit edge and label spacings; an
            // unknown id returns an empty list.
            var t = Territories.FirstOrDefault(terr => terr.Id == territoryId);
            if (t == null) return new List<(int, int)>();
            return SampleCampPositionsInTerritoryCore(t, countNeeded, occupiedNodes, playerCities,
                (int)MathF.Round(minCitySpacing), (int)MathF.Round(minCampSpacing), null, rng, minEdgeMargin, minLabelSpacing);
        }

        /// <param name="deterministicSeed">When set, territory sampling stays stable for repeated requests.</param>
        public static List<(int X, int Y)> SampleCampPositionsInTerritory(
            TerritoryData territory,
            int countNeeded,
            IReadOnlyList<(int X, int Y)> occupiedNodes,
            IReadOnlyList<(int X, int Y)> playerCities,
            int minDistFromCities = 320,
            int minDistBetweenCamps = 340,
            int? deterministicSeed = null)
            => SampleCampPositionsInTerritoryCore(territory, countNeeded, occupiedNodes, playerCities,
                minDistFromCities, minDistBetweenCamps, deterministicSeed, null, 160f, 290f);

        /// <summary>
        /// Rejection-samples camp positions inside the territory, running up to three passes with
        /// shrinking camp spacing until countNeeded points are found or attempts run out. Each
        /// accepted point joins the occupied set, so later picks keep their spacing from it.
        /// </summary>
        private static List<(int X, int Y)> SampleCampPositionsInTerritoryCore(
            TerritoryData territory,
            int countNeeded,
            IReadOnlyList<(int X, int Y)> occupiedNodes,
            IReadOnlyList<(int X, int Y)> playerCities,
            int minDistFromCities,
            int minDistBetweenCamps,
            int? deterministicSeed,
            Random? callerRng,
            float edgeMargin,
            float labelMargin)
        {
            var results = new List<(int X, int Y)>(Math.Max(0, countNeeded));
            if (territory == null || countNeeded <= 0 || territory.Polygon.Length < 3)
                return results;

            // Priority is the caller's Random, then a new Random from the seed XOR id × 48611
            // (multiplication binds first), then the shared generator. Only the seeded form
            // repeats results for equal inputs.
            var rng = callerRng ?? (deterministicSeed.HasValue
                ? new Random(deterministicSeed.Value ^ territory.Id * 48611)
                : _rng);

            var allOccupied = new List<(int X, int Y)>(occupiedNodes.Count + countNeeded);
            allOccupied.AddRange(occupiedNodes);

            float cityMinSq = (float)minDistFromCities * minDistFromCities;

            // Step down spacing requirements if dense ring
            float[] campSpacingAttempts = { minDistBetweenCamps, Math.Max(220f, minDistBetweenCamps * 0.78f), 175f };
            foreach (float pass in campSpacingAttempts)
            {
                if (results.Count >= countNeeded) break;
                float iterationMargin = pass;
                float iterationMarginSq = iterationMargin * iterationMargin;

                // Rejection sampling in the bounding box inset by the edge margin. At least 140
                // tries per pass, or 45 per camp still needed.
                int maxAttempts = Math.Max(140, (countNeeded - results.Count) * 45);
                for (int attempt = 0; attempt < maxAttempts && results.Count < countNeeded; attempt++)
                {
                    // Uniform point in the bounding box inset by the edge margin; points outside
                    // the polygon are rejected next.
                    float cx = Lerp(territory.MinX + edgeMargin, territory.MaxX - edgeMargin, (float)rng.NextDouble());
                    float cy = Lerp(territory.MinY + edgeMargin, territory.MaxY - edgeMargin, (float)rng.NextDouble());

                    if (!IsPointInPolygon(cx, cy, territory.Polygon)) continue;
                    var terrAt = GetTerritoryAt(cx, cy);
                    // The point must also resolve to this territory, so samples in areas another
                    // polygon wins are refused.
                    if (terrAt == null || terrAt.Id != territory.Id) continue;

                    // Edge inset
                    if (DistanceToPolygonEdge(cx, cy, territory.Polygon) < edgeMargin) continue;

                    // Own territory pin clearance
                    float lcx = cx - territory.CenterX;
                    float lcy = cy - territory.CenterY;
                    // Keeps camps off the territory's own pin (290 by default), in addition to the
                    // 250-unit check against all labels below.
                    if (lcx * lcx + lcy * lcy < labelMargin * labelMargin) continue;

                    // Label pin clearance
                    if (IsTooCloseToLabel(cx, cy, 250f)) continue;

                    // Water and peaks
                    if (IsPlacementBlocked(cx, cy, out _, 65f, false)) continue;

                    // Distances to cities and camps are measured from the rounded point that will
                    // be returned.
                    int icx = (int)MathF.Round(cx);
                    int icy = (int)MathF.Round(cy);

                    // Distance from cities
                    bool tooCloseToCity = false;
                    for (int ci = 0; ci < playerCities.Count; ci++)
                    {
                        float dcx = playerCities[ci].X - icx;
                        float dcy = playerCities[ci].Y - icy;
                        if (dcx * dcx + dcy * dcy < cityMinSq)
                        {
                            tooCloseToCity = true;
                            break;
                        }
                    }
                    if (tooCloseToCity) continue;

                    // Spacing from other camps
                    bool tooCloseToOther = false;
                    for (int oi = 0; oi < allOccupied.Count; oi++)
                    {
                        float dx = allOccupied[oi].X - icx;
                        float dy = allOccupied[oi].Y - icy;
                        if (dx * dx + dy * dy < iterationMarginSq)
                        {
                            tooCloseToOther = true;
                            break;
                        }
                    }
                    if (tooCloseToOther) continue;

                    results.Add((icx, icy));
                    allOccupied.Add((icx, icy));
                }
            }

            return results;
        }

        /// <summary>
        /// Samples camps in an annulus around a point, limited to the territory under the origin
        /// (or the one given). The Dark Realm and ring-0 territories give no camps. With no seed,
        /// each call draws a fresh random sequence.
        /// </summary>
        public static List<(int X, int Y)> SampleCampPositionsNearPoint(
            int originX,
            int originY,
            int radius,
            int countNeeded,
            IReadOnlyList<(int X, int Y)> occupiedNodes,
            IReadOnlyList<(int X, int Y)> playerCities,
            TerritoryData? requiredTerritory = null,
            int minDistFromCities = 200,
            int minDistBetweenCamps = 280,
            int? deterministicSeed = null)
        {
            var results = new List<(int X, int Y)>(Math.Max(0, countNeeded));
            if (countNeeded <= 0 || radius <= 0) return results;

            var biomeTerr = requiredTerritory ?? GetTerritoryAt(originX, originY);
            if (biomeTerr == null || biomeTerr.Polygon.Length < 3 || biomeTerr.IsDarkRealm) return results;
            if (biomeTerr.Ring <= 0) return results;

            var rng = deterministicSeed.HasValue ? new Random(deterministicSeed.Value) : new Random(Guid.NewGuid().GetHashCode());

            var allOccupied = new List<(int X, int Y)>(occupiedNodes.Count + countNeeded);
            allOccupied.AddRange(occupiedNodes);

            // The inner radius is at least one grid cell (200); the outer radius is at least 50
            // beyond it. For minDistFromCities 200 and radius 600, the ring spans 200–600.
            float distMin = MathF.Max(GridCellSize, (float)minDistFromCities);
            float distMax = MathF.Max(distMin + 50f, (float)radius);
            float dmin2 = distMin * distMin;
            float dmax2 = distMax * distMax;
            // City clearance reuses the inner radius rather than a separate value.
            float cityMinSq = dmin2;

            float[] spacingAttempts = { minDistBetweenCamps, MathF.Max(215f, minDistBetweenCamps * 0.78f), 175f };
            foreach (float pass in spacingAttempts)
            {
                if (results.Count >= countNeeded) break;
                float campsMinSq = pass * pass;
                int maxAttempts = Math.Max(160, (countNeeded - results.Count) * 55);

                for (int attempt = 0; attempt < maxAttempts && results.Count < countNeeded; attempt++)
                {
                    float idx = (float)rng.NextDouble();
                    // Taking the square root of a uniform value between r² bounds spreads samples
                    // evenly over the annulus area instead of crowding the inner edge.
                    float dist = MathF.Sqrt(idx * (dmax2 - dmin2) + dmin2);
                    float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                    float cx = originX + MathF.Cos(angle) * dist;
                    float cy = originY + MathF.Sin(angle) * dist;

                    // Rejects points within 100 units of the map edge before the costlier polygon
                    // and terrain tests.
                    if (cx < 100f || cx > 47900f || cy < 100f || cy > 26900f) continue;

                    if (!IsPointInPolygon(cx, cy, biomeTerr.Polygon)) continue;
                    var terrAt = GetTerritoryAt(cx, cy);
                    if (terrAt == null || terrAt.Id != biomeTerr.Id) continue;

                    // Keep handoff spawns compact inside the same territory and never slide sideways
                    // into a neighboring biome when a sampled ring point lands on the seam.

                    if (IsPlacementBlocked(cx, cy, out _, 65f, false)) continue;

                    int icx = (int)MathF.Round(cx);
                    int icy = (int)MathF.Round(cy);

                    // Keep the rounded point inside the ring around the origin
                    float deltaOriginX = icx - originX;
                    float deltaOriginY = icy - originY;
                    float distSqFromOrigin = deltaOriginX * deltaOriginX + deltaOriginY * deltaOriginY;
                    // Rounding can push a point just outside the annulus, so the ring test is
                    // repeated on the integer position.
                    if (distSqFromOrigin < dmin2 || distSqFromOrigin > dmax2) continue;

                    // Distance from cities
                    bool tooCloseToCity = false;
                    for (int pc = 0; pc < playerCities.Count; pc++)
                    {
                        float dcx = playerCities[pc].X - icx;
                        float dcy = playerCities[pc].Y - icy;
                        if (dcx * dcx + dcy * dcy < cityMinSq)
                        {
                            tooCloseToCity = true;
                            break;
                        }
                    }
                    if (tooCloseToCity) continue;

                    bool tooCloseToOther = false;
                    for (int oi = 0; oi < allOccupied.Count; oi++)
                    {
                        float dx = allOccupied[oi].X - icx;
                        float dy = allOccupied[oi].Y - icy;
                        if (dx * dx + dy * dy < campsMinSq)
                        {
                            tooCloseToOther = true;
                            break;
                        }
                    }
                    if (tooCloseToOther) continue;

                    results.Add((icx, icy));
                    allOccupied.Add((icx, icy));
                }
            }

            return results;
        }



        // COORDINATE PRIMITIVES & MATH

        private static void PushAwayFromTerritoryCenters(ref float x, ref float y, float minDist)
        {
            // Each point within minDist of a center is projected onto that circle. Centers are
            // handled once in list order, and the result is not re-tested against centers already
            // passed.
            float minDistSq = minDist * minDist;
            for (int i = 0; i < Territories.Count; i++)
            {
                var t = Territories[i];
                float dx = x - t.CenterX;
                float dy = y - t.CenterY;
                float distSq = dx * dx + dy * dy;
                if (distSq < minDistSq)
                {
                    float dist = MathF.Sqrt(distSq);
                    // A point almost on a center is pushed along +x, since it has no direction of
                    // its own.
                    if (dist < 1f) { dx = 1f; dy = 0f; dist = 1f; }
                    x = t.CenterX + dx / dist * minDist;
                    y = t.CenterY + dy / dist * minDist;
                }
            }
        }

        /// <summary>
        /// Uniform Catmull-Rom between p1 and p2: t = 0 returns p1 and t = 1 returns p2, with p0
        /// and p3 shaping the tangents.
        /// </summary>
        private static (float X, float Y) CatmullRom((float X, float Y) p0, (float X, float Y) p1, (float X, float Y) p2, (float X, float Y) p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            float x = 0.5f * ((2f * p1.X) + (-p0.X + p2.X) * t + (2f * p0.X - 5f * p1.X + 4f * p2.X - p3.X) * t2 + (-p0.X + 3f * p1.X - 3f * p2.X + p3.X) * t3);
            float y = 0.5f * ((2f * p1.Y) + (-p0.Y + p2.Y) * t + (2f * p0.Y - 5f * p1.Y + 4f * p2.Y - p3.Y) * t2 + (-p0.Y + 3f * p1.Y - 3f * p2.Y + p3.Y) * t3);
            return (x, y);
        }

        /// <summary>
        /// The derivative of CatmullRom with respect to t; only its direction is used, for river
        /// normals.
        /// </summary>
        private static (float X, float Y) CatmullRomTangent((float X, float Y) p0, (float X, float Y) p1, (float X, float Y) p2, (float X, float Y) p3, float t)
        {
            float t2 = t * t;
            float dx = 0.5f * (-p0.X + p2.X + 2f * (2f * p0.X - 5f * p1.X + 4f * p2.X - p3.X) * t + 3f * (-p0.X + 3f * p1.X - 3f * p2.X + p3.X) * t2);
            float dy = 0.5f * (-p0.Y + p2.Y + 2f * (2f * p0.Y - 5f * p1.Y + 4f * p2.Y - p3.Y) * t + 3f * (-p0.Y + 3f * p1.Y - 3f * p2.Y + p3.Y) * t2);
            return (dx, dy);
        }

        /// <summary>
        /// Each pass replaces every segment with its 1/4 and 3/4 points and keeps the two end
        /// points; lists with fewer than 3 points come back unchanged.
        /// </summary>
        private static List<(float X, float Y)> SmoothPolylineChaikin(List<(float X, float Y)> pts, int iterations)
        {
            var result = pts;
            for (int i = 0; i < iterations; i++)
            {
                if (result.Count < 3) break;
                var q = new List<(float X, float Y)>(result.Count * 2) { result[0] };
                for (int j = 0; j < result.Count - 1; j++)
                {
                    var p1 = result[j];
                    var p2 = result[j + 1];
                    q.Add((p1.X * 0.75f + p2.X * 0.25f, p1.Y * 0.75f + p2.Y * 0.25f));
                    q.Add((p1.X * 0.25f + p2.X * 0.75f, p1.Y * 0.25f + p2.Y * 0.75f));
                }
                q.Add(result[result.Count - 1]);
                result = q;
            }
            return result;
        }

        /// <summary>
        /// t is the clamped projection fraction along a→b, and the result is the distance to that
        /// closest point. For p = (5,5), a = (0,0), b = (10,0) it gives t = 0.5 and distance 5.
        /// </summary>
        public static float DistanceToSegmentWithT(float px, float py, float ax, float ay, float bx, float by, out float t)
        {
            float dx = bx - ax;
            float dy = by - ay;
            float lenSq = dx * dx + dy * dy;
            // A zero-length segment returns the distance to a with t = 0.
            if (lenSq < 0.0001f)
            {
                t = 0f;
                return MathF.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
            }
            t = Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lenSq, 0f, 1f);
            float closestX = ax + t * dx;
            float closestY = ay + t * dy;
            return MathF.Sqrt((px - closestX) * (px - closestX) + (py - closestY) * (py - closestY));
        }

        public static float DistanceToPolygonEdge(float px, float py, (float X, float Y)[] polygon)
        {
            // Null or fewer than 2 vertices returns 0, which callers comparing against a margin
            // treat as touching an edge.
            if (polygon == null || polygon.Length < 2) return 0f;
            float minDist = float.MaxValue;
            for (int i = 0; i < polygon.Length; i++)
            {
                var p0 = polygon[i];
                // The wrap-around index includes the closing edge from the last vertex back to the
                // first.
                var p1 = polygon[(i + 1) % polygon.Length];
                float d = DistanceToSegmentWithT(px, py, p0.X, p0.Y, p1.X, p1.Y, out _);
                if (d < minDist) minDist = d;
            }
            return minDist;
        }

        /// <summary>
        /// Intersects p0→p1 with p2→p3. t is the fraction along the first segment, s along the
        /// second; the point is computed on the first and s is returned as tSeg2. For (0,0)–(10,0)
        /// and (5,−5)–(5,5), both fractions are 0.5 and the hit is (5,0).
        /// </summary>
        public static bool TrySegmentIntersection(float p0x, float p0y, float p1x, float p1y, float p2x, float p2y, float p3x, float p3y, out float ix, out float iy, out float tSeg2)
        {
            ix = 0f; iy = 0f; tSeg2 = 0f;
            float dx1 = p1x - p0x;
            float dy1 = p1y - p0y;
            float dx2 = p3x - p2x;
            float dy2 = p3y - p2y;

            float det = -dx2 * dy1 + dx1 * dy2;
            // Parallel and collinear segments (|det| < 0.0001) report no intersection, even when
            // they overlap.
            if (MathF.Abs(det) < 0.0001f) return false;

            float s = (-dy1 * (p0x - p2x) + dx1 * (p0y - p2y)) / det;
            float t = (dx2 * (p0y - p2y) - dy2 * (p0x - p2x)) / det;

            if (s >= 0f && s <= 1f && t >= 0f && t <= 1f)
            {
                ix = p0x + t * dx1;
                iy = p0y + t * dy1;
                tSeg2 = s;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Subdivides each raw edge and displaces the new points sideways with endpoint-seeded
        /// sines under a zero-at-ends envelope, then smooths corners. Map-boundary edges and edges
        /// under 150 units stay straight.
        /// </summary>
        private static List<(float X, float Y)> GenerateNaturalBorders(List<(float X, float Y)> rawPoly, BiomeType biome)
        {
            if (rawPoly.Count < 3) return rawPoly;

            var jaggedBorders = new List<(float X, float Y)>();
            int nodes = rawPoly.Count;

            for (int i = 0; i < nodes; i++)
            {
                var curr = rawPoly[i];
                var next = rawPoly[(i + 1) % nodes];

                jaggedBorders.Add(curr);

                // Naturally retain the global world boundary clips
                bool isEdge = (curr.X <= 2f && next.X <= 2f) ||
                              (curr.X >= 47998f && next.X >= 47998f) ||
                              (curr.Y <= 2f && next.Y <= 2f) ||
                              (curr.Y >= 26998f && next.Y >= 26998f);

                if (isEdge)
                {
                    continue;
                }

                // Establish stable segment direction to prevent duplicate reverse calculations
                bool isCurrFirst = curr.X > next.X || (MathF.Abs(curr.X - next.X) < 0.5f && curr.Y > next.Y);
                var p1 = isCurrFirst ? next : curr;
                var p2 = isCurrFirst ? curr : next;

                float dx = p2.X - p1.X;
                float dy = p2.Y - p1.Y;
                float segmentLen = MathF.Sqrt(dx * dx + dy * dy);
                if (segmentLen < 150f)
                {
                    continue;
                }

                // Sine-based zigzag subdivision seeded by the segment endpoints
                int subSegments = Math.Clamp((int)(segmentLen / 140f), 6, 20);

                // The hash uses endpoints rounded to 20-unit steps (× 0.05), so the tiny float
                // differences between the two cells' copies of an edge still yield the same
                // phases.
                int hashCode = unchecked(((int)MathF.Round(p1.X * 0.05f) * 73856093) ^ ((int)MathF.Round(p1.Y * 0.05f) * 19349663) ^
                               ((int)MathF.Round(p2.X * 0.05f) * 83492791) ^ ((int)MathF.Round(p2.Y * 0.05f) * (int)2654435761u));
                float phaseOffset1 = ((hashCode & 0xFF) / 255f) * MathF.PI * 2f;
                float phaseOffset2 = (((hashCode >> 8) & 0xFF) / 255f) * MathF.PI * 2f;

                float nx = -dy / segmentLen;
                float ny = dx / segmentLen;
                // The peak displacement is 15% of the edge length, capped at 320: a 2000-unit edge
                // swings up to 300 units.
                float amplitude = MathF.Min(segmentLen * 0.15f, 320f);

                var addedPoints = new List<(float X, float Y)>();
                for (int s = 1; s < subSegments; s++)
                {
                    float progress = (float)s / subSegments;

                    // ── Sin-envelope: amplitude rises from 0 at the vertex, peaks at midpoint,
                    //    returns to 0 at the other vertex.  This guarantees shared Voronoi
                    //    vertices are NEVER displaced, so no gaps or overlaps appear.
                    float envelope = MathF.Sin(progress * MathF.PI);

                    // Base noise × envelope = bounded displacement at midpoint
                    float noise = MathF.Sin(progress * MathF.PI * 2f + phaseOffset1) * 0.65f
                                + MathF.Sin(progress * MathF.PI * 5f + phaseOffset2) * 0.35f;
                    float displacement = noise * amplitude * envelope;

                    float baseX = p1.X + dx * progress;
                    float baseY = p1.Y + dy * progress;

                    float cx = Math.Clamp(baseX + nx * displacement, 0f, MapWidth);
                    float cy = Math.Clamp(baseY + ny * displacement, 0f, MapHeight);
                    addedPoints.Add((cx, cy));
                }

                // Points were generated from p1 to p2; reversing them restores this polygon's own
                // winding when the edge was flipped.
                if (isCurrFirst)
                {
                    addedPoints.Reverse();
                }
                jaggedBorders.AddRange(addedPoints);
            }

            // Corner smoothing runs on the jagged ring before the centroid and area are taken from
            // it.
            return SmoothPolygonCorners(jaggedBorders);
        }

        /// <summary>
        /// One Chaikin pass on a closed ring. A vertex sitting on a map corner is kept as is, and a
        /// vertex just before a corner adds only its 1/4 point, so map corners stay sharp.
        /// </summary>
        private static List<(float X, float Y)> SmoothPolygonCorners(List<(float X, float Y)> poly)
        {
            if (poly.Count < 4) return poly;

            var result = new List<(float X, float Y)>(poly.Count * 2);
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var pCurr = poly[i];
                var pNext = poly[(i + 1) % n];

                bool currIsEdge = (pCurr.X <= 2f || pCurr.X >= 47998f) && (pCurr.Y <= 2f || pCurr.Y >= 26998f);
                bool nextIsEdge = (pNext.X <= 2f || pNext.X >= 47998f) && (pNext.Y <= 2f || pNext.Y >= 26998f);

                if (currIsEdge)
                {
                    result.Add(pCurr);
                }
                else
                {
                    // Chaikin smoothing point sub-division
                    float x1 = pCurr.X * 0.75f + pNext.X * 0.25f;
                    float y1 = pCurr.Y * 0.75f + pNext.Y * 0.25f;
                    float x2 = pCurr.X * 0.25f + pNext.X * 0.75f;
                    float y2 = pCurr.Y * 0.25f + pNext.Y * 0.75f;

                    result.Add((x1, y1));
                    if (!nextIsEdge)
                    {
                        result.Add((x2, y2));
                    }
                }
            }
            return result;
        }

        private static (float X, float Y) ComputePolygonCentroid(List<(float X, float Y)> poly)
        {
            // Empty input returns the map center; one or two points return the first point.
            if (poly.Count == 0) return (MapCenterX, MapCenterY);
            if (poly.Count < 3) return (poly[0].X, poly[0].Y);

            float area = 0f;
            float cx = 0f;
            float cy = 0f;

            for (int i = 0; i < poly.Count; i++)
            {
                var p0 = poly[i];
                var p1 = poly[(i + 1) % poly.Count];
                // Shoelace terms: area accumulates twice the signed area, and cx, cy accumulate
                // the first moments.
                float cross = p0.X * p1.Y - p1.X * p0.Y;
                area += cross;
                cx += (p0.X + p1.X) * cross;
                cy += (p0.Y + p1.Y) * cross;
            }

            // A near-zero area falls back to the vertex average, avoiding division by zero.
            if (MathF.Abs(area) < 0.00001f)
            {
                return (poly.Average(p => p.X), poly.Average(p => p.Y));
            }

            area *= 0.5f;
            cx /= (6f * area);
            cy /= (6f * area);

            // The centroid is clamped to an 800-unit inset, keeping pins and labels away from the
            // sea border.
            return (Math.Clamp(cx, 800f, 47200f), Math.Clamp(cy, 800f, 26200f));
        }

        /// <summary>
        /// Absolute shoelace area, so it does not depend on winding; fewer than 3 points give 0.
        /// </summary>
        private static float ComputePolygonArea(List<(float X, float Y)> poly)
        {
            if (poly.Count < 3) return 0f;
            float area = 0f;
            for (int i = 0; i < poly.Count; i++)
            {
                var p0 = poly[i];
                var p1 = poly[(i + 1) % poly.Count];
                area += (p0.X * p1.Y - p1.X * p0.Y);
            }
            return MathF.Abs(area) * 0.5f;
        }

        // ---- Voronoi helpers ----

        private static List<(float X, float Y)> GenerateVoronoiCell(float cx, float cy, float weight, List<(float X, float Y, float W)> allSeeds)
        {
            // Starts from a box extending 10000 units past every map side and cuts it down with
            // one half-plane per other seed.
            var polygon = new List<(float X, float Y)>
            {
                (-10000f, -10000f), (58000f, -10000f), (58000f, 37000f), (-10000f, 37000f)
            };

            foreach (var other in allSeeds)
            {
                // The cell's own seed, and any seed at the same position, is skipped.
                if (MathF.Abs(other.X - cx) < 1f && MathF.Abs(other.Y - cy) < 1f) continue;

                float dx = other.X - cx;
                float dy = other.Y - cy;
                float dist = MathF.Sqrt(dx * dx + dy * dy);
                if (dist < 1f) continue;

                float nx = dx / dist;
                float ny = dy / dist;

                // Weighted bisector: t = 0.5 + clamped weight difference × 0.03
                float heuristicFactor = Math.Clamp((weight - other.W) * 0.03f, -0.025f, 0.025f);
                float t = 0.5f + heuristicFactor;

                float mx = cx + dx * t;
                float my = cy + dy * t;

                // The normal points at the other seed, and the clip keeps the side facing away
                // from it. Once fewer than 3 vertices remain, further cuts are skipped.
                polygon = ClipPolygonWithHalfPlane(polygon, mx, my, nx, ny);
                if (polygon.Count < 3) break;
            }

            return polygon;
        }

        /// <summary>
        /// Sutherland–Hodgman clip against the line through (mx, my) with normal (nx, ny). It keeps
        /// points with (p − m)·n ≤ 0 and inserts the crossing point wherever an edge changes side.
        /// </summary>
        private static List<(float X, float Y)> ClipPolygonWithHalfPlane(List<(float X, float Y)> poly, float mx, float my, float nx, float ny)
        {
            var output = new List<(float X, float Y)>();
            if (poly.Count == 0) return output;

            for (int i = 0; i < poly.Count; i++)
            {
                var current = poly[i];
                var prev = poly[(i + poly.Count - 1) % poly.Count];

                float currentSide = (current.X - mx) * nx + (current.Y - my) * ny;
                float prevSide = (prev.X - mx) * nx + (prev.Y - my) * ny;

                bool currentInside = currentSide <= 0f;
                bool prevInside = prevSide <= 0f;

                if (currentInside)
                {
                    if (!prevInside)
                    {
                        // The sides have opposite signs here, so the denominator is non-zero and t
                        // falls within [0, 1].
                        float t = prevSide / (prevSide - currentSide);
                        output.Add((prev.X + t * (current.X - prev.X), prev.Y + t * (current.Y - prev.Y)));
                    }
                    output.Add(current);
                }
                else if (prevInside)
                {
                    float t = prevSide / (prevSide - currentSide);
                    output.Add((prev.X + t * (current.X - prev.X), prev.Y + t * (current.Y - prev.Y)));
                }
            }
            return output;
        }

        /// <summary>
        /// Clips against the four map sides, then clamps every vertex, so float error in the
        /// intersections cannot leave points a hair outside the map.
        /// </summary>
        private static List<(float X, float Y)> ClipPolygonToBoundingBox(List<(float X, float Y)> poly, float minX, float minY, float maxX, float maxY)
        {
            poly = ClipPolygonWithHalfPlane(poly, minX, 0f, -1f, 0f);
            poly = ClipPolygonWithHalfPlane(poly, maxX, 0f, 1f, 0f);
            poly = ClipPolygonWithHalfPlane(poly, 0f, minY, 0f, -1f);
            poly = ClipPolygonWithHalfPlane(poly, 0f, maxY, 0f, 1f);

            var result = new List<(float X, float Y)>(poly.Count);
            foreach (var pt in poly)
            {
                result.Add((Math.Clamp(pt.X, minX, maxX), Math.Clamp(pt.Y, minY, maxY)));
            }
            return result;
        }

        /// <summary>
        /// Even-odd ray cast toward +x. Points exactly on an edge may land on either side, and
        /// fewer than 3 vertices always gives false.
        /// </summary>
        public static bool IsPointInPolygon(float px, float py, (float X, float Y)[] polygon)
        {
            if (polygon == null || polygon.Length < 3) return false;
            bool inside = false;
            int count = polygon.Length;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                if ((polygon[i].Y > py) != (polygon[j].Y > py) &&
                    px < (polygon[j].X - polygon[i].X) * (py - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// The Dark Realm polygon wins first. Then the first territory in list order whose box and
        /// polygon contain the point wins. Points in no polygon, such as gaps or off-map
        /// coordinates, get the territory with the nearest center, so null means only that
        /// Territories is empty.
        /// </summary>
        public static TerritoryData? GetTerritoryAt(float x, float y)
        {
            if (DarkRealmTerritory != null && IsPointInPolygon(x, y, DarkRealmTerritory.Polygon))
            {
                return DarkRealmTerritory;
            }

            for (int i = 0; i < Territories.Count; i++)
            {
                var terr = Territories[i];
                if (x < terr.MinX || x > terr.MaxX || y < terr.MinY || y > terr.MaxY) continue;
                if (IsPointInPolygon(x, y, terr.Polygon)) return terr;
            }

            // Fallback: nearest territory center
            float minDistSq = float.MaxValue;
            TerritoryData? nearest = Territories.Count > 0 ? Territories[0] : null;
            foreach (var t in Territories)
            {
                float dx = x - t.CenterX;
                float dy = y - t.CenterY;
                float dSq = dx * dx + dy * dy;
                if (dSq < minDistSq)
                {
                    minDistSq = dSq;
                    nearest = t;
                }
            }
            return nearest;
        }

        /// <summary>
        /// ZoneLevel holds the territory's MaxLevel; 1 is returned only when no territory exists.
        /// </summary>
        public static int GetZoneLevel(float x, float y)
        {
            var terr = GetTerritoryAt(x, y);
            return terr?.ZoneLevel ?? 1;
        }

        /// <summary>
        /// Bands by threshold from the top: 45 gives "Sacred Inner Realm (Lv. 45)", and anything
        /// under 11, including 0 and negatives, gives Coastal Meadows.
        /// </summary>
        public static string GetZoneName(int zoneLevel)
        {
            return zoneLevel switch
            {
                >= 55 => $"The Dark Citadel (Lv. 55)",
                >= 51 => $"Forbidden Gatehouses (Lv. {zoneLevel})",
                >= 41 => $"Sacred Inner Realm (Lv. {zoneLevel})",
                >= 31 => $"Highland Approaches (Lv. {zoneLevel})",
                >= 21 => $"Midland Provinces (Lv. {zoneLevel})",
                >= 11 => $"Outer Borderlands (Lv. {zoneLevel})",
                _ => $"Coastal Meadows (Lv. {zoneLevel})"
            };
        }

        /// <summary>
        /// Biome by level band, used when no territory is known; 33 gives AmberSteppes and anything
        /// under 5 gives Plains.
        /// </summary>
        public static BiomeType GetBiomeForZone(int zoneLevel)
        {
            return zoneLevel switch
            {
                >= 55 => BiomeType.NetherBorderlands,
                >= 51 => BiomeType.ObsidianCrags,
                >= 45 => BiomeType.ScorchedCaldera,
                >= 40 => BiomeType.AncientSylvan,
                >= 35 => BiomeType.DragonHighlands,
                >= 30 => BiomeType.AmberSteppes,
                >= 25 => BiomeType.IronRidge,
                >= 20 => BiomeType.SilverRiverlands,
                >= 15 => BiomeType.GraniteBadlands,
                >= 10 => BiomeType.FrostpeakSummit,
                >= 5 => BiomeType.EmeraldMeadows,
                _ => BiomeType.Plains
            };
        }

        public static (float X, float Y) GetRandomCoordInZone(int zoneLevel)
        {
            // A territory matches if its ZoneLevel equals the level or its level range contains
            // it. With no match, every territory is eligible, including the citadel and the gates.
            var eligible = Territories.Where(t => t.ZoneLevel == zoneLevel || (zoneLevel >= t.MinLevel && zoneLevel <= t.MaxLevel)).ToList();
            if (eligible.Count == 0)
            {
                eligible = Territories;
            }
            var terr = eligible[_rng.Next(eligible.Count)];
            return GetRandomCoordInTerritory(terr);
        }

        /// <summary>
        /// Tries 90 random box points, each of which must lie inside the polygon, at least 160
        /// units from its edge, and pass IsPlacementBlocked with label clearance. Otherwise it
        /// falls back to a constrained spiral search. A degenerate territory returns the map
        /// center.
        /// </summary>
        public static (float X, float Y) GetRandomCoordInTerritory(TerritoryData territory)
        {
            if (territory == null || territory.Polygon.Length < 3)
            {
                return (MapCenterX, MapCenterY);
            }

            float margin = 160f;
            for (int attempt = 0; attempt < 90; attempt++)
            {
                float cx = Lerp(territory.MinX + margin, territory.MaxX - margin, (float)_rng.NextDouble());
                float cy = Lerp(territory.MinY + margin, territory.MaxY - margin, (float)_rng.NextDouble());

                if (!IsPointInPolygon(cx, cy, territory.Polygon)) continue;
                if (DistanceToPolygonEdge(cx, cy, territory.Polygon) < margin) continue;
                if (IsPlacementBlocked(cx, cy, out _, 65f, true)) continue;

                return (MathF.Round(cx), MathF.Round(cy));
            }

            // The fallback spiral starts 360 east and 220 south of the center, away from the
            // territory's own pin.
            var snapped = FindNearestValidPlacement(territory.CenterX + 360f, territory.CenterY + 220f, null, 140f, 60f, true, territory);
            return (snapped.X, snapped.Y);
        }

        public static WorldNodeDto CreateRandomMonsterNodeForTerritory(TerritoryData territory)
        {
            // Random.Next excludes its upper bound, hence MaxLevel + 1, so both ends of the level
            // range can occur.
            int level = _rng.Next(territory.MinLevel, territory.MaxLevel + 1);
            return CreateRandomMonsterNode(level, territory);
        }

        public static WorldNodeDto CreateRandomResourceNodeForTerritory(TerritoryData territory)
        {
            int level = _rng.Next(territory.MinLevel, territory.MaxLevel + 1);
            return CreateRandomResourceNode(level, territory);
        }

        /// <summary>
        /// Picks a position from the territory or the zone, a tier name, a random element and troop
        /// type, and stats that grow linearly with level. At level 20: 970 units, attack 82, magic
        /// 68, defense 66, food reward 10300.
        /// </summary>
        public static WorldNodeDto CreateRandomMonsterNode(int zoneLevel, TerritoryData? territory = null)
        {
            float x, y;
            if (territory == null)
            {
                var coord = GetRandomCoordInZone(zoneLevel);
                x = coord.X; y = coord.Y;
            }
            else
            {
                var coord = GetRandomCoordInTerritory(territory);
                x = coord.X; y = coord.Y;
            }

            var activeTerritory = territory ?? GetTerritoryAt(x, y);
            var biome = activeTerritory?.Biome ?? GetBiomeForZone(zoneLevel);

            string[] names = zoneLevel switch
            {
                >= 51 => new[] { "Abyssal Netherlord", "Void Leviathan", "Shadow Archfiend", "Nether Overlord" },
                >= 41 => new[] { "Obsidian Dreadnought", "Chaos Harbinger", "Corrupted Behemoth", "Doom Sovereign" },
                >= 31 => new[] { "Dragon Wyrm", "Magma Behemoth", "Frost Goliath", "Thunder Chimera" },
                >= 21 => new[] { "Granite Colossus", "Ironclad Legion", "Dark Ravager", "Venomfang Basilisk" },
                >= 11 => new[] { "Orc Warlord", "Corrupted Treant", "Bandit Citadel", "Bloodfang Wolfpack" },
                _ => new[] { "Gnome Scout", "Forest Goblin", "Plains Marauder", "Wild Boar Den" }
            };

            string name = names[_rng.Next(names.Length)] + $" Lv.{zoneLevel}";
            // Casts random integers 0–6 and 0–3 straight to the enums.
            var element = (ElementType)_rng.Next(0, 7);
            var troopType = (TroopType)_rng.Next(0, 4);

            int baseUnits = 70 + zoneLevel * 45;
            float attack = 12f + (zoneLevel * 3.5f);
            float magic = 8f + (zoneLevel * 3f);
            float defense = 10f + (zoneLevel * 2.8f);

            return new WorldNodeDto
            {
                NodeType = WorldNodeType.MonsterCamp,
                WorldX = (int)x,
                WorldY = (int)y,
                Name = name,
                Level = zoneLevel,
                ZoneLevel = zoneLevel,
                BiomeType = biome,
                Element = element,
                TroopType = troopType,
                UnitCount = baseUnits,
                PhysicalAttack = attack,
                MagicAttack = magic,
                Defense = defense,
                RewardFood = 300 + zoneLevel * 500,
                RewardWood = 250 + zoneLevel * 450,
                RewardStone = 150 + zoneLevel * 300,
                RewardIron = 80 + zoneLevel * 200,
                RewardDiamonds = 10 + zoneLevel * 12,
                MaxResources = 0,
                CurrentResources = 0
            };
        }

        /// <summary>
        /// Draws a position, then a resource type from integers 0–4, and builds the node at the
        /// truncated coordinates.
        /// </summary>
        public static WorldNodeDto CreateRandomResourceNode(int zoneLevel, TerritoryData? territory = null)
        {
            float x, y;
            if (territory == null)
            {
                var coord = GetRandomCoordInZone(zoneLevel);
                x = coord.X; y = coord.Y;
            }
            else
            {
                var coord = GetRandomCoordInTerritory(territory);
                x = coord.X; y = coord.Y;
            }

            var resType = (ResourceType)_rng.Next(0, 5);
            return CreateResourceNodeAt(zoneLevel, resType, (int)x, (int)y, territory);
        }

        /// <summary>
        /// Level is clamped to 1–60 before it sets the name, stock and stats. Stock scales per
        /// type: Iron at level 10 holds 15000. Only Diamonds nodes give more than 5 diamonds (5 + 2
        /// × level).
        /// </summary>
        public static WorldNodeDto CreateResourceNodeAt(int level, ResourceType resType, int x, int y, TerritoryData? territory = null)
        {
            int lvl = Math.Clamp(level, 1, 60);
            var activeTerritory = territory ?? GetTerritoryAt(x, y);
            var biome = activeTerritory?.Biome ?? GetBiomeForZone(lvl);

            string resName = resType switch
            {
                ResourceType.Food => "Rich Farmland",
                ResourceType.Wood => "Ancient Timberland",
                ResourceType.Stone => "Granite Quarry",
                ResourceType.Iron => "Iron Mountain Vein",
                ResourceType.Diamonds => "Celestial Crystal Geode",
                _ => "Resource Pit"
            };

            double maxStock = resType switch
            {
                ResourceType.Diamonds => 100.0 * lvl,
                ResourceType.Iron => 1500.0 * lvl,
                ResourceType.Stone => 3000.0 * lvl,
                ResourceType.Wood => 5000.0 * lvl,
                _ => 5000.0 * lvl
            };

            return new WorldNodeDto
            {
                NodeType = WorldNodeType.ResourceNode,
                WorldX = x,
                WorldY = y,
                Name = $"{resName} Lv.{lvl}",
                Level = lvl,
                ZoneLevel = lvl,
                BiomeType = biome,
                ResourceType = resType,
                MaxResources = maxStock,
                CurrentResources = maxStock,
                UnitCount = 50 + lvl * 20,
                PhysicalAttack = 8f + lvl * 2.2f,
                MagicAttack = 5f + lvl * 1.8f,
                Defense = 8f + lvl * 1.8f,
                RewardFood = 100 + lvl * 50,
                RewardWood = 100 + lvl * 50,
                RewardStone = 50 + lvl * 30,
                RewardIron = 30 + lvl * 20,
                RewardDiamonds = resType == ResourceType.Diamonds ? (5 + lvl * 2) : 5
            };
        }

        /// <summary>
        /// Bands by MaxLevel only, so the citadel and the gates (MaxLevel 54–55) return 4 here
        /// while their stored Ring is 0.
        /// </summary>
        public static int GetRingForCoordinates(float x, float y)
        {
            var terr = GetTerritoryAt(x, y);
            if (terr == null || terr.MaxLevel <= 10) return 1;
            if (terr.MaxLevel <= 20) return 2;
            if (terr.MaxLevel <= 30) return 3;
            return 4;
        }

        /// <summary>
        /// Values 1–4 are read as ring numbers and filter on both MinLevel and MaxLevel. Any other
        /// value is matched as a zone level, so zone levels 1–4 cannot be queried directly. An
        /// empty result falls back to all playable territories, then to all territories.
        /// </summary>
        public static List<TerritoryData> GetTerritoriesForRingOrZone(int ringOrZoneLevel)
        {
            List<TerritoryData> subset;
            if (ringOrZoneLevel >= 1 && ringOrZoneLevel <= 4)
            {
                subset = ringOrZoneLevel switch
                {
                    1 => Territories.Where(t => t.Id > 5 && t.MaxLevel <= 10).ToList(),
                    2 => Territories.Where(t => t.Id > 5 && t.MinLevel >= 11 && t.MaxLevel <= 20).ToList(),
                    3 => Territories.Where(t => t.Id > 5 && t.MinLevel >= 21 && t.MaxLevel <= 30).ToList(),
                    _ => Territories.Where(t => t.Id > 5 && t.MinLevel >= 31).ToList()
                };
            }
            else
            {
                subset = Territories.Where(t => t.ZoneLevel == ringOrZoneLevel || (ringOrZoneLevel >= t.MinLevel && ringOrZoneLevel <= t.MaxLevel)).ToList();
            }
            if (subset.Count == 0)
            {
                subset = Territories.Where(t => t.Id > 5).ToList();
            }
            if (subset.Count == 0)
            {
                subset = Territories;
            }
            return subset;
        }

        /// <summary>
        /// One-point camp sample with no seed, so it draws from the shared generator; null means no
        /// spot passed the checks.
        /// </summary>
        public static (int X, int Y)? FindFreeCampPositionInTerritory(
            TerritoryData territory,
            IReadOnlyList<(int X, int Y)> occupiedNodes,
            IReadOnlyList<(int X, int Y)> playerCities,
            int minDistFromCities = 320,
            int minDistBetweenCamps = 320)
        {
            var results = SampleCampPositionsInTerritory(territory, 1, occupiedNodes, playerCities, minDistFromCities, minDistBetweenCamps);
            return results.Count > 0 ? results[0] : ((int X, int Y)?)null;
        }

        public static (int X, int Y)? FindFreeCampPositionInZone(
            int zoneLevel,
            IReadOnlyList<(int X, int Y)> occupiedNodes,
            IReadOnlyList<(int X, int Y)> playerCities,
            int minDistFromCities = 300)
        {
            var eligibleZones = GetTerritoriesForRingOrZone(zoneLevel);
            if (eligibleZones.Count == 0) return null;

            // Territories are tried from least to most crowded, crowding being occupied nodes
            // inside the polygon divided by AreaNormalized (floored at 0.5). Six nodes at 1.5
            // score 4, three nodes at 0.4 score 6. Ties are broken in random order.
            var orderedTerritories = eligibleZones
                .OrderBy(t => {
                    int count = 0;
                    for (int i = 0; i < occupiedNodes.Count; i++)
                    {
                        var o = occupiedNodes[i];
                        if (o.X >= t.MinX && o.X <= t.MaxX && o.Y >= t.MinY && o.Y <= t.MaxY && IsPointInPolygon(o.X, o.Y, t.Polygon)) count++;
                    }
                    return (float)count / MathF.Max(0.5f, t.AreaNormalized);
                })
                .ThenBy(_ => _rng.Next())
                .ToList();

            foreach (var t in orderedTerritories)
            {
                // Camp spacing is fixed at 300 here; the first territory that yields a spot wins.
                var pos = FindFreeCampPositionInTerritory(t, occupiedNodes, playerCities, minDistFromCities, 300);
                if (pos != null) return pos;
            }

            return null;
        }
    }
}
