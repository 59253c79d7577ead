/*
 * Checks the shared alliance rules through their public static entry points: the permission matrix
 * (Can, DenyReason, GetRule, GetAllowedActions), the per-rank caps, the XP-to-level table with its
 * rank caps and perks, and the display-name lookups. Each case pins a boundary or a fallback:
 * undefined enum values, equal-rank targets, XP exactly on a threshold, clamping at the top level,
 * and the generic labels used for unnamed values.
 */
using Kingdom.Shared.Alliances;
using Xunit;

namespace Kingdom.Tests.Shared;

public class AllianceRulesTests
{
    /// <summary>
    /// Each row gives the actor's rank, role flags, action, target rank (null for actions with no
    /// target), extra permission flags and the expected answer. The last row casts 999 to an action
    /// the enum does not define, which is refused even for the King.
    /// </summary>
    [Theory]
    [InlineData(AllianceRank.King, AllianceRole.None, AllianceAction.DeclareWar, null, 0, true)]
    [InlineData(AllianceRank.Marshal, AllianceRole.None, AllianceAction.DeclareWar, null, 0, false)]
    // Office roles count from Banneret up, the Castellan at any rank.
    [InlineData(AllianceRank.Banneret, AllianceRole.Loremaster, AllianceAction.StartResearch, null, 0, true)]
    [InlineData(AllianceRank.Sworn, AllianceRole.Loremaster, AllianceAction.StartResearch, null, 0, false)]
    [InlineData(AllianceRank.Squire, AllianceRole.Castellan, AllianceAction.StartCapitalProject, null, 0, true)]
    // The dispatch flag grants posting a notice and nothing else.
    [InlineData(AllianceRank.Sworn, AllianceRole.None, AllianceAction.CreateNotice, null, AlliancePermissions.FlagPostDispatch, true)]
    [InlineData(AllianceRank.Sworn, AllianceRole.None, AllianceAction.EditNotice, null, AlliancePermissions.FlagPostDispatch, false)]
    // Targets must rank lower, and Marshals and Bannerets have target caps.
    [InlineData(AllianceRank.Marshal, AllianceRole.None, AllianceAction.KickMember, AllianceRank.Banneret, 0, true)]
    [InlineData(AllianceRank.Marshal, AllianceRole.None, AllianceAction.KickMember, AllianceRank.Marshal, 0, false)]
    [InlineData(AllianceRank.Marshal, AllianceRole.None, AllianceAction.PromoteMember, AllianceRank.Sworn, 0, true)]
    [InlineData(AllianceRank.Marshal, AllianceRole.None, AllianceAction.PromoteMember, AllianceRank.Banneret, 0, false)]
    [InlineData(AllianceRank.King, AllianceRole.None, AllianceAction.PromoteMember, AllianceRank.Marshal, 0, true)]
    [InlineData(AllianceRank.Banneret, AllianceRole.None, AllianceAction.IssueMute, AllianceRank.Squire, 0, true)]
    [InlineData(AllianceRank.Banneret, AllianceRole.None, AllianceAction.IssueMute, AllianceRank.Sworn, 0, false)]
    [InlineData(AllianceRank.King, AllianceRole.None, AllianceAction.VoteSuccession, null, 0, false)]
    [InlineData(AllianceRank.Marshal, AllianceRole.None, AllianceAction.VoteSuccession, null, 0, true)]
    [InlineData(AllianceRank.King, AllianceRole.None, (AllianceAction)999, null, 0, false)]
    public void AlliancePermissions_Can_FollowsTheMatrix(AllianceRank actor, AllianceRole roles, AllianceAction action, AllianceRank? target, int flags, bool allowed) =>
        Assert.Equal(allowed, AlliancePermissions.Can(actor, roles, action, target, flags));

    [Fact]
    public void AlliancePermissions_DenyReason_ExplainsTheRuleThatFailed()
    {
        // Each message names the rule that failed: a King-only action, a target of equal rank, a
        // promotion above the actor's cap, a Banneret's mute cap, and the King's exclusion from
        // succession votes.
        Assert.Equal("Only the King can declare an alliance war.", AlliancePermissions.DenyReason(AllianceRank.Marshal, AllianceRole.None, AllianceAction.DeclareWar));
        Assert.Equal("You cannot kick members on a member of equal or higher rank (Marshal).",
            AlliancePermissions.DenyReason(AllianceRank.Marshal, AllianceRole.None, AllianceAction.KickMember, AllianceRank.Marshal));
        Assert.Equal("Only the King can promote a member to Marshal.",
            AlliancePermissions.DenyReason(AllianceRank.Marshal, AllianceRole.None, AllianceAction.PromoteMember, AllianceRank.Banneret));
        Assert.StartsWith("Bannerets can only", AlliancePermissions.DenyReason(AllianceRank.Banneret, AllianceRole.None, AllianceAction.IssueMute, AllianceRank.Sworn));
        Assert.Equal("The reigning King cannot vote in a succession claim.", AlliancePermissions.DenyReason(AllianceRank.King, AllianceRole.None, AllianceAction.VoteSuccession));
        // An unlisted action falls back to a King-only rule.
        Assert.Equal(AllianceRank.King, AlliancePermissions.GetRule((AllianceAction)999).MinRank);
    }

