/*
 * States of a camp on the world map and outcomes of a battle against it.
 */
namespace Kingdom.Shared.Camps
{
    public enum CampState
    {
        Active,
        Engaged,
        Cleared,
        Despawned
    }

    public enum BattleOutcome
    {
        Unknown,
        Victory,
        Defeat
    }
}
