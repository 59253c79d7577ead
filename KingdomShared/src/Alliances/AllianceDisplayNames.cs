/*
 * Turns alliance enum values into player-facing text for the client's labels and hover tooltips.
 * Each enum has a pair of methods: a Get…Name method for a short label and a Get…Description
 * method for a one-sentence tooltip. Each method is a pure switch expression with no shared state,
 * so calls can be made in any order. Any value without its own arm falls to the discard case,
 * which gives a generic string. Numbers inside the text, such as the 7-day rejoin block, the 3
 * pinned notices or the +20% Honor bonus, are plain wording; nothing here computes or checks them.
 * GetActiveRoleNames is the one method that does more than a single lookup: it splits a combined
 * role value into separate labels.
 */
using System.Collections.Generic;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Player-facing names, roles, permissions, and hover descriptions for alliances.
/// </summary>
public static class AllianceDisplayNames
{
    /// <summary>Returns the display name for an alliance rank.</summary>
    public static string GetRankName(AllianceRank rank) => rank switch
    {
        AllianceRank.King =>
            "King",

        AllianceRank.Marshal =>
            "Marshal",

        AllianceRank.Banneret =>
            "Banneret",

        AllianceRank.Sworn =>
            "Sworn",

        AllianceRank.Squire =>
            "Squire",

        _ => "Member"
    };

    /// <summary>Returns the hover description for an alliance rank.</summary>
    public static string GetRankDescription(AllianceRank rank) => rank switch
    {
        AllianceRank.King =>
            "King: supreme ruler of the alliance; commands war, diplomacy, roles, and the royal treasury.",

        AllianceRank.Marshal =>
            "Marshal: second in command; manages members, notices, discipline, research, and rallies.",

        AllianceRank.Banneret =>
            "Banneret: veteran officer; recruits members, leads rallies, and mutes unruly Squires.",

        AllianceRank.Sworn =>
            "Sworn: full battle brother; joins all PvE and PvP rallies, donates, and claims alliance rewards.",

        AllianceRank.Squire =>
            "Squire: newly sworn initiate; can join PvE rallies and help allies while proving their loyalty.",

        _ => "Alliance member."
    };

    /// <summary>Returns the display name for a special alliance role.</summary>
    public static string GetRoleName(AllianceRole role) => role switch
    {
        AllianceRole.Herald =>
            "Herald",

        AllianceRole.Quartermaster =>
            "Quartermaster",

        AllianceRole.Recruiter =>
            "Recruiter",

        AllianceRole.Loremaster =>
            "Loremaster",

        AllianceRole.Castellan =>
            "Castellan",

        _ => "None"
    };

    /// <summary>Returns the hover description for a special alliance role.</summary>
    public static string GetRoleDescription(AllianceRole role) => role switch
    {
        AllianceRole.Herald =>
            "Herald: manages the alliance notice board and reminds members of unread decrees.",

        AllianceRole.Quartermaster =>
            "Quartermaster: oversees storehouse distributions, treasury logs, and shop restocking.",

        AllianceRole.Recruiter =>
            "Recruiter: reviews applications and sends invitations to prospective lords.",

        AllianceRole.Loremaster =>
            "Loremaster: directs alliance research and sets the recommended technology path.",

        AllianceRole.Castellan =>
            "Castellan: oversees the Alliance Capital and can start Capital Works construction projects.",

        _ => "No special office assigned."
    };

