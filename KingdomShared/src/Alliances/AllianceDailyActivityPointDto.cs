/*
 * Immutable positional record holding one day's alliance donation, help and active-member totals.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances;

public record AllianceDailyActivityPointDto(
    string Date,
    long TotalDonationValue,
    int DonationCount,
    int HelpCount,
    int ActiveMemberCount);
