using Godot;
using Kingdom.Shared.Content;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Kingdom.Client.Content;

/// <summary>
/// Conventional StreamedContent consumer wrapper allowing graceful fallback loaders.
/// Integrates cleanly into the game client to load external user:// override files while keeping
/// original res:// Godot 4 binary formats as immediate-use fallbacks for the currently-playing build.
/// </summary>
public static class StreamedContent
{
    /// <summary>
    /// Attempts to read raw bytes from a relative override path (e.g. "data/heroes.json").
    /// Verifies the read bytes through the cache integrity check.
    /// Returns null when the path is allowed but no verified override exists.
    /// Reports and rejects disallowed paths immediately.
    /// </summary>
    public static byte[]? TryReadVerifiedStreamedBytes(string virtualOrRelativePath, out ResolvedContentPath resolved, string? overrideRootDir = null)
    {
        resolved = ContentPathResolver.Resolve(virtualOrRelativePath, overrideRootDir);
        if (!resolved.IsValidPath)
        {
            // When the resolver gives no code or reason, a disallowed path is reported as
            // ZIP_UNSAFE with a generic message.
            ReportDecodeOrTypeFailure(
                resolved.SecurityCode ?? ContentSecurityCode.ZIP_UNSAFE,
                virtualOrRelativePath,
                resolved.ErrorReason ?? "Disallowed content path.");
            return null;
        }

        if (!resolved.HasVerifiedStreamedOverride || string.IsNullOrWhiteSpace(resolved.StreamedPhysicalPath))
        {
            return null;
        }

        string physicalPath = resolved.StreamedPhysicalPath!;
        byte[]? rawBytes = ReadBytesWithGodotFileAccess(physicalPath);
        if (rawBytes == null)
        {
            // A missing or unreadable file behind a verified override is reported as cache
            // tampering.
            ReportDecodeOrTypeFailure(ContentSecurityCode.CACHE_TAMPER, resolved.NormalizedRelativePath, $"Failed to read streamed file '{physicalPath}' via FileAccess.");
            return null;
        }

        if (!CacheIntegrity.VerifyOnRead(physicalPath, rawBytes))
        {
            return null;
        }

        return rawBytes;
    }

    /// <summary>
    /// Loads and strictly parses a JSON configuration/UI table.
    /// Prioritizes verified streamed overrides; cleanly reverts to baked Godot .json resources otherwise.
    /// </summary>
    public static T? LoadJson<T>(string virtualOrRelativePath, Func<T>? binaryFallbackFactory, Func<T, (bool IsValid, string? Reason)>? postValidator = null, bool disallowUnmappedMembers = true, string? overrideRootDir = null) where T : class
    {
        // The factory is checked before any I/O, so a null factory throws even when a streamed
        // override would have parsed.
        if (binaryFallbackFactory == null)
        {
            throw new ArgumentNullException(nameof(binaryFallbackFactory));
        }

        byte[]? rawBytes = TryReadVerifiedStreamedBytes(virtualOrRelativePath, out var resolved, overrideRootDir);
        if (rawBytes != null)
        {
            // The same post-validator and unmapped-member setting apply to both the override bytes
            // and the baked bytes below.
            var decodeResult = SafeContentDecoders.TryParseStrictJson<T>(rawBytes, postValidator, disallowUnmappedMembers);
            // A successful parse whose value is null counts as a failure.
            if (decodeResult.IsSuccess && decodeResult.Value != null)
            {
                return decodeResult.Value;
            }

            // The failed override is reported but does not return, so loading goes on to the baked
            // file.
            ReportDecodeOrTypeFailure(decodeResult.SecurityCode ?? ContentSecurityCode.DECODE_LIMIT, resolved.NormalizedRelativePath, decodeResult.ErrorReason ?? "JSON safe decode failed; falling back to binary asset.");
        }

        // Graceful fallback: Try loading baked Godot binary resource matching the original path in res://
        if (resolved.IsValidPath && !string.IsNullOrEmpty(resolved.FallbackResPath))
        {
            // Failures to read or parse the baked file are not reported; the factory result is the
            // last resort.
            byte[]? bakedBytes = TryReadResFileBytes(resolved.FallbackResPath);
            if (bakedBytes != null && bakedBytes.Length > 0)
            {
                var decodeResult = SafeContentDecoders.TryParseStrictJson<T>(bakedBytes, postValidator, disallowUnmappedMembers);
                if (decodeResult.IsSuccess && decodeResult.Value != null)
                {
                    return decodeResult.Value;
                }
            }
        }

        return binaryFallbackFactory();
    }

