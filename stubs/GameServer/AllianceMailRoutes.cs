// A plain stand-in of the game's server, written for this project.
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

namespace Kingdom.GameServer;

public sealed partial class Alliance
{
    /// <summary>Reports of alliance chat messages, oldest first.</summary>
    public List<ChatReportDto> ChatReports { get; } = new();
}

public sealed partial class PlayerStore
{
    private long _nextMailId;

    /// <summary>Every player mail, one row per recipient (an alliance mail gives one per member).</summary>
    public List<PlayerMailDto> Mail { get; } = new();

    public long NextMailId() => Interlocked.Increment(ref _nextMailId);
}

/// <summary>Player mail (inbox, sent, compose, reply, alliance mail, read, delete) and the alliance chat's history and moderation.</summary>
public static class AllianceMailRoutes
{
    public const int ChatHistoryLimit = 200;

    public static RouteGroupBuilder MapAllianceMailRoutes(this RouteGroupBuilder routes)
    {
        routes.MapGet("/api/mail", (bool? sent, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            lock (store.Mail)
            {
                var mail = sent == true
                    // The sent view shows the other party under SenderName ("To: ...").
                    ? store.Mail.Where(m => m.FromPlayerId == player.Id && !m.DeletedBySender)
                        .Select(m => m with { SenderName = store.FindPlayer(m.ToPlayerId)?.Username ?? "" })
                    : store.Mail.Where(m => m.ToPlayerId == player.Id && !m.DeletedByRecipient);
                return Results.Ok(mail.OrderByDescending(m => m.Id).ToList());
            }
        });

        routes.MapPost("/api/mail/send", async (SendMailRequest req, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            string subject = req.Subject?.Trim() ?? "", body = req.Body?.Trim() ?? "";
            if (subject.Length == 0 || body.Length == 0) return Refuse("Subject and body cannot be empty.");
            if (subject.Length > 120 || body.Length > 2000) return Refuse("Subject is limited to 120 and body to 2,000 characters.");
            List<Player> recipients;
            Alliance? home = null;
            if (req.SendToAllAlliance)
            {
                var (alliance, me, refusal) = AllianceRoutes.Member(store, player);
                if (refusal != null) return Refuse("You are not in an alliance.");
                if (me!.Rank < AllianceRank.Banneret) return Refuse("Only Bannerets, Marshals and the King can send alliance mail.");
                home = alliance!;
                recipients = alliance.Read(a => a.Members.Select(m => m.PlayerId).Where(id => id != player.Id).ToList())
                    .Select(store.FindPlayer).OfType<Player>().ToList();
            }
            else
            {
                var target = req.ToPlayerId is int id && id > 0 ? store.FindPlayer(id) : store.Find(req.ToPlayerName?.Trim() ?? "");
                if (target == null) return Refuse($"No player named {req.ToPlayerName} was found.");
                if (target.Id == player.Id) return Refuse("You cannot send mail to yourself.");
                recipients = new() { target };
            }
            lock (store.Mail)
                foreach (var to in recipients)
                    store.Mail.Add(new PlayerMailDto(store.NextMailId(), to.Id, player.Username, subject, body, home == null ? "Player" : "Alliance",
                        home?.Id, null, false, false, DateTime.UtcNow, player.Id, to.Id));
            home?.Update(a => a.Log("Mail", "mail.alliance", player, null, $"{player.Username} sent alliance mail: {subject}"));
            return Results.Ok(new GenericResponse { Success = true, Message = home == null ? $"Mail sent to {recipients[0].Username}." : $"Alliance mail sent to {recipients.Count} members." });
        });

        routes.MapPost("/api/mail/{mailId:long}/read", (long mailId, HttpContext ctx, PlayerStore store) =>
            ChangeMail(ctx.SessionPlayer(), store, mailId, (m, isRecipient) => isRecipient ? m with { IsRead = true } : null));

        routes.MapDelete("/api/mail/{mailId:long}", (long mailId, HttpContext ctx, PlayerStore store) =>
            ChangeMail(ctx.SessionPlayer(), store, mailId, (m, isRecipient) => isRecipient ? m with { DeletedByRecipient = true } : m with { DeletedBySender = true }));

        routes.MapGet("/api/alliance/chat", (int? limit, HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, _, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer());
            if (refusal != null) return refusal;
            return Results.Ok(alliance!.Read(a => a.ChatMessages.TakeLast(Math.Clamp(limit ?? 60, 1, ChatHistoryLimit)).ToList()));
        });

