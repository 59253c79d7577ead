namespace Kingdom.Shared;

/// <summary>
/// Envelope of every message pushed over the game's WebSocket: the action names the payload, which
/// travels as its own JSON string.
/// </summary>
public class WsMessage
{
    public string Action { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    /// <summary>Server time (UTC) when the message was sent.</summary>
    public DateTime Timestamp { get; set; }
}
