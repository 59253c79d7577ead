/*
 * Wraps the alliance social endpoints of the game server as async methods on the NetworkClient
 * node: chat, notices, treasury and storehouse, help requests, player mail, sanctions and gifts.
 * Requests built in this file go through GetWithFallbackAsync, PostWithFallbackAsync or
 * DeleteWithFallbackAsync, and SyncClockFromResponse runs on each reply before its status is
 * checked, so failed replies still reach it. Read methods do not throw: a non-success status or
 * any exception becomes an empty list, null or zero. Write methods return result records rather
 * than throwing. The treasury, help, sanction and gift helpers await GetMyAllianceAsync after a
 * parsed success, before returning.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;

public partial class NetworkClient : Node
{
    // ── Chat ──────────────────────────────────────────────────────────────────

    public async Task<List<ChatMessageDto>> GetAllianceChatMessagesAsync(int limit = 60)
    {
        // The limit goes into the query string as given, with no clamping here, so the default
        // sends /api/alliance/chat?limit=60. A non-success status, a network exception or a body
        // that is not a JSON array all yield an empty list, so an empty chat and a failure look
        // the same to the caller.
        try
        {
            var response = await GetWithFallbackAsync($"/api/alliance/chat?limit={limit}");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return new List<ChatMessageDto>();

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<ChatMessageDto>>(json, _jsonOptions) ?? new List<ChatMessageDto>();
        }
        catch
        {
            return new List<ChatMessageDto>();
        }
    }

    public async Task<AllianceOpResponse> SendAllianceChatMessageAsync(string message)
    {
        try
        {
            // A null message is sent as an empty string, and the channel is always Alliance even
            // though the path is the general chat send endpoint. The body is serialized without
            // _jsonOptions, so its property names follow the serializer defaults.
            var req = new SendChatRequest { Message = message ?? string.Empty, Channel = "Alliance" };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/chat/send", content);
            SyncClockFromResponse(res);
            // On success the body is never read. Only failures inspect the response content.
            if (res.IsSuccessStatusCode)
                return new AllianceOpResponse(true, "", "Sent.");

            var json = await res.Content.ReadAsStringAsync();
            // A failure body is searched for a case-sensitive top-level message property, which
            // becomes the text under CHAT_BLOCKED. A JSON null value gives "Cannot send message.".
            // A non-JSON body, a non-object root or a non-string value throws inside this inner
            // try and falls through to the generic result, so a 403 HTML page gives CHAT_BLOCKED
            // with "HTTP 403".
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("message", out var msgProp))
                {
                    return new AllianceOpResponse(false, "CHAT_BLOCKED",
                        msgProp.GetString() ?? "Cannot send message.");
                }
            }
            catch { /* fall through */ }
            return new AllianceOpResponse(false, "CHAT_BLOCKED",
                $"HTTP {(int)res.StatusCode}");
        }
        catch (Exception ex)
        {
            // Exceptions from building or sending the request, or from reading its body, land here
            // as NETWORK_ERROR with the exception text.
            return new AllianceOpResponse(false, "NETWORK_ERROR", ex.Message);
        }
    }

    public async Task<AllianceOpResponse> DeleteAllianceChatMessageAsync(int messageId)
    {
        try
        {
            // The body is deserialized whatever the status, so an error reply shaped as
            // AllianceOpResponse is passed through unchanged. A body of literal null falls back to
            // a result built from the status. An empty or non-JSON body makes the deserializer
            // throw and is reported as NETWORK_ERROR.
            var res = await DeleteWithFallbackAsync($"/api/alliance/chat/{messageId}");
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<AllianceOpResponse>(json, _jsonOptions);
            return result ?? new AllianceOpResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Deleted." : $"HTTP {(int)res.StatusCode}");
        }
        catch (Exception ex)
        {
            return new AllianceOpResponse(false, "NETWORK_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// The optional caller id is passed through ResolveRequestId, and a null reason is sent as an
    /// empty string. Posting and result handling belong to PostAllianceOpAsync.
    /// </summary>
    public Task<AllianceOpResponse> ReportChatMessageAsync(int messageId, string reason, Guid? requestId = null)
        => PostAllianceOpAsync($"/api/chat/{messageId}/report", new ReportChatMessageRequest(ResolveRequestId(requestId), reason ?? string.Empty));

    public async Task<List<ChatReportDto>> GetAllianceChatReportsAsync()
    {
        try
        {
            // Follows the same contract as the chat fetch: any failure collapses to an empty list.
            var response = await GetWithFallbackAsync("/api/alliance/reports");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return new List<ChatReportDto>();

            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<ChatReportDto>>(json, _jsonOptions) ?? new List<ChatReportDto>();
        }
        catch
        {
            return new List<ChatReportDto>();
        }
    }

    // ── Notice board ─────────────────────────────────────────────────────────

    public async Task<List<NoticeDto>> GetNoticesAsync(bool pinnedOnly = false, int page = 1, int pageSize = 50, bool summaryOnly = false)
    {
        try
        {
            // The booleans are interpolated with bool.ToString, which gives capitalized values, so
            // the defaults produce ?pinnedOnly=False&page=1&pageSize=50&summaryOnly=False. Page
            // and pageSize are not checked, so zero or negative values reach the server as
            // written.
            string q = $"?pinnedOnly={pinnedOnly}&page={page}&pageSize={pageSize}&summaryOnly={summaryOnly}";
            var response = await GetWithFallbackAsync($"/api/alliance/notices{q}");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return new List<NoticeDto>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<NoticeDto>>(json, _jsonOptions) ?? new List<NoticeDto>();
        }
        catch
        {
            return new List<NoticeDto>();
        }
    }

    public async Task<NoticeDto?> GetNoticeByIdAsync(int noticeId)
    {
        // Null can mean a non-success status, an exception or a JSON body of null, and callers
        // cannot tell these apart.
        try
        {
            var response = await GetWithFallbackAsync($"/api/alliance/notices/{noticeId}");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<NoticeDto>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Create and edit forward the caller's request record unchanged, so that record must already
    /// carry its request id. The other notice actions build their record here with
    /// ResolveRequestId.
    /// </summary>
    public Task<NoticeOpResponse> CreateNoticeAsync(CreateNoticeRequest req) =>
        PostNoticeOpAsync("/api/alliance/notices", req);

    public Task<NoticeOpResponse> EditNoticeAsync(EditNoticeRequest req) =>
        PostNoticeOpAsync("/api/alliance/notices/edit", req);

    public Task<NoticeOpResponse> PinNoticeAsync(int noticeId, bool isPinned, Guid? requestId = null) =>
        PostNoticeOpAsync("/api/alliance/notices/pin",
            new PinNoticeRequest(ResolveRequestId(requestId), noticeId, isPinned));

    /// <summary>
    /// Unlike its expression-bodied neighbours this member awaits the helper, but it returns the
    /// same NoticeOpResponse.
    /// </summary>
    public async Task<NoticeOpResponse> DeleteNoticeAsync(int noticeId, Guid? requestId = null) =>
        await PostNoticeOpAsync("/api/alliance/notices/delete",
            new DeleteNoticeRequest(ResolveRequestId(requestId), noticeId));

    /// <summary>
    /// Acknowledge is always false here. Acknowledgement goes through its own endpoint in
    /// AcknowledgeNoticeAsync.
    /// </summary>
    public Task<NoticeOpResponse> MarkNoticeReadAsync(int noticeId, Guid? requestId = null) =>
        PostNoticeOpAsync("/api/alliance/notices/read",
            new MarkNoticeReadRequest(ResolveRequestId(requestId), noticeId, Acknowledge: false));

    public Task<NoticeOpResponse> AcknowledgeNoticeAsync(int noticeId, Guid? requestId = null) =>
        PostNoticeOpAsync("/api/alliance/notices/ack",
            new AcknowledgeNoticeRequest(ResolveRequestId(requestId), noticeId));

    public async Task<NoticeReceiptsDto?> GetNoticeReceiptsAsync(int noticeId)
    {
        try
        {
            // Receipts for one notice are fetched by path. Any failure gives null, as with the
            // single-notice fetch.
            var response = await GetWithFallbackAsync($"/api/alliance/notices/{noticeId}/receipts");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<NoticeReceiptsDto>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public async Task<int> GetUnreadDispatchesCountAsync()
    {
        try
        {
            var response = await GetWithFallbackAsync("/api/alliance/notices/unread-count");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return 0;
            var json = await response.Content.ReadAsStringAsync();
            // The reply must be a JSON object with an integer unreadCount, so {"unreadCount":3}
            // returns 3. A missing field gives 0. A non-object root or a non-integer value throws
            // and is caught as 0, as is any non-JSON body.
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("unreadCount", out var c) ? c.GetInt32() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The target player goes in the path and the flags travel as one int in the body. No request
    /// id is attached, unlike most other alliance writes in this file.
    /// </summary>
    public Task<AllianceOpResponse> SetMemberPermissionFlagsAsync(int targetPlayerId, int permissionFlags) =>
        PostAllianceOpAsync($"/api/alliance/members/{targetPlayerId}/permissions",
            new SetMemberPermissionsRequest(permissionFlags));

    /// <summary>
    /// A reminder for a notice's unread members goes through the same notice helper, with a
    /// resolved request id.
    /// </summary>
    public Task<NoticeOpResponse> RemindNoticeUnreadAsync(int noticeId, Guid? requestId = null) =>
        PostNoticeOpAsync("/api/alliance/notices/remind",
            new RemindNoticeUnreadRequest(ResolveRequestId(requestId), noticeId));

    // ── Alliance Storehouse / Treasury ───────────────────────────────────────

    public async Task<AllianceStorehouseDto?> GetAllianceTreasuryAsync()
    {
        try
        {
            // Any failure returns null, the same as the other overview fetches.
            var response = await GetWithFallbackAsync("/api/alliance/treasury");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceStorehouseDto>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shared by donations and storehouse moves. Unlike the help, sanction and gift helpers, it
    /// checks the status before parsing. A failing reply whose body deserializes to a non-null
    /// result is returned as is. Otherwise the raw text is wrapped under HTTP_ plus the status, so
    /// a 502 HTML page gives code HTTP_502 with the page text in the message.
    /// </summary>
    private async Task<AllianceTreasuryOpResponse> PostTreasuryOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                // The error body may not be JSON (e.g. an HTML error page). Surface it verbatim
                // so the caller can show an actionable message instead of a generic error.
                try
                {
                    var attempted = JsonSerializer.Deserialize<AllianceTreasuryOpResponse>(json, _jsonOptions);
                    if (attempted != null)
                        return attempted;
                }
                catch
                {
                    // Body was not JSON – fall through.
                }
                return new AllianceTreasuryOpResponse(false, $"HTTP_{(int)res.StatusCode}",
                    $"Server error (HTTP {(int)res.StatusCode}): {json}");
            }
            // Only success statuses reach this point. A JSON null body gives "Done.", while an
            // empty or non-JSON success body throws into the outer catch as NETWORK_ERROR.
            var parsed = JsonSerializer.Deserialize<AllianceTreasuryOpResponse>(json, _jsonOptions);
            if (parsed == null)
                return new AllianceTreasuryOpResponse(res.IsSuccessStatusCode, "",
                    res.IsSuccessStatusCode ? "Done." : $"HTTP {(int)res.StatusCode}");
            // Success here is the parsed flag, not the HTTP status, so a 200 whose body says false
            // skips the refresh. GetMyAllianceAsync is awaited inside the try, so the caller waits
            // for it, and any exception it throws yields NETWORK_ERROR.
            if (parsed.Success)
                await GetMyAllianceAsync();
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceTreasuryOpResponse(false, "NETWORK_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Target defaults to funds, and techNodeId is forwarded as given, including null. No amount is
    /// sent with a donation, only the resource type, target and tech node id.
    /// </summary>
    public Task<AllianceTreasuryOpResponse> DonateToAllianceAsync(
        string resourceType, string target = "funds", string? techNodeId = null, Guid? requestId = null)
        => PostTreasuryOpAsync("/api/alliance/donate",
            new AllianceDonateRequest(ResolveRequestId(requestId), resourceType, target, techNodeId));

    public Task<AllianceTreasuryOpResponse> DepositStorehouseAsync(string resourceType, long amount, Guid? requestId = null)
        => PostTreasuryOpAsync("/api/alliance/storehouse/deposit",
            new StorehouseDepositRequest(ResolveRequestId(requestId), resourceType, amount));

    /// <summary>
    /// The note default is an empty string, but an explicit null is allowed and forwarded as null.
    /// </summary>
    public Task<AllianceTreasuryOpResponse> DistributeStorehouseAsync(
        int recipientPlayerId, string resourceType, long amount, string? note = "", Guid? requestId = null)
        => PostTreasuryOpAsync("/api/alliance/storehouse/distribute",
            new StorehouseDistributeRequest(
                ResolveRequestId(requestId), recipientPlayerId, resourceType, amount, note));

    // ── Assistance / Need-Supplies ───────────────────────────────────────────

    public async Task<AllianceHelpOverviewDto?> GetAllianceHelpOverviewAsync()
    {
        try
        {
            var response = await GetWithFallbackAsync("/api/alliance/help");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceHelpOverviewDto>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private async Task<AllianceHelpOpResponse> PostHelpOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // The body is parsed whatever the status, so both success and error replies are read
            // as AllianceHelpOpResponse. A literal null body maps from the status: 200 gives
            // "Done." and 404 gives "HTTP 404". An empty or non-JSON body throws and becomes
            // NETWORK_ERROR.
            var parsed = JsonSerializer.Deserialize<AllianceHelpOpResponse>(json, _jsonOptions);
            if (parsed == null)
                return new AllianceHelpOpResponse(res.IsSuccessStatusCode, "",
                    res.IsSuccessStatusCode ? "Done." : $"HTTP {(int)res.StatusCode}");
            // As in the treasury helper, only a parsed success awaits GetMyAllianceAsync before
            // the result is returned.
            if (parsed.Success)
                await GetMyAllianceAsync();
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceHelpOpResponse(false, "NETWORK_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// timerId and targetLayer default to 0 and are always sent, whatever requestType is.
    /// </summary>
    public Task<AllianceHelpOpResponse> RequestAllianceTimerHelpAsync(
        string requestType, int timerId = 0, int targetLayer = 0, Guid? requestId = null)
        => PostHelpOpAsync("/api/alliance/help/request",
            new CreateAllianceHelpRequest(ResolveRequestId(requestId), requestType, timerId, targetLayer));

    /// <summary>
    /// The help request id is sent twice, in the path and in the body.
    /// </summary>
    public Task<AllianceHelpOpResponse> HelpOneAllianceRequestAsync(int helpRequestId, Guid? requestId = null)
        => PostHelpOpAsync($"/api/alliance/help/{helpRequestId}",
            new SendAllianceHelpOneRequest(ResolveRequestId(requestId), helpRequestId));

    /// <summary>
    /// Only a request id is sent; there is no target list.
    /// </summary>
    public Task<AllianceHelpOpResponse> HelpAllAllianceRequestsAsync(Guid? requestId = null)
        => PostHelpOpAsync("/api/alliance/help/all",
            new SendAllianceHelpAllRequest(ResolveRequestId(requestId)));

    // ── Peer-to-peer mail ────────────────────────────────────────────────────

    public async Task<List<PlayerMailDto>> GetPlayerMailAsync(bool sent = false)
    {
        try
        {
            // The sent flag chooses the query: true reads /api/mail?sent=true and false reads
            // /api/mail.
            string path = sent ? "/api/mail?sent=true" : "/api/mail";
            var response = await GetWithFallbackAsync(path);
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return new List<PlayerMailDto>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<PlayerMailDto>>(json, _jsonOptions) ?? new List<PlayerMailDto>();
        }
        catch
        {
            return new List<PlayerMailDto>();
        }
    }

    public async Task<GenericResponse> SendMailAsync(SendMailRequest req)
    {
        try
        {
            // Serialized without _jsonOptions, the same as the chat send.
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/mail/send", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // A null JSON body becomes a GenericResponse built from the status. An empty or
            // non-JSON body throws and comes back as Success false with only the exception text,
            // because this result has no error code.
            var parsed = JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions);
            if (parsed == null)
                parsed = new GenericResponse
                {
                    Success = res.IsSuccessStatusCode,
                    Message = res.IsSuccessStatusCode ? "Mail sent." : $"HTTP {(int)res.StatusCode}"
                };
            return parsed;
        }
        catch (Exception ex)
        {
            return new GenericResponse { Success = false, Message = ex.Message };
        }
    }

    public async Task<bool> MarkMailReadAsync(long mailId)
    {
        try
        {
            // An empty JSON object is posted because the mail id travels in the path. Only the
            // status decides the returned boolean.
            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/mail/{mailId}/read", content);
            SyncClockFromResponse(res);
            return res.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> DeleteMailAsync(long mailId)
    {
        try
        {
            // The body is never read. The boolean is just whether the status was a success, and
            // exceptions give false.
            var res = await DeleteWithFallbackAsync($"/api/mail/{mailId}");
            SyncClockFromResponse(res);
            return res.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // ── Sanctions / Disciplinary Board ───────────────────────────────────────

    public async Task<AllianceDisciplineOverviewDto?> GetAllianceDisciplineAsync()
    {
        try
        {
            // Any failure returns null, like the other overview fetches.
            var response = await GetWithFallbackAsync("/api/alliance/discipline");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceDisciplineOverviewDto>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Has the same shape as the help helper: the body is parsed regardless of status, null maps
    /// from the status, and a parsed success awaits GetMyAllianceAsync.
    /// </summary>
    private async Task<SanctionOpResponse> PostSanctionOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<SanctionOpResponse>(json, _jsonOptions);
            if (parsed == null)
                return new SanctionOpResponse(res.IsSuccessStatusCode, "",
                    res.IsSuccessStatusCode ? "Done." : $"HTTP {(int)res.StatusCode}");
            if (parsed.Success)
                await GetMyAllianceAsync();
            return parsed;
        }
        catch (Exception ex)
        {
            return new SanctionOpResponse(false, "NETWORK_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Duration and penalty stay null when omitted, and restrictedFeatures defaults to
    /// AllianceFeature.None. All of them are forwarded together in one IssueSanctionRequest.
    /// </summary>
    public Task<SanctionOpResponse> IssueAllianceSanctionAsync(
        int targetPlayerId, SanctionType sanctionType, string reasonCategory, string note,
        int? durationMinutes = null, int? penaltyPercent = null,
        AllianceFeature restrictedFeatures = AllianceFeature.None, Guid? requestId = null)
        => PostSanctionOpAsync("/api/alliance/sanctions",
            new IssueSanctionRequest(ResolveRequestId(requestId), targetPlayerId, sanctionType,
                reasonCategory, note, durationMinutes, penaltyPercent, restrictedFeatures));

    /// <summary>
    /// One call covers both outcomes, chosen by the confirm flag, and it is posted to a fixed path
    /// with the sanction id only in the body.
    /// </summary>
    public Task<SanctionOpResponse> ConfirmMarshalSanctionAsync(int sanctionId, bool confirm, Guid? requestId = null)
        => PostSanctionOpAsync("/api/alliance/sanctions/confirm",
            new ConfirmSanctionRequest(ResolveRequestId(requestId), sanctionId, confirm));

    /// <summary>
    /// The sanction id appears in both the path and the body, and the reason defaults to an empty
    /// string.
    /// </summary>
    public Task<SanctionOpResponse> RevokeAllianceSanctionAsync(int sanctionId, string reason = "", Guid? requestId = null)
        => PostSanctionOpAsync($"/api/alliance/sanctions/{sanctionId}/revoke",
            new RevokeSanctionRequest(ResolveRequestId(requestId), sanctionId, reason));

    /// <summary>
    /// The appeal text is forwarded as given, with no null replacement here.
    /// </summary>
    public Task<SanctionOpResponse> SubmitAllianceAppealAsync(int sanctionId, string appealText, Guid? requestId = null)
        => PostSanctionOpAsync($"/api/alliance/sanctions/{sanctionId}/appeal",
            new SubmitSanctionAppealRequest(ResolveRequestId(requestId), sanctionId, appealText));

    /// <summary>
    /// The reduced duration and penalty stay null unless supplied. The appeal id goes in both the
    /// path and the body.
    /// </summary>
    public Task<SanctionOpResponse> ReviewAllianceAppealAsync(
        int appealId, AppealOutcome outcome, string reviewerNote = "",
        int? reducedDurationMinutes = null, int? reducedPenaltyPercent = null, Guid? requestId = null)
        => PostSanctionOpAsync($"/api/alliance/appeals/{appealId}/review",
            new ReviewSanctionAppealRequest(ResolveRequestId(requestId), appealId, outcome,
                reviewerNote, reducedDurationMinutes, reducedPenaltyPercent));

    // ── Gifts and Charity ────────────────────────────────────────────────────

    public async Task<AllianceGiftsOverviewDto?> GetAllianceGiftsAsync()
    {
        try
        {
            // Any failure returns null, the same as the other overview fetches.
            var response = await GetWithFallbackAsync("/api/alliance/gifts");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceGiftsOverviewDto>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Mirrors the sanction helper for gift results, refreshing through GetMyAllianceAsync only
    /// after a parsed success.
    /// </summary>
    private async Task<AllianceGiftOpResponse> PostGiftOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<AllianceGiftOpResponse>(json, _jsonOptions);
            if (parsed == null)
                return new AllianceGiftOpResponse(res.IsSuccessStatusCode, "",
                    res.IsSuccessStatusCode ? "Done." : $"HTTP {(int)res.StatusCode}");
            if (parsed.Success)
                await GetMyAllianceAsync();
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceGiftOpResponse(false, "NETWORK_ERROR", ex.Message);
        }
    }

    /// <summary>
    /// Recipient and rank group are both nullable, and no check is made here on which combination
    /// is given. Honor, resource type, amount and note default to zero or empty and are forwarded
    /// together with sourcePool.
    /// </summary>
    public Task<AllianceGiftOpResponse> SendKingsGiftAsync(
        int? recipientPlayerId, AllianceRank? targetRankGroup, string sourcePool,
        long honorFromFunds = 0, string resourceType = "", long resourceAmount = 0,
        string note = "", Guid? requestId = null)
        => PostGiftOpAsync("/api/alliance/gifts/king",
            new SendKingsGiftRequest(
                ResolveRequestId(requestId), recipientPlayerId, targetRankGroup,
                sourcePool, honorFromFunds, resourceType, resourceAmount, note));
}
