/*
 * Carries one capital building project across serialization: its levels, status, the required and
 * contributed amount of each resource, timing and top contributors. The members marked JsonIgnore
 * are not serialized; they are worked out from the stored fields on each read to give remaining
 * amounts, a funding percentage, a countdown and an effect text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Capital;

/// <summary>
/// Repräsentiert ein einzelnes Bauprojekt einer Hauptstadt.
/// </summary>
public record CapitalProjectDto(
    long ProjectId,

    int CapitalId,

    CapitalBuildingId BuildingId,
    
    string BuildingDisplayName,
    
    int FromLevel,

    int TargetLevel,

    CapitalProjectStatus Status,

    // --- Ressourcen (Required & Contributed) ---
    long FoodRequired,
    long FoodContributed,

    long WoodRequired,
    long WoodContributed,

    long StoneRequired,
    long StoneContributed,

    long IronRequired,
    long IronContributed,

    long GoldRequired,
    long GoldContributed,

    long FundsRequired,
    long FundsContributed,

    int BuildDurationSeconds,
    int HelpsReceived,
    int MaxHelps,

    // --- Zeitpunkte ---
    int StartedByPlayerId,

    string StartedByPlayerName,

    DateTime CreatedUtc,

    DateTime? BuildStartedUtc,
    
    DateTime? BuildEndsUtc,
    
    DateTime? CompletedUtc,
    
    List<CapitalProjectContributorDto> TopContributors,
    
    int? HelpRequestId = null,

    int PlotIndex = -1
)
{
    // Kompatibilität zum alten Projekt-DTO / Blazor-Code:
    [JsonIgnore]
    public long Id => ProjectId;

    /// <summary>
    /// Reports the level before the upgrade, not TargetLevel.
    /// </summary>
    [JsonIgnore]
    public int CurrentLevel => FromLevel;

    [JsonIgnore]
    public string StatusName => Status.ToString();
    
    [JsonIgnore]
    public string StatusDisplayName => Status.ToString();
    
    [JsonIgnore]
    public string StartedByName => StartedByPlayerName;
    
    /// <summary>
    /// Looks up the building definition by BuildingId on each read and formats its effect at
    /// TargetLevel.
    /// </summary>
    [JsonIgnore]
    public string NextEffectText =>
        CapitalRules.FormatBuildingEffect(
            CapitalDefinitionLoader.GetBuilding(BuildingId),
            TargetLevel);

    /// <summary>
    /// Each remaining amount stops at zero, so 120 food paid against 100 required gives 0 rather
    /// than -20.
    /// </summary>
    [JsonIgnore]
    public long FoodRemaining => Math.Max(0, FoodRequired - FoodContributed);

    [JsonIgnore]
    public long WoodRemaining => Math.Max(0, WoodRequired - WoodContributed);

    [JsonIgnore]
    public long StoneRemaining => Math.Max(0, StoneRequired - StoneContributed);

    [JsonIgnore]
    public long IronRemaining => Math.Max(0, IronRequired - IronContributed);

    [JsonIgnore]
    public long GoldRemaining => Math.Max(0, GoldRequired - GoldContributed);

    [JsonIgnore]
    public long FundsRemaining => Math.Max(0, FundsRequired - FundsContributed);

    [JsonIgnore]
    public double FundingProgressPercent
    {
        get
        {
            // A project that is Building or Completed counts as fully funded, whatever its
            // contribution fields hold.
            if (Status == CapitalProjectStatus.Building || Status == CapitalProjectStatus.Completed)
                return 100;

            // Funds are left out of this total, so FundsRequired and FundsContributed never change
            // the percentage.
            var requiredTotal =
                FoodRequired +
                WoodRequired +
                StoneRequired +
                IronRequired +
                GoldRequired;

            // Avoids dividing by zero; a project that needs no resources counts as fully funded.
            if (requiredTotal <= 0)
                return 100;

            // Each contribution is capped at its requirement, so surplus in one resource cannot
            // hide a shortfall in another. With 150 of 100 food and 0 of 100 wood this gives 100
            // of 200, which is 50% rather than 75%.
            var contributedTotal =
                Math.Min(FoodRequired, FoodContributed) +
                Math.Min(WoodRequired, WoodContributed) +
                Math.Min(StoneRequired, StoneContributed) +
                Math.Min(IronRequired, IronContributed) +
                Math.Min(GoldRequired, GoldContributed);

            return Math.Clamp(contributedTotal * 100.0 / requiredTotal, 0, 100);
        }
    }

    [JsonIgnore]
    public int SecondsRemaining
    {
        get
        {
            // Without a running build, FundingRequired shows the full build duration because the
            // build has not started yet, and every other status shows 0.
            if (Status != CapitalProjectStatus.Building || BuildEndsUtc == null)
                return Status == CapitalProjectStatus.FundingRequired ? BuildDurationSeconds : 0;

            // Rounds partial seconds up, so 0.2 s left shows as 1, and an end time already past
            // shows 0.
            return Math.Max(
                0,
                (int)Math.Ceiling((BuildEndsUtc.Value - DateTime.UtcNow).TotalSeconds));
        }
    }
}
