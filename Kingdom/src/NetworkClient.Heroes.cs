using Godot;
using System;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;
using Kingdom.Client.World;

public partial class NetworkClient : Node
{
    /// <summary>
    /// Looks up a property first by exact name, then by a linear case-insensitive scan, so
    /// "Outcome" or "OUTCOME" still matches "outcome". If several names differ only by case, the
    /// first one in document order wins. A non-object element (array, string, null) returns false
    /// with a default value instead of throwing.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement el, string key, out JsonElement prop)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            prop = default;
            return false;
        }
        // The exact-name lookup is tried first so the common case avoids enumerating every
        // property.
        if (el.TryGetProperty(key, out prop))
            return true;

        foreach (var p in el.EnumerateObject())
        {
            if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))
            {
                prop = p.Value;
                return true;
            }
        }
        prop = default;
        return false;
    }

    /// <summary>
    /// Treats the root as a camp battle payload when it carries any one of the six keys, in any
    /// letter case; it does not check their values or types.
    /// </summary>
    public static bool IsCampBattleWsPayload(JsonElement root)
        => TryGetPropertyIgnoreCase(root, "outcome", out _)
           || TryGetPropertyIgnoreCase(root, "heroStats", out _)
           || TryGetPropertyIgnoreCase(root, "displayName", out _)
           || TryGetPropertyIgnoreCase(root, "reportId", out _)
           || TryGetPropertyIgnoreCase(root, "campTypeId", out _)
           || TryGetPropertyIgnoreCase(root, "note", out _);

    /// <summary>
    /// Returns the first key whose value is a JSON string, skipping keys that exist with another
    /// type. For {"reportId": 5, "report_id": "abc"} with keys ("reportId", "report_id") the result
    /// is "abc". When no key matches, the result is an empty string, never null.
    /// </summary>
    private static string GetJsonString(JsonElement el, params string[] keys)
    {
        foreach (var k in keys)
            if (TryGetPropertyIgnoreCase(el, k, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString() ?? string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Accepts a 32-bit integer either as a JSON number or as a numeric string, trying keys in
    /// order. For {"id":"42"} the result is 42; for {"id":4.5} or {"id":"x"} that key is skipped
    /// and, with no other key, the fallback is returned.
    /// </summary>
    private static int GetJsonInt(JsonElement el, int fallback, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (TryGetPropertyIgnoreCase(el, k, out var p))
            {
                if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n))
                    return n;
                if (p.ValueKind == JsonValueKind.String && int.TryParse(p.GetString(), out var s))
                    return s;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Accepts JSON true/false or an integer, where any non-zero number counts as true (2 gives
    /// true, 0 gives false). Strings such as "true" are not parsed and fall through to the next key
    /// or the fallback.
    /// </summary>
    private static bool GetJsonBool(JsonElement el, bool fallback, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (TryGetPropertyIgnoreCase(el, k, out var p))
            {
                if (p.ValueKind == JsonValueKind.True)
                    return true;
                if (p.ValueKind == JsonValueKind.False)
                    return false;
                if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n))
                    return n != 0;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Parses a date string and normalizes it to UTC: "2020-01-01T10:00:00+02:00" becomes 08:00
    /// UTC, and a string with no offset is kept as given but marked Utc. When no key holds a
    /// parsable date, the current UTC time is returned.
    /// </summary>
    private static DateTime GetJsonDateTime(JsonElement el, params string[] keys)
    {
        foreach (var k in keys)
        {
            if (TryGetPropertyIgnoreCase(el, k, out var p)
                && p.ValueKind == JsonValueKind.String
                && DateTime.TryParse(p.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var dt))
            {
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }
        }

        return DateTime.UtcNow;
    }

    /// <summary>
    /// Maps server error codes to player-facing text, matching codes in any case through
    /// ToUpperInvariant, so "camp_gone" and "CAMP_GONE" give the same message. For CAMP_LOCKED and
    /// LAUNCH_FAILED a non-empty server message wins over the built-in text; the other known codes
    /// always replace it. Unknown or empty codes return the server message, or a generic retry
    /// message when that is empty too.
    /// </summary>
    public static string FormatFriendlyCampError(string errorCode, string serverMessage)
    {
        if (!string.IsNullOrEmpty(errorCode))
        {
            switch (errorCode.ToUpperInvariant())
            {
                case "CAMP_GONE":
                case "CAMP_NOT_FOUND":
                    return "This camp has been cleared. Refreshing map...";
                case "CAMP_NOT_ACTIVE":
                    return "This camp is already engaged or has been cleared.";
                case "CAMP_LOCKED":
                    return string.IsNullOrEmpty(serverMessage)
                        ? "Clear a lower-level camp of this type first to unlock this challenge."
                        : serverMessage;
                case "NOT_ENOUGH_STAMINA":
                    return "You don't have enough Stamina for this action. Wait for Stamina to regenerate or use a refill.";
                case "LAUNCH_FAILED":
                    return string.IsNullOrEmpty(serverMessage)
                        ? "Unable to dispatch march. Check your available troops and march slots."
                        : serverMessage;
            }
        }

        if (string.IsNullOrEmpty(serverMessage))
            return "Action could not be completed. Please try again.";

        return serverMessage;
    }

    /// <summary>
    /// Reads a camp action reply with exact, case-sensitive property names, unlike the tolerant
    /// helpers above. Success is true only for a literal JSON true, so "true" as a string or 1
    /// counts as failure. A numeric "current" value becomes the remaining stamina, and an object
    /// "preview" is deserialized into a camp preview.
    /// </summary>
    private CampActionResult ParseCampActionResponse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var success = root.TryGetProperty("success", out var succ) && succ.ValueKind == JsonValueKind.True;
            var errorCode = root.TryGetProperty("errorCode", out var ec) && ec.ValueKind == JsonValueKind.String
                ? ec.GetString() ?? ""
                : "";
            var message = root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                ? msg.GetString() ?? ""
                : "";
            int? currentStamina = root.TryGetProperty("current", out var cur) && cur.TryGetInt32(out var curVal)
                ? curVal
                : null;

            Kingdom.Shared.Camps.CampPreviewDto? preview = null;
            if (root.TryGetProperty("preview", out var pv) && pv.ValueKind == JsonValueKind.Object)
            {
                preview = JsonSerializer.Deserialize<Kingdom.Shared.Camps.CampPreviewDto>(pv.GetRawText(), _jsonOptions);
            }

            // Only failure messages go through FormatFriendlyCampError; a successful reply keeps
            // the server's message unchanged, even when empty.
            return new CampActionResult
            {
                Success = success,
                ErrorCode = errorCode,
                Message = success ? message : FormatFriendlyCampError(errorCode, message),
                Preview = preview,
                CurrentStamina = currentStamina
            };
        }
        catch (Exception ex)
        {
            // Any parse or deserialization error becomes a failure whose message is the exception
            // text, with no error code.
            return new CampActionResult { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Builds a failure result from an HTTP error body, preferring the server's own code and
    /// message. Status 410 is treated as a cleared camp when the body gives no error code, both for
    /// parsable and unparsable bodies. Example: status 410 with an HTML body fails to parse and
    /// returns code "camp_gone"; status 500 with an empty body returns the caller's fallback text.
    /// </summary>
    private CampActionResult ParseCampActionError(string json, string fallback, int statusCode = 0)
    {
        try
        {
            // A body that is not JSON throws here and goes to the fallback text below.
            using (JsonDocument.Parse(json)) { }
            // Returns the parsed result only when it carries a message; for a failure reply
            // FormatFriendlyCampError always supplies text, so in practice only a success reply
            // with an empty message reaches the fallback below.
            var parsed = ParseCampActionResponse(json);
            if (statusCode == 410 && string.IsNullOrEmpty(parsed.ErrorCode))
            {
                // The lowercase code still maps to the cleared-camp text because
                // FormatFriendlyCampError upper-cases codes before matching.
                parsed.ErrorCode = "camp_gone";
                parsed.Message = "This camp has been cleared. Refreshing map...";
            }
            if (!string.IsNullOrEmpty(parsed.Message))
                return parsed;
        }
        catch
        {
        }

        if (statusCode == 410)
            return new CampActionResult { Success = false, ErrorCode = "camp_gone", Message = "This camp has been cleared. Refreshing map..." };

        return new CampActionResult { Success = false, Message = fallback };
    }

    /// <summary>
    /// Is async void, so every failure must be caught inside; errors are only printed and
    /// OnCampBattleFinished is then not raised. The method resolves the fullest report it can in
    /// three steps: the server detail for a numeric "id", then a report chosen from
    /// GetBattleReportsAsync, and finally a detail built from the payload itself.
    /// </summary>
    public async void HandlePotentialCampBattleWsPayload(string reportJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(reportJson);
            var root = doc.RootElement;
            if (!IsCampBattleWsPayload(root))
                return;
            // A payload with a "note" but no "outcome" is ignored and raises no event.
            if (TryGetPropertyIgnoreCase(root, "note", out _) && !TryGetPropertyIgnoreCase(root, "outcome", out _))
                return;

            ClientBattleReportDetail? latestDetail = null;

            // Report ids of 0 or below, or a missing "id", skip the direct detail request.
            int wsReportId = GetJsonInt(root, 0, "id");
            if (wsReportId > 0)
                latestDetail = await GetBattleReportDetailAsync(wsReportId);

            if (latestDetail == null)
            {
                // The report list is matched by the payload's report GUID when it parses to a
                // non-empty GUID; otherwise, or when no entry matches, the first entry is used.
                var reports = await GetBattleReportsAsync(1, favoritesOnly: false);
                var reportIdFromWs = GetJsonString(root, "reportId", "report_id");
                if (reports.Count > 0)
                {
                    ClientBattleReportSummary summary;
                    if (Guid.TryParse(reportIdFromWs, out var parsedGuid) && parsedGuid != Guid.Empty)
                    {
                        summary = reports.Find(s => s.ReportGuid == parsedGuid) ?? reports[0];
                    }
                    else
                    {
                        summary = reports[0];
                    }

                    // A list entry that is already a full detail is used as is; otherwise the
                    // detail is fetched only when the entry has a positive Id.
                    if (summary is ClientBattleReportDetail detailListRow)
                        latestDetail = detailListRow;
                    else if (summary.Id > 0)
                        latestDetail = await GetBattleReportDetailAsync(summary.Id);
                }
            }

            if (latestDetail == null)
                latestDetail = ParseReportDetailElement(root, wsReportId);

            OnCampBattleFinished?.Invoke(latestDetail);
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] HandlePotentialCampBattleWsPayload error: " + ex.Message);
        }
    }

    /// <summary>
    /// Posts a feedback request and always returns a response object instead of throwing. A 401
    /// gives UNAUTHORIZED, any other non-success status gives SEND_FAILED, and any exception,
    /// including an unreadable body, gives NETWORK_ERROR.
    /// </summary>
    public async Task<Kingdom.Shared.Feedback.SubmitFeedbackResponse> SubmitFeedbackAsync(Kingdom.Shared.Feedback.SubmitFeedbackRequest req)
    {
        try
        {
            var content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(req), System.Text.Encoding.UTF8, "application/json");
            var response = await PostWithFallbackAsync("/api/feedback", content);
            SyncClockFromResponse(response);

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new Kingdom.Shared.Feedback.SubmitFeedbackResponse(false, "UNAUTHORIZED", "Please log in again.");

            if (!response.IsSuccessStatusCode)
                return new Kingdom.Shared.Feedback.SubmitFeedbackResponse(false, "SEND_FAILED", "Couldn't send. Try again.");

            var json = await response.Content.ReadAsStringAsync();
            // A body that deserializes to null, such as the literal null, is reported as
            // SEND_FAILED even though the status was a success.
            return System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Feedback.SubmitFeedbackResponse>(json, _jsonOptions)
                ?? new Kingdom.Shared.Feedback.SubmitFeedbackResponse(false, "SEND_FAILED", "Couldn't send. Try again.");
        }
        catch
        {
            return new Kingdom.Shared.Feedback.SubmitFeedbackResponse(false, "NETWORK_ERROR", "No connection. Try again.");
        }
    }

    // --- Hero API wrappers ---
    // Raised when a hero, summon or wall-defense API call fails (endpoint, error code, message).
    public event Action<string, string, string>? OnHeroApiError;

    /// <summary>
    /// Uses the caller's request id unless it is null or Guid.Empty, in which case a fresh GUID is
    /// made. Callers that want a repeated action to carry the same id must pass it in; each call
    /// without one sends a new id.
    /// </summary>
    private static Guid ResolveRequestId(Guid? requestId)
    {
        return requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid();
    }

    private void ClearHeroApiError()
    {
        LastHeroErrorCode = string.Empty;
        LastHeroErrorMessage = string.Empty;
    }

    /// <summary>
    /// A blank error code is stored as "ERROR" and a null message as empty text, so listeners and
    /// readers of the Last fields never see null.
    /// </summary>
    private void RecordHeroApiError(string endpoint, string errorCode, string message)
    {
        LastHeroErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "ERROR" : errorCode;
        LastHeroErrorMessage = message ?? string.Empty;
        GD.PrintErr($"[NetworkClient] {endpoint} failed ({LastHeroErrorCode}): {LastHeroErrorMessage}");
        OnHeroApiError?.Invoke(endpoint, LastHeroErrorCode, LastHeroErrorMessage);
    }

    /// <summary>
    /// Sends a PUT to ServerUrl and, when that throws and ServerUrl contains "localhost", retries
    /// once with localhost replaced by 127.0.0.1. ServerUrl is switched to the new address only
    /// after the retry returns, so later calls use it directly. For any other host, or when the
    /// retry also throws, the exception reaches the caller.
    /// </summary>
    private async Task<HttpResponseMessage> PutWithFallbackAsync(string endpoint, HttpContent content)
    {
        try
        {
            return await _http.PutAsync(ServerUrl + endpoint, content);
        }
        catch (Exception) when (ServerUrl.Contains("localhost"))
        {
            var altUrl = ServerUrl.Replace("localhost", "127.0.0.1");
            var response = await _http.PutAsync(altUrl + endpoint, content);
            ServerUrl = altUrl;
            return response;
        }
    }

    /// <summary>
    /// Same localhost retry and ServerUrl switch as PutWithFallbackAsync, for DELETE requests
    /// without a body.
    /// </summary>
    private async Task<HttpResponseMessage> DeleteWithFallbackAsync(string endpoint)
    {
        try
        {
            return await _http.DeleteAsync(ServerUrl + endpoint);
        }
        catch (Exception) when (ServerUrl.Contains("localhost"))
        {
            var altUrl = ServerUrl.Replace("localhost", "127.0.0.1");
            var response = await _http.DeleteAsync(altUrl + endpoint);
            ServerUrl = altUrl;
            return response;
        }
    }

    /// <summary>
    /// Loads definitions, roster and banners one after another. Each step clears the shared hero
    /// error fields first, so after this method they only report the banner request; listeners of
    /// OnHeroApiError still see every failure.
    /// </summary>
    public async Task LoadHeroDefinitionsAndRosterAsync()
    {
        var (defs, version) = await GetHeroDefinitionsAsync();
        // GetHeroDefinitionsAsync already stores the definitions in HeroState on success; this
        // call stores them again and, on failure, stores the empty list and empty version it
        // returned.
        HeroState.Instance?.UpdateDefinitions(defs, version);

        var roster = await GetHeroRosterAsync();
        if (roster != null)
        {
            HeroState.Instance?.UpdateRoster(roster);
        }

        var banners = await GetSummonBannersAsync();
        HeroState.Instance?.UpdateBanners(banners);
    }

    /// <summary>
    /// Fetches hero definitions, skill definitions and a version hash from one response. Each part
    /// is optional: a missing "definitions" gives an empty list, a missing "versionHash" gives an
    /// empty version. Any failure returns an empty list and empty version after recording the
    /// error.
    /// </summary>
    public async Task<(List<HeroDefinition> defs, string version)> GetHeroDefinitionsAsync()
    {
        ClearHeroApiError();
        try
        {
            var response = await GetWithFallbackAsync("/api/heroes/definitions");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
            {
                RecordHeroApiError("/api/heroes/definitions", $"HTTP_{(int)response.StatusCode}", $"HTTP {(int)response.StatusCode}");
                return (new List<HeroDefinition>(), string.Empty);
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            
            List<HeroDefinition> defs = new List<HeroDefinition>();
            if (doc.RootElement.TryGetProperty("definitions", out var definitionsElement))
            {
                defs = System.Text.Json.JsonSerializer.Deserialize<List<HeroDefinition>>(definitionsElement.GetRawText(), _jsonOptions) ?? new List<HeroDefinition>();
            }
            
            List<SkillDefinition> skills = new List<SkillDefinition>();
            // Skills are pushed to HeroState only when the response contains them, so a reply
            // without "skills" leaves the stored skills unchanged.
            if (doc.RootElement.TryGetProperty("skills", out var skillsElement))
            {
                skills = System.Text.Json.JsonSerializer.Deserialize<List<SkillDefinition>>(skillsElement.GetRawText(), _jsonOptions) ?? new List<SkillDefinition>();
                HeroState.Instance?.UpdateSkills(skills);
            }

            string version = string.Empty;
            if (doc.RootElement.TryGetProperty("versionHash", out var versionElement))
            {
                version = versionElement.GetString() ?? string.Empty;
            }

            HeroState.Instance?.UpdateDefinitions(defs, version);
            return (defs, version);
        }
        catch (Exception ex)
        {
            // Every exception, including malformed JSON or a non-string "versionHash", is recorded
            // under the NETWORK_ERROR code.
            RecordHeroApiError("/api/heroes/definitions", "NETWORK_ERROR", ex.Message);
        }
        return (new List<HeroDefinition>(), string.Empty);
    }

    /// <summary>
    /// Returns the player's hero roster, or an empty roster object on any failure, so callers get a
    /// non-null result in every path shown.
    /// </summary>
    public async Task<HeroRosterDto> GetHeroRosterAsync()
    {
        ClearHeroApiError();
        try
        {
            var response = await GetWithFallbackAsync("/api/heroes");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
            {
                RecordHeroApiError("/api/heroes", $"HTTP_{(int)response.StatusCode}", $"HTTP {(int)response.StatusCode}");
                return new HeroRosterDto();
            }
            var json = await response.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<HeroRosterDto>(json, _jsonOptions) ?? new HeroRosterDto();
        }
        catch (Exception ex)
        {
            RecordHeroApiError("/api/heroes", "NETWORK_ERROR", ex.Message);
        }
        return new HeroRosterDto();
    }

    /// <summary>
    /// Returns the list of summon banners, or an empty list after recording the error on a failed
    /// status, a null body or an exception.
    /// </summary>
    public async Task<List<SummonBannerDto>> GetSummonBannersAsync()
    {
        ClearHeroApiError();
        try
        {
            var response = await GetWithFallbackAsync("/api/summon/banners");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
            {
                RecordHeroApiError("/api/summon/banners", $"HTTP_{(int)response.StatusCode}", $"HTTP {(int)response.StatusCode}");
                return new List<SummonBannerDto>();
            }

            var json = await response.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<List<SummonBannerDto>>(json, _jsonOptions) ?? new List<SummonBannerDto>();
        }
        catch (Exception ex)
        {
            RecordHeroApiError("/api/summon/banners", "NETWORK_ERROR", ex.Message);
        }
        return new List<SummonBannerDto>();
    }

    /// <summary>
    /// Requests summon odds, optionally for one banner whose id is URL-escaped into the query
    /// string. Errors are recorded under the base path without the query, so all odds failures
    /// share one endpoint name.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.SummonOddsInfo> GetSummonOddsAsync(string? bannerId = null)
    {
        ClearHeroApiError();
        try
        {
            var endpoint = "/api/summon/odds";
            if (!string.IsNullOrEmpty(bannerId)) endpoint += "?bannerId=" + System.Uri.EscapeDataString(bannerId);
            var response = await GetWithFallbackAsync(endpoint);
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
            {
                RecordHeroApiError("/api/summon/odds", $"HTTP_{(int)response.StatusCode}", $"HTTP {(int)response.StatusCode}");
                return new Kingdom.Shared.Heroes.SummonOddsInfo();
            }

            var json = await response.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Heroes.SummonOddsInfo>(json, _jsonOptions) ?? new Kingdom.Shared.Heroes.SummonOddsInfo();
        }
        catch (Exception ex)
        {
            RecordHeroApiError("/api/summon/odds", "NETWORK_ERROR", ex.Message);
        }
        return new Kingdom.Shared.Heroes.SummonOddsInfo();
    }

    /// <summary>
    /// Sends one gacha summon request and always returns a response, never throwing. The body is
    /// read before the status is checked so that a failed status can still report the server's own
    /// error code and message.
    /// </summary>
    public async Task<SummonResponse> PerformSummonAsync(string bannerId, int count = 1, bool useGemFallback = false, Guid? requestId = null)
    {
        ClearHeroApiError();
        try
        {
            var req = new SummonRequest
            {
                RequestId = ResolveRequestId(requestId),
                BannerId = bannerId,
                Type = SummonType.Gacha,
                Count = count,
                UseGemFallback = useGemFallback
            };
            var json = System.Text.Json.JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PostWithFallbackAsync("/api/summon", content);
            SyncClockFromResponse(response);
            var responseJson = await response.Content.ReadAsStringAsync();
            SummonResponse? result = null;
            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                // A body that is not valid JSON is ignored here and handled as an empty response
                // below.
                try
                {
                    result = System.Text.Json.JsonSerializer.Deserialize<SummonResponse>(responseJson, _jsonOptions);
                }
                catch
                {
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                // The error code prefers the server's value, then UNAUTHORIZED or FORBIDDEN, then
                // HTTP_ plus the status. Example: a 403 with an empty body gives code FORBIDDEN
                // and message "HTTP 403"; a 400 whose body has ErrorCode "NO_TICKETS" keeps that
                // code.
                var reason = response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "UNAUTHORIZED"
                    : response.StatusCode == System.Net.HttpStatusCode.Forbidden ? "FORBIDDEN"
                    : $"HTTP_{(int)response.StatusCode}";
                var code = !string.IsNullOrWhiteSpace(result?.ErrorCode) ? result!.ErrorCode! : reason;
                var failMessage = !string.IsNullOrWhiteSpace(result?.Message)
                    ? result!.Message
                    : $"HTTP {(int)response.StatusCode}";
                RecordHeroApiError("/api/summon", code, failMessage);
                return new SummonResponse { Success = false, ErrorCode = code, Message = failMessage };
            }

            // A success status with an empty or unreadable body becomes an INVALID_RESPONSE
            // failure.
            if (result == null)
            {
                result = new SummonResponse { Success = false, ErrorCode = "INVALID_RESPONSE", Message = "Empty server response." };
            }

            if (!result.Success)
            {
                // A reply marked unsuccessful without a code is given SUMMON_FAILED, and that code
                // is written back into the returned result.
                var reason = !string.IsNullOrWhiteSpace(result.ErrorCode) ? result.ErrorCode : "SUMMON_FAILED";
                result.ErrorCode = reason;
                RecordHeroApiError("/api/summon", reason, result.Message);
            }

            // Update state with the fallout
            if (result.UpdatedRoster != null)
            {
                // The updated roster is applied even when the reply reports failure, as long as
                // the server included one.
                HeroState.Instance?.UpdateRoster(result.UpdatedRoster);
            }

            return result;
        }
        catch (Exception ex)
        {
            RecordHeroApiError("/api/summon", "NETWORK_ERROR", ex.Message);
            return new SummonResponse { Success = false, ErrorCode = "NETWORK_ERROR", Message = ex.Message };
        }
    }

    /// <summary>
    /// Fetches summon history, optionally filtered by an escaped bannerType query value; errors are
    /// recorded under the base path, and any failure returns an empty list.
    /// </summary>
    public async Task<List<SummonHistoryEntry>> GetSummonHistoryAsync(string? bannerType = null)
    {
        ClearHeroApiError();
        try
        {
            var endpoint = "/api/summon/history";
            if (!string.IsNullOrEmpty(bannerType)) endpoint += "?bannerType=" + System.Uri.EscapeDataString(bannerType);
            var response = await GetWithFallbackAsync(endpoint);
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode)
            {
                RecordHeroApiError("/api/summon/history", $"HTTP_{(int)response.StatusCode}", $"HTTP {(int)response.StatusCode}");
                return new List<SummonHistoryEntry>();
            }

            var json = await response.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<List<SummonHistoryEntry>>(json, _jsonOptions) ?? new List<SummonHistoryEntry>();
        }
        catch (Exception ex)
        {
            RecordHeroApiError("/api/summon/history", "NETWORK_ERROR", ex.Message);
        }
        return new List<SummonHistoryEntry>();
    }

    /// <summary>
    /// Shared POST path for hero actions: serializes the request, posts it, and turns every outcome
    /// into a HeroActionResponse. Error codes follow the same order as summons: the server's code,
    /// then UNAUTHORIZED or FORBIDDEN, then HTTP_ plus the status, and ACTION_FAILED when a reply
    /// is unsuccessful without a code. Unlike PerformSummonAsync it does not touch HeroState.
    /// </summary>
    private async Task<Kingdom.Shared.Heroes.HeroActionResponse> PostHeroActionAsync<TRequest>(string endpoint, TRequest requestPayload)
    {
        ClearHeroApiError();
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(requestPayload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PostWithFallbackAsync(endpoint, content);
            SyncClockFromResponse(response);

            var responseJson = await response.Content.ReadAsStringAsync();
            HeroActionResponse? result = null;
            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                try
                {
                    result = System.Text.Json.JsonSerializer.Deserialize<HeroActionResponse>(responseJson, _jsonOptions);
                }
                catch
                {
                }
            }

            if (!response.IsSuccessStatusCode)
            {
                var reason = response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "UNAUTHORIZED"
                    : response.StatusCode == System.Net.HttpStatusCode.Forbidden ? "FORBIDDEN"
                    : $"HTTP_{(int)response.StatusCode}";
                var code = !string.IsNullOrWhiteSpace(result?.ErrorCode) ? result!.ErrorCode! : reason;
                var message = !string.IsNullOrWhiteSpace(result?.Message)
                    ? result!.Message!
                    : $"HTTP {(int)response.StatusCode}";
                RecordHeroApiError(endpoint, code, message);
                return new HeroActionResponse { Success = false, ErrorCode = code, Message = message };
            }

            if (result == null)
            {
                result = new HeroActionResponse { Success = false, ErrorCode = "INVALID_RESPONSE", Message = "Empty server response." };
            }

            if (!result.Success)
            {
                var errorCode = !string.IsNullOrWhiteSpace(result.ErrorCode) ? result.ErrorCode : "ACTION_FAILED";
                result.ErrorCode = errorCode;
                RecordHeroApiError(endpoint, errorCode, result.Message);
            }

            return result;
        }
        catch (Exception ex)
        {
            RecordHeroApiError(endpoint, "NETWORK_ERROR", ex.Message);
            return new HeroActionResponse { Success = false, ErrorCode = "NETWORK_ERROR", Message = ex.Message };
        }
    }

    /// <summary>
    /// The three tome counts default to zero and are sent as given; no range check is done on this
    /// side.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.HeroActionResponse> LevelUpHeroAsync(string heroId, int tomeMinor = 0, int tomeMajor = 0, int tomeGrand = 0, Guid? requestId = null)
    {
        var req = new LevelUpRequest
        {
            RequestId = ResolveRequestId(requestId),
            HeroId = heroId,
            TomeMinor = tomeMinor,
            TomeMajor = tomeMajor,
            TomeGrand = tomeGrand
        };

        return await PostHeroActionAsync("/api/heroes/level-up", req);
    }

    public async Task<Kingdom.Shared.Heroes.HeroActionResponse> AscendHeroAsync(string heroId, Guid? requestId = null)
    {
        var req = new AscendRequest
        {
            RequestId = ResolveRequestId(requestId),
            HeroId = heroId
        };

        return await PostHeroActionAsync("/api/heroes/ascend", req);
    }

    public async Task<Kingdom.Shared.Heroes.HeroActionResponse> UpgradeHeroSkillAsync(string heroId, string skillId, Guid? requestId = null)
    {
        var req = new SkillUpgradeRequest
        {
            RequestId = ResolveRequestId(requestId),
            HeroId = heroId,
            SkillId = skillId
        };

        return await PostHeroActionAsync("/api/heroes/skill-upgrade", req);
    }

    public async Task<Kingdom.Shared.Heroes.HeroActionResponse> UnlockHeroAsync(string heroDefId, Guid? requestId = null)
    {
        var req = new UnlockRequest
        {
            RequestId = ResolveRequestId(requestId),
            HeroDefId = heroDefId
        };

        return await PostHeroActionAsync("/api/heroes/unlock", req);
    }

    /// <summary>
    /// The shard count is sent unchanged to the distill endpoint.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.HeroActionResponse> DistillHeroAsync(string heroId, int shardCount, Guid? requestId = null)
    {
        var req = new DistillRequest
        {
            RequestId = ResolveRequestId(requestId),
            HeroId = heroId,
            ShardCount = shardCount
        };

        return await PostHeroActionAsync("/api/heroes/distill", req);
    }

    /// <summary>
    /// Reads the current wall defense setup. A failed status or exception returns a state with
    /// Success false and the status text or exception message; a null body returns a
    /// default-constructed state.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.WallDefenseState> GetWallDefenseAsync()
    {
        ClearHeroApiError();
        try
        {
            var response = await GetWithFallbackAsync("/api/defense/walls");
            SyncClockFromResponse(response);

            if (!response.IsSuccessStatusCode)
            {
                RecordHeroApiError("/api/defense/walls", $"HTTP_{(int)response.StatusCode}", $"HTTP {(int)response.StatusCode}");
                return new Kingdom.Shared.Heroes.WallDefenseState { Success = false, Message = $"HTTP {(int)response.StatusCode}" };
            }
            var json = await response.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Heroes.WallDefenseState>(json, _jsonOptions) ?? new Kingdom.Shared.Heroes.WallDefenseState();
        }
        catch (Exception ex)
        {
            RecordHeroApiError("/api/defense/walls", "NETWORK_ERROR", ex.Message);
            return new Kingdom.Shared.Heroes.WallDefenseState { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Replaces the hero posts for one wall layer with a PUT to the layer's numeric value, so a
    /// layer whose value is 2 goes to /api/defense/walls/2. Only that layer is put in the request's
    /// HeroPosts, and a null list is sent as an empty list.
    /// </summary>
    public async Task<GenericResponse> SetWallPostsAsync(Kingdom.Shared.Heroes.WallLayer layer, List<string> heroIdsForLayer, Guid? requestId = null)
    {
        ClearHeroApiError();
        try
        {
            var req = new SetWallPostsRequest
            {
                RequestId = ResolveRequestId(requestId),
                HeroPosts = { [layer] = heroIdsForLayer ?? new List<string>() }
            };

            var json = System.Text.Json.JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await PutWithFallbackAsync($"/api/defense/walls/{(int)layer}", content);
            SyncClockFromResponse(response);

            var responseJson = await response.Content.ReadAsStringAsync();
            // An empty or invalid body throws during deserialization and is reported through the
            // catch as NETWORK_ERROR, even when the status was a success.
            var result = System.Text.Json.JsonSerializer.Deserialize<GenericResponse>(responseJson, _jsonOptions) ?? new GenericResponse { Success = false };
            if (!response.IsSuccessStatusCode || !result.Success)
            {
                // The recorded code is always the HTTP status, so a 200 reply with Success false
                // is recorded as HTTP_200 with the server's message.
                RecordHeroApiError($"/api/defense/walls/{(int)layer}", $"HTTP_{(int)response.StatusCode}", result.Message);
            }

            return result;
        }
        catch (Exception ex)
        {
            RecordHeroApiError($"/api/defense/walls/{(int)layer}", "NETWORK_ERROR", ex.Message);
            return new GenericResponse { Success = false, Message = ex.Message };
        }
    }
}
