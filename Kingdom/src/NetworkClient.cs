/*
 * Carries alliance, capital and Dark Realm push messages from the WebSocket layer onto the Godot
 * main thread, and wraps the alliance REST endpoints. TryHandleAllianceWsMessage maps each action
 * name to a private Dispatch method queued with CallDeferred. Those methods raise C# events
 * carrying the raw JSON, and some also parse it to update CurrentCapital or to refetch alliance or
 * threat state. The cached MyAllianceDetail is the shared state: GetMyAllianceAsync, write
 * operations whose response carries an Alliance, and a successful leave or disband replace it, and
 * OnAllianceStateUpdated then fires. Read methods return null, an empty list or the cached value
 * on HTTP or network failure instead of throwing.
 */
using Godot;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Quests;
using Kingdom.Shared.Capital;
using Kingdom.Shared.DarkRealm;

public partial class NetworkClient : Node
{
    private int _highestKnownReportId = 0;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _wsCts;
    public AllianceDetailDto? MyAllianceDetail { get; private set; }
    /// <summary>
    /// Derived from the cache on every read, so it is null whenever MyAllianceDetail is null, for
    /// example after leaving or after a failed refresh.
    /// </summary>
    public MyMembershipDto? MyMembership => MyAllianceDetail?.Me;
    /// <summary>
    /// Written only by UpdateUnreadAllianceBadgeCountAsync. When the player is in an alliance it
    /// sums pending items; when not, it counts open invites.
    /// </summary>
    public int AllianceUnreadBadgeCount { get; private set; }

    // -------------------------------------------------------------------------
    // Alliance WebSocket event dispatch
    // -------------------------------------------------------------------------

    public event Action? OnAllianceStateUpdated;
    /// <summary>
    /// The string-typed events below receive the payload JSON unparsed, so each subscriber decodes
    /// only the fields it needs.
    /// </summary>
    public event Action<string>? OnAllianceMemberEvent;
    public event Action<string>? OnAllianceNoticeEvent;
    public event Action<int, string>? OnAllianceChatDeletedEvent;
    public event Action<string>? OnAllianceHelpEvent;
    public event Action<string>? OnAllianceRallyEvent;
    public event Action<string>? OnAllianceTechEvent;
    public event Action<string>? OnAllianceWarEvent;
    public event Action<string>? OnAllianceSanctionEvent;
    public event Action<string>? OnZoneUpdateEvent;
    public event Action<string>? OnRelationUpdateEvent;
    public event Action<string>? OnCapitalProjectEvent;

    // ── Dark Realm threat status ─────────────────────────────────────
    public AllianceThreatStatusDto? CurrentAllianceThreat { get; private set; }

    /// <summary>
    /// Raised only from GetMyAllianceAsync's non-success HTTP branch here; the other threat
    /// refreshes go through GetDarkRealmThreatAsync.
    /// </summary>
    public event Action? OnDarkRealmThreatUpdated;
    public event Action<string>? OnDarkRealmCorruptionEvent;
    public event Action<string>? OnDarkRealmIncursionEvent;
    public event Action<DarkRealmIncursionPushDto>? OnDarkRealmIncursionPushed;