    /// <summary>
    /// Loads and parses a bounded CSV table rows matrix.
    /// Falls back cleanly to empty or baked binary defaults when streaming fails.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> LoadCsv(string virtualOrRelativePath, Func<IReadOnlyList<IReadOnlyList<string>>>? binaryFallbackFactory = null, int maxRows = 50_000, int maxColumns = 64, int maxCellChars = 4096, string? overrideRootDir = null)
    {
        byte[]? rawBytes = TryReadVerifiedStreamedBytes(virtualOrRelativePath, out var resolved, overrideRootDir);
        if (rawBytes != null)
        {
            // The defaults allow at most 50,000 rows, 64 columns and 4096 characters per cell;
            // SafeContentDecoders enforces them.
            var decodeResult = SafeContentDecoders.TryParseBoundedCsv(rawBytes, maxRows, maxColumns, maxCellChars);
            if (decodeResult.IsSuccess && decodeResult.Value != null)
            {
                return decodeResult.Value;
            }

            ReportDecodeOrTypeFailure(decodeResult.SecurityCode ?? ContentSecurityCode.DECODE_LIMIT, resolved.NormalizedRelativePath, decodeResult.ErrorReason ?? "CSV safe decode failed; falling back to binary asset.");
        }

        // Graceful fallback: Try loading baked Godot binary resource matching the original path in res://
        if (resolved.IsValidPath && !string.IsNullOrEmpty(resolved.FallbackResPath))
        {
            byte[]? bakedBytes = TryReadResFileBytes(resolved.FallbackResPath);
            if (bakedBytes != null && bakedBytes.Length > 0)
            {
                var decodeResult = SafeContentDecoders.TryParseBoundedCsv(bakedBytes, maxRows, maxColumns, maxCellChars);
                if (decodeResult.IsSuccess && decodeResult.Value != null)
                {
                    return decodeResult.Value;
                }
            }
        }

        // Without a factory the result is an empty list, so LoadCsv never returns null.
        return binaryFallbackFactory != null ? binaryFallbackFactory() : Array.Empty<IReadOnlyList<string>>();
    }

    /// <summary>
    /// The English baseline uses case-insensitive keys. Entries from earlier calls and from
    /// GetLocalizedString defaults persist, because nothing in this class clears this table.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> EnglishLocalizationBaseline = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is the table that lookups read. LoadLocalization clears it and refills it from the
    /// baseline on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> ActiveLocalizationStrings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This value is used only to name the locale file in GetLocalizedString failure reports.
    /// </summary>
    private static string _activeLocale = "en";

