using System;
using System.IO;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content
{
    /// <summary>
    /// Understands manifest-driven loading and explicit safe fallback to embedded PCK.
    /// </summary>
    public static class ContentPathResolver
    {
        /// <summary>
        /// Resolves any logical or physical game content path to a verified physical cache override
        /// (when available), or to the embedded fallback path.
        /// </summary>
        public static ResolvedContentPath Resolve(string virtualOrRelativePath, string? overrideRootDir = null)
        {
            // 1. Structural path normalization, illegal characters, and traversal prevention
            if (!SafeContentDecoders.TryNormalizeContentPath(virtualOrRelativePath, out var normalized, out var forbiddenCode, out var forbiddenError))
            {
                // A rejected path carries empty strings rather than nulls, and falls back to the
                // illegal-characters code when the normalizer gives none.
                return new ResolvedContentPath(
                    IsValidPath: false,
                    NormalizedRelativePath: string.Empty,
                    FallbackResPath: string.Empty,
                    HasVerifiedStreamedOverride: false,
                    StreamedPhysicalPath: null,
                    SecurityCode: forbiddenCode ?? ContentSecurityCode.ZIP_UNSAFE,
                    ErrorReason: forbiddenError,
                    PackId: null,
                    PackVersion: null);
            }

            // 2. Standard Godot virtual file path fallback proxy
            var fallbackResPath = $"res://{normalized}";

            // 3. Filesystem preflight: ONLY active, atomic-committed records are resolvable on-disk
            if (CacheIntegrity.TryResolveActivePhysicalFile(normalized, out var fullPath, out var fileSha, out var resolvedGeneration, out var resolvedPackId, out var pVer, overrideRootDir))
            {
                // A record the cache reports as active can still point at a missing file; that
                // case skips the override and moves on rather than failing.
                if (!string.IsNullOrWhiteSpace(fullPath) && File.Exists(fullPath))
                {
                    // The override keeps the caller's normalized path, and FallbackResPath is
                    // built from that same path.
                    return new ResolvedContentPath(
                        IsValidPath: true,
                        NormalizedRelativePath: normalized,
                        FallbackResPath: fallbackResPath,
                        HasVerifiedStreamedOverride: true,
                        StreamedPhysicalPath: fullPath!,
                        SecurityCode: null,
                        ErrorReason: null,
                        PackId: resolvedPackId,
                        PackVersion: pVer);
                }
            }

            // 3.b Try adding the "data/" prefix for short filenames
            if (!normalized.Contains('/'))
            {
                // Only a bare filename gets the "data/" retry, so "a.json" is also tried as
                // "data/a.json"; any path with a slash is looked up only as given.
                var dataPath = "data/" + normalized;
                if (CacheIntegrity.TryResolveActivePhysicalFile(dataPath, out var fullDataPath, out var dataSha, out var resolvedDataGeneration, out var resolvedDataPackId, out var dataPVer, overrideRootDir))
                {
                    // The same missing-file check as above applies to the prefixed lookup.
                    if (!string.IsNullOrWhiteSpace(fullDataPath) && File.Exists(fullDataPath))
                    {
                        // NormalizedRelativePath reports the prefixed path that matched, but
                        // FallbackResPath still uses the unprefixed name.
                        return new ResolvedContentPath(
                            IsValidPath: true,
                            NormalizedRelativePath: dataPath,
                            FallbackResPath: fallbackResPath,
                            HasVerifiedStreamedOverride: true,
                            StreamedPhysicalPath: fullDataPath!,
                            SecurityCode: null,
                            ErrorReason: null,
                            PackId: resolvedDataPackId,
                            PackVersion: dataPVer);
                    }
                }
            }

            // 4. Safe proxy fallback: always returns True to allow standard engine embedded loader fallback
            return new ResolvedContentPath(
                IsValidPath: true,
                NormalizedRelativePath: normalized,
                FallbackResPath: fallbackResPath,
                HasVerifiedStreamedOverride: false);
        }

        /// <summary>
        /// Checks if a local active development override directory is active.
        /// </summary>
        public static bool HasDevOverrideActive()
        {
            // Always false in this build, whatever the build type.
            return false;
        }
    }
}
