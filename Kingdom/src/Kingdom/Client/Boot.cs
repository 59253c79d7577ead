/*
 * Runs once at startup to set the process's Windows taskbar identity, apply the window icon, and
 * mount an optional mechanics patch pack before switching to the main scene. The patch is mounted
 * only if a signed release manifest verifies against the persisted trust state, lists the active
 * patch path, and matches the file's size and SHA-256. Each step catches and logs its own
 * failures, so a broken icon, index or patch leaves the base package running. The patch must be
 * mounted before the deferred scene change, so main.tscn resolves through any overriding files.
 */
using Godot;
using Kingdom.Client.Content;
using Kingdom.Shared.Versioning;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using FileMode = System.IO.FileMode;
using FileShare = System.IO.FileShare;
using FileStream = System.IO.FileStream;
using Path = System.IO.Path;

namespace Kingdom.Client;

public partial class Boot : Node
{
    private const string WindowIconPngPath = "res://assets/branding/icon.png";
    private const string WindowIconIcoPath = "res://assets/branding/icon.ico";
    /// <summary>
    /// Identity string handed to the shell; it groups this process's windows under one taskbar
    /// entry.
    /// </summary>
    private const string WindowsAppUserModelId = "RenviVel.RichKingdoms";

    /// <summary>
    /// CharSet.Unicode marshals the managed string as UTF-16, which this shell32 export expects.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    public override void _Ready()
    {
        // Runs first in _Ready so the process identity is set before the icon calls touch the
        // window.
        TrySetWindowsAppUserModelId();
        ApplyWindowIcon();

        // Resolve the cryptographically-verified "mechanics patch" PCK (if one is present in the
        // install directory) and load it through Godot's virtual filesystem. Any failure here is
        // tolerated: the game must still start with the base gameplay package.
        try
        {
            TryLoadSignedPatchPck();
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[Boot] Unexpected error while checking patch PCK (skipping): {ex.Message}");
        }

        // Deferred so the scene swap happens after _Ready returns, and after any patch pack above
        // has been mounted with replaceFiles, so the main scene loads patched resources.
        GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://main.tscn");
    }

