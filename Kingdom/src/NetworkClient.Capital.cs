using Godot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Kingdom.Shared;
using Kingdom.Shared.Alliances;
using Kingdom.Shared.Capital;

public partial class NetworkClient : Node
{
    // =========================================================
    // Alliance capital: cached state.
    // =========================================================

    /// <summary>
    /// The alliance capital last received from the server, by fetch, capital action or WS push.
    /// </summary>
    public CapitalDto? CurrentCapital { get; private set; }

    public event Action? OnCapitalChanged;

    /// <summary>
    /// Same rule as the capital WS pushes: only a capital with a positive AllianceId replaces the
    /// cached one.
    /// </summary>
    private void ApplyFetchedCapital(CapitalDto? capital)
    {
        if (capital != null && capital.AllianceId > 0)
        {
            CurrentCapital = capital;
            OnCapitalChanged?.Invoke();
        }
    }

    /// <summary>
    /// Shared read path of the capital panels: null for a non-success status, a null body or any
    /// exception (logged).
    /// </summary>
    private async Task<T?> GetCapitalReadAsync<T>(string path) where T : class
    {
        try
        {
            HttpResponseMessage response = await GetWithFallbackAsync(path);
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<T>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[AllianceApi] GET {path} error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Shared POST path of the capital actions, with the contract of the other op helpers: a server
    /// reply is returned as parsed, a null body becomes an HTTP-status reply built by
    /// <paramref name="reply"/>, and any exception becomes NETWORK_ERROR. A capital carried by the
    /// reply updates CurrentCapital.
    /// </summary>
    private async Task<TResponse> PostCapitalOpAsync<TRequest, TResponse>(string path, TRequest body,
        Func<bool, string, string, TResponse> reply, Func<TResponse, CapitalDto?>? capitalOf = null)
    {
        try
        {
            StringContent content = new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync(path, content);
            SyncClockFromResponse(response);
            string json = await response.Content.ReadAsStringAsync();
            TResponse? parsed = JsonSerializer.Deserialize<TResponse>(json, _jsonOptions);
            if (parsed == null)
                return reply(response.IsSuccessStatusCode, "",
                    response.IsSuccessStatusCode ? "Done." : $"HTTP {(int)response.StatusCode}");
            if (capitalOf != null)
                ApplyFetchedCapital(capitalOf(parsed));
            return parsed;
        }
        catch (Exception ex)
        {
            return reply(false, "NETWORK_ERROR", ex.Message);
        }
    }

    // =========================================================
    // Capital state, entering, founding and relocation.
    // =========================================================
    public async Task<CapitalDto?> GetCapitalAsync()
    {
        CapitalDto? capital = await GetCapitalReadAsync<CapitalDto>("/api/capital");
        ApplyFetchedCapital(capital);
        return capital;
    }

    /// <summary>
    /// Enter carries no request body fields; the server answers with the capital to show.
    /// </summary>
    public Task<EnterCapitalResponse> EnterCapitalAsync()
        => PostCapitalOpAsync("/api/capital/enter", new { },
            (ok, code, msg) => new EnterCapitalResponse(ok, code, msg), r => r.Capital);

    /// <summary>
    /// Coordinates 0,0 ask the server to pick a valid site in the zone. Null on any failure, like
    /// the other previews.
    /// </summary>
    public async Task<CapitalPreviewResponse?> PreviewCapitalAsync(int zoneId, int worldX, int worldY, Guid? requestId = null)
    {
        try
        {
            StringContent content = new(
                JsonSerializer.Serialize(new CapitalPreviewRequest(ResolveRequestId(requestId), zoneId, worldX, worldY)),
                Encoding.UTF8, "application/json");
            HttpResponseMessage response = await PostWithFallbackAsync("/api/capital/preview", content);
            SyncClockFromResponse(response);
            if (!response.IsSuccessStatusCode) return null;
            string json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<CapitalPreviewResponse>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[AllianceApi] PreviewCapitalAsync error: {ex.Message}");
            return null;
        }
    }

    public Task<FoundCapitalResponse> FoundCapitalAsync(int zoneId, int worldX, int worldY, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/found",
            new FoundCapitalRequest(ResolveRequestId(requestId), zoneId, worldX, worldY),
            (ok, code, msg) => new FoundCapitalResponse(ok, code, msg, null), r => r.Capital);

    public Task<MoveCapitalResponse> MoveCapitalAsync(int targetZoneId, int targetWorldX, int targetWorldY, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/move",
            new MoveCapitalRequest(ResolveRequestId(requestId), targetZoneId, targetWorldX, targetWorldY),
            (ok, code, msg) => new MoveCapitalResponse(ok, code, msg, null), r => r.Capital);

    /// <summary>
    /// Developer call for the test-account run: has the server make the account's alliance ready to
    /// found a capital. Goes through the admin path, so it never throws.
    /// </summary>
    public async Task<GenericResponse> DevPrepCapitalFoundingAsync()
    {
        GenericResponse res = await SendAdminRequestAsync("/api/dev/alliance/capital/prep-founding");
        if (!res.Success)
            GD.PrintErr($"[NetworkClient] DevPrepCapitalFoundingAsync failed: {res.Message}");
        return res;
    }

    // =========================================================
    // Capital walls: hero posts and towers.
    // =========================================================
    public Task<CapitalWallPostOpResponse> SetCapitalWallPostAsync(Kingdom.Shared.Heroes.WallLayer layer, int slotIndex, string heroDefId, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/walls/posts/set",
            new SetCapitalWallPostRequest(ResolveRequestId(requestId), layer, slotIndex, heroDefId),
            (ok, code, msg) => new CapitalWallPostOpResponse(ok, code, msg, null), r => r.Capital);

    public Task<CapitalWallPostOpResponse> RemoveCapitalWallPostAsync(Kingdom.Shared.Heroes.WallLayer layer, int slotIndex, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/walls/posts/remove",
            new RemoveCapitalWallPostRequest(ResolveRequestId(requestId), layer, slotIndex),
            (ok, code, msg) => new CapitalWallPostOpResponse(ok, code, msg, null), r => r.Capital);

    /// <summary>
    /// Capital counterpart of UpgradeCityTowerAsync, with the same GenericResponse contract.
    /// </summary>
    public async Task<GenericResponse> UpgradeCapitalTowerAsync(int layer, int slot)
    {
        try
        {
            var req = new BuildOrUpgradeCapitalTowerRequest { WallLayer = layer, Slot = slot };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/capital/walls/upgrade-tower", content);
            SyncClockFromResponse(res);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// The city's wall defenders with one hero name per filled post. Null on any failure, so the
    /// markers keep their last state.
    /// </summary>
    public Task<Kingdom.Shared.Heroes.WallDefendersDto?> GetWallDefendersAsync()
        => GetCapitalReadAsync<Kingdom.Shared.Heroes.WallDefendersDto>("/api/defense/walls/defenders");

    // =========================================================
    // Capital projects (build menu, works, contributions, ledger).
    // =========================================================
    public Task<CapitalBuildMenuResponse?> GetCapitalBuildMenuAsync()
        => GetCapitalReadAsync<CapitalBuildMenuResponse>("/api/capital/build-menu");

    public Task<GetCapitalProjectsResponse?> GetCapitalProjectsAsync()
        => GetCapitalReadAsync<GetCapitalProjectsResponse>("/api/capital/projects");

    /// <summary>
    /// A null project id asks for the whole alliance ledger.
    /// </summary>
    public Task<GetCapitalLedgerResponse?> GetCapitalLedgerAsync(long? projectId = null)
        => GetCapitalReadAsync<GetCapitalLedgerResponse>(projectId.HasValue
            ? $"/api/capital/ledger?projectId={projectId.Value}"
            : "/api/capital/ledger");

    public Task<StartCapitalProjectResponse> StartCapitalProjectAsync(CapitalBuildingId buildingId, int plotIndex = -1, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/projects/start",
            new StartCapitalProjectRequest(ResolveRequestId(requestId), buildingId, plotIndex),
            (ok, code, msg) => new StartCapitalProjectResponse(ok, code, msg), r => r.Capital);

    public Task<ContributeToProjectResponse> ContributeToCapitalProjectAsync(
        long projectId, long food, long wood, long stone, long iron, long gold = 0,
        long allianceFunds = 0, int speedupSeconds = 0, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/projects/contribute",
            new ContributeToProjectRequest(ResolveRequestId(requestId), projectId,
                food, wood, stone, iron, gold, allianceFunds, speedupSeconds),
            (ok, code, msg) => new ContributeToProjectResponse(ok, code, msg), r => r.Capital);

    // =========================================================
    // Capital distribution (rank allotments) and tribute.
    // =========================================================
    public Task<CapitalDistributionOverviewDto?> GetCapitalDistributionAsync()
        => GetCapitalReadAsync<CapitalDistributionOverviewDto>("/api/capital/distribution");

    public Task<ClaimDailyAllotmentResponse> ClaimDailyAllotmentAsync(Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/distribution/claim",
            new ClaimDailyAllotmentRequest(ResolveRequestId(requestId)),
            (ok, code, msg) => new ClaimDailyAllotmentResponse(ok, code, msg, false, 0d, 0L, 0L, 0L, 0L, 0L));

    public Task<UpdateDistributionRulesResponse> UpdateCapitalDistributionRulesAsync(
        List<RankResourceAllotmentDto> allotments, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/distribution/rules",
            new UpdateDistributionRulesRequest(ResolveRequestId(requestId), allotments),
            (ok, code, msg) => new UpdateDistributionRulesResponse(ok, code, msg, false, null, null));

    public Task<ReviewDistributionChangeResponse> ReviewCapitalDistributionChangeAsync(
        long changeId, bool approve, Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/distribution/review",
            new ReviewDistributionChangeRequest(ResolveRequestId(requestId), changeId, approve),
            (ok, code, msg) => new ReviewDistributionChangeResponse(ok, code, msg, null));

    public Task<CapitalTributeOverviewDto?> GetCapitalTributeAsync()
        => GetCapitalReadAsync<CapitalTributeOverviewDto>("/api/capital/tribute");

    public Task<ClaimDailyTributeResponse> ClaimDailyTributeAsync(Guid? requestId = null)
        => PostCapitalOpAsync("/api/capital/claim-daily-tribute",
            new ClaimDailyTributeRequest(ResolveRequestId(requestId)),
            (ok, code, msg) => new ClaimDailyTributeResponse(ok, code, msg, 0, 0L, 0L, 0L, 0L, 0L, 0, "", 0, false));

    // =========================================================
    // Capital garrison (Crown Levies, auto-reinforce).
    // =========================================================
    public Task<CapitalGarrisonOverviewDto?> GetCapitalGarrisonOverviewAsync()
        => GetCapitalReadAsync<CapitalGarrisonOverviewDto>("/api/alliance/capital/garrison");

    public Task<TrainCrownLeviesResponse> TrainCrownLeviesAsync(TroopType troopType, int count, int tier = 0, Guid? requestId = null)
        => PostCapitalOpAsync("/api/alliance/capital/garrison/train",
            new TrainCrownLeviesRequest(ResolveRequestId(requestId), troopType, count, tier),
            (ok, code, msg) => new TrainCrownLeviesResponse(ok, code, msg, null));

    /// <summary>
    /// Fire-and-forget forms used by the garrison tab, which takes no reply and shows the result on
    /// its next refresh; the outcome is logged and shown as a toast here.
    /// </summary>
    public async void TrainCapitalLevies(TroopType troopType, int tier, int count)
    {
        TrainCrownLeviesResponse r = await TrainCrownLeviesAsync(troopType, count, tier);
        LogGarrisonAction("TrainCapitalLevies", r.Success, r.Message);
    }

    public async void HealCapitalLevies(TroopType troopType, int tier, int count)
    {
        HealCrownLeviesResponse r = await HealCrownLeviesAsync(troopType, tier, count);
        LogGarrisonAction("HealCapitalLevies", r.Success, r.Message);
    }

    /// <summary>
    /// The opt-out belongs to the player; the server finds the capital from the session, so
    /// capitalId only names it in the log.
    /// </summary>
    public async void SetCapitalAutoReinforceOptOut(int capitalId, bool optOut)
    {
        UpdatePlayerAutoReinforceOptOutResponse r = await UpdatePlayerAutoReinforceOptOutAsync(optOut);
        LogGarrisonAction($"SetCapitalAutoReinforceOptOut(capital {capitalId})", r.Success, r.Message);
    }

    public async void SetCapitalGarrisonSettings(int capitalId, CapitalGarrisonSettingsDto settings)
    {
        UpdateGarrisonSettingsResponse r = await UpdateGarrisonSettingsAsync(
            settings.AutoReinforceEnabled, settings.MinGarrisonValue, settings.MinGarrisonIsPercent);
        LogGarrisonAction($"SetCapitalGarrisonSettings(capital {capitalId})", r.Success, r.Message);
    }

    private static void LogGarrisonAction(string action, bool success, string message)
    {
        if (success) GD.Print($"[AllianceApi] {action}: {message}");
        else GD.PrintErr($"[AllianceApi] {action} failed: {message}");
        GameLoopManager.Instance?.ShowActionToast(message, isError: !success);
    }

    // =========================================================
    // Alliance gifts and emblems.
    // =========================================================

    /// <summary>
    /// The hub's King's Gift: 500 Honor from Alliance Funds to one member, with a note.
    /// </summary>
    public Task<AllianceGiftOpResponse> SendAllianceGiftAsync(int recipientPlayerId, string note, Guid? requestId = null)
        => SendKingsGiftAsync(recipientPlayerId, null, "funds",
            honorFromFunds: 500, note: note ?? "", requestId: requestId);

    public Task<AllianceGiftOpResponse> ClaimOneAllianceGiftAsync(int giftId, Guid? requestId = null)
        => ClaimAllianceGiftAsync(giftId, requestId);

    /// <summary>
    /// Emblem JSON for the given emblem hashes. Never null: any failure gives an empty list.
    /// </summary>
    public async Task<List<Kingdom.Shared.Territory.AllianceEmblemLookupItemDto>> GetAllianceEmblemsAsync(List<string> emblemHashes)
    {
        var response = await GetCapitalReadAsync<Kingdom.Shared.Territory.GetAllianceEmblemsResponse>(
            "/api/alliance/emblems?hashes=" + Uri.EscapeDataString(string.Join(",", emblemHashes)));
        return response?.Emblems ?? new List<Kingdom.Shared.Territory.AllianceEmblemLookupItemDto>();
    }
}