    [Fact]
    public void AlliancePermissions_GetAllowedActions_ListsWhatARankAndItsRolesMayDo()
    {
        // Order sorts by enum value, so the comparison does not depend on the order
        // GetAllowedActions returns.
        Assert.Equal([AllianceAction.RequestHelp, AllianceAction.GiveHelp, AllianceAction.BuyFromShop, AllianceAction.JoinPveRally],
            AlliancePermissions.GetAllowedActions(AllianceRank.Squire, AllianceRole.None).Order());
        var king = AlliancePermissions.GetAllowedActions(AllianceRank.King, AllianceRole.None);
        // The King may do every action in the matrix except one, and that one is VoteSuccession.
        Assert.Equal(AlliancePermissions.Matrix.Count - 1, king.Count);
        Assert.DoesNotContain(AllianceAction.VoteSuccession, king);

        // A role widens the rank's set: the same Banneret gains DistributeStorehouse only with the
        // Quartermaster flag.
        var quartermaster = AlliancePermissions.GetAllowedActions(AllianceRank.Banneret, AllianceRole.Quartermaster);
        Assert.Contains(AllianceAction.DistributeStorehouse, quartermaster);
        Assert.DoesNotContain(AllianceAction.DistributeStorehouse, AlliancePermissions.GetAllowedActions(AllianceRank.Banneret, AllianceRole.None));
    }

    [Fact]
    public void AlliancePermissions_CapsPerRank()
    {
        // int.MaxValue is what an uncapped rank returns, and 0 means the rank may not kick at all.
        Assert.Equal((int.MaxValue, 5, 0), (AlliancePermissions.GetDailyKickLimit(AllianceRank.King),
            AlliancePermissions.GetDailyKickLimit(AllianceRank.Marshal), AlliancePermissions.GetDailyKickLimit(AllianceRank.Banneret)));
        Assert.Equal((10080, 60, 0), (AlliancePermissions.GetMaxMuteDurationMinutes(AllianceRank.King),
            AlliancePermissions.GetMaxMuteDurationMinutes(AllianceRank.Banneret), AlliancePermissions.GetMaxMuteDurationMinutes(AllianceRank.Sworn)));
        // A Quartermaster's cap depends on rank: 100,000 as Banneret but 0 as Sworn, so the role
        // alone grants nothing below Banneret.
        Assert.Equal((int.MaxValue, 200_000, 100_000, 0, 0), (
            AlliancePermissions.GetStorehouseDailyDistributionCap(AllianceRank.King, AllianceRole.None),
            AlliancePermissions.GetStorehouseDailyDistributionCap(AllianceRank.Marshal, AllianceRole.None),
            AlliancePermissions.GetStorehouseDailyDistributionCap(AllianceRank.Banneret, AllianceRole.Quartermaster),
            AlliancePermissions.GetStorehouseDailyDistributionCap(AllianceRank.Sworn, AllianceRole.Quartermaster),
            AlliancePermissions.GetStorehouseDailyDistributionCap(AllianceRank.Banneret, AllianceRole.None)));
        // For a Marshal the threshold is strict: a penalty of 21 needs the King's confirmation and
        // 20 does not. The King never needs it, even at 50.
        Assert.True(AlliancePermissions.RequiresKingConfirmationForPenalty(AllianceRank.Marshal, 21));
        Assert.False(AlliancePermissions.RequiresKingConfirmationForPenalty(AllianceRank.Marshal, 20));
        Assert.False(AlliancePermissions.RequiresKingConfirmationForPenalty(AllianceRank.King, 50));
    }

