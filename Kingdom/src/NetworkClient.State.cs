/*
 * Holds the client's session, error and report-cache state, and sends hero summon requests to the
 * server. SummonAsync posts a summon request, syncs the clock from the response, and turns error
 * bodies into a failed SummonResponse plus a recorded hero error. On success it pushes any
 * returned roster to HeroState and balances or spend to GameLoopManager, and it folds thrown
 * exceptions into a NETWORK_ERROR result instead of rethrowing.
 */
using Godot;
using Kingdom.Client.Content;
using System;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Text.Json;
using System.Collections.Generic;
using Kingdom.Shared;
using Kingdom.Shared.Heroes;
using Kingdom.Shared.Versioning;
using Kingdom.Client.World;
using HttpClient = System.Net.Http.HttpClient;

public partial class NetworkClient : Node
{
    /// <summary>
    /// Starts as an empty instance rather than null, so callers can read counts before any fetch.
    /// </summary>
    public BattleReportUnreadCountsDto LatestReportCounts { get; private set; } = new();
    public string LastPreviewErrorCode { get; private set; } = string.Empty;
    public string LastPreviewErrorMessage { get; private set; } = string.Empty;
    public string LastHeroErrorCode { get; private set; } = string.Empty;
    public string LastHeroErrorMessage { get; private set; } = string.Empty;

    public string ServerUrl { get; set; } = "https://game-server.example";
    public string AuthToken { get; private set; } = string.Empty;
    public string Username { get; private set; } = string.Empty;
    public string DisplayName { get; private set; } = string.Empty;
    /// <summary>
    /// Defaults to "Player" until a session sets it.
    /// </summary>
    public string Role { get; private set; } = "Player";
    public List<string> Permissions { get; private set; } = new();

    public record VerifiedClientUpdateInfo(
        ClientUpdateCheckResponse Response,
        ClientReleaseManifestDto VerifiedManifest);

    private readonly HttpClient _http = ContentTransport.CreatePinnedHttpClient();
    /// <summary>
    /// Case-insensitive matching lets camelCase server JSON bind to PascalCase DTO properties.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Zero until a server response adjusts it.
    /// </summary>
    private TimeSpan _serverTimeOffset = TimeSpan.Zero;
    /// <summary>
    /// Keyed by report id, so a detail fetched once can be served again without another request.
    /// </summary>
    private readonly Dictionary<int, ClientBattleReportDetail> _reportDetailCache = new();
    /// <summary>
    /// A set, so marking the same report read twice keeps a single entry.
    /// </summary>
    private readonly HashSet<int> _locallyReadReportIds = new();

    /// <summary>
    /// The returned response is never null; failures come back with Success false and a Message,
    /// with the code and message also passed to RecordHeroApiError.
    /// </summary>
    public async Task<SummonResponse> SummonAsync(Guid? requestId, string bannerId, int count, bool useGemFallback)
    {
        // Clearing first keeps an earlier call's hero error from surviving into this call's
        // outcome.
        ClearHeroApiError();
        var resolvedRequestId = ResolveRequestId(requestId);
        try
        {
            var content = new StringContent(
                JsonSerializer.Serialize(new SummonRequest
                {
                    RequestId = resolvedRequestId,
                    BannerId = bannerId,
                    Count = count,
                    UseGemFallback = useGemFallback
                }),
                Encoding.UTF8,
                "application/json");
            var resp = await PostWithFallbackAsync("/api/summon", content);
            SyncClockFromResponse(resp);
            var json = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                // For example, 401 gives code "UNAUTHORIZED" and 404 gives "HTTP_404", and both
                // keep the message "HTTP <status>" unless the body supplies better values.
                var code = resp.StatusCode == HttpStatusCode.Unauthorized
                    ? "UNAUTHORIZED"
                    : $"HTTP_{(int)resp.StatusCode}";
                var message = $"HTTP {(int)resp.StatusCode}";
                if (!string.IsNullOrWhiteSpace(json))
                {
                    // A body that is not JSON, or lacks string errorCode or message fields, is
                    // ignored and the status-based defaults stand.
                    try
                    {
                        using var errorDoc = JsonDocument.Parse(json);
                        if (errorDoc.RootElement.TryGetProperty("errorCode", out var codeElement)
                            && codeElement.ValueKind == JsonValueKind.String)
                        {
                            code = codeElement.GetString() ?? code;
                        }
                        if (errorDoc.RootElement.TryGetProperty("message", out var messageElement)
                            && messageElement.ValueKind == JsonValueKind.String)
                        {
                            message = messageElement.GetString() ?? message;
                        }
                    }
                    catch
                    {
                    }
                }

                RecordHeroApiError("/api/summon", code, message);
                return new SummonResponse { Success = false, Message = message };
            }

            // A literal "null" body deserializes to null and becomes a plain failure.
            var result = JsonSerializer.Deserialize<SummonResponse>(json, _jsonOptions)
                ?? new SummonResponse { Success = false };
            if (!result.Success)
            {
                RecordHeroApiError("/api/summon", "SUMMON_FAILED", result.Message);
            }
            else
            {
                // The same text is parsed again to read the updatedRoster and updatedBalances
                // objects; a parse failure here is swallowed, so the summon result is still
                // returned.
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("updatedRoster", out var rosterElement)
                        && rosterElement.ValueKind == JsonValueKind.Object)
                    {
                        var roster = JsonSerializer.Deserialize<HeroRosterDto>(rosterElement.GetRawText(), _jsonOptions);
                        if (roster != null)
                        {
                            HeroState.Instance?.UpdateRoster(roster);
                        }
                    }

                    if (doc.RootElement.TryGetProperty("updatedBalances", out var balancesElement)
                        && balancesElement.ValueKind == JsonValueKind.Object)
                    {
                        var balances = JsonSerializer.Deserialize<ResourcesDto>(balancesElement.GetRawText(), _jsonOptions);
                        GameLoopManager.Instance?.ApplyResourcesOrSpend(balances, result.ResourcesSpent);
                    }
                    else if (result.ResourcesSpent != null && result.ResourcesSpent.Diamonds > 0)
                    {
                        GameLoopManager.Instance?.ApplyResourcesOrSpend(null, result.ResourcesSpent);
                    }
                }
                catch
                {
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            RecordHeroApiError("/api/summon", "NETWORK_ERROR", ex.Message);
            return new SummonResponse { Success = false, Message = ex.Message };
        }
    }
}
