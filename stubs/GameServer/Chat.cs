// A plain stand-in of the game's server, written for this project.
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    /// <summary>The alliance channel's messages, oldest first.</summary>
    public List<ChatMessageDto> ChatMessages { get; } = new();
}

public sealed partial class PlayerStore
{
    private int _nextChatMessageId;

    /// <summary>The realm (World) channel's messages, oldest first.</summary>
    public List<ChatMessageDto> WorldChat { get; } = new();

    /// <summary>
    /// Posts a message from <paramref name="sender"/> on its channel (World, or Alliance for the
    /// sender's alliance): numbers and stamps it (on Alliance with the sender's rank), keeps it,
    /// and pushes it as ChatMessage to every player on World or to the alliance's members. Returns
    /// null when an Alliance message has no alliance to go to.
    /// </summary>
    public async Task<ChatMessageDto?> PostChatAsync(Player sender, ChatMessageDto message, WsHub hub)
    {
        message.Id = Interlocked.Increment(ref _nextChatMessageId);
        message.SenderId = sender.Id;
        message.SenderName = sender.Username;
        message.SentAt = DateTime.UtcNow;
        bool alliance = string.Equals(message.Channel, "Alliance", StringComparison.OrdinalIgnoreCase);
        message.Channel = alliance ? "Alliance" : "World";
        message.ChannelType = message.Channel.ToLowerInvariant();
        if (!alliance)
        {
            lock (WorldChat) WorldChat.Add(message);
            await hub.SendToAllAsync("ChatMessage", JsonSerializer.Serialize(message, JsonSerializerOptions.Web));
            return message;
        }
        var home = AllianceOf(sender.Id);
        if (home == null) return null;
        message.ChannelId = home.Id;
        var memberIds = home.Read(a =>
        {
            var rank = a.Member(sender.Id)!.Rank;
            message.SenderRank = (int)rank;
            message.SenderRankName = AllianceDisplayNames.GetRankName(rank);
            a.ChatMessages.Add(message);
            return a.Members.Select(m => m.PlayerId).ToList();
        });
        string json = JsonSerializer.Serialize(message, JsonSerializerOptions.Web);
        foreach (var id in memberIds) await hub.SendAsync(id, "ChatMessage", json);
        return message;
    }
}
