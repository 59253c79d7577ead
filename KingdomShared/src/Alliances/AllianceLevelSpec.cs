namespace Kingdom.Shared.Alliances;

/// <summary>
/// One row of the alliance level progression table.
/// </summary>
public record AllianceLevelSpec(
    int Level,
    long CumulativeXpRequired,
    int BaseMemberCap,
    int MaxMarshals,
    int MaxBannerets,
    int MaxTerritoryBanners,
    int ResearchQueueSlots,
    AllianceFeature UnlockedFeatures,
    string PerkTitle,
    string PerkDescription)
{
    /// <summary>
    /// Research queue capacity granted by this alliance level.
    /// </summary>
    public int ResearchSlots => ResearchQueueSlots;

    /// <summary>
    /// Maximum concurrent simultaneous rallies allowed at this alliance level.
    /// Start with 5, +1 at Level 6, and +1 at Level 9, for a total maximum of 7.
    /// </summary>
    public int RallySlots
        {
            // Derived from Level alone and recomputed on each read, so it cannot drift from the
            // table row; ResearchSlots, by contrast, just mirrors the stored ResearchQueueSlots
            // column.
            get
                {
                    // The level checks stack, so levels 1 to 5 give 5 slots, levels 6 to 8 give 6,
                    // and level 9 or higher gives 7. Level 12 therefore still gives 7, and a zero
                    // or negative Level gives the base 5.
                    return 5
                        + (Level >= 6 ? 1 : 0)
                        + (Level >= 9 ? 1 : 0);
                }
        }
}
