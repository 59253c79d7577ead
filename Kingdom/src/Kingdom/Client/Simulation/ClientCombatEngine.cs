using Kingdom.Shared;
namespace Kingdom.Client.Simulation;

/// <summary>
/// The client-side wrapper for the unified RichKingdoms combat simulator.
/// This guarantees that battle predictions seen by players on the UI match
/// the final server-side combat outcomes exactly.
/// </summary>
public static class ClientCombatEngine
{
    /// <summary>
    /// Delegates to the shared element multiplier table.
    /// </summary>
    public static float GetElementMultiplier(ElementType attacker, ElementType defender)
    {
        // Only forwards to the shared engine, so client predictions follow whatever the
        // server-side table returns.
        return CombatEngine.GetElementMultiplier(attacker, defender);
    }

    /// <summary>
    /// Delegates to the shared rock-paper-scissors troop modifiers.
    /// </summary>
    public static float GetTroopMultiplier(TroopType attacker, TroopType defender)
    {
        // Any change to troop matchups belongs in the shared rules; adding logic here would make
        // predictions drift from server outcomes.
        return CombatEngine.GetTroopMultiplier(attacker, defender);
    }
}
