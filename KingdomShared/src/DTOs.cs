/*
 * Defines the shared data shapes for the game client and server. GameStateDto bundles a player's
 * whole snapshot (identity, city, resources, buildings, troops, marches, world nodes, rallies,
 * chat, defenses and unread dispatches). The PvP scout types nest troop, wall, Starwarden and
 * building intel inside PvpScoutReportDto, and the many request classes each carry the fields for
 * a single action. Most types only hold values; the logic lives in computed getters such as the
 * gate multiplier, the defense curves, peace-shield timing and wall health ratios. Several types
 * pair an alias property with a main one, and both read and write the same backing value.
 */
using System;
using System.Collections.Generic;

namespace Kingdom.Shared
{
    /// <summary>
    /// Every nested object and collection starts as an empty instance, so a new snapshot has no
    /// null lists or sub-objects until a caller assigns null.
    /// </summary>
    public class GameStateDto
    {
        public PlayerDto Player { get; set; } = new();
        public CityDto City { get; set; } = new();
        public ResourcesDto Resources { get; set; } = new();
        public List<BuildingDto> Buildings { get; set; } = new();
        public CommanderDto Commander { get; set; } = new();
        /// <summary>
        /// Keyed by a plain int, unlike the TroopBreakdown dictionaries in the march and rally
        /// requests, which are keyed by TroopType.
        /// </summary>
        public Dictionary<int, int> TroopCounts { get; set; } = new();
        public int ScoutLevel { get; set; } = 1;
        public List<bool> CampaignCleared { get; set; } = new List<bool>();
        public List<MarchDto> ActiveMarches { get; set; } = new();
        public List<WorldNodeDto> WorldNodes { get; set; } = new();
        public List<RallyDto> ActiveRallies { get; set; } = new();
        public List<ChatMessageDto> RecentChatMessages { get; set; } = new();
        public CityDefensesDto Defenses { get; set; } = new();

        /// <summary>
        /// These flat counters are separate properties from TroopCounts, and nothing in this class
        /// keeps the two consistent.
        /// </summary>
        public int AvailableTroops { get; set; }
        public int KnightsCount { get; set; }
        public int SpearmenCount { get; set; }
        public int CavalryCount { get; set; }
        public int BowmenCount { get; set; }
        public int MagesCount { get; set; }
        public int ScoutsCount { get; set; }

        public bool IsScoutUpgrading { get; set; }
        public int ScoutUpgradeSecondsLeft { get; set; }

        /// <summary>
        /// Has a fixed non-zero default, so every snapshot built without assigning it carries the
        /// same seed value.
        /// </summary>
        public int WorldTerrainSeed { get; set; } = 133742;
        
        // Active Unread Dispatches (Dynamic Server Mails/Alerts tracked per individual user)
        public int UnreadDispatchesCount { get; set; } = 0;

        // Unread urgent/critical dispatches for the client's critical-read modal.
        // UnreadDispatchesCount counts all priorities; this list holds only the high-priority set.
        public System.Collections.Generic.List<Kingdom.Shared.Alliances.NoticeDto> UnreadUrgentDispatches { get; set; } = new();
    }

    /// <summary>
    /// One troop type as a scout saw it, either as an exact count or as a range.
    /// </summary>
    public class PvpScoutTroopIntelDto
    {
        public TroopType TroopType { get; set; }
        public string TroopName { get; set; } = string.Empty;
        public bool IsExact { get; set; }
        public int? ExactCount { get; set; }
        public string EstimatedRange { get; set; } = string.Empty;
        public int MinCount { get; set; }
        public int MaxCount { get; set; }

