using System;

namespace Kingdom.Shared.Alliances;

/// <summary>
/// Role bits can be combined, so one member may hold several roles. The six bits fill values up to
/// 63, within byte range.
/// </summary>
[Flags]
public enum AllianceRole : byte
{
    None = 0,
    Banneret = 1 << 0,
    Marshal = 1 << 1,
    General = 1 << 2,
    Banker = 1 << 3,
    Thane = 1 << 4,
    Initiate = 1 << 5,
    All = Banneret | Marshal | General | Banker | Thane | Initiate
}


/// <summary>
/// Rank order matters: a higher number is a higher rank. These numbers do not match the
/// AllianceRole bit values with the same names.
/// </summary>
public enum AllianceRank : byte
{
    Vassal = 0,
    Thane = 1,
    Marshal = 2,
    General = 3,   
    Banneret = 4,
    Doken = 5
}

public record AllianceSuccessionOpResponse
(
    bool Success,
    string ErrorCode = "",
    string Message = "",
    bool CrownTransferred = false,
    int? NewKingPlayerId = null,
    string NewKingDisplayName = null,
    AllianceSuccessionAndActivityOverviewDto Overview = null
);

public record AdminAllianceGiveResourcesRequest
(
    long Funds = 0,
    long Food = 0,
    long Wood = 0,
    long Stone = 0,
    long Iron = 0,
    long Xp = 0,
    long Honor = 0,
    bool RefillDonations = false,
    int? AllianceId = null
);

/// <summary>
/// Rank caps, daily limits and duration limits are kept separately for Marshal and Banneret. A
/// rule's AllowedRoles is a role mask.
/// </summary>
public record AlliancePermissionRule
(
    AllianceAction Action,
    AllianceRank MinRank,
    AllianceRole AllowedRoles,
    bool RequiresLowerTargetRank,
    AllianceRank? MaxTargetRankForMarshal,
    AllianceRank? MaxTargetRankForBanneret,
    int DailyLimitForMarshal,
    int DailyLimitForBanneret,
    int MaxDurationMinutesForMarshal,
    int MaxDurationMinutesForBanneret,
    string RequiredWhoDescription,
    string ActionVerbDescription
);

/// <summary>
/// Values come from declaration order, so inserting or reordering members changes their numbers.
/// </summary>
public enum AllianceAction : byte
{
    MuteVoice,
    UnmuteVoice,
    MoveMemberToNewVoiceSubchannel,
    DisconnectAllianceMemberFromVoiceChannel,
    ApplyFieldedPass,
    BreakFieldedConfinement,
    AddTag,
    BlockPlayer,
    GiveNotice,
    MuteText,
    ReadPrivateChannels,
    Announce,
    KickMember,
    GiveGold,
    BreakTreaty,
    BreakNonAggressionPact,
    DeclareWar,
    DeclareTruce,
    AcceptTruce,
    InviteToTruce,
    CreateExecutiveVoiceChannel,
    EditAllianceBranding,
    DonateResources,
    DonateArmyUnits,
    SwapVoiceMemberSubchannel,
    DisconnectVoiceMember,
    ApplyVoiceReleaseCompanion,
    ApplyVoiceReleaseExecutive,
    BreakVoiceReleaseCompanion,
    BreakVoiceReleaseExecutive,
    ClearCompanionTimeLimit,
    ClearExecutiveTimeLimit,
}
