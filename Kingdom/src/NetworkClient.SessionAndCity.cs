/*
 * Wraps the game server's HTTP API for a Godot node and keeps the client's login session.
 * _EnterTree publishes the node as Instance and stamps every request with the build header;
 * SetServerUrl changes the base URL that all calls build on. Register and login post credentials
 * plus OS and version data, and on success SetAuth stores the token and sets the Bearer header on
 * the shared _http client, after which the WebSocket is started. City and wall actions then post
 * JSON with that header, and logout or Disconnect tear the session down. Every public async method
 * catches exceptions and returns a failure value or null instead of throwing, and the fallback
 * helpers may rewrite ServerUrl from localhost to 127.0.0.1.
 */
using Godot;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Kingdom.Shared;
using Kingdom.Shared.Versioning;
using Kingdom.Client.Content;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;

public partial class NetworkClient : Node
{
    /// <summary>
    /// Sends the wall auto-fill request through PostWithFallbackAsync, so the localhost fallback
    /// applies. The last hero API error is cleared first, so after the call that record only
    /// reflects this request.
    /// </summary>
    public async Task<GenericResponse> AutoFillWallPostsAsync(Guid? requestId = null)
    {
        ClearHeroApiError();
        try
        {
            // Serializes an anonymous object holding one RequestId value, taken from
            // ResolveRequestId with the caller's optional id.
            var content = new StringContent(
                JsonSerializer.Serialize(new { RequestId = ResolveRequestId(requestId) }),
                Encoding.UTF8,
                "application/json");
            var res = await PostWithFallbackAsync("/api/defense/walls/auto-fill", content);
            // Runs on every response, including error statuses, before the body is read.
            SyncClockFromResponse(res);
            var json = await res.Content.ReadAsStringAsync();
            // A body that deserializes to null (the literal "null") becomes Success=false. An
            // empty or malformed body throws JsonException instead, which lands in the catch
            // below.
            var result = JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions) ?? new GenericResponse { Success = false };

            // Either condition records an error: a 429 is recorded as "HTTP_429", and a 200 whose
            // body says Success=false is recorded as "HTTP_200" with the server's message. The
            // result is returned to the caller in both cases.
            if (!res.IsSuccessStatusCode || !result.Success)
            {
                RecordHeroApiError("/api/defense/walls/auto-fill", $"HTTP_{(int)res.StatusCode}", result.Message);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Every exception, including JSON parse errors from the body, is labelled
            // NETWORK_ERROR here.
            RecordHeroApiError("/api/defense/walls/auto-fill", "NETWORK_ERROR", ex.Message);
            return new GenericResponse { Success = false, Message = ex.Message };
        }
    }



    /// <summary>
    /// Assigned in _EnterTree, so it stays null until the node enters the scene tree, and the last
    /// instance to enter replaces any earlier one.
    /// </summary>
    public static NetworkClient Instance { get; private set; }

    // ----- Session state -----
    public int PlayerId { get; private set; }
    /// <summary>
    /// Tied only to the token string; LogoutAsync sets it to "" so this turns false afterwards.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrEmpty(AuthToken);
    /// <summary>
    /// Only the Open state counts, so a socket that is still connecting or already closing reports
    /// false.
    /// </summary>
    public bool IsServerConnected => _ws != null && _ws.State == WebSocketState.Open;

    // ----- Client forward-compatibility -----
    /// <summary>
    /// This client's version. Sent with every login/register so the server can warn or refuse
    /// out-of-date clients.
    /// </summary>
    public static string ClientVersion => VersionInfo.ClientVersion;

    /// <summary>
    /// Prefers Godot's OS.GetName. It uses the .NET runtime check only when that call throws or
    /// returns blank, and returns "Unknown" when neither identifies the platform.
    /// </summary>
    public static string GetCurrentOs()
    {
        // Any exception from OS.GetName is swallowed so the runtime platform checks below still
        // run.
        try
        {
            string os = OS.GetName();
            if (!string.IsNullOrWhiteSpace(os)) return os;
        }
        catch { /* fall through */ }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "Linux";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macOS";
        return "Unknown";
    }

