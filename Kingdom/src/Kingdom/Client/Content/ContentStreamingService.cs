using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Kingdom.Shared.Content;
using HttpClient = System.Net.Http.HttpClient;

namespace Kingdom.Client.Content;

/// <summary>
/// Management module for streaming online content packs.
/// Coordinates background pack syncing on game launch, performing server-side checks,
/// and orchestrating background downloading and staging of optional content packs.
/// </summary>
public static class ContentStreamingService
{
    /// <summary>Manifest GET must not wait for full pack downloads.</summary>
    private const int ManifestFetchTimeoutSeconds = 15;

    /// <summary>Downloads larger than 100 MB require explicit player confirmation.</summary>
    public const long LargeDownloadConfirmThresholdBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Fires on the pack-download thread after each progress chunk (require main-thread marshal in UI).
    /// </summary>
    public static event System.EventHandler<PackProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Fires once after all required packs are installed and display caches are refreshed.
    /// </summary>
    public static event System.Action? RequiredPacksReady;

    /// <summary>
    /// Runs the launch sync in a fixed order: local activation and cache check, keyring, manifest,
    /// build gate, required and soft installs, then optional staging. Any failure returns a result
    /// with Succeeded false rather than throwing, except for exceptions from downstream calls
    /// outside the try blocks.
    /// </summary>
    public static async Task<ContentLaunchSyncResult> RunLaunchSyncAsync(
        string baseUrl,
        string? clientPlatform = null,
        bool startOptionalBackgroundStaging = false,
        long bandwidthCapBytesPerSecond = 0,
        string? overrideRootDir = null,
        System.Func<long, Task<bool>>? confirmLargeDownloadAsync = null,
        CancellationToken cancellationToken = default)
    {
        // Timed from the very start so the launch_to_play event includes local activation, cache
        // checks and all downloads.
        var launchStopwatch = Stopwatch.StartNew();

        // Activate any optional pack staged on the previous session so this launch
        // displays with fresh content. Runs before manifest fetch — it is purely local.
        var activatedCount = ContentInstaller.ActivatePendingStagedOptionalPacksOnLaunch(
            ManifestVerifier.ResolveContentRootPhysicalDir(overrideRootDir));
        if (activatedCount > 0)
        {
            GD.Print($"[ContentStreaming] Activated {activatedCount} optional pack(s) staged from prior session.");
        }

        // A dirty report only warns here; launch continues and the manifest and install plan
        // decide what gets fetched again.
        var cacheIntegrityReport = CacheIntegrity.VerifyOnLaunch(overrideRootDir);
        if (!cacheIntegrityReport.IsClean)
        {
            GD.PushWarning(
                $"[ContentStreaming] Launch cache check marked {cacheIntegrityReport.DirtyPackIds.Count} pack(s) dirty: " +
                string.Join("; ", cacheIntegrityReport.TamperReasons));
        }

        // This single client, with its short timeout, serves the keyring, the manifest, every
        // required and soft pack download, and the final telemetry flush.
        using var http = ContentTransport.CreatePinnedHttpClient(TimeSpan.FromSeconds(ManifestFetchTimeoutSeconds));

        // Fetch and verify any signed keyring record from the server so that pack
        // and telemetry signatures can be verified under a server-controlled key set
        // (ADR 0018 forward-compat). A 404 leaves the local/fail-fast keyring in place.
        await TryFetchAndApplyKeyringAsync(http, baseUrl, overrideRootDir, cancellationToken).ConfigureAwait(false);

        var manifestUrl = baseUrl.TrimEnd('/') + "/api/content/manifest";
        string manifestJson;
        // Stays null when the response carries no Date header, and the verifier is then called
        // without a server time.
        DateTime? serverDateHeaderUtc = null;

        try
        {
            ContentTransport.EnforceEndpointUrlOrThrow(manifestUrl);
            using var response = await http.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false);

            // Capture server date for clock skew defense (falls back to network time inside VerifyAndAcceptEnvelope if skewed)
            if (response.Headers.Date.HasValue)
            {
                serverDateHeaderUtc = response.Headers.Date.Value.UtcDateTime;
            }

            // A 404 means there is no active manifest, not an outage. Passing an empty allow-list
            // to the cache deactivates every previously streamed pack, so the game runs on base
            // content only.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                GD.Print("[ContentStreaming] No active content manifest on server. Using base game content.");
                var removedNoManifest = CacheIntegrity.SetCurrentManifestAllowedPacks([]);
                return new ContentLaunchSyncResult
                {
                    Succeeded = true,
                    ManifestVersion = 0,
                    UsedCachedFallback = false,
                    IsOfflineAllowed = false,
                    DeactivatedStalePackIds = removedNoManifest
                };
            }