    /// <summary>Returns all currently active role display names, isolating multiple roles.</summary>
    public static List<string> GetActiveRoleNames(AllianceRole roles)
    {
        // The roles value is treated as a bit set that can hold several offices at once. Passing
        // such a combined value straight to GetRoleName would usually miss every arm and give
        // "None". This method avoids that by testing each of the five known roles on its own and
        // asking GetRoleName for that single role's label. Each call builds and returns a fresh
        // list, so a caller may sort or change it without affecting other callers.
        var result = new List<string>();

        // Enum.HasFlag is true only when every bit of the argument is also set in roles. For
        // example, with roles = Herald | Castellan this check passes, the next three fail, and the
        // Castellan check passes, giving ["Herald", "Castellan"]. The output order follows the
        // order of these checks, not the numeric values of the flags.
        if (roles.HasFlag(AllianceRole.Herald))
            result.Add(GetRoleName(AllianceRole.Herald));

        // Each check stands alone rather than in an else-if chain, so one holder of several
        // offices gets one label per office. Removing that independence would report only the
        // first office that matches.
        if (roles.HasFlag(AllianceRole.Quartermaster))
            result.Add(GetRoleName(AllianceRole.Quartermaster));

        // The label is still looked up through GetRoleName rather than written in here. A change
        // to a role's wording in that switch then shows up in this list too.
        if (roles.HasFlag(AllianceRole.Recruiter))
            result.Add(GetRoleName(AllianceRole.Recruiter));

        // Each check tests a single role value and none depends on another. The checks can be
        // reordered to change the display order without changing which roles are found.
        if (roles.HasFlag(AllianceRole.Loremaster))
            result.Add(GetRoleName(AllianceRole.Loremaster));

        // Bits in roles that match none of the five checked roles are dropped without any
        // placeholder. The result never holds the "None" default from GetRoleName.
        if (roles.HasFlag(AllianceRole.Castellan))
            result.Add(GetRoleName(AllianceRole.Castellan));

        // For a value with none of the five role bits set, for example zero, this returns an empty
        // list rather than null. Callers can then iterate or count the result without a null
        // check.
        return result;
    }

    /// <summary>Returns the display name for a recruitment mode.</summary>
    public static string GetRecruitmentModeName(RecruitmentMode mode) => mode switch
    {
        RecruitmentMode.Open =>
            "Open",

        RecruitmentMode.ApplicationOnly =>
            "Application Only",

        RecruitmentMode.InviteOnly =>
            "Invite Only",

        RecruitmentMode.Closed =>
            "Closed",

        _ => "Open"
    };

    /// <summary>Returns the hover description for a recruitment mode.</summary>
    public static string GetRecruitmentModeDescription(RecruitmentMode mode) => mode switch
    {
        RecruitmentMode.Open =>
            "Any lord meeting the Castle and Power requirements can join immediately.",

        RecruitmentMode.ApplicationOnly =>
            "Lords must submit an application for a Banneret, Marshal, Recruiter, or King to approve.",

        RecruitmentMode.InviteOnly =>
            "Lords can only join by accepting a direct invitation from alliance leadership.",

        RecruitmentMode.Closed =>
            "This alliance is not currently accepting new members or applications.",

        _ => "Standard recruitment."
    };

    /// <summary>Returns the display name for an alliance action.</summary>
    public static string GetActionName(AllianceAction action) => action switch
    {
        AllianceAction.InviteMember => "Invite Member",
        AllianceAction.AcceptApplication => "Accept Application",
        AllianceAction.DeclineApplication => "Decline Application",
        AllianceAction.PromoteMember => "Promote Member",
        AllianceAction.DemoteMember => "Demote Member",
        AllianceAction.AssignRole => "Assign Special Role",
        AllianceAction.KickMember => "Kick Member",
        AllianceAction.TransferCrown => "Transfer the Crown",
        AllianceAction.DisbandAlliance => "Disband Alliance",
        AllianceAction.EditSettings => "Edit Alliance Settings",
        AllianceAction.EditEmblem => "Edit Alliance Emblem",
        AllianceAction.CreateNotice => "Post Notice",
        AllianceAction.EditNotice => "Edit Notice",
        AllianceAction.DeleteNotice => "Delete Notice",
        AllianceAction.PinNotice => "Pin Notice",
        AllianceAction.RemindNoticeUnread => "Remind Unread Members",
        AllianceAction.DeleteChatMessage => "Remove Chat Message",
        AllianceAction.ViewModerationQueue => "View Moderation Queue",
        AllianceAction.IssueWarning => "Issue Warning",
        AllianceAction.IssueMute => "Chat Mute",
        AllianceAction.IssueContributionPenalty => "Contribution Penalty",
        AllianceAction.IssueFeatureBan => "Feature Restriction",
        AllianceAction.RevokeSanction => "Revoke Sanction",
        AllianceAction.ReviewAppeal => "Review Appeal",
        AllianceAction.SendKingsGift => "Send King's Gift",
        AllianceAction.GrantCustomTitle => "Grant Custom Title",
        AllianceAction.DistributeStorehouse => "Distribute Storehouse",
        AllianceAction.ViewTreasuryLedger => "View Treasury Ledger",
        AllianceAction.StartResearch => "Start Research",
        AllianceAction.SetRecommendedResearch => "Set Recommended Research",
        AllianceAction.RestockShop => "Restock Alliance Shop",
        AllianceAction.StartRally => "Start Rally",
        AllianceAction.JoinPvpRally => "Join PvP Rally",
        AllianceAction.CancelRally => "Cancel Rally",
        AllianceAction.PlaceBanner => "Place Territory Banner",
        AllianceAction.RemoveBanner => "Remove Territory Banner",
        AllianceAction.ProposeDiplomacy => "Propose Diplomacy",
        AllianceAction.ConfirmDiplomacy => "Confirm Diplomacy",
        AllianceAction.DeclareWar => "Declare War",
        AllianceAction.ProposeCeasefire => "Propose Ceasefire",
        AllianceAction.ViewLeadershipLogs => "View Leadership Logs",
        AllianceAction.VoteSuccession => "Claim the Crown Vote",
        AllianceAction.RequestHelp => "Request Alliance Help",
        AllianceAction.GiveHelp => "Send Alliance Help",
        AllianceAction.StartCapitalProject => "Start Capital Project",
        _ => "Alliance Action"
    };