    // ----- Role / RBAC -----
    public bool HasPermission(string perm)
        => Role == "Admin" || Permissions.Contains("*") || Permissions.Contains(perm);

    // ----- Events for UI and Game World -----
    public event Action<GameStateDto> OnStateReceived;
    public event Action<BattleReportDto> OnBattleFinished;
    /// <summary>
    /// The first int is the march id and the second the troops that came back, as the trailing
    /// comment states.
    /// </summary>
    public event Action<int, int> OnMarchReturned; // marchId, returnTroops
    public event Action<ChatMessageDto> OnChatMessageReceived;
    public event Action<List<MarchDto>> OnWorldMarchesUpdated;
    public event Action OnWorldMapUpdated;
    public event Action<int> OnCampCleared;
    public event Action OnCampSpawned;
    // Player-claimed resource node visual/economy cadence (server `node-tick`); local preview only.
    public event Action<int, double> OnResourceNodeTick;
    /// <summary>
    /// Disconnect and FetchGameStateAsync queue EmitConnectionStatus with false through
    /// CallDeferred; none of the methods here ever pass true.
    /// </summary>
    public event Action<bool> OnConnectionStatusChanged;

    // Strategic scout (PvP reports / attack notices)
    public event Action<PvpScoutReportDto> OnPvpScoutReportReceived;
    public event Action<PvpScoutNoticeDto> OnPvpScoutNoticeReceived;

    // Forward-compatibility: fired when the server reports we're below the
    // minimum supported client version. The UI can prompt the user to update.
    public event Action<int, int> OnClientUpdateRequired; // clientBuild, minimumBuild

    /// <summary>
    /// Runs when Godot adds the node to the tree. It initializes the content transport before
    /// setting the header, so the transport is ready before any request goes out.
    /// </summary>
    public override void _EnterTree()
    {
        Instance = this;
        // Initialize the content transport, then advertise this build in every
        // request via X-Client-Build.
        ContentTransport.EnsureInitialized();
        // HttpHeaders.Add appends rather than replaces, so without this Remove a second _EnterTree
        // would send X-Client-Build twice.
        _http.DefaultRequestHeaders.Remove("X-Client-Build");
        _http.DefaultRequestHeaders.Add("X-Client-Build", VersionInfo.ClientBuild.ToString());
    }

    /// <summary>
    /// Point the client at a (possibly user-entered) server endpoint. Every call through
    /// NetworkClient reads ServerUrl for the actual URL, so this fully redirects HTTP traffic.
    /// WebSocket connections pick up the new URL on the next connect (Disconnect/login).
    /// Trims a trailing slash so endpoints can be appended uniformly.
    /// </summary>
    public void SetServerUrl(string url)
    {
        var normalized = (url ?? string.Empty).TrimEnd('/');
        // Reject any new base that the content transport's endpoint policy does not allow.
        ContentTransport.EnforceEndpointUrlOrThrow(normalized);
        // Assigned only after the policy check passes, so a rejected URL throws and leaves the
        // previous ServerUrl in place.
        ServerUrl = normalized;
    }

    /// <summary>
    /// Single shared POST helper with localhost→127.0.0.1 connection-failure fallback.
    /// </summary>
    private async Task<HttpResponseMessage> PostWithFallbackAsync(string endpoint, HttpContent content)
    {
        // The exception filter retries only when ServerUrl contains "localhost"; any other failure
        // propagates to the caller. Error statuses such as 500 do not throw from HttpClient, so
        // they never trigger the retry.
        try
        {
            return await _http.PostAsync(ServerUrl + endpoint, content);
        }
        catch (Exception) when (ServerUrl.Contains("localhost"))
        {
            var altUrl = ServerUrl.Replace("localhost", "127.0.0.1");
            var res = await _http.PostAsync(altUrl + endpoint, content);
            // ServerUrl is rewritten only after the retry returns a response, so later calls go
            // straight to 127.0.0.1. If the retry also throws, ServerUrl stays as it was and that
            // exception propagates.
            ServerUrl = altUrl;
            return res;
        }
    }