    /// <summary>
    /// Dispatch an alliance/darkrealm WS event on the Godot main thread via CallDeferred.
    /// Returns true if the action was handled.
    /// </summary>
    public bool TryHandleAllianceWsMessage(string action, string payloadJson)
    {
        // Called from the socket's receive path. CallDeferred queues the Dispatch method to run on
        // the main thread during idle time, so handlers may touch nodes safely. A null payload
        // becomes "{}" so every handler receives a string. A false return lets the caller try
        // other handlers for actions outside this set.
        switch (action)
        {
            case "alliance.member": CallDeferred(nameof(DispatchAllianceMemberWs), payloadJson ?? "{}"); return true;
            case "alliance.notice": CallDeferred(nameof(DispatchAllianceNoticeWs), payloadJson ?? "{}"); return true;
            case "alliance.chat.deleted": CallDeferred(nameof(DispatchAllianceChatDeletedWs), payloadJson ?? "{}"); return true;
            case "alliance.help": CallDeferred(nameof(DispatchAllianceHelpWs), payloadJson ?? "{}"); return true;
            case "alliance.rally": CallDeferred(nameof(DispatchAllianceRallyWs), payloadJson ?? "{}"); return true;
            case "alliance.tech": CallDeferred(nameof(DispatchAllianceTechWs), payloadJson ?? "{}"); return true;
            case "alliance.war": CallDeferred(nameof(DispatchAllianceWarWs), payloadJson ?? "{}"); return true;
            case "alliance.sanction": CallDeferred(nameof(DispatchAllianceSanctionWs), payloadJson ?? "{}"); return true;
            case "zone.update": CallDeferred(nameof(DispatchZoneUpdateWs), payloadJson ?? "{}"); return true;
            case "relation.update": CallDeferred(nameof(DispatchRelationUpdateWs), payloadJson ?? "{}"); return true;
            case "alliance.capital.updated": CallDeferred(nameof(DispatchCapitalUpdatedWs), payloadJson ?? "{}"); return true;
            case "capital.project": CallDeferred(nameof(DispatchCapitalProjectWs), payloadJson ?? "{}"); return true;
            case "darkrealm.threat": CallDeferred(nameof(DispatchDarkRealmThreatWs), payloadJson ?? "{}"); return true;
            case "darkrealm.corruption": CallDeferred(nameof(DispatchDarkRealmCorruptionWs), payloadJson ?? "{}"); return true;
            case "darkrealm.incursion": CallDeferred(nameof(DispatchDarkRealmIncursionWs), payloadJson ?? "{}"); return true;
            default: return false;
        }
    }

    // ---- CallDeferred dispatch methods (main thread) ----

    private void DispatchAllianceMemberWs(string payloadJson)
    {
        // The raw event fires first; the refresh then refetches the whole alliance, so rank or
        // member-count changes reach the cache without parsing this payload.
        OnAllianceMemberEvent?.Invoke(payloadJson);
        RefreshAllianceStateSilentAsync();
    }

    private void DispatchAllianceNoticeWs(string payloadJson)
    {
        OnAllianceNoticeEvent?.Invoke(payloadJson);
        RefreshAllianceStateSilentAsync();
    }

