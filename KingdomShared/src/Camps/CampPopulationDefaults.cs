/*
 * Holds the tunable numbers for seeding and respawning wilderness camps, with per-ring tables
 * keyed by ring 1–4. CampDefinitionLoader starts from a fresh instance and overwrites only the
 * values its JSON supplies, so these initializers apply in full only when camps.json has no
 * populationConfig section. The two getters fall back to the same hard-coded numbers when a ring
 * has no entry.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Camps
{
    /// <summary>
    /// Defaults + ring hierarchy rules for seeding/respawning wilderness camps.
    /// Loaded from camps.json via CampDefinitionLoader.GetPopulationDefaults().
    /// </summary>
    public class CampPopulationDefaults
    {
        public bool Enabled { get; set; } = true;
        public int TickIntervalSeconds { get; set; } = 300;
        /// <summary>
        /// Only applies without a populationConfig section; when that section omits this key, the
        /// loader's raw default of 200 is used instead.
        /// </summary>
        public int MaxSpawnsPerTick { get; set; } = 400;
        public double CampsPerPlayerCity { get; set; } = 1.0;
        public int LocalRadius { get; set; } = 2400;
        public int MinCampsNearActiveCity { get; set; } = 8;
        public int ActiveWindowMinutes { get; set; } = 180;
        /// <summary>
        /// Together with LevelSlackAbove, sets the window of levels around a castle's level for
        /// castle-relative picks; the loader limits both to 0–20.
        /// </summary>
        public int LevelSlackBelow { get; set; } = 3;
        public int LevelSlackAbove { get; set; } = 2;
        public int GlobalCap { get; set; } = 800;
        public bool RespawnOnClear { get; set; } = true;

        /// <summary>Ring → minimum camp tile count.</summary>
        public Dictionary<int, int> RingMinimums { get; set; } = new()
        {
            { 1, 60 },
            { 2, 50 },
            { 3, 40 },
            { 4, 30 }
        };

        /// <summary>Ring → camp level band for seeded spawns (overlapping adjacent bands).</summary>
        public Dictionary<int, (int min, int max)> RingLevelBands { get; set; } = new()
        {
            { 1, (1, 10) },
            { 2, (8, 20) },
            { 3, (15, 25) },
            { 4, (20, 30) }
        };

        /// <summary>Ring → campTypeId → integer weight for rollable spawns (wilderness listed before named camps in JSON).</summary>
        public Dictionary<int, Dictionary<string, int>> RingWeights { get; set; } = new()
        {
            {
                1, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "wildland_lair", 70 },
                    { "brigand_hold", 30 }
                }
            },
            {
                2, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "wildland_lair", 25 },
                    { "brigand_hold", 50 },
                    { "relic_vault", 25 }
                }
            },
            {
                3, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "brigand_hold", 25 },
                    { "relic_vault", 50 },
                    { "voidspawn_rift", 25 }
                }
            },
            {
                4, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    { "relic_vault", 35 },
                    { "voidspawn_rift", 65 }
                }
            }
        };

        /// <summary>
        /// An explicit entry wins even if it is 0; a ring with no entry gets its hard-coded
        /// minimum, and any ring outside 1–4 gets 30.
        /// </summary>
        public int GetRingMinimum(int ring)
        {
            if (RingMinimums.TryGetValue(ring, out var m)) return m;
            return ring switch { 1 => 60, 2 => 50, 3 => 40, 4 => 30, _ => 30 };
        }

        /// <summary>
        /// An unknown ring gets (1, 10), the ring 1 band, not the nearest ring's band.
        /// </summary>
        public (int min, int max) GetRingLevelBand(int ring)
        {
            if (RingLevelBands.TryGetValue(ring, out var b)) return b;
            return ring switch { 1 => (1, 10), 2 => (8, 20), 3 => (15, 25), 4 => (20, 30), _ => (1, 10) };
        }
    }
}