        routes.MapDelete("/api/alliance/chat/{messageId:int}", async (int messageId, HttpContext ctx, PlayerStore store, WsHub hub) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player, AllianceAction.DeleteChatMessage);
            if (refusal != null) return refusal;
            var message = alliance!.Read(a => a.ChatMessages.FirstOrDefault(m => m.Id == messageId && !m.IsDeleted));
            if (message == null) return AllianceRoutes.Refuse("NOT_FOUND", "That message is no longer there.");
            string displayMessage = $"Message removed by {player.Username}";
            alliance.Update(a =>
            {
                message.IsDeleted = true;
                message.DeletedByDisplayName = player.Username;
                a.Log("Moderation", "chat.deleted", player, store.FindPlayer(message.SenderId), $"{player.Username} removed a chat message of {message.SenderName}.", leadershipOnly: true);
            });
            await AllianceRoutes.PushMembersAsync(hub, alliance, "alliance.chat.deleted", new { messageId, displayMessage });
            return Results.Ok(new AllianceOpResponse(true, "", "Message removed.", alliance.Id));
        });

        routes.MapPost("/api/chat/{messageId:int}/report", (int messageId, ReportChatMessageRequest req, HttpContext ctx, PlayerStore store) =>
        {
            var player = ctx.SessionPlayer();
            var (alliance, _, refusal) = AllianceRoutes.Member(store, player);
            if (refusal != null) return refusal;
            var message = alliance!.Read(a => a.ChatMessages.FirstOrDefault(m => m.Id == messageId && !m.IsDeleted));
            if (message == null) return AllianceRoutes.Refuse("NOT_FOUND", "That message is no longer there.");
            if (message.SenderId == player.Id) return AllianceRoutes.Refuse("OWN_MESSAGE", "You cannot report your own message.");
            bool added = alliance.Read(a =>
            {
                if (a.ChatReports.Any(r => r.MessageId == messageId && r.ReporterPlayerId == player.Id)) return false;
                a.ChatReports.Add(new ChatReportDto(a.ChatReports.Count + 1, messageId, player.Id, player.Username, message.SenderId, message.SenderName,
                    message.Message.Length > 80 ? message.Message[..80] : message.Message, req.Reason ?? "", 0, DateTime.UtcNow));
                return true;
            });
            if (!added) return AllianceRoutes.Refuse("ALREADY_REPORTED", "You have already reported this message.");
            return Results.Ok(new AllianceOpResponse(true, "", "Message reported to alliance leadership.", alliance.Id));
        });

        routes.MapGet("/api/alliance/reports", (HttpContext ctx, PlayerStore store) =>
        {
            var (alliance, _, refusal) = AllianceRoutes.Member(store, ctx.SessionPlayer(), AllianceAction.ViewModerationQueue);
            if (refusal != null) return refusal;
            return Results.Ok(alliance!.Read(a => a.ChatReports.AsEnumerable().Reverse().ToList()));
        });

        return routes;
    }

    /// <summary>Applies <paramref name="change"/> to a mail the player sent or received; 404 when it is neither's or the change is none.</summary>
    private static IResult ChangeMail(Player player, PlayerStore store, long mailId, Func<PlayerMailDto, bool, PlayerMailDto?> change)
    {
        lock (store.Mail)
        {
            int index = store.Mail.FindIndex(m => m.Id == mailId && (m.ToPlayerId == player.Id || m.FromPlayerId == player.Id));
            var changed = index < 0 ? null : change(store.Mail[index], store.Mail[index].ToPlayerId == player.Id);
            if (changed == null) return Results.NotFound();
            store.Mail[index] = changed;
            return Results.Ok(new GenericResponse { Success = true, Message = "Done." });
        }
    }

    private static IResult Refuse(string message) =>
        Results.Json(new GenericResponse { Success = false, Message = message }, statusCode: StatusCodes.Status400BadRequest);
}