    /// <summary>
    /// GET-flavoured sibling of <see cref="PostWithFallbackAsync"/> used by the read endpoints,
    /// with the same localhost→127.0.0.1 connection-failure fallback.
    /// </summary>
    private async Task<HttpResponseMessage> GetWithFallbackAsync(string endpoint)
    {
        // Applies the same localhost retry and ServerUrl rewrite as the POST helper, only for GET
        // requests.
        try
        {
            return await _http.GetAsync(ServerUrl + endpoint);
        }
        catch (Exception) when (ServerUrl.Contains("localhost"))
        {
            var altUrl = ServerUrl.Replace("localhost", "127.0.0.1");
            var res = await _http.GetAsync(altUrl + endpoint);
            ServerUrl = altUrl;
            return res;
        }
    }

    /// <summary>
    /// GET <c>/api/health/version</c>. Returns null on any error or non-success status
    /// (treated as "no version info yet").
    /// </summary>
    public async Task<VersionInfoDto> GetHealthVersionAsync()
    {
        // A non-success status falls through to null without logging. Exceptions, including JSON
        // parse errors, are logged and also yield null, and a body of "null" deserializes to null
        // as well.
        try
        {
            var res = await GetWithFallbackAsync("/api/health/version");
            if (res.IsSuccessStatusCode)
            {
                var json = await res.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<VersionInfoDto>(json, _jsonOptions);
            }
        }
        catch (Exception ex)
        {
            GD.Print($"[NetworkClient] /api/health/version check skipped ({ex.Message}).");
        }
        return null;
    }



    /// <summary>
    /// Why the most recent <see cref="CheckClientUpdateAsync"/> call returned null without a
    /// release (verification failure, network error, etc.) — null on success/no-release.
    /// Lets the launcher log the actual cause instead of claiming an update exists.
    /// </summary>
    public string LastClientUpdateCheckFailure { get; private set; }

