/*
 * Keeps a client-wide list of content events that survives restarts: the static constructor
 * reloads it from a JSON file in the Godot user data folder, and each change made under the lock
 * rewrites that file. RecordPackEvent and RecordTimeToPlay stamp the platform, client build and
 * UTC time onto an event and pass it to Enqueue, which holds the list at 200 entries.
 * FlushQueueAsync posts up to 50 of the oldest events to the server's telemetry endpoint and
 * removes them only after a success status, so an event stays queued until the server accepts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content;

/// <summary>
/// Thread-safe, persistent telemetry queue for artifact events, retry/resume metrics,
/// cache destruction logs, and time-to-playtime (launch-to-play) timings.
/// </summary>
public static class ContentTelemetryQueue
{
    /// <summary>
    /// Guards _queue for every read and change; SaveQueueToDisk is only called while this lock is
    /// held, so two file writes from this class never overlap.
    /// </summary>
    private static readonly object _sync = new();
    private static readonly List<ContentClientEventDto> _queue = [];

    private const string QueueFileName = "content_telemetry_queue.json";
    /// <summary>
    /// Upper bound on _queue; Enqueue removes one entry before adding whenever the count has
    /// reached it.
    /// </summary>
    private const int MaxQueuedEvents = 200;

    /// <summary>
    /// Runs once before the class is first used, so persisted events are back in the list before
    /// any Enqueue or flush sees it.
    /// </summary>
    static ContentTelemetryQueue()
    {
        LoadQueueFromDisk();
    }

    public static void Enqueue(ContentClientEventDto evt)
    {
        if (evt is null) return;

        lock (_sync)
        {
            // Cap queue size to prevent disk/memory bloat under persistent failures
            if (_queue.Count >= MaxQueuedEvents)
            {
                // Drop older success logs first
                var oldSuccessIndex = _queue.FindIndex(e => e.Success && e.SecurityCode == null);
                // Example: with 200 queued, index 0 a failed event and index 3 a success with no
                // security code, index 3 is removed and the new event appended, keeping 200; with
                // no such success, the oldest entry at index 0 goes instead.
                if (oldSuccessIndex >= 0)
                {
                    _queue.RemoveAt(oldSuccessIndex);
                }
                else
                {
                    _queue.RemoveAt(0);
                }
            }
            _queue.Add(evt);
            // The whole list is rewritten on each enqueue, so the file matches memory after every
            // addition.
            SaveQueueToDisk();
        }
    }

    public static void RecordPackEvent(
        string eventType,
        int manifestVersion,
        string? packId,
        int? packVersion,
        ContentStage stage,
        bool success,
        long bytesTransferred = 0,
        long durationMs = 0,
        bool cacheHit = false,
        ContentSecurityCode? securityCode = null,
        string? diagnosticSummary = null)
    {
        // Platform and build are read when the event is recorded, not when it is flushed.
        var platform = ContentStreamingService.DetectRuntimePlatform();
        var build = Kingdom.Shared.Versioning.VersionInfo.ClientBuild;

        Enqueue(new ContentClientEventDto(
            Guid.NewGuid(),
            eventType,
            manifestVersion,
            platform,
            build,
            DateTime.UtcNow,
            packId,
            packVersion,
            stage,
            securityCode,
            success,
            BytesTransferred: bytesTransferred,
            DurationMs: durationMs,
            CacheHit: cacheHit,
            DiagnosticSummary: diagnosticSummary
        ));
    }

    /// <summary>
    /// Records the elapsed time-to-playable after the game's core content is installed and ready.
    /// </summary>
    public static void RecordTimeToPlay(int manifestVersion, long durationMs, bool success = true, string? note = null)
    {
        var platform = ContentStreamingService.DetectRuntimePlatform();
        var build = Kingdom.Shared.Versioning.VersionInfo.ClientBuild;

        Enqueue(new ContentClientEventDto(
            Guid.NewGuid(),
            "launch_to_play",
            manifestVersion,
            platform,
            build,
            DateTime.UtcNow,
            null,
            null,
            null,
            null,
            success,
            0,
            durationMs,
            false,
            note
        ));
    }

    /// <summary>
    /// Uploads the queued client events to standard telemetry endpoints.
    /// Clears out confirmed events on a success status.
    /// </summary>
    public static async Task FlushQueueAsync(
        string baseUrl,
        string? authToken = null,
        CancellationToken cancellationToken = default)
    {
        List<ContentClientEventDto> batchToSend;
        lock (_sync)
        {
            if (_queue.Count == 0) return;
            // Copies the 50 oldest entries so the POST runs without holding the lock; events
            // enqueued during the request are not part of this batch.
            batchToSend = _queue.Take(50).ToList(); // Max 50 per batch call
        }

        var endpointUrl = baseUrl.TrimEnd('/') + "/api/content/telemetry";

        try
        {
            ContentTransport.EnforceEndpointUrlOrThrow(endpointUrl);
            using var http = ContentTransport.CreatePinnedHttpClient(TimeSpan.FromSeconds(10));
            if (!string.IsNullOrWhiteSpace(authToken))
            {
                http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
            }

            var payload = new ContentTelemetryBatchRequestDto(Guid.NewGuid(), batchToSend);
            var json = JsonSerializer.Serialize(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await http.PostAsync(endpointUrl, content, cancellationToken).ConfigureAwait(false);
            // A non-success status leaves the batch queued and logs nothing; only exceptions reach
            // the catch below.
            if (response.IsSuccessStatusCode)
            {
                lock (_sync)
                {
                    // Removal goes by RequestId, not position, because Enqueue may evict or append
                    // entries while the request is in flight. Example: 120 queued and 50 sent
                    // leaves 70, plus any added meanwhile.
                    var sentIds = new HashSet<Guid>(batchToSend.Select(e => e.RequestId));
                    _queue.RemoveAll(e => sentIds.Contains(e.RequestId));
                    SaveQueueToDisk();
                }
                GD.Print($"[ContentTelemetry] Successfully flushed {batchToSend.Count} event(s) to server.");
            }
        }
        catch (Exception ex)
        {
            // Keep in queue to be flushed later (offline/real-time mode)
            GD.Print($"[ContentTelemetry] Failed to flush telemetry batch: {ex.Message} (events kept in persistent queue)");
        }
    }

    private static void SaveQueueToDisk()
    {
        try
        {
            var filePath = ResolveQueueFilePath();
            var dir = Path.GetDirectoryName(filePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // Serializes the full list rather than a change set; callers hold _sync, so the list
            // cannot change mid-write.
            var json = JsonSerializer.Serialize(_queue);
            File.WriteAllText(filePath, json, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[ContentTelemetry] Could not persist queue to disk: {ex.Message}");
        }
    }

    private static void LoadQueueFromDisk()
    {
        try
        {
            var filePath = ResolveQueueFilePath();
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath, Encoding.UTF8);
                // A missing file leaves the list empty; a parse failure is only warned about, and
                // the next save overwrites the unreadable file with the in-memory list.
                var loaded = JsonSerializer.Deserialize<List<ContentClientEventDto>>(json);
                if (loaded != null)
                {
                    lock (_sync)
                    {
                        _queue.Clear();
                        _queue.AddRange(loaded);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            GD.PushWarning($"[ContentTelemetry] Could not load persisted queue: {ex.Message}");
        }
    }

    private static string ResolveQueueFilePath()
        => Path.Combine(OS.GetUserDataDir(), "content", QueueFileName);
}
