public partial class NetworkClient : Godot.Node
{
    /// <summary>
    /// Asks the server to heal count troops of the given type and tier. It resolves to a response
    /// object instead of throwing, in one of three ways: the parsed server body, a fallback built
    /// from the status code, or a NETWORK_ERROR result built from a caught exception. Every POST
    /// method in this class follows this same three-way shape, so a change to how results are built
    /// usually has to be repeated in each of them.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.HealCrownLeviesResponse> HealCrownLeviesAsync(Kingdom.Shared.TroopType troopType, int tier, int count, System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            // The request record is serialized with default options, while responses are read with
            // _jsonOptions, so outgoing property names keep the record's declared casing. The
            // optional requestId goes through ResolveRequestId before it is placed in the body.
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.HealCrownLeviesRequest(
                ResolveRequestId(requestId), troopType, tier, count));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            // A non-success status does not throw here. The server's error body is still read and
            // parsed below, so its own success flag and message reach the caller.
            var res = await PostWithFallbackAsync("/api/alliance/capital/garrison/heal", content);
            // In the POST methods the clock is synced before the status is checked, so a rejected
            // request still updates it. The GET methods further down sync only after a success
            // status.
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // Deserialize returns null only when the body is the JSON literal null. An empty or
            // malformed body throws JsonException, which the catch handles, not the fallback on
            // the next line.
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.HealCrownLeviesResponse>(json, _jsonOptions);
            // Fallback built from the status alone. A 200 with a null body gives success true and
            // "Healed!", while a 503 gives success false and "HTTP 503". The second argument is
            // empty here but NETWORK_ERROR in the catch, which lets callers tell a null-body reply
            // from a thrown failure.
            return data ?? new Kingdom.Shared.Capital.HealCrownLeviesResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Healed!" : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            // Any exception from sending, reading or parsing ends here, so callers never see this
            // method throw. The exception message becomes the response's message text.
            return new Kingdom.Shared.Capital.HealCrownLeviesResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Saves the capital garrison settings. The client checks neither minGarrisonValue nor
    /// minGarrisonIsPercent, so any int is sent with the flag exactly as given, and range rules are
    /// left to the server's reply.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.UpdateGarrisonSettingsResponse> UpdateGarrisonSettingsAsync(
        bool autoReinforceEnabled,
        int minGarrisonValue,
        bool minGarrisonIsPercent,
        System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            // The three settings go into the body in the same order as the parameters, after the
            // resolved request id.
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.UpdateGarrisonSettingsRequest(
                ResolveRequestId(requestId), autoReinforceEnabled, minGarrisonValue, minGarrisonIsPercent));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/alliance/capital/garrison-settings", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.UpdateGarrisonSettingsResponse>(json, _jsonOptions);
            // On success with a null body this reports "Saved!". The last field is null in both
            // this fallback and the catch, so callers reading it must handle null.
            return data ?? new Kingdom.Shared.Capital.UpdateGarrisonSettingsResponse(
                res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Saved!" : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.UpdateGarrisonSettingsResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Takes the same three inputs as UpdateGarrisonSettingsAsync but posts them to the preview
    /// route. Unlike every other POST here, it puts no request id in the body.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.PreviewGarrisonSettingsResponse> PreviewGarrisonSettingsAsync(
        bool autoReinforceEnabled,
        int minGarrisonValue,
        bool minGarrisonIsPercent)
    {
        try
        {
            // The preview request record holds only the three settings, so ResolveRequestId is not
            // called on this path.
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.PreviewGarrisonSettingsRequest(
                autoReinforceEnabled, minGarrisonValue, minGarrisonIsPercent));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/alliance/capital/garrison-settings/preview", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.PreviewGarrisonSettingsResponse>(json, _jsonOptions);
            // A success status with a null body yields the message "Preview" and a null last
            // field. Callers should therefore expect preview data to be absent even when success
            // is true.
            return data ?? new Kingdom.Shared.Capital.PreviewGarrisonSettingsResponse(
                res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Preview" : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.PreviewGarrisonSettingsResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Sends the current player's auto-reinforce opt-out flag. The request carries a resolved
    /// request id like the other state-changing calls.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.UpdatePlayerAutoReinforceOptOutResponse> UpdatePlayerAutoReinforceOptOutAsync(
        bool optOut,
        System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.UpdatePlayerAutoReinforceOptOutRequest(
                ResolveRequestId(requestId), optOut));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/alliance/capital/auto-reinforce-opt-out", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.UpdatePlayerAutoReinforceOptOutResponse>(json, _jsonOptions);
            // The requested optOut value is echoed into both the fallback and the error response.
            // A caller reading that field sees the value it asked for even when the server never
            // confirmed it.
            return data ?? new Kingdom.Shared.Capital.UpdatePlayerAutoReinforceOptOutResponse(
                res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Saved!" : $"HTTP {(int)res.StatusCode}", optOut);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.UpdatePlayerAutoReinforceOptOutResponse(false, "NETWORK_ERROR", ex.Message, optOut);
        }
    }
    /// <summary>
    /// Reads the capital rewards hub. It returns null on a non-success status, on any exception
    /// (which is also logged), and when the body is the JSON literal null. Callers cannot tell
    /// these three cases apart from the return value alone.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.CapitalRewardsHubDto?> GetCapitalRewardsHubAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/capital/rewards/hub");
            // This returns before the clock sync and before the body is read, so a failed GET
            // leaves the synced clock and the response content untouched.
            if (!res.IsSuccessStatusCode) return null;
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.CapitalRewardsHubDto>(json, _jsonOptions);
        }
        catch (System.Exception ex)
        {
            // The exception is logged, not rethrown, and the caller only sees null. The log line
            // is the only trace of what went wrong.
            Godot.GD.PrintErr($"[AllianceApi] GetCapitalRewardsHubAsync error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Claims the Shrine of Valor reward. A null targetHeroDefId is written into the body as a JSON
    /// null, since default serializer options do not skip null properties.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.ClaimShrineOfValorResponse> ClaimShrineOfValorAsync(string? targetHeroDefId = null, System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.ClaimShrineOfValorRequest(ResolveRequestId(requestId), targetHeroDefId));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/capital/rewards/claim-shrine", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.ClaimShrineOfValorResponse>(json, _jsonOptions);
            // The fallback and the catch both report 0 and an empty string for the two trailing
            // fields. Callers cannot take those as the amount or hero actually credited.
            return data ?? new Kingdom.Shared.Capital.ClaimShrineOfValorResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Shrine EXP claimed!" : $"HTTP {(int)res.StatusCode}", 0, "");
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.ClaimShrineOfValorResponse(false, "NETWORK_ERROR", ex.Message, 0, "");
        }
    }

    /// <summary>
    /// Claims the Hall of Musters reward. The request body holds only the resolved request id.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.ClaimHallOfMustersResponse> ClaimHallOfMustersAsync(System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.ClaimHallOfMustersRequest(ResolveRequestId(requestId)));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/capital/rewards/claim-musters", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.ClaimHallOfMustersResponse>(json, _jsonOptions);
            // A success status with a null body still reports success with "Muster Writs claimed!"
            // and 0 as the trailing amount.
            return data ?? new Kingdom.Shared.Capital.ClaimHallOfMustersResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Muster Writs claimed!" : $"HTTP {(int)res.StatusCode}", 0);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.ClaimHallOfMustersResponse(false, "NETWORK_ERROR", ex.Message, 0);
        }
    }

    /// <summary>
    /// Buys a merit shop item. The quantity defaults to 1 and is sent unchecked, so zero or
    /// negative values reach the server as given.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.BuyMeritShopItemResponse> BuyMeritShopItemAsync(string shopItemId, int quantity = 1, System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.BuyMeritShopItemRequest(ResolveRequestId(requestId), shopItemId, quantity));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/capital/merit-shop/buy", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.BuyMeritShopItemResponse>(json, _jsonOptions);
            // The trailing three fields are 0, empty and 0 in both the fallback and the catch.
            // They describe nothing about the purchase when the server body was absent.
            return data ?? new Kingdom.Shared.Capital.BuyMeritShopItemResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Purchased!" : $"HTTP {(int)res.StatusCode}", 0, "", 0);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.BuyMeritShopItemResponse(false, "NETWORK_ERROR", ex.Message, 0, "", 0);
        }
    }

    /// <summary>
    /// Claims the milestone reward tied to milestoneCastleLevel, which is sent unchecked.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.ClaimCapitalMilestoneResponse> ClaimCapitalMilestoneAsync(int milestoneCastleLevel, System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.ClaimCapitalMilestoneRequest(ResolveRequestId(requestId), milestoneCastleLevel));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/capital/milestones/claim", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.ClaimCapitalMilestoneResponse>(json, _jsonOptions);
            // The requested milestone level is echoed back in both the fallback and the catch, so
            // a caller can match the result to the milestone it tried to claim.
            return data ?? new Kingdom.Shared.Capital.ClaimCapitalMilestoneResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Milestone claimed!" : $"HTTP {(int)res.StatusCode}", milestoneCastleLevel);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.ClaimCapitalMilestoneResponse(false, "NETWORK_ERROR", ex.Message, milestoneCastleLevel);
        }
    }

    /// <summary>
    /// Selects a capital skin. applyToCapital is passed alongside the skin id in the request.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.Capital.SelectCapitalSkinResponse> SelectCapitalSkinAsync(string skinId, bool applyToCapital, System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.Capital.SelectCapitalSkinRequest(ResolveRequestId(requestId), skinId, applyToCapital));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/capital/skins/select", content);
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var data = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.Capital.SelectCapitalSkinResponse>(json, _jsonOptions);
            // The fallback and the catch both echo skinId and applyToCapital. That lets the caller
            // pair the result with the selection it asked for.
            return data ?? new Kingdom.Shared.Capital.SelectCapitalSkinResponse(res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Skin applied!" : $"HTTP {(int)res.StatusCode}", skinId, applyToCapital);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.Capital.SelectCapitalSkinResponse(false, "NETWORK_ERROR", ex.Message, skinId, applyToCapital);
        }
    }

    /// <summary>
    /// Fetches the capital prestige leaderboard. This method never returns null.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<Kingdom.Shared.Capital.CapitalPrestigeLeaderboardEntryDto>> GetCapitalPrestigeLeaderboardAsync()
    {
        try
        {
            var res = await GetWithFallbackAsync("/api/capital/prestige/leaderboard");
            // A failed status returns an empty list, which looks the same as a real leaderboard
            // with no entries.
            if (!res.IsSuccessStatusCode) return new System.Collections.Generic.List<Kingdom.Shared.Capital.CapitalPrestigeLeaderboardEntryDto>();
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // A JSON null body also becomes an empty list, so the result is always a usable list.
            return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Kingdom.Shared.Capital.CapitalPrestigeLeaderboardEntryDto>>(json, _jsonOptions)
                ?? new System.Collections.Generic.List<Kingdom.Shared.Capital.CapitalPrestigeLeaderboardEntryDto>();
        }
        catch (System.Exception ex)
        {
            // As with the other GET helpers, the error is logged and swallowed, and an empty list
            // is returned.
            Godot.GD.PrintErr($"[AllianceApi] GetCapitalPrestigeLeaderboardAsync error: {ex.Message}");
            return new System.Collections.Generic.List<Kingdom.Shared.Capital.CapitalPrestigeLeaderboardEntryDto>();
        }
    }
    /// <summary>
    /// Gets the alliance's Dark Realm threat status and caches it.
    /// </summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.DarkRealm.AllianceThreatStatusDto?> GetDarkRealmThreatAsync(
        int historyLimit = 24)
    {
        try
        {
            // historyLimit is put straight into the query string without bounds checks. The
            // default asks for 24 history entries.
            var res = await GetWithFallbackAsync($"/api/darkrealm/threat?historyLimit={historyLimit}");
            if (!res.IsSuccessStatusCode)
            {
                // A failed status clears the cached threat, and the event lets listeners drop any
                // threat they were showing. This differs from the exception path below, which
                // keeps the cache.
                CurrentAllianceThreat = null;
                OnDarkRealmThreatUpdated?.Invoke();
                return null;
            }
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            var dto  = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.AllianceThreatStatusDto>(json, _jsonOptions);
            // The cache is overwritten with whatever was parsed. A body of JSON null sets
            // CurrentAllianceThreat to null, and subscribers are still notified.
            CurrentAllianceThreat = dto;
            OnDarkRealmThreatUpdated?.Invoke();
            return dto;
        }
        catch (System.Exception ex)
        {
            // The exception path neither changes CurrentAllianceThreat nor raises
            // OnDarkRealmThreatUpdated, so listeners get no signal that the refresh failed.
            Godot.GD.PrintErr($"[AllianceApi] GetDarkRealmThreatAsync error: {ex.Message}");
            return CurrentAllianceThreat; // return cached on error
        }
    }

    /// <summary>Gets all active corruption zones.</summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<Kingdom.Shared.DarkRealm.ZoneCorruptionProgressDto>> GetActiveCorruptionZonesAsync()
    {
        try
        {
            // The response may be a bare array of zones or an object that wraps the array, and
            // both shapes are handled below.
            var res = await GetWithFallbackAsync($"/api/darkrealm/corruption");
            if (!res.IsSuccessStatusCode) return new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.ZoneCorruptionProgressDto>();
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // The body is parsed once into a JsonDocument only to inspect its shape. The using
            // disposes it when the method returns, and GetRawText copies the needed text out
            // first.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // For a body of {"zones":[...]} the inner array is parsed. The property lookup is
            // case-sensitive, so a property named "Zones" would not match and parsing would fall
            // through to the bare-array path.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object && doc.RootElement.TryGetProperty("zones", out var zonesEl))
            {
                // A "zones" property whose value is null deserializes to null and becomes an empty
                // list.
                return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Kingdom.Shared.DarkRealm.ZoneCorruptionProgressDto>>(zonesEl.GetRawText(), _jsonOptions)
                    ?? new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.ZoneCorruptionProgressDto>();
            }
            // For a body of [...] the whole text is parsed as the list. An object without a
            // "zones" property cannot be read as a list, so it throws and ends in the catch, which
            // returns an empty list.
            return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Kingdom.Shared.DarkRealm.ZoneCorruptionProgressDto>>(json, _jsonOptions)
                ?? new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.ZoneCorruptionProgressDto>();
        }
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr($"[AllianceApi] GetActiveCorruptionZonesAsync error: {ex.Message}");
            return new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.ZoneCorruptionProgressDto>();
        }
    }

    /// <summary>Gets all active Dark Realm incursions.</summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.List<Kingdom.Shared.DarkRealm.DarkIncursionDto>> GetDarkRealmIncursionsAsync()
    {
        try
        {
            // This uses the same wrapped-or-bare shape handling as the corruption zones call,
            // keyed on the "incursions" property instead.
            var res = await GetWithFallbackAsync($"/api/darkrealm/incursions");
            if (!res.IsSuccessStatusCode) return new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.DarkIncursionDto>();
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // The lookup of "incursions" is case-sensitive. Any other root object falls to the
            // bare-array parse below, which throws and yields an empty list through the catch.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object && doc.RootElement.TryGetProperty("incursions", out var incursionsEl))
            {
                return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Kingdom.Shared.DarkRealm.DarkIncursionDto>>(incursionsEl.GetRawText(), _jsonOptions)
                    ?? new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.DarkIncursionDto>();
            }
            return System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<Kingdom.Shared.DarkRealm.DarkIncursionDto>>(json, _jsonOptions)
                ?? new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.DarkIncursionDto>();
        }
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr($"[AllianceApi] GetDarkRealmIncursionsAsync error: {ex.Message}");
            return new System.Collections.Generic.List<Kingdom.Shared.DarkRealm.DarkIncursionDto>();
        }
    }

    /// <summary>Gets the current player's Void Shield status.</summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.DarkRealm.PlayerVoidShieldStatusDto?> GetVoidShieldStatusAsync()
    {
        try
        {
            // Reads the player's Void Shield status. Null means a failed status, a caught
            // exception, or a JSON null body.
            var res = await GetWithFallbackAsync($"/api/darkrealm/void-shield");
            if (!res.IsSuccessStatusCode) return null;
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.PlayerVoidShieldStatusDto>(json, _jsonOptions);
        }
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr($"[AllianceApi] GetVoidShieldStatusAsync error: {ex.Message}");
            return null;
        }
    }

    /// <summary>Sends troops and/or heroes to intercept a Dark Realm incursion.</summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.DarkRealm.InterceptIncursionResponse> InterceptIncursionAsync(
        long incursionId,
        System.Collections.Generic.Dictionary<Kingdom.Shared.TroopType, int>? troops = null,
        System.Collections.Generic.List<string>? heroIds = null,
        System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            // A null troops argument is replaced by an empty dictionary, so the body always
            // carries a troop map. A null heroIds is sent as null, not as an empty list.
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.DarkRealm.InterceptIncursionRequest(
                ResolveRequestId(requestId), incursionId, troops ?? new(), heroIds));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            // This is posted like the other actions, so a non-success status still has its body
            // parsed and returned.
            var res     = await PostWithFallbackAsync($"/api/darkrealm/incursions/intercept", content);
            SyncClockFromResponse(res);
            var json    = await res.Content.ReadAsStringAsync();
            var data    = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.InterceptIncursionResponse>(json, _jsonOptions);
            // Without a parsed body, every result field after the message is 0 or null. This holds
            // in the catch too, so callers cannot read losses or rewards from a fallback result.
            return data ?? new Kingdom.Shared.DarkRealm.InterceptIncursionResponse(
                res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Intercepted!" : $"HTTP {(int)res.StatusCode}",
                0, null, 0, 0, 0, 0);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.DarkRealm.InterceptIncursionResponse(false, "NETWORK_ERROR", ex.Message, 0, null, 0, 0, 0, 0);
        }
    }

    /// <summary>Gets the Dark Realm exchange items.</summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.DarkRealm.GetDawnExchangeResponse?> GetDawnExchangeAsync()
    {
        try
        {
            // Reads the Dawn exchange listing. It returns null on failure or a JSON null body, the
            // same as the other single-object GETs here.
            var res = await GetWithFallbackAsync($"/api/darkrealm/exchange");
            if (!res.IsSuccessStatusCode) return null;
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.GetDawnExchangeResponse>(json, _jsonOptions);
        }
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr($"[AllianceApi] GetDawnExchangeAsync error: {ex.Message}");
            return null;
        }
    }

    /// <summary>Buys a Dark Realm exchange item.</summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.DarkRealm.BuyDawnExchangeItemResponse> BuyDawnExchangeItemAsync(
        string exchangeItemId,
        int quantity = 1,
        System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            // Buys quantity units of exchangeItemId. The quantity defaults to 1 and is not checked
            // on the client.
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.DarkRealm.BuyDawnExchangeItemRequest(
                ResolveRequestId(requestId), exchangeItemId, quantity));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res     = await PostWithFallbackAsync($"/api/darkrealm/exchange/buy", content);
            SyncClockFromResponse(res);
            var json    = await res.Content.ReadAsStringAsync();
            var data    = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.BuyDawnExchangeItemResponse>(json, _jsonOptions);
            // The null-body fallback echoes both the item id and the requested quantity.
            return data ?? new Kingdom.Shared.DarkRealm.BuyDawnExchangeItemResponse(
                res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Purchased!" : $"HTTP {(int)res.StatusCode}",
                0, exchangeItemId, quantity, null);
        }
        catch (System.Exception ex)
        {
            // The catch echoes the item id but reports 0 as the quantity.
            return new Kingdom.Shared.DarkRealm.BuyDawnExchangeItemResponse(false, "NETWORK_ERROR", ex.Message, 0, exchangeItemId, 0, null);
        }
    }

    /// <summary>Gets the Dawn Coalition overview, or null when the request fails.</summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.DarkRealm.GetDawnCoalitionOverviewResponse?> GetDawnCoalitionOverviewAsync()
    {
        try
        {
            // Reads the Dawn Coalition overview. Null covers a failed status, an exception and a
            // JSON null body alike.
            var res = await GetWithFallbackAsync($"/api/darkrealm/coalition");
            if (!res.IsSuccessStatusCode) return null;
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            return System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.GetDawnCoalitionOverviewResponse>(json, _jsonOptions);
        }
        catch (System.Exception ex)
        {
            Godot.GD.PrintErr($"[AllianceApi] GetDawnCoalitionOverviewAsync error: {ex.Message}");
            return null;
        }
    }

    /// <summary>Creates a new Dawn Coalition with the given name and ally alliance IDs.</summary>
    public async System.Threading.Tasks.Task<Kingdom.Shared.DarkRealm.CreateDawnCoalitionResponse> CreateDawnCoalitionAsync(
        string name,
        System.Collections.Generic.List<int> invitedAllyAllianceIds,
        System.Nullable<System.Guid> requestId = null)
    {
        try
        {
            // The name and invited alliance ids are serialized as given. The client checks neither
            // an empty name nor duplicate ids in the list.
            var body = System.Text.Json.JsonSerializer.Serialize(new Kingdom.Shared.DarkRealm.CreateDawnCoalitionRequest(
                ResolveRequestId(requestId), name, invitedAllyAllianceIds));
            var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            var res     = await PostWithFallbackAsync($"/api/darkrealm/coalition/create", content);
            SyncClockFromResponse(res);
            var json    = await res.Content.ReadAsStringAsync();
            var data    = System.Text.Json.JsonSerializer.Deserialize<Kingdom.Shared.DarkRealm.CreateDawnCoalitionResponse>(json, _jsonOptions);
            // A success status with a null body reports "Dawn Coalition created!". The trailing
            // field is null here and in the catch, so no coalition details are available on those
            // paths.
            return data ?? new Kingdom.Shared.DarkRealm.CreateDawnCoalitionResponse(
                res.IsSuccessStatusCode, "", res.IsSuccessStatusCode ? "Dawn Coalition created!" : $"HTTP {(int)res.StatusCode}", null);
        }
        catch (System.Exception ex)
        {
            return new Kingdom.Shared.DarkRealm.CreateDawnCoalitionResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }
}
