/*
 * Sends the player's battle-report actions to the server and keeps the local report cache in step:
 * marking reports read, favoriting, deleting, clearing and sharing to chat. Each action sends a
 * JSON body with a request id through PostWithFallbackAsync and syncs the clock from the response.
 * When the call succeeds, it updates entries in the shared _reportDetailCache and refreshes the
 * report counters with UpdateReportCountsFromJson. _locallyReadReportIds records reports marked
 * read on this client, so ParseReportSummaryElement can force them to read when their summaries
 * are parsed later. Exceptions are caught, logged with GD.PrintErr and returned as failure results
 * instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared.Camps;
using Kingdom.Client.World;

public partial class NetworkClient
{
    /// <summary>
    /// Updates local state before the request is sent, and nothing here rolls it back. If the call
    /// fails or throws, the report still appears read on this client.
    /// </summary>
    public async Task<bool> MarkBattleReportReadAsync(int reportId, Guid? requestId = null)
    {
        // Ids of zero or below return false at once, with no request and no change to local state.
        if (reportId <= 0) return false;

        // The id stays in this set after later deletes or clears, so any summary parsed again with
        // this id is shown as read.
        _locallyReadReportIds.Add(reportId);
        if (_reportDetailCache.TryGetValue(reportId, out var cachedDetail))
            cachedDetail.IsRead = true;

        try
        {
            // A Guid.Empty request id is handled like null and replaced with a fresh Guid. A
            // caller that wants several calls to carry the same id must pass a non-empty Guid.
            var req = new { RequestId = requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid() };
            var json = JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/reports/battles/{reportId}/read", content);
            SyncClockFromResponse(res);
            if (res.IsSuccessStatusCode)
            {
                var responseJson = await res.Content.ReadAsStringAsync();
                // An empty success body still counts as success but leaves the counters unchanged.
                if (!string.IsNullOrWhiteSpace(responseJson))
                {
                    using var doc = JsonDocument.Parse(responseJson);
                    UpdateReportCountsFromJson(doc.RootElement);
                }
            }
            return res.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[NetworkClient] MarkBattleReportReadAsync error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Unlike the single-report mark, this changes local state only after the server returns a
    /// success status.
    /// </summary>
    public async Task<(bool success, int updatedCount)> MarkAllBattleReportsReadAsync(bool favoritesOnly = false, Guid? requestId = null)
    {
        try
        {
            var req = new Kingdom.Shared.MarkAllBattleReportsReadRequest
            {
                RequestId = requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid(),
                FavoritesOnly = favoritesOnly
            };
            var json = JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/reports/battles/read-all", content);
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return (false, 0);

            // Only reports already in the detail cache are marked and added to the locally-read
            // set. Uncached reports get their read state from whatever the server returns next.
            // With favoritesOnly set, non-favorite cached entries are left unread.
            foreach (var kv in _reportDetailCache)
            {
                if (!favoritesOnly || kv.Value.IsFavorite)
                {
                    kv.Value.IsRead = true;
                    _locallyReadReportIds.Add(kv.Key);
                }
            }

            var responseJson = await res.Content.ReadAsStringAsync();
            var updatedCount = 0;
            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                using var doc = JsonDocument.Parse(responseJson);
                UpdateReportCountsFromJson(doc.RootElement);
                // updatedCount stays 0 when the body is empty or lacks the field. A (true, 0)
                // result can therefore mean success with an unreported count.
                updatedCount = GetJsonInt(doc.RootElement, 0, "updatedCount");
            }
            return (true, updatedCount);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[NetworkClient] MarkAllBattleReportsReadAsync error: {ex.Message}");
            return (false, 0);
        }
    }

    /// <summary>
    /// A null explicitFavorite is sent as-is in IsFavorite. On HTTP failure or an exception, the
    /// returned favorite state is explicitFavorite, or false when it is null.
    /// </summary>
    public async Task<(bool success, bool isFavorite)> ToggleBattleReportFavoriteAsync(int reportId, bool? explicitFavorite = null, Guid? requestId = null)
    {
        if (reportId <= 0) return (false, false);

        try
        {
            var req = new Kingdom.Shared.ToggleFavoriteReportRequest
            {
                RequestId = requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid(),
                IsFavorite = explicitFavorite
            };
            var json = JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/reports/battles/{reportId}/favorite", content);
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return (false, explicitFavorite ?? false);

            var responseJson = await res.Content.ReadAsStringAsync();
            // Fallbacks used when the body omits fields. Example: explicitFavorite null with an
            // empty body gives (true, true). A body of {"success":false,"isFavorite":false} gives
            // (false, false) and leaves the cache untouched.
            var isFav = explicitFavorite ?? true;
            var success = true;
            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                using var doc = JsonDocument.Parse(responseJson);
                success = GetJsonBool(doc.RootElement, true, "success");
                isFav = GetJsonBool(doc.RootElement, isFav, "isFavorite");
                UpdateReportCountsFromJson(doc.RootElement);
            }

            // The cached favorite flag changes only when both the HTTP status and the body's
            // success field allow it.
            if (success && _reportDetailCache.TryGetValue(reportId, out var cachedDetail))
                cachedDetail.IsFavorite = isFav;

            return (success, isFav);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[NetworkClient] ToggleBattleReportFavoriteAsync error: {ex.Message}");
            return (false, explicitFavorite ?? false);
        }
    }

    public async Task<bool> DeleteBattleReportAsync(int reportId, Guid? requestId = null)
    {
        if (reportId <= 0) return false;

        try
        {
            var req = new Kingdom.Shared.DeleteBattleReportRequest { RequestId = requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid() };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/reports/battles/{reportId}/delete", content);
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return false;

            // Removal happens only after a success status, so a failed delete keeps the cached
            // detail.
            _reportDetailCache.Remove(reportId);
            var responseJson = await res.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                using var doc = JsonDocument.Parse(responseJson);
                UpdateReportCountsFromJson(doc.RootElement);
            }
            return true;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[NetworkClient] DeleteBattleReportAsync error: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Returns how many reports the server says it deleted. Locally, it drops every cached detail
    /// that is not marked favorite.
    /// </summary>
    public async Task<(bool success, int deletedCount)> ClearAllNonFavoriteBattleReportsAsync(Guid? requestId = null)
    {
        try
        {
            var req = new Kingdom.Shared.ClearAllBattleReportsRequest { RequestId = requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid() };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/reports/battles/clear-all", content);
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode) return (false, 0);

            // Keys are collected into a list before any removal, so the dictionary is not changed
            // while the LINQ query is still enumerating it.
            foreach (var id in _reportDetailCache.Where(kv => !kv.Value.IsFavorite).Select(kv => kv.Key).ToList())
                _reportDetailCache.Remove(id);

            var responseJson = await res.Content.ReadAsStringAsync();
            var deletedCount = 0;
            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                using var doc = JsonDocument.Parse(responseJson);
                UpdateReportCountsFromJson(doc.RootElement);
                // deletedCount defaults to 0 when the body is empty or has no such field.
                deletedCount = GetJsonInt(doc.RootElement, 0, "deletedCount");
            }
            return (true, deletedCount);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[NetworkClient] ClearAllNonFavoriteBattleReportsAsync error: {ex.Message}");
            return (false, 0);
        }
    }

    /// <summary>
    /// Any channel other than a case-insensitive "Alliance" is sent as "World". For example,
    /// "alliance" becomes "Alliance", while "Guild" or null becomes "World".
    /// </summary>
    public async Task<(bool success, string message, string? shareToken)> ShareBattleReportToChatAsync(int reportId, string channel = "World", Guid? requestId = null)
    {
        if (reportId <= 0) return (false, "Invalid report ID.", null);

        try
        {
            var req = new Kingdom.Shared.ShareBattleReportRequest
            {
                RequestId = requestId.HasValue && requestId.Value != Guid.Empty ? requestId.Value : Guid.NewGuid(),
                Channel = string.Equals(channel, "Alliance", StringComparison.OrdinalIgnoreCase) ? "Alliance" : "World"
            };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/reports/battles/{reportId}/share", content);
            SyncClockFromResponse(res);

            // The body is read whatever the status, because a failure response may carry a message
            // the caller can show.
            var payload = await res.Content.ReadAsStringAsync();
            bool success = res.IsSuccessStatusCode;
            // These defaults apply when the body is empty or cannot be parsed. Valid JSON can
            // replace the message and supply a token, and it can only lower success, never raise
            // it.
            string message = success ? $"Shared to {req.Channel} chat!" : "Unable to share battle report right now.";
            string? shareToken = null;

            if (!string.IsNullOrWhiteSpace(payload))
            {
                try
                {
                    using var doc = JsonDocument.Parse(payload);
                    var root = doc.RootElement;
                    // Success needs both an HTTP success status and a body success field that is
                    // not false. A missing field counts as true.
                    success = res.IsSuccessStatusCode && GetJsonBool(root, true, "success");
                    var parsedMessage = GetJsonString(root, "message");
                    if (!string.IsNullOrWhiteSpace(parsedMessage)) message = parsedMessage;
                    // Both camelCase and snake_case token keys are accepted.
                    shareToken = GetJsonString(root, "shareToken", "share_token");
                }
                catch { }
            }
            else
            {
                // Handle empty payload status code UX overrides
                if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    // Replaces only the message. Success stays false because 429 is not a success
                    // status.
                    message = "You can only share 1 report every 10 seconds. Please wait a moment.";
                }
            }

            // The token is cached only for a successful share that returned a non-empty token and
            // a report already in the cache.
            if (success && !string.IsNullOrEmpty(shareToken) && _reportDetailCache.TryGetValue(reportId, out var cachedDetail))
                cachedDetail.ShareToken = shareToken;

            return (success, message, shareToken);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[NetworkClient] ShareBattleReportToChatAsync error: {ex.Message}");
            // The exception text is both logged and returned as the message for the caller to
            // show.
            return (false, $"Share error: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Builds a summary from a JSON element, accepting camelCase and snake_case key aliases. An id
    /// that is not an int leaves Id at its default. A reportId that is not a GUID string leaves
    /// ReportGuid at its default.
    /// </summary>
    private ClientBattleReportSummary ParseReportSummaryElement(JsonElement el)
    {
        var report = new ClientBattleReportSummary();

        if (TryGetPropertyIgnoreCase(el, "id", out var idEl) && idEl.TryGetInt32(out var idVal))
            report.Id = idVal;

        if (TryGetPropertyIgnoreCase(el, "reportId", out var reportIdEl) &&
            reportIdEl.ValueKind == JsonValueKind.String && Guid.TryParse(reportIdEl.GetString(), out var guidVal))
        {
            report.ReportGuid = guidVal;
        }

        var displayName = GetJsonString(el, "displayName", "target_name", "targetName");
        var campTypeId = GetJsonString(el, "camp_type_id", "campTypeId");
        var campLevel = GetJsonInt(el, 1, "level", "campLevel");

        // The camp definition is looked up only when a type id is present. It supplies a fallback
        // name, not the other fields.
        var camp = !string.IsNullOrEmpty(campTypeId) ? CampDefinitionLoader.GetCamp(campTypeId) : null;
        if (camp != null && string.IsNullOrWhiteSpace(displayName))
            displayName = camp.DisplayName;

        report.CampTypeId = campTypeId;
        // Name priority is the name sent by the server, then the camp definition's DisplayName,
        // then "PvE Camp". Example: a known camp_type_id with no displayName uses the camp's name,
        // and an unknown type with no name gives "PvE Camp".
        report.CampDisplayName = string.IsNullOrWhiteSpace(displayName) ? (camp?.DisplayName ?? "PvE Camp") : displayName;
        // A missing level defaults to 1, and 0 or negative values are raised to 1.
        report.Level = Math.Max(1, campLevel);

        var outcome = ParseBattleOutcomeElement(el, out var explicitWinBool);
        report.Outcome = outcome;

        // Victory mirrors the parsed outcome. For Unknown, Victory is not assigned here and keeps
        // the summary type's initial value.
        if (outcome == BattleOutcome.Victory)
        {
            report.Victory = true;
        }
        else if (outcome == BattleOutcome.Defeat)
        {
            report.Victory = false;
        }
        else if (explicitWinBool.HasValue)
        {
            report.Victory = explicitWinBool.Value;
            report.Outcome = explicitWinBool.Value ? BattleOutcome.Victory : BattleOutcome.Defeat;
        }

        report.FirstClear = GetJsonBool(el, false, "first_clear", "firstClear");
        report.IsRead = GetJsonBool(el, false, "is_read", "isRead");
        report.IsFavorite = GetJsonBool(el, false, "is_favorite", "isFavorite");
        report.ShareToken = GetJsonString(el, "share_token", "shareToken");
        // RewardsCredited defaults to true when absent, unlike the other flags, which default to
        // false.
        report.RewardsCredited = GetJsonBool(el, true, "rewards_credited", "rewardsCredited");

        report.PlayerTroopsLost = GetJsonInt(el, 0, "playerTroopsLost", "player_lost", "playerLost");
        report.EnemyTroopsDefeated = GetJsonInt(el, 0, "enemyTroopsDefeated", "enemy_lost", "enemyLost");
        report.ExpGained = GetJsonInt(el, 0, "expGained", "exp_gained");

        report.CreatedUtc = GetJsonDateTime(el, "createdAt", "created_utc", "created_at");

        // Overrides the server's IsRead for reports marked read on this client, so a summary that
        // still says unread is shown as read. Only positive ids are checked.
        if (report.Id > 0 && _locallyReadReportIds.Contains(report.Id))
            report.IsRead = true;

        return report;
    }

    /// <summary>
    /// Checks fields in precedence order: "victory" as a boolean, then "won" as a boolean or
    /// integer (nonzero means a win), then "outcome" as a string or integer. A field of an
    /// unexpected type falls through to the next check. Example: {"victory":"yes","won":0} yields
    /// Defeat, because the string victory is skipped.
    /// </summary>
    private static BattleOutcome ParseBattleOutcomeElement(JsonElement el, out bool? explicitWinBool)
    {
        // explicitWinBool is set on every Victory or Defeat return and stays null only when
        // Unknown is returned.
        explicitWinBool = null;

        if (TryGetPropertyIgnoreCase(el, "victory", out var victoryEl))
        {
            if (victoryEl.ValueKind == JsonValueKind.True || victoryEl.ValueKind == JsonValueKind.False)
            {
                var winBool = victoryEl.GetBoolean();
                explicitWinBool = winBool;
                return winBool ? BattleOutcome.Victory : BattleOutcome.Defeat;
            }
        }

        if (TryGetPropertyIgnoreCase(el, "won", out var wonEl))
        {
            if (wonEl.ValueKind == JsonValueKind.True || wonEl.ValueKind == JsonValueKind.False)
            {
                var winBool = wonEl.GetBoolean();
                explicitWinBool = winBool;
                return winBool ? BattleOutcome.Victory : BattleOutcome.Defeat;
            }
            if (wonEl.ValueKind == JsonValueKind.Number && wonEl.TryGetInt32(out var winNum))
            {
                var winBool = winNum != 0;
                explicitWinBool = winBool;
                return winBool ? BattleOutcome.Victory : BattleOutcome.Defeat;
            }
        }

        if (TryGetPropertyIgnoreCase(el, "outcome", out var outcomeEl))
        {
            if (outcomeEl.ValueKind == JsonValueKind.String)
            {
                var outcomeStr = outcomeEl.GetString() ?? string.Empty;
                // This is a case-insensitive substring test, and "vict" is checked first.
                // "Victory" and "victorious" match here, "Defeated" matches the next check, and
                // "draw" matches neither and falls through to Unknown.
                if (outcomeStr.IndexOf("vict", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    explicitWinBool = true;
                    return BattleOutcome.Victory;
                }
                if (outcomeStr.IndexOf("def", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    explicitWinBool = false;
                    return BattleOutcome.Defeat;
                }
            }
            else if (outcomeEl.ValueKind == JsonValueKind.Number && outcomeEl.TryGetInt32(out var outcomeInt))
            {
                // Numbers are compared with the client enum's underlying values, so this branch
                // works only if the server uses the same numbering.
                if (outcomeInt == (int)BattleOutcome.Victory)
                {
                    explicitWinBool = true;
                    return BattleOutcome.Victory;
                }
                if (outcomeInt == (int)BattleOutcome.Defeat)
                {
                    explicitWinBool = false;
                    return BattleOutcome.Defeat;
                }
            }
        }

        return BattleOutcome.Unknown;
    }
}
