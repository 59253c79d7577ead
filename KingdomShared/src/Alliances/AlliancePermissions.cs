/*
 * Decides which alliance actions a member may take, based on rank, roles and optional flags, and
 * supplies the refusal text shown when they may not. A static constructor fills a read-only table
 * with one rule per action. Can, DenyReason and GetAllowedActions all run the same private check,
 * GetViolationReason, against that table. The check lets an actor through on rank, on a matching
 * role or, for CreateNotice only, on the post-dispatch flag. It then applies target-rank limits
 * when a target rank is given. Separate helpers return per-rank daily kick, mute-length and
 * storehouse caps, and whether a Marshal's contribution penalty needs the King's confirmation.
 */
using System.Collections.Generic;
using System.Linq;

namespace Kingdom.Shared.Alliances
{
    public enum AllianceAction
    {
        InviteMember,
        AcceptApplication,
        DeclineApplication,
        PromoteMember,
        DemoteMember,
        AssignRole,
        KickMember,
        TransferCrown,
        DisbandAlliance,
        EditSettings,
        EditEmblem,
        CreateNotice,
        EditNotice,
        DeleteNotice,
        PinNotice,
        RemindNoticeUnread,
        DeleteChatMessage,
        ViewModerationQueue,
        IssueWarning,
        IssueMute,
        IssueContributionPenalty,
        IssueFeatureBan,
        RevokeSanction,
        ReviewAppeal,
        SendKingsGift,
        GrantCustomTitle,
        DistributeStorehouse,
        ViewTreasuryLedger,
        StartResearch,
        SetRecommendedResearch,
        SetRecommendedTech = SetRecommendedResearch,
        RestockShop,
        StartRally,
        JoinPvpRally,
        CancelRally,
        PlaceBanner,
        RemoveBanner,
        ProposeDiplomacy,
        ConfirmDiplomacy,
        DeclareWar,
        ProposeCeasefire,
        ViewLeadershipLogs,
        VoteSuccession,
        RequestHelp,
        GiveHelp,
        BuyFromShop,
        JoinPveRally,
        StartCapitalProject,
        ConfirmMarshalDiscipline,
        FoundCapital,
        ManageDawnCoalition,
    }

    public static class AlliancePermissions
    {
        // Moderation Constants
        public const int MarshalDailyKickLimit = 5;
        /// <summary>
        /// The two daily sanction caps are equal at 20, and the same 20 is the first numeric limit
        /// in the warning, mute, penalty and feature-ban rules.
        /// </summary>
        public const int KingDailySanctionLimit = 20;
        public const int MarshalDailySanctionLimit = 20;
        /// <summary>
        /// Five mutes a day for a Banneret; it matches the 5 in the second numeric slot of the
        /// IssueMute rule.
        /// </summary>
        public const int BanneretDailyMuteLimit = 5;

        /// <summary>
        /// Mute lengths are in minutes: 60 for a Banneret and 10080 = 7 × 1440 for a Marshal, which
        /// GetMaxMuteDurationMinutes also gives the King.
        /// </summary>
        public const int BanneretMaxMuteMinutes = 60; // 1 hour
        public const int MarshalMaxMuteMinutes = 10080; // 7 days

        /// <summary>
        /// RequiresKingConfirmationForPenalty compares against this with a strict &gt;, so a
        /// penalty of exactly 20% needs no confirmation.
        /// </summary>
        public const int MarshalMaxPenaltyWithoutConfirmPct = 20;
        public const int MaxContributionPenaltyPct = 50;

        /// <summary>
        /// The IssueFeatureBan rule multiplies this by 1440 minutes a day, giving 20,160 minutes in
        /// the same slot where IssueMute passes MarshalMaxMuteMinutes.
        /// </summary>
        public const int MaxFeatureBanDays = 14;

        /// <summary>
        /// Per-day storehouse amounts returned by GetStorehouseDailyDistributionCap: the King is
        /// unlimited, a Marshal gets 200,000, and a Banneret-or-higher Quartermaster gets 100,000.
        /// </summary>
        public const int MarshalStorehouseDailyLimit = 200_000;
        public const int QuartermasterStorehouseDailyLimit = 100_000;
        public const int RecipientStorehouseDailyLimit = 50_000;

