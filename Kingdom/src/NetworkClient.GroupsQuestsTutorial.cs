/*
 * Wraps the server's march preset, hero group, quest and tutorial HTTP endpoints as async calls
 * that catch every exception internally. Reads return an empty DTO or null on failure, while
 * actions return a failure response carrying the exception message or an HTTP status. Every
 * request goes through the shared Get/Post/Put/DeleteWithFallbackAsync helpers and deserializes
 * replies with the shared _jsonOptions. All calls except the two group/preset reads pass the
 * response to SyncClockFromResponse before reading the body. Group mutations hit the march preset
 * routes, so groups and presets share the MarchPresetsDto shape. Tutorial calls all decide their
 * result through ParseTutorialResponseAsync.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared;

public partial class NetworkClient : Node
{
    /// <summary>
    /// Returns an empty MarchPresetsDto instead of null on a non-success status, on a body that
    /// deserializes to null (the JSON literal null), or on any exception, so callers can read the
    /// result without null checks; unlike the later calls it does not sync the clock.
    /// </summary>
    public async Task<MarchPresetsDto> GetMarchPresetsAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/marches/presets");
            if (!res.IsSuccessStatusCode)
            {
                return new MarchPresetsDto();
            }

            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MarchPresetsDto>(json, _jsonOptions) ?? new MarchPresetsDto();
        }
        catch
        {
            return new MarchPresetsDto();
        }
    }

    /// <summary>
    /// Prefers the heroes group route and falls back to the full march preset read when that route
    /// answers non-success or throws; since the fallback always yields a DTO, this method resolves
    /// to a non-null DTO on every path.
    /// </summary>
    public async Task<MarchPresetsDto> GetStarwardenGroupsAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/heroes/groups");
            if (!res.IsSuccessStatusCode)
            {
                return await GetMarchPresetsAsync();
            }

            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<MarchPresetsDto>(json, _jsonOptions) ?? new MarchPresetsDto();
        }
        catch
        {
            return await GetMarchPresetsAsync();
        }
    }

    /// <summary>
    /// Creating a group posts to the same march preset route that GetMarchPresetsAsync reads; a
    /// null name or hero list is replaced by an empty value so the request body always carries both
    /// fields.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.StarwardenGroupActionResponse> CreateStarwardenGroupAsync(string name, List<string>? heroIds = null, Guid? requestId = null)
    {
        try
        {
            var payload = new Kingdom.Shared.Heroes.CreateStarwardenGroupRequest
            {
                RequestId = ResolveRequestId(requestId),
                Name = name ?? string.Empty,
                HeroIds = heroIds ?? new List<string>()
            };

            // Serialized with the default serializer options rather than _jsonOptions.
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/marches/presets", content);
            // The clock is synced before the body is read, whatever the status.
            SyncClockFromResponse(res);

            // The body is parsed regardless of status, so a server error reply in the action
            // response shape reaches the caller with its own message; a non-JSON body throws and
            // surfaces through the catch as the exception message, and only a body parsing to null
            // gets the fixed text below.
            var body = await res.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<Kingdom.Shared.Heroes.StarwardenGroupActionResponse>(body, _jsonOptions);
            return parsed ?? new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = "Failed to create group."
            };
        }
        catch (Exception ex)
        {
            return new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Name-only update on the preset's name sub-route, with groupId placed directly in the path
    /// and a null name sent as an empty string.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.StarwardenGroupActionResponse> RenameStarwardenGroupAsync(int groupId, string name, Guid? requestId = null)
    {
        try
        {
            var payload = new Kingdom.Shared.Heroes.RenameStarwardenGroupRequest
            {
                RequestId = ResolveRequestId(requestId),
                Name = name ?? string.Empty
            };

            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await PutWithFallbackAsync($"/api/marches/presets/{groupId}/name", content);
            SyncClockFromResponse(res);

            var body = await res.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<Kingdom.Shared.Heroes.StarwardenGroupActionResponse>(body, _jsonOptions);
            return parsed ?? new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = "Failed to rename group."
            };
        }
        catch (Exception ex)
        {
            return new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Replaces the group's hero list; a null list becomes empty, but a null name is kept null
    /// rather than turned into an empty string as RenameStarwardenGroupAsync does.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.StarwardenGroupActionResponse> UpdateStarwardenGroupSlotsAsync(int groupId, List<string> heroIds, string? name = null, Guid? requestId = null)
    {
        try
        {
            var payload = new Kingdom.Shared.Heroes.SetMarchHeroesRequest
            {
                RequestId = ResolveRequestId(requestId),
                HeroIds = heroIds ?? new List<string>(),
                Name = name
            };

            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await PutWithFallbackAsync($"/api/marches/presets/{groupId}/heroes", content);
            SyncClockFromResponse(res);

            var body = await res.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<Kingdom.Shared.Heroes.StarwardenGroupActionResponse>(body, _jsonOptions);
            return parsed ?? new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = "Failed to save group slots."
            };
        }
        catch (Exception ex)
        {
            return new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Index-based alias for the slot update with no name: index is used directly as the group id
    /// in the route, and the action response is handed back through the GenericResponse type.
    /// </summary>
    public async Task<Kingdom.Shared.GenericResponse> SetMarchPresetHeroesAsync(int index, List<string> heroIds, Guid? requestId = null)
    {
        return await UpdateStarwardenGroupSlotsAsync(index, heroIds, null, requestId);
    }

    /// <summary>
    /// Same parse-then-fallback pattern as the other group actions, with no request body.
    /// </summary>
    public async Task<Kingdom.Shared.Heroes.StarwardenGroupActionResponse> DeleteStarwardenGroupAsync(int groupId)
    {
        try
        {
            var res = await DeleteWithFallbackAsync($"/api/marches/presets/{groupId}");
            SyncClockFromResponse(res);

            var body = await res.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<Kingdom.Shared.Heroes.StarwardenGroupActionResponse>(body, _jsonOptions);
            return parsed ?? new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = "Failed to delete group."
            };
        }
        catch (Exception ex)
        {
            return new Kingdom.Shared.Heroes.StarwardenGroupActionResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Sends the target level both in a JSON body and as the castleLevel query parameter, tries the
    /// dev alliance route first and retries once on the admin route only when the first answers
    /// non-success; clock sync and parsing then use whichever response came last.
    /// </summary>
    public async Task<Kingdom.Shared.GenericResponse> AdminSetCapitalCastleLevelAsync(int targetLevel)
    {
        try
        {
            var body = JsonSerializer.Serialize(new { CastleLevel = targetLevel });
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync($"/api/dev/alliance/capital/set-castle-level?castleLevel={targetLevel}", content);
            if (!res.IsSuccessStatusCode)
            {
                res = await PostWithFallbackAsync($"/api/admin/capital/set-level?castleLevel={targetLevel}", content);
            }

            SyncClockFromResponse(res);
            var resp = JsonSerializer.Deserialize<Kingdom.Shared.GenericResponse>(await res.Content.ReadAsStringAsync(), _jsonOptions);
            // When the body deserializes to null the outcome is built from the status, e.g. a 404
            // from the second route gives Success false with message "HTTP 404", and a 200 gives
            // Success true with "Success".
            if (resp == null)
            {
                resp = new Kingdom.Shared.GenericResponse();
                resp.Success = res.IsSuccessStatusCode;
                resp.Message = res.IsSuccessStatusCode ? "Success" : $"HTTP {(int)res.StatusCode}";
            }

            return resp;
        }
        catch (Exception ex)
        {
            return new Kingdom.Shared.GenericResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// The clock is synced even on a failing status; a non-success code or any exception yields
    /// null, so callers must null-check the result.
    /// </summary>
    public async Task<Kingdom.Shared.Quests.PlayerQuestsOverviewDto?> GetPlayerQuestsAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/quests");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Kingdom.Shared.Quests.PlayerQuestsOverviewDto>(body, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same contract as GetPlayerQuestsAsync, for the hunter board route.
    /// </summary>
    public async Task<Kingdom.Shared.Quests.HunterLeaderboardDto?> GetHunterLeaderboardAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/quests/hunter-board");
            SyncClockFromResponse(res);
            if (!res.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Kingdom.Shared.Quests.HunterLeaderboardDto>(body, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public async Task<Kingdom.Shared.Quests.ClaimPlayerQuestResponse> ClaimPlayerQuestAsync(string questId, Guid? requestId = null)
    {
        try
        {
            // The quest id and the request id from ResolveRequestId are passed to the request
            // constructor positionally.
            var body = new Kingdom.Shared.Quests.ClaimPlayerQuestRequest(questId, ResolveRequestId(requestId));
            var json = JsonSerializer.Serialize(body);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/quests/claim", content);
            SyncClockFromResponse(res);

            var text = await res.Content.ReadAsStringAsync();
            var parsed = JsonSerializer.Deserialize<Kingdom.Shared.Quests.ClaimPlayerQuestResponse>(text, _jsonOptions);
            // Fallback when the body deserializes to null: success mirrors the HTTP status, the
            // code is empty, and the message is "Done." or, for example, "HTTP 409".
            return parsed ?? new Kingdom.Shared.Quests.ClaimPlayerQuestResponse(
                res.IsSuccessStatusCode,
                "",
                res.IsSuccessStatusCode ? "Done." : $"HTTP {(int)res.StatusCode}",
                null,
                null);
        }
        catch (Exception ex)
        {
            // Exceptions are tagged with the NETWORK_ERROR code, the same code the tutorial calls
            // use.
            return new Kingdom.Shared.Quests.ClaimPlayerQuestResponse(false, "NETWORK_ERROR", ex.Message, null, null);
        }
    }

    /// <summary>
    /// Exceptions are logged with the route and turned into a NETWORK_ERROR status with -1 in the
    /// fourth position; HTTP and parse outcomes are left to ParseTutorialResponseAsync.
    /// </summary>
    public async Task<Kingdom.Shared.Tutorial.TutorialStatusResponse> GetTutorialAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/tutorial");
            SyncClockFromResponse(res);
            return await ParseTutorialResponseAsync(res, "/api/tutorial");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] GET /api/tutorial failed: " + ex.Message);
            return new Kingdom.Shared.Tutorial.TutorialStatusResponse(false, "NETWORK_ERROR", ex.Message, -1, null);
        }
    }

    public async Task<Kingdom.Shared.Tutorial.TutorialStatusResponse> StartTutorialAsync()
    {
        try
        {
            // An empty JSON object is posted as the body; the using declaration disposes the
            // content when the method returns.
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/tutorial/start", content);
            SyncClockFromResponse(res);
            return await ParseTutorialResponseAsync(res, "/api/tutorial/start");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] POST /api/tutorial/start failed: " + ex.Message);
            return new Kingdom.Shared.Tutorial.TutorialStatusResponse(false, "NETWORK_ERROR", ex.Message, -1, null);
        }
    }

    /// <summary>
    /// Same shape as StartTutorialAsync, differing only in route and log text.
    /// </summary>
    public async Task<Kingdom.Shared.Tutorial.TutorialStatusResponse> SkipTutorialAsync()
    {
        try
        {
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/tutorial/skip", content);
            SyncClockFromResponse(res);
            return await ParseTutorialResponseAsync(res, "/api/tutorial/skip");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] POST /api/tutorial/skip failed: " + ex.Message);
            return new Kingdom.Shared.Tutorial.TutorialStatusResponse(false, "NETWORK_ERROR", ex.Message, -1, null);
        }
    }

    public async Task<Kingdom.Shared.Tutorial.TutorialStatusResponse> AdvanceTutorialAsync(string fromStepId)
    {
        try
        {
            // Sends the step id being left, with null turned into an empty string; this is the
            // only request body in this class serialized with _jsonOptions.
            var body = JsonSerializer.Serialize(new Kingdom.Shared.Tutorial.TutorialAdvanceRequest(fromStepId ?? string.Empty), _jsonOptions);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/tutorial/advance", content);
            SyncClockFromResponse(res);
            return await ParseTutorialResponseAsync(res, "/api/tutorial/advance");
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] POST /api/tutorial/advance failed: " + ex.Message);
            return new Kingdom.Shared.Tutorial.TutorialStatusResponse(false, "NETWORK_ERROR", ex.Message, -1, null);
        }
    }

    /// <summary>
    /// Decides the tutorial result in a fixed order: a body that parses to a non-null response wins
    /// even on an error status, so server codes and messages reach the caller; otherwise a
    /// non-success status becomes code HTTP_&lt;status&gt;, and a success with an empty, null or
    /// unparsable body becomes PARSE_ERROR.
    /// </summary>
    private async Task<Kingdom.Shared.Tutorial.TutorialStatusResponse> ParseTutorialResponseAsync(HttpResponseMessage res, string endpoint)
    {
        var text = await res.Content.ReadAsStringAsync();
        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<Kingdom.Shared.Tutorial.TutorialStatusResponse>(text, _jsonOptions);
                if (parsed != null)
                {
                    return parsed;
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[NetworkClient] Failed to parse {endpoint} response: {ex.Message}");
            }
        }

        // Example: a 503 with an empty body returns code HTTP_503 and message "HTTP 503".
        if (!res.IsSuccessStatusCode)
        {
            return new Kingdom.Shared.Tutorial.TutorialStatusResponse(
                false,
                $"HTTP_{(int)res.StatusCode}",
                $"HTTP {(int)res.StatusCode}",
                -1,
                null);
        }

        // Reached only on a success status, e.g. a 200 whose body is blank, the literal null or
        // malformed JSON.
        return new Kingdom.Shared.Tutorial.TutorialStatusResponse(
            false,
            "PARSE_ERROR",
            "Empty or invalid server response.",
            -1,
            null);
    }
}