    /// <summary>
    /// GET <c>/api/client/manifest?platform=windows&amp;build=&lt;our build&gt;</c> and verify the
    /// signed release against the trusted-key/revocation state. Returns null on any error,
    /// non-success status, or verification failure; never throws.
    /// </summary>
    public async Task<VerifiedClientUpdateInfo> CheckClientUpdateAsync()
    {
        // Reset on entry so a failure code from an earlier call does not survive a successful
        // check.
        LastClientUpdateCheckFailure = null;
        try
        {
            // The platform in the query is fixed to windows; GetCurrentOs is not consulted here.
            var url = $"/api/client/manifest?platform=windows&build={VersionInfo.ClientBuild}";
            var res = await GetWithFallbackAsync(url);
            if (!res.IsSuccessStatusCode)
            {
                // For example, a 404 is stored as "HTTP 404".
                LastClientUpdateCheckFailure = $"HTTP {(int)res.StatusCode}";
                GD.Print($"[NetworkClient] Client update check returned {LastClientUpdateCheckFailure}.");
                return null;
            }

            var json = await res.Content.ReadAsStringAsync();
            var check = JsonSerializer.Deserialize<ClientUpdateCheckResponse>(json, _jsonOptions);
            if (check == null)
            {
                LastClientUpdateCheckFailure = "BAD_RESPONSE";
                GD.PrintErr($"[NetworkClient] Client update check failed ({LastClientUpdateCheckFailure}): deserialized response was null.");
                return null;
            }
            // HasRelease false == "no release for your platform, or you're current";
            // return the response without verification since there is no signed
            // envelope to verify.
            if (!check.HasRelease) return new VerifiedClientUpdateInfo(check, null);
            // HasRelease=true with no envelope is treated as a failure, not as "no update".
            if (string.IsNullOrWhiteSpace(check.EnvelopeJson))
            {
                LastClientUpdateCheckFailure = "EMPTY_ENVELOPE";
                GD.PrintErr($"[NetworkClient] Client update check had HasRelease=true but empty EnvelopeJson ({LastClientUpdateCheckFailure}); ignoring.");
                return null;
            }

            // Full signed-release verification against the trusted keys and revoked key ids.
            var trust = ManifestVerifier.LoadTrustState();
            // VerifyAndParse reports success as a bool and hands back either the parsed manifest
            // or a rejection text through its out parameters.
            if (!ClientReleaseRules.VerifyAndParse(
                    check.EnvelopeJson,
                    trust.TrustedKeys,
                    out var verifiedManifest,
                    out var rejection,
                    trust.RevokedKeyIds))
            {
                var rejectionText = rejection ?? string.Empty;
                // The case-insensitive substring tests run in order and the first match wins. A
                // text containing both "revoked" and "signature" maps to KEY_REVOKED, and a null
                // rejection becomes "" and maps to MANIFEST_INVALID.
                var failureCode = rejectionText.Contains("not trusted", StringComparison.OrdinalIgnoreCase)
                    ? "KEY_UNTRUSTED"
                    : rejectionText.Contains("revoked", StringComparison.OrdinalIgnoreCase)
                        ? "KEY_REVOKED"
                        : rejectionText.Contains("signature", StringComparison.OrdinalIgnoreCase)
                            ? "SIG_INVALID"
                            : "MANIFEST_INVALID";
                LastClientUpdateCheckFailure = failureCode;
                GD.PrintErr($"[NetworkClient] Signed client release verification failed [{failureCode}] ({rejection}); ignoring update info.");
                return null;
            }

            // Returns both the raw server response and the manifest that passed verification.
            return new VerifiedClientUpdateInfo(check, verifiedManifest);
        }
        catch (ContentTransportSecurityException secEx)
        {
            // Transport security failure on the configured base URL: log it as a typed
            // failure so it is distinguishable from an ordinary connection error.
            LastClientUpdateCheckFailure = "TLS_PIN";
            // This catch is listed before the general Exception catch so transport security
            // failures get their own TLS_PIN code.
            GD.PrintErr($"[NetworkClient] Client update check skipped [{LastClientUpdateCheckFailure}] ({secEx.Message}).");
            return null;
        }
        catch (TaskCanceledException tcEx)
        {
            // HttpClient timeouts surface as TaskCanceledException, so they are recorded as
            // TIMEOUT rather than NETWORK.
            LastClientUpdateCheckFailure = "TIMEOUT";
            GD.Print($"[NetworkClient] Client update check skipped [{LastClientUpdateCheckFailure}] ({tcEx.Message}).");
            return null;
        }
        catch (HttpRequestException httpEx)
        {
            LastClientUpdateCheckFailure = "NETWORK";
            GD.Print($"[NetworkClient] Client update check skipped [{LastClientUpdateCheckFailure}] ({httpEx.Message}).");
            return null;
        }
        catch (Exception ex)
        {
            // Anything else keeps its exception type name; for example, a malformed body gives
            // "ERROR JsonException".
            LastClientUpdateCheckFailure = $"ERROR {ex.GetType().Name}";
            GD.Print($"[NetworkClient] Client update check skipped [{LastClientUpdateCheckFailure}] ({ex.Message}).");
            return null; // Silent check - don't break login over this
        }
    }

    // ----- Auth -----
    public async Task<AuthResponse> RegisterAsync(string username, string password, string displayName)
    {
        // The request carries the OS name, version string and numeric build next to the
        // credentials. Only a parsed result with Success=true changes session state.
        try
        {
            var req = new RegisterRequest
            {
                Username = username, Password = password, DisplayName = displayName,
                ClientOs = GetCurrentOs(), ClientVersion = ClientVersion, ClientBuild = VersionInfo.ClientBuild
            };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/auth/register", content);
            var json = await res.Content.ReadAsStringAsync();
            // A malformed body throws JsonException, which the general catch reports as
            // "Connection error: …".
            var result = JsonSerializer.Deserialize<AuthResponse>(json, _jsonOptions);
            if (result != null && result.Success)
            {
                // Username and SetAuth come before StartWebSocket and the flush, so both start
                // with the token and Authorization header already set.
                Username = username;
                SetAuth(result.Token, result.PlayerId, result.DisplayName, result.Role, result.Permissions);
                StartWebSocket();
                // Not awaited, so registration returns without waiting for the queued events. It
                // receives the shared _http, which now carries the Bearer header.
                ContentTransport.FlushQueuedEventsAsync(_http, ServerUrl);
            }
            // A result with Success=false is returned unchanged with session state untouched; only
            // a null parse gets the fixed failure message.
            return result ?? new AuthResponse { Success = false, Message = "Failed to parse response." };
        }
        catch (ContentTransportSecurityException secEx)
        {
            // Transport security failure: surface as a normal failed login.
            return new AuthResponse { Success = false, Message = secEx.PlayerFacingMessage };
        }
        catch (Exception ex)
        {
            // Include the server URL so connection failures (e.g. server
            // offline / wrong port) are diagnosable from the login screen.
            return new AuthResponse { Success = false, Message = $"Connection error: {ex.Message} ({ServerUrl})" };
        }
    }