        /// <summary>
        /// Filled once by the static constructor and not reassigned afterwards. Keyed by action, so
        /// the alias SetRecommendedTech finds the SetRecommendedResearch rule, because both names
        /// share one value.
        /// </summary>
        private static readonly IReadOnlyDictionary<AllianceAction, AlliancePermissionRule> _matrix;

        /// <summary>
        /// A bit tested in permissionFlags. When set, it lets the actor pass the rank and role test
        /// for CreateNotice only, not for editing or deleting notices.
        /// </summary>
        public const int FlagPostDispatch = 1;

        public static IReadOnlyDictionary<AllianceAction, AlliancePermissionRule> Matrix => _matrix;

        /// <summary>
        /// Runs once, before any member of the class is first used, so every check reads a complete
        /// table.
        /// </summary>
        static AlliancePermissions()
        {
            var dict = new Dictionary<AllianceAction, AlliancePermissionRule>();

            // Rule arguments in order: the action, the lowest rank that passes, the roles that
            // also pass, whether the target must rank below the actor, the highest target rank a
            // Marshal may act on, the highest a Banneret may act on, four numeric limits, and then
            // the who-text and verb-text used to build refusal messages. Here any Banneret or
            // higher, or a Recruiter who clears the role test, may invite.
            dict[AllianceAction.InviteMember] = new AlliancePermissionRule(AllianceAction.InviteMember, AllianceRank.Banneret, AllianceRole.Recruiter, false, null, null, 20, 20, 0, 0, "Bannerets, Marshals, the King, and the Recruiter", "invite new members");
            dict[AllianceAction.AcceptApplication] = new AlliancePermissionRule(AllianceAction.AcceptApplication, AllianceRank.Banneret, AllianceRole.Recruiter, false, null, null, 0, 0, 0, 0, "Bannerets, Marshals, the King, and the Recruiter", "accept applications");
            dict[AllianceAction.DeclineApplication] = new AlliancePermissionRule(AllianceAction.DeclineApplication, AllianceRank.Banneret, AllianceRole.Recruiter, false, null, null, 0, 0, 0, 0, "Bannerets, Marshals, the King, and the Recruiter", "decline applications");
            // Needs a lower-ranked target. The Marshal cap of Sworn stops a Marshal from promoting
            // a Banneret (3 > 2), even though Banneret ranks below Marshal.
            dict[AllianceAction.PromoteMember] = new AlliancePermissionRule(AllianceAction.PromoteMember, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Sworn, null, 0, 0, 0, 0, "Only the King and Marshals", "promote members");
            dict[AllianceAction.DemoteMember] = new AlliancePermissionRule(AllianceAction.DemoteMember, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Banneret, null, 0, 0, 0, 0, "Only the King and Marshals", "demote members");
            dict[AllianceAction.AssignRole] = new AlliancePermissionRule(AllianceAction.AssignRole, AllianceRank.King, AllianceRole.None, true, null, null, 0, 0, 0, 0, "Only the King", "assign special roles");
            // Needs a lower-ranked target, and a Marshal may kick up to Banneret. The first limit,
            // 5, equals MarshalDailyKickLimit.
            dict[AllianceAction.KickMember] = new AlliancePermissionRule(AllianceAction.KickMember, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Banneret, null, 5, 0, 0, 0, "Only the King and Marshals", "kick members");
            dict[AllianceAction.TransferCrown] = new AlliancePermissionRule(AllianceAction.TransferCrown, AllianceRank.King, AllianceRole.None, true, null, null, 0, 0, 0, 0, "Only the King", "transfer the crown");
            dict[AllianceAction.DisbandAlliance] = new AlliancePermissionRule(AllianceAction.DisbandAlliance, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "disband the alliance");
            dict[AllianceAction.EditSettings] = new AlliancePermissionRule(AllianceAction.EditSettings, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "edit alliance settings");
            dict[AllianceAction.EditEmblem] = new AlliancePermissionRule(AllianceAction.EditEmblem, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "edit the alliance emblem");
            dict[AllianceAction.CreateNotice] = new AlliancePermissionRule(AllianceAction.CreateNotice, AllianceRank.Marshal, AllianceRole.Herald, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Herald", "post notices");
            dict[AllianceAction.EditNotice] = new AlliancePermissionRule(AllianceAction.EditNotice, AllianceRank.Marshal, AllianceRole.Herald, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Herald", "edit notices");
            dict[AllianceAction.DeleteNotice] = new AlliancePermissionRule(AllianceAction.DeleteNotice, AllianceRank.Marshal, AllianceRole.Herald, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Herald", "delete notices");
            dict[AllianceAction.PinNotice] = new AlliancePermissionRule(AllianceAction.PinNotice, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "pin notices");
            dict[AllianceAction.RemindNoticeUnread] = new AlliancePermissionRule(AllianceAction.RemindNoticeUnread, AllianceRank.Marshal, AllianceRole.Herald, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Herald", "remind unread members");
            dict[AllianceAction.DeleteChatMessage] = new AlliancePermissionRule(AllianceAction.DeleteChatMessage, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "delete alliance chat messages");
            dict[AllianceAction.ViewModerationQueue] = new AlliancePermissionRule(AllianceAction.ViewModerationQueue, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "view the moderation queue");
            dict[AllianceAction.IssueWarning] = new AlliancePermissionRule(AllianceAction.IssueWarning, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Banneret, null, 20, 0, 0, 0, "Only the King and Marshals", "issue formal warnings");
            // This is the only rule with a Banneret target cap. Bannerets pass on rank but may act
            // on Squires only, while Marshals may act up to Banneret. The last two numbers are the
            // Marshal and Banneret mute-minute constants.
            dict[AllianceAction.IssueMute] = new AlliancePermissionRule(AllianceAction.IssueMute, AllianceRank.Banneret, AllianceRole.None, true, AllianceRank.Banneret, AllianceRank.Squire, 20, 5, MarshalMaxMuteMinutes, BanneretMaxMuteMinutes, "Only the King, Marshals, and Bannerets", "mute members in chat");
            dict[AllianceAction.IssueContributionPenalty] = new AlliancePermissionRule(AllianceAction.IssueContributionPenalty, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Banneret, null, 20, 0, 0, 0, "Only the King and Marshals", "apply contribution penalties");
            dict[AllianceAction.IssueFeatureBan] = new AlliancePermissionRule(AllianceAction.IssueFeatureBan, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Banneret, null, 20, 0, MaxFeatureBanDays * 1440, 0, "Only the King and Marshals", "restrict member access to alliance features");
            dict[AllianceAction.RevokeSanction] = new AlliancePermissionRule(AllianceAction.RevokeSanction, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Banneret, null, 0, 0, 0, 0, "Only the King and Marshals", "revoke sanctions");
            dict[AllianceAction.ReviewAppeal] = new AlliancePermissionRule(AllianceAction.ReviewAppeal, AllianceRank.Marshal, AllianceRole.None, true, AllianceRank.Banneret, null, 0, 0, 0, 0, "Only the King and Marshals", "review sanction appeals");
            dict[AllianceAction.SendKingsGift] = new AlliancePermissionRule(AllianceAction.SendKingsGift, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "send King's Gifts");
            dict[AllianceAction.GrantCustomTitle] = new AlliancePermissionRule(AllianceAction.GrantCustomTitle, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "grant custom titles");
            // The Quartermaster role lets a Banneret pass even though MinRank is Marshal. The two
            // limits are the Marshal and Quartermaster daily storehouse constants.
            dict[AllianceAction.DistributeStorehouse] = new AlliancePermissionRule(AllianceAction.DistributeStorehouse, AllianceRank.Marshal, AllianceRole.Quartermaster, false, null, null, MarshalStorehouseDailyLimit, QuartermasterStorehouseDailyLimit, 0, 0, "Only the King, Marshals, and the Quartermaster", "distribute storehouse resources");
            dict[AllianceAction.ViewTreasuryLedger] = new AlliancePermissionRule(AllianceAction.ViewTreasuryLedger, AllianceRank.Marshal, AllianceRole.Quartermaster, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Quartermaster", "view the treasury ledger");
            dict[AllianceAction.StartResearch] = new AlliancePermissionRule(AllianceAction.StartResearch, AllianceRank.Marshal, AllianceRole.Loremaster, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Loremaster", "start or queue alliance research");
            dict[AllianceAction.SetRecommendedResearch] = new AlliancePermissionRule(AllianceAction.SetRecommendedResearch, AllianceRank.Marshal, AllianceRole.Loremaster, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Loremaster", "mark recommended research");
            dict[AllianceAction.RestockShop] = new AlliancePermissionRule(AllianceAction.RestockShop, AllianceRank.Marshal, AllianceRole.Quartermaster, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Quartermaster", "restock limited alliance shop items");
            dict[AllianceAction.StartRally] = new AlliancePermissionRule(AllianceAction.StartRally, AllianceRank.Banneret, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and Bannerets", "launch an alliance rally");
            dict[AllianceAction.JoinPvpRally] = new AlliancePermissionRule(AllianceAction.JoinPvpRally, AllianceRank.Sworn, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Sworn members and above", "join PvP rallies (Squires can only join PvE rallies)");
            dict[AllianceAction.CancelRally] = new AlliancePermissionRule(AllianceAction.CancelRally, AllianceRank.Banneret, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the rally leader, Marshals, or the King", "cancel a rally");
            dict[AllianceAction.PlaceBanner] = new AlliancePermissionRule(AllianceAction.PlaceBanner, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "place territory banners");
            dict[AllianceAction.RemoveBanner] = new AlliancePermissionRule(AllianceAction.RemoveBanner, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "remove territory banners");
            dict[AllianceAction.ProposeDiplomacy] = new AlliancePermissionRule(AllianceAction.ProposeDiplomacy, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "propose diplomatic agreements");
            dict[AllianceAction.ConfirmDiplomacy] = new AlliancePermissionRule(AllianceAction.ConfirmDiplomacy, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "confirm or break diplomatic agreements");
            dict[AllianceAction.DeclareWar] = new AlliancePermissionRule(AllianceAction.DeclareWar, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "declare an alliance war");
            dict[AllianceAction.ProposeCeasefire] = new AlliancePermissionRule(AllianceAction.ProposeCeasefire, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "propose or accept a ceasefire");
            dict[AllianceAction.ViewLeadershipLogs] = new AlliancePermissionRule(AllianceAction.ViewLeadershipLogs, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "view leadership audit logs");
            // Bannerets and Marshals pass on rank. The King also outranks Banneret, so
            // GetViolationReason refuses the King with a separate check placed before the rank
            // test.
            dict[AllianceAction.VoteSuccession] = new AlliancePermissionRule(AllianceAction.VoteSuccession, AllianceRank.Banneret, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only Marshals and Bannerets", "vote in a Crown succession");
            // Squire is the lowest rank, so this rule and the three after it admit every member.
            dict[AllianceAction.RequestHelp] = new AlliancePermissionRule(AllianceAction.RequestHelp, AllianceRank.Squire, AllianceRole.None, false, null, null, 0, 0, 0, 0, "All alliance members", "request alliance timer help");
            dict[AllianceAction.GiveHelp] = new AlliancePermissionRule(AllianceAction.GiveHelp, AllianceRank.Squire, AllianceRole.None, false, null, null, 0, 0, 0, 0, "All alliance members", "send alliance timer help");
            dict[AllianceAction.BuyFromShop] = new AlliancePermissionRule(AllianceAction.BuyFromShop, AllianceRank.Squire, AllianceRole.None, false, null, null, 0, 0, 0, 0, "All alliance members", "buy items from the Alliance Shop");
            dict[AllianceAction.JoinPveRally] = new AlliancePermissionRule(AllianceAction.JoinPveRally, AllianceRank.Squire, AllianceRole.None, false, null, null, 0, 0, 0, 0, "All alliance members", "join PvE alliance rallies");
            dict[AllianceAction.StartCapitalProject] = new AlliancePermissionRule(AllianceAction.StartCapitalProject, AllianceRank.Marshal, AllianceRole.Castellan, false, null, null, 0, 0, 0, 0, "Only the King, Marshals, and the Castellan", "start Capital construction projects");
            // A Marshal's penalty above MarshalMaxPenaltyWithoutConfirmPct waits for this.
            dict[AllianceAction.ConfirmMarshalDiscipline] = new AlliancePermissionRule(AllianceAction.ConfirmMarshalDiscipline, AllianceRank.King, AllianceRole.None, true, null, null, 0, 0, 0, 0, "Only the King", "confirm or reject Marshal sanctions");
            // Same rank test as CapitalRules.EvaluateFoundingRequirements.
            dict[AllianceAction.FoundCapital] = new AlliancePermissionRule(AllianceAction.FoundCapital, AllianceRank.Marshal, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King and Marshals", "found or relocate the Alliance Capital");
            dict[AllianceAction.ManageDawnCoalition] = new AlliancePermissionRule(AllianceAction.ManageDawnCoalition, AllianceRank.King, AllianceRole.None, false, null, null, 0, 0, 0, 0, "Only the King", "accept, invite to or leave a Dawn Coalition");

            // Assigned only after all rows are added, so the table is never seen half-built.
            _matrix = dict;
        }

        /// <summary>
        /// For an action with no entry, falls back to a King-only rule that requires a lower
        /// target, so DenyReason can still build a message. GetViolationReason does not use this
        /// fallback and refuses such an action outright.
        /// </summary>
        public static AlliancePermissionRule GetRule(AllianceAction action)
        {
            return _matrix.TryGetValue(action, out var rule) ? rule : new AlliancePermissionRule(action, AllianceRank.King, AllianceRole.None, true, null, null, 0, 0, 0, 0, "Only the King", "perform this action");
        }

        /// <summary>
        /// True only when GetViolationReason returns null or empty. Target-rank limits apply only
        /// when targetRank is passed.
        /// </summary>
        public static bool Can(AllianceRank actorRank, AllianceRole roles, AllianceAction action, AllianceRank? targetRank = null, int permissionFlags = 0)
        {
            return string.IsNullOrEmpty(GetViolationReason(actorRank, roles, action, targetRank, permissionFlags));
        }

        /// <summary>
        /// Returns the specific refusal when there is one. Otherwise it builds the rule's generic
        /// who-can sentence, so the result is never null, even for an allowed action.
        /// </summary>
        public static string? DenyReason(AllianceRank actorRank, AllianceRole roles, AllianceAction action, AllianceRank? targetRank = null, int permissionFlags = 0)
        {
            var reason = GetViolationReason(actorRank, roles, action, targetRank, permissionFlags);
            if (!string.IsNullOrEmpty(reason)) return reason;

            var rule = GetRule(action);
            return $"{rule.RequiredWhoDescription} can {rule.ActionVerbDescription}.";
        }

        /// <summary>
        /// Returns null when the action is allowed, or else the first refusal found, checked in
        /// this order: unknown action, the King voting in a succession, the rank/role/flag test,
        /// then the target-rank limits.
        /// </summary>
        private static string? GetViolationReason(AllianceRank actorRank, AllianceRole roles, AllianceAction action, AllianceRank? targetRank, int permissionFlags = 0)
        {
            // An action with no rule is refused for every rank, the King included, because this
            // returns before any rank test.
            if (!_matrix.TryGetValue(action, out var rule))
            {
                return "Only the King can perform this action.";
            }

            // Succession Vote: The King is the defendant and must remain neutral.
            if (action == AllianceAction.VoteSuccession && actorRank == AllianceRank.King)
            {
                return "The reigning King cannot vote in a succession claim.";
            }

            // The King (5) meets every MinRank, so apart from the succession vote the King clears
            // this test for any action in the table.
            bool hasRankMatch = actorRank >= rule.MinRank;
            // Below Banneret, a role counts only if the actor also holds Castellan. Example: a
            // Sworn Recruiter inviting fails both tests, but a Sworn member holding Castellan and
            // Recruiter passes, because the Castellan bit opens the gate and the Recruiter bit
            // matches. A rule with no allowed roles never matches on role.
            bool hasRoleMatch = ((actorRank >= AllianceRank.Banneret) || roles.HasFlag(AllianceRole.Castellan)) && rule.AllowedRoles != AllianceRole.None && (roles & rule.AllowedRoles) != 0;
            
            bool hasPostDispatchFlag = false;
            // Only CreateNotice honours the flag; EditNotice and DeleteNotice still need rank or
            // the Herald role.
            if (action == AllianceAction.CreateNotice && (permissionFlags & FlagPostDispatch) != 0)
            {
                hasPostDispatchFlag = true;
            }

            // Passing any one of the three tests is enough, and the target checks below still
            // apply.
            if (!hasRankMatch && !hasRoleMatch && !hasPostDispatchFlag)
            {
                return $"{rule.RequiredWhoDescription} can {rule.ActionVerbDescription}.";
            }

            // Without a target rank, as in GetAllowedActions, all target limits are skipped.
            if (targetRank.HasValue)
            {
                // Equal rank counts as too high, so a Marshal (4) cannot act on another Marshal
                // (4).
                if (rule.RequiresLowerTargetRank && targetRank.Value >= actorRank)
                {
                    return $"You cannot {rule.ActionVerbDescription} on a member of equal or higher rank ({AllianceDisplayNames.GetRankName(targetRank.Value)}).";
                }

                // Applies to a Marshal actor only; the King has no such cap. Example:
                // PromoteMember caps Marshals at Sworn, so promoting a Banneret (3 > 2) returns
                // the King-only promotion message.
                if (actorRank == AllianceRank.Marshal && rule.MaxTargetRankForMarshal.HasValue && targetRank.Value > rule.MaxTargetRankForMarshal.Value)
                {
                    if (action == AllianceAction.PromoteMember)
                        return "Only the King can promote a member to Marshal.";
                    return $"Marshals can only {rule.ActionVerbDescription} up to {AllianceDisplayNames.GetRankName(rule.MaxTargetRankForMarshal.Value)}.";
                }

                // A Banneret who passed through a matching role skips this cap. For IssueMute the
                // cap is Squire, so a Banneret muting a Sworn member (2 > 1) is refused.
                if (actorRank == AllianceRank.Banneret && !hasRoleMatch && rule.MaxTargetRankForBanneret.HasValue && targetRank.Value > rule.MaxTargetRankForBanneret.Value)
                {
                    return $"Bannerets can only {rule.ActionVerbDescription} on a {AllianceDisplayNames.GetRankName(rule.MaxTargetRankForBanneret.Value)}.";
                }
            }

            return null;
        }

        /// <summary>
        /// Lists each table action the actor passes with no target rank, so target limits are not
        /// reflected. The order is the table's enumeration order, and the SetRecommendedTech alias
        /// never appears separately.
        /// </summary>
        public static List<AllianceAction> GetAllowedActions(AllianceRank actorRank, AllianceRole roles, int permissionFlags = 0)
        {
            var allowed = new List<AllianceAction>();
            foreach (var action in _matrix.Keys)
            {
                if (Can(actorRank, roles, action, null, permissionFlags))
                {
                    allowed.Add(action);
                }
            }
            return allowed;
        }

        /// <summary>
        /// The King gets int.MaxValue as an unlimited value. Every rank below Marshal gets 0, which
        /// matches the KickMember rule's Marshal minimum.
        /// </summary>
        public static int GetDailyKickLimit(AllianceRank actorRank)
        {
            switch (actorRank)
            {
                case AllianceRank.King:
                    return int.MaxValue; // Unlimited
                case AllianceRank.Marshal:
                    return MarshalDailyKickLimit; // 5
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The King shares the Marshal's 10080-minute cap rather than getting unlimited time, and
        /// Sworn and Squire get 0.
        /// </summary>
        public static int GetMaxMuteDurationMinutes(AllianceRank actorRank)
        {
            switch (actorRank)
            {
                case AllianceRank.King:
                    return MarshalMaxMuteMinutes; // 7 days
                case AllianceRank.Marshal:
                    return MarshalMaxMuteMinutes; // 7 days
                case AllianceRank.Banneret:
                    return BanneretMaxMuteMinutes; // 1 hour
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The order of checks matters: the King and Marshals return before the role test, so only
        /// a Banneret holding Quartermaster reaches 100,000. Any rank below Banneret returns 0
        /// whatever its roles.
        /// </summary>
        public static int GetStorehouseDailyDistributionCap(AllianceRank actorRank, AllianceRole roles)
        {
            if (actorRank == AllianceRank.King) return int.MaxValue;
            if (actorRank == AllianceRank.Marshal) return MarshalStorehouseDailyLimit;
            if (actorRank >= AllianceRank.Banneret && roles.HasFlag(AllianceRole.Quartermaster)) return QuartermasterStorehouseDailyLimit;
            return 0;
        }

        /// <summary>
        /// Only a Marshal can need confirmation. The test is strictly greater, so 20 returns false
        /// and 21 returns true, and the King and lower ranks return false for any percentage.
        /// </summary>
        public static bool RequiresKingConfirmationForPenalty(AllianceRank actorRank, int penaltyPct)
        {
            return actorRank == AllianceRank.Marshal && penaltyPct > MarshalMaxPenaltyWithoutConfirmPct;
        }
    }
}
