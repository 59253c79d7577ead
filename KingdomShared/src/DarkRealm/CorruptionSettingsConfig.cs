/*
 * Groups the tuning values for corruption in one immutable record: timing intervals, the Lantern
 * Spire slowdown, gathering and production penalties, heart counts per corrupted zone, and cleanse
 * rewards, plus per-tier limits on how many zones can be corrupted. Callers pass every value to
 * the constructor, and the record exposes each one as an init-only property.
 */
namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Values are stored exactly as passed, with no range checks here, so it is the caller's job to
/// keep MinHeartsPerCorruptedZone no larger than MaxHeartsPerCorruptedZone. The three zone caps are
/// computed properties rather than parameters, so they return 1, 2 and 3 for every instance. They
/// also play no part in record equality, and a with-expression cannot change them.
/// </summary>
public record CorruptionSettingsConfig(
        int TickIntervalMinutes,
                int StirringSpreadIntervalHours,
                        int HuntedSpreadIntervalHours,
                                int GazeSpreadIntervalHours,
                                        double LanternSpireSlowdownPerLevel,
                                                int CleanseImmunityHours,
                                                        double TaintedGatheringPenaltyPercent,
                                                                double CorruptedCityProductionPenaltyPercent,
                                                                        double CorruptedGatheringPenaltyPercent,
                                                                                int MinHeartsPerCorruptedZone,
                                                                                        int MaxHeartsPerCorruptedZone,
                                                                                                int CleanseRewardRelicCodices,
                                                                                                        int CleanseRewardAether,
                                                                                                                int CleanseRewardShards,
                                                                                                                        double CleanseStarstoneChancePercentTier3Plus,
                                                                                                                                int CleanseBreachProgress,
                                                                                                                                        int CleanseDawnmarks)
{
        /// <summary>Spec: Stirring can corrupt up to 1 zone per region per spawn cycle.</summary>
            public int StirringMaxCorruptedZones => 1;
                /// <summary>Spec: Hunted can corrupt up to 2 zones per region.</summary>
                    public int HuntedMaxCorruptedZones => 2;
                        /// <summary>Spec: The Gaze can corrupt up to 3 zones per region.</summary>
                            public int GazeMaxCorruptedZones => 3;
}