    /// <summary>Returns the hover description for an alliance action.</summary>
    public static string GetActionDescription(AllianceAction action) => action switch
    {
        AllianceAction.InviteMember =>
            "Send an official invitation to a lord to join the alliance.",

        AllianceAction.AcceptApplication =>
            "Approve a pending membership application.",

        AllianceAction.DeclineApplication =>
            "Decline a pending membership application.",

        AllianceAction.PromoteMember =>
            "Raise a member to the next rank within rank capacity limits.",

        AllianceAction.DemoteMember =>
            "Lower a member's rank by one tier.",

        AllianceAction.AssignRole =>
            "Grant or remove a special office (Herald, Quartermaster, Recruiter, Loremaster, or Castellan).",

        AllianceAction.KickMember =>
            "Expel a member from the alliance and block re-joining for 7 days.",

        AllianceAction.TransferCrown =>
            "Offer the Crown to a Marshal or Banneret to become the new King.",

        AllianceAction.DisbandAlliance =>
            "Permanently dissolve the alliance.",

        AllianceAction.EditSettings =>
            "Update the alliance description, language, recruitment mode, and entry requirements.",

        AllianceAction.EditEmblem =>
            "Customize the alliance shield shape, tinctures, pattern, and heraldic charge.",

        AllianceAction.CreateNotice =>
            "Publish an announcement or rule notice on the alliance notice board.",

        AllianceAction.EditNotice =>
            "Update the text or category of an existing notice.",

        AllianceAction.DeleteNotice =>
            "Remove a notice from the alliance notice board.",

        AllianceAction.PinNotice =>
            "Pin up to 3 important notices to the top of the board and overview.",

        AllianceAction.RemindNoticeUnread =>
            "Send a reminder mail to members who have not yet read a notice.",

        AllianceAction.DeleteChatMessage =>
            "Remove an inappropriate message from alliance chat.",

        AllianceAction.ViewModerationQueue =>
            "Inspect reported chat messages, active sanctions, and member appeals.",

        AllianceAction.IssueWarning =>
            "Record a formal warning on a member's standing.",

        AllianceAction.IssueMute =>
            "Temporarily silence a member in alliance chat.",

        AllianceAction.IssueContributionPenalty =>
            "Reduce a member's weekly and monthly contribution score by a percentage.",

        AllianceAction.IssueFeatureBan =>
            "Temporarily restrict a member from using selected alliance features.",

        AllianceAction.RevokeSanction =>
            "Lift an active mute, restriction, or warning early.",

        AllianceAction.ReviewAppeal =>
            "Uphold, reduce, or overturn a member's sanction appeal.",

        AllianceAction.SendKingsGift =>
            "Award a gift from the royal treasury to a deserving member or rank group.",

        AllianceAction.GrantCustomTitle =>
            "Bestow a custom honorific title displayed beside a member's name.",

        AllianceAction.DistributeStorehouse =>
            "Send stockpiled resources from the alliance storehouse to a member.",

        AllianceAction.ViewTreasuryLedger =>
            "Inspect deposits, distributions, and upkeep entries in the treasury ledger.",

        AllianceAction.StartResearch =>
            "Begin or queue an alliance technology project once funded.",

        AllianceAction.SetRecommendedResearch =>
            "Highlight a priority technology so donors earn +20% bonus Honor.",

        AllianceAction.RestockShop =>
            "Spend Alliance Funds to restock limited items in the alliance shop.",

        AllianceAction.StartRally =>
            "Call allies to muster a combined army against an elite camp, Bastion, or rival.",

        AllianceAction.JoinPvpRally =>
            "Commit a Starwarden group and troops to an offensive PvP rally.",

        AllianceAction.CancelRally =>
            "Call off an open rally before the combined army marches.",

        AllianceAction.PlaceBanner =>
            "Erect an alliance banner on the world map to claim surrounding territory.",

        AllianceAction.RemoveBanner =>
            "Dismantle an existing alliance banner.",

        AllianceAction.ProposeDiplomacy =>
            "Propose an alliance, non-aggression pact, or rivalry with another alliance.",

        AllianceAction.ConfirmDiplomacy =>
            "Ratify or terminate a diplomatic treaty on behalf of the alliance.",

        AllianceAction.DeclareWar =>
            "Declare formal war on a rival alliance after a 24-hour preparation phase.",

        AllianceAction.ProposeCeasefire =>
            "Offer or accept a mutual ceasefire to end an active war.",

        AllianceAction.ViewLeadershipLogs =>
            "View internal moderation, role, and leadership audit records.",

        AllianceAction.VoteSuccession =>
            "Cast a vote among officers to claim the Crown when the King is inactive.",

        AllianceAction.RequestHelp =>
            "Ask alliance members to speed up an active building, research, or repair timer.",

        AllianceAction.GiveHelp =>
            "Send timer assistance to open alliance member help requests.",

        AllianceAction.StartCapitalProject =>
            "Open a new Capital Works construction or upgrade project for alliance members to fund.",

        _ => "Perform an alliance operation."
    };

