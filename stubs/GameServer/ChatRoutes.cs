// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;

namespace Kingdom.GameServer;

/// <summary>
/// Sending chat on the World and Alliance channels (kept and pushed by
/// <see cref="PlayerStore.PostChatAsync"/>) and the realm channel's recent messages, which every
/// state read (<see cref="StateRoutes"/>) carries as its chat history.
/// </summary>
public static class ChatRoutes
{
    /// <summary>How many of the realm channel's latest messages a read returns.</summary>
    public const int RecentMessageCount = 50;

    public static WebApplication MapChatRoutes(this WebApplication app)
    {
        var routes = app.MapAuthorized();

        // A message without text, or on the Alliance channel from a player in no alliance, is
        // refused with a message the client shows.
        routes.MapPost("/api/chat/send", async (SendChatRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var text = req.Message?.Trim() ?? string.Empty;
            if (text.Length == 0)
                return Results.BadRequest(new GenericResponse { Success = false, Message = "Message cannot be empty." });
            var sent = await store.PostChatAsync(ctx.SessionPlayer(), new ChatMessageDto { Message = text, Channel = req.Channel }, hub);
            if (sent == null)
                return Results.BadRequest(new GenericResponse { Success = false, Message = "You are not in an alliance." });
            return Results.Ok(sent);
        });

        routes.MapGet("/api/chat/messages", (PlayerStore store) => Results.Ok(store.RecentWorldChat()));

        return app;
    }
}

public sealed partial class PlayerStore
{
    /// <summary>The realm channel's latest messages, oldest first.</summary>
    public List<ChatMessageDto> RecentWorldChat()
    {
        lock (WorldChat) return WorldChat.TakeLast(ChatRoutes.RecentMessageCount).ToList();
    }
}
