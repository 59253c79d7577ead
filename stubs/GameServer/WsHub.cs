// A plain stand-in of the game's server, written for this project.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Kingdom.Shared;

namespace Kingdom.GameServer;

/// <summary>
/// The players' open sockets on /ws (token in the query string) and the pushes to them. Each
/// message is a <see cref="WsMessage"/>: the action, its payload as a JSON string, and the time.
/// </summary>
public sealed partial class WsHub
{
    private readonly ConcurrentDictionary<WebSocket, (int PlayerId, SemaphoreSlim SendLock)> _sockets = new();

    /// <summary>Sends one message to every open socket of the player; returns how many got it.</summary>
    public async Task<int> SendAsync(int playerId, string action, string payloadJson)
    {
        var message = new WsMessage { Action = action, PayloadJson = payloadJson, Timestamp = DateTime.UtcNow };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, JsonSerializerOptions.Web));
        int sent = 0;
        foreach (var (socket, (owner, sendLock)) in _sockets)
        {
            if (owner != playerId || socket.State != WebSocketState.Open) continue;
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                sent++;
            }
            catch (WebSocketException) { }
            finally { sendLock.Release(); }
        }
        return sent;
    }

    /// <summary>Sends one message to every open socket of every player.</summary>
    public async Task<int> SendToAllAsync(string action, string payloadJson)
    {
        int sent = 0;
        foreach (var playerId in _sockets.Values.Select(v => v.PlayerId).Distinct().ToList())
            sent += await SendAsync(playerId, action, payloadJson);
        return sent;
    }

    /// <summary>Whether the player holds an open socket.</summary>
    public bool HasSocket(int playerId) => _sockets.Values.Any(v => v.PlayerId == playerId);

    /// <summary>Pushes the player's current state as a StateUpdate.</summary>
    public Task<int> PushStateAsync(Player player) => SendAsync(player.Id, "StateUpdate", player.StateJson());

    /// <summary>Holds an accepted socket open until the client closes it or the server stops.</summary>
    public async Task HoldAsync(WebSocket socket, int playerId, CancellationToken stop)
    {
        _sockets[socket] = (playerId, new SemaphoreSlim(1, 1));
        try
        {
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, stop);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            _sockets.TryRemove(socket, out _);
        }
    }
}

/// <summary>
/// The /ws endpoint: a socket for a valid session token, 401 without one. The gates stand open while
/// the player holds a socket and close when the last one closes.
/// </summary>
public static class WsRoutes
{
    public static WebApplication MapWebSocket(this WebApplication app)
    {
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            var player = store.FromToken(ctx.Request.Query["token"]);
            if (player == null)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            player.Update(p => p.State.Defenses.IsGatesClosed = false);
            await hub.HoldAsync(socket, player.Id, stop.Token);
            // The session ends with the player's last socket (a lost connection): the gates close.
            if (!hub.HasSocket(player.Id)) player.Update(p => p.State.Defenses.IsGatesClosed = true);
        });
        return app;
    }
}