    /// <summary>Returns the display name for a disciplinary sanction type.</summary>
    public static string GetSanctionName(SanctionType type) => type switch
    {
        SanctionType.Warning =>
            "Formal Warning",

        SanctionType.Mute =>
            "Chat Mute",

        SanctionType.ContributionPenalty =>
            "Contribution Penalty",

        SanctionType.FeatureBan =>
            "Feature Restriction",

        SanctionType.Demotion =>
            "Rank Demotion",

        SanctionType.Kick =>
            "Expulsion",

        _ => "Sanction"
    };

    /// <summary>Returns the hover description for a disciplinary sanction.</summary>
    public static string GetSanctionDescription(SanctionType type) => type switch
    {
        SanctionType.Warning =>
            "A formal notice recorded on the member's record for 30 days. Three warnings prompt an escalation review.",

        SanctionType.Mute =>
            "Blocks the member from sending messages in alliance chat until the timer expires.",

        SanctionType.ContributionPenalty =>
            "Reduces the member's weekly and monthly contribution points by 10% to 50% (never below zero).",

        SanctionType.FeatureBan =>
            "Temporarily blocks access to specific alliance features such as the Shop, Storehouse, or Rallies.",

        SanctionType.Demotion =>
            "Immediately lowers the member's rank by one tier.",

        SanctionType.Kick =>
            "Removes the member from the alliance and prevents re-joining for 7 days.",

        _ => "Disciplinary measure."
    };

    /// <summary>Returns the display name for an alliance feature.</summary>
    public static string GetFeatureName(AllianceFeature feature) => feature switch
    {
        AllianceFeature.Help =>
            "Alliance Help",

        AllianceFeature.Shop =>
            "Alliance Shop",

        AllianceFeature.Storehouse =>
            "Storehouse",

        AllianceFeature.Rallies =>
            "Alliance Rallies",

        AllianceFeature.Gifts =>
            "Alliance Gifts",

        AllianceFeature.Chat =>
            "Alliance Chat",

        AllianceFeature.TerritoryBanners =>
            "Territory Banners",

        AllianceFeature.Diplomacy =>
            "Diplomacy",

        AllianceFeature.War =>
            "Alliance War",

        AllianceFeature.Bastions =>
            "Dark Realm Bastions",

        AllianceFeature.SecondResearchSlot =>
            "Second Research Queue Slot",

        _ => "None"
    };