    /// <summary>
    /// Follows the same flow as RegisterAsync with an optional two-factor code, which is sent as
    /// null when the caller omits it.
    /// </summary>
    public async Task<AuthResponse> LoginAsync(string username, string password, string twoFactorCode = null)
    {
        try
        {
            var req = new LoginRequest
            {
                Username = username, Password = password, TwoFactorCode = twoFactorCode,
                ClientOs = GetCurrentOs(), ClientVersion = ClientVersion, ClientBuild = VersionInfo.ClientBuild
            };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await PostWithFallbackAsync("/api/auth/login", content);
            var json = await res.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<AuthResponse>(json, _jsonOptions);
            // Same success path as registration: store the username and auth, start the socket,
            // then flush queued events without awaiting.
            if (result != null && result.Success)
            {
                Username = username;
                SetAuth(result.Token, result.PlayerId, result.DisplayName, result.Role, result.Permissions);
                StartWebSocket();
                ContentTransport.FlushQueuedEventsAsync(_http, ServerUrl);
            }
            return result ?? new AuthResponse { Success = false, Message = "Failed to parse response." };
        }
        catch (ContentTransportSecurityException secEx)
        {
            // Returns the exception's player-facing text instead of its Message.
            return new AuthResponse { Success = false, Message = secEx.PlayerFacingMessage };
        }
        catch (Exception ex)
        {
            return new AuthResponse { Success = false, Message = $"Connection error: {ex.Message} ({ServerUrl})" };
        }
    }

    /// <summary>
    /// Public so a session can be set without going through login. A null or empty role becomes
    /// "Player" and null permissions become an empty list. The token is placed on the shared _http
    /// headers, so every later request from this node carries it.
    /// </summary>
    public void SetAuth(string token, int playerId, string displayName, string role = "Player", List<string> permissions = null)
    {
        AuthToken = token;
        PlayerId = playerId;
        DisplayName = displayName;
        // For example, role "" or null is stored as "Player", which HasPermission does not treat
        // as Admin.
        Role = string.IsNullOrEmpty(role) ? "Player" : role;
        Permissions = permissions ?? new List<string>();
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Posts directly through _http, with no localhost fallback. Local session state is cleared
    /// whether the request succeeds, fails or throws, and Success=true is returned in every case.
    /// </summary>
    public async Task<GenericResponse> LogoutAsync()
    {
        try
        {
            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/auth/logout", content);
            // Disconnect and the clearing run before the body is read, so the local session is
            // gone even if reading or parsing then throws. In that case the catch block clears
            // again and still reports success.
            Disconnect();
            AuthToken = "";
            PlayerId = 0;
            Username = "";
            DisplayName = "";
            // With the header removed, later requests from _http go out unauthenticated.
            _http.DefaultRequestHeaders.Authorization = null;

            var json = await res.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions);
            // A body that parses to null still counts as a successful logout.
            return result ?? new GenericResponse { Success = true };
        }
        catch (Exception ex)
        {
            Disconnect();
            AuthToken = "";
            PlayerId = 0;
            Username = "";
            DisplayName = "";
            _http.DefaultRequestHeaders.Authorization = null;
            return new GenericResponse { Success = true, Message = ex.Message };
        }
    }

