/*
 * Wraps the game server's world, rally, scouting, chat, alliance-help, terrain and admin HTTP
 * endpoints, and runs the WebSocket receive loop that pushes live events into the Godot scene.
 * Every HTTP method posts or gets JSON through the shared _http client at ServerUrl and parses
 * with _jsonOptions, turning failures into an empty list, null or a failed GenericResponse instead
 * of throwing. StartWebSocket needs AuthToken to be set first; its loop runs on a thread-pool task
 * and hands each complete text message to HandleWebSocketMessage. That method only parses and
 * routes, using CallDeferred so the Dispatch methods raise the client's events on the main thread.
 * _ExitTree cancels the socket token and disposes both connections.
 */
using Godot;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Kingdom.Shared;
using System.Collections.Generic;
using Kingdom.Shared.Alliances;

public partial class NetworkClient : Node
{
    /// <summary>
    /// Reads the response body whatever the status code, so an error payload from the server
    /// becomes the result. A body that deserializes to null yields a default GenericResponse, and
    /// any thrown exception becomes Success false carrying the exception's message.
    /// </summary>
    public async Task<GenericResponse> SendAllianceHelpAsync(int helpRequestId)
    {
        try
        {
            var payload = new SendAllianceHelpRequest { HelpRequestId = helpRequestId };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ServerUrl + "/api/game/alliance-help/send", content);
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception e)
        {
            return new GenericResponse { Success = false, Message = e.Message };
        }
    }

    /// <summary>
    /// A non-success status, a null JSON body and any exception all give an empty list, so callers
    /// cannot tell "no requests" apart from a failed call.
    /// </summary>
    public async Task<List<AllianceHelpDto>> GetAllianceHelpListAsync()
    {
        try
        {
            var response = await _http.GetAsync(ServerUrl + "/api/game/alliance-help/list");
            if (!response.IsSuccessStatusCode) return new List<AllianceHelpDto>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<AllianceHelpDto>>(json, _jsonOptions) ?? new List<AllianceHelpDto>();
        }
        catch { return new List<AllianceHelpDto>(); }
    }
    /// <summary>
    /// Follows the same pattern as the alliance-help list: an empty list stands in for every
    /// failure, so a map built from it simply shows no nodes.
    /// </summary>
    public async Task<List<WorldNodeDto>> GetWorldNodesAsync()
    {
        try
        {
            var response = await _http.GetAsync(ServerUrl + "/api/world/nodes");
            if (!response.IsSuccessStatusCode) return new List<WorldNodeDto>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<WorldNodeDto>>(json, _jsonOptions) ?? new List<WorldNodeDto>();
        }
        catch { return new List<WorldNodeDto>(); }
    }

    /// <summary>
    /// A null troopBreakdown is replaced with an empty dictionary, so the serialized request always
    /// carries a breakdown object. heroIds and presetIndex are passed through unchanged, null
    /// included. The result is parsed from the body whatever the HTTP status.
    /// </summary>
    public async Task<GenericResponse> LaunchMarchAsync(
        int targetNodeId,
        int unitCount,
        MarchType marchType = MarchType.Attack,
        TroopType troopType = TroopType.Infantry,
        Dictionary<TroopType, int>? troopBreakdown = null,
        List<string>? heroIds = null,
        int? presetIndex = null)
    {
        try
        {
            var payload = new LaunchMarchRequest
            {
                TargetNodeId = targetNodeId,
                UnitCount = unitCount,
                MarchType = marchType,
                TroopType = troopType,
                TroopBreakdown = troopBreakdown ?? new Dictionary<TroopType, int>(),
                HeroIds = heroIds,
                PresetIndex = presetIndex
            };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ServerUrl + "/api/world/march", content);
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception e) { return new GenericResponse { Success = false, Message = e.Message }; }
    }

    /// <summary>
    /// Sends the target node and scout count. Results do not come back in this response; they
    /// arrive later as PvpScoutReport pushes over the WebSocket or through GetPvpScoutReportsAsync.
    /// </summary>
    public async Task<GenericResponse> ScoutCityAsync(int targetNodeId, int scoutCount)
    {
        try
        {
            var payload = new ScoutCityRequest
            {
                TargetNodeId = targetNodeId,
                ScoutCount = scoutCount
            };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ServerUrl + "/api/world/scout-city", content);
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception e) { return new GenericResponse { Success = false, Message = e.Message }; }
    }

    /// <summary>
    /// Fetches stored scout reports as a fallback to the pushed ones, returning an empty list on
    /// any failure.
    /// </summary>
    public async Task<List<PvpScoutReportDto>> GetPvpScoutReportsAsync()
    {
        try
        {
            var response = await _http.GetAsync(ServerUrl + "/api/world/scout-reports");
            if (!response.IsSuccessStatusCode) return new List<PvpScoutReportDto>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<PvpScoutReportDto>>(json, _jsonOptions) ?? new List<PvpScoutReportDto>();
        }
        catch { return new List<PvpScoutReportDto>(); }
    }

    /// <summary>
    /// prepSeconds defaults to 30 and is sent as PreparationSeconds. As in LaunchMarchAsync, a null
    /// breakdown becomes an empty dictionary.
    /// </summary>
    public async Task<GenericResponse> CreateRallyAsync(int targetNodeId, int unitCount, int prepSeconds = 30, TroopType troopType = TroopType.Infantry, Dictionary<TroopType, int>? troopBreakdown = null)
    {
        try
        {
            var payload = new CreateRallyRequest
            {
                TargetNodeId = targetNodeId,
                UnitCount = unitCount,
                PreparationSeconds = prepSeconds,
                TroopType = troopType,
                TroopBreakdown = troopBreakdown ?? new Dictionary<TroopType, int>()
            };

            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ServerUrl + "/api/world/rally/create", content);
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception e) { return new GenericResponse { Success = false, Message = e.Message }; }
    }

    /// <summary>
    /// Takes the same troop arguments as CreateRallyAsync but targets an existing rally by rallyId
    /// rather than a world node.
    /// </summary>
    public async Task<GenericResponse> JoinRallyAsync(int rallyId, int unitCount, TroopType troopType = TroopType.Infantry, Dictionary<TroopType, int>? troopBreakdown = null)
    {
        try
        {
            var payload = new JoinRallyRequest
            {
                RallyId = rallyId,
                UnitCount = unitCount,
                TroopType = troopType,
                TroopBreakdown = troopBreakdown ?? new Dictionary<TroopType, int>()
            };

            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ServerUrl + "/api/world/rally/join", content);
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception e) { return new GenericResponse { Success = false, Message = e.Message }; }
    }

    /// <summary>
    /// Returns an empty list on a non-success status, a null body or an exception.
    /// </summary>
    public async Task<List<RallyDto>> GetActiveRalliesAsync()
    {
        try
        {
            var response = await _http.GetAsync(ServerUrl + "/api/world/rallies");
            if (!response.IsSuccessStatusCode) return new List<RallyDto>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<RallyDto>>(json, _jsonOptions) ?? new List<RallyDto>();
        }
        catch { return new List<RallyDto>(); }
    }

    /// <summary>
    /// Polls the chat history over HTTP; new messages after that arrive through the ChatMessage
    /// WebSocket action.
    /// </summary>
    public async Task<List<ChatMessageDto>> GetChatMessagesAsync()
    {
        try
        {
            var response = await _http.GetAsync(ServerUrl + "/api/chat/messages");
            if (!response.IsSuccessStatusCode) return new List<ChatMessageDto>();
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<ChatMessageDto>>(json, _jsonOptions) ?? new List<ChatMessageDto>();
        }
        catch { return new List<ChatMessageDto>(); }
    }

    /// <summary>
    /// The response is ignored and errors are only logged, so a caller awaiting this task learns
    /// nothing about whether the message was accepted.
    /// </summary>
    public async Task SendChatMessageAsync(string message, string channel = "World")
    {
        try
        {
            var payload = new SendChatRequest { Message = message, Channel = channel };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            await _http.PostAsync(ServerUrl + "/api/chat/send", content);
        }
        catch (Exception ex) { GD.PrintErr($"[NetworkClient] SendChatMessage error: {ex.Message}"); }
    }

    /// <summary>
    /// Posts an empty JSON object and reads only the root "seed" property. A non-success status, a
    /// missing property, a non-integer value (GetInt32 throws) and a parse error all return null.
    /// </summary>
    public async Task<int?> RerollTerrainAsync()
    {
        try
        {
            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ServerUrl + "/api/city/reroll-terrain", content);
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("seed", out var seedElem))
                return seedElem.GetInt32();
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Works like RerollTerrainAsync but sends the capital id in the body and logs failures before
    /// returning null.
    /// </summary>
    public async Task<int?> RerollCapitalTerrainAsync(int capitalId)
    {
        try
        {
            var req = new RerollCapitalTerrainRequest(capitalId);
            var json = JsonSerializer.Serialize(req);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ServerUrl + "/api/capital/reroll-terrain", content);
            if (!response.IsSuccessStatusCode) return null;

            var respJson = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(respJson);
            if (doc.RootElement.TryGetProperty("seed", out var seedElem))
                return seedElem.GetInt32();
            return null;
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[NetworkClient] RerollCapitalTerrainAsync error: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Does nothing without a token. Otherwise it cancels any previous loop's token source, creates
    /// a new one and starts the connect-and-receive loop on a thread-pool task without awaiting it.
    /// </summary>
    public void StartWebSocket()
    {
        if (string.IsNullOrEmpty(AuthToken)) return;

        // Cancelling the old source aborts any ReceiveAsync already waiting on its token, so an
        // earlier loop exits through its catch and finally blocks.
        _wsCts?.Cancel();
        _wsCts = new CancellationTokenSource();

        Task.Run(async () =>
        {
            try
            {
                var wsBaseUrl = ServerUrl.Replace("http://", "ws://").Replace("https://", "wss://");

                // The token, OS and version strings are URL-escaped so that characters such as '&'
                // or '=' cannot break the query string.
                var wsUrlStr = $"{wsBaseUrl}/ws?token={Uri.EscapeDataString(AuthToken)}&clientOs={Uri.EscapeDataString(GetCurrentOs())}&clientVersion={Uri.EscapeDataString(ClientVersion)}&clientBuild={Kingdom.Shared.Versioning.VersionInfo.ClientBuild}";
                var wsUri = new Uri(wsUrlStr);
                _ws = Kingdom.Client.Content.ContentTransport.CreatePinnedWebSocket(wsUrlStr);

                await _ws.ConnectAsync(wsUri, _wsCts.Token);
                GD.Print("[NetworkClient] WebSocket connected!");
                // The loop runs off the main thread, so the connected event is queued with
                // CallDeferred rather than raised here.
                CallDeferred(nameof(EmitConnectionStatus), true);

                // Frames larger than the 16384-byte buffer are collected across several receives
                // into the memory stream until EndOfMessage.
                byte[] buffer = new byte[16384];
                using var ms = new System.IO.MemoryStream();

                while (_ws.State == WebSocketState.Open && !_wsCts.Token.IsCancellationRequested)
                {
                    // Resets the stream at the start of each message so fragments from the
                    // previous message are not mixed in.
                    ms.SetLength(0);
                    WebSocketReceiveResult result;

                    do
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), _wsCts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Takes the close reason from the frame first, then from the socket,
                            // then falls back to an empty string so StartsWith cannot throw.
                            var closeReason = result.CloseStatusDescription ?? _ws.CloseStatusDescription ?? string.Empty;
                            // A reason such as "UPDATE_REQUIRED:130" yields 130. With no colon, a
                            // non-numeric tail or a value of 0 or less, minBuild stays 122. The
                            // grace period passed on is 0.
                            if (closeReason.StartsWith("UPDATE_REQUIRED", StringComparison.OrdinalIgnoreCase))
                            {
                                var minBuild = 122;
                                var sep = closeReason.IndexOf(':');
                                if (sep >= 0 && int.TryParse(closeReason.Substring(sep + 1).Trim(), out var parsedBuild) && parsedBuild > 0)
                                    minBuild = parsedBuild;
                                CallDeferred(nameof(DispatchClientUpdateRequired), minBuild, 0);
                            }
                            // Answers the close with CancellationToken.None so the handshake can
                            // finish even if the loop's token is already cancelled. The return
                            // still runs the finally block, which reports the disconnect.
                            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                            return;
                        }
                        ms.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // Binary messages and empty text messages are dropped.
                    if (result.MessageType == WebSocketMessageType.Text && ms.Length > 0)
                    {
                        // GetBuffer avoids copying the data, but its array can be longer than the
                        // data written, so decoding is limited to ms.Length.
                        var rawJson = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                        HandleWebSocketMessage(rawJson);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation, network errors and connect failures all land here and are logged
                // as ordinary prints, not as errors.
                GD.Print($"[NetworkClient] WebSocket disconnected: {ex.Message}");
            }
            finally
            {
                // Runs on every exit path, clean close included, so listeners always get a false
                // status once the loop ends.
                CallDeferred(nameof(EmitConnectionStatus), false);
            }
        });
    }

    /// <summary>
    /// Runs on the main thread through CallDeferred from both ends of the receive loop.
    /// </summary>
    private void EmitConnectionStatus(bool connected)
    {
        OnConnectionStatusChanged?.Invoke(connected);
    }

    /// <summary>
    /// Called on the receive thread. It updates the server clock from every message's timestamp,
    /// then routes on Action. Most payloads are forwarded as raw JSON and parsed later on the main
    /// thread. Actions not listed here go to TryHandleAllianceWsMessage.
    /// </summary>
    private void HandleWebSocketMessage(string rawJson)
    {
        try
        {
            var wsMessage = JsonSerializer.Deserialize<WsMessage>(rawJson, _jsonOptions);
            if (wsMessage == null) return;

            UpdateServerTimeUtc(wsMessage.Timestamp);

            switch (wsMessage.Action)
            {
                case "StateUpdate":
                    CallDeferred(nameof(DispatchStateUpdate), wsMessage.PayloadJson);
                    break;
                case "BattleFinished":
                    CallDeferred(nameof(DispatchBattleFinished), wsMessage.PayloadJson);
                    break;
                case "MarchReturned":
                    // This payload is parsed here on the receive thread, so only two integers are
                    // queued. A null result sends nothing.
                    var marchInfo = JsonSerializer.Deserialize<MarchReturnedPayload>(wsMessage.PayloadJson, _jsonOptions);
                    if (marchInfo != null)
                    {
                        CallDeferred(nameof(DispatchMarchReturned), marchInfo.MarchId, marchInfo.TotalTroops);
                    }
                    break;
                case "ChatMessage":
                    CallDeferred(nameof(DispatchChatMessage), wsMessage.PayloadJson);
                    break;
                case "WorldMarchesUpdate":
                    CallDeferred(nameof(DispatchWorldMarches), wsMessage.PayloadJson);
                    break;
                case "WorldMapUpdated":
                    CallDeferred(nameof(DispatchWorldMapUpdated));
                    break;
                case "CampCleared":
                    try
                    {
                        // An empty payload is parsed as "{}". GetJsonInt tries "nodeId", "node_id"
                        // and then "id", defaulting to 0; for example {"node_id":42} clears node
                        // 42. A zero or negative id, or a parse error, triggers a full map refresh
                        // instead.
                        using var campClearedDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(wsMessage.PayloadJson) ? "{}" : wsMessage.PayloadJson);
                        var nodeId = GetJsonInt(campClearedDoc.RootElement, 0, "nodeId", "node_id", "id");
                        if (nodeId > 0)
                            CallDeferred(nameof(DispatchCampCleared), nodeId);
                        else
                            CallDeferred(nameof(DispatchWorldMapUpdated));
                    }
                    catch
                    {
                        CallDeferred(nameof(DispatchWorldMapUpdated));
                    }
                    break;
                case "CampSpawned":
                    CallDeferred(nameof(DispatchCampSpawned));
                    break;
                case "ResourceNodeTick":
                    // Parsed on the receive thread so only the node id and its current resource
                    // amount cross to the main thread. A null result is skipped.
                    var tickPayload = JsonSerializer.Deserialize<ResourceNodeTickPayload>(wsMessage.PayloadJson, _jsonOptions);
                    if (tickPayload != null)
                    {
                        CallDeferred(nameof(DispatchResourceNodeTick), tickPayload.NodeId, tickPayload.CurrentResources);
                    }
                    break;
                case "PvpScoutReport":
                    CallDeferred(nameof(DispatchPvpScoutReport), wsMessage.PayloadJson);
                    break;
                case "PvpScoutNotice":
                    CallDeferred(nameof(DispatchPvpScoutNotice), wsMessage.PayloadJson);
                    break;
                case "ClientUpdateRequired":
                    try
                    {
                        using var updateDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(wsMessage.PayloadJson) ? "{}" : wsMessage.PayloadJson);
                        // Missing keys fall back to 122 for the build and 300 for the grace
                        // seconds; camelCase names are tried before PascalCase ones.
                        var minBuild = GetJsonInt(updateDoc.RootElement, 122, "minBuild", "MinBuild");
                        var graceSeconds = GetJsonInt(updateDoc.RootElement, 300, "graceSeconds", "GraceSeconds");
                        CallDeferred(nameof(DispatchClientUpdateRequired), minBuild, graceSeconds);
                    }
                    catch
                    {
                        // A malformed payload still raises the update prompt, using the same
                        // defaults.
                        CallDeferred(nameof(DispatchClientUpdateRequired), 122, 300);
                    }
                    break;
                default:
                    // Any action not matched above, alliance or not, is passed on together with
                    // its raw payload.
                    TryHandleAllianceWsMessage(wsMessage.Action, wsMessage.PayloadJson);
                    break;
            }
        }
        catch (Exception e)
        {
            // A parse error drops just this message; the receive loop keeps running. Exceptions
            // inside the deferred Dispatch methods happen later on the main thread and are not
            // caught here.
            GD.PrintErr($"[NetworkClient] Error parsing WS message: {e.Message}");
        }
    }

    /// <summary>
    /// Shared by the UPDATE_REQUIRED close path, which passes 0 grace seconds, and by the
    /// ClientUpdateRequired message.
    /// </summary>
    private void DispatchClientUpdateRequired(int minBuild, int graceSeconds)
    {
        OnClientUpdateRequired?.Invoke(minBuild, graceSeconds);
    }

    /// <summary>
    /// A payload that deserializes to null raises no event.
    /// </summary>
    private void DispatchPvpScoutReport(string reportJson)
    {
        var report = JsonSerializer.Deserialize<PvpScoutReportDto>(reportJson, _jsonOptions);
        if (report != null) OnPvpScoutReportReceived?.Invoke(report);
    }

    private void DispatchPvpScoutNotice(string noticeJson)
    {
        var notice = JsonSerializer.Deserialize<PvpScoutNoticeDto>(noticeJson, _jsonOptions);
        if (notice != null) OnPvpScoutNoticeReceived?.Invoke(notice);
    }

    private void DispatchResourceNodeTick(int nodeId, double currentResources)
    {
        OnResourceNodeTick?.Invoke(nodeId, currentResources);
    }

    private void DispatchWorldMapUpdated()
    {
        OnWorldMapUpdated?.Invoke();
    }

    private void DispatchCampCleared(int nodeId)
    {
        OnCampCleared?.Invoke(nodeId);
    }

    /// <summary>
    /// Raises both events, so listeners that only handle general map updates also refresh when a
    /// camp appears.
    /// </summary>
    private void DispatchCampSpawned()
    {
        OnCampSpawned?.Invoke();
        OnWorldMapUpdated?.Invoke();
    }

    /// <summary>
    /// The state event is raised even when deserialization yields null. The server clock is also
    /// synced from the resources' last-calculated time when resources are present.
    /// </summary>
    private void DispatchStateUpdate(string stateJson)
    {
        var state = JsonSerializer.Deserialize<GameStateDto>(stateJson, _jsonOptions);
        if (state?.Resources != null)
        {
            UpdateServerTimeUtc(state.Resources.LastCalculatedAt);
        }
        OnStateReceived?.Invoke(state);
    }

    /// <summary>
    /// Payloads shaped like camp battles are handed to the camp handler and stop here. If the JSON
    /// cannot be parsed, the code falls through to normal handling. Reports with a blank TargetName
    /// raise no event.
    /// </summary>
    private void DispatchBattleFinished(string reportJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(reportJson);
            if (IsCampBattleWsPayload(doc.RootElement))
            {
                HandlePotentialCampBattleWsPayload(reportJson);
                return;
            }
        }
        catch
        {
            // Fall through to normal battle handling.
        }

        var report = JsonSerializer.Deserialize<BattleReportDto>(reportJson, _jsonOptions);
        if (report != null && !string.IsNullOrWhiteSpace(report.TargetName))
        {
            OnBattleFinished?.Invoke(report);
        }
    }

    private void DispatchMarchReturned(int marchId, int totalTroops)
    {
        OnMarchReturned?.Invoke(marchId, totalTroops);
    }

    /// <summary>
    /// Unlike the scout dispatchers, this raises the event even when deserialization returns null.
    /// </summary>
    private void DispatchChatMessage(string chatJson)
    {
        var msg = JsonSerializer.Deserialize<ChatMessageDto>(chatJson, _jsonOptions);
        OnChatMessageReceived?.Invoke(msg);
    }

    /// <summary>
    /// Raises the event with whatever deserialization returns, null included.
    /// </summary>
    private void DispatchWorldMarches(string marchesJson)
    {
        var marches = JsonSerializer.Deserialize<List<MarchDto>>(marchesJson, _jsonOptions);
        OnWorldMarchesUpdated?.Invoke(marches);
    }

    /// <summary>
    /// Shared by every admin call. A null payload is sent as "{}". Status codes 401, 403 and 404
    /// get fixed messages, and other failures include the status number and raw body. A successful
    /// empty body becomes Success true with "Action completed.", and any exception becomes a
    /// "Connection error" response.
    /// </summary>
    private async Task<GenericResponse> SendAdminRequestAsync(string endpoint, object? payload = null)
    {
        try
        {
            var content = payload != null
                ? new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
                : new StringContent("{}", Encoding.UTF8, "application/json");

            var res = await _http.PostAsync(ServerUrl + endpoint, content);
            var json = await res.Content.ReadAsStringAsync();

            if (!res.IsSuccessStatusCode)
            {
                if (res.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new GenericResponse { Success = false, Message = "Unauthorized: Session expired or invalid token." };
                }
                if (res.StatusCode == HttpStatusCode.Forbidden)
                {
                    return new GenericResponse { Success = false, Message = "Forbidden: Account lacks Admin privileges." };
                }
                if (res.StatusCode == HttpStatusCode.NotFound)
                {
                    return new GenericResponse { Success = false, Message = $"Endpoint {endpoint} not found (HTTP 404). Please ensure the latest server build is running." };
                }
                return new GenericResponse { Success = false, Message = $"Server returned HTTP {(int)res.StatusCode}: {json}" };
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return new GenericResponse { Success = true, Message = "Action completed." };
            }

            return JsonSerializer.Deserialize<GenericResponse>(json, _jsonOptions) ?? new GenericResponse();
        }
        catch (Exception e)
        {
            return new GenericResponse { Success = false, Message = "Connection error: " + e.Message };
        }
    }

    /// <summary>
    /// Sends an UpgradeBuildingRequest to the admin path instead of the regular upgrade endpoint.
    /// </summary>
    public async Task<GenericResponse> AdminInstantUpgradeBuildingAsync(int buildingId, BuildingType type)
    {
        var payload = new UpgradeBuildingRequest { BuildingId = buildingId, BuildingType = type };
        return await SendAdminRequestAsync("/api/game/admin/instant-upgrade", payload);
    }

    /// <summary>
    /// Sends the building id, type and level together in a single request.
    /// </summary>
    public async Task<GenericResponse> AdminSetBuildingLevelAsync(int buildingId, BuildingType type, int level)
    {
        var payload = new AdminSetBuildingLevelRequest { BuildingId = buildingId, BuildingType = type, Level = level };
        return await SendAdminRequestAsync("/api/game/admin/set-building-level", payload);
    }

    /// <summary>
    /// Takes no arguments, so the request body is "{}".
    /// </summary>
    public async Task<GenericResponse> AdminMaxAllBuildingsAsync()
    {
        return await SendAdminRequestAsync("/api/game/admin/max-all-buildings");
    }

    public async Task<GenericResponse> AdminMaxDefensesAsync()
    {
        return await SendAdminRequestAsync("/api/game/admin/max-defenses");
    }

    /// <summary>
    /// All five amounts are sent in every call, including any that are zero.
    /// </summary>
    public async Task<GenericResponse> AdminGiveResourcesAsync(double food, double wood, double stone, double iron, double diamonds)
    {
        var payload = new AdminGiveResourcesRequest { Food = food, Wood = wood, Stone = stone, Iron = iron, Diamonds = diamonds };
        return await SendAdminRequestAsync("/api/game/admin/give-resources", payload);
    }

    /// <summary>
    /// count is sent as the request's Troops field.
    /// </summary>
    public async Task<GenericResponse> AdminAddTroopsAsync(int count, TroopType troopType = TroopType.Infantry)
    {
        var payload = new AdminAddTroopsRequest { Troops = count, TroopType = troopType };
        return await SendAdminRequestAsync("/api/game/admin/add-troops", payload);
    }

    /// <summary>
    /// Reuses TrainTroopsRequest; a null troopType is sent as null.
    /// </summary>
    public async Task<GenericResponse> AdminInstantTrainAsync(BuildingType type, int count, TroopType? troopType = null)
    {
        var payload = new TrainTroopsRequest { BuildingType = type, UnitCount = count, TroopType = troopType };
        return await SendAdminRequestAsync("/api/game/admin/instant-train", payload);
    }

    public async Task<GenericResponse> AdminCompleteMarchesAsync()
    {
        return await SendAdminRequestAsync("/api/game/admin/complete-marches");
    }

    public async Task<GenericResponse> AdminResetCityAsync()
    {
        return await SendAdminRequestAsync("/api/game/admin/reset-city");
    }

    /// <summary>
    /// Every amount defaults to 0, and allianceId is sent as null unless one is given.
    /// </summary>
    public async Task<GenericResponse> AdminAllianceGiveResourcesAsync(long funds = 0, long food = 0, long wood = 0, long stone = 0, long iron = 0, long xp = 0, long honor = 0, bool refillDonations = false, int? allianceId = null)
    {
        var payload = new Kingdom.Shared.Alliances.AdminAllianceGiveResourcesRequest(funds, food, wood, stone, iron, xp, honor, refillDonations, allianceId);
        return await SendAdminRequestAsync("/api/game/admin/alliance/give-resources", payload);
    }

    /// <summary>
    /// Cancels first so the receive loop stops, then disposes the socket and the HTTP client. Later
    /// HTTP calls would throw ObjectDisposedException, which their catch blocks turn into failure
    /// results.
    /// </summary>
    public override void _ExitTree()
    {
        _wsCts?.Cancel();
        _ws?.Dispose();
        _http?.Dispose();
    }
}
