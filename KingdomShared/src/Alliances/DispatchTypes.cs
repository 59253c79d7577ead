/*
 * Enums for alliance dispatches (kind and priority), diplomatic standing between alliances, war
 * phases, and the result of a sanction appeal.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances
{
    public enum DispatchType
    {
        Announcement,
        BattleOrder,
        Event,
        Rules,
        Recruitment
    }

    /// <summary>
    /// Implicit values 0, 1 and 2 rise with urgency.
    /// </summary>
    public enum DispatchPriority
    {
        Normal,
        Important,
        Urgent
    }

    public enum DiplomacyStatus
    {
        Neutral,
        NonAggressionPact,
        Ally,
        Enemy,
        AtWar
    }

    public enum AllianceWarStatus
    {
        Preparing,
        Active,
        Ended,
        Cooldown
    }

    public enum AppealOutcome
    {
        Pending,
        Upheld,
        Reduced,
        Overturned
    }
}
