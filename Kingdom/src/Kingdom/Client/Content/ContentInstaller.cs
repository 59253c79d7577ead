/*
 * Downloads, checks and installs content packs under a content root folder, and keeps the
 * active.json pointer file in step with the folders on disk. BuildLaunchPlan filters the verified
 * manifest by client build and platform, orders the packs, and splits them into already-installed,
 * required and optional lists. DownloadVerifyAndInstallPackAsync fetches one pack ZIP and passes
 * it to InstallFromLocalZip. That method checks sizes and hashes, extracts into a staging folder,
 * and rechecks every file. It then either moves the folder under active/ and rewrites active.json,
 * or lists it in pending_next_launch.json for ActivatePendingStagedOptionalPacksOnLaunch. One
 * static lock, shared by all instances, guards the folder moves and the active.json rewrites;
 * failures quarantine the artifact and may restore last_good_active.json.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Kingdom.Shared.Content;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using FileAccess = System.IO.FileAccess;

namespace Kingdom.Client.Content;

public sealed class ContentInstaller
{
    /// <summary>
    /// Static, so every installer instance in the process serializes folder moves and pointer-file
    /// rewrites through the same monitor.
    /// </summary>
    private static readonly object InstallLock = new();
    
    /// <summary>
    /// Used for every read and write of active.json, last_good_active.json and
    /// pending_next_launch.json. Case-insensitive property names let files with any casing load,
    /// and nesting is capped at 32 levels.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 32,
        WriteIndented = true
    };

    /// <summary>
    /// Fetches pack ZIPs; when the constructor gets none, a default one is built with a null
    /// argument.
    /// </summary>
    private readonly ContentDownloader _downloader;
    /// <summary>
    /// Passed to ManifestVerifier.ResolveContentRootPhysicalDir on each public call, so null leaves
    /// the choice of root to that method.
    /// </summary>
    private readonly string? _overrideRootDir;

    /// <summary>
    /// Raised for every stage change and every download tick; EmitProgress swallows handler
    /// exceptions, so a subscriber cannot abort an install.
    /// </summary>
    public event Action<PackProgressEventArgs>? OnPackProgressChanged;

    public ContentInstaller(ContentDownloader? downloader = null, string? overrideRootDir = null)
    {
        _downloader = downloader ?? new ContentDownloader(null);
        _overrideRootDir = overrideRootDir;
    }

    /// <summary>
    /// Makes no downloads itself, but it has side effects: it updates the allowed pack set in
    /// CacheIntegrity and emits a Ready or Queued event for each matching pack. The returned stale
    /// ids combine the ones CacheIntegrity reports with active.json entries that the filtered
    /// manifest no longer lists.
    /// </summary>
    public ContentUpdatePlan BuildLaunchPlan(ContentManifestDto verifiedManifest, string? currentPlatformOverride = null, int? currentClientBuildOverride = null)
    {
        if (verifiedManifest == null) throw new ArgumentNullException(nameof(verifiedManifest));

        string rootDir = ManifestVerifier.ResolveContentRootPhysicalDir(_overrideRootDir);
        // Trimmed so that stray whitespace does not stop a match against the trimmed manifest
        // platform names.
        string platform = (currentPlatformOverride ?? NetworkClient.GetCurrentOs()).Trim();
        int currentBuild = currentClientBuildOverride ?? Kingdom.Shared.Versioning.VersionInfo.ClientBuild;

        var activeState = LoadActiveState(rootDir);
        // A missing or unparsable active.json yields an empty map, so every pack is then treated
        // as not installed.
        var localActivePacks = activeState?.ActivePacks ?? new Dictionary<string, ActivePackPointerEntry>(StringComparer.OrdinalIgnoreCase);

        // 1. Filter packs in the manifest by ClientBuild and Platform
        var matchingPacks = new List<ContentPackEntryDto>();
        if (verifiedManifest.Packs != null)
        {
            foreach (var pack in verifiedManifest.Packs)
            {
                if (pack == null) continue;
                // Packs needing a newer client are left out entirely rather than deferred. For
                // example, with build 120 a pack with MinClientBuild 130 is skipped, while one
                // with 120 is kept.
                if (pack.MinClientBuild > currentBuild) continue;
                
                // A null or empty platform list means the pack applies everywhere. Otherwise the
                // list must contain "all", "any" or the current platform, compared trimmed and
                // case-insensitively; for example, ["linux", "All"] matches "windows".
                if (pack.Platforms != null && pack.Platforms.Count > 0)
                {
                    bool platformMatches = pack.Platforms.Any(plat => 
                        string.Equals(plat?.Trim(), "all", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(plat?.Trim(), "any", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(plat?.Trim(), platform, StringComparison.OrdinalIgnoreCase));
                    if (!platformMatches) continue;
                }
                
                matchingPacks.Add(pack);
            }
        }

        // Set allowed packs in CacheIntegrity (enforce server authority, drop unlisted packs)
        var allowedSet = new HashSet<string>(matchingPacks.Select(p => p.PackId), StringComparer.OrdinalIgnoreCase);
        // Seeds the stale set with the ids CacheIntegrity returns after it is told the allowed
        // set; the case-insensitive set merges them with the ids added below without duplicates.
        var deactivatedStaleIds = new HashSet<string>(CacheIntegrity.SetCurrentManifestAllowedPacks(allowedSet), StringComparer.OrdinalIgnoreCase);
        
        // Collect manifest-dropped packs from active state
        foreach (var activeId in localActivePacks.Keys.ToArray())
        {
            // Any pack recorded in active.json that is not in the filtered set is reported stale,
            // including one now excluded only by build or platform.
            if (!allowedSet.Contains(activeId))
            {
                deactivatedStaleIds.Add(activeId);
            }
        }

        // The three result lists keep the order returned by this sort, so callers walking
        // requiredDownload handle packs in that order.
        var sortedPacks = ManifestRules.TopologicalSortPacks(matchingPacks);
        var requiredDownload = new List<ContentPackEntryDto>();
        var optionalDefer = new List<ContentPackEntryDto>();
        var alreadyInstalled = new List<ContentPackEntryDto>();

        foreach (var pack in sortedPacks)
        {
            bool isInstalled = false;
            // A pack counts as installed only when all of these hold: the cache has not marked it
            // dirty, and active.json has an entry with the same version, ZIP hash and pack.json
            // hash. One difference, for example the same version with a new Sha256, sends it back
            // to be downloaded.
            if (!CacheIntegrity.IsPackDirty(pack.PackId) &&
                localActivePacks.TryGetValue(pack.PackId, out var localEntry) &&
                localEntry != null &&
                localEntry.Version == pack.Version &&
                string.Equals(localEntry.Sha256, pack.Sha256, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(localEntry.FilesManifestSha256, pack.FilesManifestSha256, StringComparison.OrdinalIgnoreCase))
            {
                // Check physical directory exists
                string dir = Path.Combine(rootDir, "active", pack.PackId, pack.Version.ToString());
                // The pointer alone is not enough: active/<id>/<version>/pack.json must also
                // exist, so a deleted folder forces a reinstall.
                if (Directory.Exists(dir) && File.Exists(Path.Combine(dir, "pack.json")))
                {
                    isInstalled = true;
                }
            }

            if (isInstalled)
            {
                alreadyInstalled.Add(pack);
                // Installed packs report Ready at full size, so progress displays show them as
                // complete.
                EmitProgress(pack, ContentStage.Ready, pack.SizeBytes, pack.SizeBytes, 0, null);
            }
            else
            {
                // Optional packs that are not installed are deferred; every other priority goes
                // into the required list.
                if (pack.Priority == ContentPackPriority.Optional)
                {
                    optionalDefer.Add(pack);
                    EmitProgress(pack, ContentStage.Queued, 0, pack.SizeBytes, 0, null);
                }
                else
                {
                    requiredDownload.Add(pack);
                    EmitProgress(pack, ContentStage.Queued, 0, pack.SizeBytes, 0, null);
                }
            }
        }

        return new ContentUpdatePlan(
            verifiedManifest.ManifestVersion,
            verifiedManifest.ContentBaseUrl,
            requiredDownload,
            optionalDefer,
            alreadyInstalled,
            deactivatedStaleIds.ToList());
    }

    /// <summary>
    /// Tries at most twice. A failed first download is quarantined and downloaded again; a failed
    /// second download rolls back and returns failure. An install failure on the first try is
    /// logged and retried, and only the final try lets InstallFromLocalZip roll back. Success and
    /// final install failure each queue one telemetry event.
    /// </summary>
    public async Task<PackInstallResult> DownloadVerifyAndInstallPackAsync(
        string contentBaseUrl,
        int manifestVersion,
        ContentPackEntryDto pack,
        bool activateImmediately = true,
        CancellationToken cancellationToken = default)
    {
        string rootDir = ManifestVerifier.ResolveContentRootPhysicalDir(_overrideRootDir);
        
        // Optional packs are staged for next launch; other packs are activated immediately when requested
        bool isOptional = pack.Priority == ContentPackPriority.Optional;
        // Optional packs are never activated here, even when activateImmediately is true;
        // InstallFromLocalZip stages them instead.
        bool shouldActivateNow = activateImmediately && !isOptional;

        // With maxRetries 1 the loop runs for tryIndex 1 and 2, which gives two attempts.
        int maxRetries = 1; // One retry on integrity/corruption failure
        int tryIndex = 1;

        while (tryIndex <= maxRetries + 1)
        {
            // Checked before each attempt, so a cancellation that arrives after a failed first try
            // stops before the second download.
            cancellationToken.ThrowIfCancellationRequested();
            
            string downloadsDir = Path.Combine(rootDir, "downloads");
            Directory.CreateDirectory(downloadsDir);
            // The name is fixed per id and version, for example core_3.zip, so a retry writes to
            // the same path after the failed file has been quarantined.
            string zipPath = Path.Combine(downloadsDir, $"{pack.PackId}_{pack.Version}.zip");

            EmitProgress(pack, ContentStage.Downloading, 0, pack.SizeBytes, 0, null);

            // Times download plus install; the elapsed milliseconds go into telemetry.
            var sw = Stopwatch.StartNew();
            var (success, errorCode, reason, _, _) = await _downloader.DownloadPackZipAsync(
                contentBaseUrl, pack, zipPath,
                (bytes, total, speed) => EmitProgress(pack, ContentStage.Downloading, bytes, total, speed, null),
                cancellationToken).ConfigureAwait(false);

            if (!success)
            {
                // Removes the bad or partial ZIP before any retry, so the next attempt starts
                // without a file at zipPath.
                QuarantineAndDeleteArtifact(rootDir, zipPath, pack.PackId, pack.Version, errorCode, reason ?? "Download failed");
                
                // Only a failed second download is final; after the first one, control falls
                // through to tryIndex++ and downloads again.
                if (tryIndex > 1)
                {
                    RollbackToLastGoodOnFailure(rootDir);
                    // A security code maps to its player message; without one, the downloader's
                    // reason or a generic text is shown.
                    string errMsg = errorCode.HasValue 
                        ? ContentDisplayNames.GetSecurityCodeMessage(errorCode.Value) 
                        : (reason ?? "Download failed.");
                    EmitProgress(pack, ContentStage.Failed, 0, pack.SizeBytes, 0, errorCode, errMsg);
                    return new PackInstallResult(false, pack.PackId, pack.Version, false, false, errorCode, errMsg, reason);
                }
            }
            else
            {
                // Validation & Extraction
                var installRes = InstallFromLocalZip(rootDir, manifestVersion, pack, zipPath, shouldActivateNow, rollbackOnFailure: tryIndex == maxRetries + 1);
                // rollbackOnFailure was true only when tryIndex is 2, so an install failure on the
                // first try leaves active.json alone while the retry runs.
                sw.Stop();

                if (installRes.Success)
                {
                    // Successful: delete temp zip
                    try
                    {
                        // Delete errors are ignored because the pack is already installed or
                        // staged by this point.
                        if (File.Exists(zipPath)) File.Delete(zipPath);
                    }
                    catch { }

                    // Log telemetry
                    var evt = new ContentClientEventDto(
                        Guid.NewGuid(),
                        shouldActivateNow ? "PackActivated" : "PackStagedForNextLaunch",
                        manifestVersion,
                        NetworkClient.GetCurrentOs(),
                        Kingdom.Shared.Versioning.VersionInfo.ClientBuild,
                        DateTime.UtcNow,
                        pack.PackId,
                        pack.Version,
                        ContentStage.Ready,
                        null,
                        Success: true,
                        BytesTransferred: pack.SizeBytes,
                        DurationMs: sw.ElapsedMilliseconds);
                    // The event name says whether the pack went live or was staged; the byte count
                    // reported is the signed pack size, not a measured transfer.
                    ContentTransport.QueueTelemetryEvent(evt);

                    return installRes;
                }
                else
                {
                    // Failure during extraction/security check
                    if (tryIndex == 1)
                    {
                        // No telemetry is sent here, and InstallFromLocalZip has already
                        // quarantined the ZIP, so the next loop pass downloads it again.
                        GD.PrintErr($"[ContentInstaller] Attempt 1 failed for '{pack.PackId}' v{pack.Version} ({installRes.SecurityCode}: {installRes.DiagnosticReason}). Retrying once...");
                    }
                    else
                    {
                        // Log failure telemetry
                        var evt = new ContentClientEventDto(
                            Guid.NewGuid(),
                            "PackInstallFailed",
                            manifestVersion,
                            NetworkClient.GetCurrentOs(),
                            Kingdom.Shared.Versioning.VersionInfo.ClientBuild,
                            DateTime.UtcNow,
                            pack.PackId,
                            pack.Version,
                            ContentStage.Failed,
                            installRes.SecurityCode,
                            Success: false,
                            BytesTransferred: 0,
                            DurationMs: sw.ElapsedMilliseconds,
                            DiagnosticSummary: installRes.DiagnosticReason);
                        // On the final failure, the result from InstallFromLocalZip is returned
                        // unchanged, with its security code, player message and reason.
                        ContentTransport.QueueTelemetryEvent(evt);
                        return installRes;
                    }
                }
            }
            // Reached only after a first-attempt failure, whether in download or in install.
            tryIndex++;
        }

        return new PackInstallResult(false, pack.PackId, pack.Version, false, false, ContentSecurityCode.HASH_MISMATCH, "Failed after retry.", null);
    }

    /// <summary>
    /// Installs an already-downloaded ZIP.
    /// Checks SHA-256 of ZIP, extracted pack.json, and all extracted files.
    /// </summary>
    public PackInstallResult InstallFromLocalZip(
        string rootDir,
        int manifestVersion,
        ContentPackEntryDto pack,
        string zipPath,
        bool shouldActivateNow = true,
        bool rollbackOnFailure = true)
    {
        // The staging name joins id and version, for example pack "core" v3 stages in
        // staging/core_3.
        string stagingDir = Path.Combine(rootDir, "staging", $"{pack.PackId}_{pack.Version}");

        try
        {
            // Every failure below goes through HandleFailure, which quarantines the ZIP, deletes
            // the staging folder, may roll back and emits Failed.
            EmitProgress(pack, ContentStage.Verifying, pack.SizeBytes, pack.SizeBytes, 0, null);

            // 1. Verify physical ZIP exists
            if (!File.Exists(zipPath))
            {
                return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.HASH_MISMATCH, "Downloaded ZIP file is missing.", rollbackOnFailure);
            }

            var fileInfo = new FileInfo(zipPath);
            // The size is checked before the whole file is read into memory; a mismatch fails as
            // HASH_MISMATCH without any hashing.
            if (fileInfo.Length != pack.SizeBytes)
            {
                return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.HASH_MISMATCH, $"ZIP size ({fileInfo.Length}) does not match signed sizeBytes ({pack.SizeBytes}).", rollbackOnFailure);
            }

            // The ZIP is read into memory once and these same bytes serve the hash, the inspection
            // and the extraction, so all three see identical content.
            byte[] zipBytes = File.ReadAllBytes(zipPath);
            string calculatedZipSha = ZipInspector.ComputeSha256Hex(zipBytes);
            // Only the expected value is trimmed, and the comparison ignores case, so upper- and
            // lower-case hex both match.
            if (!string.Equals(calculatedZipSha, pack.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.HASH_MISMATCH, $"ZIP SHA-256 ({calculatedZipSha}) does not match signed sha256 ({pack.Sha256}).", rollbackOnFailure);
            }

            // 2. Full ZIP Inspection (using expected pack.json SHA-256)
            ZipInspectionResult inspection;
            using (var ms = new MemoryStream(zipBytes, false))
            {
                // Inspects the in-memory copy before anything is written to disk, passing the
                // expected pack.json hash and the staging path.
                inspection = ZipInspector.Inspect(ms, null, pack.FilesManifestSha256, stagingDir);
            }

            if (!inspection.IsValid || inspection.PackManifest == null)
            {
                // An invalid result that carries no code of its own is reported as ZIP_UNSAFE.
                var code = inspection.SecurityCode ?? ContentSecurityCode.ZIP_UNSAFE;
                return HandleFailure(rootDir, zipPath, stagingDir, pack, code, inspection.Reason, rollbackOnFailure);
            }

            // Check limits
            if (inspection.FileCount != pack.FileCount || inspection.TotalUncompressedBytes != pack.UncompressedBytes)
            {
                // Both values must match the signed manifest exactly. For example, 12/4096
                // inspected against 12/4100 signed fails as FILESET_MISMATCH.
                return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.FILESET_MISMATCH, $"Inspected fileCount/uncompressedBytes ({inspection.FileCount}/{inspection.TotalUncompressedBytes}) do not match signed manifest ({pack.FileCount}/{pack.UncompressedBytes}).", rollbackOnFailure);
            }

            // 3. Extract only after full validation passes
            EmitProgress(pack, ContentStage.Installing, pack.SizeBytes, pack.SizeBytes, 0, null);

            // Wiping any earlier staging folder of the same name keeps files from an earlier
            // attempt out of this extraction.
            if (Directory.Exists(stagingDir))
            {
                Directory.Delete(stagingDir, recursive: true);
            }
            Directory.CreateDirectory(stagingDir);

            using (var ms = new MemoryStream(zipBytes, false))
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false))
            {
                foreach (var entry in archive.Entries)
                {
                    // Each entry path is validated again while extracting, which yields a
                    // normalized relative path under stagingDir; the first bad entry aborts the
                    // whole install.
                    if (!ZipInspector.ValidateRelativePath(entry.FullName, out var normPath, out var pathReason, 8, 200, stagingDir))
                    {
                        return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.ZIP_UNSAFE, pathReason, rollbackOnFailure);
                    }

                    // The normalized path uses forward slashes, which are turned into the OS
                    // separator before combining.
                    string destPath = Path.GetFullPath(Path.Combine(stagingDir, normPath.Replace('/', Path.DirectorySeparatorChar)));
                    
                    string? destDir = Path.GetDirectoryName(destPath);
                    // Parent folders are created on demand, because a ZIP need not contain
                    // separate directory entries.
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    using (var srcStream = entry.Open())
                    using (var dstStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        srcStream.CopyTo(dstStream);
                        // Flush(true) also flushes operating-system buffers, so file data reaches
                        // the disk before the folder is later moved into active/.
                        dstStream.Flush(true); // fsync-equivalent for crash safety
                    }
                }
            }

            // 4. Double-check extracted pack.json & files
            string extractedPackPath = Path.Combine(stagingDir, "pack.json");
            // pack.json must sit at the staging root; its hash is the one the signed manifest
            // carries as FilesManifestSha256.
            if (!File.Exists(extractedPackPath))
            {
                return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.FILESET_MISMATCH, "Extracted staging directory is missing pack.json.", rollbackOnFailure);
            }

            byte[] extractedPackBytes = File.ReadAllBytes(extractedPackPath);
            string extractedPackSha = ZipInspector.ComputeSha256Hex(extractedPackBytes);
            // Rehashing the copy that was written to disk catches damage between inspection and
            // extraction.
            if (!string.Equals(extractedPackSha, pack.FilesManifestSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.HASH_MISMATCH, "Extracted pack.json SHA-256 mismatch.", rollbackOnFailure);
            }

            // Verify each file's SHA-256 on disk
            foreach (var fe in inspection.PackManifest.Files)
            {
                // Paths come from the file list of the inspected pack.json, and each listed file
                // must exist in staging.
                string destPath = Path.GetFullPath(Path.Combine(stagingDir, fe.Path.Replace('/', Path.DirectorySeparatorChar)));
                if (!File.Exists(destPath))
                {
                    return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.FILESET_MISMATCH, $"Extracted file '{fe.Path}' missing on disk.", rollbackOnFailure);
                }

                byte[] fileBytes = File.ReadAllBytes(destPath);
                // The size is compared first, so a truncated file fails without being hashed.
                if (fileBytes.Length != fe.SizeBytes)
                {
                    return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.HASH_MISMATCH, $"Extracted file '{fe.Path}' size mismatch.", rollbackOnFailure);
                }

                string calcFileSha = ZipInspector.ComputeSha256Hex(fileBytes);
                // This hash comes from the pack.json entry, and pack.json itself was matched
                // against the signed hash above.
                if (!string.Equals(calcFileSha, fe.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.HASH_MISMATCH, $"Extracted file '{fe.Path}' SHA-256 mismatch.", rollbackOnFailure);
                }

                // Allow-list guard
                var alCheck = ContentAllowList.ValidateFile(fe.Path, fileBytes);
                // Each file's path and bytes also pass ContentAllowList.ValidateFile; a rejection
                // without its own code is reported as MAGIC_MISMATCH.
                if (!alCheck.IsAllowed)
                {
                    return HandleFailure(rootDir, zipPath, stagingDir, pack, alCheck.SecurityCode ?? ContentSecurityCode.MAGIC_MISMATCH, $"Extracted file '{fe.Path}' failed magic-byte validation: {alCheck.Reason}", rollbackOnFailure);
                }
            }

            // 5. Atomic Swap or Stage
            var newActiveEntry = new ActivePackPointerEntry
            {
                PackId = pack.PackId,
                DisplayName = ContentDisplayNames.FormatPackDisplayName(pack.PackId, pack.DisplayName),
                Version = pack.Version,
                Priority = pack.Priority,
                Sha256 = calculatedZipSha,
                FilesManifestSha256 = extractedPackSha,
                SizeBytes = pack.SizeBytes,
                UncompressedBytes = pack.UncompressedBytes,
                FileCount = pack.FileCount,
                ActivatedUtc = DateTime.UtcNow
            };

            // A staged pack keeps its staging folder and is only recorded in
            // pending_next_launch.json. active.json, the cache registration and pruning are left
            // untouched on this path.
            if (!shouldActivateNow)
            {
                // Stage instead of activate
                RecordStagedOptionalPackForNextLaunch(rootDir, newActiveEntry);
                
                EmitProgress(pack, ContentStage.Ready, pack.SizeBytes, pack.SizeBytes, 0, null);
                
                return new PackInstallResult(
                    Success: true,
                    PackId: pack.PackId,
                    Version: pack.Version,
                    ActivatedNow: false,
                    StagedForNextLaunch: true);
            }

            // Lock for atomic move & active.json overwrite
            lock (InstallLock)
            {
                // Uses the layout active/<packId>/<version>, the same path BuildLaunchPlan checks
                // for pack.json.
                string destDir = Path.Combine(rootDir, "active", pack.PackId, pack.Version.ToString());
                string? parentDir = Path.GetDirectoryName(destDir);
                if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }

                // Directory.Move throws when the destination exists, so an existing folder for the
                // same version, such as on a reinstall after a dirty mark, is deleted first.
                if (Directory.Exists(destDir))
                {
                    Directory.Delete(destDir, recursive: true);
                }

                // The verified folder is moved rather than copied, so its files appear under
                // active/ in one rename instead of one file at a time.
                Directory.Move(stagingDir, destDir);

                // The pointer is rewritten only after the version folder is in place.
                AtomicSwapActiveJson(rootDir, manifestVersion, newActiveEntry);
                
                // Registering the files and clearing the dirty flag let the next BuildLaunchPlan
                // treat the pack as installed.
                CacheIntegrity.RegisterVerifiedPackFiles(pack.PackId, pack.Version, destDir, inspection.PackManifest);
                CacheIntegrity.ClearPackDirty(pack.PackId);

                // Pruning runs inside the lock, after the new version is recorded, so it cannot
                // interleave with another locked activation.
                PruneOldPackVersions(rootDir, pack.PackId, pack.Version);
            }

            EmitProgress(pack, ContentStage.Ready, pack.SizeBytes, pack.SizeBytes, 0, null);

            return new PackInstallResult(
                Success: true,
                PackId: pack.PackId,
                Version: pack.Version,
                ActivatedNow: true,
                StagedForNextLaunch: false);
        }
        catch (Exception ex)
        {
            // Any exception, for example an IO error during the move, is reported as ZIP_UNSAFE
            // with its message, and it gets the same cleanup as the checks above.
            return HandleFailure(rootDir, zipPath, stagingDir, pack, ContentSecurityCode.ZIP_UNSAFE, $"Installer exception: {ex.Message}", rollbackOnFailure);
        }
    }

    /// <summary>
    /// Promotes packs staged by earlier sessions and returns how many were moved into active/. An
    /// entry is promoted only when its id is valid, its version is at least 1, its staging folder
    /// exists, and its pack.json hash matches. The pending file is deleted whatever happens, so
    /// entries skipped now are dropped, not retried.
    /// </summary>
    public static int ActivatePendingStagedOptionalPacksOnLaunch(string rootDir)
    {
        lock (InstallLock)
        {
            string pendingPath = Path.Combine(rootDir, "pending_next_launch.json");
            if (!File.Exists(pendingPath)) return 0;

            int activatedCount = 0;
            try
            {
                string json = File.ReadAllText(pendingPath, System.Text.Encoding.UTF8);
                var pending = JsonSerializer.Deserialize<PendingNextLaunchActivationFile>(json, JsonOpts);
                if (pending?.StagedPacks != null)
                {
                    foreach (var staged in pending.StagedPacks)
                    {
                        var entry = staged.Value;
                        // Bad ids are skipped before they are used to build paths.
                        if (entry == null || !ManifestRules.IsValidPackId(entry.PackId) || entry.Version < 1) continue;

                        string stagingDir = Path.Combine(rootDir, "staging", $"{entry.PackId}_{entry.Version}");
                        if (!Directory.Exists(stagingDir)) continue;

                        // Ensure pack.json exists in staging dir and matches signed FilesManifestSha256
                        string stagedPackJson = Path.Combine(stagingDir, "pack.json");
                        if (!File.Exists(stagedPackJson)) continue;

                        string actualFilesManifestSha = ZipInspector.ComputeSha256Hex(File.ReadAllBytes(stagedPackJson));
                        // Only pack.json is rehashed here; the other files are not checked again.
                        if (!string.Equals(actualFilesManifestSha, entry.FilesManifestSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            // Corrupted staging directory, delete it
                            try { Directory.Delete(stagingDir, true); } catch { }
                            continue;
                        }

                        string destDir = Path.Combine(rootDir, "active", entry.PackId, entry.Version.ToString());
                        string? parentDir = Path.GetDirectoryName(destDir);
                        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                        {
                            Directory.CreateDirectory(parentDir);
                        }

                        // As in InstallFromLocalZip, an existing version folder is removed so that
                        // Directory.Move can succeed.
                        if (Directory.Exists(destDir))
                        {
                            Directory.Delete(destDir, recursive: true);
                        }

                        Directory.Move(stagingDir, destDir);

                        // The activation time becomes this launch's time, not the time the pack
                        // was staged.
                        entry.ActivatedUtc = DateTime.UtcNow;
                        // Passing 0 leaves the stored ManifestVersion as it was, because
                        // AtomicSwapActiveJson only ever raises it.
                        AtomicSwapActiveJson(rootDir, 0, entry);
                        
                        activatedCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining entries, but packs already moved stay active
                // and are counted in the return value.
                GD.PrintErr($"[ContentInstaller] Failed promoting staged optional packs on launch: {ex.Message}");
            }
            finally
            {
                try
                {
                    // Deleted on success and on failure alike, so a pending file that cannot be
                    // read does not stop later launches.
                    File.Delete(pendingPath);
                }
                catch { }
            }

            return activatedCount;
        }
    }

    /// <summary>
    /// Restores active.json only when the backup parses and its stored ActiveJsonContentSha256
    /// equals the canonical hash CacheIntegrity recomputes. It returns false for a missing file, a
    /// null parse, a hash mismatch or any exception.
    /// </summary>
    internal static bool TryRollbackToLastGoodActiveJson(string rootDir, out ActiveContentStateFile? restoredState)
    {
        restoredState = null;
        string lastGoodPath = Path.Combine(rootDir, "last_good_active.json");
        string activePath = Path.Combine(rootDir, "active.json");

        if (!File.Exists(lastGoodPath)) return false;

        try
        {
            byte[] bytes = File.ReadAllBytes(lastGoodPath);
            string json = System.Text.Encoding.UTF8.GetString(bytes);
            var state = JsonSerializer.Deserialize<ActiveContentStateFile>(json, JsonOpts);
            if (state == null) return false;

            string computedSha = CacheIntegrity.ComputeActiveStateCanonicalSha256(state);
            if (!string.Equals(computedSha, state.ActiveJsonContentSha256, StringComparison.OrdinalIgnoreCase)) return false;

            // Atomic copy its bytes back to active.json
            ManifestVerifier.WriteFileAtomically(activePath, bytes);
            restoredState = state;
            GD.Print("[ContentInstaller] Rolled back active.json to verified last_good_active.json.");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing or unparsable file and does no hash check; callers that need one
    /// do it themselves.
    /// </summary>
    private static ActiveContentStateFile? LoadActiveState(string rootDir)
    {
        string activePath = Path.Combine(rootDir, "active.json");
        if (!File.Exists(activePath)) return null;

        try
        {
            string json = File.ReadAllText(activePath, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<ActiveContentStateFile>(json, JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Adds or replaces one pack entry in active.json. The current file is backed up to
    /// last_good_active.json only when its stored hash matches its canonical hash, so a corrupted
    /// active.json cannot replace a good backup. The new state gets a fresh hash and is written
    /// atomically.
    /// </summary>
    private static void AtomicSwapActiveJson(string rootDir, int manifestVersion, ActivePackPointerEntry updatedPack)
    {
        string activePath = Path.Combine(rootDir, "active.json");
        string lastGoodPath = Path.Combine(rootDir, "last_good_active.json");

        // Backup current active.json to last_good_active.json (if active.json was verified)
        var currentState = LoadActiveState(rootDir);
        if (currentState != null && File.Exists(activePath))
        {
            string computedSha = CacheIntegrity.ComputeActiveStateCanonicalSha256(currentState);
            if (string.Equals(computedSha, currentState.ActiveJsonContentSha256, StringComparison.OrdinalIgnoreCase))
            {
                ManifestVerifier.WriteFileAtomically(lastGoodPath, File.ReadAllBytes(activePath));
            }
        }

        // Construct new state
        var state = currentState ?? new ActiveContentStateFile();
        // When active.json was missing or unreadable, the new state starts from scratch and holds
        // only this pack.
        state.ActivePacks ??= new Dictionary<string, ActivePackPointerEntry>(StringComparer.OrdinalIgnoreCase);
        
        // The version only rises. For example, with 7 stored, an incoming 0 or 5 keeps 7, while 9
        // sets it to 9.
        if (manifestVersion > state.ManifestVersion)
        {
            state.ManifestVersion = manifestVersion;
        }
        state.UpdatedUtc = DateTime.UtcNow;
        // Keyed by pack id, so one version per pack is recorded; older version folders are left
        // for PruneOldPackVersions.
        state.ActivePacks[updatedPack.PackId] = updatedPack;

        // Compute integrity hash
        state.ActiveJsonContentSha256 = CacheIntegrity.ComputeActiveStateCanonicalSha256(state);

        byte[] outBytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state, JsonOpts));
        ManifestVerifier.WriteFileAtomically(activePath, outBytes);
    }

    /// <summary>
    /// Merges one entry into pending_next_launch.json under the install lock. An unreadable
    /// existing file is replaced by a new one, and its earlier entries are lost. Staging another
    /// version of the same pack id replaces the older pending entry.
    /// </summary>
    private static void RecordStagedOptionalPackForNextLaunch(string rootDir, ActivePackPointerEntry stagedEntry)
    {
        lock (InstallLock)
        {
            string pendingPath = Path.Combine(rootDir, "pending_next_launch.json");
            PendingNextLaunchActivationFile? file = null;

            if (File.Exists(pendingPath))
            {
                try
                {
                    string json = File.ReadAllText(pendingPath, System.Text.Encoding.UTF8);
                    file = JsonSerializer.Deserialize<PendingNextLaunchActivationFile>(json, JsonOpts);
                }
                catch { }
            }

            file ??= new PendingNextLaunchActivationFile();
            file.StagedPacks ??= new Dictionary<string, ActivePackPointerEntry>(StringComparer.OrdinalIgnoreCase);
            file.StagedPacks[stagedEntry.PackId] = stagedEntry;

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(file, JsonOpts));
            ManifestVerifier.WriteFileAtomically(pendingPath, bytes);
        }
    }

    /// <summary>
    /// Keeps the active version and the newest other numbered version folder, and deletes the rest.
    /// For example, with active 5 and folders 2, 3, 4 and 5, it keeps 4 and 5 and deletes 3 and 2.
    /// All errors are ignored.
    /// </summary>
    private static void PruneOldPackVersions(string rootDir, string packId, int activeVersion)
    {
        try
        {
            string packIdDir = Path.Combine(rootDir, "active", packId);
            if (!Directory.Exists(packIdDir)) return;

            // Names that do not parse as numbers become -1 and, like 0, are filtered out, so such
            // folders are not deleted here.
            var subDirs = Directory.GetDirectories(packIdDir)
                .Select(d => new { Path = d, Ver = int.TryParse(Path.GetFileName(d), out var v) ? v : -1 })
                .Where(x => x.Ver > 0 && x.Ver != activeVersion)
                .OrderByDescending(x => x.Ver)
                .ToList();

            // Keep the most recent previous version as last good
            for (int i = 1; i < subDirs.Count; i++)
            {
                try
                {
                    // One folder that fails to delete does not stop the others.
                    Directory.Delete(subDirs[i].Path, recursive: true);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// The shared failure path for InstallFromLocalZip: it quarantines the ZIP, deletes the staging
    /// folder, restores active.json only when allowed and the file is missing, emits Failed with
    /// the player message, and builds the failed result.
    /// </summary>
    private PackInstallResult HandleFailure(
        string rootDir,
        string zipPath,
        string stagingDir,
        ContentPackEntryDto pack,
        ContentSecurityCode code,
        string diagnosticReason,
        bool rollbackOnFailure)
    {
        QuarantineAndDeleteArtifact(rootDir, zipPath, pack.PackId, pack.Version, code, diagnosticReason);

        if (Directory.Exists(stagingDir))
        {
            try { Directory.Delete(stagingDir, recursive: true); } catch { }
        }

        if (rollbackOnFailure)
        {
            RollbackToLastGoodOnFailure(rootDir);
        }

        string playerMsg = ContentDisplayNames.GetSecurityCodeMessage(code);
        EmitProgress(pack, ContentStage.Failed, 0, pack.SizeBytes, 0, code, playerMsg);

        return new PackInstallResult(
            Success: false,
            PackId: pack.PackId,
            Version: pack.Version,
            ActivatedNow: false,
            StagedForNextLaunch: false,
            SecurityCode: code,
            PlayerMessage: playerMsg,
            DiagnosticReason: diagnosticReason);
    }

    /// <summary>
    /// Reports a security event when a code is given, always tagged with the Verifying stage. It
    /// then moves the file into quarantine/ under a unique name and deletes it there, so no copy is
    /// kept. If any step throws, it falls back to deleting the file where it is.
    /// </summary>
    private static void QuarantineAndDeleteArtifact(string rootDir, string artifactPath, string packId, int version, ContentSecurityCode? code, string? reason)
    {
        try
        {
            if (code.HasValue)
            {
                ContentTransport.QueueSecurityEvent(code.Value, reason, packId, version, ContentStage.Verifying, 0);
            }

            string quarantineDir = Path.Combine(rootDir, "quarantine");
            Directory.CreateDirectory(quarantineDir);

            if (!string.IsNullOrEmpty(artifactPath) && File.Exists(artifactPath))
            {
                // The Guid in "N" format keeps names distinct across repeated failures of the same
                // pack version.
                string fileName = $"{packId}_{version}_{Guid.NewGuid():N}.quarantine";
                string quarantinedPath = Path.Combine(quarantineDir, fileName);
                
                File.Move(artifactPath, quarantinedPath, overwrite: true);
                File.Delete(quarantinedPath);
            }
        }
        catch
        {
            try
            {
                if (!string.IsNullOrEmpty(artifactPath) && File.Exists(artifactPath))
                {
                    File.Delete(artifactPath);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Does nothing while active.json exists, even when its content is bad; only a missing file
    /// triggers a restore from the verified backup.
    /// </summary>
    private static void RollbackToLastGoodOnFailure(string rootDir)
    {
        // On failure during install/staging/activation, check active.json. 
        // If active.json is missing, restore from verified last_good_active.json.
        string activePath = Path.Combine(rootDir, "active.json");
        if (!File.Exists(activePath))
        {
            TryRollbackToLastGoodActiveJson(rootDir, out _);
        }
    }

    /// <summary>
    /// Builds the event arguments, writes one log line through Godot's console, and raises
    /// OnPackProgressChanged.
    /// </summary>
    private void EmitProgress(ContentPackEntryDto pack, ContentStage stage, long bytesTransferred, long totalBytes, double speedBytesPerSec, ContentSecurityCode? securityCode = null, string? playerErrorMessage = null)
    {
        var args = new PackProgressEventArgs(
            pack.PackId,
            ContentDisplayNames.FormatPackDisplayName(pack.PackId, pack.DisplayName),
            pack.Version,
            pack.Priority,
            stage,
            bytesTransferred,
            totalBytes,
            speedBytesPerSec,
            securityCode,
            playerErrorMessage);

        GD.Print($"[ContentInstaller] {ContentDisplayNames.GetStageIcon(stage)} {args.DisplayName} v{pack.Version} ({ContentDisplayNames.GetStageName(stage)}): {bytesTransferred}/{totalBytes} bytes");
        
        try
        {
            // Handler exceptions are swallowed so that progress reporting cannot break the install
            // or the plan building.
            OnPackProgressChanged?.Invoke(args);
        }
        catch { }
    }
}
