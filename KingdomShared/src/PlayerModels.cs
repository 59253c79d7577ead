/*
 * Declares the request and response shapes exchanged for players, cities, buildings, commanders,
 * world nodes, marches, hero groups and rallies. They are plain property bags: non-nullable
 * strings and lists start initialized, so a newly built object holds no nulls in those members.
 * Nullable members cover data that only some node or march kinds carry. No class holds logic,
 * except the alias property on WorldNodeDto and the convenience constructor on MarchWaypointDto.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared;

public class UpdatePlayerRoleRequest
{
    /// <summary>
    /// A request that leaves Role unset asks for "Player". CustomPermissions stays null unless it
    /// is supplied.
    /// </summary>
    public string Role { get; set; } = "Player";
    public List<string>? CustomPermissions { get; set; }
}

public class RelocateCityRequest
{
    /// <summary>
    /// Coordinates are whole numbers here, while march positions elsewhere in this file are floats.
    /// </summary>
    public int NewX { get; set; }
    public int NewY { get; set; }
}

public class CityDto
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int WorldX { get; set; }
    public int WorldY { get; set; }
    public long Power { get; set; }
    public int TerrainSeed { get; set; }
}

public class BuildingDto
{
    public int Id { get; set; }
    public BuildingType Type { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// A new instance starts on wall layer 1.
    /// </summary>
    public int WallLayer { get; set; } = 1;
    public float PosX { get; set; }
    public float PosY { get; set; }
    public bool IsUpgrading { get; set; }
    /// <summary>
    /// The remaining seconds are sent as ready-made counts, so a receiver shows them without
    /// computing from timestamps.
    /// </summary>
    public int UpgradeSecondsLeft { get; set; }
    public bool IsTraining { get; set; }
    public int TrainingUnits { get; set; }
    public int TrainingSecondsLeft { get; set; }
    /// <summary>
    /// Nullable, so a building with no troop type set carries null instead of falling back to the
    /// enum's default value.
    /// </summary>
    public TroopType? TrainingTroopType { get; set; }
}

public class CommanderDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ElementType Element { get; set; }
    public TroopType PreferredTroop { get; set; }
    public int Level { get; set; }
    public int Exp { get; set; }
    public float PhysicalAttack { get; set; }
    public float MagicAttack { get; set; }
    public float Defense { get; set; }
}

public class WorldNodeDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public WorldNodeType NodeType { get; set; }
    public int WorldX { get; set; }
    public int WorldY { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// Defaults give a new node zone level 1, the Plains biome and Food as its resource type.
    /// </summary>
    public int ZoneLevel { get; set; } = 1;
    public BiomeType BiomeType { get; set; } = BiomeType.Plains;
    public ResourceType ResourceType { get; set; } = ResourceType.Food;
    public ElementType Element { get; set; }
    public TroopType TroopType { get; set; }
    public int UnitCount { get; set; }
    public float PhysicalAttack { get; set; }
    public float MagicAttack { get; set; }
    public float Defense { get; set; }
    public int RewardFood { get; set; }
    public int RewardWood { get; set; }
    public int RewardStone { get; set; }
    public int RewardIron { get; set; }
    public int RewardDiamonds { get; set; }

    /// <summary>
    /// Resources are doubles, so fractional amounts from hourly rates can build up.
    /// </summary>
    public double CurrentResources { get; set; }
    public double MaxResources { get; set; }
    public bool IsClearedByPlayer { get; set; }
    public int? OwnerPlayerId { get; set; }
    public string? OwnerName { get; set; }

    public int? OccupyingAllianceId { get; set; }
    public string? OccupyingAllianceTag { get; set; }
    public string? OccupyingAllianceName { get; set; }
    public string? OccupyingAllianceEmblemJson { get; set; }

    public int? TerritoryRadius { get; set; }

    /// <summary>
    /// Both occupant lists start empty rather than null. The names and ids are separate lists, so
    /// keeping their order aligned is up to whoever fills them.
    /// </summary>
    public List<string> OccupyingPlayerNames { get; set; } = new List<string>();
    public List<int> OccupyingPlayerIds { get; set; } = new List<int>();
    public int DefendingArmyCount { get; set; } = 0;

    public Territory.ViewerRelation ViewerRelation { get; set; } = Territory.ViewerRelation.None;

    public bool IsCapital { get; set; } = false;
    public int CapitalId { get; set; } = 0;
    public int CapitalVisualTier { get; set; } = 1;
    public bool IsUnderUnrest { get; set; } = false;
    public bool IsShielded { get; set; } = false;
    public DateTime? UnrestEndsUtc { get; set; }
    public DateTime? ShieldEndsUtc { get; set; }
    public int SeasonCrown { get; set; } = 0;
    public string SelectedCitySkin { get; set; } = "default";

    /// <summary>
    /// The camp fields and the banner fields below are nullable, so node kinds that do not use them
    /// can leave them null.
    /// </summary>
    public int? CampLevel { get; set; }
    public int? CampTier { get; set; }
    public string? LockReason { get; set; }
    public bool? IsLocked { get; set; }

    public string? CampTypeId { get; set; }
    public string? CampDisplayName { get; set; }
    public Camps.CampState? CampState { get; set; }
    public bool? CampIsEvent { get; set; }
    public DateTime? CampExpiresUtc { get; set; }

    public int? BannerId { get; set; }
    public int? ZoneId { get; set; }
    public string? ZoneName { get; set; }
    public int? ZoneTier { get; set; }
    public int? BannerState { get; set; }
    public DateTime? BannerCreatedUtc { get; set; }
    public DateTime? BannerEstablishEndUtc { get; set; }
    public int? BannerHp { get; set; }
    public int? BannerMaxHp { get; set; }
    public int? BannerGarrisonMarches { get; set; }
    public int? BannerMaxMarches { get; set; }
    public string? EmblemHash { get; set; }

    // Alias of OccupyingAllianceId.
    public int? AllianceId
    {
        // Both accessors go to the same backing property, so a write through either name changes
        // the value read through the other.
        get => OccupyingAllianceId;
        set => OccupyingAllianceId = value;
    }
}

public class MarchDto
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public int TargetId { get; set; }
    public string TargetType { get; set; } = string.Empty;
    public string TargetName { get; set; } = string.Empty;
    /// <summary>
    /// Start, target and current points are sent separately, so a client can draw the route and the
    /// current position without recomputing the route.
    /// </summary>
    public float StartX { get; set; }
    public float StartY { get; set; }
    public float TargetX { get; set; }
    public float TargetY { get; set; }
    public float CurrentX { get; set; }
    public float CurrentY { get; set; }
    public string CommanderName { get; set; } = string.Empty;
    public ElementType CommanderElement { get; set; }
    public TroopType TroopType { get; set; }
    public int UnitCount { get; set; }
    public MarchState State { get; set; }
    public double GatheredResources { get; set; }
    public int? RallyId { get; set; }
    public float TotalDurationSeconds { get; set; }
    public float SecondsRemaining { get; set; }
    public bool IsPlayerMarch { get; set; }
    /// <summary>
    /// Nullable, so a march with one troop type can rely on TroopType and UnitCount alone.
    /// </summary>
    public Dictionary<TroopType, int>? TroopBreakdown { get; set; }

    /// <summary>
    /// A march built without an explicit type is an Attack.
    /// </summary>
    public MarchType MarchType { get; set; } = MarchType.Attack;
    public List<MarchHeroSnapshot> Heroes { get; set; } = new();
    public bool IsDarkIncursion { get; set; } = false;
    public bool IsVoidHerald { get; set; } = false;
    public long HostPower { get; set; } = 0L;

    public long? IncursionId { get; set; }
    public DateTime? ArrivesUtc { get; set; }
    /// <summary>
    /// Starts as an empty list, so a march with no waypoints sends an empty route rather than null.
    /// </summary>
    public List<MarchWaypointDto> Waypoints { get; set; } = new();
    public string? CrossingBridgeName { get; set; }
}

public class MarchWaypointDto
{
    public float X { get; set; }
    public float Y { get; set; }
    public bool IsBridgeOrFord { get; set; }
    public string? CrossingName { get; set; }
    /// <summary>
    /// The empty constructor lets an instance be created first and filled through its setters.
    /// </summary>
    public MarchWaypointDto() { }
    /// <summary>
    /// Fills all four members in one call. By default the point is not a bridge or ford and has no
    /// crossing name.
    /// </summary>
    public MarchWaypointDto(float x, float y, bool isBridgeOrFord = false, string? crossingName = null)
    {
        X = x; Y = y; IsBridgeOrFord = isBridgeOrFord; CrossingName = crossingName;
    }
}

public class MarchHeroSnapshot
{
    public string HeroDefId { get; set; } = string.Empty;
    public int Level { get; set; }
    public int Stars { get; set; }
    /// <summary>
    /// Starts from a HeroStats built with six zero arguments, so Stats is never null.
    /// </summary>
    public Heroes.HeroStats Stats { get; set; } = new(0, 0, 0, 0, 0, 0);
    public string OathSkillId { get; set; } = string.Empty;
    public string BattleSkillId { get; set; } = string.Empty;
    public string AuraSkillId { get; set; } = string.Empty;
    public int VoidbaneRating { get; set; }
}

public class StarwardenGroupDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Four named slots. HeroIds starts with four empty strings, so entry i of each list refers to
    /// the same slot.
    /// </summary>
    public List<string> SlotNames { get; set; } = new() { "Front-1", "Front-2", "Back-1", "Back-2" };
    public List<string> HeroIds { get; set; } = new() { "", "", "", "" };
}

public class RallyMemberDto
{
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public string CommanderName { get; set; } = string.Empty;
    public TroopType TroopType { get; set; }
    public int UnitCount { get; set; }
}

public class RallyDto
{
    public int Id { get; set; }
    public int CreatorId { get; set; }
    public string CreatorName { get; set; } = string.Empty;
    public int TargetNodeId { get; set; }
    public string TargetName { get; set; } = string.Empty;
    public float TargetX { get; set; }
    public float TargetY { get; set; }
    /// <summary>
    /// DepartureTime is an absolute time, while SecondsRemaining is a relative count carried
    /// alongside it.
    /// </summary>
    public DateTime DepartureTime { get; set; }
    public float SecondsRemaining { get; set; }
    /// <summary>
    /// Stored as its own value rather than worked out from Members in this class.
    /// </summary>
    public int TotalTroops { get; set; }
    public RallyState State { get; set; }
    public List<RallyMemberDto> Members { get; set; } = new();
}
