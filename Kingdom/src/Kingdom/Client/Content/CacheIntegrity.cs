using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Godot;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content;

/// <summary>
/// On-disk cache integrity verification at launch (CACHE_TAMPER recovery).
/// 
/// 1. Any tamper detection forces the next run to execute a full SHA-256 recomputation.
/// 2. Rolling Forced Full Re-Hash: Every 7th client launch executes a complete SHA-256 rehash of
///    all files under active pack directories, detecting offline tampering.
/// 3. Dirty flags can be cleared for a pack after a successful atomic commit.
/// </summary>
public static class CacheIntegrity
{
    private static readonly object CacheLock = new object();

    /// <summary>Dirty Packs dictionary mapped to pack_id -> needs_forced_rehash_on_next_run.</summary>
    private static readonly ConcurrentDictionary<string, bool> DirtyPacks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>O(1) Verified File Index mapping physical absolute file paths (case-insensitive) to SHA-256 and size.</summary>
    private static readonly ConcurrentDictionary<string, (string PackId, int PackVersion, string RelPath, long SizeBytes, string Sha256)> VerifiedFileIndex = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        MaxDepth = 32,
    };

    /// <summary>Forced full re-hash rolling counter cadence.</summary>
    public const int FullRehashLaunchInterval = 7;
    private static HashSet<string> _manifestAllowedPackIds = null;
    private static bool _forceFullRehashNextRun;

    public static IReadOnlyList<string> SetCurrentManifestAllowedPacks(IEnumerable<string> applicablePackIds)
    {
        lock (CacheLock)
        {
            // A null argument gives an empty allow set. Unlike the initial null state, that
            // rejects every pack.
            var allowed = new HashSet<string>(applicablePackIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _manifestAllowedPackIds = allowed;

            var cleared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Iterating over a snapshot lets entries be removed during the loop. The returned list
            // names each pack that lost at least one indexed file, once each.
            foreach (var entry in VerifiedFileIndex.ToArray())
            {
                if (!allowed.Contains(entry.Value.PackId))
                {
                    VerifiedFileIndex.TryRemove(entry.Key, out _);
                    cleared.Add(entry.Value.PackId);
                }
            }
            return cleared.ToList();
        }
    }

    public static bool IsPackAllowedByCurrentManifest(string packId)
    {
        if (string.IsNullOrWhiteSpace(packId)) return false;
        lock (CacheLock)
        {
            // Before the first call to SetCurrentManifestAllowedPacks the field is null, and every
            // non-blank pack id is allowed.
            return _manifestAllowedPackIds is null || _manifestAllowedPackIds.Contains(packId.Trim());
        }
    }

    /// <summary>Checks if a pack is currently dirty (tampered).</summary>
    public static bool IsPackDirty(string packId)
    {
        if (string.IsNullOrWhiteSpace(packId)) return false;
        return DirtyPacks.ContainsKey(packId.Trim());
    }

    /// <summary>Marks a pack as dirty, triggers forced rehash on next launch, and raises a CACHE_TAMPER event.</summary>
    public static void MarkPackDirty(string packId, string reason)
    {
        if (!string.IsNullOrWhiteSpace(packId))
        {
            DirtyPacks[packId.Trim()] = true;
        }

        // The flag is set even when packId is blank, so an unattributed tamper still forces the
        // next launch into a full rehash. It is kept in the trust state too, so a restart keeps it.
        _forceFullRehashNextRun = true;
        PersistForceFullRehash(true);

        // Raise transport CACHE_TAMPER security event
        ContentTransport.QueueSecurityEvent(ContentSecurityCode.CACHE_TAMPER, reason, packId: packId);
        GD.PrintErr($"[CacheIntegrity] CACHE_TAMPER on pack '{packId}': {reason}");
    }

    private static void PersistForceFullRehash(bool force, string overrideRootDir = null)
    {
        var trustState = ManifestVerifier.LoadTrustState(overrideRootDir);
        if (trustState.ForceFullRehashNextRun == force) return;
        trustState.ForceFullRehashNextRun = force;
        ManifestVerifier.SaveTrustState(trustState, overrideRootDir);
    }

    /// <summary>Clears dirty flag for a pack (called after successful atomic commit).</summary>
    public static void ClearPackDirty(string packId)
    {
        if (!string.IsNullOrWhiteSpace(packId))
        {
            DirtyPacks.TryRemove(packId.Trim(), out _);
        }
    }

    /// <summary>Computes deterministic SHA-256 of active.json content pointers (excluding ActiveJsonContentSha256 field).</summary>
    public static string ComputeActiveStateCanonicalSha256(ActiveContentStateFile state)
    {
        // A null state yields an empty string. That can never equal a stored hash, because the
        // caller treats a blank stored hash as a mismatch.
        if (state == null) return string.Empty;

        var sb = new StringBuilder();
        // The prefix and the line per pack form the hashed canonical form, so any change to the
        // field order or separators changes every stored self-hash. Packs are sorted by key with
        // ordinal comparison so the digest does not depend on dictionary order. Null entries are
        // skipped, so they add nothing to the digest.
        sb.Append("rk-active-v1|").Append(state.ManifestVersion).Append('\n');

        if (state.ActivePacks != null)
        {
            foreach (var kvp in state.ActivePacks.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var entry = kvp.Value;
                if (entry == null) continue;

                // Line format: pack_id|version|priority|sha256|files_manifest_sha|size|uncompressed|filecount
                sb.Append(entry.PackId).Append('|')
                  .Append(entry.Version).Append('|')
                  .Append((int)entry.Priority).Append('|')
                  .Append(entry.Sha256?.ToLowerInvariant()).Append('|')
                  .Append(entry.FilesManifestSha256?.ToLowerInvariant()).Append('|')
                  .Append(entry.SizeBytes).Append('|')
                  .Append(entry.UncompressedBytes).Append('|')
                  .Append(entry.FileCount).Append('\n');
            }
        }

        return ZipInspector.ComputeSha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// Verifies on-disk cache integrity at client launch, including rolling 7th-run full rehash cadence.
    /// </summary>
    public static CacheIntegrityReport VerifyOnLaunch(string overrideRootDir = null)
    {
        lock (CacheLock)
        {
            var rootDir = ManifestVerifier.ResolveContentRootPhysicalDir(overrideRootDir);
            var launchCounter = ManifestVerifier.IncrementAndGetLaunchCounter(overrideRootDir);

            // Check if we should execute a forced full re-hash (7th run or prior mismatch)
            var runFullRehash = _forceFullRehashNextRun || ManifestVerifier.LoadTrustState(overrideRootDir).ForceFullRehashNextRun
                || (launchCounter % FullRehashLaunchInterval == 0);

            ContentInstaller.ActivatePendingStagedOptionalPacksOnLaunch(rootDir);

            var errors = new List<string>();
            // The index is rebuilt from scratch on each launch check. Entries left from an earlier
            // pass or a manifest change would otherwise keep resolving files that this pass
            // rejects or no longer reaches.
            VerifiedFileIndex.Clear();

            var activeJsonPath = Path.Combine(rootDir, "active.json");
            if (!File.Exists(activeJsonPath))
            {
                // With no active.json nothing is checked, so the report is clean only if no pack
                // was flagged dirty earlier in this process.
                return new CacheIntegrityReport(DirtyPacks.IsEmpty, launchCounter, runFullRehash, DirtyPacks.Keys.ToList(), errors);
            }

            ActiveContentStateFile activeState = null;
            try
            {
                var json = File.ReadAllText(activeJsonPath, Encoding.UTF8);
                activeState = JsonSerializer.Deserialize<ActiveContentStateFile>(json, JsonOpts);
            }
            catch (Exception ex)
            {
                errors.Add($"active.json is corrupted: {ex.Message}");
            }

            // Either a parse failure or a file without ActivePacks leads here. Only a recovered
            // state continues. Otherwise active.json is deleted and an unclean report is returned,
            // and its error list may still be empty.
            if (activeState == null || activeState.ActivePacks == null)
            {
                // Attempt recovery from the last known good state
                ContentTransport.QueueSecurityEvent(ContentSecurityCode.CACHE_TAMPER, "active.json could not be parsed; attempting rollback to last_good_active.json.");
                if (ContentInstaller.TryRollbackToLastGoodActiveJson(rootDir, out var recovered) && recovered != null)
                {
                    activeState = recovered;
                    errors.Add("active.json was corrupted and restored from last_good_active.json.");
                }
                else
                {
                    // Delete corrupted active.json
                    try { File.Delete(activeJsonPath); } catch { }
                    return new CacheIntegrityReport(false, launchCounter, runFullRehash, DirtyPacks.Keys.ToList(), errors);
                }
            }

            // Check integrity of active.json file content itself against its self-hash pointer
            var computedActiveSha = ComputeActiveStateCanonicalSha256(activeState);
            // A missing self-hash counts as tampering, the same as a wrong one. Both force a full
            // rehash for the rest of this pass.
            if (string.IsNullOrWhiteSpace(activeState.ActiveJsonContentSha256) ||
                !string.Equals(computedActiveSha, activeState.ActiveJsonContentSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                var err = "active.json integrity hash mismatch (CACHE_TAMPER).";
                errors.Add(err);
                ContentTransport.QueueSecurityEvent(ContentSecurityCode.CACHE_TAMPER, err);
                runFullRehash = true; // Force deep scan if state hash tampered
            }

            // The loop walks a snapshot (ToList) because failed packs are removed from ActivePacks
            // inside it.
            foreach (var kvp in activeState.ActivePacks.ToList())
            {
                var packId = kvp.Key;
                var entry = kvp.Value;

                if (entry == null || !ManifestRules.IsValidPackId(packId) || entry.Version < 1)
                {
                    MarkPackDirty(packId, $"Invalid pointer entry for pack '{packId}'.");
                    errors.Add($"Invalid pointer entry for pack '{packId}'.");
                    continue;
                }

                var packActiveDir = Path.Combine(rootDir, "active", packId, entry.Version.ToString());
                var packManifestPath = Path.Combine(packActiveDir, "pack.json");

                if (!Directory.Exists(packActiveDir) || !File.Exists(packManifestPath))
                {
                    MarkPackDirty(packId, $"Missing active directory or pack.json for '{packId}' v{entry.Version}.");
                    errors.Add($"Missing active directory or pack.json for '{packId}' v{entry.Version}.");
                    continue;
                }

                // 1. Verify pack.json file digest matches active.json
                byte[] packManifestBytes;
                try { packManifestBytes = File.ReadAllBytes(packManifestPath); }
                catch (Exception ex)
                {
                    MarkPackDirty(packId, $"Could not read pack.json for '{packId}': {ex.Message}");
                    errors.Add($"Could not read pack.json for '{packId}'.");
                    continue;
                }

                var manifestFileSha = ZipInspector.ComputeSha256Hex(packManifestBytes);
                // A null FilesManifestSha256 never matches a computed hash, so it marks the pack
                // dirty.
                if (!string.Equals(manifestFileSha, entry.FilesManifestSha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    MarkPackDirty(packId, $"pack.json hash mismatch for '{packId}' v{entry.Version} (expected {entry.FilesManifestSha256}, got {manifestFileSha}).");
                    errors.Add($"pack.json hash mismatch for '{packId}'.");
                    runFullRehash = true;
                    continue;
                }

                // 2. Parse pack.json
                PackFilesManifestDto packManifest;
                try
                {
                    var json = Encoding.UTF8.GetString(packManifestBytes);
                    packManifest = JsonSerializer.Deserialize<PackFilesManifestDto>(json, JsonOpts);
                }
                catch (Exception ex)
                {
                    MarkPackDirty(packId, $"Failed to parse pack.json for '{packId}': {ex.Message}");
                    errors.Add($"Malformed pack.json for '{packId}'.");
                    continue;
                }

                // A null Files list is treated like a count mismatch.
                if (packManifest?.Files == null || packManifest.Files.Count != entry.FileCount)
                {
                    MarkPackDirty(packId, $"File count in pack.json ({packManifest?.Files?.Count}) does not match active pointer ({entry.FileCount}) for '{packId}'.");
                    errors.Add($"File count mismatch for '{packId}'.");
                    continue;
                }

                // 3. Validate each file in the manifest
                long sumSize = 0;
                bool fileIntegrityOk = true;

                foreach (var fileEntry in packManifest.Files)
                {
                    // Paths are validated against packActiveDir, so entries that would escape the
                    // pack directory stop the pack here. The 8 and 200 limits are passed the same
                    // way in TryResolveActivePhysicalFile.
                    if (fileEntry == null || !ZipInspector.ValidateRelativePath(fileEntry.Path, out var normRel, out _, 8, 200, packActiveDir))
                    {
                        MarkPackDirty(packId, $"Invalid relative path '{fileEntry?.Path}' in pack '{packId}'.");
                        errors.Add($"Invalid relative path in '{packId}'.");
                        fileIntegrityOk = false;
                        break;
                    }

                    var filePhysical = Path.GetFullPath(Path.Combine(packActiveDir, normRel.Replace('/', Path.DirectorySeparatorChar)));
                    
                    if (!File.Exists(filePhysical))
                    {
                        MarkPackDirty(packId, $"Missing file '{normRel}' in active pack '{packId}' v{entry.Version}.");
                        errors.Add($"Missing file '{normRel}' in '{packId}'.");
                        fileIntegrityOk = false;
                        break;
                    }

                    var fInfo = new FileInfo(filePhysical);
                    if (fInfo.Length != fileEntry.SizeBytes)
                    {
                        MarkPackDirty(packId, $"File size mismatch for '{normRel}' in '{packId}' (expected {fileEntry.SizeBytes}, found {fInfo.Length}).");
                        errors.Add($"File size mismatch for '{normRel}' in '{packId}'.");
                        fileIntegrityOk = false;
                        runFullRehash = true;
                        break;
                    }

                    // The sum covers only files that passed the size check. It is compared only
                    // when every file passed, so a partial sum is never reported.
                    sumSize += fInfo.Length;

                    // Full SHA-256 rehash on full rehash run, or for script/native files of required packs
                    // (types off the allow-list, so their category is Disallowed)
                    var extCheck = ContentAllowList.CheckExtension(normRel);
                    var isCritical = extCheck.Category == ContentAssetCategory.Disallowed;

                    // Outside full-rehash runs, only script and native files of Required packs are
                    // hashed. Other files get only the existence and size checks, plus the
                    // total-size check after the loop.
                    if (runFullRehash || (entry.Priority == ContentPackPriority.Required && isCritical))
                    {
                        var bytes = File.ReadAllBytes(filePhysical);
                        var sha = ZipInspector.ComputeSha256Hex(bytes);

                        if (!string.Equals(sha, fileEntry.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            MarkPackDirty(packId, $"SHA-256 mismatch on cached file '{normRel}' in '{packId}'.");
                            errors.Add($"SHA-256 mismatch on '{normRel}' in '{packId}'.");
                            fileIntegrityOk = false;
                            runFullRehash = true;
                            break;
                        }

                        // Also verify magic bytes of rehashed files
                        var check = ContentAllowList.ValidateFile(normRel, bytes);
                        if (!check.IsAllowed)
                        {
                            MarkPackDirty(packId, $"Magic-byte / allow-list check failed on cached file '{normRel}' in '{packId}': {check.Reason}");
                            errors.Add($"Magic-byte check failed on '{normRel}' in '{packId}'.");
                            fileIntegrityOk = false;
                            break;
                        }
                    }

                    // Cache verified paths in O(1) index for fast loads
                    VerifiedFileIndex[filePhysical] = (packId, entry.Version, normRel, fileEntry.SizeBytes, fileEntry.Sha256?.Trim());
                }

                if (fileIntegrityOk)
                {
                    // Verify pack total size
                    if (sumSize != entry.UncompressedBytes)
                    {
                        MarkPackDirty(packId, $"Total uncompressed size mismatch for '{packId}' (expected {entry.UncompressedBytes}, actual {sumSize}).");
                        errors.Add($"Total size mismatch for '{packId}'.");
                        fileIntegrityOk = false;
                    }
                }

                if (!fileIntegrityOk)
                {
                    // Remove broken pack from active packs list so it doesn't mount
                    activeState.ActivePacks.Remove(packId);
                }
            }

            // If everything was completely verified on this run, clear the forced rehash flag
            if (errors.Count == 0)
            {
                // The flag is cleared only when this pass recorded no errors, so one tampered
                // launch keeps forcing full rehashes until a launch completes with no errors.
                // Tamper reports from other threads during this pass can set the flag again before
                // this line clears it.
                _forceFullRehashNextRun = false;
                PersistForceFullRehash(false, overrideRootDir);
            }

            return new CacheIntegrityReport(
                IsClean: (errors.Count == 0 && DirtyPacks.IsEmpty),
                LaunchNumber: launchCounter,
                FullRehashExecuted: runFullRehash,
                DirtyPackIds: DirtyPacks.Keys.ToList(),
                TamperReasons: errors
            );
        }
    }

    /// <summary>
    /// Verifies a file's content read from disk against verified state index or supplied SHA metadata.
    /// Mismatch marks the pack dirty and raises CACHE_TAMPER.
    /// </summary>
    public static bool VerifyOnRead(string physicalOrRelativePath, ReadOnlySpan<byte> fileBytes, string expectedSha256Override = null, long? expectedSizeOverride = null)
    {
        if (string.IsNullOrWhiteSpace(physicalOrRelativePath)) return false;

        string absPath = Path.GetFullPath(physicalOrRelativePath);
        string relPath = physicalOrRelativePath;
        string expectedSha = expectedSha256Override;
        long? expectedSize = expectedSizeOverride;
        string packId = null;

        // The paths supplied in the override arguments take precedence. Index values only fill in
        // what the caller left null.
        if (VerifiedFileIndex.TryGetValue(absPath, out var idx))
        {
            packId = idx.PackId;
            relPath = idx.RelPath;
            expectedSha ??= idx.Sha256;
            expectedSize ??= idx.SizeBytes;
        }

        // Check size
        if (expectedSize.HasValue && fileBytes.Length != expectedSize.Value)
        {
            // Files outside the index are reported under the pack id "unknown". That key goes into
            // DirtyPacks, so the report stops being clean.
            MarkPackDirty(packId ?? "unknown", $"VerifyOnRead size mismatch on '{relPath}' (expected {expectedSize.Value}, got {fileBytes.Length}).");
            return false;
        }

        // Check SHA-256 hash
        if (!string.IsNullOrWhiteSpace(expectedSha))
        {
            var actualSha = ZipInspector.ComputeSha256Hex(fileBytes);
            if (!string.Equals(actualSha, expectedSha.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                MarkPackDirty(packId ?? "unknown", $"VerifyOnRead SHA-256 mismatch on '{relPath}'.");
                return false;
            }
        }

        // Check allow-list signature
        var allowCheck = ContentAllowList.ValidateFile(relPath, fileBytes);
        if (!allowCheck.IsAllowed)
        {
            MarkPackDirty(packId ?? "unknown", $"VerifyOnRead allow-list/magic mismatch on '{relPath}': {allowCheck.Reason}");
            return false;
        }

        return true;
    }

    /// <summary>Registers file hashes of a freshly installed/atomic-committed pack into the O(1) verified index.</summary>
    internal static void RegisterVerifiedPackFiles(string packId, int packVersion, string packActiveDir, PackFilesManifestDto manifest)
    {
        if (manifest?.Files == null) return;

        foreach (var entry in manifest.Files)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Path)) continue;

            // Paths are not validated here, unlike in VerifyOnLaunch, so the caller is relied on
            // to pass a manifest already checked at install.
            var absPath = Path.GetFullPath(Path.Combine(packActiveDir, entry.Path.Replace('/', Path.DirectorySeparatorChar)));
            VerifiedFileIndex[absPath] = (packId, packVersion, entry.Path, entry.SizeBytes, entry.Sha256.Trim());
        }
    }

    /// <summary>
    /// Resolves a relative game asset path (e.g. "assets/sprites/ant.png") to its physical filesystem path
    /// under the verified content index or active cache bases, populating SHA-256 and sizes.
    /// Returns false if missing, dirty, or not allowed by the current manifest.
    /// </summary>
    public static bool TryResolveActivePhysicalFile(string relativeAssetPath, out string physicalFilePath, out string expectedSha256, out long expectedSizeBytes, string overrideRootDir = null) =>
        TryResolveActivePhysicalFile(relativeAssetPath, out physicalFilePath, out expectedSha256, out expectedSizeBytes, out _, out _, overrideRootDir);

    public static bool TryResolveActivePhysicalFile(string relativeAssetPath, out string physicalFilePath, out string expectedSha256, out long expectedSizeBytes, out string packId, out int packVersion, string overrideRootDir = null)
    {
        physicalFilePath = string.Empty;
        expectedSha256 = string.Empty;
        expectedSizeBytes = 0;
        packId = string.Empty;
        packVersion = 0;

        if (!ZipInspector.ValidateRelativePath(relativeAssetPath, out var normRel, out _, 8, 200, null))
            return false;

        // 1. Check verified file index first
        foreach (var kvp in VerifiedFileIndex)
        {
            if (string.Equals(kvp.Value.RelPath, normRel, StringComparison.Ordinal) &&
                !IsPackDirty(kvp.Value.PackId) &&
                IsPackAllowedByCurrentManifest(kvp.Value.PackId) &&
                File.Exists(kvp.Key))
            {
                physicalFilePath = kvp.Key;
                expectedSha256 = kvp.Value.Sha256;
                expectedSizeBytes = kvp.Value.SizeBytes;
                packId = kvp.Value.PackId;
                packVersion = kvp.Value.PackVersion;
                return true;
            }
        }

        // 2. Fallback: check active.json on disk
        var rootDir = ManifestVerifier.ResolveContentRootPhysicalDir(overrideRootDir);
        var activeJsonPath = Path.Combine(rootDir, "active.json");
        if (!File.Exists(activeJsonPath)) return false;

        try
        {
            var activeState = JsonSerializer.Deserialize<ActiveContentStateFile>(File.ReadAllText(activeJsonPath, Encoding.UTF8), JsonOpts);
            if (activeState?.ActivePacks == null) return false;

            foreach (var kvp in activeState.ActivePacks)
            {
                // The disk fallback checks the dirty flag and the manifest allow set, but not
                // hashes or sizes. The expected values come straight from pack.json, and the
                // file's bytes are left to VerifyOnRead.
                if (IsPackDirty(kvp.Key) || !IsPackAllowedByCurrentManifest(kvp.Key)) continue;

                var packActiveDir = Path.Combine(rootDir, "active", kvp.Key, kvp.Value.Version.ToString());
                var filePhysical = Path.GetFullPath(Path.Combine(packActiveDir, normRel.Replace('/', Path.DirectorySeparatorChar)));
                var packManifestPath = Path.Combine(packActiveDir, "pack.json");

                if (File.Exists(filePhysical) && File.Exists(packManifestPath))
                {
                    var packManifest = JsonSerializer.Deserialize<PackFilesManifestDto>(File.ReadAllText(packManifestPath, Encoding.UTF8), JsonOpts);
                    var fileEntry = packManifest?.Files?.FirstOrDefault(f => string.Equals(f.Path, normRel, StringComparison.Ordinal));
                    if (fileEntry != null)
                    {
                        physicalFilePath = filePhysical;
                        expectedSha256 = fileEntry.Sha256;
                        expectedSizeBytes = fileEntry.SizeBytes;
                        packId = kvp.Key;
                        packVersion = kvp.Value.Version;

                        // Register in O(1) index for subsequent calls
                        VerifiedFileIndex[filePhysical] = (kvp.Key, kvp.Value.Version, normRel, fileEntry.SizeBytes, fileEntry.Sha256);
                        return true;
                    }
                }
            }
        }
        catch
        {
            // Fallback failures
        }

        return false;
    }
}
