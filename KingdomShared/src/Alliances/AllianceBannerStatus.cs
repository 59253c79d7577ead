/*
 * Lifecycle states of an alliance territory banner, from building through destroyed.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances
{
    public enum AllianceBannerStatus
    {
        Building,
        Active,
        Decaying,
        Destroyed
    }
}
