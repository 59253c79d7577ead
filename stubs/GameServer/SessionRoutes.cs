// A plain stand-in of the game's server, written for this project.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Kingdom.Shared.Content;

namespace Kingdom.GameServer;

public sealed partial class PlayerStore
{
    /// <summary>
    /// The lowest client build the server serves (0: any). A login from an older build is refused
    /// with UpdateRequired, and <see cref="SessionRoutes.RequireClientUpdateAsync"/> tells the
    /// players already in.
    /// </summary>
    public int MinClientBuild { get; set; }

    /// <summary>The content telemetry events the clients delivered, as they arrived.</summary>
    public ConcurrentQueue<ContentClientEventDto> ContentTelemetry { get; } = new();
}

public sealed partial class WsHub
{
    /// <summary>
    /// Closes every open socket of the player with <paramref name="reason"/> as the close
    /// description; returns how many were closed.
    /// </summary>
    public async Task<int> CloseAsync(int playerId, string reason)
    {
        int closed = 0;
        foreach (var (socket, (owner, sendLock)) in _sockets)
        {
            if (owner != playerId || socket.State != WebSocketState.Open) continue;
            await sendLock.WaitAsync();
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
                closed++;
            }
            catch (WebSocketException) { }
            finally { sendLock.Release(); }
        }
        return closed;
    }
}

/// <summary>
/// The session's side of client updates: the server's minimum client build, and how the players
/// already in learn that it rose.
/// </summary>
public static class SessionRoutes
{
    /// <summary>
    /// Raises the minimum client build. With a grace period every player online gets a
    /// ClientUpdateRequired push ({minBuild, graceSeconds}); without one their sockets are closed
    /// with "UPDATE_REQUIRED:&lt;build&gt;". Returns how many sockets were told.
    /// </summary>
    public static async Task<int> RequireClientUpdateAsync(this PlayerStore store, WsHub hub, int minBuild, int graceSeconds)
    {
        store.MinClientBuild = minBuild;
        int told = 0;
        foreach (var player in store.Players)
        {
            told += graceSeconds > 0
                ? await hub.SendAsync(player.Id, "ClientUpdateRequired", JsonSerializer.Serialize(new { minBuild, graceSeconds }, JsonSerializerOptions.Web))
                : await hub.CloseAsync(player.Id, $"UPDATE_REQUIRED:{minBuild}");
        }
        return told;
    }
}