    /// <summary>
    /// Applies localized language strings with strict English fallback validation.
    /// </summary>
    public static int LoadLocalization(string locale, IDictionary<string, string>? compiledEnglishDefaults = null, string? overrideRootDir = null)
    {
        // The active table restarts from the English baseline so no earlier locale's text remains.
        ActiveLocalizationStrings.Clear();
        // The baseline is copied in before the compiled defaults and the English file, so either
        // of those overwrites a key that is already present.
        foreach (var kv in EnglishLocalizationBaseline)
        {
            ActiveLocalizationStrings[kv.Key] = kv.Value;
        }

        if (compiledEnglishDefaults != null)
        {
            foreach (var kv in compiledEnglishDefaults)
            {
                // Blank keys and null values are skipped. A compiled default replaces any baseline
                // entry with the same key.
                if (!string.IsNullOrWhiteSpace(kv.Key) && kv.Value != null)
                {
                    EnglishLocalizationBaseline[kv.Key] = kv.Value;
                    ActiveLocalizationStrings[kv.Key] = kv.Value;
                }
            }
        }

        // The English override file is applied after the compiled defaults, so its values win. It
        // runs for every locale, because non-English lookups fall back to this baseline.
        TryApplyStreamedLocaleFile("en", isEnglishBaseline: true, overrideRootDir);

        // For example, " FR " becomes "fr", and null or blank input becomes "en".
        string normalizedLocale = string.IsNullOrWhiteSpace(locale) ? "en" : locale.Trim().ToLowerInvariant();
        _activeLocale = normalizedLocale;

        // For English, the English file above has already been applied, so it is not loaded a
        // second time.
        if (!string.Equals(normalizedLocale, "en", StringComparison.OrdinalIgnoreCase))
        {
            TryApplyStreamedLocaleFile(normalizedLocale, isEnglishBaseline: false, overrideRootDir);
        }

        // The count covers every English baseline key, including ones from earlier calls, plus
        // the keys of the current locale.
        return ActiveLocalizationStrings.Count;
    }

