/*
 * Lifecycle states of an alliance rally, ending in won, lost or cancelled.
 */
using System.Text.Json.Serialization;

namespace Kingdom.Shared.Alliances
{
    public enum AllianceRallyStatus
    {
        Preparing,
        Marching,
        Won,
        Lost,
        Cancelled
    }
}
