/*
 * Holds an alliance's bonus values in one immutable positional record: integer caps, counts and
 * seconds, double percentages or minutes, and one flag.
 */
namespace Kingdom.Shared.Alliances
{
    /// <summary>
    /// The first twelve parameters are required; the other seventeen default to zero or false, so a
    /// caller passing only twelve values leaves every later bonus at zero or false. As a record,
    /// two instances are equal when all twenty-nine values match.
    /// </summary>
    public record AllianceBonusesDto
    (
        int ExtraMemberCap,
        int ManyHandsBonusSeconds,
        double GatheringSpeedPercent,
        double StorehouseCapPercent,
        double TroopAttackPercent,
        double TroopDefensePercent,
        double RallyCapacityPercent,
        double MarchSpeedPercent,
        int ExtraBannerCap,
        double BreachSpeedPercent,
        double VoidEssencePercent,
        double WorldBossDamagePercent,
        double HealCostReductionPercent = 0,
        int CapitalHospitalCapacity = 0,
        double CapitalDefensePercent = 0,
        int ExtraRallySlots = 0,
        int ExtraBannerGarrisonMarches = 0,
        double BlacksmithAttackDefensePercent = 0,
        double AllianceResearchSpeedPercent = 0,
        double PersonalResearchSpeedPercent = 0,
        double VoidResistancePercent = 0,
        double CorruptionSlowPercent = 0,
        double EarlyWarningMinutes = 0,
        double StorehouseDepositFeeReductionPercent = 0,
        int ExtraReinforcementCap = 0,
        double WaystoneRelocateDiscountPercent = 0,
        bool HasWaystoneWeeklyFreeMove = false,
        double HallOfMustersGemDiscountPercent = 0,
        double HallOfLegendsPrestigePercent = 0);
}
