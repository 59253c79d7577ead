/*
 * Carries one incursion aimed at an alliance target as a positional record; the short properties
 * below each return one positional value under a second name and store nothing themselves.
 */
using System;

namespace Kingdom.Shared.DarkRealm;

/// <summary>
/// Inbound Void incursion visible to a player.
/// </summary>
public record DarkIncursionDto(
    long IncursionId,
    int TargetAllianceId,
    string TargetAllianceTag,
    IncursionTargetType TargetType,
    string TargetTypeDisplayName,
    int TargetNodeId,
    int? TargetPlayerId,
    string TargetDisplayName,
    int TargetWorldX,
    int TargetWorldY,
    int OriginWorldX,
    int OriginWorldY,
    int? MarchId,
    bool IsVoidHeraldSiege,
    ThreatTier SourceTier,
    long HostPower,
    IncursionState State,
    string StateDisplayName,
    DateTime PlannedUtc,
    DateTime LaunchesUtc,
    DateTime ArrivesUtc,
    int SecondsUntilArrival,
    bool CanReinforce,
    bool CanIntercept,
    string ProtectionFloorNotice,
    long? BattleReportId = null)
{
    /// <summary>Alias for <see cref="IncursionId" />.</summary>
    public long Id => IncursionId;

    /// <summary>
    /// Read on every access, so a with-expression that changes TargetAllianceId also changes what
    /// AllianceId returns.
    /// </summary>
    public int AllianceId => TargetAllianceId;

    public string AllianceTag => TargetAllianceTag;

    public bool IsVoidHerald => IsVoidHeraldSiege;

    public string TargetName => TargetDisplayName;

    /// <summary>
    /// Origin and target coordinates are both world positions, read from the OriginWorld and
    /// TargetWorld values.
    /// </summary>
    public int OriginX => OriginWorldX;

    public int OriginY => OriginWorldY;

    public int TargetX => TargetWorldX;

    public int TargetY => TargetWorldY;
}
