/*
 * Client-side HTTP calls for Dawn Coalition actions, camp preview, scouting and attacks, stamina,
 * and battle reports. Most calls send a request, feed the response's Date header into a shared
 * server-clock offset, parse the JSON body, and return a result object, a default or null instead
 * of letting the exception escape. Stamina snapshots go to LatestStamina and are raised through
 * OnStaminaUpdated. Report counts are kept in LatestReportCounts. Parsed report details live in a
 * cache keyed by id, along with the highest id seen so far. GetBattleReportsAsync parses the
 * summaries first and then swaps matching entries for cached details, probing the server for new
 * ids when summaries arrive without one.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared.Camps;
using Kingdom.Shared;
using System.Linq;
using Kingdom.Shared.DarkRealm;
using Kingdom.Client.World;

public partial class NetworkClient : Node
{
    /// <summary>
    /// Serializes the invite with a request id from ResolveRequestId and posts it. It then
    /// deserializes the reply. If the body deserializes to null, as a literal "null" does, a
    /// fallback response is built whose success flag and message come from the HTTP status alone.
    /// </summary>
    public async Task<DawnCoalitionActionResponse> InviteToDawnCoalitionAsync(
        int coalitionId, int targetAllianceId, System.Guid? requestId = null)
    {
        try
        {
            var body = JsonSerializer.Serialize(
                new InviteToDawnCoalitionRequest(ResolveRequestId(requestId), coalitionId, targetAllianceId));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/darkrealm/coalition/invite", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<DawnCoalitionActionResponse>(json, _jsonOptions);
            return result ?? new DawnCoalitionActionResponse(res.IsSuccessStatusCode, "",
                res.IsSuccessStatusCode ? "Invited!" : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            // Any exception becomes a NETWORK_ERROR result, including a JsonException from an
            // empty or malformed body, so callers only have to inspect the returned response.
            return new DawnCoalitionActionResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Follows the same post, clock sync and parse pattern as the invite call, sending the
    /// coalition id and the accept or decline flag to the respond endpoint.
    /// </summary>
    public async Task<DawnCoalitionActionResponse> RespondDawnCoalitionInviteAsync(
        int coalitionId, bool accept, System.Guid? requestId = null)
    {
        try
        {
            var body = JsonSerializer.Serialize(
                new RespondDawnCoalitionInviteRequest(ResolveRequestId(requestId), coalitionId, accept));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/darkrealm/coalition/respond", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<DawnCoalitionActionResponse>(json, _jsonOptions);
            return result ?? new DawnCoalitionActionResponse(res.IsSuccessStatusCode, "",
                res.IsSuccessStatusCode ? "Responded!" : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            return new DawnCoalitionActionResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Uses the same pattern; only the coalition id and the request id are sent, and the null-body
    /// fallback message is "Left coalition.".
    /// </summary>
    public async Task<DawnCoalitionActionResponse> LeaveDawnCoalitionAsync(
        int coalitionId, System.Guid? requestId = null)
    {
        try
        {
            var body = JsonSerializer.Serialize(
                new LeaveDawnCoalitionRequest(ResolveRequestId(requestId), coalitionId));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/darkrealm/coalition/leave", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<DawnCoalitionActionResponse>(json, _jsonOptions);
            return result ?? new DawnCoalitionActionResponse(res.IsSuccessStatusCode, "",
                res.IsSuccessStatusCode ? "Left coalition." : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            return new DawnCoalitionActionResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Uses the same pattern; thresholdPercent is sent unchanged, so any range check on the
    /// percentage happens on the server.
    /// </summary>
    public async Task<DawnCoalitionActionResponse> ClaimCoalitionMilestoneAsync(
        int coalitionId, int thresholdPercent, System.Guid? requestId = null)
    {
        try
        {
            var body = JsonSerializer.Serialize(
                new ClaimCoalitionMilestoneRequest(ResolveRequestId(requestId), coalitionId, thresholdPercent));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/darkrealm/coalition/claim-milestone", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<DawnCoalitionActionResponse>(json, _jsonOptions);
            return result ?? new DawnCoalitionActionResponse(res.IsSuccessStatusCode, "",
                res.IsSuccessStatusCode ? "Milestone claimed!" : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            return new DawnCoalitionActionResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }
    // Keep track of last stamina announced so UI can read it if needed
    public StaminaDto? LatestStamina { get; private set; }

    /// <summary>Fires whenever any API response includes fresh stamina.</summary>
    public event System.Action<StaminaDto>? OnStaminaUpdated;

    /// <summary>Fires when a camp battle has finished.</summary>
    public event System.Action<ClientBattleReportDetail>? OnCampBattleFinished;

    /// <summary>Syncs the offset between server UTC and local UTC.</summary>
    public void UpdateServerTimeUtc(DateTime serverUtc)
    {
        // Dates before 2020, such as a default DateTime in year 1, are skipped so the offset is
        // not thrown off by centuries.
        if (serverUtc.Year < 2020) return;
        // SpecifyKind only relabels the value and does not convert it. A Local or Unspecified time
        // is therefore treated as if it were already UTC.
        var normalized = serverUtc.Kind == DateTimeKind.Utc ? serverUtc : DateTime.SpecifyKind(serverUtc, DateTimeKind.Utc);
        // The offset is server time minus local time. A server at 12:00:05 and a local clock at
        // 12:00:00 give +5 seconds, which GetServerNowUtc then adds to the local clock.
        _serverTimeOffset = normalized - DateTime.UtcNow;
    }

    public DateTime GetServerNowUtc() => DateTime.UtcNow + _serverTimeOffset;

    private void SyncClockFromResponse(HttpResponseMessage? res)
    {
        try
        {
            // HttpResponseHeaders.Date is a nullable DateTimeOffset, and UtcDateTime yields a
            // UTC-kind value, so the relabel in UpdateServerTimeUtc is a no-op on this path.
            if (res != null && res.Headers?.Date.HasValue == true)
                UpdateServerTimeUtc(res.Headers.Date!.Value.UtcDateTime);
        }
        catch { /* ignore malformed Date headers */ }
    }

    private void NotifyStamina(StaminaDto stam)
    {
        // The snapshot is stored before the event fires, so handlers that read LatestStamina see
        // the new value.
        LatestStamina = stam;
        OnStaminaUpdated?.Invoke(stam);
    }

    /// <summary>
    /// Formats the gap between creation and server time with floored units. For example, 90 seconds
    /// gives "1 minute ago", 59 minutes 59 seconds gives "59 minutes ago", 3.5 hours gives "3 hours
    /// ago", and 47 hours gives "1 day ago". A creation time in the future gives a negative gap and
    /// returns "Just now".
    /// </summary>
    public static string FormatMinutesAgo(DateTime createdUtc, DateTime serverNowUtc)
    {
        var normalized = createdUtc.Kind == DateTimeKind.Utc ? createdUtc : DateTime.SpecifyKind(createdUtc, DateTimeKind.Utc);
        var diff = serverNowUtc - normalized;
        if (diff.TotalSeconds < 60d) return "Just now";
        var mins = Math.Max(1, (int)Math.Floor(diff.TotalMinutes));
        if (mins == 1) return "1 minute ago";
        if (mins < 60) return $"{mins} minutes ago";
        var hours = (int)Math.Floor(diff.TotalHours);
        if (hours == 1) return "1 hour ago";
        if (hours < 24) return $"{hours} hours ago";
        var days = (int)Math.Floor(diff.TotalDays);
        return days == 1 ? "1 day ago" : $"{days} days ago";
    }

    /// <summary>Non-destructive camp intel from server.</summary>
    public async Task<CampPreviewDto?> PreviewCampAsync(int campId, int? presetIndex = null)
    {
        // The error fields are cleared first so a failure from an earlier preview does not outlive
        // a later success, which leaves both fields empty.
        LastPreviewErrorCode = string.Empty;
        LastPreviewErrorMessage = string.Empty;

        try
        {
            var url = $"/api/camps/{campId}/preview";
            // The presetIndex query parameter is only appended when a preset is given; otherwise
            // the URL carries no query string.
            if (presetIndex.HasValue) url += $"?presetIndex={presetIndex.Value}";

            var res = await GetWithFallbackAsync(url);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                GD.PrintErr($"[NetworkClient] PreviewCampAsync HTTP {(int)res.StatusCode}");
                var campActionError = ParseCampActionError(json, $"HTTP {(int)res.StatusCode}", (int)res.StatusCode);
                // A 410 status, a 404 status, or an error body coded camp_gone in any letter case
                // are all folded into one camp_gone code with a fixed message.
                if (res.StatusCode == System.Net.HttpStatusCode.Gone ||
                    res.StatusCode == System.Net.HttpStatusCode.NotFound ||
                    string.Equals(campActionError.ErrorCode, "camp_gone", StringComparison.OrdinalIgnoreCase))
                {
                    LastPreviewErrorCode = "camp_gone";
                    LastPreviewErrorMessage = "This camp has been cleared. Refreshing map...";
                }
                else
                {
                    // Other failures keep the server's code and message when they are present. For
                    // example, a 403 with no code in the body becomes "HTTP_403" with the generic
                    // preview message.
                    LastPreviewErrorCode = !string.IsNullOrEmpty(campActionError.ErrorCode)
                        ? campActionError.ErrorCode
                        : $"HTTP_{(int)res.StatusCode}";
                    LastPreviewErrorMessage = !string.IsNullOrEmpty(campActionError.Message)
                        ? campActionError.Message
                        : "Could not load live server preview for this camp.";
                }
                return null;
            }

            var dto = JsonSerializer.Deserialize<CampPreviewDto>(json, _jsonOptions);
            // Stamina included in the preview is published, so the HUD updates without a separate
            // stamina request.
            if (dto?.Stamina != null)
                NotifyStamina(dto.Stamina);
            return dto;
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] PreviewCampAsync error: " + ex.Message);
            // Transport and parse exceptions both end here with NETWORK_ERROR and the generic
            // message, and the method returns null.
            LastPreviewErrorCode = "NETWORK_ERROR";
            LastPreviewErrorMessage = "Could not load live server preview for this camp.";
            return null;
        }
    }

    /// <summary>Scout a camp; intel comes back in the response preview.</summary>
    public async Task<CampActionResult> ScoutCampAsync(int campId, Guid? requestId = null)
    {
        try
        {
            // A missing or empty request id is replaced by a new Guid; a caller-supplied id is
            // sent as it is.
            var body = JsonSerializer.Serialize(new ScoutCampRequest(
                requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid(), campId));
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/camps/{campId}/scout", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // A non-success status skips ParseCampActionResponse and builds the result from the
            // error body and the status code.
            if (!res.IsSuccessStatusCode)
                return ParseCampActionError(json, $"HTTP {(int)res.StatusCode}", (int)res.StatusCode);

            var parsedResult = ParseCampActionResponse(json);
            // Stamina from the returned preview is published directly. If the preview has none and
            // the scout succeeded, a refresh starts without being awaited, and any failure there
            // is logged inside GetStaminaAsync's own catch.
            if (parsedResult.Preview?.Stamina != null)
                NotifyStamina(parsedResult.Preview.Stamina);
            else if (parsedResult.Success)
                _ = GetStaminaAsync(); // Fetch immediately in the background
                
            return parsedResult;
        }
        catch (Exception ex)
        {
            return new CampActionResult { Success = false, Message = ex.Message };
        }
    }

    /// <summary>Attack camp with troops and heroes; returns the server battle result.</summary>
    public async Task<CampActionResult> AttackCampAsync(
        int campId,
        Dictionary<TroopType, int> troopBreakdown,
        List<string> heroIds,
        Guid? requestId = null)
    {
        try
        {
            // The camp id goes into both the URL and the TargetNodeId field, and the troop
            // dictionary and hero list are serialized as given.
            var body = JsonSerializer.Serialize(new AttackCampRequest(
                RequestId: requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid(),
                TargetNodeId: campId,
                TroopBreakdown: troopBreakdown,
                HeroIds: heroIds));
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/camps/{campId}/attack", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
                return ParseCampActionError(json, $"HTTP {(int)res.StatusCode}", (int)res.StatusCode);

            var parsedResult = ParseCampActionResponse(json);
            // Unlike scouting, this path does not read stamina from the response. Every successful
            // attack triggers an un-awaited stamina refresh.
            if (parsedResult.Success)
                _ = GetStaminaAsync(); // Fetch immediately in the background
                
            return parsedResult;
        }
        catch (Exception ex)
        {
            return new CampActionResult { Success = false, Message = ex.Message };
        }
    }

    /// <summary>Stamina badge data for the HUD only (no grants).</summary>
    public async Task<StaminaDto> GetStaminaAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync($"/api/stamina");
            SyncClockFromResponse(res);
            // On a non-success status, the last known snapshot is returned, or a fixed default if
            // there is none. Nothing is published in that case.
            if (!res.IsSuccessStatusCode)
                return LatestStamina ?? new StaminaDto(0, 100, 10, 2, null, null, null);
            
            var json = await res.Content.ReadAsStringAsync();
            var dto = JsonSerializer.Deserialize<StaminaDto>(json, _jsonOptions);
            // A body that deserializes to null is replaced by the fixed default snapshot, and that
            // default is published to listeners like a real one.
            var snap = dto ?? new StaminaDto(0, 100, 10, 2, null, null, null);
            NotifyStamina(snap);
            return snap;
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] GetStaminaAsync error: " + ex.Message);
            return LatestStamina ?? new StaminaDto(0, 100, 10, 2, null, null, null);
        }
    }

    /// <summary>Refills stamina (+50) with a ration item or with gems.</summary>
    public async Task<StaminaRefillResult> RefillStaminaAsync(bool useGems, Guid? requestId = null)
    {
        try
        {
            // The request id and the useGems flag are sent in an anonymous JSON body, and useGems
            // is repeated in the query string.
            var body = JsonSerializer.Serialize(new
            {
                RequestId = requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid(),
                UseGems = useGems,
            });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var q = $"/api/stamina/refill?useGems={(useGems ? "true" : "false")}";
            var res = await PostWithFallbackAsync(q, content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // An empty or whitespace body is parsed as "{}", so every field below falls back to
            // its default instead of Parse throwing.
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = doc.RootElement;
            // Success needs a 2xx status and either no "success" property or a JSON true. For
            // example, 200 with "success": false, or with the string "true", counts as a failure.
            var ok = res.IsSuccessStatusCode && (!root.TryGetProperty("success", out var okEl) || okEl.ValueKind == System.Text.Json.JsonValueKind.True);
            var errCode = root.TryGetProperty("errorCode", out var ec) && ec.ValueKind == System.Text.Json.JsonValueKind.String
                ? ec.GetString() ?? ""
                : "";
            var msg = root.TryGetProperty("message", out var me) && me.ValueKind == System.Text.Json.JsonValueKind.String
                ? me.GetString() ?? ""
                : "";
            // The current stamina is read only when the property is a JSON number that fits an
            // int; otherwise it stays null.
            int? cur = root.TryGetProperty("current", out var currentEl) && currentEl.TryGetInt32(out var currentValue) ? currentValue : null;
            // The refresh is awaited before the result is built, so LatestStamina holds the
            // server's post-refill value when CurrentStamina falls back to it.
            await GetStaminaAsync();
            return new StaminaRefillResult
            {
                Success = ok,
                ErrorCode = errCode,
                Message = !string.IsNullOrEmpty(msg)
                    ? msg
                    : ok
                        ? "Stamina refilled (+50)!"
                        : FormatFriendlyStaminaRefillError(errCode),
                CurrentStamina = cur ?? LatestStamina?.Current,
            };
        }
        catch (Exception ex)
        {
            return new StaminaRefillResult { Success = false, Message = $"Refill error: {ex.Message}" };
        }
    }

    /// <summary>
    /// Codes are matched after ToUpperInvariant, so "no_gems" and "NO_GEMS" give the same text. A
    /// null, empty or unknown code falls to the generic message.
    /// </summary>
    public static string FormatFriendlyStaminaRefillError(string? errorCode)
    {
        return (errorCode ?? "").ToUpperInvariant() switch
        {
            "DAILY_CAP" => "You have reached the daily limit of 3 Stamina refills today.",
            "NO_GEMS" => "You do not have enough Gems (50 required) to refill Stamina.",
            "NO_ITEM" => "You have no Ration Packs in your inventory. You can refill using 50 Gems instead.",
            _ => "Unable to refill Stamina right now.",
        };
    }

    /// <summary>
    /// Any failure, whether an HTTP error, a null body or an exception, yields an empty
    /// CampProgressDto instead of null.
    /// </summary>
    public async Task<CampProgressDto> GetCampProgressAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/camps/progress");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return new CampProgressDto();
            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<CampProgressDto>(json, _jsonOptions) ?? new CampProgressDto();
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] GetCampProgressAsync error: " + ex.Message);
            return new CampProgressDto();
        }
    }

    /// <summary>Fetches a page of battle reports and matches them with cached details.</summary>
    public async Task<List<ClientBattleReportSummary>> GetBattleReportsAsync(int page = 1, bool favoritesOnly = false)
    {
        // The list is created before the try so the caller gets it even after an exception,
        // possibly partly filled.
        var results = new List<ClientBattleReportSummary>();
        try
        {
            // Pages below 1 are clamped, so 0 or -3 request page 1. The clamped value is also what
            // enrichment uses for its first-page check.
            var safePage = Math.Max(1, page);
            var url = $"/api/reports/battles?page={safePage}&favoritesOnly={(favoritesOnly ? "true" : "false")}";
            var res = await GetWithFallbackAsync(url);
            SyncClockFromResponse(res);
            // Counts are read from the headers before the status check, so an error response that
            // carries count headers still updates LatestReportCounts.
            UpdateReportCountsFromHeaders(res);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                // A blank body becomes an empty array. A root that is not an array produces no
                // summaries and is not treated as an error.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "[]" : json);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var element in doc.RootElement.EnumerateArray())
                    {
                        var summary = ParseReportSummaryElement(element);
                        results.Add(summary);
                    }
                }
            }

            // Enrichment runs even when the request failed. With an empty list it skips probing
            // and matching, but the list is still passed through.
            await EnrichSummariesWithDetailsAsync(results, safePage);
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] GetBattleReportsAsync error: " + ex.Message);
        }
        return results;
    }

    /// <summary>
    /// Each count header is parsed on its own, and a missing or non-numeric header keeps the
    /// current value. The counts are replaced only when at least one header parsed, and negative
    /// values are clamped, so "X-Unread-All: -2" stores 0.
    /// </summary>
    private void UpdateReportCountsFromHeaders(HttpResponseMessage res)
    {
        try
        {
            if (res?.Headers == null) return;
            bool any = false;
            int unreadAll = LatestReportCounts.UnreadAll;
            int unreadFavorites = LatestReportCounts.UnreadFavorites;
            int totalAll = LatestReportCounts.TotalAll;
            int totalFavorites = LatestReportCounts.TotalFavorites;

            if (res.Headers.TryGetValues("X-Unread-All", out var unreadAllVals) && int.TryParse(unreadAllVals.FirstOrDefault(), out var ua))
            {
                unreadAll = ua;
                any = true;
            }
            if (res.Headers.TryGetValues("X-Unread-Favorites", out var unreadFavVals) && int.TryParse(unreadFavVals.FirstOrDefault(), out var uf))
            {
                unreadFavorites = uf;
                any = true;
            }
            if (res.Headers.TryGetValues("X-Total-All", out var totalAllVals) && int.TryParse(totalAllVals.FirstOrDefault(), out var ta))
            {
                totalAll = ta;
                any = true;
            }
            if (res.Headers.TryGetValues("X-Total-Favorites", out var totalFavVals) && int.TryParse(totalFavVals.FirstOrDefault(), out var tf))
            {
                totalFavorites = tf;
                any = true;
            }

            if (any)
            {
                LatestReportCounts = new BattleReportUnreadCountsDto
                {
                    UnreadAll = Math.Max(0, unreadAll),
                    UnreadFavorites = Math.Max(0, unreadFavorites),
                    TotalAll = Math.Max(0, totalAll),
                    TotalFavorites = Math.Max(0, totalFavorites)
                };
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads an optional "counts" object. Each count is looked up under a camelCase and a
    /// snake_case name, with the current count passed alongside. Failures are swallowed and leave
    /// LatestReportCounts unchanged.
    /// </summary>
    private void UpdateReportCountsFromJson(JsonElement root)
    {
        try
        {
            if (TryGetPropertyIgnoreCase(root, "counts", out var countsRoot) && countsRoot.ValueKind == JsonValueKind.Object)
            {
                var next = new BattleReportUnreadCountsDto
                {
                    UnreadAll = GetJsonInt(countsRoot, LatestReportCounts.UnreadAll, "unreadAll", "unread_all"),
                    UnreadFavorites = GetJsonInt(countsRoot, LatestReportCounts.UnreadFavorites, "unreadFavorites", "unread_fav"),
                    TotalAll = GetJsonInt(countsRoot, LatestReportCounts.TotalAll, "totalAll", "total_all"),
                    TotalFavorites = GetJsonInt(countsRoot, LatestReportCounts.TotalFavorites, "totalFavorites", "total_fav")
                };
                LatestReportCounts = next;
            }
        }
        catch { }
    }

    /// <summary>Dedicated endpoint for battle report count refreshes.</summary>
    public async Task<BattleReportUnreadCountsDto> GetBattleReportCountsAsync()
    {
        // Only a successful, non-null body replaces LatestReportCounts. Every other outcome
        // returns the counts already held.
        try
        {
            var res = await GetWithFallbackAsync("/api/reports/battles/counts");
            SyncClockFromResponse(res);
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                var counts = JsonSerializer.Deserialize<BattleReportUnreadCountsDto>(json, _jsonOptions);
                if (counts != null)
                {
                    LatestReportCounts = counts;
                    return counts;
                }
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] GetBattleReportCountsAsync error: " + ex.Message);
        }
        return LatestReportCounts;
    }

    /// <summary>
    /// Summaries without a positive id are resolved to cached details by timestamp or by position.
    /// Matched entries are replaced in place by the detail objects, and those objects are
    /// themselves updated with read, favorite and share flags.
    /// </summary>
    private async Task EnrichSummariesWithDetailsAsync(List<ClientBattleReportSummary> summaries, int page)
    {
        // Retrieve any missing report details to match summaries with local detail outcomes/favorites
        if (summaries.Count > 0)
        {
            // Probing only happens when some summary has no id, because only those summaries need
            // newly created reports found by id.
            bool anyMissing = summaries.Any(s => s.Id <= 0);
            if (anyMissing)
            {
                int startProbe = Math.Max(1, _highestKnownReportId + 1);
                // Probing covers up to 40 ids after the highest known id and stops after 4 misses
                // in a row. For example, with the highest known id at 10, ids 11 to 50 are
                // eligible. If 11 and 12 are found and 13 to 16 miss, probing ends at 16. The
                // fetches run one after another.
                int maxProbe = startProbe + 40;
                int consecutiveMisses = 0;
                for (int probeId = startProbe; probeId < maxProbe && consecutiveMisses < 4; probeId++)
                {
                    // An id already in the cache counts as a hit and resets the miss streak
                    // without a request.
                    if (_reportDetailCache.ContainsKey(probeId)) { consecutiveMisses = 0; continue; }
                    var fetched = await FetchBattleReportDetailRawAsync(probeId);
                    if (fetched != null)
                    {
                        _reportDetailCache[probeId] = fetched;
                        if (probeId > _highestKnownReportId) _highestKnownReportId = probeId;
                        consecutiveMisses = 0;
                    }
                    else
                    {
                        consecutiveMisses++;
                    }
                }
            }
        }

        // With an empty cache there is nothing to match against, so the summaries stay as parsed.
        if (_reportDetailCache.Count == 0) return;

        var orderedDetails = new List<ClientBattleReportDetail>(_reportDetailCache.Values);
        // Details are sorted newest first, with ties broken by higher id, so both matching passes
        // prefer the most recent unused report.
        orderedDetails.Sort((a, b) =>
        {
            var byDate = b.CreatedUtc.CompareTo(a.CreatedUtc);
            return byDate != 0 ? byDate : b.Id.CompareTo(a.Id);
        });

        var usedIds = new HashSet<int>();
        for (int i = 0; i < summaries.Count; i++)
        {
            var summary = summaries[i];
            ClientBattleReportDetail? detail = null;

            // A summary with a positive id only takes a cached detail under that exact id. Such a
            // summary is never matched by time or position.
            if (summary.Id > 0 && _reportDetailCache.TryGetValue(summary.Id, out var directHit))
            {
                detail = directHit;
            }
            else if (summary.Id <= 0)
            {
                // Match by timestamp first, then by position on the first page.
                foreach (var det in orderedDetails)
                {
                    if (usedIds.Contains(det.Id)) continue;
                    // The first unused detail created within 5 seconds of the summary is taken.
                    // For example, a summary at 10:00:03 matches a detail at 10:00:00 but not one
                    // at 09:59:57.
                    if (Math.Abs((det.CreatedUtc - summary.CreatedUtc).TotalSeconds) <= 5d)
                    {
                        detail = det;
                        break;
                    }
                }
                // On page 1 only, summary i falls back to the i-th newest cached detail, which
                // relies on the server also listing newest first. For example, the third summary
                // takes the third newest detail if no other summary has claimed it.
                if (detail == null && page == 1 && i < orderedDetails.Count && !usedIds.Contains(orderedDetails[i].Id))
                {
                    detail = orderedDetails[i];
                }
            }

            if (detail != null)
            {
                // Recording the id stops a second summary from claiming the same detail in either
                // pass.
                usedIds.Add(detail.Id);
                // A report counts as read if the server says so or it was marked read locally. The
                // favorite flag always follows the server summary, and a share token is only
                // overwritten when the summary has one.
                detail.IsRead = summary.IsRead || _locallyReadReportIds.Contains(detail.Id);
                detail.IsFavorite = summary.IsFavorite;
                if (!string.IsNullOrEmpty(summary.ShareToken)) detail.ShareToken = summary.ShareToken;
                // Storing a detail in a List of summaries relies on ClientBattleReportDetail being
                // assignable to ClientBattleReportSummary.
                summaries[i] = detail; // Replace ClientBattleReportSummary with ClientBattleReportDetail for full fidelity UI
            }
        }
    }

    /// <summary>Retrieves the server-parsed structured breakdown of a specific report ID.</summary>
    public async Task<ClientBattleReportDetail?> GetBattleReportDetailAsync(int reportId)
    {
        // A missing id falls back to the highest id in the cache. For example, cached ids 3 and 7
        // lead to 7 being fetched. With an empty cache, the method returns null without a request.
        if (reportId <= 0)
        {
            // Best effort if the summary had no ID: use the highest cached report ID
            foreach (var kvp in _reportDetailCache)
            {
                if (kvp.Key > reportId) reportId = kvp.Key;
            }
            if (reportId <= 0) return null;
        }

        // A fresh fetch keeps the local read mark, replaces the cache entry, and may raise the
        // highest known id used as the next probe start.
        var fetched = await FetchBattleReportDetailRawAsync(reportId);
        if (fetched != null)
        {
            if (_locallyReadReportIds.Contains(reportId))
            {
                fetched.IsRead = true;
            }
            _reportDetailCache[reportId] = fetched;
            if (reportId > _highestKnownReportId) _highestKnownReportId = reportId;
            return fetched;
        }

        // When the fetch fails, a previously cached copy is returned, which may be stale, or null
        // if the id was never cached.
        return _reportDetailCache.TryGetValue(reportId, out var existing) ? existing : null;
    }

    /// <summary>
    /// Returns null for a non-success status, a blank body, or any exception including JSON parse
    /// errors. The requested id is passed to the parser as a fallback.
    /// </summary>
    private async Task<ClientBattleReportDetail?> FetchBattleReportDetailRawAsync(int reportId)
    {
        try
        {
            var res = await GetWithFallbackAsync($"/api/reports/battles/{reportId}");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return null;
            var json = await res.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            return ParseReportDetailElement(doc.RootElement, reportId);
        }
        catch { return null; }
    }

    /// <summary>Read-only viewer: fetches and parses a shared battle report from the public-token endpoint.</summary>
    public async Task<ClientBattleReportDetail?> GetSharedBattleReportByTokenAsync(string shareToken)
    {
        // A blank token returns null without any request.
        if (string.IsNullOrWhiteSpace(shareToken)) return null;
        try
        {
            // The token is trimmed and URL-escaped, so characters such as "/" or "?" stay inside
            // one path segment.
            var res = await GetWithFallbackAsync($"/api/reports/shared/{Uri.EscapeDataString(shareToken.Trim())}");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return null;
            var json = await res.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json)) return null;

            using var doc = JsonDocument.Parse(json);
            // The shared report is parsed with a fallback id of 0 and flagged as a read-only
            // shared view. It is not added to the detail cache or the read tracking.
            var detail = ParseReportDetailElement(doc.RootElement, fallbackId: 0);
            detail.IsReadOnlySharedView = true;
            // The sharer's name is read from the root under either its snake_case or its camelCase
            // key.
            detail.SharerName = GetJsonString(doc.RootElement, "sharer_name", "sharerName");
            return detail;
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] GetSharedBattleReportByTokenAsync error: " + ex.Message);
            return null;
        }
    }
}