    private static void TryApplyStreamedLocaleFile(string localeCode, bool isEnglishBaseline, string? overrideRootDir)
    {
        // The file name is built from the locale code, for example "localization/fr.json". When
        // there is no verified override the method returns silently.
        byte[]? rawBytes = TryReadVerifiedStreamedBytes($"localization/{localeCode}.json", out var resolved, overrideRootDir);
        if (rawBytes == null)
        {
            return;
        }

        // The post-validator rejects a table whose "strings" member is missing or null, and
        // unmapped members are always disallowed here.
        var decodeResult = SafeContentDecoders.TryParseStrictJson<StreamedLocalizationTableDto>(rawBytes, dto =>
            dto.Strings != null ? (true, null) : (false, "Localization 'strings' dictionary is null."), disallowUnmappedMembers: true);

        if (!decodeResult.IsSuccess || decodeResult.Value?.Strings == null)
        {
            ReportDecodeOrTypeFailure(decodeResult.SecurityCode ?? ContentSecurityCode.DECODE_LIMIT, resolved.NormalizedRelativePath, decodeResult.ErrorReason ?? "Failed to parse localization JSON.");
            return;
        }

        var strings = decodeResult.Value.Strings;
        foreach (var kv in strings)
        {
            // Blank keys are skipped. Other keys are trimmed, so " title " updates the same entry
            // as "title".
            if (string.IsNullOrWhiteSpace(kv.Key))
            {
                continue;
            }

            string key = kv.Key.Trim();
            // A null value is stored as an empty string.
            string value = kv.Value ?? string.Empty;

            if (isEnglishBaseline)
            {
                // Enforce 4 KB per entry cap on English text
                int byteCount = System.Text.Encoding.UTF8.GetByteCount(value);
                // The cap is measured in UTF-8 bytes, not characters. For example, 1500 three-byte
                // characters come to 4500 bytes and are rejected.
                if (byteCount > 4096)
                {
                    ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, resolved.NormalizedRelativePath, $"English localization key '{key}' exceeds 4 KB cap.");
                    // A rejected key keeps whatever baseline and active values it already had.
                    continue;
                }

                EnglishLocalizationBaseline[key] = value;
                ActiveLocalizationStrings[key] = value;
            }
            else
            {
                // A key with no English baseline uses the locale's own value as its fallback.
                string baseline = EnglishLocalizationBaseline.TryGetValue(key, out var eng) ? eng : value;
                // The validator returns either the locale value or the baseline; `fell` is true
                // when it chose the baseline.
                string resolvedValue = SafeContentDecoders.ValidateLocalizationStringOrFallback(key, value, baseline, out bool fell, out string? reason);

                if (fell)
                {
                    ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, resolved.NormalizedRelativePath, reason ?? $"Localization validation failed for key '{key}'; fell back to English.");
                }

                // The chosen value is stored whether or not a fallback happened, and it replaces
                // the English text copied in earlier.
                ActiveLocalizationStrings[key] = resolvedValue;
            }
        }
    }

    /// <summary>
    /// Looks up a localized string by key, falling back to the provided English default text
    /// and recording unseen keys with that default as their English baseline.
    /// </summary>
    public static string GetLocalizedString(string key, string defaultEnglishText)
    {
        // A blank key returns the default without touching either table.
        if (string.IsNullOrWhiteSpace(key))
        {
            return defaultEnglishText;
        }

        // Only the first non-empty default for a key is recorded, and a later, different default
        // does not overwrite it. Recorded keys are copied into the active table on the next
        // LoadLocalization.
        if (!EnglishLocalizationBaseline.ContainsKey(key) && !string.IsNullOrEmpty(defaultEnglishText))
        {
            EnglishLocalizationBaseline[key] = defaultEnglishText;
        }

        // An empty active value is treated as missing, and the caller's default is returned.
        if (ActiveLocalizationStrings.TryGetValue(key, out var resolved) && !string.IsNullOrEmpty(resolved))
        {
            // The stored value is validated again on every lookup. The fallback here is the
            // caller's default, not the baseline entry.
            string validated = SafeContentDecoders.ValidateLocalizationStringOrFallback(key, resolved, defaultEnglishText, out var fell, out var reason);
            if (fell)
            {
                // The report names the active locale file, for example "localization/fr.json", and
                // it is queued on every lookup that falls back.
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, $"localization/{_activeLocale}.json", reason ?? $"Localization fallback.");
            }
            return validated;
        }

        return defaultEnglishText;
    }

    /// <summary>
    /// Loads a Texture2D, preferring a verified streamed override decoded from its bytes
    /// and falling back to the baked res:// texture.
    /// </summary>
    public static Texture2D? LoadTexture2D(string virtualOrRelativePath, bool generateMipmaps = false, bool? isMobileOverride = null, string? overrideRootDir = null, bool fixAlphaEdges = false)
    {
        byte[]? rawBytes = TryReadVerifiedStreamedBytes(virtualOrRelativePath, out var resolved, overrideRootDir);
        if (rawBytes != null)
        {
            // Decode failures are reported inside the decoder; a null result moves loading on to
            // the baked texture.
            var texture = TryDecodeTextureFromBufferSafe(rawBytes, resolved.NormalizedRelativePath, generateMipmaps, isMobileOverride, fixAlphaEdges);
            if (texture != null)
            {
                return texture;
            }
        }

        // Graceful fallback: Try loading baked Godot binary resource matching the original path in res://
        if (resolved.IsValidPath && !string.IsNullOrEmpty(resolved.FallbackResPath))
        {
            return LoadBinaryFallbackTextureFromRes(resolved.FallbackResPath, generateMipmaps, fixAlphaEdges);
        }

        return null;
    }

    /// <summary>
    /// Decodes an image data buffer (PNG, JPG or WebP) into a Godot Texture2D.
    /// Inspects the image header first and enforces dimension caps on the decoded image.
    /// </summary>
    public static Texture2D? TryDecodeTextureFromBufferSafe(byte[] imageBytes, string diagnosticPath, bool generateMipmaps = false, bool? isMobileOverride = null, bool fixAlphaEdges = false)
    {
        if (imageBytes == null || imageBytes.Length == 0)
        {
            ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, "Empty image buffer.");
            return null;
        }

        // This flag sets the limits for both the header inspection and the side cap applied after
        // decoding.
        bool isMobile = isMobileOverride ?? IsMobileRuntime();
        // The header is inspected before any decoding, and it supplies the format that picks the
        // Godot loader below.
        var headerResult = SafeContentDecoders.TryInspectImageHeader(imageBytes, isMobile);
        if (!headerResult.IsSuccess || headerResult.Value == null)
        {
            ReportDecodeOrTypeFailure(headerResult.SecurityCode ?? ContentSecurityCode.DECODE_LIMIT, diagnosticPath, headerResult.ErrorReason ?? "Image header dimension/size check failed.");
            return null;
        }

        try
        {
            var image = new Godot.Image();
            // A format string other than png, jpg or webp maps to FileUnrecognized and is reported
            // as a load failure.
            Error loadError = headerResult.Value!.Format switch
            {
                "png" => image.LoadPngFromBuffer(imageBytes),
                "jpg" => image.LoadJpgFromBuffer(imageBytes),
                "webp" => image.LoadWebpFromBuffer(imageBytes),
                _ => Error.FileUnrecognized
            };

            if (loadError != Error.Ok || image.IsEmpty())
            {
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, $"Godot Image.Load{headerResult.Value!.Format.ToUpperInvariant()}FromBuffer returned {loadError}.");
                return null;
            }

            int w = image.GetWidth();
            int h = image.GetHeight();
            // This value counts bytes at 4 per pixel, capped at 33,554,432. A 4096x4096 image fits
            // the desktop side cap but gives 67,108,864 bytes, so it is rejected. The largest
            // square that passes is 2896x2896; a 2048x2048 image gives 16,777,216 bytes and passes
            // on mobile.
            long finalPixels = (long)w * h * 4L;
            int finalSideCap = isMobile ? 2048 : 4096;

            if (w <= 0 || h <= 0 || w > finalSideCap || h > finalSideCap || finalPixels > 33_554_432L)
            {
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, $"Decoded image dimensions ({w}x{h}) exceeded safety caps.");
                return null;
            }

            // Alpha edges are fixed before the mipmaps are generated, so the mip levels are built
            // from the corrected pixels.
            if (fixAlphaEdges)
            {
                image.FixAlphaEdges();
            }
            if (generateMipmaps)
            {
                // In Godot 4 the false argument means the mipmaps are generated without
                // renormalizing.
                image.GenerateMipmaps(false);
            }

            return Godot.ImageTexture.CreateFromImage(image);
        }
        catch (Exception ex)
        {
            ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, $"Exception decoding image buffer: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Loads an audio stream, preferring streamed disk overrides with full header safety validation,
    /// and falling back to res:// baked import settings.
    /// </summary>
    public static AudioStream? LoadAudioStream(string virtualOrRelativePath, string? overrideRootDir = null)
    {
        byte[]? rawBytes = TryReadVerifiedStreamedBytes(virtualOrRelativePath, out var resolved, overrideRootDir);
        if (rawBytes != null)
        {
            var stream = TryDecodeAudioFromBufferSafe(rawBytes, resolved.NormalizedRelativePath);
            if (stream != null)
            {
                return stream;
            }
        }

        if (resolved.IsValidPath && !string.IsNullOrEmpty(resolved.FallbackResPath))
        {
            try
            {
                if (ResourceLoader.Exists(resolved.FallbackResPath))
                {
                    return GD.Load<AudioStream>(resolved.FallbackResPath);
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr($"[StreamedContent] Failed loading res:// fallback audio '{resolved.FallbackResPath}': {ex.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Decodes an unverified/parsed streamed audio data buffer into a valid Godot AudioStream.
    /// Supports strictly safe PCM 16-bit WAV and Ogg Vorbis parsing.
    /// </summary>
    public static AudioStream? TryDecodeAudioFromBufferSafe(byte[] audioBytes, string diagnosticPath)
    {
        if (audioBytes == null || audioBytes.Length == 0)
        {
            ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, "Empty audio buffer.");
            return null;
        }

        // The decoder is chosen by the extension of the diagnostic path, not by the bytes. For
        // example, "music/theme.OGG" becomes ".ogg".
        string extension = Path.GetExtension(diagnosticPath).ToLowerInvariant();

        if (extension == ".ogg")
        {
            var headerResult = SafeContentDecoders.TryInspectOggVorbisHeader(audioBytes);
            if (!headerResult.IsSuccess || headerResult.Value == null)
            {
                ReportDecodeOrTypeFailure(headerResult.SecurityCode ?? ContentSecurityCode.DECODE_LIMIT, diagnosticPath, headerResult.ErrorReason ?? "Ogg Vorbis header check failed.");
                return null;
            }

            try
            {
                var stream = AudioStreamOggVorbis.LoadFromBuffer(audioBytes);
                if (stream == null)
                {
                    ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, "AudioStreamOggVorbis.LoadFromBuffer returned null.");
                    return null;
                }

                // The 180-second cap is checked after decoding. A 200-second stream decodes fully
                // and is then rejected.
                double length = stream.GetLength();
                if (length > 180d)
                {
                    ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, $"Decoded Ogg Vorbis stream length ({length:F1}s) exceeds cap ({180d:F1}s).");
                    return null;
                }

                return stream;
            }
            catch (Exception ex)
            {
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, $"Exception in AudioStreamOggVorbis.LoadFromBuffer: {ex.Message}");
                return null;
            }
        }
        else if (extension == ".wav")
        {
            var headerResult = SafeContentDecoders.TryInspectWavPcm16Header(audioBytes);
            if (!headerResult.IsSuccess || headerResult.Value == null)
            {
                ReportDecodeOrTypeFailure(headerResult.SecurityCode ?? ContentSecurityCode.DECODE_LIMIT, diagnosticPath, headerResult.ErrorReason ?? "WAV PCM16 header check failed.");
                return null;
            }

            try
            {
                var info = headerResult.Value!;
                // Only the data chunk located by the header's offset and size is copied. An
                // out-of-range copy throws and is caught below.
                byte[] pcmData = new byte[info.DataSizeBytes];
                Buffer.BlockCopy(audioBytes, info.DataOffset, pcmData, 0, info.DataSizeBytes);

                // The format is fixed at 16 bits because the header check accepts only PCM16.
                // Stereo is set only when there are exactly 2 channels; any other channel count
                // plays as mono.
                return new AudioStreamWav
                {
                    Format = AudioStreamWav.FormatEnum.Format16Bits,
                    MixRate = info.SampleRate,
                    Stereo = info.Channels == 2,
                    Data = pcmData
                };
            }
            catch (Exception ex)
            {
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, diagnosticPath, $"Exception constructing AudioStreamWav: {ex.Message}");
                return null;
            }
        }

        // Every extension other than .ogg and .wav reaches this point, including an empty one.
        ReportDecodeOrTypeFailure(ContentSecurityCode.DISALLOWED_TYPE, diagnosticPath, $"Unsupported audio extension '{extension}'.");
        return null;
    }
    public static string SanitizeBbCode(string text)
    {
        return SafeContentDecoders.SanitizeBbCode(text);
    }

    /// <summary>
    /// Sets RichTextLabel text after routing the input string through SafeContentDecoders.SanitizeBbCode.
    /// Enables BBCodeEnabled before applying the sanitized text.
    /// </summary>
    public static void SetRichTextSafe(RichTextLabel? label, string? rawBbCodeText)
    {
        if (label == null)
        {
            return;
        }

        // BBCode is enabled before the text is assigned, so the sanitized markup is parsed rather
        // than shown as literal text.
        label.BbcodeEnabled = true;
        label.Text = SafeContentDecoders.SanitizeBbCode(rawBbCodeText);
    }

    /// <summary>
    /// Appends text sanitized through SanitizeBbCode to a RichTextLabel.
    /// </summary>
    public static void AppendRichTextSafe(RichTextLabel? label, string? rawBbCodeText)
    {
        if (label == null)
        {
            return;
        }

        // Unlike SetRichTextSafe, this leaves the label's BbcodeEnabled setting as it is.
        label.AppendText(SafeContentDecoders.SanitizeBbCode(rawBbCodeText));
    }

    /// <summary>
    /// Loads a res:// texture through the resource loader, or decodes the raw file bytes
    /// into an Image directly when that fails.
    /// </summary>
    private static Texture2D? LoadBinaryFallbackTextureFromRes(string resPath, bool generateMipmaps, bool fixAlphaEdges = false)
    {
        if (string.IsNullOrEmpty(resPath) || !resPath.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            // The resource loader is tried first. Its exceptions are swallowed without a report,
            // and a failure moves on to decoding the raw bytes.
            if (ResourceLoader.Exists(resPath))
            {
                var loaded = GD.Load<Texture2D>(resPath);
                if (loaded != null)
                {
                    return loaded;
                }
            }
        }
        catch
        {
            // Fall through.
        }

        try
        {
            byte[]? bakedBytes = TryReadResFileBytes(resPath);
            if (bakedBytes != null && bakedBytes.Length > 0)
            {
                // Raw bytes go through the same header and dimension limits as streamed overrides,
                // with mobile detected at runtime.
                return TryDecodeTextureFromBufferSafe(bakedBytes, resPath, generateMipmaps, isMobileOverride: null, fixAlphaEdges);
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[StreamedContent] Failed loading fallback texture '{resPath}': {ex.Message}");
        }

        return null;
    }

    private static byte[]? ReadBytesWithGodotFileAccess(string physicalPath)
    {
        try
        {
            // Godot FileAccess is tried first. A zero-length read or an open error is treated as a
            // failure and falls through to System.IO.
            if (Godot.FileAccess.FileExists(physicalPath))
            {
                byte[] rawBytes = Godot.FileAccess.GetFileAsBytes(physicalPath);
                if (Godot.FileAccess.GetOpenError() == Error.Ok && rawBytes != null && rawBytes.Length > 0)
                {
                    return rawBytes;
                }
            }
        }
        catch
        {
            // Fall through to System.IO.
        }

        try
        {
            if (File.Exists(physicalPath))
            {
                // This System.IO read can return a zero-length array, which the Godot path above
                // would have rejected.
                return File.ReadAllBytes(physicalPath);
            }
        }
        catch
        {
            // Fall through.
        }

        return null;
    }

    private static byte[]? TryReadResFileBytes(string resPath)
    {
        if (string.IsNullOrEmpty(resPath) || !resPath.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            if (Godot.FileAccess.FileExists(resPath))
            {
                byte[] rawBytes = Godot.FileAccess.GetFileAsBytes(resPath);
                if (Godot.FileAccess.GetOpenError() == Error.Ok && rawBytes != null && rawBytes.Length > 0)
                {
                    return rawBytes;
                }
            }
        }
        catch
        {
            // Fall through to System.IO fallback
        }

        try
        {
            string globalPath = ProjectSettings.GlobalizePath(resPath);
            if (!string.IsNullOrEmpty(globalPath) && !globalPath.StartsWith("res://", StringComparison.OrdinalIgnoreCase) && File.Exists(globalPath))
            {
                return File.ReadAllBytes(globalPath);
            }
        }
        catch
        {
            // Fall through
        }

        return null;
    }

    private static bool IsMobileRuntime()
    {
        try
        {
            // The comparison is case-insensitive against "Android" and "iOS". Any exception counts
            // as desktop, which selects the larger caps.
            string osName = OS.GetName();
            return string.Equals(osName, "Android", StringComparison.OrdinalIgnoreCase) || string.Equals(osName, "iOS", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applies streamed override display data to the hero, camp and alliance definition loaders
    /// so UI screens show the overridden names and details.
    /// Registers the localization resolver and loads the requested language.
    /// </summary>
    public static void ApplyStreamedDisplayDefinitions(string locale = "en", string? overrideRootDir = null)
    {
        // The resolver is registered before any display data is applied.
        Kingdom.Shared.Heroes.HeroDefinitionLoader.RegisterLocalizationResolver(GetLocalizedString);
        // No compiled defaults are passed here, so the English baseline comes only from earlier
        // calls, the English override file and GetLocalizedString defaults.
        LoadLocalization(locale, compiledEnglishDefaults: null, overrideRootDir);

        byte[]? heroesBytes = TryReadVerifiedStreamedBytes("data/heroes.json", out var heroesResolved, overrideRootDir);
        byte[]? skillsBytes = TryReadVerifiedStreamedBytes("data/skills.json", out var skillsResolved, overrideRootDir);
        // Heroes and skills are applied as one unit. A missing file is passed as an empty array,
        // so an override of just one of the two still goes through.
        if (heroesBytes != null || skillsBytes != null)
        {
            if (!Kingdom.Shared.Heroes.HeroDefinitionLoader.TryApplyStreamedDisplayData(heroesBytes ?? Array.Empty<byte>(), skillsBytes ?? Array.Empty<byte>(), out string? reason))
            {
                // The report names heroes.json even when the skills data caused the failure. The
                // loader is then reset to its embedded defaults.
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, "data/heroes.json", reason ?? "Streamed hero/skill display data failed validation; using embedded defaults.");
                Kingdom.Shared.Heroes.HeroDefinitionLoader.ResetToEmbeddedDefaults();
            }
        }

        byte[]? campsBytes = TryReadVerifiedStreamedBytes("data/camps.json", out var campsResolved, overrideRootDir);
        if (campsBytes != null)
        {
            if (!Kingdom.Shared.Camps.CampDefinitionLoader.TryApplyStreamedDisplayData(campsBytes, out string? reason))
            {
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, "data/camps.json", reason ?? "Streamed camp display data failed validation; using embedded defaults.");
                Kingdom.Shared.Camps.CampDefinitionLoader.ResetToEmbeddedDefaults();
            }
        }

        byte[]? allianceTechBytes = TryReadVerifiedStreamedBytes("data/alliance_tech.json", out var techResolved, overrideRootDir);
        byte[]? allianceShopBytes = TryReadVerifiedStreamedBytes("data/alliance_shop.json", out var shopResolved, overrideRootDir);
        byte[]? allianceQuestsBytes = TryReadVerifiedStreamedBytes("data/alliance_quests.json", out var questsResolved, overrideRootDir);
        // The three alliance files are applied together as one unit, in the same way as heroes and
        // skills. A single failure resets all alliance display data to embedded defaults.
        if (allianceTechBytes != null || allianceShopBytes != null || allianceQuestsBytes != null)
        {
            if (!Kingdom.Shared.Alliances.AllianceDefinitionLoader.TryApplyStreamedDisplayData(allianceTechBytes ?? Array.Empty<byte>(), allianceShopBytes ?? Array.Empty<byte>(), allianceQuestsBytes ?? Array.Empty<byte>(), out string? reason))
            {
                ReportDecodeOrTypeFailure(ContentSecurityCode.DECODE_LIMIT, "data/alliance_tech.json", reason ?? "Streamed alliance display data failed validation; using embedded defaults.");
                Kingdom.Shared.Alliances.AllianceDefinitionLoader.ResetToEmbeddedDefaults();
            }
        }
    }

    private static void ReportDecodeOrTypeFailure(ContentSecurityCode code, string path, string reason)
    {
        // For example, a report reads "[DECODE_LIMIT] 'data/camps.json': reason". The same text is
        // printed and queued as a Client-stage security event.
        string diagnostic = $"[{code}] '{path}': {reason}";
        GD.PrintErr($"[StreamedContent] {diagnostic}");
        ContentTransport.QueueSecurityEvent(
            securityCode: code,
            diagnosticSummary: diagnostic,
            stage: ContentStage.Client);
    }
}
