using System;

namespace Kingdom.Shared.Alliances
{
    /// <summary>Per-level upgrade economics: Honor/XP points + Funds cost + duration.</summary>
    public class AllianceTechNodeDef
    {
        public string Id { get; set; } = "";

        /// <summary>Research branch for UI grouping: Defensive / Economy / Social / Stewardship.</summary>
        public string Branch { get; set; } = "Stewardship";

        /// <summary>Grid tier 1–4 matching the client tech tree layout.</summary>
        public int Tier { get; set; } = 1;

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Not enforced by the level getters; they compute values for any level passed in.
        /// </summary>
        public int MaxLevel { get; set; } = 10;
        public int RequiredAllianceLevel { get; set; } = 1;

        /// <summary>Prior tech node id (e.g. fortress_train before barracks_ops).</summary>
        public string PrerequisiteNodeId { get; set; } = "";

        /// <summary>Prior node must be at least this level before research can start.</summary>
        public int PrerequisiteLevel { get; set; } = 0;

        /// <summary>Alias for <see cref="PrerequisiteNodeId"/> used by client tooltips / wizard UI.</summary>
        public string PrerequisiteTechId => PrerequisiteNodeId;

        public long BasePointsRequired { get; set; } = 1000;
        public long PointsPerLevelStep { get; set; } = 1000;

        /// <summary>Capital deducted from alliance treasury when research starts (scales with level).</summary>
        public long BaseFundsCost { get; set; } = 500;
        public long FundsCostPerLevelStep { get; set; } = 500;

        public int BaseDurationSeconds { get; set; } = 60;
        public int DurationSecondsPerLevelStep { get; set; } = 60;
        public string EffectKey { get; set; } = "";
        public double EffectPerLevel { get; set; } = 0;

        public long GetRequiredPointsForLevel(int targetLevel)
        {
            // Levels below 1 clamp to step 0, so level 0, 1 or any negative level all cost the
            // base amount. Example: base 1000, step 1000, level 4 gives 1000 + 3*1000 = 4000.
            var step = Math.Max(0, targetLevel - 1);
            // Long arithmetic; step is an int but widens before multiplying, so large levels do
            // not overflow int here.
            return BasePointsRequired + step * PointsPerLevelStep;
        }

        public long GetFundsCostForLevel(int targetLevel)
        {
            var step = Math.Max(0, targetLevel - 1);
            // Same linear rule as points. Example: base 500, step 500, level 3 gives 500 + 2*500 =
            // 1500.
            return BaseFundsCost + step * FundsCostPerLevelStep;
        }

        public int GetDurationSecondsForLevel(int targetLevel)
        {
            var step = Math.Max(0, targetLevel - 1);
            // Int arithmetic, so a large step or per-level value can overflow past int.MaxValue.
            // Example: base 60, step 60, level 10 gives 60 + 9*60 = 600 seconds.
            return BaseDurationSeconds + step * DurationSecondsPerLevelStep;
        }

        /// <summary>
        /// Bundles the three per-level values for one target level, using the same clamping as each
        /// getter.
        /// </summary>
        public AllianceTechLevelSpec GetLevelSpec(int targetLevel)
            => new(targetLevel, GetRequiredPointsForLevel(targetLevel), GetFundsCostForLevel(targetLevel), GetDurationSecondsForLevel(targetLevel));
    }

    public class AllianceShopItemDef
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "General";

        /// <summary>Honor per unit from alliance shop stock.</summary>
        public long HonorPrice { get; set; } = 500;

        /// <summary>Alias for <see cref="HonorPrice"/> used by client API payloads.</summary>
        public long HonorCost => HonorPrice;

        /// <summary>Capital spent from alliance treasury to restock one unit.</summary>
        public long RestockFundsCost { get; set; } = 250;
        /// <summary>
        /// Only HonorPrice and RestockFundsCost are checked when streamed data is applied; limits
        /// and stock are taken as given.
        /// </summary>
        public int WeeklyAllianceStock { get; set; } = 20;
        public int WeeklyPlayerLimit { get; set; } = 5;
        public int RequiredAllianceLevel { get; set; } = 2;

        public string GrantItemId { get; set; } = "";
        /// <summary>
        /// Grant fields default to empty and zero, so an item grants nothing unless the data sets
        /// them.
        /// </summary>
        public int GrantItemQty { get; set; } = 0;
        public string GrantResourceType { get; set; } = "";
        public long GrantResourceAmount { get; set; } = 0;
    }

    public class AllianceQuestDef
    {
        public string Id { get; set; } = "";

        /// <summary>daily or weekly</summary>
        public string Period { get; set; } = "daily";

        public string EventType { get; set; } = "help";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Streamed quest data must keep this at 1 or more; the embedded data is not checked.
        /// </summary>
        public int TargetCount { get; set; } = 1;
        public long RewardHonor { get; set; } = 100;
        public long RewardAllianceXp { get; set; } = 100;
        public long RewardAllianceFunds { get; set; } = 250;
    }
}