        /// <summary>
        /// A non-empty EstimatedRange always wins. Otherwise the exact count is shown only when
        /// IsExact is true and ExactCount has a value. Example: IsExact false, MinCount 1000 and
        /// MaxCount 2500 give "1,000 - 2,500" under an en-US culture. IsExact true with a null
        /// ExactCount also falls back to the range. N0 formatting follows the current culture.
        /// </summary>
        public string DisplayEstimate => string.IsNullOrEmpty(EstimatedRange)
            ? (IsExact && ExactCount.HasValue ? $"{ExactCount.Value:N0}" : $"{MinCount:N0} - {MaxCount:N0}")
            : EstimatedRange;
    }

    public class PvpScoutStarwardenIntelDto
    {
        public int Layer { get; set; }
        /// <summary>
        /// Alias of Layer, so both names read and write one value.
        /// </summary>
        public int WallLayer { get => Layer; set => Layer = value; }
        public string LayerName
        {
            get
            {
                // Layer 0 is the keep, and 1 to 3 run from the outer wall inward. Any other value,
                // including a negative one, falls back to a generic label such as "Layer 4".
                return Layer switch
                {
                    0 => "Keep",
                    1 => "Outer Wall",
                    2 => "Middle Wall",
                    3 => "Inner Wall",
                    _ => $"Layer {Layer}"
                };
            }
        }
        public int SlotIndex { get; set; }
        public string HeroId { get; set; } = string.Empty;
        /// <summary>
        /// Alias of HeroId, so setting either name changes both.
        /// </summary>
        public string HeroDefId { get => HeroId; set => HeroId = value; }
        public string HeroName { get; set; } = string.Empty;
        public int Level { get; set; }
        public int Stars { get; set; }
    }

    public class PvpScoutBuildingIntelDto
    {
        public Kingdom.Shared.BuildingType BuildingType { get; set; }
        public string BuildingName { get; set; } = string.Empty;
        public int Level { get; set; }
        public int WallLayer { get; set; }
    }

    /// <summary>
    /// The full outcome of one scout attempt: who scouted whom, the roll that decided it, scout
    /// losses, and whatever troop, resource, wall, hero and building intel was gathered.
    /// </summary>
    public class PvpScoutReportDto
    {
        public int Id { get; set; }
        public int AttackerPlayerId { get; set; }
        /// <summary>
        /// AttackerId and DefenderId below are aliases over the PlayerId properties, so callers may
        /// use either naming.
        /// </summary>
        public int AttackerId { get => AttackerPlayerId; set => AttackerPlayerId = value; }
        public int DefenderPlayerId { get; set; }
        public int DefenderId { get => DefenderPlayerId; set => DefenderPlayerId = value; }
        public int TargetNodeId { get; set; }
        public string AttackerName { get; set; } = string.Empty;
        public string DefenderName { get; set; } = string.Empty;
        public string TargetCityName { get; set; } = string.Empty;
        public bool Success { get; set; }
        public bool IsExactTroopIntel { get; set; }
        /// <summary>
        /// Alias of IsExactTroopIntel over the same flag.
        /// </summary>
        public bool IsExactIntel { get => IsExactTroopIntel; set => IsExactTroopIntel = value; }
        
        public int ScoutsSent { get; set; }
        public int ScoutsLost { get; set; }
        public int ScoutsSurvived { get; set; }
        public int AttackerScoutLevel { get; set; }
        
        public int DefenderHomeScouts { get; set; }
        public int DefenderScoutLevel { get; set; }
        
        /// <summary>
        /// These strength, chance and roll values are stored as recorded. Nothing in this class
        /// derives StrengthRatio or SuccessChance from the strengths.
        /// </summary>
        public double AttackerStrength { get; set; }
        public double DefenderStrength { get; set; }
        public double WatchtowerBonus { get; set; }
        public double StrengthRatio { get; set; }
        public double SuccessChance { get; set; }
        public double RollValue { get; set; }
        public long RollSeed { get; set; }
        
        /// <summary>
        /// The flat resource fields exist alongside the nullable Resources object. ResourcesDto
        /// also carries Gold and LastCalculatedAt, which the flat fields lack.
        /// </summary>
        public double Food { get; set; }
        public double Wood { get; set; }
        public double Stone { get; set; }
        public double Iron { get; set; }
        public double Diamonds { get; set; }
        public ResourcesDto? Resources { get; set; }

