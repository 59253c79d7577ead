namespace Kingdom.Shared.Camps;

/// <summary>
/// Splits an army's battle losses into wounded (sent to the Infirmary) and dead. After a victory
/// most of the fallen are recovered as wounded; after a defeat most are lost.
/// </summary>
public static class CasualtyRules
{
    private const double WoundedShareOnVictory = 0.70;
    private const double WoundedShareOnDefeat = 0.40;

    /// <summary>Wounded plus dead always equals the losses (never below zero).</summary>
    public static (int wounded, int dead) Compute(int lost, BattleOutcome outcome)
    {
        int total = Math.Max(0, lost);
        double share = outcome == BattleOutcome.Victory ? WoundedShareOnVictory : WoundedShareOnDefeat;
        int wounded = (int)Math.Round(total * share, MidpointRounding.AwayFromZero);
        return (wounded, total - wounded);
    }
}