            // Any other non-success status throws here and takes the catch below, so it is treated
            // like an unreachable server.
            response.EnsureSuccessStatusCode();
            manifestJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // ADR 0020: launch sync MUST contact the authoritative server.
            // Offline play and unsigned cached fallbacks are forbidden — an
            // unreachable server otherwise hands Single-Player packs a bypass
            // through manifest tampering or stale caches.
            GD.PushError($"[ContentStreaming] Cannot reach authoritative server ({ex.Message}). Offline play is not permitted.");
            return new ContentLaunchSyncResult
            {
                Succeeded = false,
                UsedCachedFallback = false,
                IsOfflineAllowed = false,
                ErrorMessage =
                    $"Cannot connect to server ({ex.Message}). An active server connection is required to play."
            };
        }

        // Only a manifest that passes envelope verification goes on to the build gate. A null device clock
        // leaves the verifier to pick the current time, with the Date header captured above as a
        // cross-check.
        var envelopeVerification = ManifestVerifier.VerifyAndAcceptEnvelope(
            manifestJson,
            deviceClockUtcOverride: null,
            serverDateHeaderUtc,
            overrideRootDir: overrideRootDir);
        if (!envelopeVerification.IsValid || envelopeVerification.Manifest is null)
        {
            GD.PushError($"[ContentStreaming] Manifest verification failed [{envelopeVerification.SecurityCode}]: {envelopeVerification.DiagnosticReason}");
            return new ContentLaunchSyncResult
            {
                Succeeded = false,
                ErrorCode = envelopeVerification.SecurityCode,
                ErrorMessage = envelopeVerification.PlayerMessage ?? envelopeVerification.DiagnosticReason,
                ManifestVersion = envelopeVerification.Manifest?.ManifestVersion ?? 0
            };
        }

        var manifest = envelopeVerification.Manifest;
        var platform = string.IsNullOrWhiteSpace(clientPlatform) ? DetectRuntimePlatform() : clientPlatform;
        // The same build number, VersionInfo.ClientBuild, is reported by ContentTelemetryQueue; the
        // gate below and the telemetry both depend on it matching.
        var compiledClientBuild = Kingdom.Shared.Versioning.VersionInfo.ClientBuild;

        // Build gate must account for any mandatory pack's MinClientBuild too.
        // A required pack with MinClientBuild=N forces this client to refuse to
        // launch when its current build is < N — the server's way of saying
        // "your engine is too old to consume the new content" (ADR 0020 §3.1).
        var requiredClientBuild = manifest.MinClientBuild;
        // Starts from the manifest-wide minimum and raises it to the highest MinClientBuild of any
        // Required pack. Example: manifest 118 and a required pack at 125 give 125, which blocks
        // build 121. Soft and optional packs never raise it.
        if (manifest.Packs is not null)
        {
            foreach (var p in manifest.Packs)
            {
                if (p.Priority == ContentPackPriority.Required && p.MinClientBuild > requiredClientBuild)
                {
                    requiredClientBuild = p.MinClientBuild;
                }
            }
        }

        if (compiledClientBuild < requiredClientBuild)
        {
            GD.PushWarning($"[ContentStreaming] Client build {compiledClientBuild} is lower than required build {requiredClientBuild}. Update required.");
            return new ContentLaunchSyncResult
            {
                Succeeded = false,
                UpdateRequired = true,
                RequiredClientBuild = requiredClientBuild,
                BinaryUpdateLinks = manifest.BinaryUpdateLinks,
                ManifestVersion = manifest.ManifestVersion,
                ErrorMessage = $"A client update is required to play. Minimum build is {requiredClientBuild}, your build is {compiledClientBuild}."
            };
        }

        var downloader = new ContentDownloader(http)
        {
            BandwidthCapBytesPerSecond = bandwidthCapBytesPerSecond
        };
        var installer = new ContentInstaller(downloader, overrideRootDir);
        installer.OnPackProgressChanged += args => ProgressChanged?.Invoke(null, args);
        // The plan splits packs into those to install now, those already up to date, optional ones
        // for background staging, and stale ones to deactivate.
        var plan = installer.BuildLaunchPlan(manifest, platform);

        var totalPackSizeBytes = plan.RequiredAndSoftPacksToInstall.Sum(p => p.SizeBytes);
        // Only required and soft packs count toward the threshold. With no callback supplied, even
        // a download over 100 MB goes ahead without asking.
        if (totalPackSizeBytes > LargeDownloadConfirmThresholdBytes && confirmLargeDownloadAsync is not null)
        {
            var proceed = await confirmLargeDownloadAsync(totalPackSizeBytes).ConfigureAwait(false);
            if (!proceed)
            {
                return new ContentLaunchSyncResult
                {
                    Succeeded = false,
                    ManifestVersion = manifest.ManifestVersion,
                    ErrorMessage = "Content download cancelled by player."
                };
            }
        }

        var effectiveContentBaseUrl = ResolveEffectiveContentBaseUrl(baseUrl, plan.ContentBaseUrl);

        var installedIds = new List<string>();
        var skippedIds = plan.UpToDateSkippedPacks.Select(p => p.PackId).ToList();
        var failedSoftIds = new List<string>();
        // The null fallback means the result always carries a list, never null.
        var deactivatedStaleIds = plan.DeactivatedStalePackIds ?? [];
        foreach (var pack in plan.RequiredAndSoftPacksToInstall)
        {
            // Packs install one at a time in plan order, and each is activated as soon as it
            // succeeds. If a later required pack fails, the earlier ones stay installed and are
            // listed in InstalledPackIds.
            var result = await installer.DownloadVerifyAndInstallPackAsync(
                effectiveContentBaseUrl,
                manifest.ManifestVersion,
                pack,
                activateImmediately: true,
                cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                // Soft packs (HD art) are presentation-only — a failed HD download
                // must never block launch, since the bundled 320px art is the
                // always-available fallback (ADR 0023 §2). Required-pack failure
                // still aborts the launch.
                if (pack.Priority == ContentPackPriority.SoftRequired)
                {
                    var reason = result.DiagnosticReason ?? result.PlayerMessage ?? "install failed";
                    GD.PushWarning($"[ContentStreaming] Soft pack {pack.PackId} failed: {reason}; using bundled art");
                    failedSoftIds.Add(pack.PackId);
                    continue;
                }
                return new ContentLaunchSyncResult
                {
                    Succeeded = false,
                    ErrorCode = result.SecurityCode,
                    ErrorMessage = result.PlayerMessage ?? result.DiagnosticReason,
                    ManifestVersion = manifest.ManifestVersion,
                    InstalledPackIds = installedIds,
                    SkippedUpToDatePackIds = skippedIds,
                    FailedSoftPackIds = failedSoftIds,
                    DeactivatedStalePackIds = deactivatedStaleIds
                };
            }
            installedIds.Add(pack.PackId);
        }

        // Successfully staged everything at minimum: Emitting launch-to-play timings
        launchStopwatch.Stop();
        // Queued only on the success path; failed launches return earlier and record no
        // launch_to_play event. BytesTransferred is sent as 0 even when packs were downloaded.
        ContentTransport.QueueTelemetryEvent(new ContentClientEventDto(
            Guid.NewGuid(),
            "launch_to_play",
            manifest.ManifestVersion,
            platform,
            compiledClientBuild,
            DateTime.UtcNow,
            null,
            null,
            null,
            null,
            Success: true,
            BytesTransferred: 0,
            DurationMs: launchStopwatch.ElapsedMilliseconds,
            CacheHit: false,
            DiagnosticSummary: $"Installed: {installedIds.Count}, Skipped: {skippedIds.Count}"
        ));

        var deferredIds = plan.OptionalPacksToStageInBackground.Select(p => p.PackId).ToList();

        // Apply the English display strings of the streamed definitions.
        StreamedContent.ApplyStreamedDisplayDefinitions(locale: "en", overrideRootDir: overrideRootDir);
        StreamedContent.ApplyStreamedDisplayDefinitions(locale: "en", overrideRootDir: overrideRootDir);

        // Raised after the display strings are applied, so handlers see the streamed display
        // definitions in place.
        RequiredPacksReady?.Invoke();

        if (startOptionalBackgroundStaging && plan.OptionalPacksToStageInBackground.Count > 0)
        {
            // Fire-and-forget: no token is passed, so staging keeps running after this method
            // returns and cannot be cancelled by the launch token. Exceptions from it are never
            // observed here.
            _ = Task.Run(async () => await StageOptionalPacksForNextLaunchAsync(
                effectiveContentBaseUrl,
                manifest.ManifestVersion,
                plan.OptionalPacksToStageInBackground,
                bandwidthCapBytesPerSecond,
                overrideRootDir).ConfigureAwait(false));
        }

        // Flush any telemetry queued before pinned HttpClient was installed (launch_to_play, cache dedup, etc.).
        await ContentTransport.FlushQueuedEventsAsync(http, baseUrl, cancellationToken).ConfigureAwait(false);

        return new ContentLaunchSyncResult
        {
            Succeeded = true,
            ManifestVersion = manifest.ManifestVersion,
            InstalledPackIds = installedIds,
            SkippedUpToDatePackIds = skippedIds,
            DeferredOptionalPackIds = deferredIds,
            FailedSoftPackIds = failedSoftIds,
            DeactivatedStalePackIds = deactivatedStaleIds
        };
    }

    /// <summary>
    /// Background download and staging of optional packs.
    /// Staged artifacts load gracefully on next launch.
    /// Verifies SHA-256, Ed25519 signature, version monotonicity, and build eligibility
    /// for each optional pack before staging for the next launch (ADR 0020 §3.3).
    /// </summary>
    public static async Task StageOptionalPacksForNextLaunchAsync(
        string contentBaseUrl,
        int manifestVersion,
        IReadOnlyList<ContentPackEntryDto> optionalPacks,
        long bandwidthCapBytesPerSecond = 0,
        string? overrideRootDir = null,
        CancellationToken cancellationToken = default)
    {
        // A null or empty list is a no-op and creates no HTTP client.
        if (optionalPacks is null || optionalPacks.Count == 0)
        {
            return;
        }

        // Uses its own downloader because the launch client is disposed when RunLaunchSyncAsync
        // returns, while this work can outlive it.
        var downloader = new ContentDownloader(httpClient: null)
        {
            BandwidthCapBytesPerSecond = bandwidthCapBytesPerSecond
        };
        var installer = new ContentInstaller(downloader, overrideRootDir);
        installer.OnPackProgressChanged += args => ProgressChanged?.Invoke(null, args);

        foreach (var pack in optionalPacks)
        {
            // Cancellation is checked only between packs; a pack already downloading is stopped
            // only if the installer honours the token.
            if (cancellationToken.IsCancellationRequested) break;
            // activateImmediately false leaves the pack staged;
            // ActivatePendingStagedOptionalPacksOnLaunch activates it at the start of the next
            // launch. Failures are skipped without logging here.
            var result = await installer.DownloadVerifyAndInstallPackAsync(
                contentBaseUrl,
                manifestVersion,
                pack,
                activateImmediately: false, // Staged only
                cancellationToken).ConfigureAwait(false);

            if (result.Success)
            {
                GD.Print($"[ContentStreaming] Optional pack '{pack.PackId}' v{pack.Version} verified and staged for next launch.");
            }
        }
    }

    /// <summary>
    /// Best-effort: never throws, and any failure leaves the current keyring as it is. It runs
    /// before the manifest fetch, so a newly accepted keyring already applies to manifest
    /// verification.
    /// </summary>
    private static async Task TryFetchAndApplyKeyringAsync(
        HttpClient http,
        string baseUrl,
        string? overrideRootDir,
        CancellationToken cancellationToken)
    {
        // Keyring endpoint is forward compatibility and may not be deployed
        // yet. A 404 (or any transport failure) silently keeps the local keyring in
        // place: signature verification still succeeds with fail-fast development
        // keys, and release-build enforcement already hard-fails through
        // ContentSecurityConfig.GetInitialTrustedPublicKeys.
        var url = baseUrl.TrimEnd('/') + "/api/content/keyring";
        try
        {
            ContentTransport.EnforceEndpointUrlOrThrow(url);
            using var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var applyResult = ManifestVerifier.VerifyAndApplyKeyringRecord(json, overrideRootDir);
            // A rejected record is only logged; the launch continues with the existing keyring.
            if (!applyResult.IsValid)
            {
                GD.PushWarning($"[ContentStreaming] Keyring update rejected [{applyResult.SecurityCode}]: {applyResult.Reason}");
            }
        }
        catch (Exception ex)
        {
            GD.Print($"[ContentStreaming] Keyring endpoint skipped ({ex.Message}).");
        }
    }

    private static string ResolveEffectiveContentBaseUrl(string serverBaseUrl, string? manifestContentBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(manifestContentBaseUrl))
        {
            return serverBaseUrl;
        }

        // If either URL is not absolute, no loopback check runs and the manifest value is used
        // unchanged.
        if (Uri.TryCreate(manifestContentBaseUrl, UriKind.Absolute, out var manifestUri) &&
            Uri.TryCreate(serverBaseUrl, UriKind.Absolute, out var serverUri))
        {
            var manifestIsLoopback = string.Equals(manifestUri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(manifestUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);
            var serverIsLoopback = string.Equals(serverUri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(serverUri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);

            if (manifestIsLoopback && !serverIsLoopback)
            {
                return serverBaseUrl;
            }
        }

        return manifestContentBaseUrl;
    }

    /// <summary>
    /// Maps the engine OS name to the platform keys used by the server. Anything other than Android
    /// or iOS, including a thrown call, is reported as "desktop".
    /// </summary>
    public static string DetectRuntimePlatform()
    {
        try
        {
            var name = OS.GetName();
            if (string.Equals(name, "Android", StringComparison.OrdinalIgnoreCase)) return "android";
            if (string.Equals(name, "iOS", StringComparison.OrdinalIgnoreCase)) return "ios";
        }
        catch
        {
            // Fallback to desktop if OS is unavailable
        }

        return "desktop";
    }
}