    [Fact]
    public void AllianceLevelTable_LevelsFromXp_ThresholdsCapsAndPerks()
    {
        // 70,000 XP is the first value at level 5, so a threshold counts as reached when equal.
        // Any XP beyond the top clamps to level 10.
        Assert.Equal((4, 5, 10), (AllianceLevelTable.ResolveLevelFromXp(69_999), AllianceLevelTable.ResolveLevelFromXp(70_000),
            AllianceLevelTable.ResolveLevelFromXp(long.MaxValue)));
        // Negative XP cannot drop below the current minimum level passed in.
        Assert.Equal(3, AllianceLevelTable.ResolveLevelFromXp(-5, currentMinimumLevel: 3));
        Assert.Equal((5_000L, 15_000L, 800_000L), (AllianceLevelTable.GetNextLevelXpThreshold(0),
            AllianceLevelTable.GetNextLevelXpThreshold(2), AllianceLevelTable.GetNextLevelXpThreshold(10)));
        // A rank cap can depend on level: the King cap is 1 at level 1, while Sworn allows 30 even
        // at level 0.
        Assert.Equal((1, 3, 5, 30), (AllianceLevelTable.GetRankCap(1, AllianceRank.King), AllianceLevelTable.GetRankCap(3, AllianceRank.Marshal),
            AllianceLevelTable.GetRankCap(1, AllianceRank.Banneret), AllianceLevelTable.GetRankCap(0, AllianceRank.Sworn)));
        // Levels above the table clamp to the last entry, 10.
        Assert.Equal(10, AllianceLevelTable.GetLevel(99).Level);

        // The perk list always has all ten levels and marks those at or below the given level as
        // unlocked. Index 3 is the fourth entry, which unlocks TerritoryBanners, while index 2
        // does not.
        var perks = AllianceLevelTable.GetPerksForLevel(3);
        Assert.Equal(10, perks.Count);
        Assert.Equal([1, 2, 3], perks.Where(p => p.IsUnlocked).Select(p => p.Level));
        Assert.True(perks[3].UnlockedFeatures.HasFlag(AllianceFeature.TerritoryBanners));
        Assert.False(perks[2].UnlockedFeatures.HasFlag(AllianceFeature.TerritoryBanners));
    }

    [Fact]
    public void AllianceDisplayNames_NameAndDescribeEveryValue()
    {
        // Checks that each distinct value gets a unique name, that no defined value falls back to
        // the generic name, and that none falls back to the generic description. Distinct first
        // collapses enum aliases that share a number.
        static void Distinct<T>(IEnumerable<T> values, Func<T, string> name, Func<T, string> describe, string fallbackName, string fallbackDescription)
        {
            var names = values.Distinct().Select(name).ToList();
            Assert.Equal(names.Count, names.Distinct().Count());
            Assert.DoesNotContain(fallbackName, names);
            Assert.All(values, v => Assert.NotEqual(fallbackDescription, describe(v)));
        }

        Distinct(Enum.GetValues<AllianceRank>(), AllianceDisplayNames.GetRankName, AllianceDisplayNames.GetRankDescription, "Member", "Alliance member.");
        // None is left out of this check because its real name equals the fallback "None".
        Distinct(Enum.GetValues<AllianceRole>().Where(r => r != AllianceRole.None), AllianceDisplayNames.GetRoleName, AllianceDisplayNames.GetRoleDescription, "None", "No special office assigned.");
        // Not every action has a label (shop purchase and PvE rally joins fall back), but no two share one.
        var actionNames = Enum.GetValues<AllianceAction>().Distinct().Select(AllianceDisplayNames.GetActionName).Where(n => n != "Alliance Action").ToList();
        Assert.Equal(actionNames.Count, actionNames.Distinct().Count());
        Assert.Equal("Kick Member", AllianceDisplayNames.GetActionName(AllianceAction.KickMember));
        Distinct(Enum.GetValues<SanctionType>(), AllianceDisplayNames.GetSanctionName, AllianceDisplayNames.GetSanctionDescription, "Sanction", "Disciplinary measure.");
        Distinct(Enum.GetValues<AllianceFeature>().Where(f => f != AllianceFeature.None), AllianceDisplayNames.GetFeatureName, AllianceDisplayNames.GetFeatureDescription, "None", "No feature specified.");
        Distinct(Enum.GetValues<ActivityBucket>(), AllianceDisplayNames.GetActivityBucketName, AllianceDisplayNames.GetActivityBucketDescription, "?", "Member activity status.");
        Distinct(Enum.GetValues<DiplomacyStatus>(), AllianceDisplayNames.GetDiplomacyStatusName, AllianceDisplayNames.GetDiplomacyStatusDescription, "?", "Standard diplomatic standing.");
        Distinct(Enum.GetValues<RecruitmentMode>(), AllianceDisplayNames.GetRecruitmentModeName, AllianceDisplayNames.GetRecruitmentModeDescription, "?", "Standard recruitment.");

        // Names come back in a fixed order that does not depend on how the flags were combined,
        // and None yields an empty list.
        Assert.Equal(["Herald", "Recruiter"], AllianceDisplayNames.GetActiveRoleNames(AllianceRole.Recruiter | AllianceRole.Herald));
        Assert.Empty(AllianceDisplayNames.GetActiveRoleNames(AllianceRole.None));
        // Rank 0 gets the fallback name, and the check above forbids that name for defined ranks,
        // so 0 is not one of the defined rank values.
        Assert.Equal("Member", AllianceDisplayNames.GetRankName((AllianceRank)0));
    }
}
