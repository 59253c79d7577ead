using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Kingdom.Shared.Content
{
    /// <summary>
    /// Centralized, fail-closed inspector for RulesKingdom (TAS) content ZIP archives.
    ///
    /// Threat model: blocks ZIP slip, zip-bombs, ratio nesting, duplicates, path alias bypass,
    /// symlinks/reparse points, executable magic bytes under renamed extensions, MIME extension mismatch,
    /// oversized or deeply nested manifest JSON, file-set tampering between client/server, and hash substitution.
    /// </summary>
    public static class ZipInspector
    {
        /// <summary>
        /// Only lowercase ASCII letters, digits, '_', '-', '.' and '/' are allowed, so every
        /// accepted entry name is already lowercase. The ordinal lookups later in Inspect depend on
        /// this.
        /// </summary>
        private static readonly Regex AllowedPathCharsRegex = new Regex("^[a-z0-9_\\-./]+$", RegexOptions.Compiled);

        /// <summary>
        /// Manifest property names match regardless of case. A MaxDepth of 16 makes deeper JSON
        /// throw during deserialization, and Inspect reports that as a parse failure.
        /// </summary>
        private static readonly JsonSerializerOptions PackJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            MaxDepth = 16
        };

        /// <summary>
        /// Validates a raw ZIP entry path against traversal, separator, encoding, depth, and length rules.
        /// Does not touch the filesystem; uses purely string logic + canonical resolution sanity checks.
        /// </summary>
        public static bool ValidateRelativePath(string rawPath, out string normalizedPath, out string failureReason, int maxDepth = 8, int maxPathLength = 200, string containmentRootDir = null)
        {
            normalizedPath = string.Empty;
            failureReason = string.Empty;

            // An empty path fails here, before any index-based check reads rawPath[0].
            if (string.IsNullOrEmpty(rawPath))
            {
                failureReason = "Path is empty.";
                return false;
            }

            // The length is checked on the raw string, before any splitting or resolution, so an
            // overlong name costs nothing more to reject.
            if (rawPath.Length > maxPathLength)
            {
                failureReason = $"Path exceeds maximum length of {maxPathLength} characters.";
                return false;
            }

            // Reject raw NUL bytes and control characters
            for (int i = 0; i < rawPath.Length; i++)
            {
                char c = rawPath[i];
                if (c == '\0' || char.IsControl(c))
                {
                    failureReason = "Path contains NUL or control characters.";
                    return false;
                }
            }

            // Reject leading/trailing whitespace and trailing dots (Windows Alias bypasses like "data.json ", "data.json.")
            if (char.IsWhiteSpace(rawPath[0]) || char.IsWhiteSpace(rawPath[rawPath.Length - 1]) || rawPath[rawPath.Length - 1] == '.')
            {
                failureReason = "Path cannot start or end with whitespace or a trailing dot.";
                return false;
            }

            // Reject absolute paths, backslashes, and drive separators
            if (rawPath[0] == '/' || rawPath[0] == '\\' || rawPath.Contains('\\') || rawPath.Contains(':'))
            {
                failureReason = $"Path '{rawPath}' contains forbidden leading slash, backslash, or drive separator ':'.";
                return false;
            }

            // Reject '..' or '//' traversal or empty segments
            if (rawPath.Contains("..", StringComparison.Ordinal) || rawPath.Contains("//", StringComparison.Ordinal))
            {
                failureReason = $"Path '{rawPath}' contains forbidden traversal segment '..' or empty segment '//'.";
                return false;
            }

            // Enforce lowercase strict regex mask for files inside the archive
            if (!AllowedPathCharsRegex.IsMatch(rawPath))
            {
                failureReason = $"Path '{rawPath}' contains characters outside the allowed set [a-z0-9_\\-./].";
                return false;
            }

            var segments = rawPath.Split('/');
            // SECURITY: reject any segment that is '..' or '.' or empty. We deliberately do NOT call Path.GetFullPath
            // here because that would resolve '..' segments under the host process CWD before we can reject them.
            if (segments.Length == 0)
            {
                failureReason = "Path has no segments.";
                return false;
            }

            // maxDepth counts directories, not files. With the default of 8, a path may have at
            // most 9 segments.
            int nestedDepth = segments.Length - 1; // e.g. "decks/commander/x.json" -> segments=3 -> depth=2
            if (nestedDepth > maxDepth)
            {
                failureReason = $"Path '{rawPath}' exceeds maximum directory depth of {maxDepth}.";
                return false;
            }

            foreach (var segment in segments)
            {
                if (string.IsNullOrEmpty(segment) || segment == "." || segment == "..")
                {
                    failureReason = $"Path '{rawPath}' contains invalid segment '{segment}'.";
                    return false;
                }

                // Windows alias checks: reject trailing dots or spaces inside segments (e.g. "data.json.", "data.json ")
                if (segment[segment.Length - 1] == '.' || segment[segment.Length - 1] == ' ')
                {
                    failureReason = $"Path segment '{segment}' ends with a trailing dot or space.";
                    return false;
                }
            }

            // Resolve final path under a canonical trusted base and verify strict containment
            var trustedBase = string.IsNullOrWhiteSpace(containmentRootDir) ? Path.Combine(Path.GetTempPath(), "rk_canonical_root") : containmentRootDir;
            try
            {
                string basePath = System.IO.Path.GetFullPath(trustedBase);
                // The trailing separator stops a sibling such as "<base>2/..." from passing the
                // StartsWith prefix test below.
                if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    basePath += System.IO.Path.DirectorySeparatorChar;
                }

                // GetFullPath works only on strings, so this catches escapes that survive the
                // earlier text checks. Because '..' is already rejected, the resolved path is
                // expected to stay under basePath.
                string resolved = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, rawPath.Replace('/', System.IO.Path.DirectorySeparatorChar)));

                // The comparison ignores case so that it agrees with case-insensitive file
                // systems. Entry names are lowercase anyway.
                if (!resolved.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    failureReason = $"Path '{rawPath}' escapes the canonical destination root.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                failureReason = $"Path '{rawPath}' failed canonical path resolution: {ex.Message}";
                return false;
            }

            // The normalized path is returned unchanged from the raw path. The checks above reject
            // anything that would need rewriting rather than fixing it up.
            normalizedPath = rawPath;
            return true;
        }

        /// <summary>
        /// Deep inspection pipeline for a ZIP archive held in a seekable readable stream.
        /// </summary>
        public static ZipInspectionResult Inspect(Stream zipStream, ZipInspectionLimits limits = null, string expectedFilesManifestSha256 = null, string containmentRootDir = null)
        {
            // Passing null limits means the defaults of ZipInspectionLimits apply.
            if (limits == null) limits = new ZipInspectionLimits();
            var inspectedFiles = new List<InspectedZipFileResult>();

            // Seeking is required because the stream is read twice: once by the raw header scan
            // and once by ZipArchive. Both reads start by resetting Position to 0.
            if (zipStream == null || !zipStream.CanRead || !zipStream.CanSeek)
            {
                return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, "ZIP stream must be readable and seekable.");
            }

            // 0. Raw ZIP header & central directory pre-validation (bypasses .NET ZipArchive internal pre-parsing traps)
            zipStream.Position = 0;
            // The raw scan runs before ZipArchive opens the stream. This way encrypted entries and
            // methods other than Store/Deflate are rejected by this code instead of failing inside
            // the library.
            if (!VerifyRawZipHeaders(zipStream, out string rawHeaderFailure))
            {
                return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, rawHeaderFailure);
            }

            // VerifyRawZipHeaders leaves Position wherever its scan stopped, so the stream must be
            // rewound before ZipArchive reads it.
            zipStream.Position = 0;

            // 1. Open archive in Read mode, leaving stream open
            ZipArchive archive;
            try
            {
                archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
            }
            catch (Exception ex)
            {
                return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Invalid or corrupt ZIP archive: {ex.Message}");
            }

            // Disposing the archive leaves zipStream open because of leaveOpen. The caller still
            // owns and disposes the stream.
            using (archive)
            {
                // 1. Entry count check
                if (archive.Entries.Count == 0)
                {
                    return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, "ZIP archive contains no entries.");
                }

                if (archive.Entries.Count > limits.MaxEntries)
                {
                    return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"ZIP entry count ({archive.Entries.Count}) exceeds maximum limit of {limits.MaxEntries}.");
                }

                // Duplicate detection (case-insensitive)
                var seenEntryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // File map: relative path -> (uncompressed length, sha256 hex, content type); excludes root pack.json
                var fileMap = new Dictionary<string, (long Size, string Sha256, string ContentType)>(StringComparer.Ordinal);
                byte[] packJsonBytes = null;
                string packJsonRecomputedSha = null;

                long totalUncompressedSum = 0;
                // One buffer is reused for every entry. Nothing may keep a reference to it between
                // reads; the hash, the head and retainedEntry all copy the bytes out.
                var buffer = new byte[16384]; // 16KB reusable buffer for streaming inflation

                // 2. Iterate all entries — stream inflation and size checks BEFORE JsonSerializer.Deserialize
                foreach (var entry in archive.Entries)
                {
                    var name = entry.FullName;

                    // Symlink / Reparse / Special entry checks
                    if (IsSymlinkOrSpecialEntry(entry, out string symlinkReason))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, symlinkReason, Files: inspectedFiles);
                    }

                    // Directory entries are rejected in a closed packaging model. Manifests list files only.
                    if (name.EndsWith("/", StringComparison.Ordinal) || name.EndsWith("\\", StringComparison.Ordinal))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Directory entry '{name}' is not permitted; packs must list only file entries.", Files: inspectedFiles);
                    }

                    // ZIP-Slip & path alias & depth validation
                    if (!ValidateRelativePath(name, out var normalizedName, out string pathFailure, limits.MaxDirectoryDepth, limits.MaxPathLength, containmentRootDir))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, pathFailure, Files: inspectedFiles);
                    }

                    // Duplicate entry detection
                    if (!seenEntryNames.Add(normalizedName))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Duplicate ZIP entry detected (case-insensitive): '{normalizedName}'.", Files: inspectedFiles);
                    }

                    // Stream inflation, independent size tracking, and compression ratio watchdog
                    long entryUncompressedBytes = 0;
                    // Account for zip-bomb metadata spoofing by using whichever is greater: declared compressed length or 1 byte
                    long declaredCompressedSize = Math.Max(1, entry.CompressedLength);
                    byte[] packContentBytes = null;
                    string sha256Hex;
                    byte[] magicHeaderBytes;

                    try
                    {
                        using (var entryStream = entry.Open())
                        using (var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                        using (var headOnlyStream = new MemoryStream(64)) // Keep first 64 bytes for magic byte signature check
                        using (var retainedEntry = new MemoryStream())
                        {
                            // Whole content is kept only for pack.json and for .json, .csv and
                            // .txt files, so the allow-list can check the full text. Every other
                            // entry keeps only its first 64 bytes for the magic-byte check, which
                            // keeps memory bounded.
                            bool retainEntryBytes = normalizedName.Equals("pack.json", StringComparison.Ordinal)
                                || normalizedName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                || normalizedName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                                || normalizedName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

                            int read;
                            while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                entryUncompressedBytes += read;
                                // The archive total grows as bytes are inflated, so an archive can
                                // be rejected partway through a later entry. Bytes from entries
                                // already read count toward the total.
                                totalUncompressedSum += read;

                                if (entryUncompressedBytes > limits.MaxEntryUncompressedBytes)
                                {
                                    return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Entry '{normalizedName}' exceeded per-entry uncompressed size limit ({limits.MaxEntryUncompressedBytes} bytes) during streaming inflation.", Files: inspectedFiles);
                                }

                                if (totalUncompressedSum > limits.MaxTotalUncompressedBytes)
                                {
                                    return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Archive exceeded total uncompressed size limit ({limits.MaxTotalUncompressedBytes} bytes) during streaming inflation.", Files: inspectedFiles);
                                }

                                // Compression ratio watchdog
                                if (entryUncompressedBytes >= limits.CompressionRatioMinInflatedBytes)
                                {
                                    // The ratio is recomputed after every buffer, so a bomb is
                                    // stopped once it crosses the limit instead of after it has
                                    // fully inflated.
                                    double ratio = (double)entryUncompressedBytes / declaredCompressedSize;
                                    if (ratio > limits.MaxCompressionRatio)
                                    {
                                        return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Entry '{normalizedName}' exceeded maximum compression ratio ({ratio:F1}:1 > {limits.MaxCompressionRatio:F0}:1).", Files: inspectedFiles);
                                    }
                                }

                                sha256.AppendData(buffer, 0, read);

                                // The head fills up across reads until it holds 64 bytes. With a
                                // full first read of 16384 bytes, it takes 64 at once and ignores
                                // every later read.
                                if (headOnlyStream.Length < 64)
                                {
                                    int toWrite = (int)Math.Min(64 - headOnlyStream.Length, read);
                                    headOnlyStream.Write(buffer, 0, toWrite);
                                }

                                if (retainEntryBytes)
                                {
                                    retainedEntry.Write(buffer, 0, read);
                                }
                            }

                            // A negative Length means the header did not give a size, and the
                            // check is skipped. Otherwise the declared size must equal the bytes
                            // actually counted, which catches spoofed headers.
                            if (entry.Length >= 0 && entry.Length != entryUncompressedBytes)
                            {
                                return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Entry '{normalizedName}' header uncompressed length ({entry.Length}) does not match actual inflated bytes ({entryUncompressedBytes}).", Files: inspectedFiles);
                            }

                            var hash = sha256.GetHashAndReset();
                            sha256Hex = ToLowerHex(hash);
                            magicHeaderBytes = headOnlyStream.ToArray();

                            if (retainEntryBytes)
                            {
                                packContentBytes = retainedEntry.ToArray();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch also covers failures thrown while reading, such as a corrupt
                        // deflate stream or a CRC error. These are reported as ZIP_UNSAFE rather
                        // than allowed to propagate.
                        return new ZipInspectionResult(false, ContentSecurityCode.ZIP_UNSAFE, $"Failed while decompressing entry '{normalizedName}': {ex.Message}", Files: inspectedFiles);
                    }

                    if (normalizedName.Equals("pack.json", StringComparison.Ordinal))
                    {
                        // pack.json always has retainEntryBytes set, so its bytes are kept whole.
                        // A zero-byte pack.json gives an empty array, which counts as present here
                        // and fails later at the text and parse checks.
                        packJsonBytes = packContentBytes ?? Array.Empty<byte>();
                        packJsonRecomputedSha = sha256Hex;
                    }
                    else
                    {
                        // Allow-list & magic byte validation
                        var packValidationSpan = (packContentBytes != null) 
                            ? packContentBytes.AsSpan() 
                            : magicHeaderBytes.AsSpan();

                        var allowResult = ContentAllowList.ValidateFile(normalizedName, packValidationSpan);
                        var inspectedEntry = new InspectedZipFileResult(
                            normalizedName,
                            entryUncompressedBytes,
                            entry.CompressedLength,
                            sha256Hex,
                            allowResult.Category,
                            allowResult.ContentType,
                            allowResult.IsAllowed,
                            allowResult.SecurityCode,
                            allowResult.Reason);

                        // The entry is added before the allow check, so a rejected result still
                        // lists the file that caused the rejection.
                        inspectedFiles.Add(inspectedEntry);

                        if (!allowResult.IsAllowed)
                        {
                            return new ZipInspectionResult(false, allowResult.SecurityCode ?? ContentSecurityCode.DISALLOWED_TYPE, $"Entry '{normalizedName}' rejected: {allowResult.Reason}", Files: inspectedFiles);
                        }

                        // pack.json is never put in fileMap. The manifest therefore must not list
                        // itself; a listed "pack.json" fails as missing from the archive.
                        fileMap[normalizedName] = (entryUncompressedBytes, sha256Hex, allowResult.ContentType);
                    }
                }

                // 3. Verify pack.json is present at archive root
                if (packJsonBytes == null || string.IsNullOrEmpty(packJsonRecomputedSha))
                {
                    return new ZipInspectionResult(false, ContentSecurityCode.FILESET_MISMATCH, "Archive is missing required root 'pack.json' manifest.", Files: inspectedFiles);
                }

                // 4. Verify pack.json SHA-256 matches expected filesManifestSha256 (if explicitly supplied)
                if (!string.IsNullOrWhiteSpace(expectedFilesManifestSha256) &&
                    !string.Equals(packJsonRecomputedSha, expectedFilesManifestSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return new ZipInspectionResult(false, ContentSecurityCode.HASH_MISMATCH, $"Root 'pack.json' SHA-256 ({packJsonRecomputedSha}) does not match expected filesManifestSha256 ({expectedFilesManifestSha256}).", PackJsonSha256: packJsonRecomputedSha, Files: inspectedFiles);
                }

                // 5. Validate pack.json content is deserializable as text JSON
                if (!ContentAllowList.IsValidUtf8Text(packJsonBytes, expectJsonOrCsv: true, out string textFailure))
                {
                    return new ZipInspectionResult(false, ContentSecurityCode.MAGIC_MISMATCH, $"Invalid 'pack.json' text encoding: {textFailure}", PackJsonSha256: packJsonRecomputedSha, Files: inspectedFiles);
                }

                PackFilesManifestDto declaredManifest;
                try
                {
                    var jsonString = Encoding.UTF8.GetString(packJsonBytes);
                    declaredManifest = JsonSerializer.Deserialize<PackFilesManifestDto>(jsonString, PackJsonOptions);
                }
                catch (Exception ex)
                {
                    return new ZipInspectionResult(false, ContentSecurityCode.FILESET_MISMATCH, $"Failed to parse 'pack.json': {ex.Message}", PackJsonSha256: packJsonRecomputedSha, Files: inspectedFiles);
                }

                if (declaredManifest == null || declaredManifest.Files == null)
                {
                    return new ZipInspectionResult(false, ContentSecurityCode.FILESET_MISMATCH, "'pack.json' is null or missing its 'files' array.", PackJsonSha256: packJsonRecomputedSha, Files: inspectedFiles);
                }

                // 6. File-set validation: declared paths must match actual files exactly (no extras, no missing)
                var declaredPaths = new HashSet<string>(StringComparer.Ordinal);
                // Manifest paths are compared ordinally, so they must match the lowercase archive
                // names exactly. "Cards.json" in the manifest is reported as missing.
                foreach (var declaredFile in declaredManifest.Files)
                {
                    if (declaredFile == null || string.IsNullOrWhiteSpace(declaredFile.Path))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.FILESET_MISMATCH, "'pack.json' contains an entry with an empty path.", PackJsonSha256: packJsonRecomputedSha, PackManifest: declaredManifest, Files: inspectedFiles);
                    }

                    if (!declaredPaths.Add(declaredFile.Path))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.FILESET_MISMATCH, $"'pack.json' contains duplicate file entry '{declaredFile.Path}'.", PackJsonSha256: packJsonRecomputedSha, PackManifest: declaredManifest, Files: inspectedFiles);
                    }

                    // Verify file exists in archive
                    if (!fileMap.TryGetValue(declaredFile.Path, out var actualFile))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.FILESET_MISMATCH, $"File '{declaredFile.Path}' listed in 'pack.json' is missing from the ZIP archive.", PackJsonSha256: packJsonRecomputedSha, PackManifest: declaredManifest, Files: inspectedFiles);
                    }

                    // Verify file size matches
                    if (actualFile.Size != declaredFile.SizeBytes)
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.HASH_MISMATCH, $"File '{declaredFile.Path}' size ({actualFile.Size} bytes) does not match 'pack.json' declared size ({declaredFile.SizeBytes} bytes).", PackJsonSha256: packJsonRecomputedSha, PackManifest: declaredManifest, Files: inspectedFiles);
                    }

                    // Verify file SHA-256 matches
                    if (!string.Equals(actualFile.Sha256, declaredFile.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.HASH_MISMATCH, $"File '{declaredFile.Path}' SHA-256 ({actualFile.Sha256}) does not match 'pack.json' declared hash ({declaredFile.Sha256}).", PackJsonSha256: packJsonRecomputedSha, PackManifest: declaredManifest, Files: inspectedFiles);
                    }
                }

                // Verify archive does not contain unauthorized extra files
                foreach (var actualPath in fileMap.Keys)
                {
                    if (!declaredPaths.Contains(actualPath))
                    {
                        return new ZipInspectionResult(false, ContentSecurityCode.FILESET_MISMATCH, $"ZIP archive contains undeclared extra file '{actualPath}' not listed in 'pack.json'.", PackJsonSha256: packJsonRecomputedSha, PackManifest: declaredManifest, Files: inspectedFiles);
                    }
                }

                // The total excludes pack.json, because fileMap never holds it. It can therefore
                // be smaller than the streaming total that was checked against the limit.
                long actualTotalUncompressed = 0;
                foreach (var v in fileMap.Values)
                {
                    actualTotalUncompressed += v.Size;
                }

                return new ZipInspectionResult(true, null, "Archive passed all security, allow-list, magic-byte, and manifest checks.", packJsonRecomputedSha, declaredManifest, actualTotalUncompressed, fileMap.Count, inspectedFiles);
            }
        }

        /// <summary>
        /// Checks whether a ZIP entry is a symlink or reparse point / non-regular file device.
        /// Inspects both Unix mode bits (bits 28-31) and Windows attributes.
        /// </summary>
        public static bool IsSymlinkOrSpecialEntry(ZipArchiveEntry entry, out string reason)
        {
            reason = string.Empty;
            // The cast keeps the bit pattern. It only makes the shifts below work on unsigned
            // values.
            uint externalAttributes = (uint)entry.ExternalAttributes;

            // Unix external attributes: (mode << 16) in bits 16-31
            uint unixModeBits = (externalAttributes >> 16) & 0xFFFF;
            // A file type of 0 means no Unix mode was recorded, for example when an archive is
            // made on Windows. In that case only the Windows attribute bits below decide.
            uint fileType = unixModeBits & 0xF000; // S_IFMT

            if (fileType != 0)
            {
                // 0xA000 = S_IFLNK (Symlink), 0x8000 = S_IFREG (Regular File), 0xC000 = S_IFSOCK, 0x2000 = S_IFCHR, 0x6000 = S_IFBLK
                if (fileType == 0xA000) // Symlink
                {
                    reason = $"Entry '{entry.FullName}' is a symbolic link (Unix mode 0x{unixModeBits:X4}), which is forbidden.";
                    return true;
                }
                // Every non-zero type other than a regular file is rejected, including directories
                // (0x4000).
                if (fileType != 0x8000) // Not a regular file (e.g. device node, FIFO, socket)
                {
                    reason = $"Entry '{entry.FullName}' has non-regular Unix file type (mode 0x{unixModeBits:X4}), which is forbidden.";
                    return true;
                }
            }

            // Windows ZIP external attribute bits (low 16 bits)
            // 0x0400 FILE_ATTRIBUTE_REPARSE_POINT (Junctions, Mounted Folders, and Symlinks)
            uint windowsAttributes = externalAttributes & 0xFFFF;
            // The Windows bits are checked even when a Unix mode is present, so an entry must pass
            // both tests.
            if ((windowsAttributes & 0x0400) != 0)
            {
                reason = $"Entry '{entry.FullName}' has Windows reparse point / symlink attribute (0x{windowsAttributes:X4}), which is forbidden.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pre-parses the ZIP central directory and local file headers at the raw byte level.
        /// Rejects encrypted entries (bit 0), strong encryption (bit 6), and non-Store/Deflate methods
        /// (e.g., BZip2, LZMA, PPMd) before handing the stream to .NET's native ZipArchive Read parser.
        /// </summary>
        private static bool VerifyRawZipHeaders(Stream stream, out string error)
        {
            error = string.Empty;
            // Any archive shorter than one end record cannot be valid and is rejected without
            // reading it.
            if (stream.Length < 22) // 22 bytes is the absolute minimum size of an empty ZIP (End of Central Directory record)
            {
                error = "File is too small to be a valid ZIP archive.";
                return false;
            }

            // 1. Verify starting bytes contain the 'PK' signature
            byte[] magicBytes = new byte[4];
            // Only the first two bytes are compared. The full 4-byte signature is dispatched in
            // the loop below.
            if (stream.Read(magicBytes, 0, 4) != 4 || magicBytes[0] != 0x50 || magicBytes[1] != 0x4B)
            {
                error = "File does not start with a valid ZIP 'PK' signature.";
                return false;
            }

            stream.Position = 0;
            using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                // The scan walks local headers in order, skipping each one's data. It stops at a
                // data descriptor, a ZIP64 size, or any signature it does not know. Central
                // directory records are only checked when the scan reaches them.
                while (stream.Position + 4 <= stream.Length)
                {
                    uint signature = reader.ReadUInt32();

                    if (signature == 0x04034B50) // Local File Header (PK\x03\x04)
                    {
                        // 26 is the size of the fixed local-header fields that follow the 4-byte
                        // signature.
                        if (stream.Position + 26 > stream.Length)
                        {
                            error = "Truncated ZIP local file header.";
                            return false;
                        }

                        ushort versionNeeded = reader.ReadUInt16();
                        ushort generalPurposeBitFlag = reader.ReadUInt16();
                        ushort compressionMethod = reader.ReadUInt16();
                        ushort modTime = reader.ReadUInt16();
                        ushort modDate = reader.ReadUInt16();
                        uint crc32 = reader.ReadUInt32();
                        uint compressedSize = reader.ReadUInt32();
                        uint uncompressedSize = reader.ReadUInt32();
                        ushort fileNameLen = reader.ReadUInt16();
                        ushort extraFieldLen = reader.ReadUInt16();

                        // Reject Encryption (bit 0 = traditional, bit 6 = strong, bit 13 = header encryption)
                        if ((generalPurposeBitFlag & 0x0001) != 0 || // bit 0: encrypted
                            (generalPurposeBitFlag & 0x0040) != 0 || // bit 6: strong encryption
                            (generalPurposeBitFlag & 0x2000) != 0)   // bit 13: central dir encryption
                        {
                            error = $"Encrypted ZIP entries are forbidden (general purpose flags 0x{generalPurposeBitFlag:X4}).";
                            return false;
                        }

                        // Compression method whitelist: Store (0) and Deflate (8) only.
                        // Reject BZip2 (12), LZMA (14), PPMd (98), and unknown methods.
                        if (compressionMethod != 0 && compressionMethod != 8)
                        {
                            error = $"Unsupported ZIP compression method ({compressionMethod}); only Store (0) and Deflate (8) are allowed.";
                            return false;
                        }

                        // The name and extra field follow the fixed header. Their lengths are
                        // widened to long so adding the compressed size cannot overflow.
                        long skipBytes = (long)fileNameLen + extraFieldLen;

                        // If not data descriptor (bit 3) and compressedSize is known, skip data
                        if ((generalPurposeBitFlag & 0x0008) == 0 && compressedSize != 0xFFFFFFFF)
                        {
                            skipBytes += compressedSize;
                            // Position is only moved after the bounds check, so a header claiming
                            // more data than the archive holds fails instead of seeking past the
                            // end.
                            if (stream.Position + skipBytes > stream.Length)
                            {
                                error = "ZIP entry compressed size extends beyond archive length.";
                                return false;
                            }
                            stream.Position += skipBytes;
                        }
                        else
                        {
                            // If data descriptor or ZIP64, we must break out of manual scanning and let .NET's zip directory scanner take over
                            break;
                        }
                    }
                    else if (signature == 0x02014B50) // Central Directory Header (PK\x01\x02)
                    {
                        // 42 is the size of the fixed central-directory fields that follow the
                        // signature.
                        if (stream.Position + 42 > stream.Length)
                        {
                            error = "Truncated ZIP central directory header.";
                            return false;
                        }

                        ushort versionMadeBy = reader.ReadUInt16();
                        ushort versionNeeded = reader.ReadUInt16();
                        ushort generalPurposeBitFlag = reader.ReadUInt16();
                        ushort compressionMethod = reader.ReadUInt16();
                        ushort modTime = reader.ReadUInt16();
                        ushort modDate = reader.ReadUInt16();
                        uint crc32 = reader.ReadUInt32();
                        uint compressedSize = reader.ReadUInt32();
                        uint uncompressedSize = reader.ReadUInt32();
                        ushort fileNameLen = reader.ReadUInt16();
                        ushort extraFieldLen = reader.ReadUInt16();
                        ushort fileCommentLen = reader.ReadUInt16();
                        ushort diskNumberStart = reader.ReadUInt16();
                        ushort internalAttributes = reader.ReadUInt16();
                        uint externalAttributes = reader.ReadUInt32();
                        uint localHeaderOffset = reader.ReadUInt32();

                        // The same encryption flags are checked again in the central directory,
                        // which is the copy ZipArchive relies on.
                        if ((generalPurposeBitFlag & 0x0001) != 0 || (generalPurposeBitFlag & 0x0040) != 0 || (generalPurposeBitFlag & 0x2000) != 0)
                        {
                            error = $"Encrypted ZIP entries are forbidden in central directory (flags 0x{generalPurposeBitFlag:X4}).";
                            return false;
                        }

                        // Compression method whitelist: Store (0) and Deflate (8) only.
                        if (compressionMethod != 0 && compressionMethod != 8)
                        {
                            error = $"Unsupported ZIP compression method ({compressionMethod}) in central directory.";
                            return false;
                        }

                        // This skips the variable name, extra field and comment to reach the next
                        // record.
                        long skip = (long)fileNameLen + extraFieldLen + fileCommentLen;
                        if (stream.Position + skip > stream.Length)
                        {
                            error = "Truncated ZIP central directory entry.";
                            return false;
                        }
                        stream.Position += skip;
                    }
                    else
                    {
                        // EOCD Signature (PK\x05\x06) or ZIP64/Spanned archives
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This returns the same lowercase hex format that Inspect produces, so hashes computed
        /// here can be compared with manifest values.
        /// </summary>
        public static string ComputeSha256Hex(ReadOnlySpan<byte> data)
        {
            using var sha256 = SHA256.Create();
            var hash = sha256.ComputeHash(data.ToArray());
            return ToLowerHex(hash);
        }

        private static string ToLowerHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                // "x2" gives two lowercase hex digits per byte. For example, 0x0A becomes "0a", so
                // 32 hash bytes give 64 characters.
                sb.Append(bytes[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