    /// <summary>
    /// Deletion needs a positive message id. It is read through GetJsonInt from the root under
    /// "messageId" or "id", with 0 passed alongside. A malformed or empty payload raises no event.
    /// </summary>
    private void DispatchAllianceChatDeletedWs(string payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);
            var messageId = GetJsonInt(doc.RootElement, 0, "messageId", "id");
            var displayMessage = "Message removed by a Marshal";
            // Used when the payload has no displayMessage, or when displayMessage is not a JSON
            // string. For example, {"messageId":7} produces (7, "Message removed by a Marshal").
            if (doc.RootElement.TryGetProperty("displayMessage", out var dm) && dm.ValueKind == JsonValueKind.String)
                displayMessage = dm.GetString() ?? displayMessage;
            // A payload with no usable id is dropped, so subscribers never receive 0 as a message
            // id.
            if (messageId > 0)
                OnAllianceChatDeletedEvent?.Invoke(messageId, displayMessage);
        }
        catch { /* ignore malformed event */ }
    }

    /// <summary>
    /// Raised only when the payload's ToastMessage is not blank, so subscribers can show it
    /// directly.
    /// </summary>
    public event Action<string>? OnAllianceHelpToastReceived;

    private void DispatchAllianceHelpWs(string payloadJson)
    {
        try
        {
            var evt = JsonSerializer.Deserialize<AllianceHelpWsEventDto>(string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson, _jsonOptions);
            if (evt != null && !string.IsNullOrWhiteSpace(evt.ToastMessage))
                OnAllianceHelpToastReceived?.Invoke(evt.ToastMessage);
        }
        catch { /* ignore malformed event */ }
        // Sits outside the try, so the raw help event and the refresh still run when the toast
        // parse fails.
        OnAllianceHelpEvent?.Invoke(payloadJson);
        RefreshAllianceStateSilentAsync(); // fire-and-forget, runs synchronously to first await
    }

    /// <summary>
    /// These six handlers only forward the payload and do not refresh the cached alliance.
    /// </summary>
    private void DispatchAllianceRallyWs(string payloadJson) => OnAllianceRallyEvent?.Invoke(payloadJson);
    private void DispatchAllianceTechWs(string payloadJson) => OnAllianceTechEvent?.Invoke(payloadJson);
    private void DispatchAllianceWarWs(string payloadJson) => OnAllianceWarEvent?.Invoke(payloadJson);
    private void DispatchAllianceSanctionWs(string payloadJson) => OnAllianceSanctionEvent?.Invoke(payloadJson);
    private void DispatchZoneUpdateWs(string payloadJson) => OnZoneUpdateEvent?.Invoke(payloadJson);
    private void DispatchRelationUpdateWs(string payloadJson) => OnRelationUpdateEvent?.Invoke(payloadJson);

    private void DispatchCapitalUpdatedWs(string payloadJson)
    {
        try
        {
            var capital = JsonSerializer.Deserialize<Kingdom.Shared.Capital.CapitalDto>(
                string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson, _jsonOptions);
            // A payload without a positive AllianceId leaves CurrentCapital unchanged, so an empty
            // or partial object cannot wipe the cached capital.
            if (capital != null && capital.AllianceId > 0)
            {
                CurrentCapital = capital;
                OnCapitalChanged?.Invoke();
            }
        }
        catch { /* ignore malformed event */ }
    }

    private void DispatchCapitalProjectWs(string payloadJson)
    {
        try
        {
            var evt = JsonSerializer.Deserialize<Kingdom.Shared.Capital.CapitalProjectWsEventDto>(
                string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson, _jsonOptions);
            // The project event may carry a full capital snapshot. It replaces the cache only
            // under the same positive-AllianceId rule used in DispatchCapitalUpdatedWs.
            if (evt?.Capital != null && evt.Capital.AllianceId > 0)
            {
                CurrentCapital = evt.Capital;
                OnCapitalChanged?.Invoke();
            }
        }
        catch { /* ignore malformed event */ }

        // Fires after the capital update and even when parsing failed, so listeners reading
        // CurrentCapital see the newest snapshot.
        OnCapitalProjectEvent?.Invoke(payloadJson);
    }

    private void DispatchDarkRealmThreatWs(string payloadJson)
    {
        // The payload is not read; the threat status is always refetched instead. The returned
        // task is discarded.
        GetDarkRealmThreatAsync(24);
    }

    private void DispatchDarkRealmCorruptionWs(string payloadJson)
    {
        OnDarkRealmCorruptionEvent?.Invoke(payloadJson);
        GetDarkRealmThreatAsync(24); // refresh threat after corruption
    }

    private void DispatchDarkRealmIncursionWs(string payloadJson)
    {
        // The raw event fires before the typed one, so a subscriber still gets the JSON when it
        // does not deserialize into DarkRealmIncursionPushDto.
        OnDarkRealmIncursionEvent?.Invoke(payloadJson);
        try
        {
            var incursion = JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.DarkRealmIncursionPushDto>(
                string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson, _jsonOptions);
            if (incursion != null)
                OnDarkRealmIncursionPushed?.Invoke(incursion);
        }
        catch { /* ignore */ }
        // Runs even when deserialization threw, because it sits after the try/catch.
        GetDarkRealmThreatAsync(24); // refresh threat state after incursion
    }

    public async Task RefreshAllianceStateSilentAsync()
    {
        // With no session, nothing is requested and the cache stays as it was. Callers discard the
        // task, and GetMyAllianceAsync catches its own errors, so nothing escapes to them.
        if (!IsAuthenticated) return;
        await GetMyAllianceAsync();
    }

    /// <summary>
    /// Returns the refreshed cache. On a thrown exception the last cached detail is returned
    /// unchanged and no event fires.
    /// </summary>
    public async Task<AllianceDetailDto?> GetMyAllianceAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/alliance");
            SyncClockFromResponse(res);
            // A non-success status is taken as "no alliance": the detail and the threat are both
            // cleared. Both events fire so alliance and threat views reset together.
            if (!res.IsSuccessStatusCode)
            {
                MyAllianceDetail = null;
                CurrentAllianceThreat = null;
                await UpdateUnreadAllianceBadgeCountAsync();
                OnAllianceStateUpdated?.Invoke();
                OnDarkRealmThreatUpdated?.Invoke();
                return null;
            }

            var json = await res.Content.ReadAsStringAsync();
            // On a 2xx reply, Success false or a missing Alliance also clears the cache. In that
            // path only OnAllianceStateUpdated fires, not the threat event.
            var response = JsonSerializer.Deserialize<AllianceOpResponse>(json, _jsonOptions);
            if (response != null && response.Success && response.Alliance != null)
                MyAllianceDetail = response.Alliance;
            else
            {
                MyAllianceDetail = null;
                CurrentAllianceThreat = null;
            }
            // Awaited before the event, so listeners reading AllianceUnreadBadgeCount see the
            // value for the new state.
            await UpdateUnreadAllianceBadgeCountAsync();
            OnAllianceStateUpdated?.Invoke();
            return MyAllianceDetail;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[AllianceApi] GetMyAllianceAsync error: {ex.Message}");
            return MyAllianceDetail;
        }
    }

    private async Task UpdateUnreadAllianceBadgeCountAsync()
    {
        try
        {
            // A detail with Summary.Id of 0 counts as no alliance and falls through to the invite
            // count.
            if (MyAllianceDetail != null && MyAllianceDetail.Summary.Id > 0)
            {
                var pendingHelps = MyAllianceDetail.Me?.PendingHelpsCount ?? 0;
                var pendingGifts = MyAllianceDetail.Me?.PendingGiftsCount ?? 0;
                // For example, 2 unread notices, 1 pending application, 3 pending helps and no
                // gifts give a badge of 6. A missing Me counts as 0 helps and 0 gifts.
                AllianceUnreadBadgeCount = MyAllianceDetail.UnreadNoticesCount
                    + MyAllianceDetail.PendingApplicationsCount
                    + pendingHelps
                    + pendingGifts;
                return;
            }

            // GetMyInvitesAsync returns an empty list on failure, so a failed fetch gives a badge
            // of 0 instead of throwing.
            var invites = await GetMyInvitesAsync();
            AllianceUnreadBadgeCount = invites.Count;
        }
        catch
        {
            // Any exception resets the badge to 0, so a stale count is not kept.
            AllianceUnreadBadgeCount = 0;
        }
    }

    /// <summary>
    /// Looks up any alliance without touching MyAllianceDetail. Every failure, including bad JSON,
    /// yields null.
    /// </summary>
    public async Task<AllianceDetailDto?> GetAllianceByIdAsync(int allianceId)
    {
        try
        {
            var res = await GetWithFallbackAsync($"/api/alliance/{allianceId}");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return null;
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceDetailDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    public async Task<List<AllianceSummaryDto>> SearchAlliancesAsync(
        string? query = null, string? language = null, bool openOnly = false)
    {
        try
        {
            var qs = new List<string>();
            // Only filters that are set are sent. The language value "All" means no filter. For
            // example, query " Wolves ", language "en" and openOnly true build
            // "?query=Wolves&language=en&openOnly=true".
            if (!string.IsNullOrWhiteSpace(query))  qs.Add("query=" + Uri.EscapeDataString(query.Trim()));
            if (!string.IsNullOrWhiteSpace(language) && language != "All") qs.Add("language=" + Uri.EscapeDataString(language.Trim()));
            if (openOnly) qs.Add("openOnly=true");

            var res = await GetWithFallbackAsync("/api/alliance/search" + (qs.Count > 0 ? "?" + string.Join("&", qs) : ""));
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return new List<AllianceSummaryDto>();
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<AllianceSummaryDto>>(json, _jsonOptions) ?? new List<AllianceSummaryDto>();
        }
        catch { return new List<AllianceSummaryDto>(); }
    }

    // ─── Alliance Operations (Write) ──────────────────────────────────────────

    private async Task<AllianceOpResponse> PostAllianceOpAsync<TReq>(string endpoint, TReq req)
    {
        // Shared by the write endpoints. The body is read whatever the status code, so a server
        // error that carries a JSON AllianceOpResponse reaches the caller with its own code and
        // message.
        try
        {
            // The request is serialized without _jsonOptions, while responses are read with them.
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync(endpoint, content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var response = JsonSerializer.Deserialize<AllianceOpResponse>(json, _jsonOptions);

            if (response != null)
            {
                // A response carrying an Alliance replaces the cache. The badge task is not
                // awaited. In the in-alliance branch it completes before the event; otherwise the
                // invite fetch is still pending when OnAllianceStateUpdated fires.
                if (response.Alliance != null)
                {
                    MyAllianceDetail = response.Alliance;
                    _ = UpdateUnreadAllianceBadgeCountAsync();
                    OnAllianceStateUpdated?.Invoke();
                }
                return response;
            }

            // Reached when the body deserializes to null, for example the literal null. A 404 then
            // becomes Success false with message "HTTP 404".
            return new AllianceOpResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "OK" : $"HTTP {(int)res.StatusCode}", null, null);
        }
        catch (Exception ex)
        {
            // A body that is not JSON, such as an empty reply, makes Deserialize throw. That case
            // also ends up here as NETWORK_ERROR with the parser's message.
            return new AllianceOpResponse(false, "NETWORK_ERROR", "Network error: " + ex.Message, null, null);
        }
    }

    /// <summary>
    /// Same flow as PostAllianceOpAsync, but the cache and events are left alone. The fallback
    /// response reports 0 for its last field.
    /// </summary>
    private async Task<NoticeOpResponse> PostNoticeOpAsync<TReq>(string endpoint, TReq req)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync(endpoint, content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var response = JsonSerializer.Deserialize<NoticeOpResponse>(json, _jsonOptions);
            return response ?? new NoticeOpResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "OK" : $"HTTP {(int)res.StatusCode}", null, 0);
        }
        catch (Exception ex)
        {
            return new NoticeOpResponse(false, "NETWORK_ERROR", "Network error: " + ex.Message, null, 0);
        }
    }

    public Task<AllianceOpResponse> CreateAllianceAsync(CreateAllianceRequest req)
        => PostAllianceOpAsync("/api/alliance/create", req);

    public Task<AllianceOpResponse> UpdateAllianceSettingsAsync(UpdateAllianceSettingsRequest req)
        => PostAllianceOpAsync("/api/alliance/settings", req);

    /// <summary>
    /// These wrappers pass requestId through ResolveRequestId before building the request record.
    /// Null note, message and reason strings are sent as "".
    /// </summary>
    public Task<AllianceOpResponse> JoinAllianceAsync(int allianceId, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/join", new JoinAllianceRequest(ResolveRequestId(requestId), allianceId));

    public Task<AllianceOpResponse> ApplyToAllianceAsync(int allianceId, string note, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/apply", new ApplyToAllianceRequest(ResolveRequestId(requestId), allianceId, note ?? ""));

    public Task<AllianceOpResponse> CancelApplicationAsync(int applicationId, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/applications/cancel", new CancelApplicationRequest(ResolveRequestId(requestId), applicationId));

    /// <summary>
    /// The list, member, log and invite readers all share one pattern: any failure returns a new
    /// empty list, so callers cannot tell an error from no results.
    /// </summary>
    public async Task<List<AllianceApplicationDto>> GetApplicationsAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/alliance/applications");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return new List<AllianceApplicationDto>();
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<AllianceApplicationDto>>(json, _jsonOptions) ?? new List<AllianceApplicationDto>();
        }
        catch { return new List<AllianceApplicationDto>(); }
    }

    public async Task<List<AllianceApplicationDto>> GetMyApplicationsAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/alliance/my-applications");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return new List<AllianceApplicationDto>();
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<AllianceApplicationDto>>(json, _jsonOptions) ?? new List<AllianceApplicationDto>();
        }
        catch { return new List<AllianceApplicationDto>(); }
    }

    public Task<AllianceOpResponse> ReviewApplicationAsync(int applicationId, bool accept, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/applications/review", new ReviewApplicationRequest(ResolveRequestId(requestId), applicationId, accept));

    public Task<AllianceOpResponse> SendInviteAsync(int targetPlayerId, string message = "", Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/invite", new InviteToAllianceRequest(ResolveRequestId(requestId), targetPlayerId, message ?? ""));

    public async Task<InviteCandidatePageDto?> GetInviteCandidatesAsync(string? query, string? sort, int page, int pageSize = 20)
    {
        try
        {
            // Sort defaults to "power", page is raised to at least 1, and pageSize is clamped to
            // 5–50. For example, page 0 with pageSize 100 sends page=1&pageSize=50.
            var qs = new List<string>
            {
                "sort=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(sort) ? "power" : sort.Trim()),
                $"page={Math.Max(1, page)}",
                $"pageSize={Math.Clamp(pageSize, 5, 50)}"
            };
            if (!string.IsNullOrWhiteSpace(query))  qs.Add("query=" + Uri.EscapeDataString(query.Trim()));

            var res = await GetWithFallbackAsync("/api/alliance/invite-candidates?" + string.Join("&", qs));
            SyncClockFromResponse(res);
            // Unlike the list readers, this logs and returns null on failure, so callers can tell
            // a failed load from an empty page.
            if (!res.IsSuccessStatusCode)
            {
                GD.PrintErr($"[AllianceApi] GetInviteCandidatesAsync failed: HTTP {(int)res.StatusCode}");
                return null;
            }
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<InviteCandidatePageDto>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[AllianceApi] GetInviteCandidatesAsync error: {ex.Message}");
            return null;
        }
    }

    public async Task<List<AllianceInviteDto>> GetMyInvitesAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/alliance/my-invites");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return new List<AllianceInviteDto>();
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<AllianceInviteDto>>(json, _jsonOptions) ?? new List<AllianceInviteDto>();
        }
        catch { return new List<AllianceInviteDto>(); }
    }

    public Task<AllianceOpResponse> RespondInviteAsync(int inviteId, bool accept, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/invites/respond", new RespondToInviteRequest(ResolveRequestId(requestId), inviteId, accept));

    public async Task<List<MemberDto>> GetAllianceMembersAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/alliance/members");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return new List<MemberDto>();
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<MemberDto>>(json, _jsonOptions) ?? new List<MemberDto>();
        }
        catch { return new List<MemberDto>(); }
    }

    public Task<AllianceOpResponse> ChangeMemberRankAsync(int targetPlayerId, AllianceRank newRank, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/members/rank", new ChangeMemberRankRequest(ResolveRequestId(requestId), targetPlayerId, newRank));

    public Task<AllianceOpResponse> SetMemberRolesAsync(int targetPlayerId, AllianceRole roles, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/members/roles", new AssignMemberRolesRequest(ResolveRequestId(requestId), targetPlayerId, roles));

    public Task<AllianceOpResponse> KickMemberAsync(int targetPlayerId, string reason, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/members/kick", new KickMemberRequest(ResolveRequestId(requestId), targetPlayerId, reason ?? ""));

    public Task<AllianceOpResponse> OfferCrownTransferAsync(int targetMarshalPlayerId, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/transfer-crown", new TransferCrownRequest(ResolveRequestId(requestId), targetMarshalPlayerId));

    public Task<AllianceOpResponse> RespondCrownTransferAsync(bool accept, Guid? requestId = null)
        => PostAllianceOpAsync("/api/alliance/transfer-crown/respond", new RespondCrownTransferRequest(ResolveRequestId(requestId), accept));

    /// <summary>
    /// After a successful leave the cache is cleared and the event fires. If the response also
    /// carried an Alliance, PostAllianceOpAsync has already raised the event once before this
    /// clear.
    /// </summary>
    public async Task<AllianceOpResponse> LeaveAllianceAsync(Guid? requestId = null)
    {
        var res = await PostAllianceOpAsync("/api/alliance/leave", new LeaveAllianceRequest(ResolveRequestId(requestId)));
        if (res.Success)
        {
            MyAllianceDetail = null;
            OnAllianceStateUpdated?.Invoke();
        }
        return res;
    }

    /// <summary>
    /// Same clearing rule as LeaveAllianceAsync. A failed disband leaves the cache as it was.
    /// </summary>
    public async Task<AllianceOpResponse> DisbandAllianceAsync(Guid? requestId = null)
    {
        var res = await PostAllianceOpAsync("/api/alliance/disband", new DisbandAllianceRequest(ResolveRequestId(requestId)));
        if (res.Success)
        {
            MyAllianceDetail = null;
            OnAllianceStateUpdated?.Invoke();
        }
        return res;
    }

    public async Task<List<AllianceLogDto>> GetAllianceLogsAsync(string? category = null, int limit = 100)
    {
        try
        {
            // limit is sent as given, without clamping. The category "All" means no filter, and
            // other categories are escaped, so "War Log" becomes "&category=War%20Log".
            var queryParams = $"?limit={limit}";
            if (!string.IsNullOrWhiteSpace(category) && category != "All")
            {
                queryParams += "&category=" + Uri.EscapeDataString(category);
            }

            var res = await GetWithFallbackAsync("/api/alliance/logs" + queryParams);
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return new List<AllianceLogDto>();
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<AllianceLogDto>>(json, _jsonOptions) ?? new List<AllianceLogDto>();
        }
        catch { return new List<AllianceLogDto>(); }
    }
}
