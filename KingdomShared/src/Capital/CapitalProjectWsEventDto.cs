namespace Kingdom.Shared.Capital;

using System.Text.Json.Serialization;

/// <summary>
/// WebSocket event payload for a capital-project state change, carrying a
/// toast message for player clients.
/// </summary>
public record CapitalProjectWsEventDto(
    int AllianceId,
    string EventType,
    string ToastMessage,
    CapitalProjectDto Project,
    CapitalDto Capital = null)
{
    /// <summary>
    /// Same text as <see cref="ToastMessage"/>; not serialized.
    /// </summary>
    [JsonIgnore]
    public string Message => ToastMessage;
}
