using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Cooperative alliance participant shown in the dawn coalition.
/// </summary>
/// <param name="AllianceId">Stable alliance identifier.</param>
/// <param name="AllianceTag">Alliance tag for display.</param>
/// <param name="AllianceName">Human-readable alliance name.</param>
/// <param name="EmbassyLevel">Embassy level.</param>
/// <param name="CurrentThreatTier">The alliance's current threat tier.</param>
/// <param name="Status">Coalition membership status.</param>
/// <param name="ContributedBreachProgress">Share of the current cycle's breach progress the alliance has contributed.</param>
/// <param name="AcceptedUtc">UTC timestamp when the alliance was accepted. Null while still pending.</param>
public record DawnCoalitionMemberDto(
    int AllianceId,
    string AllianceTag,
    string AllianceName,
    int EmbassyLevel,
    ThreatTier CurrentThreatTier,
    DawnCoalitionMemberStatus Status,
    double ContributedBreachProgress,
    DateTime? AcceptedUtc = null)
{
    /// <summary>Alias of <see cref="EmbassyLevel"/> for clients that prefer the alliance-level name.</summary>
    public int AllianceLevel => EmbassyLevel;

    /// <summary>Alias of <see cref="CurrentThreatTier"/>.</summary>
    public ThreatTier ThreatTier => CurrentThreatTier;

    /// <summary>True once the participant's status is Active.</summary>
    public bool KingAccepted => Status == DawnCoalitionMemberStatus.Active;

    /// <summary>Accepted timestamp, or the current UTC time while still pending.</summary>
    public DateTime JoinedUtc => AcceptedUtc ?? DateTime.UtcNow;
}