    private static void TrySetWindowsAppUserModelId()
    {
        // shell32 exists only on Windows, so other platforms return before the P/Invoke could fail
        // to resolve.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            SetCurrentProcessExplicitAppUserModelID(WindowsAppUserModelId);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[Boot] Failed to set Windows AppUserModelID: {ex.Message}");
        }
    }

    /// <summary>
    /// Tries the imported texture first, then decodes the raw PNG bytes. It logs and gives up only
    /// if both yield no usable image.
    /// </summary>
    private static void ApplyWindowIcon()
    {
        try
        {
            if (!DisplayServer.HasFeature(DisplayServer.Feature.Icon))
            {
                return;
            }

            Image? icon = null;
            Texture2D? loadedIcon = ResourceLoader.Load<Texture2D>(
                WindowIconPngPath,
                cacheMode: ResourceLoader.CacheMode.Reuse);
            if (loadedIcon is not null)
            {
                icon = loadedIcon.GetImage();
            }

            // Fallback for when the resource loader returns no texture or an empty image. The file
            // bytes are read and decoded directly.
            if ((icon is null || icon.IsEmpty()))
            {
                byte[]? bytes = FileAccess.GetFileAsBytes(WindowIconPngPath);
                if (bytes is not null && bytes.Length > 0)
                {
                    Image fromBuffer = new();
                    if (fromBuffer.LoadPngFromBuffer(bytes) == Error.Ok && !fromBuffer.IsEmpty())
                    {
                        icon = fromBuffer;
                    }
                }
            }

            if (icon is null || icon.IsEmpty())
            {
                GD.PrintErr($"[Boot] Failed to load window icon from '{WindowIconPngPath}'.");
                return;
            }

            DisplayServer.SetIcon(icon);

            // On Windows, Alt+Tab and some window listings use native icon assets.
            // Materialize a real .ico in user:// and point Godot at it.
            if (DisplayServer.HasFeature(DisplayServer.Feature.NativeIcon))
            {
                try
                {
                    byte[]? icoBytes = FileAccess.GetFileAsBytes(WindowIconIcoPath);
                    if (icoBytes is not null && icoBytes.Length > 0)
                    {
                        string icoPath = ProjectSettings.GlobalizePath("user://window_icon.ico");
                        string? icoDir = System.IO.Path.GetDirectoryName(icoPath);
                        if (!string.IsNullOrEmpty(icoDir))
                        {
                            System.IO.Directory.CreateDirectory(icoDir);
                        }

                        // Comparing only byte length avoids rewriting the file on every start; an
                        // existing file of the same length is reused as is.
                        if (!System.IO.File.Exists(icoPath) || new System.IO.FileInfo(icoPath).Length != icoBytes.Length)
                        {
                            System.IO.File.WriteAllBytes(icoPath, icoBytes);
                        }

                        DisplayServer.SetNativeIcon(icoPath);
                    }
                }
                catch (Exception icoEx)
                {
                    GD.PrintErr($"[Boot] Failed to apply native window icon (keeping PNG icon): {icoEx.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[Boot] Unexpected error while applying window icon: {ex.Message}");
        }
    }

    /// <summary>
    ///  Minimal projection of <c>installed-release.json</c>. Unknown properties are ignored.
    /// </summary>
    private sealed class InstalledReleaseRecord
    {
        /// <summary>
        /// Holds the signed release envelope as a JSON string nested inside the record file.
        /// </summary>
        public string? EnvelopeJson { get; set; }
        public DateTime? AppliedUtc { get; set; }
    }

    /// <summary>
    ///  Shape of <c>patches/patches.json</c>, which names the currently active patch pack.
    /// </summary>
    private sealed class PatchesIndexRecord
    {
        /// <summary>
        /// Relative path of the patch pack to use, for example patches/rk_patch.pck. It is matched
        /// against the manifest, never opened directly.
        /// </summary>
        public string? ActivePatch { get; set; }
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Case-insensitive so keys such as activePatch or envelopeJson bind to the PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    ///  Loads the signed mechanics patch PCK, if present. The file is re-verified here against
    ///  the signed release manifest rather than being trusted blindly; a missing, unlisted,
    ///  size/hash-mismatched or unverifiable patch is skipped so base gameplay keeps running.
    /// </summary>
    private static void TryLoadSignedPatchPck()
    {
        string exeDir = ClientUpdateHandoff.GetExecutableDirectory();
        string installedReleasePath = Path.Combine(exeDir, "installed-release.json");
        string patchesIndexPath = Path.Combine(exeDir, "patches", "patches.json");

        // No installed release record or patch index: run with the base package only.
        if (!File.Exists(installedReleasePath) || !File.Exists(patchesIndexPath))
        {
            return;
        }

        // The record file may wrap the envelope in an EnvelopeJson property or be the envelope
        // itself. If deserializing throws, or the property is missing or blank, the whole text is
        // used as the envelope.
        string releaseEnvelopeJson = File.ReadAllText(installedReleasePath, Encoding.UTF8);
        string? envelopeJson = null;
        try
        {
            InstalledReleaseRecord? record = JsonSerializer.Deserialize<InstalledReleaseRecord>(releaseEnvelopeJson, JsonOpts);
            if (!string.IsNullOrWhiteSpace(record?.EnvelopeJson))
            {
                envelopeJson = record!.EnvelopeJson;
            }
        }
        catch
        {
            // Fall through: treat the whole file as the envelope.
        }

        if (string.IsNullOrWhiteSpace(envelopeJson))
        {
            envelopeJson = releaseEnvelopeJson;
        }

        // Verification uses the persisted trusted keys and revoked key ids. Only a true result
        // with a non-null manifest lets the code go on, and its PatchPacks list is the sole source
        // of allowed paths, sizes and hashes.
        PersistedContentTrustState trust = ManifestVerifier.LoadTrustState();
        if (!ClientReleaseRules.VerifyAndParse(
                envelopeJson!,
                trust.TrustedKeys,
                out ClientReleaseManifestDto? verifiedManifest,
                out string? parseError,
                trust.RevokedKeyIds) || verifiedManifest is null)
        {
            GD.PrintErr($"[Boot] installed-release.json signature/manifest verification failed ({parseError}); skipping patch PCK.");
            return;
        }

        if (verifiedManifest!.PatchPacks is null || verifiedManifest.PatchPacks.Count == 0)
        {
            return;
        }

        PatchesIndexRecord? index = null;
        try
        {
            index = JsonSerializer.Deserialize<PatchesIndexRecord>(File.ReadAllText(patchesIndexPath, Encoding.UTF8), JsonOpts);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[Boot] Failed to parse patches.json ({ex.Message}); skipping patch PCK.");
            return;
        }

        // A blank or absent ActivePatch, including a patches.json holding null, falls back to the
        // default path. Backslashes become forward slashes, so patches\x.pck matches a manifest
        // entry patches/x.pck.
        string? targetRelPath = string.IsNullOrWhiteSpace(index?.ActivePatch)
            ? "patches/rk_patch.pck"
            : index!.ActivePatch!.Replace('\\', '/');

        // The lookup ignores case, so Patches/RK_Patch.pck still matches. The first matching entry
        // wins if the manifest lists a path twice.
        ClientReleaseFileDto? patchEntry = verifiedManifest.PatchPacks.FirstOrDefault(p =>
            string.Equals(p.Path, targetRelPath, StringComparison.OrdinalIgnoreCase));
        if (patchEntry is null)
        {
            GD.PrintErr($"[Boot] Patch '{targetRelPath}' is not listed in signed manifest PatchPacks; skipping.");
            return;
        }

        // The on-disk path is built from the manifest entry's Path rather than the index value,
        // converted to the OS separator.
        string patchPath = Path.Combine(exeDir, patchEntry.Path.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(patchPath))
        {
            GD.PrintErr($"[Boot] Patch PCK file missing at '{patchPath}'; skipping.");
            return;
        }

        var patchInfo = new FileInfo(patchPath);
        // The size check is cheap and skips hashing a file whose length already disagrees with the
        // manifest.
        if (patchInfo.Length != patchEntry.SizeBytes)
        {
            GD.PrintErr($"[Boot] Patch PCK size mismatch (expected {patchEntry.SizeBytes}, got {patchInfo.Length}); skipping.");
            return;
        }

        string computedSha256 = ComputeFileSha256Hex(patchPath);
        // Comparison ignores case because the computed hash is lowercase while the manifest value
        // may use either case.
        if (!string.Equals(computedSha256, patchEntry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            GD.PrintErr($"[Boot] Patch PCK SHA-256 mismatch (expected {patchEntry.Sha256}, got {computedSha256}); skipping.");
            return;
        }

        // replaceFiles: true -> files in the patch pack override those of the base pack.
        if (ProjectSettings.LoadResourcePack(patchPath, replaceFiles: true, offset: 0))
        {
            // A SHA-256 hex string is always 64 characters, so taking the first 12 for the log is
            // always in range.
            GD.Print($"[Boot] Loaded verified patch PCK '{patchEntry.Path}' (build {verifiedManifest.Build}, sha256={computedSha256[..12]}...).");
        }
        else
        {
            GD.PrintErr($"[Boot] ProjectSettings.LoadResourcePack returned false for '{patchPath}'; continuing with base PCK.");
        }
    }

    /// <summary>
    /// Streams the file in 64 KiB reads instead of loading it into memory, and returns 64 lowercase
    /// hex digits. FileShare.Read lets other readers keep the pack open meanwhile.
    /// </summary>
    private static string ComputeFileSha256Hex(string filePath)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = new(filePath, FileMode.Open, System.IO.FileAccess.Read, FileShare.Read, bufferSize: 65536);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}
