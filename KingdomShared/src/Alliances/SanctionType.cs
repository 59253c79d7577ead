/*
 * The kinds of disciplinary sanction an alliance can apply to a member.
 */
namespace Kingdom.Shared.Alliances
{
    public enum SanctionType
    {
        Warning,
        Mute,
        ContributionPenalty,
        FeatureBan,
        Demotion,
        Kick
    }
}
