using System;
using Kingdom.Shared.Territory;

namespace Kingdom.Shared.DarkRealm
{
    /// <summary>
    /// Push payload describing a change of an alliance's threat tier.
    /// </summary>
    public record DarkRealmThreatPushDto(
        int AllianceId,
        ThreatTier PreviousTier,
        ThreatTier NewTier,
        string NewTierDisplayName,
        double Score0To100,
        DateTime? TakesEffectUtc);

    /// <summary>
    /// Push payload describing a zone's corruption state transition.
    /// </summary>
    public record DarkRealmCorruptionPushDto(
        int ZoneId,
        string ZoneName,
        int? OwnerAllianceId,
        ZoneCorruptionState NewState,
        int ActiveHeartsCount,
        string Message);

    /// <summary>
    /// Push payload for an open-world incursion, carrying a
    /// <see cref="DarkIncursionDto"/> and the toast text shown with it.
    /// </summary>
    public record DarkRealmIncursionPushDto(
        DarkIncursionDto Incursion,
        string ToastMessage,
        string EventType = "warning")
    {
        /// <summary>Alias of <see cref="ToastMessage"/>.</summary>
        public string Message => ToastMessage;
        /// <summary>
        /// Second alias of ToastMessage, computed on each read rather than stored, so it always
        /// equals Message. System.Text.Json writes public getter-only properties by default, so a
        /// serialized payload carries the same text under ToastMessage, Message and WarningText,
        /// and removing either alias drops that field.
        /// </summary>
        public string WarningText => ToastMessage;
    }
}