        public List<PvpScoutTroopIntelDto> Troops { get; set; } = new();
        /// <summary>
        /// Aliases Troops. Both names return the same list instance, and assigning through either
        /// replaces it for both.
        /// </summary>
        public List<PvpScoutTroopIntelDto> DefenderTroops { get => Troops; set => Troops = value; }
        public List<PvpScoutWallIntelDto> WallLayers { get; set; } = new();
        public List<PvpScoutStarwardenIntelDto> AssignedWallStarwardens { get; set; } = new();
        public List<PvpScoutBuildingIntelDto> KeyBuildings { get; set; } = new();
        
        public int TotalTowerCapacity { get; set; }
        public int TowersCount { get; set; }
        public int ScoutsBlockedByTowers { get; set; }
        public int ScoutsLostAtDefender { get; set; }
        
        public bool StoppedAtWalls { get; set; }
        public bool IsPartialIntel { get; set; }
        public string SummaryMessage { get; set; } = string.Empty;
        
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Kept as a plain string; nothing in this class parses it.
        /// </summary>
        public string InputsJson { get; set; } = string.Empty;
    }

    public class PvpScoutNoticeDto
    {
        public int ReportId { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool DefenderWonRoll { get; set; }
        /// <summary>
        /// Alias of DefenderWonRoll over the same flag.
        /// </summary>
        public bool DefendedSuccessfully { get => DefenderWonRoll; set => DefenderWonRoll = value; }
        /// <summary>
        /// Unlike the other string properties here, it has no initializer, so it is null until
        /// assigned.
        /// </summary>
        public string AttackerName { get; set; }
        public int ScoutsSent { get; set; }
        public int ScoutsBlockedByTowers { get; set; }
        public int EnemyScoutsKilled { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class CityDefensesDto
    {
        public int PlayerId { get; set; }
        public bool IsGatesClosed { get; set; } = true;
        public int WallHealth { get; set; } = 5000;
        public int MaxWallHealth { get; set; } = 5000;
        public int CastleWallHealth { get; set; } = 15000;
        public int CastleMaxWallHealth { get; set; } = 15000;
        /// <summary>
        /// Doubles defense while the gates are closed. Because IsGatesClosed defaults to true, a
        /// new instance reports 2.0.
        /// </summary>
        public float DefenseMultiplier => IsGatesClosed ? 2.0f : 1.0f;

        public bool IsRuined { get; set; } = false;
        public DateTime? RuinRepairEnd { get; set; }
        public int AllianceHelpsReceived { get; set; } = 0;

        public List<WallLayerDto> WallLayers { get; set; } = new();
        public List<WallSegmentDto> WallSegments { get; set; } = new();
        public List<CityWallTowerDto> WallTowers { get; set; } = new();

        // Deep Defensive Mechanics Production Wiring
        public int MagicShieldLevel { get; set; } = 1;
        public int WallArchersLevel { get; set; } = 1;
        public int BoilingOilLevel { get; set; } = 1;
        public int MoatLevel { get; set; } = 1;

        public int TotalTowerCapacity { get; set; }

        /// <summary>
        /// Returns a fraction rather than a whole percent. It grows linearly to 0.85 at level 50
        /// and is capped there. Examples: level 1 gives 0.017, level 25 gives 0.425, and level 60
        /// stays at 0.85. There is no lower bound.
        /// </summary>
        public float MagicShieldReductionPercent => Math.Min(0.85f, (MagicShieldLevel / 50.0f) * 0.85f);
        /// <summary>
        /// Both damage values scale linearly with no cap: level 10 archers give 400 and level 10
        /// boiling oil gives 600.
        /// </summary>
        public float WallArchersDamage => WallArchersLevel * 40.0f;
        public float BoilingOilDamage => BoilingOilLevel * 60.0f;
        /// <summary>
        /// Follows the same curve as the magic shield but caps at 0.70. Example: level 25 gives
        /// 0.35, and level 50 or higher gives 0.70.
        /// </summary>
        public float MoatMeleeDebuff => Math.Min(0.70f, (MoatLevel / 50.0f) * 0.70f);

        // Newcomer Peace Shield
        public DateTime? PeaceShieldUntil { get; set; }
        /// <summary>
        /// Compared against DateTime.UtcNow, so PeaceShieldUntil must be stored in UTC. It is
        /// re-evaluated on every read, and a null value means no shield.
        /// </summary>
        public bool HasPeaceShield => PeaceShieldUntil.HasValue && PeaceShieldUntil.Value > DateTime.UtcNow;
        /// <summary>
        /// Example: a shield ending 90 seconds from now reads about 90. Math.Max keeps the result
        /// from going negative if the shield expires between the two clock reads, and no shield
        /// gives 0.
        /// </summary>
        public double PeaceShieldSecondsLeft => HasPeaceShield
            ? Math.Max(0.0, (PeaceShieldUntil!.Value - DateTime.UtcNow).TotalSeconds)
            : 0.0;
    }

    public class SecurityAuditLogDto
    {
        public int Id { get; set; }
        public int? PlayerId { get; set; }
        public string? PlayerName { get; set; }
        public string ViolationType { get; set; } = string.Empty;
        /// <summary>
        /// Severity is free text with a "Medium" default, not an enum, so values are not checked
        /// here.
        /// </summary>
        public string Severity { get; set; } = "Medium";
        public string Details { get; set; } = string.Empty;
        public string? IpAddress { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class BanPlayerRequest
    {
        public int PlayerId { get; set; }
        public string Reason { get; set; } = "Violation of game rules";
    }

    public class UpgradeBuildingRequest
    {
        public int BuildingId { get; set; }
        public BuildingType BuildingType { get; set; }
    }

    public class TrainTroopsRequest
    {
        public int BuildingId { get; set; }
        public BuildingType BuildingType { get; set; }
        public int UnitCount { get; set; }
        /// <summary>
        /// Nullable here, unlike the non-nullable TroopType in the march and rally requests, so a
        /// caller can leave the troop type unset.
        /// </summary>
        public TroopType? TroopType { get; set; }
    }

    public class UpgradeScoutRequest
    {
        public bool Instant { get; set; }
    }

    public class ScoutCityRequest
    {
        public int TargetNodeId { get; set; }
        public int ScoutCount { get; set; }
    }

    public class AdminSetScoutLevelRequest
    {
        public int ScoutLevel { get; set; }
    }

    public class AdminSetBuildingLevelRequest
    {
        public int BuildingId { get; set; }
        public BuildingType BuildingType { get; set; }
        public int Level { get; set; }
    }

    public class AdminAddTroopsRequest
    {
        public int Troops { get; set; }
        public TroopType TroopType { get; set; } = TroopType.Knights;
    }

    public class MoveBuildingRequest
    {
        public int BuildingId { get; set; }
        public BuildingType BuildingType { get; set; }
        public float NewX { get; set; }
        public float NewY { get; set; }
    }

    public class ConstructBuildingRequest
    {
        public BuildingType BuildingType { get; set; }
        public float PosX { get; set; }
        public float PosY { get; set; }
    }

    /// <summary>
    /// A request that leaves MarchType and TroopType unset becomes a Knights attack. TroopBreakdown
    /// and HeroIds are optional extensions on top of UnitCount and TroopType.
    /// </summary>
    public class LaunchMarchRequest
    {
        public int TargetNodeId { get; set; }
        public int UnitCount { get; set; }
        public MarchType MarchType { get; set; } = MarchType.Attack;
        public TroopType TroopType { get; set; } = TroopType.Knights;
        // Optional per-TroopType breakdown for multi-type PvP marches.
        public Dictionary<TroopType, int>? TroopBreakdown { get; set; }
        // Optional heroes attached to this march. Null/empty = attack solo.
        public List<string>? HeroIds { get; set; }
        // Preset slot index that was clicked.
        public int? PresetIndex { get; set; }
        // Campaign march: the camp id this march is designated for.
        // Null = not a campaign march. StaminaCharged is the stamina cost
        // the client displayed for this march.
        public long? TargetCampId { get; set; }
        public int StaminaCharged { get; set; }
    }

    public class CreateRallyRequest
    {
        public int TargetNodeId { get; set; }
        public int UnitCount { get; set; }
        public TroopType TroopType { get; set; } = TroopType.Knights;
        // Same per-type shape as LaunchMarchRequest.TroopBreakdown.
        public Dictionary<TroopType, int>? TroopBreakdown { get; set; }
        /// <summary>
        /// Defaults to 30 seconds when the client omits it.
        /// </summary>
        public int PreparationSeconds { get; set; } = 30;
    }

    public class JoinRallyRequest
    {
        public int RallyId { get; set; }
        public int UnitCount { get; set; }
        public TroopType TroopType { get; set; } = TroopType.Knights;
        // Same per-type shape as LaunchMarchRequest.TroopBreakdown.
        public Dictionary<TroopType, int>? TroopBreakdown { get; set; }
    }

    public class SendChatRequest
    {
        public string Message { get; set; } = string.Empty;
        public string Channel { get; set; } = "World";
    }

    public class RepairWallRequest
    {
        public int Layer { get; set; }
    }

    public class UpgradeWallRequest
    {
        public int Layer { get; set; }
    }

    public class SetGatePositionRequest
    {
        public int Layer { get; set; }
        /// <summary>
        /// Free-text position whose default of "South" matches WallLayerDto.GatePosition.
        /// </summary>
        public string Position { get; set; } = "South";
    }

    public class BuildOrUpgradeTowerRequest
    {
        public int Layer { get; set; }
        /// <summary>
        /// Alias of Layer. The capital tower request below uses the same pair.
        /// </summary>
        public int WallLayer { get => Layer; set => Layer = value; }
        public int Slot { get; set; }
    }

    public class BuildOrUpgradeCapitalTowerRequest
    {
        public int Layer { get; set; }
        public int WallLayer { get => Layer; set => Layer = value; }
        public int Slot { get; set; }
    }

    public class RequestAllianceHelpRequest
    {
        /// <summary>
        /// These defaults match those on AllianceHelpDto.RequestType and TargetLayer.
        /// </summary>
        public string RequestType { get; set; } = "CastleRepair";
        public int TargetLayer { get; set; } = 0;
    }

    public class SendAllianceHelpRequest
    {
        public int HelpRequestId { get; set; }
    }

    public class PlaceGateOnSegmentRequest
    {
        public int SegmentId { get; set; }
        public int ClickX { get; set; }
        public int ClickY { get; set; }
    }

    public class DemolishWallSegmentRequest
    {
        public int SegmentId { get; set; }
    }

    /// <summary>
    /// A shared result shape: a success flag plus a message that defaults to empty rather than
    /// null.
    /// </summary>
    public class GenericResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public class PortalLoginRequest
    {
        public string LoginIdentifier { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a login without a second factor simply omits it.
        /// </summary>
        public string? TwoFactorCode { get; set; }
    }

    public class UpdateBackupEmailRequest
    {
        public string BackupEmail { get; set; } = string.Empty;
    }

    public class ConfirmTwoFactorEnableRequest
    {
        public string Code { get; set; } = string.Empty;
    }

    public class StaminaRefillRequest
    {
        public Guid RequestId { get; set; }
        /// <summary>
        /// Nullable, so an omitted choice can be told apart from an explicit false. IsFavorite
        /// below works the same way.
        /// </summary>
        public bool? UseGems { get; set; }
    }

    public class MarkReportReadRequest
    {
        public Guid RequestId { get; set; }
    }

    public class ToggleFavoriteReportRequest
    {
        public Guid RequestId { get; set; }
        public bool? IsFavorite { get; set; }
    }

    public class DeleteBattleReportRequest
    {
        public Guid RequestId { get; set; }
    }

    /// <summary>
    /// One battle outcome with losses, rewards, siege details, capital levy figures and Dark
    /// Incursion extras. Every extra field has a default, so ordinary reports can leave them
    /// untouched.
    /// </summary>
    public class BattleReportDto
    {
        public int Id { get; set; }
        public string TargetName { get; set; } = string.Empty;
        public bool Won { get; set; }
        public int PlayerLost { get; set; }
        public int EnemyLost { get; set; }

        public int RewardFood { get; set; }
        public int RewardWood { get; set; }
        public int RewardStone { get; set; }
        public int RewardIron { get; set; }
        public int RewardDiamonds { get; set; }
        public int ExpGained { get; set; }

        public List<string> BreachedLayers { get; set; } = new();
        public bool CastleBreached { get; set; } = false;

        public int TrainingTroopsLost { get; set; } = 0;

        public DateTime CreatedAt { get; set; }

        public string SiegeSummary { get; set; } = string.Empty;

        /// <summary>
        /// The levy counts are stored separately, and nothing here checks that lost, wounded and
        /// survived add up to sent.
        /// </summary>
        public bool CapitalLeviesAutoReinforced { get; set; } = false;
        public string CapitalLeviesLabel { get; set; } = "Capital Levies (auto)";
        public int CapitalLeviesSent { get; set; } = 0;
        public int CapitalLeviesLost { get; set; } = 0;
        public int CapitalLeviesWounded { get; set; } = 0;
        public int CapitalLeviesSurvived { get; set; } = 0;

        // Dark Incursion report flags
        public bool IsDarkIncursion { get; set; } = false;
        public string ProtectionFloorNotice { get; set; } = string.Empty;
        public int WoundedByProtectionFloor { get; set; } = 0;
        public int VoidWardShieldHoursGranted { get; set; } = 0;
        // Rich Dark Incursion loot breakdown
        public int RewardAether { get; set; } = 0;
        public int RewardDawnmarks { get; set; } = 0;
        public int RewardExpTomes { get; set; } = 0;
        /// <summary>
        /// Nullable; it stays null unless the report is tied to an incursion.
        /// </summary>
        public long? IncursionId { get; set; }
    }

    public class WallLayerDto
    {
        public int Layer { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Level { get; set; } = 0;
        public int CurrentHealth { get; set; } = 0;
        public int MaxHealth { get; set; } = 0;
        /// <summary>
        /// Requires both a positive level and a positive max health, so a layer at level 0 or with
        /// zero max health counts as unbuilt.
        /// </summary>
        public bool IsBuilt => Level > 0 && MaxHealth > 0;
        public bool IsBreached { get; set; } = false;
        /// <summary>
        /// Tier and MaterialName come from WallRules on each read and are not stored, unlike
        /// WallSegmentDto.Tier.
        /// </summary>
        public int Tier => WallRules.GetWallTier(Level);
        public string MaterialName => WallRules.GetWallMaterialName(Level);
        /// <summary>
        /// Example: 750 of 1000 gives 0.75. Health above max is clamped to 1, and a max health of 0
        /// returns 0 instead of dividing by zero.
        /// </summary>
        public float HealthPercent => MaxHealth > 0 ? Math.Clamp((float)CurrentHealth / MaxHealth, 0f, 1f) : 0f;
        /// <summary>
        /// The complement of HealthPercent, but only for a built, damaged layer. Example: 750 of
        /// 1000 gives 0.25, while a layer at full health or an unbuilt layer gives 0.
        /// </summary>
        public float PenaltyPercent => IsBuilt && CurrentHealth < MaxHealth && MaxHealth > 0 ? Math.Clamp(1f - ((float)CurrentHealth / MaxHealth), 0f, 1f) : 0f;
        public string GatePosition { get; set; } = "South";
        public List<BuildingType> Buildings { get; set; } = new();
        public int CostWood { get; set; }
        public int CostStone { get; set; }
        public int CostIron { get; set; }
        public int CostDiamonds { get; set; }
        public int NextMaxHealth { get; set; }
    }

    /// <summary>
    /// A wall piece from (StartX, StartY) to (EndX, EndY). It defaults to layer 1, tier 1 and 500
    /// out of 500 health, and stores its own tier.
    /// </summary>
    public class WallSegmentDto
    {
        public int Id { get; set; }
        public int PlayerId { get; set; }
        public int Layer { get; set; } = 1;
        public int Tier { get; set; } = 1;
        public int StartX { get; set; }
        public int StartY { get; set; }
        public int EndX { get; set; }
        public int EndY { get; set; }
        public bool HasGate { get; set; } = false;
        public string GateType { get; set; } = "None";
        public int CurrentHealth { get; set; } = 500;
        public int MaxHealth { get; set; } = 500;
        public bool IsBreached { get; set; } = false;
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Nothing here enforces CurrentHelps staying at or below MaxHelps, which defaults to 5.
    /// </summary>
    public class AllianceHelpDto
    {
        public int Id { get; set; }
        public int AllianceId { get; set; }
        public int RequesterId { get; set; }
        public string RequesterName { get; set; } = string.Empty;
        public string RequestType { get; set; } = "CastleRepair";
        public int TargetLayer { get; set; } = 0;
        public int MaxHelps { get; set; } = 5;
        public int CurrentHelps { get; set; } = 0;
        public DateTime CreatedAt { get; set; }
        public bool AlreadyHelped { get; set; } = false;
    }

    /// <summary>The signed-in player's identity, role and progress flags inside GameStateDto.</summary>
    public class PlayerDto
    {
        public int Id { get; set; }
        public string DisplayName { get; set; } = "";
        public string Role { get; set; } = "Player";
        public List<string> Permissions { get; set; } = new();
        public int? AllianceId { get; set; }
        public bool AutoReinforceOptOut { get; set; }
        public string? TutorialStep { get; set; }
        public Kingdom.Shared.Tutorial.TutorialState TutorialState { get; set; }
    }

    /// <summary>Resource balances as the server last calculated them.</summary>
    public class ResourcesDto
    {
        /// <summary>
        /// Balances are doubles, so fractional amounts survive between calculations.
        /// </summary>
        public double Food { get; set; }
        public double Wood { get; set; }
        public double Stone { get; set; }
        public double Iron { get; set; }
        public double Gold { get; set; }
        public double Diamonds { get; set; }
        public DateTime LastCalculatedAt { get; set; }
    }

    /// <summary>One wall layer as a PvP scout saw it.</summary>
    public class PvpScoutWallIntelDto
    {
        public int Layer { get; set; }
        public string Name { get; set; } = "";
        public string MaterialName { get; set; } = "";
        public int Level { get; set; }
        /// <summary>
        /// Health is a double here but an int in WallLayerDto, and IsBuilt is stored rather than
        /// computed from level and health.
        /// </summary>
        public double CurrentHealth { get; set; }
        public double MaxHealth { get; set; }
        public string GatePosition { get; set; } = "South";
        public bool IsBuilt { get; set; }
        public bool IsBreached { get; set; }
    }

    /// <summary>The player's Starwarden groups and march hero presets.</summary>
    public class MarchPresetsDto
    {
        public int MaxGroups { get; set; }
        public int CastleLevel { get; set; }
        public List<StarwardenGroupDto> Groups { get; set; } = new();
        /// <summary>
        /// Each inner list has the List&lt;string&gt; shape of LaunchMarchRequest.HeroIds, and
        /// PresetIndex on that request names a slot.
        /// </summary>
        public List<List<string>> Presets { get; set; } = new();
    }
}
