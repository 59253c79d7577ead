/*
 * Defines the alliance rank ladder, the combinable role and feature flag sets, and the recruitment
 * modes that AlliancePermissions tests members against.
 */
using System;
using System.Text.Json.Serialization;
using Kingdom.Shared.Alliances;

namespace Kingdom.Shared.Alliances
{
    /// <summary>
    /// Ranks are numbered 1 to 5 from lowest to highest, so permission checks compare them with
    /// &gt;= and &gt;.
    /// </summary>
    public enum AllianceRank
    {
        Squire = 1,
        Sworn = 2,
        Banneret = 3,
        Marshal = 4,
        King = 5
    }

    /// <summary>
    /// Roles take the values 1, 2, 4, 8 and 16, one bit each, so a member can hold several roles
    /// combined with |.
    /// </summary>
    [Flags]
    public enum AllianceRole
    {
        None        = 0,
        Herald      = 1 << 0, // Diplomacy & Dispatches
        Quartermaster = 2 << 0, // Treasury & Shop
        Recruiter   = 4 << 0, // Recruitment & Applications
        Loremaster  = 8 << 0, // Research
        Castellan   = 16 << 0, // Capital Projects & Crystals
    }

    [Flags]
    public enum AllianceFeature
    {
        None          = 0,
        Help          = 1 << 0,
        Shop          = 1 << 1,
        Storehouse    = 1 << 2,
        Rallies       = 1 << 3,
        Gifts         = 1 << 4,
        Chat          = 1 << 5,
        TerritoryBanners = 1 << 6,
        Diplomacy     = 1 << 7,
        War           = 1 << 8,
        Bastions      = 1 << 9,
        SecondResearchSlot = 1 << 10,
    }

    public enum RecruitmentMode
    {
        Open,
        ApplicationOnly,
        InviteOnly,
        Closed
    }
}
