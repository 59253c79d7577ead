using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Kingdom.Shared.Content;
using Kingdom.Shared.Versioning;

namespace RichKingdoms.Launcher;

/// <summary>
/// The launcher brain: checks for an update, downloads & swaps it, and launches the game.
/// </summary>
public sealed class UpdateEngine
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public const string DefaultServerUrl = "https://play.game-server.example";

    /// <summary>Downloads larger than this (when the update is optional) require a Y/N prompt first.</summary>
    public const long LargeDownloadPromptThresholdBytes = 150L * 1024 * 1024;

    private const int MaxParallelDownloads = 3;
    private const int MaxDownloadRetries = 4;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly LauncherOptions _opts;
    private readonly LauncherForm? _ui;
    private readonly LauncherLogger _log;

    private readonly string _appDir;
    private readonly string _localRoot;
    private readonly string _updatesRoot;

    public UpdateEngine(LauncherOptions opts, LauncherForm? ui, LauncherLogger log, string appDir, string localRoot, string updatesRoot)
    {
        _opts = opts;
        _ui = ui;
        _log = log;
        _appDir = appDir;
        _localRoot = localRoot;
        _updatesRoot = updatesRoot;
    }

    // -- Main flow ---------------------------------------------------------------------------------------------

    public async Task RunNormalOrUpdateFlowAsync(CancellationToken ct)
    {
        _log.Info($"Launcher started (updateMode={_opts.UpdateMode}, appDir={_appDir}).");

        RecoverUnfinishedJournals();

        if (_opts.WaitPid is { } waitPid)
        {
            _ui?.SetStatus("Waiting for Rich Kingdoms to close...");
            WaitForProcessExit(waitPid, TimeSpan.FromSeconds(15));
        }

        CheckPreviousUpdateHealth();

        string serverUrl = ResolveServerUrl();
        int installedBuild = DetectInstalledBuild();
        _log.Info($"Using server={serverUrl}, installedBuild={installedBuild}.");

        using HttpClient http = CreateHttpClient();

        // 1. Trusted keys (best-effort keyring refresh)
        Dictionary<string, string> trusted;
        HashSet<string> revoked;
        (trusted, revoked) = await LoadTrustedKeysAsync(http, serverUrl, ct);

        ClientUpdateCheckResponse? updateInfo = null;
        ClientReleaseManifestDto? manifest = null;

        try
        {
            // 2. Manifest
            _ui?.SetStatus("Checking for updates...");
            string url = $"{serverUrl}/api/client/manifest?platform=windows&build={installedBuild}";
            _log.Verbose($"GET {url}");
            using HttpResponseMessage resp = await http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.Warn($"Manifest check returned HTTP {(int)resp.StatusCode}; launching installed build.");
                LaunchGame();
                return;
            }

            string body = await resp.Content.ReadAsStringAsync(ct);
            updateInfo = JsonSerializer.Deserialize<ClientUpdateCheckResponse>(body, JsonOpts);
        }
        catch (OperationCanceledException) { _log.Info("Update check cancelled by user."); return; }
        catch (Exception ex)
        {
            _log.Warn($"Server unreachable during manifest check ({ex.Message}); launching installed build.");
            LaunchGame();
            return;
        }

        if (updateInfo is null || !updateInfo.HasRelease || string.IsNullOrWhiteSpace(updateInfo.EnvelopeJson))
        {
            _log.Info("No active client release on server; launching installed build.");
            LaunchGame();
            return;
        }

        // 3. Verify the signed manifest
        if (!ClientReleaseRules.VerifyAndParse(updateInfo.EnvelopeJson!, trusted, out manifest, out string? verifyReason, revoked)
            || manifest is null)
        {
            _log.Error($"Client release manifest verification failed: {verifyReason}. Launching installed build.");
            LaunchGame();
            return;
        }

        // The server flags are checked together with the build number, so a manifest newer than
        // the installed build still goes on to the file comparison.
        if (!updateInfo.UpdateAvailable && !updateInfo.UpdateRequired && manifest.Build <= installedBuild)
        {
            _log.Info($"Client is up to date (build {installedBuild}). Launching game.");
            LaunchGame();
            return;
        }

        // 4. Compute changed/stale files
        _ui?.SetStatus($"Checking files for build {manifest.Build}...");
        // Patch packs are checked, downloaded and swapped like any other release file. They also
        // count as known paths for the stale-file scan.
        var manifestFiles = new List<ClientReleaseFileDto>(manifest.Files);
        if (manifest.PatchPacks is { Count: > 0 }) manifestFiles.AddRange(manifest.PatchPacks);

        List<ClientReleaseFileDto> changed = ComputeChangedFiles(manifestFiles, ct);
        List<string> stale = ComputeStaleFiles(manifestFiles);

        // When files differ or are stale, the update continues even if the build number did not
        // increase, which repairs a damaged install.
        if (changed.Count == 0 && stale.Count == 0 && manifest.Build <= installedBuild)
        {
            _log.Info("All files match manifest; launching game.");
            LaunchGame();
            return;
        }

        long totalDownload = changed.Sum(f => f.SizeBytes);
        _log.Info($"Update {installedBuild} -> {manifest.Build}: {changed.Count} file(s) changed ({ClientReleaseRules.FormatBytes(totalDownload)}), {stale.Count} stale file(s).");

        // Large-download prompt for optional updates
        if (!updateInfo.UpdateRequired && totalDownload > LargeDownloadPromptThresholdBytes && _ui is not null)
        {
            if (!_ui.PromptYesNo("Large Update Available", $"Rich Kingdoms build {manifest.Build} ({manifest.Version}) is available ({ClientReleaseRules.FormatBytes(totalDownload)}).\n\nDownload and install now?"))
            {
                _log.Info("User deferred large non-required update; launching installed build.");
                LaunchGame();
                return;
            }
        }

        // 5. Stage + download
        string stagedDir = Path.Combine(_updatesRoot, manifest.Build.ToString(), "staged");
        Directory.CreateDirectory(stagedDir);

        try
        {
            await DownloadFilesAsync(http, manifest, changed, stagedDir, ct);
        }
        catch (OperationCanceledException)
        {
            _log.Info("Download cancelled by user.");
            // After a cancelled download, the old build is launched only if the update was
            // optional.
            if (!updateInfo.UpdateRequired)
                LaunchGame();
            return;
        }
        catch (Exception ex)
        {
            _log.Error($"Download failed: {ex.Message}");
            if (updateInfo.UpdateRequired)
                _ui?.ShowWarning("Update Failed", $"Could not download required update (build {manifest.Build}):\n{ex.Message}");
            else
                LaunchGame($"--rk-update-failed \"Download failed: {SanitizeArg(ex.Message)}\"");
            return;
        }

        // 6. Wait for game to close
        if (!WaitUntilGameClosed(ct))
        {
            _log.Warn("User cancelled while waiting for RichKingdoms.exe to close.");
            return;
        }

        // 7. Swap (self-update deferred)
        ClientReleaseFileDto? launcherSelf = changed.FirstOrDefault(f => string.Equals(f.Path, "RichKingdomsLauncher.exe", StringComparison.OrdinalIgnoreCase));
        List<ClientReleaseFileDto> swapFiles = changed.Where(f => !string.Equals(f.Path, "RichKingdomsLauncher.exe", StringComparison.OrdinalIgnoreCase)).ToList();

        var plan = new ElevatedSwapPlan
        {
            Build = manifest.Build,
            FromBuild = installedBuild,
            AppDir = _appDir,
            StagedDir = stagedDir,
            EnvelopeJson = updateInfo.EnvelopeJson!,
            ActivePatchPath = manifest.PatchPacks?.FirstOrDefault()?.Path,
            ActivePatchSha256 = manifest.PatchPacks?.FirstOrDefault()?.Sha256,
            FilesToSwap = swapFiles,
            StaleRelativePaths = stale
        };

        _ui?.SetStatus($"Installing build {manifest.Build}...");
        _ui?.SetMarquee();

        (bool okSwap, string? swapError) = (false, (string?)null);
        // A write probe decides whether the swap runs in this process or in an elevated helper.
        if (!CanWriteToDirectory(_appDir))
        {
            _log.Info($"Directory '{_appDir}' is not writable; requesting UAC elevation for swap.");
            (okSwap, swapError) = RunElevatedSwap(plan);
            if (!okSwap && string.Equals(swapError, "UAC_DECLINED", StringComparison.Ordinal))
            {
                _log.Warn("User declined UAC elevation; launching old build with warning.");
                LaunchGame("--rk-update-failed \"Update needs administrator permission\"");
                return;
            }
        }
        else
        {
            (okSwap, swapError) = ExecuteSwapPlan(plan);
        }

        if (!okSwap)
        {
            _log.Error($"Swap failed: {swapError}");
            LaunchGame($"--rk-update-failed \"{SanitizeArg(swapError ?? "Swap failed")}\"");
            return;
        }

        // 8. Launcher self-update hop
        if (launcherSelf is not null)
        {
            // The new launcher cannot overwrite its own running executable. The staged copy is
            // started instead, and it waits for this process to exit before replacing the launcher
            // in the app directory.
            string stagedSelf = Path.Combine(stagedDir, launcherSelf.Path.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(stagedSelf))
            {
                string appLauncher = Path.Combine(_appDir, "RichKingdomsLauncher.exe");
                int myPid = Environment.ProcessId;
                _log.Info($"Starting staged launcher for self-update hop (pid={myPid}).");

                var psi = new ProcessStartInfo
                {
                    FileName = stagedSelf,
                    WorkingDirectory = _appDir,
                    UseShellExecute = !CanWriteToDirectory(_appDir),
                    Verb = CanWriteToDirectory(_appDir) ? string.Empty : "runas",
                    Arguments = $"--finish-self-update --target \"{appLauncher}\" --wait-pid {myPid} --app-dir \"{_appDir}\" --from-build {installedBuild} --build {manifest.Build}"
                };

                try
                {
                    Process.Start(psi);
                    return; // hand off to the staged copy; it will launch the game after replacing us
                }
                catch (Exception ex)
                {
                    _log.Warn($"Launcher self-update hop failed ({ex.Message}); continuing to launch game.");
                }
            }
        }

        // 9. Done
        _log.Info($"Update to build {manifest.Build} completed. Launching game.");
        LaunchGame();
    }

    // -- Elevated apply mode -----------------------------------------------------------------------------------

    public int RunElevatedApplyMode()
    {
        if (string.IsNullOrWhiteSpace(_opts.ApplyElevatedPlanPath) || !File.Exists(_opts.ApplyElevatedPlanPath))
        {
            _log.Error("Elevated apply plan file missing.");
            return 2;
        }

        try
        {
            string json = File.ReadAllText(_opts.ApplyElevatedPlanPath, Encoding.UTF8);
            var plan = JsonSerializer.Deserialize<ElevatedSwapPlan>(json, JsonOpts);
            if (plan is null) return 2;

            if (!PlanMatchesSignedManifest(plan, out string? planReason))
            {
                _log.Error($"Elevated apply plan rejected: {planReason}");
                return 2;
            }

            (bool ok, string? error) = ExecuteSwapPlan(plan);
            if (!ok)
            {
                _log.Error($"Elevated swap failed: {error}");
                return 3;
            }

            return 0;
        }
        catch (Exception ex)
        {
            _log.Error($"Elevated apply exception: {ex.Message}");
            return 4;
        }
    }

    /// <summary>
    /// Checks the plan against its signed manifest. The envelope must verify with the trusted keys,
    /// and the build, app directory, file hashes, patch entry and stale paths must agree with it.
    /// </summary>
    private bool PlanMatchesSignedManifest(ElevatedSwapPlan plan, out string? reason)
    {
        using HttpClient http = CreateHttpClient();
        (Dictionary<string, string> trusted, HashSet<string> revoked) = Task.Run(() => LoadTrustedKeysAsync(http, ResolveServerUrl(), CancellationToken.None)).GetAwaiter().GetResult();
        if (!ClientReleaseRules.VerifyAndParse(plan.EnvelopeJson, trusted, out ClientReleaseManifestDto? manifest, out reason, revoked) || manifest is null)
            return false;

        reason = "Plan does not match the signed manifest.";
        string appDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_appDir));
        if (manifest.Build != plan.Build
            || !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.AppDir)), appDir, StringComparison.OrdinalIgnoreCase))
            return false;

        var signed = new List<ClientReleaseFileDto>(manifest.Files);
        if (manifest.PatchPacks is { Count: > 0 }) signed.AddRange(manifest.PatchPacks);
        foreach (ClientReleaseFileDto f in plan.FilesToSwap)
        {
            if (!signed.Any(s => string.Equals(s.Path, f.Path, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        ClientReleaseFileDto? patch = manifest.PatchPacks?.FirstOrDefault();
        if (!string.Equals(plan.ActivePatchPath, patch?.Path, StringComparison.Ordinal) || !string.Equals(plan.ActivePatchSha256, patch?.Sha256, StringComparison.Ordinal))
            return false;

        string[] staleRoots =
        {
            Path.Combine(appDir, "data_RichKingdoms_windows_x86_64") + Path.DirectorySeparatorChar,
            Path.Combine(appDir, "patches") + Path.DirectorySeparatorChar
        };
        foreach (string stale in plan.StaleRelativePaths)
        {
            string full = Path.GetFullPath(Path.Combine(appDir, stale.Replace('/', Path.DirectorySeparatorChar)));
            if (!staleRoots.Any(r => full.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        reason = null;
        return true;
    }

    // -- Finish self update mode -------------------------------------------------------------------------------

    public int RunFinishSelfUpdateMode()
    {
        // Waits for the launcher that started this copy to exit. Then, if this process is not the
        // target path, it copies itself to target.rknew, backs up the old launcher and moves the
        // new one in. It launches the game in every case, with a failure argument if something
        // threw.
        try
        {
            if (_opts.WaitPid is { } waitPid)
                WaitForProcessExit(waitPid, TimeSpan.FromSeconds(20));

            string target = _opts.TargetPath ?? Path.Combine(_appDir, "RichKingdomsLauncher.exe");
            string current = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? string.Empty;
            int fromBuild = _opts.FromBuild ?? VersionInfo.ClientBuild;

            // If we're a staged copy (not the target), replace target with ourselves.
            if (!string.IsNullOrWhiteSpace(current) && File.Exists(current) &&
                !string.Equals(Path.GetFullPath(current), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                // The launcher is copied beside the target first, so the final replacement is a
                // move within one directory.
                string newPath = target + ".rknew";
                File.Copy(current, newPath, overwrite: true);

                string backupLauncherDir = Path.Combine(_updatesRoot, "backup", fromBuild.ToString());
                Directory.CreateDirectory(backupLauncherDir);
                string backupFile = Path.Combine(backupLauncherDir, "RichKingdomsLauncher.exe");
                if (File.Exists(target))
                    MoveWithRetry(target, backupFile, overwrite: true);

                MoveWithRetry(newPath, target, overwrite: true);
                _log.Info($"Replaced launcher at '{target}'.");
            }

            LaunchGame(null);
            return 0;
        }
        catch (Exception ex)
        {
            _log.Error($"Finish self-update failed: {ex.Message}");
            LaunchGame($"--rk-update-failed \"Launcher self-update failed: {SanitizeArg(ex.Message)}\"");
            return 1;
        }
    }

    // -- Helpers -----------------------------------------------------------------------------------------------

    private static HttpClient CreateHttpClient()
    {
#if NETFRAMEWORK
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
#else
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(30),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
#endif

        var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RichKingdomsLauncher/1.2.9");
        return http;
    }

    /// <summary>
    /// The command-line override wins, then ServerUrl from launcher.json, then the default.
    /// Trailing slashes are removed so that "/api/..." can be appended directly.
    /// </summary>
    private string ResolveServerUrl()
    {
        if (!string.IsNullOrWhiteSpace(_opts.ServerOverride))
            return _opts.ServerOverride.Trim().TrimEnd('/');

        string configPath = Path.Combine(_localRoot, "launcher.json");
        if (File.Exists(configPath))
        {
            try
            {
                var config = JsonSerializer.Deserialize<LauncherConfigModel>(File.ReadAllText(configPath, Encoding.UTF8), JsonOpts);
                if (!string.IsNullOrWhiteSpace(config?.ServerUrl))
                    return config.ServerUrl.Trim().TrimEnd('/');
            }
            catch
            {
            }
        }

        return DefaultServerUrl;
    }

    /// <summary>
    /// Reads the build from the signed payload stored in installed-release.json. The signature is
    /// not checked here. Any missing, unparsable or non-positive value falls back to the constant
    /// build.
    /// </summary>
    private int DetectInstalledBuild()
    {
        string installedPath = Path.Combine(_appDir, "installed-release.json");
        if (File.Exists(installedPath))
        {
            try
            {
                var installed = JsonSerializer.Deserialize<InstalledReleaseModel>(File.ReadAllText(installedPath, Encoding.UTF8), JsonOpts);
                if (!string.IsNullOrWhiteSpace(installed?.EnvelopeJson))
                {
                    var envelope = JsonSerializer.Deserialize<ContentEnvelopeDto>(installed.EnvelopeJson, JsonOpts);
                    if (!string.IsNullOrWhiteSpace(envelope?.PayloadJson))
                    {
                        var installedManifest = JsonSerializer.Deserialize<ClientReleaseManifestDto>(envelope.PayloadJson, JsonOpts);
                        if (installedManifest is not null && installedManifest.Build > 0)
                            return installedManifest.Build;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Could not read installed-release.json ({ex.Message}); falling back to VersionInfo.ClientBuild.");
            }
        }

        return VersionInfo.ClientBuild;
    }

    /// <summary>
    /// Starts from the compiled-in keys. The server keyring is applied only if it is signed by a
    /// key that is already trusted. Any failure leaves the compiled-in keys unchanged and the
    /// revoked set empty.
    /// </summary>
    private async Task<(Dictionary<string, string> Trusted, HashSet<string> Revoked)> LoadTrustedKeysAsync(HttpClient http, string serverUrl, CancellationToken ct)
    {
        Dictionary<string, string> trusted = ClientReleaseTrust.GetInitialTrustedPublicKeys(false);
        var revoked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using HttpResponseMessage resp = await http.GetAsync($"{serverUrl}/api/content/keyring", ct);
            if (!resp.IsSuccessStatusCode)
                return (trusted, revoked);

            var record = JsonSerializer.Deserialize<KeyringRecordDto>(await resp.Content.ReadAsStringAsync(ct), JsonOpts);
            if (record is null || string.IsNullOrWhiteSpace(record.SignerKeyId))
                return (trusted, revoked);

            if (!trusted.TryGetValue(record.SignerKeyId.Trim(), out string? signerKey))
                return (trusted, revoked);

            ManifestValidationResult validation = ContentSignature.VerifyKeyringRecord(record, signerKey);
            if (!validation.IsValid)
            {
                _log.Warn($"Keyring verification failed ({validation.Reason}); using compiled-in keys.");
                return (trusted, revoked);
            }

            var payload = JsonSerializer.Deserialize<KeyringPayloadDto>(record.PayloadJson, JsonOpts);
            if (payload is not null)
            {
                if (payload.TrustedKeys is not null)
                {
                    foreach (PublicKeyEntryDto key in payload.TrustedKeys)
                    {
                        if (!string.IsNullOrWhiteSpace(key.KeyId) && !string.IsNullOrWhiteSpace(key.PublicKeyBase64))
                            trusted[key.KeyId.Trim()] = key.PublicKeyBase64.Trim();
                    }
                }

                if (payload.RevokedKeyIds is not null)
                {
                    foreach (string keyId in payload.RevokedKeyIds)
                    {
                        if (!string.IsNullOrWhiteSpace(keyId))
                            revoked.Add(keyId.Trim());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Verbose($"Keyring refresh skipped ({ex.Message}).");
        }

        return (trusted, revoked);
    }

    /// <summary>
    /// Returns the manifest entries whose local file is missing, has a different size, or has a
    /// different SHA-256. Hashes are cached by size and last-write time in hashcache.json. An
    /// unreadable cache is ignored, and a failed cache write is not fatal.
    /// </summary>
    private List<ClientReleaseFileDto> ComputeChangedFiles(List<ClientReleaseFileDto> manifestFiles, CancellationToken ct)
    {
        string cachePath = Path.Combine(_updatesRoot, "hashcache.json");
        var cache = new Dictionary<string, HashCacheEntry>(StringComparer.OrdinalIgnoreCase);

        if (File.Exists(cachePath))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, HashCacheEntry>>(File.ReadAllText(cachePath, Encoding.UTF8), JsonOpts);
                if (loaded is not null)
                {
                    foreach (KeyValuePair<string, HashCacheEntry> pair in loaded)
                        cache[pair.Key] = pair.Value;
                }
            }
            catch
            {
            }
        }

        var changed = new List<ClientReleaseFileDto>();
        bool cacheDirty = false;

        foreach (ClientReleaseFileDto file in manifestFiles)
        {
            ct.ThrowIfCancellationRequested();
            string localPath = Path.Combine(_appDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(localPath))
            {
                changed.Add(file);
                continue;
            }

            var info = new FileInfo(localPath);
            if (info.Length != file.SizeBytes)
            {
                changed.Add(file);
                continue;
            }

            string hash;
            // A cached hash is used only when the file's size and last-write time both match what
            // was recorded. Any change to either forces a rehash.
            if (cache.TryGetValue(file.Path, out HashCacheEntry? cached) && cached.Size == info.Length
                && cached.MtimeUtcTicks == info.LastWriteTimeUtc.Ticks && !string.IsNullOrWhiteSpace(cached.Sha256))
            {
                hash = cached.Sha256;
            }
            else
            {
                hash = ComputeFileSha256Hex(localPath);
                cache[file.Path] = new HashCacheEntry { Size = info.Length, MtimeUtcTicks = info.LastWriteTimeUtc.Ticks, Sha256 = hash };
                cacheDirty = true;
            }

            if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                changed.Add(file);
        }

        if (cacheDirty)
        {
            try
            {
                // The cache is written to a temporary file and then moved into place, so an
                // interrupted write cannot leave a truncated cache.
                string tmpPath = cachePath + ".tmp";
                File.WriteAllText(tmpPath, JsonSerializer.Serialize(cache, JsonOpts), Utf8NoBom);
                File.Move(tmpPath, cachePath, overwrite: true);
            }
            catch
            {
            }
        }

        return changed;
    }

    /// <summary>
    /// Lists files under the data folder and the patches folder that no manifest entry names. Paths
    /// are compared case-insensitively with '/' separators. patches.json is excluded because the
    /// swap writes it itself.
    /// </summary>
    private List<string> ComputeStaleFiles(List<ClientReleaseFileDto> manifestFiles)
    {
        var known = new HashSet<string>(manifestFiles.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var stale = new List<string>();

        // The trailing slash is trimmed so that Path.Combine produces a plain directory name.
        foreach (string root in new[] { "data_RichKingdoms_windows_x86_64/".TrimEnd('/'), "patches" })
        {
            string rootDir = Path.Combine(_appDir, root);
            if (!Directory.Exists(rootDir)) continue;

            foreach (string filePath in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(_appDir, filePath).Replace('\\', '/');
                if (!string.Equals(relative, "patches/patches.json", StringComparison.OrdinalIgnoreCase) && !known.Contains(relative))
                    stale.Add(relative);
            }
        }

        return stale;
    }

    /// <summary>
    /// At most MaxParallelDownloads files are downloaded at once. The progress callbacks can run
    /// concurrently, so the running total is updated with Interlocked.Add.
    /// </summary>
    private async Task DownloadFilesAsync(HttpClient http, ClientReleaseManifestDto manifest, List<ClientReleaseFileDto> files, string stagedDir, CancellationToken ct)
    {
        if (files.Count == 0) return;

        long totalBytes = files.Sum(f => f.SizeBytes);
        long downloadedBytes = 0;

        _ui?.SetStatus($"Downloading build {manifest.Build} ({files.Count} files)...");
        _ui?.SetProgress(0L, totalBytes);

        using var sem = new SemaphoreSlim(MaxParallelDownloads, MaxParallelDownloads);
        await Task.WhenAll(files.Select(async file =>
        {
            await sem.WaitAsync(ct);
            try
            {
                await DownloadSingleFileAsync(http, manifest.BaseUrl, file, stagedDir, delta =>
                {
                    long done = Interlocked.Add(ref downloadedBytes, delta);
                    _ui?.SetProgress(done, totalBytes);
                }, ct);
            }
            finally
            {
                sem.Release();
            }
        }).ToList());
    }

    /// <summary>
    /// Downloads one file into the staged directory, resuming from its ".part" file when possible.
    /// Throws if the URL does not resolve to HTTPS, if retries run out, or if the size or hash does
    /// not match.
    /// </summary>
    private async Task DownloadSingleFileAsync(HttpClient http, string baseUrl, ClientReleaseFileDto file, string stagedDir, Action<long> onProgressDelta, CancellationToken ct)
    {
        if (!ClientReleaseRules.TryResolveHttpsUrl(baseUrl, file.Url, out var url) || string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException($"Refused non-HTTPS URL for '{file.Path}'.");

        string finalPath = Path.Combine(stagedDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

        // A staged file left over from an earlier run is reused only if both its size and its hash
        // match. Otherwise it is deleted and downloaded again.
        if (File.Exists(finalPath))
        {
            var existing = new FileInfo(finalPath);
            if (existing.Length == file.SizeBytes && string.Equals(ComputeFileSha256Hex(finalPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                onProgressDelta(file.SizeBytes);
                return;
            }

            File.Delete(finalPath);
        }

        string partPath = finalPath + ".part";
        long reported = 0;

        for (int attempt = 1; attempt <= MaxDownloadRetries; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                long resumeFrom = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
                // A part file longer than the expected size cannot be resumed and is restarted
                // from zero.
                if (resumeFrom > file.SizeBytes)
                {
                    File.Delete(partPath);
                    resumeFrom = 0;
                }

                // Progress is reported as deltas. `reported` tracks the bytes of this file already
                // counted, so bytes resumed or rewritten on a retry are not counted twice toward
                // the total.
                if (resumeFrom > reported)
                {
                    onProgressDelta(resumeFrom - reported);
                    reported = resumeFrom;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (resumeFrom > 0)
                    request.Headers.Range = new RangeHeaderValue(resumeFrom, null);

                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // The server ignored the Range header and sent the whole file with 200. Resetting
                // resumeFrom makes the part file open with Create, so the full body is not
                // appended after the partial bytes.
                if (resumeFrom > 0 && response.StatusCode == HttpStatusCode.OK)
                {
                    resumeFrom = 0;
                }
                else
                {
                    // 416 means the requested start offset is at or past the end of the file, so
                    // the part file is taken as complete. The size and hash checks after the loop
                    // decide whether it really is.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        break;
                    response.EnsureSuccessStatusCode();
                }

                // The part file is appended to only when a ranged request got 206. Every other
                // success case rewrites it from the start.
                FileMode mode = resumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create;

                using Stream source = await response.Content.ReadAsStreamAsync(ct);
                using var target = new FileStream(partPath, mode, FileAccess.Write, FileShare.None, 65536, useAsync: true);

                byte[] buffer = new byte[65536];
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read, ct);
                    long written = target.Position;
                    if (written > reported)
                    {
                        onProgressDelta(written - reported);
                        reported = written;
                    }
                }

                break;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Warn($"Download attempt {attempt}/{MaxDownloadRetries} failed for '{file.Path}': {ex.Message}");
                if (attempt >= MaxDownloadRetries)
                    throw;

                _ui?.SetStatus("Download interrupted. Retrying...");
                // The retry backoff doubles each time. With four attempts, the waits after
                // failures 1, 2 and 3 are 1 s, 2 s and 4 s. After the fourth failure the exception
                // propagates.
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)), ct);
            }
        }

        var partInfo = new FileInfo(partPath);
        if (!partInfo.Exists || partInfo.Length != file.SizeBytes)
        {
            TryDeleteFile(partPath);
            throw new InvalidOperationException($"Size mismatch for '{file.Path}': expected {file.SizeBytes}, got {(partInfo.Exists ? partInfo.Length : 0L)}.");
        }

        string actualHash = ComputeFileSha256Hex(partPath);
        if (!string.Equals(actualHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDeleteFile(partPath);
            throw new InvalidOperationException($"SHA-256 mismatch for '{file.Path}': expected {file.Sha256}, got {actualHash}.");
        }

        // The verified part file becomes the staged file only after both the size and SHA-256
        // checks pass, so the staged directory holds only verified files.
        File.Move(partPath, finalPath, overwrite: true);
    }

    /// <summary>
    /// Applies a plan with a journal so that it can be undone. The steps are: copy and verify each
    /// file, back up the old one, move the new one in, delete stale files, write
    /// installed-release.json and patches.json, then write a pending-verify marker for the health
    /// check. This runs either in this process or in the elevated helper, so it must depend only on
    /// the plan and _updatesRoot. Returns (false, message) after a rollback, and never throws out
    /// of the swap loop.
    /// </summary>
    private (bool Ok, string? Error) ExecuteSwapPlan(ElevatedSwapPlan plan)
    {
        string buildDir = Path.Combine(_updatesRoot, plan.Build.ToString());
        Directory.CreateDirectory(buildDir);
        string backupDir = Path.Combine(_updatesRoot, "backup", plan.FromBuild.ToString());
        Directory.CreateDirectory(backupDir);
        string journalPath = Path.Combine(buildDir, "journal.json");

        var journal = new SwapJournalModel
        {
            Build = plan.Build,
            FromBuild = plan.FromBuild,
            AppDir = plan.AppDir,
            BackupDir = backupDir,
            Completed = false
        };

        foreach (ClientReleaseFileDto file in plan.FilesToSwap)
        {
            string stagedPath = Path.Combine(plan.StagedDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
            journal.Steps.Add(new SwapJournalEntry { RelativePath = file.Path, StagedPath = stagedPath, ExpectedSha256 = file.Sha256 });
        }

        // The journal is written to disk before any file in the app directory is touched. If the
        // process dies at any point after this, RecoverUnfinishedJournals finds Completed=false on
        // the next start and rolls back.
        SaveJournal(journalPath, journal);

        try
        {
            foreach (SwapJournalEntry step in journal.Steps)
            {
                string targetPath = Path.Combine(plan.AppDir, step.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

                string newPath = targetPath + ".rknew";
                // The staged file is copied next to the target and its hash is checked there
                // before anything is replaced. A bad copy therefore fails before the existing file
                // is moved away.
                File.Copy(step.StagedPath, newPath, overwrite: true);
                if (!string.Equals(ComputeFileSha256Hex(newPath), step.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteFile(newPath);
                    throw new InvalidOperationException($"Post-copy SHA-256 mismatch for '{step.RelativePath}'.");
                }

                // The old file is moved into the backup folder, and the journal is saved with
                // BackedUp=true before the new file is moved in. Rollback then knows a backup
                // exists even if the process stops right after this move.
                if (File.Exists(targetPath))
                {
                    step.HadExisting = true;
                    string backupPath = Path.Combine(backupDir, step.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    MoveWithRetry(targetPath, backupPath, overwrite: true);
                    step.BackedUp = true;
                    SaveJournal(journalPath, journal);
                }

                // The journal is saved after every move, so each flag on disk matches what has
                // actually happened to that file.
                MoveWithRetry(newPath, targetPath, overwrite: true);
                step.MovedIn = true;
                SaveJournal(journalPath, journal);
            }

            foreach (string stalePath in plan.StaleRelativePaths)
                TryDeleteFile(Path.Combine(plan.AppDir, stalePath.Replace('/', Path.DirectorySeparatorChar)));

            string installedPath = Path.Combine(plan.AppDir, "installed-release.json");
            string installedNew = installedPath + ".rknew";
            File.WriteAllText(installedNew, JsonSerializer.Serialize(new InstalledReleaseModel { EnvelopeJson = plan.EnvelopeJson, AppliedUtc = DateTime.UtcNow }, JsonOpts), Utf8NoBom);
            MoveWithRetry(installedNew, installedPath, overwrite: true);

            string patchesDir = Path.Combine(plan.AppDir, "patches");
            string patchesJson = Path.Combine(patchesDir, "patches.json");
            if (!string.IsNullOrWhiteSpace(plan.ActivePatchPath) && !string.IsNullOrWhiteSpace(plan.ActivePatchSha256))
            {
                Directory.CreateDirectory(patchesDir);
                string patchesNew = patchesJson + ".rknew";
                var activePatch = new
                {
                    ActivePatch = plan.ActivePatchPath,
                    Sha256 = plan.ActivePatchSha256,
                    Build = plan.Build,
                    UpdatedUtc = DateTime.UtcNow
                };
                File.WriteAllText(patchesNew, JsonSerializer.Serialize(activePatch, JsonOpts), Utf8NoBom);
                MoveWithRetry(patchesNew, patchesJson, overwrite: true);
            }
            else
            {
                TryDeleteFile(patchesJson);
            }

            var pending = new PendingVerifyModel { Build = plan.Build, FromBuild = plan.FromBuild, FailCount = 0, AppliedUtc = DateTime.UtcNow };
            File.WriteAllText(Path.Combine(_updatesRoot, $"pending-verify-{plan.Build}.json"), JsonSerializer.Serialize(pending, JsonOpts), Utf8NoBom);

            // Completed is set only after the installed-release, patches and pending-verify files
            // are all written. A crash before this point rolls the whole swap back on the next
            // start.
            journal.Completed = true;
            SaveJournal(journalPath, journal);
            // Only the backup for the build just replaced is kept. The health check uses that
            // backup to restore the previous version if the new build fails to start twice.
            PruneOldBackups(plan.FromBuild);
            return (true, null);
        }
        catch (Exception ex)
        {
            _log.Error($"Swap error: {ex.Message}. Replaying journal in reverse.");
            RollbackJournal(journal);
            // The journal is also marked Completed after a rollback, so that startup recovery does
            // not replay the same rollback again.
            journal.Completed = true;
            SaveJournal(journalPath, journal);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Writes the plan next to the build's staging folder and reruns this executable elevated with
    /// --apply-elevated. It blocks until the helper exits, and treats exit code 0 as success.
    /// </summary>
    private (bool Ok, string? Error) RunElevatedSwap(ElevatedSwapPlan plan)
    {
        string planPath = Path.Combine(_updatesRoot, plan.Build.ToString(), "elevated-plan.json");
        Directory.CreateDirectory(Path.GetDirectoryName(planPath)!);
        File.WriteAllText(planPath, JsonSerializer.Serialize(plan, JsonOpts), Utf8NoBom);

        string self = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? string.Empty;
        var psi = new ProcessStartInfo
        {
            FileName = self,
            WorkingDirectory = _appDir,
            UseShellExecute = true,
            Verb = "runas",
            Arguments = $"--apply-elevated \"{planPath}\" --app-dir \"{_appDir}\""
        };

        try
        {
            using Process? helper = Process.Start(psi);
            if (helper is null)
                return (false, "Failed to start elevated helper.");

            helper.WaitForExit();
            return helper.ExitCode == 0 ? (true, null) : (false, $"Elevated swap exited with code {helper.ExitCode}.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return (false, "UAC_DECLINED");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Runs before anything else in the main flow, so that a swap interrupted by a crash or a kill
    /// is undone before the installed build is detected or launched.
    /// </summary>
    private void RecoverUnfinishedJournals()
    {
        if (!Directory.Exists(_updatesRoot)) return;

        foreach (string dir in Directory.EnumerateDirectories(_updatesRoot))
        {
            string journalPath = Path.Combine(dir, "journal.json");
            if (!File.Exists(journalPath)) continue;

            try
            {
                var journal = JsonSerializer.Deserialize<SwapJournalModel>(File.ReadAllText(journalPath, Encoding.UTF8), JsonOpts);
                if (journal is not null && !journal.Completed)
                {
                    _log.Warn($"Found unfinished swap journal for build {journal.Build}; rolling back.");
                    RollbackJournal(journal);
                    journal.Completed = true;
                    SaveJournal(journalPath, journal);
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to recover journal '{journalPath}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Undoes a swap journal from the last step to the first, so the most recently touched files
    /// are restored first. A step that was backed up gets its backup moved back over the target. A
    /// step that only added a new file has that file deleted. A step with neither flag set never
    /// reached the app directory, so only its leftover ".rknew" copy is removed. Restore errors are
    /// logged per file and do not stop the remaining steps.
    /// </summary>
    private void RollbackJournal(SwapJournalModel journal)
    {
        for (int i = journal.Steps.Count - 1; i >= 0; i--)
        {
            SwapJournalEntry step = journal.Steps[i];
            string targetPath = Path.Combine(journal.AppDir, step.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // A crash can happen between the copy and the move, leaving a ".rknew" file beside the
            // target. It is removed for every step, whatever flags the step has.
            TryDeleteFile(targetPath + ".rknew");

            if (step.BackedUp)
            {
                string backupPath = Path.Combine(journal.BackupDir, step.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(backupPath))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                        MoveWithRetry(backupPath, targetPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"Rollback failed restoring '{step.RelativePath}': {ex.Message}");
                    }
                }
            }
            else if (step.MovedIn && !step.HadExisting)
            {
                TryDeleteFile(targetPath);
            }
        }
    }

    /// <summary>
    /// Any pending-verify marker without a matching launch-ok marker counts as a failed start. From
    /// the second failure on, and only when a UI is present and the app folder is writable without
    /// admin rights, the user is offered a restore from the backup of the previous build. Otherwise
    /// the count only grows.
    /// </summary>
    private void CheckPreviousUpdateHealth()
    {
        if (!Directory.Exists(_updatesRoot)) return;

        foreach (string pendingPath in Directory.EnumerateFiles(_updatesRoot, "pending-verify-*.json").ToList())
        {
            try
            {
                var pending = JsonSerializer.Deserialize<PendingVerifyModel>(File.ReadAllText(pendingPath, Encoding.UTF8), JsonOpts);
                if (pending is null) continue;

                // The launch-ok marker is not written anywhere in this class. Its presence for the
                // build is taken as a healthy start.
                if (File.Exists(Path.Combine(_updatesRoot, $"launch-ok-{pending.Build}.json")))
                {
                    _log.Info($"Build {pending.Build} verified healthy via launch-ok marker.");
                    TryDeleteFile(pendingPath);
                    continue;
                }

                pending.FailCount++;
                File.WriteAllText(pendingPath, JsonSerializer.Serialize(pending, JsonOpts), Utf8NoBom);
                _log.Warn($"Build {pending.Build} missing launch-ok marker (failCount={pending.FailCount}).");

                string backupDir = Path.Combine(_updatesRoot, "backup", pending.FromBuild.ToString());
                if (pending.FailCount >= 2 && Directory.Exists(backupDir) && _ui is not null && CanWriteToDirectory(_appDir)
                    && _ui.PromptYesNo("Restore Previous Version?", "The update didn't start correctly. Restore the previous version?"))
                {
                    RestoreBackupDirectory(backupDir);
                    TryDeleteFile(pendingPath);
                    _log.Info($"Restored backup from build {pending.FromBuild}.");
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"Health check error on '{pendingPath}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Copies every backed-up file over the app directory. Files that the update newly added are
    /// left in place, and so is the launcher, which is running and cannot be overwritten.
    /// </summary>
    private void RestoreBackupDirectory(string backupDir)
    {
        foreach (string backupFile in Directory.EnumerateFiles(backupDir, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(backupDir, backupFile);
            if (string.Equals(relative, "RichKingdomsLauncher.exe", StringComparison.OrdinalIgnoreCase)) continue;
            string targetPath = Path.Combine(_appDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(backupFile, targetPath, overwrite: true);
        }
    }

    private void PruneOldBackups(int keepBuild)
    {
        string backupRoot = Path.Combine(_updatesRoot, "backup");
        if (!Directory.Exists(backupRoot)) return;

        foreach (string dir in Directory.EnumerateDirectories(backupRoot))
        {
            if (string.Equals(Path.GetFileName(dir), keepBuild.ToString(), StringComparison.OrdinalIgnoreCase)) continue;

            try
            {
                Directory.Delete(dir, recursive: true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Polls every 400 ms for up to 60 s. With a UI, the user can retry another 60 s or cancel.
    /// Without a UI, one final check decides the result.
    /// </summary>
    private bool WaitUntilGameClosed(CancellationToken ct)
    {
        string gameExe = Path.GetFullPath(Path.Combine(_appDir, "RichKingdoms.exe"));
        do
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                if (!IsGameRunningAtPath(gameExe))
                    return true;
                Thread.Sleep(400);
            }

            if (_ui is null)
                return !IsGameRunningAtPath(gameExe);
        }
        while (_ui.PromptRetryCancel("Close Rich Kingdoms", "Close Rich Kingdoms to finish updating."));

        return false;
    }

    /// <summary>
    /// Only processes whose executable path matches this install count. Processes that cannot be
    /// inspected are treated as not matching.
    /// </summary>
    private static bool IsGameRunningAtPath(string fullExePath)
    {
        try
        {
            foreach (Process proc in Process.GetProcessesByName("RichKingdoms"))
            {
                using (proc)
                {
                    try
                    {
                        string? exePath = proc.MainModule?.FileName;
                        if (!string.IsNullOrWhiteSpace(exePath) && string.Equals(Path.GetFullPath(exePath), fullExePath, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }

    private static void WaitForProcessExit(int pid, TimeSpan timeout)
    {
        try
        {
            using Process proc = Process.GetProcessById(pid);
            // Polled: under Mono, WaitForExit returns at once for a process that is not a child.
            DateTime deadline = DateTime.UtcNow + timeout;
            while (!proc.HasExited && DateTime.UtcNow < deadline)
                Thread.Sleep(200);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tests write access by creating and deleting a file. Any failure counts as not writable.
    /// </summary>
    private static bool CanWriteToDirectory(string dir)
    {
        try
        {
            string probe = Path.Combine(dir, $".rk_write_test_{Environment.ProcessId}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Up to ten attempts, 500 ms apart, for files briefly locked by another process. The tenth
    /// failure propagates to the caller.
    /// </summary>
    private static void MoveWithRetry(string source, string dest, bool overwrite)
    {
        for (int attempt = 1; attempt <= 10; attempt++)
        {
            try
            {
                File.Move(source, dest, overwrite);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException) when (attempt < 10)
            {
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// The journal is written to a temporary file and then moved over the real one, so a crash
    /// never leaves a half-written journal.
    /// </summary>
    private static void SaveJournal(string path, SwapJournalModel journal)
    {
        string tmpPath = path + ".tmp";
        File.WriteAllText(tmpPath, JsonSerializer.Serialize(journal, JsonOpts), Utf8NoBom);
        File.Move(tmpPath, path, overwrite: true);
    }

    private static string ComputeFileSha256Hex(string filePath)
    {
        using SHA256 sha = SHA256.Create();
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // Hashes are lowercase hex. All comparisons against them ignore case anyway.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps error text inside one double-quoted command-line argument by replacing quotes and line
    /// breaks.
    /// </summary>
    private static string SanitizeArg(string? text)
    {
        return (text ?? string.Empty).Replace('"', '\'').Replace('\r', ' ').Replace('\n', ' ');
    }

    private void LaunchGame(string? extraArgs = null)
    {
        string gameExe = Path.Combine(_appDir, "RichKingdoms.exe");
        if (!File.Exists(gameExe))
        {
            _log.Error($"Game executable not found at '{gameExe}'.");
            _ui?.ShowWarning("Rich Kingdoms Missing", $"Could not find RichKingdoms.exe in:\n{_appDir}");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = gameExe,
                WorkingDirectory = _appDir,
                Arguments = extraArgs ?? string.Empty,
                UseShellExecute = false
            });
            _log.Info($"Started '{gameExe}' {(string.IsNullOrWhiteSpace(extraArgs) ? "" : "(with args)")}.");
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to start RichKingdoms.exe: {ex.Message}");
            _ui?.ShowWarning("Launch Failed", $"Failed to start Rich Kingdoms:\n{ex.Message}");
        }
    }

    private sealed class LauncherConfigModel
    {
        public int? RequestedBuild { get; set; }
        public string ServerUrl { get; set; } = DefaultServerUrl;
        public int? FromBuild { get; set; }
    }

    private sealed class InstalledReleaseModel
    {
        public string EnvelopeJson { get; set; } = string.Empty;
        public DateTime AppliedUtc { get; set; }
    }

    public sealed class SwapJournalModel
    {
        public int Build { get; set; }
        public int FromBuild { get; set; }
        public string AppDir { get; set; } = string.Empty;
        public string BackupDir { get; set; } = string.Empty;
        public bool Completed { get; set; }
        public List<SwapJournalEntry> Steps { get; set; } = new();
    }

    public sealed class SwapJournalEntry
    {
        public string RelativePath { get; set; } = string.Empty;
        public string StagedPath { get; set; } = string.Empty;
        public string ExpectedSha256 { get; set; } = string.Empty;
        public bool HadExisting { get; set; }
        public bool BackedUp { get; set; }
        public bool MovedIn { get; set; }
    }

    public sealed class ElevatedSwapPlan
    {
        public int Build { get; set; }
        public int FromBuild { get; set; }
        public string AppDir { get; set; } = string.Empty;
        public string StagedDir { get; set; } = string.Empty;
        public string EnvelopeJson { get; set; } = string.Empty;
        public string? ActivePatchPath { get; set; }
        public string? ActivePatchSha256 { get; set; }
        public List<ClientReleaseFileDto> FilesToSwap { get; set; } = new();
        public List<string> StaleRelativePaths { get; set; } = new();
    }

    private sealed class HashCacheEntry
    {
        public long Size { get; set; }
        public long MtimeUtcTicks { get; set; }
        public string Sha256 { get; set; } = string.Empty;
    }

    private sealed class PendingVerifyModel
    {
        public int Build { get; set; }
        public int FromBuild { get; set; }
        public int FailCount { get; set; }
        public DateTime AppliedUtc { get; set; }
    }
}
