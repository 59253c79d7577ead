/*
 * Builds HTTP and WebSocket clients whose TLS handshakes are judged by
 * ValidateServerCertificateCallback against the active SPKI pins, and refuses endpoint URLs that
 * ContentTransportPolicy rejects. A URL refusal or a pin failure takes the same path: a
 * SecurityViolation event is queued, an error is logged and OnTransportSecurityError is raised.
 * Security and general telemetry events share one concurrent queue capped at 64, written to a JSON
 * file after each enqueue and reloaded once by EnsureInitialized, which both client factories call
 * first. FlushQueuedEventsAsync drains up to 32 events into one POST over a client the caller
 * supplies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared.Content;
using Environment = System.Environment;
using HttpClient = System.Net.Http.HttpClient;
using X509Certificate = System.Security.Cryptography.X509Certificates.X509Certificate;

namespace Kingdom.Client.Content;

/// <summary>
/// Centralized .NET two-way transport security & offline telemetry queue.
/// Enacts SPKI SHA-256 public key pinning and TLS 1.2+ enforcement natively
/// via standard .NET SocketsHttpHandler.
/// </summary>
public static class ContentTransport
{
    /// <summary>
    /// Godot virtual path; ResolvePendingEventsPhysicalPath turns it into a file path or falls back
    /// to the ApplicationData folder.
    /// </summary>
    private const string PendingSecurityEventsVirtualPath = "user://content/pending_security_events.json";
    /// <summary>
    /// Cap on PendingEvents for every queued event, security or not: enqueueing drops the oldest,
    /// while loading from disk and re-queuing a failed batch skip entries past the cap.
    /// </summary>
    private const int MaxQueuedSecurityEvents = 64;

    private static readonly ConcurrentQueue<ContentClientEventDto> PendingEvents = new();
    private static readonly object FileLock = new();
    /// <summary>
    /// Set before the file is loaded, so later EnsureInitialized calls return at once and the file
    /// is read only on the first.
    /// </summary>
    private static bool _initialized;

    /// <summary>Last captured TLS pin validation failure result.</summary>
    public static TransportSecurityResult? LastTlsPinFailure { get; private set; }

    /// <summary>Server timestamp extracted from HTTP response Date headers for clock anchoring.</summary>
    private static DateTime? _latestPinnedServerDateUtc;
    /// <summary>
    /// Written only by RecordObservedServerDateHeader; stays null until a response with a Date
    /// header has been recorded.
    /// </summary>
    public static DateTime? LatestPinnedServerDateUtc => _latestPinnedServerDateUtc;

    /// <summary>Event emitted when an insecure URL is refused or TLS pinning fails.</summary>
    public static event Action<ContentSecurityCode, string, string>? OnTransportSecurityError;

    #region Initialization & Pre-Flight Configuration

    /// <summary>
    /// Initialize .NET transport and report pinning state once at startup.
    /// </summary>
    public static void EnsureInitialized()
    {
        if (_initialized)
            return;

        _initialized = true;
        LoadPersistedSecurityEvents();

        GD.Print(
            $"[ContentTransport] Active transport path: .NET SocketsHttpHandler + ClientWebSocket with " +
            $"TLS 1.2/1.3 & SPKI SHA-256 certificate pinning (DevMode={ContentSecurityConfig.IsDevBuild}, " +
            $"ActivePins={ContentSecurityConfig.GetActiveSpkiPins().Count}).");
    }

    /// <summary>
    /// Builds a native .NET pre-pinned HttpClient enforcing TLS 1.2+ and strict SPKI certificate evaluation.
    /// </summary>
    public static HttpClient CreatePinnedHttpClient(TimeSpan? timeout = null)
    {
        EnsureInitialized();

        // No automatic redirects or decompression, TLS 1.2 or 1.3 only, online revocation checks,
        // and pooled connections recycled every five minutes; the certificate callback decides
        // whether each handshake proceeds.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.Online,
                RemoteCertificateValidationCallback = ValidateServerCertificateCallback!
            }
        };

        // disposeHandler true ties the ContentSecurityHttpHandler wrapper's lifetime to the
        // returned client; the timeout is 30 seconds when none is given.
        return new HttpClient(new ContentSecurityHttpHandler(handler), disposeHandler: true)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Builds a native .NET pre-pinned ClientWebSocket enforcing TLS 1.2+ and strict SPKI certificate evaluation.
    /// </summary>
    public static ClientWebSocket CreatePinnedWebSocket(string wsUrl)
    {
        EnsureInitialized();
        // The URL is checked before the socket is built, so a refused URL throws without creating
        // one; the socket uses the same certificate callback as the HTTP client.
        EnforceEndpointUrlOrThrow(wsUrl);

        return new ClientWebSocket
        {
            Options =
            {
                RemoteCertificateValidationCallback = ValidateServerCertificateCallback!
            }
        };
    }

    #endregion

    #region Security Policy & Fail-Safe Enforcement

    /// <summary>
    /// Validates URL scheme and host strictly against ContentTransportPolicy.
    /// </summary>
    public static TransportSecurityResult ValidateUrlPolicy(string url, bool? allowDevPlaintextOverride = null)
    {
        // A null override falls back to the dev-build flag, which the policy receives as its
        // dev-mode switch.
        var devMode = allowDevPlaintextOverride ?? ContentSecurityConfig.IsDevBuild;
        return ContentTransportPolicy.ValidateEndpointUrl(url, devMode);
    }

    /// <summary>
    /// Enforces policy or throws ContentTransportSecurityException!
    /// </summary>
    public static void EnforceEndpointUrlOrThrow(string url, bool? allowDevPlaintextOverride = null)
    {
        var result = ValidateUrlPolicy(url, allowDevPlaintextOverride);
        if (!result.IsAllowed)
        {
            // A refusal without its own code is reported as TLS_PLAINTEXT_REFUSED, and missing
            // messages come from ContentDisplayNames.
            var code = result.SecurityCode ?? ContentSecurityCode.TLS_PLAINTEXT_REFUSED;
            var playerMsg = result.PlayerMessage ?? ContentDisplayNames.GetSecurityCodeMessage(code);
            var title = ContentDisplayNames.GetSecurityCodeTitle(code);

            // The event is queued and listeners are told before the throw, so the refusal is
            // recorded even when the caller catches everything, as RunLaunchSyncAsync and
            // TryFetchAndApplyKeyringAsync do.
            QueueSecurityEvent(code, result.DiagnosticSummary ?? $"Refused insecure URL: {url}");
            NotifySecurityError(code, title, playerMsg);
            throw new ContentTransportSecurityException(code, playerMsg, result.DiagnosticSummary, null);
        }
    }

    #endregion

    #region .NET Certificate Pinning Validation Callback

    /// <summary>
    /// Core SPKI SHA-256 certificate evaluation callback executed during .NET TLS handshake.
    /// </summary>
    public static bool ValidateServerCertificateCallback(
        object? sender,
        X509Certificate? certificate,
        X509Chain? chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        // Cleared at the start of each handshake, so after a passing one LastTlsPinFailure is null
        // again.
        LastTlsPinFailure = null;

        // A plain X509Certificate is wrapped as X509Certificate2 for the policy; a null
        // certificate stays null.
        X509Certificate2? cert2 = certificate as X509Certificate2 ?? (certificate != null ? new X509Certificate2(certificate) : null);
        var activePins = ContentSecurityConfig.GetActiveSpkiPins();
        var devMode = ContentSecurityConfig.IsDevBuild;

        var result = ContentTransportPolicy.EvaluateCertificatePinning(cert2, chain, sslPolicyErrors, activePins, devMode);

        if (!result.IsAllowed)
        {
            LastTlsPinFailure = result;
            // A pin failure without its own code is reported as PIN_MISMATCH.
            var code = result.SecurityCode ?? ContentSecurityCode.PIN_MISMATCH;
            var title = ContentDisplayNames.GetSecurityCodeTitle(code);
            var playerMsg = result.PlayerMessage ?? ContentDisplayNames.GetSecurityCodeMessage(code);

            QueueSecurityEvent(code, result.DiagnosticSummary);
            NotifySecurityError(code, title, playerMsg);

            // Returning false makes .NET abort the TLS handshake, so the pending request or
            // connect fails with an exception.
            return false;
        }

        return true;
    }

    #endregion

    #region Unified Server Clock Anchoring

    /// <summary>
    /// Extracts HTTP Date response headers to anchor client clock expiry for launcher sessions.
    /// </summary>
    public static void RecordObservedServerDateHeader(HttpResponseMessage response)
    {
        try
        {
            // Only a response with a Date header overwrites the stored value; any exception is
            // swallowed so recording cannot break the caller.
            if (response?.Headers?.Date != null)
            {
                _latestPinnedServerDateUtc = response.Headers.Date.Value.UtcDateTime;
            }
        }
        catch { }
    }

    #endregion

    #region Offline Telemetry & Security Batch Queue

    /// <summary>
    /// Enqueues a security violation telemetry event.
    /// </summary>
    public static void QueueSecurityEvent(
        ContentSecurityCode securityCode,
        string? diagnosticSummary = null,
        string? packId = null,
        int? packVersion = null,
        ContentStage? stage = null,
        int manifestVersion = 0)
    {
        // Security events always record a failure with no bytes, duration or cache hit, and the
        // summary is cut to 240 characters.
        var evt = new ContentClientEventDto(
            Guid.NewGuid(),
            "SecurityViolation",
            manifestVersion,
            NetworkClient.GetCurrentOs(),
            Kingdom.Shared.Versioning.VersionInfo.ClientBuild,
            DateTime.UtcNow,
            packId,
            packVersion,
            stage,
            securityCode,
            false,
            0L,
            0L,
            false,
            TruncateSummary(diagnosticSummary, 240));

        EnqueueEventInternal(evt);
    }

    /// <summary>
    /// Enqueues a content download or runtime telemetry event for offline delivery.
    /// </summary>
    public static void QueueTelemetryEvent(ContentClientEventDto evt)
    {
        if (evt == null) return;
        EnqueueEventInternal(evt);
    }

    /// <summary>
    /// Gets queued offline events snapshot for Inspector rendering.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ContentClientEventDto> GetQueuedEventsSnapshot()
    {
        // ToArray copies the queue at that moment, so callers can iterate while other threads
        // enqueue or dequeue.
        return PendingEvents.ToArray();
    }

    /// <summary>
    /// Flushes queued content telemetry events to the server over .NET HttpClient.
    /// </summary>
    public static async Task<int> FlushQueuedEventsAsync(HttpClient httpClient, string baseServerUrl, CancellationToken cancellationToken = default)
    {
        // Returns how many events the server accepted, or 0 when nothing was sent or the upload
        // failed.
        if (PendingEvents.IsEmpty || string.IsNullOrWhiteSpace(baseServerUrl))
            return 0;

        var batchList = new List<ContentClientEventDto>();
        // Events leave the queue before the POST, so two concurrent flushes cannot take the same
        // event.
        while (batchList.Count < 32 && PendingEvents.TryDequeue(out var item))
        {
            batchList.Add(item);
        }

        if (batchList.Count == 0) return 0;

        try
        {
            var request = new ContentTelemetryBatchRequestDto(Guid.NewGuid(), batchList);
            var json = JsonSerializer.Serialize(request, JsonOpts);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            var url = baseServerUrl.TrimEnd('/') + "/api/content/telemetry";
            using var response = await httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);

            // A 404 counts as delivered, so the batch is dropped when the server lacks the
            // endpoint; persisting then writes the queue without the sent events.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
            {
                PersistSecurityEvents();
                return batchList.Count;
            }

            throw new HttpRequestException($"Telemetry upload returned status {(int)response.StatusCode}.");
        }
        catch
        {
            // Failed events go back behind anything queued meanwhile, so order can change, and
            // those past the cap are lost; the file is not rewritten here. Example: 40 pending, 32
            // taken, 8 left; after a failure the 32 return behind the 8, giving 40.
            foreach (var item in batchList)
            {
                if (PendingEvents.Count < MaxQueuedSecurityEvents)
                    PendingEvents.Enqueue(item);
            }
        }

        return 0;
    }

    #endregion

    #region Helpers

    private static void EnqueueEventInternal(ContentClientEventDto evt)
    {
        // Drops the oldest events until there is room, then writes the whole queue to disk.
        // Example: with 64 queued, one is dequeued and the new event brings it back to 64.
        while (PendingEvents.Count >= MaxQueuedSecurityEvents && PendingEvents.TryDequeue(out _)) { }
        PendingEvents.Enqueue(evt);
        PersistSecurityEvents();
    }

    private static void NotifySecurityError(ContentSecurityCode code, string title, string playerMessage)
    {
        GD.PrintErr($"[ContentTransport] {code} ({title}): {playerMessage}");
        try
        {
            // A throwing subscriber is swallowed so it cannot break the URL check or certificate
            // callback that raised the event.
            OnTransportSecurityError?.Invoke(code, title, playerMessage);
        }
        catch { }
    }

    private static string TruncateSummary(string? text, int maxChars)
    {
        // Null or empty text is returned unchanged, so a missing summary stays null in the event.
        if (string.IsNullOrEmpty(text)) return text!;
        return text.Length > maxChars ? text.Substring(0, maxChars) : text;
    }

    private static string ResolvePendingEventsPhysicalPath()
    {
        try
        {
            var path = ProjectSettings.GlobalizePath(PendingSecurityEventsVirtualPath);
            if (!string.IsNullOrWhiteSpace(path) && !path.StartsWith("user://", StringComparison.OrdinalIgnoreCase))
                return path;
        }
        catch { }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "RichKingdoms", "content", "pending_security_events.json");
    }

    private static void LoadPersistedSecurityEvents()
    {
        lock (FileLock)
        {
            try
            {
                var physicalPath = ResolvePendingEventsPhysicalPath();
                // A missing or unreadable file leaves the queue unchanged; null entries and
                // entries past the cap are skipped.
                if (!File.Exists(physicalPath)) return;

                var json = File.ReadAllText(physicalPath, Encoding.UTF8);
                var events = JsonSerializer.Deserialize<List<ContentClientEventDto>>(json, JsonOpts);
                if (events == null) return;

                foreach (var evt in events)
                {
                    if (evt != null && PendingEvents.Count < MaxQueuedSecurityEvents)
                        PendingEvents.Enqueue(evt);
                }
            }
            catch { }
        }
    }

    private static void PersistSecurityEvents()
    {
        lock (FileLock)
        {
            try
            {
                var physicalPath = ResolvePendingEventsPhysicalPath();
                var dir = Path.GetDirectoryName(physicalPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Writes a snapshot of the whole queue as UTF-8 without a byte order mark;
                // FileLock keeps concurrent writers from interleaving.
                var snapshot = PendingEvents.ToArray();
                var json = JsonSerializer.Serialize(snapshot, JsonOpts);
                File.WriteAllText(physicalPath, json, new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>
    /// Shared by the file and the upload body, so both use the indented layout and reads match
    /// property names regardless of case; like the other static fields it is set before any method
    /// of the class runs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    #endregion
}
