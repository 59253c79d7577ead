namespace Kingdom.Shared.Camps;

/// <summary>
/// Camp estimates shown where no server preview is at hand: enemy power, the power recommended to
/// beat it (15% above the enemy), and the level tier (1-10, 11-20, 21-30, 31+).
/// </summary>
public static class CampRules
{
    private const double RecommendedMargin = 1.15;

    /// <summary>Enemy power of a camp of this level with the default power curve.</summary>
    public static double EnemyPower(int level) => StaminaRules.GetEnemyPower(null, level);

    public static double RecommendedPower(CampDefinition? def, int level)
        => StaminaRules.GetEnemyPower(def, level) * RecommendedMargin;

    public static double RecommendedPower(int level) => RecommendedPower(null, level);

    /// <summary>Tier 1 for levels up to 10, 2 up to 20, 3 up to 30, 4 above.</summary>
    public static int Tier(int level) => level <= 10 ? 1 : level <= 20 ? 2 : level <= 30 ? 3 : 4;
}
