/*
 * Enumerations for dark realm threat tiers, coalition and member statuses, and incursion targets
 * and states.
 */
namespace Kingdom.Shared.DarkRealm;

public enum ThreatTier
{
    Unnoticed,
    Watched,
    Stirring,
    Hunted,
    GazeOfTheBlackStar,
}

public enum DawnCoalitionMemberStatus
{
    Invited,
    Active,
    Left,
    /// <summary>
    /// Accepted equals Active, so the two names cannot be told apart once stored.
    /// </summary>
    Accepted = Active,
}

public enum DawnCoalitionStatus
{
    Pending,
    Active,
    Dissolved,
    PendingAllKingsAccept = Pending,
}

public enum IncursionTargetType
{
    City,
    Capital,
    Banner,
    PlayerCamp,
}

public enum IncursionState
{
    Planned,
    Marching,
    Intercepted,
    DefendedWin,
    DefendedLoss,
    Cancelled,
}