    /// <summary>Returns the hover description for an alliance feature.</summary>
    public static string GetFeatureDescription(AllianceFeature feature) => feature switch
    {
        AllianceFeature.Help =>
            "Request and send timer speed-ups for building, research, and repairs.",

        AllianceFeature.Shop =>
            "Exchange personal Honor for items and speed-ups in the alliance shop.",

        AllianceFeature.Storehouse =>
            "Deposit and receive shared resources protected by the alliance.",

        AllianceFeature.Rallies =>
            "Launch and join multi-lord armies against elite camps and bastions.",

        AllianceFeature.Gifts =>
            "Claim bonus chests earned when allies clear rallies, bastions, or bundles.",

        AllianceFeature.Chat =>
            "Speak and share battle reports in the private alliance chat channel.",

        AllianceFeature.TerritoryBanners =>
            "Place banners on the world map to claim territory and march speed bonuses.",

        AllianceFeature.Diplomacy =>
            "Form alliances and non-aggression pacts with neighboring alliances.",

        AllianceFeature.War =>
            "Declare formal alliance wars and compete for war chests.",

        AllianceFeature.Bastions =>
            "Rally against Dark Realm Bastions to advance Breach Progress toward the Black Star.",

        AllianceFeature.SecondResearchSlot =>
            "Queue a second alliance technology project to start automatically.",

        _ => "No feature specified."
    };

    /// <summary>Returns the display name for a diplomatic status.</summary>
    public static string GetDiplomacyStatusName(DiplomacyStatus status) => status switch
    {
        DiplomacyStatus.Neutral =>
            "Neutral",

        DiplomacyStatus.NonAggressionPact =>
            "Non-Aggression Pact",

        DiplomacyStatus.Ally =>
            "Ally",

        DiplomacyStatus.Enemy =>
            "Enemy",

        DiplomacyStatus.AtWar =>
            "At War",

        _ => "Neutral"
    };

    /// <summary>Returns the hover description for a diplomatic status.</summary>
    public static string GetDiplomacyStatusDescription(DiplomacyStatus status) => status switch
    {
        DiplomacyStatus.Neutral =>
            "No formal treaty exists; standard realm engagement rules apply.",

        DiplomacyStatus.NonAggressionPact =>
            "Both alliances have agreed not to attack or scout one another; breaking requires 12 hours' notice.",

        DiplomacyStatus.Ally =>
            "Sworn allies; attacks against each other are blocked and territories are friendly.",

        DiplomacyStatus.Enemy =>
            "Marked as a hostile rival on the world map and diplomacy board.",

        DiplomacyStatus.AtWar =>
            "Locked in formal alliance war; combat wins and banner takedowns earn war score.",

        _ => "Standard diplomatic standing."
    };

    /// <summary>Returns the display name for a member activity bucket.</summary>
    public static string GetActivityBucketName(ActivityBucket bucket) => bucket switch
    {
        ActivityBucket.Online =>
            "Online Now",

        ActivityBucket.ActiveToday =>
            "Active Today",

        ActivityBucket.ActiveThisWeek =>
            "Active This Week",

        ActivityBucket.Inactive3Days =>
            "3+ Days Offline",

        ActivityBucket.Inactive7Days =>
            "7+ Days Offline",

        ActivityBucket.Inactive14Days =>
            "14+ Days Offline",

        _ => "Active"
    };

    /// <summary>Returns the hover description for a member activity bucket.</summary>
    public static string GetActivityBucketDescription(ActivityBucket bucket) => bucket switch
    {
        ActivityBucket.Online =>
            "This lord is currently connected to the realm.",

        ActivityBucket.ActiveToday =>
            "This lord was active within the last 24 hours.",

        ActivityBucket.ActiveThisWeek =>
            "This lord was active within the last 3 days.",

        ActivityBucket.Inactive3Days =>
            "This lord has been offline for 3 to 6 days.",

        ActivityBucket.Inactive7Days =>
            "This lord has been offline for 7 to 13 days.",

        ActivityBucket.Inactive14Days =>
            "This lord has been offline for 14 or more days.",

        _ => "Member activity status."
    };
}
