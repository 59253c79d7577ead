/*
 * Wraps the server's alliance HTTP endpoints for the Godot client as one part of the NetworkClient
 * node. Every call takes one of two shapes. Overview reads GET through GetWithFallbackAsync, pass
 * the response to SyncClockFromResponse and return the deserialized DTO, or null on any failure;
 * world zones return an empty list instead. Operations POST a JSON request record that is built
 * with ResolveRequestId(requestId), and per-feature helpers turn every outcome into a response
 * object rather than an exception. After a successful operation they await GetMyAllianceAsync
 * before returning, and all of them share the class's _jsonOptions for reading responses.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Territory;

public partial class NetworkClient : Node
{
    // =========================================================
    // Alliance gift box (claim pending rewards).
    // =========================================================
    public Task<AllianceGiftOpResponse> ClaimAllianceGiftAsync(
        int giftId, Guid? requestId = null)
        => PostGiftOpAsync<ClaimAllianceGiftRequest>(
            $"/api/alliance/gifts/{giftId}/claim", new ClaimAllianceGiftRequest(ResolveRequestId(requestId), giftId));

    /// <summary>
    /// Works like the single-gift claim but carries no gift id in the path or the body. Both gift
    /// calls go through PostGiftOpAsync, so their result handling follows that helper rather than
    /// the per-feature helpers further down.
    /// </summary>
    public Task<AllianceGiftOpResponse> ClaimAllAllianceGiftsAsync(
        Guid? requestId = null)
        => PostGiftOpAsync<ClaimAllAllianceGiftsRequest>(
            "/api/alliance/gifts/claim-all", new ClaimAllAllianceGiftsRequest(ResolveRequestId(requestId)));

    // =========================================================
    // Alliance rankings (server-computed leaderboard).
    // =========================================================
    public async Task<AllianceRankingsOverviewDto?> GetAllianceRankingsAsync()
    {
        // Every overview read in this file follows the same steps: GET, clock sync, status check,
        // then deserialize. Any exception, including a malformed JSON body, ends in the bare catch
        // and yields null, so a caller cannot tell a network failure from a server rejection.
        try
        {
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/rankings");
            // The clock sync runs before the status check, so error responses are handed to
            // SyncClockFromResponse as well as successful ones.
            SyncClockFromResponse(response);
            // A non-2xx status returns null without reading the body, so any error payload the
            // server sent is dropped.
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            // Deserialize can itself return null when the body is the JSON literal null, and that
            // null is passed straight through to the caller.
            return JsonSerializer.Deserialize<AllianceRankingsOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    // =========================================================
    // Alliance titles.
    // =========================================================
    public async Task<AllianceTitlesOverviewDto?> GetAllianceTitlesAsync()
    {
        try
        {
            // Uses the same null-on-failure read as rankings, so a missing titles panel and a
            // failed request look identical to the caller.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/titles");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceTitlesOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds its request inline rather than through a generic helper, but treats the response the
    /// same way as the Post*OpAsync helpers below. It always returns a response object and never
    /// throws to the caller.
    /// </summary>
    public async Task<AllianceTitleOpResponse> GrantAllianceCustomTitleAsync(
        string slotKey, string titleName, int targetPlayerId, Guid? requestId = null)
    {
        try
        {
            // The request is serialized with JsonSerializer's default options, not _jsonOptions,
            // so its property names go out as declared on the request type while the response is
            // read with _jsonOptions.
            StringContent content = new(
                JsonSerializer.Serialize(new GrantCustomTitleRequest(
                    ResolveRequestId(requestId), slotKey, titleName, targetPlayerId)),
                Encoding.UTF8, "application/json");
            // Unlike the overview reads, a POST does not stop on a non-2xx status; the body is
            // read whatever the status.
            HttpResponseMessage response = await PostWithFallbackAsync("/api/alliance/titles", content);
            SyncClockFromResponse(response);
            // Reading the body before any status check lets a server error payload, with Success
            // false plus a code and message, reach the caller instead of a bare status.
            string json = await response.Content.ReadAsStringAsync();
            // A body that is not valid JSON, an empty one included, throws here and is reported
            // through the catch as NETWORK_ERROR, even though the HTTP exchange itself completed.
            AllianceTitleOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceTitleOpResponse>(json, _jsonOptions);
            // Only a JSON null body reaches this branch. The synthesized response mirrors the
            // status: a 403 gives Success false, an empty code and the message "HTTP 403", while a
            // 200 gives Success true and "Done.".
            if (parsed == null)
                return new AllianceTitleOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}", null);

            // The refresh is awaited, so the returned task completes only after GetMyAllianceAsync
            // has finished. A failed grant skips it, as does the synthesized response above,
            // because that returns first.
            if (parsed.Success)
                await GetMyAllianceAsync(); // roster changed — refresh the cache + signals.
            return parsed;
        }
        catch (Exception ex)
        {
            // Any exception, whether from the POST, the body read or the JSON parse, becomes a
            // failed response with code NETWORK_ERROR and the exception's message, so callers need
            // no try/catch of their own.
            return new AllianceTitleOpResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }
    // =========================================================
    // Alliance technology tree (Alliance Academy).
    // =========================================================
    public async Task<AllianceTechOverviewDto?> GetAllianceTechAsync()
    {
        try
        {
            // Reads the tech tree overview with the same null-on-failure pattern as the other
            // GETs.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/tech");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceTechOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Shared by both tech operations. The generic TRequest lets each caller pass its own request
    /// record, which is serialized as that compile-time type with default serializer options.
    /// </summary>
    private async Task<AllianceTechOpResponse> PostTechOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            AllianceTechOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceTechOpResponse>(json, _jsonOptions);
            // Reached only for a JSON null body; Success and the message come from the HTTP
            // status, as in the title grant.
            if (parsed == null)
                return new AllianceTechOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}", null);

            // Skipped on failure, so a rejected recommendation or research start leaves the cached
            // alliance untouched.
            if (parsed.Success)
                await GetMyAllianceAsync(); // alliance decision changed — refresh the cache + signals.
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceTechOpResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Sends only the tech id wrapped with the request id. The result arrives as an
    /// AllianceTechOpResponse through PostTechOpAsync.
    /// </summary>
    public Task<AllianceTechOpResponse> SetRecommendedTechAsync(
        string techId, Guid? requestId = null)
        => PostTechOpAsync("/api/alliance/tech/recommend",
            new SetRecommendedTechRequest(ResolveRequestId(requestId), techId));

    /// <summary>
    /// Same shape as the recommendation call; only the endpoint and the request record differ.
    /// </summary>
    public Task<AllianceTechOpResponse> StartAllianceResearchAsync(
        string techId, Guid? requestId = null)
        => PostTechOpAsync("/api/alliance/tech/start",
            new StartAllianceResearchRequest(ResolveRequestId(requestId), techId));

    // =========================================================
    // Alliance shop.
    // =========================================================
    public async Task<AllianceShopOverviewDto?> GetAllianceShopAsync()
    {
        try
        {
            // Reads the shop overview; like the other reads, it returns null on a non-2xx status,
            // an exception or a JSON null body.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/shop");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceShopOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Same pattern as PostTechOpAsync, typed to the shop response; success triggers the awaited
    /// alliance refresh before the result is returned.
    /// </summary>
    private async Task<AllianceShopOpResponse> PostShopOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            AllianceShopOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceShopOpResponse>(json, _jsonOptions);
            if (parsed == null)
                return new AllianceShopOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}", null);

            if (parsed.Success)
                await GetMyAllianceAsync(); // reserve/inventory/resources changed — refresh + signals.
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceShopOpResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// quantity defaults to 1 and is forwarded without any check here, so a zero or negative value
    /// reaches the server as given.
    /// </summary>
    public Task<AllianceShopOpResponse> BuyAllianceShopItemAsync(
        string itemId, int quantity = 1, Guid? requestId = null)
        => PostShopOpAsync("/api/alliance/shop/buy",
            new BuyAllianceShopItemRequest(ResolveRequestId(requestId), itemId, quantity));

    /// <summary>
    /// Mirrors the buy call, with the same default quantity of 1, but posts to the restock
    /// endpoint.
    /// </summary>
    public Task<AllianceShopOpResponse> RestockAllianceShopItemAsync(
        string itemId, int quantity = 1, Guid? requestId = null)
        => PostShopOpAsync("/api/alliance/shop/restock",
            new RestockAllianceShopItemRequest(ResolveRequestId(requestId), itemId, quantity));

    // =========================================================
    // Alliance rallies.
    // =========================================================
    public async Task<AllianceRalliesOverviewDto?> GetAllianceRalliesAsync()
    {
        try
        {
            // Reads the rallies overview with the shared null-on-failure pattern.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/rallies");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceRalliesOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Rally responses carry two trailing nullable fields, so both the synthesized response and the
    /// NETWORK_ERROR response pass null for each of them.
    /// </summary>
    private async Task<AllianceRallyOpResponse> PostRallyOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            AllianceRallyOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceRallyOpResponse>(json, _jsonOptions);
            // As in the other helpers, only a JSON null body gets here, and the outcome then
            // follows the HTTP status alone.
            if (parsed == null)
                return new AllianceRallyOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}", null, null);

            if (parsed.Success)
                await GetMyAllianceAsync(); // rally state changed — refresh the cache + signals.
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceRallyOpResponse(false, "NETWORK_ERROR", ex.Message, null, null);
        }
    }

    /// <summary>
    /// prepMinutes defaults to 5. troopBreakdown, heroIds and presetIndex are optional and are
    /// forwarded as null when omitted; none of them is checked on the client.
    /// </summary>
    public Task<AllianceRallyOpResponse> StartAllianceRallyAsync(
        int targetNodeId, int prepMinutes = 5,
        Dictionary<TroopType, int>? troopBreakdown = null, List<string>? heroIds = null,
        int? presetIndex = null, Guid? requestId = null)
        => PostRallyOpAsync("/api/alliance/rallies/start",
            new StartAllianceRallyRequest(ResolveRequestId(requestId), targetNodeId,
                prepMinutes, troopBreakdown, heroIds, presetIndex));

    /// <summary>
    /// Takes the same optional army arguments as starting a rally, but no preparation time, and
    /// names the rally by rallyId instead of a target node.
    /// </summary>
    public Task<AllianceRallyOpResponse> JoinAllianceRallyAsync(
        int rallyId, Dictionary<TroopType, int>? troopBreakdown = null,
        List<string>? heroIds = null, int? presetIndex = null, Guid? requestId = null)
        => PostRallyOpAsync("/api/alliance/rallies/join",
            new JoinAllianceRallyRequest(ResolveRequestId(requestId), rallyId, troopBreakdown, heroIds, presetIndex));

    /// <summary>
    /// Leave, cancel and launch each send only the rally id and differ only in endpoint and request
    /// record.
    /// </summary>
    public Task<AllianceRallyOpResponse> LeaveAllianceRallyAsync(
        int rallyId, Guid? requestId = null)
        => PostRallyOpAsync("/api/alliance/rallies/leave",
            new LeaveAllianceRallyRequest(ResolveRequestId(requestId), rallyId));

    /// <summary>
    /// Goes through the same helper, so a successful cancel also refreshes the alliance before the
    /// task completes.
    /// </summary>
    public Task<AllianceRallyOpResponse> CancelAllianceRallyAsync(
        int rallyId, Guid? requestId = null)
        => PostRallyOpAsync("/api/alliance/rallies/cancel",
            new CancelAllianceRallyRequest(ResolveRequestId(requestId), rallyId));

    /// <summary>
    /// Posts to the launch endpoint with the rally id; the outcome is reported like every other
    /// rally operation.
    /// </summary>
    public Task<AllianceRallyOpResponse> LaunchAllianceRallyNowAsync(
        int rallyId, Guid? requestId = null)
        => PostRallyOpAsync("/api/alliance/rallies/launch",
            new LaunchAllianceRallyRequest(ResolveRequestId(requestId), rallyId));

    // =========================================================
    // Alliance quests.
    // =========================================================
    public async Task<AllianceQuestsOverviewDto?> GetAllianceQuestsAsync()
    {
        try
        {
            // Reads the quests overview with the shared null-on-failure pattern.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/quests");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceQuestsOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the claim request inline, like the title grant, and follows the same response
    /// handling.
    /// </summary>
    public async Task<AllianceQuestOpResponse> ClaimAllianceQuestAsync(
        string questId, Guid? requestId = null)
    {
        try
        {
            StringContent content = new(
                JsonSerializer.Serialize(new ClaimAllianceQuestRequest(
                    ResolveRequestId(requestId), questId)),
                Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync("/api/alliance/quests/claim", content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            AllianceQuestOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceQuestOpResponse>(json, _jsonOptions);
            // Quest responses have three long fields after the message. These are filled with 0L
            // in both the synthesized and the error responses, so a caller reading them after a
            // failure sees zeros, not null.
            if (parsed == null)
                return new AllianceQuestOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}",
                    0L, 0L, 0L, null);

            // Skipped when the claim fails, and also skipped for the synthesized response because
            // that returns first.
            if (parsed.Success)
                await GetMyAllianceAsync(); // tower XP / rewards changed — refresh the cache + signals.
            return parsed;
        }
        catch (Exception ex)
        {
            // Uses the same zero-filled fields as the synthesized response, so both failure paths
            // look alike apart from the code and message.
            return new AllianceQuestOpResponse(false, "NETWORK_ERROR", ex.Message, 0L, 0L, 0L, null);
        }
    }

    // =========================================================
    // Alliance territory and banners.
    // =========================================================
    public async Task<AllianceTerritoryOverviewDto?> GetAllianceTerritoryAsync()
    {
        try
        {
            // Reads the territory overview with the shared null-on-failure pattern.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/territory");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceTerritoryOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>World zones for the territory panel's zone picker (W20).</summary>
    public async Task<List<WorldZoneDto>> GetWorldZonesAsync()
    {
        try
        {
            // Unlike the other reads, every failure here gives a fresh empty list, never null, so
            // the zone picker can bind the result directly.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/world/zones");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return new List<WorldZoneDto>();
            string json = await response.Content.ReadAsStringAsync();
            // The ?? fallback covers a body that is the JSON literal null.
            return JsonSerializer.Deserialize<List<WorldZoneDto>>(json, _jsonOptions) ?? new List<WorldZoneDto>();
        }
        catch { return new List<WorldZoneDto>(); }
    }

    /// <summary>
    /// Banner placement preview for a world cell. A null or non-positive
    /// <paramref name="zoneId"/> leaves the zone out of the request.
    /// </summary>
    public async Task<BannerPlacementPreviewDto?> PreviewBannerPlacementAsync(
        int worldX, int worldY, int? zoneId = null)
    {
        try
        {
            // Example: worldX 10, worldY -4 and zoneId 3 give
            // "...preview?worldX=10&worldY=-4&zoneId=3"; a zoneId of null, 0 or -2 gives the same
            // path without the zoneId parameter.
            string path = zoneId.HasValue && zoneId.Value > 0
                ? $"/api/alliance/territory/preview?worldX={worldX}&worldY={worldY}&zoneId={zoneId.Value}"
                : $"/api/alliance/territory/preview?worldX={worldX}&worldY={worldY}";
            // Despite taking coordinates, this is a plain GET through the fallback path, so it
            // changes nothing and triggers no alliance refresh.
            HttpResponseMessage response = await GetWithFallbackAsync(path);
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<BannerPlacementPreviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Same pattern as the other operation helpers; territory responses carry two trailing nullable
    /// fields, both set to null on the synthesized and error paths.
    /// </summary>
    private async Task<AllianceTerritoryOpResponse> PostTerritoryOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            AllianceTerritoryOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceTerritoryOpResponse>(json, _jsonOptions);
            if (parsed == null)
                return new AllianceTerritoryOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}", null, null);

            if (parsed.Success)
                await GetMyAllianceAsync(); // refresh banner/resources + signals.
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceTerritoryOpResponse(false, "NETWORK_ERROR", ex.Message, null, null);
        }
    }

    /// <summary>
    /// Unlike the preview, zoneId goes into the request unchanged, so a zero or negative zone id is
    /// sent as given rather than dropped.
    /// </summary>
    public Task<AllianceTerritoryOpResponse> PlaceTerritoryBannerAsync(int worldX, int worldY,
        Guid? requestId = null, int? zoneId = null)
        => PostTerritoryOpAsync("/api/alliance/territory/place",
            new PlaceAllianceBannerRequest(ResolveRequestId(requestId), worldX, worldY, zoneId));

    /// <summary>
    /// Removal and attack both name a banner by its id rather than by world coordinates.
    /// </summary>
    public Task<AllianceTerritoryOpResponse> RemoveTerritoryBannerAsync(int bannerId, Guid? requestId = null)
        => PostTerritoryOpAsync("/api/alliance/territory/remove",
            new RemoveAllianceBannerRequest(ResolveRequestId(requestId), bannerId));

    /// <summary>
    /// Shares the territory helper, so a successful attack also awaits the alliance refresh.
    /// </summary>
    public Task<AllianceTerritoryOpResponse> AttackEnemyBannerAsync(int bannerId, Guid? requestId = null)
        => PostTerritoryOpAsync("/api/alliance/territory/attack",
            new AttackAllianceBannerRequest(ResolveRequestId(requestId), bannerId));

    // =========================================================
    // Alliance diplomacy and wars.
    // =========================================================
    public async Task<AllianceDiplomacyWarOverviewDto?> GetAllianceDiplomacyAsync()
    {
        try
        {
            // Reads the diplomacy and war overview with the shared null-on-failure pattern.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/diplomacy");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceDiplomacyWarOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Diplomacy and war operations share this one helper and response type.
    /// </summary>
    private async Task<AllianceDiplomacyWarOpResponse> PostDiplomacyWarOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            AllianceDiplomacyWarOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceDiplomacyWarOpResponse>(json, _jsonOptions);
            // The synthesized response passes a single null for the response's only trailing
            // field, matching the NETWORK_ERROR response below.
            if (parsed == null)
                return new AllianceDiplomacyWarOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}", null);

            if (parsed.Success)
                await GetMyAllianceAsync(); // refresh cached alliance + signals; otherwise the UI keeps old peace/war state.
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceDiplomacyWarOpResponse(false, "NETWORK_ERROR", ex.Message, null);
        }
    }

    /// <summary>
    /// Sends the target alliance id and the desired status; the status value is forwarded without
    /// any check here.
    /// </summary>
    public Task<AllianceDiplomacyWarOpResponse> ProposeDiplomacyAsync(
        int targetAllianceId, DiplomacyStatus desiredStatus, Guid? requestId = null)
        => PostDiplomacyWarOpAsync("/api/alliance/diplomacy/propose",
            new ProposeDiplomacyRequest(ResolveRequestId(requestId), targetAllianceId, desiredStatus));
    /// <summary>
    /// Confirmation names the proposal by a long diplomacyId rather than an alliance id, and accept
    /// is forwarded as given.
    /// </summary>
    public Task<AllianceDiplomacyWarOpResponse> ConfirmDiplomacyAsync(
        long diplomacyId, bool accept, Guid? requestId = null)
        => PostDiplomacyWarOpAsync("/api/alliance/diplomacy/confirm",
            new ConfirmDiplomacyRequest(ResolveRequestId(requestId), diplomacyId, accept));
    /// <summary>
    /// Sends only the target alliance id through the same diplomacy endpoint family.
    /// </summary>
    public Task<AllianceDiplomacyWarOpResponse> BreakDiplomacyAsync(
        int targetAllianceId, Guid? requestId = null)
        => PostDiplomacyWarOpAsync("/api/alliance/diplomacy/break",
            new BreakDiplomacyRequest(ResolveRequestId(requestId), targetAllianceId));

    /// <summary>
    /// War declaration shares the diplomacy helper and response type, though it posts under the war
    /// path.
    /// </summary>
    public Task<AllianceDiplomacyWarOpResponse> DeclareAllianceWarAsync(
        int targetAllianceId, Guid? requestId = null)
        => PostDiplomacyWarOpAsync("/api/alliance/war/declare",
            new DeclareAllianceWarRequest(ResolveRequestId(requestId), targetAllianceId));

    /// <summary>
    /// Names the war by warId; devForce defaults to false and is forwarded unchanged in the
    /// request.
    /// </summary>
    public Task<AllianceDiplomacyWarOpResponse> ProposeOrAcceptCeasefireAsync(
        int warId, bool devForce = false, Guid? requestId = null)
        => PostDiplomacyWarOpAsync("/api/alliance/war/ceasefire",
            new ProposeOrAcceptCeasefireRequest(ResolveRequestId(requestId), warId, devForce));

    // =========================================================
    // Succession & member activity.
    // =========================================================
    public async Task<AllianceSuccessionAndActivityOverviewDto?> GetSuccessionAndActivityOverviewAsync()
    {
        try
        {
            // Reads succession and member activity together with the shared null-on-failure
            // pattern.
            HttpResponseMessage response = await GetWithFallbackAsync("/api/alliance/succession");
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<AllianceSuccessionAndActivityOverviewDto>(json, _jsonOptions);
        }
        catch { return null; }
    }

    /// <summary>
    /// Succession responses have a boolean and three nullable fields after the message. Both
    /// failure paths fill them with false and nulls, so an unparsed or failed call never reports
    /// that flag as set.
    /// </summary>
    private async Task<AllianceSuccessionOpResponse> PostSuccessionOpAsync<TRequest>(string path, TRequest body)
    {
        try
        {
            StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            AllianceSuccessionOpResponse? parsed =
                JsonSerializer.Deserialize<AllianceSuccessionOpResponse>(json, _jsonOptions);
            if (parsed == null)
                return new AllianceSuccessionOpResponse(
                    response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}",
                    false, null, null, null);

            if (parsed.Success)
                await GetMyAllianceAsync(); // refresh leader/officers + signals.
            return parsed;
        }
        catch (Exception ex)
        {
            return new AllianceSuccessionOpResponse(false, "NETWORK_ERROR", ex.Message,
                false, null, null, null);
        }
    }

    /// <summary>
    /// Sends only the candidate's player id; the vote's effect comes back in the succession
    /// response.
    /// </summary>
    public Task<AllianceSuccessionOpResponse> CastSuccessionVoteAsync(
        int candidatePlayerId, Guid? requestId = null)
        => PostSuccessionOpAsync("/api/alliance/succession/vote",
            new CastSuccessionVoteRequest(ResolveRequestId(requestId), candidatePlayerId));

    /// <summary>
    /// Sends the enabled flag as given; true and false both go to the same endpoint, and success
    /// refreshes the alliance like the other succession operations.
    /// </summary>
    public Task<AllianceSuccessionOpResponse> SetAutoKickInactiveSquiresAsync(
        bool enabled, Guid? requestId = null)
        => PostSuccessionOpAsync("/api/alliance/activity/autokick",
            new SetAutoKickInactiveSquiresRequest(ResolveRequestId(requestId), enabled));
}