    /// <summary>
    /// Cancels the socket token source, starts the close handshake only when the socket is Open,
    /// then disposes it and clears _ws so IsServerConnected turns false. CallDeferred queues the
    /// status update for the engine's idle time instead of calling it inline, and every exception
    /// in the sequence is swallowed.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            if (_wsCts != null) _wsCts.Cancel();
            if (_ws != null && _ws.State == WebSocketState.Open)
            {
                // The close task is discarded with "_ =", so Disconnect returns without waiting
                // for the handshake.
                _ = _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client logoff", CancellationToken.None);
            }
            _ws?.Dispose();
            _ws = null;
            CallDeferred(nameof(EmitConnectionStatus), false);
        }
        catch { }
    }

    // ----- Game state -----
    public async Task<GameStateDto> FetchGameStateAsync()
    {
        // All failures return null, so callers cannot tell them apart from the value alone. Only
        // 401 and thrown exceptions also queue a disconnected status.
        try
        {
            var res = await GetWithFallbackAsync("/api/game/state");
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                GD.PrintErr("[NetworkClient] Unauthorized/session expired fetching game state.");
                CallDeferred(nameof(EmitConnectionStatus), false);
                return null;
            }
            // Other error statuses, such as 500, return null silently and do not touch the
            // connection status.
            if (!res.IsSuccessStatusCode) return null;

            var json = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GameStateDto>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            GD.PrintErr("[NetworkClient] FetchGameStateAsync error: " + ex.Message);
            CallDeferred(nameof(EmitConnectionStatus), false);
            return null;
        }
    }

    // Player-facing text for the HTTP statuses the client treats as control-flow (401/429),
    // so raw status codes/JSON don't leak into player-facing messages.
    // Static: pure function of its argument, no instance state or network access.
    private static string FormatHttpStatusMessage(System.Net.HttpStatusCode statusCode)
    {
        // For example, 401 maps to the session-expired text, 429 to the rate-limit text, and 503
        // to "Server error (503).".
        return statusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Your session expired. Please log in again.",
            System.Net.HttpStatusCode.TooManyRequests => "Too many requests. Wait a moment.",
            _ => $"Server error ({(int)statusCode}).",
        };
    }

    // Centralizes the "read response body, parse GenericResponse, default-fail on empty/
    // unparseable body" boilerplate shared by UpgradeBuildingAsync and TrainTroopsAsync.
    private async Task<GenericResponse> ParseGenericResponseAsync(HttpResponseMessage res)
    {
        // A non-empty body that parses is returned as-is, even when the status is an error.
        // Exceptions from reading the body are not caught here and propagate to the caller's own
        // catch.
        var json = await res.Content.ReadAsStringAsync();

        // An empty or whitespace body gets status-based text; a 401 with no body, for example,
        // yields "Your session expired. Please log in again.".
        if (string.IsNullOrWhiteSpace(json))
            return new GenericResponse { Success = false, Message = FormatHttpStatusMessage(res.StatusCode) };

        try
        {
            return JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions)
                ?? new GenericResponse { Success = false, Message = FormatHttpStatusMessage(res.StatusCode) };
        }
        // Malformed JSON body.
        catch (System.Text.Json.JsonException)
        {
            // Only JsonException is caught, so a malformed body gets the same status-based text as
            // an empty one.
            return new GenericResponse { Success = false, Message = FormatHttpStatusMessage(res.StatusCode) };
        }
    }

    /// <summary>
    /// Posts straight through _http with no localhost fallback, then relies on
    /// ParseGenericResponseAsync for status-aware failure messages.
    /// </summary>
    public async Task<GenericResponse> UpgradeBuildingAsync(int buildingId, BuildingType type)
    {
        try
        {
            var req = new UpgradeBuildingRequest { BuildingId = buildingId, BuildingType = type };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/upgrade", content);
            // Any exception, including one raised while reading the body, is reported by the catch
            // below as Success=false with the raw exception message.
            return await ParseGenericResponseAsync(res);
        }
        catch (Exception ex)
        {
            return new GenericResponse { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// The count is sent as UnitCount. A null troopType is serialized as null, with no client-side
    /// default.
    /// </summary>
    public async Task<GenericResponse> TrainTroopsAsync(int buildingId, BuildingType type, int count, TroopType? troopType = null)
    {
        try
        {
            var req = new TrainTroopsRequest { BuildingId = buildingId, BuildingType = type, UnitCount = count, TroopType = troopType };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/train", content);
            return await ParseGenericResponseAsync(res);
        }
        catch (Exception ex)
        {
            return new GenericResponse { Success = false, Message = ex.Message };
        }
    }


    /// <summary>
    /// The body is deserialized directly, so a null parse yields a default-constructed
    /// GenericResponse instead of an explicit failure. An empty or malformed body throws and is
    /// reported with the exception message, not with status-based text.
    /// </summary>
    public async Task<GenericResponse> UpgradeScoutLevelAsync(bool instant = false)
    {
        try
        {
            var req = new UpgradeScoutRequest { Instant = instant };
            var json = JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/upgrade-scout", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// Sends the building's id, its type and the new float coordinates as NewX and NewY.
    /// </summary>
    public async Task<GenericResponse> MoveBuildingAsync(int buildingId, BuildingType type, float x, float y)
    {
        try
        {
            var req = new MoveBuildingRequest { BuildingId = buildingId, BuildingType = type, NewX = x, NewY = y };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/move-building", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// Takes no building id, only the type and position (sent as PosX and PosY).
    /// </summary>
    public async Task<GenericResponse> ConstructBuildingAsync(BuildingType type, float x, float y)
    {
        try
        {
            var req = new ConstructBuildingRequest { BuildingType = type, PosX = x, PosY = y };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/construct-building", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// The wall is picked only by its layer number.
    /// </summary>
    public async Task<GenericResponse> RepairWallAsync(int layer)
    {
        try
        {
            var req = new RepairWallRequest { Layer = layer };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/repair-wall", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// As with repair, the wall is addressed by its layer number alone.
    /// </summary>
    public async Task<GenericResponse> UpgradeWallAsync(int layer)
    {
        try
        {
            var req = new UpgradeWallRequest { Layer = layer };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/upgrade-wall", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// The position string is sent exactly as given; it is not checked on the client.
    /// </summary>
    public async Task<GenericResponse> SetGatePositionAsync(int layer, string position)
    {
        try
        {
            var req = new SetGatePositionRequest { Layer = layer, Position = position };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/set-gate-position", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// Sends the tier and the start and end coordinates of the line as integers, in the order they
    /// are passed.
    /// </summary>
    public async Task<GenericResponse> BuildWallLineAsync(int layer, int tier, int startX, int startY, int endX, int endY)
    {
        try
        {
            var req = new BuildWallLineRequest { Layer = layer, Tier = tier, StartX = startX, StartY = startY, EndX = endX, EndY = endY };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/walls/build-line", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// The click coordinates default to 0,0 when the caller does not supply a click point.
    /// </summary>
    public async Task<GenericResponse> PlaceGateOnSegmentAsync(int segmentId, int clickX = 0, int clickY = 0)
    {
        try
        {
            var req = new PlaceGateOnSegmentRequest { SegmentId = segmentId, ClickX = clickX, ClickY = clickY };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/walls/place-gate", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// The segment is addressed by its id alone.
    /// </summary>
    public async Task<GenericResponse> DemolishWallSegmentAsync(int segmentId)
    {
        try
        {
            var req = new DemolishWallSegmentRequest { SegmentId = segmentId };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/walls/demolish", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    /// <summary>
    /// The layer argument is sent as WallLayer, together with the tower slot.
    /// </summary>
    public async Task<GenericResponse> UpgradeCityTowerAsync(int layer, int slot)
    {
        try
        {
            var req = new BuildOrUpgradeTowerRequest { WallLayer = layer, Slot = slot };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/walls/upgrade-tower", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }

    // Asks alliance/clan members for help, e.g. repairing this player's castle walls.
    // TargetLayer only matters for CastleRepair.
    public async Task<GenericResponse> RequestAllianceHelpAsync(string requestType = "CastleRepair", int targetLayer = 0)
    {
        try
        {
            // targetLayer is always sent, defaulting to 0, even for request types other than
            // CastleRepair.
            var req = new RequestAllianceHelpRequest { RequestType = requestType, TargetLayer = targetLayer };
            var content = new StringContent(JsonSerializer.Serialize(req), Encoding.UTF8, "application/json");
            var res = await _http.PostAsync(ServerUrl + "/api/game/alliance-help/request", content);
            var resJson = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(resJson, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception ex) { return new GenericResponse { Success = false, Message = ex.Message }; }
    }
}
