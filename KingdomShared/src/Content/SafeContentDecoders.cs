using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Kingdom.Shared.Content
{
    /// <summary>
    /// A strict, bounded, stateless content decoder utility complying with hostile-content limits:
    ///   - JSON: strict UTF-8 (leading BOM skipped), size <= 16 MB, depth <= 32, disallow unmapped properties.
    ///   - CSV: strict UTF-8 (leading BOM skipped), size <= 8 MB, max 50k rows, max 64 columns, max 4096 chars/cell.
    ///   - Localization: max 4 KiB per string, strict placeholder set parity check vs English fallback.
    ///   - BBCode: strips/escapes unsafe tags, allowing only whitelisted safe presentational tags.
    /// </summary>
    public static class SafeContentDecoders
    {
        // ---------------------------------------------------------------------
        // CONTENT LIMITS
        // ---------------------------------------------------------------------
        public const int MaxJsonRawBytes = 16 * 1024 * 1024;       // 16 MB cap
        public const int MaxJsonDepth = 32;                         // nesting cap

        public const int MaxCsvRawBytes = 8 * 1024 * 1024;          // 8 MB cap
        public const int MaxCsvRows = 50_000;                       // 50k row cap
        public const int MaxCsvColumns = 64;                        // 64 columns cap
        public const int MaxCsvCellChars = 4096;                    // 4096 chars per cell cap

        public const int MaxLocalizationStringBytes = 4096;         // 4 KiB cap

        public const int MaxImageDimensionDesktop = 4096;           // max width/height on desktop
        public const int MaxImageDimensionMobile = 2048;            // max width/height on mobile/Android
        public const long MaxDecodedImageRgbaBytes = 32 * 1024 * 1024; // 32 MB decoded RGBA buffer cap
        
        public const int MaxAudioRawBytes = 16 * 1024 * 1024;        // 16 MB Ogg/WAV cap
        public const double MaxOggDurationSeconds = 180.0;          // 3 min cap
        public const double MaxWavDurationSeconds = 60.0;            // 60 s cap for SFX

        // Strict UTF-8 encoding that throws on malformed/overlong sequences.
        private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

        private static readonly Regex PlaceholderRegex = new(@"\{([a-zA-Z0-9_]+)\}", RegexOptions.Compiled);
        private static readonly Regex StrippedBbCodeTagRegex = new(@"\[/?(?:url|img|font|font_size|meta|code|table|cell|right|center|fill|indent|bgcolor|fgcolor|outline_size|outline_color|shadow|wave|tornado|shake|fade|rainbow|pulse|matrix|ghost|hint)(?:=[^\]]*)?\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex AllowedBbCodeTagRegex = new(@"^\[(?:/?(?:b|i|u)|color=#[0-9a-fA-F]{6}(?:[0-9a-fA-F]{2})?|/color)\]$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Polymorphic discriminators and object reference keys that are never accepted in content JSON.
        private static readonly HashSet<string> ForbiddenPolymorphicKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "$type", "$id", "$ref", "$values", "__type"
        };

        // ---------------------------------------------------------------------
        // CONTENT PATH NORMALIZATION & SECURITY GATING
        // ---------------------------------------------------------------------

        /// <summary>
        /// Validates and normalizes a logical, relative virtual content path.
        /// Guarantees complete rejection of physical OS path characters, path traversal,
        /// and bans direct self-writable "user://" prefixes.
        /// Strictly rejects all 3D mesh extensions (.glb, .gltf) by design.
        /// </summary>
        public static bool TryNormalizeContentPath(
            string virtualOrRelativePath,
            out string normalizedRelativePath,
            out ContentSecurityCode? errorCode,
            out string errorReason)
        {
            normalizedRelativePath = string.Empty;
            errorCode = null;
            errorReason = string.Empty;

            if (string.IsNullOrWhiteSpace(virtualOrRelativePath))
            {
                errorCode = ContentSecurityCode.DISALLOWED_TYPE;
                errorReason = "Content path is empty.";
                return false;
            }

            string trimmed = virtualOrRelativePath.Trim();

            // 1. Explicitly disallow raw "user://" prefixes
            if (trimmed.StartsWith("user://", StringComparison.OrdinalIgnoreCase))
            {
                errorCode = ContentSecurityCode.DISALLOWED_TYPE;
                errorReason = "Direct user:// paths cannot be passed to ContentPathResolver; pass a logical or res:// path.";
                return false;
            }

            // 2. Strip optional "res://" prefix
            if (trimmed.StartsWith("res://", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed.Substring(6);
            }

            // Remove any leading slashes
            trimmed = trimmed.TrimStart('/');

            // 3. Run centralized ZipInspector validation (runtime-strict parts)
            if (!ZipInspector.ValidateRelativePath(trimmed, out string normalized, out string zipReason))
            {
                errorCode = ContentSecurityCode.ZIP_UNSAFE;
                errorReason = zipReason;
                return false;
            }

            // 4. Check for forbidden 3D mesh extensions (.glb, .gltf)
            string ext = Path.GetExtension(normalized);
            if (string.Equals(ext, ".glb", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".gltf", StringComparison.OrdinalIgnoreCase))
            {
                errorCode = ContentSecurityCode.DISALLOWED_TYPE;
                errorReason = $"3D mesh extension '{ext}' is rejected by design; RichKingdoms builds 3D city/world geometry procedurally in C#.";
                return false;
            }

            // 5. Extension Allowlist enforcement
            var extCheck = ContentAllowList.CheckExtension(normalized);
            if (!extCheck.IsAllowed)
            {
                // When the allowlist result gives no code or reason, generic DISALLOWED_TYPE
                // values are used.
                errorCode = extCheck.SecurityCode ?? ContentSecurityCode.DISALLOWED_TYPE;
                errorReason = extCheck.Reason ?? $"Extension '{ext}' is not allowed.";
                return false;
            }

            normalizedRelativePath = normalized;
            return true;
        }

        // ---------------------------------------------------------------------
        // STRICT BOUNDED JSON DECODING
        // ---------------------------------------------------------------------

        /// <summary>
        /// Strictly parses a JSON byte span into a concrete DTO class T.
        /// Limits size to 16 MB, depth to 32 levels, strict UTF-8 (a leading BOM is skipped),
        /// rejects unknown/unmapped properties, and disables comments/trailing commas.
        /// </summary>
        public static SafeDecodeResult<T> TryParseStrictJson<T>(
            ReadOnlySpan<byte> utf8Bytes,
            Func<T, (bool IsValid, string Reason)>? postValidator = null,
            bool disallowUnmappedMembers = true) where T : class
        {
            // An abstract or interface target would need polymorphic type data, and the
            // $type-style keys that carry it are refused below.
            if (typeof(T).IsInterface || typeof(T).IsAbstract || typeof(T) == typeof(object))
            {
                return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"JSON target type '{typeof(T).Name}' must be a concrete DTO class.");
            }

            if (utf8Bytes.Length == 0)
            {
                return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    "JSON payload is empty (0 bytes).");
            }

            if (utf8Bytes.Length > MaxJsonRawBytes)
            {
                return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"JSON payload size ({utf8Bytes.Length} bytes) exceeds 16 MB cap ({MaxJsonRawBytes} bytes).");
            }

            string jsonText;
            try
            {
                // Skips a leading BOM and rejects malformed byte sequences by decoding through strict UTF8Encoding.
                var decodeSpan = utf8Bytes;
                // Only the UTF-8 BOM EF BB BF is skipped. Any other invalid lead bytes make the
                // strict decoder throw.
                if (decodeSpan.Length >= 3 && decodeSpan[0] == 0xEF && decodeSpan[1] == 0xBB && decodeSpan[2] == 0xBF)
                {
                    decodeSpan = decodeSpan.Slice(3);
                }
                jsonText = StrictUtf8.GetString(decodeSpan);
            }
            catch (Exception ex)
            {
                return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"Invalid UTF-8 in JSON payload: {ex.Message}");
            }

            try
            {
                var docOptions = new JsonDocumentOptions
                {
                    MaxDepth = MaxJsonDepth,
                    CommentHandling = JsonCommentHandling.Disallow,
                    AllowTrailingCommas = false
                };

                // Parse into a JsonDocument for structural inspection
                using var document = JsonDocument.Parse(jsonText, docOptions);

                // Inspect JsonElement tree recursively to reject forbidden and unmapped keys
                if (!InspectJsonElementRecursive(document.RootElement, typeof(T), true, 1, disallowUnmappedMembers, out string inspectReason))
                {
                    return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT, inspectReason);
                }

                var serializerOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    MaxDepth = MaxJsonDepth,
                    ReadCommentHandling = JsonCommentHandling.Disallow,
                    AllowTrailingCommas = false,
                    Converters = { new JsonStringEnumConverter() }
                };

                // Deserialize concrete T from the validated source document text
                T? result = JsonSerializer.Deserialize<T>(jsonText, serializerOptions);

                if (result == null)
                {
                    return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT,
                        "JSON deserialized to null.");
                }

                if (postValidator != null)
                {
                    var (IsValid, Reason) = postValidator(result);
                    if (!IsValid)
                    {
                        return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT,
                            $"JSON post-parse range/id validation failed: {Reason}");
                    }
                }

                return new SafeDecodeResult<T>(true, result);
            }
            catch (Exception ex)
            {
                return new SafeDecodeResult<T>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"JSON parse error or limit exceeded: {ex.Message}");
            }
        }

        private static bool InspectJsonElementRecursive(
            JsonElement element,
            Type? targetType,
            bool isRoot,
            int currentDepth,
            bool disallowUnmappedMembers,
            out string errorReason)
        {
            errorReason = string.Empty;

            // This mirrors MaxDepth in the parser options. The root is depth 1, and each object or
            // array level adds one.
            if (currentDepth > MaxJsonDepth)
            {
                errorReason = $"JSON nesting depth ({currentDepth}) exceeds MaxDepth ({MaxJsonDepth}).";
                return false;
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                // Check if targetType is an IDictionary or compatible interface
                bool isDictionary = targetType != null && targetType.IsGenericType &&
                    (targetType.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                     targetType.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>) ||
                     targetType.GetGenericTypeDefinition() == typeof(IDictionary<,>));

                Dictionary<string, Type>? mappedProps = null;
                // Dictionaries and JsonElement targets accept arbitrary keys, so the per-key
                // allowlist applies only to DTO objects.
                if (disallowUnmappedMembers && targetType != null && !isDictionary && targetType != typeof(JsonElement))
                {
                    mappedProps = GetMappedPropertiesForDto(targetType);
                }

                // Retrieve dictionary value type if dictionary
                Type? dictValueType = isDictionary ? targetType!.GetGenericArguments()[1] : null;

                foreach (var prop in element.EnumerateObject())
                {
                    // Reject polymorphic discriminators and object references
                    if (ForbiddenPolymorphicKeys.Contains(prop.Name))
                    {
                        errorReason = $"Forbidden polymorphic JSON property '{prop.Name}' is not allowed.";
                        return false;
                    }

                    // Skip JSON comments/notes allowed elsewhere in assets
                    if (string.Equals(prop.Name, "_note", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // When mapping checks are off, or when the target type is unknown, the child
                    // type is null. Nested objects under it are then checked only for forbidden
                    // keys and depth.
                    Type? propTargetType = dictValueType;
                    if (mappedProps != null)
                    {
                        if (!mappedProps.TryGetValue(prop.Name, out propTargetType))
                        {
                            errorReason = $"Unmapped JSON property '{prop.Name}' on concrete DTO '{targetType!.Name}'.";
                            return false;
                        }
                    }

                    if (!InspectJsonElementRecursive(prop.Value, propTargetType, false, currentDepth + 1, disallowUnmappedMembers, out errorReason))
                    {
                        return false;
                    }
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
            {
                Type? elementType = null;
                if (targetType != null)
                {
                    if (targetType.IsArray)
                    {
                        elementType = targetType.GetElementType();
                    }
                    else if (targetType.IsGenericType)
                    {
                        // For generic collections, the first type argument is taken as the element
                        // type, for example T in List<T>.
                        elementType = targetType.GetGenericArguments()[0];
                    }
                }

                foreach (var arrayElement in element.EnumerateArray())
                {
                    if (!InspectJsonElementRecursive(arrayElement, elementType, false, currentDepth + 1, disallowUnmappedMembers, out errorReason))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static Dictionary<string, Type> GetMappedPropertiesForDto(Type type)
        {
            var mapped = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive lookup matches PropertyNameCaseInsensitive in the serializer
            // options, so the inspector and deserializer agree on which keys map.
            foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Properties marked JsonIgnore are left out, so JSON supplying them is rejected as
                // unmapped.
                if (prop.GetCustomAttribute<JsonIgnoreAttribute>() != null)
                {
                    continue;
                }
                mapped[prop.Name] = prop.PropertyType;

                var jsonPropAttr = prop.GetCustomAttribute<JsonPropertyNameAttribute>();
                if (jsonPropAttr != null && !string.IsNullOrWhiteSpace(jsonPropAttr.Name))
                {
                    mapped[jsonPropAttr.Name] = prop.PropertyType;
                }
            }

            // Constructor parameter names are accepted as keys as well, so DTOs bound through a
            // constructor are not flagged as unmapped. They are added only when no property
            // already claims the name.
            foreach (var ctor in type.GetConstructors(BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (var param in ctor.GetParameters())
                {
                    if (!string.IsNullOrWhiteSpace(param.Name) && !mapped.ContainsKey(param.Name))
                    {
                        mapped[param.Name] = param.ParameterType;
                    }
                }
            }

            return mapped;
        }

        // ---------------------------------------------------------------------
        // BOUNDED CSV DECODING
        // ---------------------------------------------------------------------

        /// <summary>
        /// Strictly parses a CSV byte span into rows and columns.
        /// Limits total raw size to 8 MB, maximum 50,000 rows, maximum 64 columns per row,
        /// and maximum 4096 characters per cell. Skips a leading BOM, rejects unclosed/malformed quotes.
        /// </summary>
        public static SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>> TryParseBoundedCsv(
            ReadOnlySpan<byte> utf8Bytes,
            int maxRows = MaxCsvRows,
            int maxColumns = MaxCsvColumns,
            int maxCellChars = MaxCsvCellChars)
        {
            if (utf8Bytes.Length == 0)
            {
                return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    "CSV payload is empty.");
            }

            if (utf8Bytes.Length > MaxCsvRawBytes)
            {
                return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"CSV payload size ({utf8Bytes.Length} bytes) exceeds cap ({MaxCsvRawBytes} bytes).");
            }

            string csvText;
            try
            {
                // Skips a leading BOM and validates strict UTF-8
                var decodeSpan = utf8Bytes;
                if (decodeSpan.Length >= 3 && decodeSpan[0] == 0xEF && decodeSpan[1] == 0xBB && decodeSpan[2] == 0xBF)
                {
                    decodeSpan = decodeSpan.Slice(3);
                }
                csvText = StrictUtf8.GetString(decodeSpan);
            }
            catch (Exception ex)
            {
                return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"CSV contains invalid UTF-8 bytes: {ex.Message}");
            }

            var rows = new List<IReadOnlyList<string>>();
            var currentRow = new List<string>();
            var currentField = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < csvText.Length; i++)
            {
                char c = csvText[i];

                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // A doubled quote inside a quoted cell stands for one literal quote. The
                        // extra character is counted against the cell limit before it is appended.
                        if (i + 1 < csvText.Length && csvText[i + 1] == '"')
                        {
                            // Escaped quote
                            if (currentField.Length + 1 > maxCellChars)
                            {
                                return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                                    $"CSV cell exceeds max length of {maxCellChars} characters.");
                            }
                            currentField.Append('"');
                            i++; // Skip second quote
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        if (currentField.Length + 1 > maxCellChars)
                        {
                            return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                                $"CSV cell exceeds max length of {maxCellChars} characters.");
                        }
                        currentField.Append(c);
                    }
                }
                else
                {
                    if (c == '"')
                    {
                        // Quote must start at beginning of a cell
                        if (currentField.Length == 0)
                        {
                            inQuotes = true;
                        }
                        else
                        {
                            return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                                "Malformed unescaped quote inside CSV cell.");
                        }
                    }
                    else if (c == ',')
                    {
                        currentRow.Add(currentField.ToString());
                        currentField.Clear();
                        // The count is checked after the cell is added, so a row fails on its 65th
                        // cell when the default 64 applies.
                        if (currentRow.Count > maxColumns)
                        {
                            return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                                $"CSV row exceeds max column limit of {maxColumns}.");
                        }
                    }
                    else if (c == '\r' || c == '\n')
                    {
                        // Row terminator: skip carriage return if followed by new line
                        if (c == '\r' && i + 1 < csvText.Length && csvText[i + 1] == '\n')
                        {
                            i++;
                        }

                        currentRow.Add(currentField.ToString());
                        currentField.Clear();
                        if (currentRow.Count > maxColumns)
                        {
                            return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                                $"CSV row exceeds max column limit of {maxColumns}.");
                        }

                        // Only append non-empty rows (or rows with at least 1 column and non-empty field)
                        if (currentRow.Count > 1 || (currentRow.Count == 1 && currentRow[0].Length > 0))
                        {
                            rows.Add(currentRow);
                            if (rows.Count > maxRows)
                            {
                                return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                                    $"CSV exceeds max row limit of {maxRows}.");
                            }
                        }
                        // A fresh list is needed because rows keeps a reference to the one just
                        // added.
                        currentRow = new List<string>();
                    }
                    else
                    {
                        if (currentField.Length + 1 > maxCellChars)
                        {
                            return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                                $"CSV cell exceeds max length of {maxCellChars} characters.");
                        }
                        currentField.Append(c);
                    }
                }
            }

            if (inQuotes)
            {
                return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    "CSV ended with an unclosed quoted field.");
            }

            // Finalize last row if trailing cells or current row exists
            if (currentField.Length > 0 || currentRow.Count > 0)
            {
                currentRow.Add(currentField.ToString());
                if (currentRow.Count > maxColumns)
                {
                    return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                        $"CSV row exceeds max column limit of {maxColumns}.");
                }
                rows.Add(currentRow);
                if (rows.Count > maxRows)
                {
                    return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(false, null, ContentSecurityCode.DECODE_LIMIT,
                        $"CSV exceeds max row limit of {maxRows}.");
                }
            }

            return new SafeDecodeResult<IReadOnlyList<IReadOnlyList<string>>>(true, rows);
        }

        // ---------------------------------------------------------------------
        // LOCALIZATION VALIDATION & FALLBACK
        // ---------------------------------------------------------------------

        /// <summary>
        /// Extracts all unique placeholders enclosed in curly braces from a localized string.
        /// Strictly rejects malformed placeholders (e.g. unbalanced or nested braces).
        /// </summary>
        public static bool TryExtractPlaceholderSet(string template, out HashSet<string> placeholders)
        {
            placeholders = new HashSet<string>(StringComparer.Ordinal);
            // Null or empty yields an empty set and counts as well-formed.
            if (string.IsNullOrEmpty(template)) return true;

            // Quick malformed check: ensure balanced, non-nested braces
            int openCount = 0;
            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];
                if (c == '{')
                {
                    if (i + 1 < template.Length && template[i + 1] == '{') { i++; continue; } // Escaped {{
                    openCount++;
                    // Only one brace level may be open at a time. A second '{' before its '}'
                    // makes the template malformed.
                    if (openCount > 1) return false; // Nested braces unsupported
                }
                else if (c == '}')
                {
                    if (i + 1 < template.Length && template[i + 1] == '}') { i++; continue; } // Escaped }}
                    openCount--;
                    if (openCount < 0) return false;
                }
            }
            // A leftover open brace, for example "Hello {name", fails the whole template.
            if (openCount != 0) return false;

            var matches = PlaceholderRegex.Matches(template);
            foreach (Match match in matches)
            {
                if (match.Success)
                {
                    placeholders.Add(match.Groups[1].Value);
                }
            }
            return true;
        }

        /// <summary>
        /// Validates a localized string candidate against English fallback constraints:
        ///   - Size cap of 4 KiB.
        ///   - Identical placeholder set braced keys ({name}).
        /// If validation fails, the English fallback string is returned with a diagnostic reason.
        /// </summary>
        public static string ValidateLocalizationStringOrFallback(
            string key,
            string candidateValue,
            string englishFallbackValue,
            out bool exceededOrMismatched,
            out string? diagnosticReason)
        {
            exceededOrMismatched = false;
            diagnosticReason = null;

            // An empty or null candidate falls back silently: exceededOrMismatched stays false and
            // no reason is set.
            if (string.IsNullOrEmpty(candidateValue))
            {
                return englishFallbackValue;
            }

            // 1. Check size cap
            int byteCount = Encoding.UTF8.GetByteCount(candidateValue);
            if (byteCount > MaxLocalizationStringBytes)
            {
                exceededOrMismatched = true;
                diagnosticReason = $"Localization key '{key}' exceeds 4 KB cap ({byteCount} > {MaxLocalizationStringBytes} bytes).";
                return englishFallbackValue;
            }

            // 2. Validate placeholder set parity
            if (!TryExtractPlaceholderSet(englishFallbackValue, out var englishPlaceholders))
            {
                // English fallback itself is malformed (should not happen with valid English content)
                englishPlaceholders = new HashSet<string>(StringComparer.Ordinal);
            }

            if (!TryExtractPlaceholderSet(candidateValue, out var candidatePlaceholders))
            {
                exceededOrMismatched = true;
                diagnosticReason = $"Localization key '{key}' has malformed placeholder braces.";
                return englishFallbackValue;
            }

            // Sets compare names only, so repeating or reordering placeholders does not count as a
            // mismatch. Comparison is ordinal and case-sensitive.
            if (!englishPlaceholders.SetEquals(candidatePlaceholders))
            {
                exceededOrMismatched = true;
                diagnosticReason = $"Localization key '{key}' placeholder set {{{string.Join(",", candidatePlaceholders)}}} does not match English {{{string.Join(",", englishPlaceholders)}}}.";
                return englishFallbackValue;
            }

            return candidateValue;
        }

        // ---------------------------------------------------------------------
        // BBCODE SANITIZER
        // ---------------------------------------------------------------------

        /// <summary>
        /// Strips dangerous or inactive BBCode tags that could cause external execution,
        /// remote loads, UI breakages, or layout confusion.
        /// Explicitly strips:
        ///   url, img, font, font_size, meta, code, table, cell, right, center, fill,
        ///   indent, bgcolor, fgcolor, outline_size, outline_color, shadow, wave, tornado,
        ///   shake, fade, rainbow, pulse, matrix, ghost, hint.
        /// WHITELISTS ONLY: [b], [i], [u], and safe color=#RRGGBB or [/color].
        /// All other opening brackets are escaped as plain text.
        /// </summary>
        public static string SanitizeBbCode(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;

            // 1. Collapse/strip all disallowed opening and closing tags
            string stripped = StrippedBbCodeTagRegex.Replace(input, string.Empty);

            // 2. Escape all '[' characters that do not start a whitelisted tag
            // This ensures no raw or leftover BBCode brackets remain that could be misinterpreted by RichTextLabel.
            var sb = new StringBuilder(stripped.Length + 16);
            int i = 0;
            while (i < stripped.Length)
            {
                if (stripped[i] == '[')
                {
                    int closeIdx = stripped.IndexOf(']', i + 1);
                    // The 24-character window bounds how far a tag candidate may extend. The
                    // longest allowed tag, [color=#RRGGBBAA], spans 17 characters (closeIdx - i =
                    // 16), so anything longer can never match the allowlist.
                    if (closeIdx > i && closeIdx - i <= 24)
                    {
                        // The candidate includes both brackets, because the allowlist regex is
                        // anchored at both ends with ^ and $.
                        string potentialTag = stripped.Substring(i, (closeIdx - i + 1));
                        if (AllowedBbCodeTagRegex.IsMatch(potentialTag))
                        {
                            sb.Append(potentialTag);
                            i = closeIdx + 1;
                            continue;
                        }
                    }

                    // Not a valid whitelisted pair; escape the literal opening bracket
                    sb.Append("[lb]");
                    i++;
                }
                else
                {
                    sb.Append(stripped[i]);
                    i++;
                }
            }

            return sb.ToString();
        }

        // ---------------------------------------------------------------------
        // IMAGE / AUDIO HEADER DIMENSIONS PEEKING
        // ---------------------------------------------------------------------

        /// <summary>
        /// Parses the header chunk of PNG, JPEG, or WEBP images to read width and height
        /// without full pixel decoding, verifying dimensions against capped limits:
        ///   - Desktop max: 4096 x 4096
        ///   - Mobile max: 2048 x 2048
        ///   - Max decoded RGBA buffer length: 32 MB
        /// </summary>
        public static SafeDecodeResult<ImageHeaderInfo> TryInspectImageHeader(
            ReadOnlySpan<byte> imageBytes,
            bool isMobilePlatform = false)
        {
            int maxCap = isMobilePlatform ? MaxImageDimensionMobile : MaxImageDimensionDesktop;

            // 12 bytes is the floor for the magic checks on any of the three formats.
            if (imageBytes.Length < 12)
            {
                return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    "Image buffer is too small to contain a valid header.");
            }

            string imageType;
            int width, height;

            // ---- 1. PNG ----
            if (ContentAllowList.IsPngMagic(imageBytes))
            {
                imageType = "png";
                // PNG: IHDR chunk must be the first chunk after the 8-byte signature.
                // Signature: 89 50 4E 47 0D 0A 1A 0A (offsets 0-7). ChunkLen (8-11). ChunkType (12-15). Width (16-19). Height (20-23).
                if (imageBytes.Length < 24 || imageBytes[12] != 0x49 || imageBytes[13] != 0x48 || imageBytes[14] != 0x44 || imageBytes[15] != 0x52) // "IHDR"
                {
                    return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.MAGIC_MISMATCH,
                        "PNG file is missing a valid first IHDR chunk.");
                }

                width = BinaryPrimitives.ReadInt32BigEndian(imageBytes.Slice(16, 4));
                height = BinaryPrimitives.ReadInt32BigEndian(imageBytes.Slice(20, 4));
            }
            // ---- 2. JPEG ----
            else if (ContentAllowList.IsJpegMagic(imageBytes))
            {
                imageType = "jpg";
                if (!TryReadJpegDimensions(imageBytes, out width, out height, out string jpgError))
                {
                    return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT, jpgError);
                }
            }
            // ---- 3. WEBP ----
            else if (ContentAllowList.IsWebpMagic(imageBytes))
            {
                imageType = "webp";
                if (!TryReadWebpDimensions(imageBytes, out width, out height, out string webpError))
                {
                    return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT, webpError);
                }
            }
            else
            {
                return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.MAGIC_MISMATCH,
                    "Image header does not match PNG, JPEG, or WEBP magic bytes.");
            }

            // PNG width and height are read as signed 32-bit values, so a header field of
            // 0x80000000 or above comes out negative and is rejected here together with zero.
            if (width <= 0 || height <= 0)
            {
                return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"Image header reports non-positive dimensions ({width}x{height}).");
            }

            if (width > maxCap || height > maxCap)
            {
                return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"Image dimensions ({width}x{height}) exceed platform cap ({maxCap}x{maxCap}).");
            }

            // The cast to long comes before the multiply so the product cannot overflow int. Even
            // within the dimension caps this cap still applies: 4096x4096x4 is 67,108,864 bytes,
            // which is over the 32 MB limit, while 2048x2048x4 is 16,777,216 bytes and passes.
            long decodedLen = (long)width * height * 4;
            if (decodedLen > MaxDecodedImageRgbaBytes)
            {
                return new SafeDecodeResult<ImageHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"Image decoded RGBA size ({decodedLen} bytes for {width}x{height}) exceeds 32 MB cap ({MaxDecodedImageRgbaBytes} bytes).");
            }

            return new SafeDecodeResult<ImageHeaderInfo>(true, new ImageHeaderInfo(imageType, width, height, decodedLen));
        }

        private static bool TryReadJpegDimensions(ReadOnlySpan<byte> data, out int width, out int height, out string error)
        {
            width = 0;
            height = 0;
            error = string.Empty;

            int offset = 2; // Skip SOI marker (FF D8)
            while (offset + 4 <= data.Length)
            {
                if (data[offset] != 0xFF)
                {
                    offset++;
                    continue;
                }

                while (offset < data.Length && data[offset] == 0xFF) offset++;
                if (offset >= data.Length) break;

                byte marker = data[offset++];
                // SOI, TEM and RST0-RST7 are standalone markers with no length field, so there is
                // nothing to skip.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    continue;
                }

                // Dimensions must appear before the start of scan. Entropy-coded data after SOS is
                // never walked.
                if (marker == 0xD9 || marker == 0xDA) // End of image or start of scan
                {
                    break;
                }

                if (offset + 2 > data.Length) break;
                int segmentLen = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
                // The segment length includes its own two bytes, so any value below 2 is
                // malformed.
                if (segmentLen < 2 || offset + segmentLen > data.Length)
                {
                    error = "Truncated or malformed JPEG marker segment.";
                    return false;
                }

                // Check for SOF markers (Start Of Frame)
                // SOF0 (C0), SOF1 (C1), SOF2 (C2) contain dimensions at specific offsets.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    if (segmentLen < 7 || offset + 7 > data.Length)
                    {
                        error = "Truncated JPEG SOF marker.";
                        return false;
                    }

                    // Skip Length (2) and Precision (1) -> Height then Width
                    height = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + 3, 2));
                    width = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + 5, 2));
                    return true;
                }

                offset += segmentLen;
            }

            error = "Could not locate JPEG SOF dimension header before scan data.";
            return false;
        }

        private static bool TryReadWebpDimensions(ReadOnlySpan<byte> data, out int width, out int height, out string error)
        {
            width = 0;
            height = 0;
            error = string.Empty;

            // 30 bytes covers the furthest fixed read used below, which is the VP8 height at bytes
            // 28-29.
            if (data.Length < 30) // Minimum WEBP header size (RIFF + WEBP + Chunk Header)
            {
                error = "WEBP buffer is shorter than minimum header size (30 bytes).";
                return false;
            }

            string chunkType = Encoding.ASCII.GetString(data.Slice(12, 4));
            if (chunkType == "VP8 ") // Lossy WEBP
            {
                // Frame tag starts at offset 20. Check frame sync (0x9D 0x01 0x2A)
                if (data[23] != 0x9D || data[24] != 0x01 || data[25] != 0x2A)
                {
                    error = "Invalid WEBP VP8 frame start code.";
                    return false;
                }
                // Only the low 14 bits hold the size. The top two bits are a scale code.
                width = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(26, 2)) & 0x3FFF;
                height = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(28, 2)) & 0x3FFF;
                return true;
            }
            else if (chunkType == "VP8L") // Lossless WEBP
            {
                // Frame tag starts at offset 20. Check signature (0x2F)
                if (data[20] != 0x2F)
                {
                    error = "Invalid WEBP VP8L signature byte.";
                    return false;
                }
                uint bits = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(21, 4));
                // VP8L stores width-1 and height-1 in consecutive 14-bit fields, so each value is
                // in the range 1-16384.
                width = (int)(bits & 0x3FFF) + 1;
                height = (int)((bits >> 14) & 0x3FFF) + 1;
                return true;
            }
            else if (chunkType == "VP8X") // Extended WEBP
            {
                // Flags at offset 20, Canvas Width at offset 24 (3 bytes), Canvas Height at 27 (3 bytes)
                int w_minus_1 = data[24] | (data[25] << 8) | (data[26] << 16);
                int h_minus_1 = data[27] | (data[28] << 8) | (data[29] << 16);
                width = w_minus_1 + 1;
                height = h_minus_1 + 1;
                return true;
            }

            error = $"Unsupported WEBP chunk header '{chunkType}'.";
            return false;
        }

        // ---------------------------------------------------------------------
        // BOUNDED AUDIO HEADER INSPECTION
        // ---------------------------------------------------------------------

        /// <summary>
        /// Strictly parses Ogg Vorbis headers to inspect parameters (version, channels, sample rate)
        /// and compute approximate duration. Caps total size at 16 MB and duration at 180 seconds.
        /// </summary>
        public static SafeDecodeResult<OggVorbisHeaderInfo> TryInspectOggVorbisHeader(ReadOnlySpan<byte> oggBytes)
        {
            // 58 bytes is the floor that makes the fixed-offset identification header reads below
            // possible at all.
            if (oggBytes.Length < 58) // Smallest valid Ogg page + capture pattern + Vorbis header fields
            {
                return new SafeDecodeResult<OggVorbisHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    "Ogg Vorbis buffer is too small.");
            }

            if (oggBytes.Length > MaxAudioRawBytes)
            {
                return new SafeDecodeResult<OggVorbisHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"Ogg Vorbis size ({oggBytes.Length} bytes) exceeds cap ({MaxAudioRawBytes} bytes).");
            }

            // 1. OggS capture pattern is a MUST at offset 0
            if (!ContentAllowList.IsOggS(oggBytes))
            {
                return new SafeDecodeResult<OggVorbisHeaderInfo>(false, null, ContentSecurityCode.MAGIC_MISMATCH,
                    "File does not begin with 'OggS' capture pattern.");
            }

            // 2. Locate Vorbis Identification Header (0x01 "vorbis") immediately following Ogg page header.
            int headerSearchLimit = Math.Min(oggBytes.Length - 23, 256);
            int vorbisIdOffset = -1;
            for (int i = 26; i <= headerSearchLimit; i++)
            {
                if (oggBytes[i] == 0x01 && oggBytes[i + 1] == 0x76 && oggBytes[i + 2] == 0x6F && 
                    oggBytes[i + 3] == 0x72 && oggBytes[i + 4] == 0x62 && oggBytes[i + 5] == 0x69 && 
                    oggBytes[i + 6] == 0x73)
                {
                    vorbisIdOffset = i;
                    break;
                }
            }

            if (vorbisIdOffset < 0)
            {
                return new SafeDecodeResult<OggVorbisHeaderInfo>(false, null, ContentSecurityCode.MAGIC_MISMATCH,
                    "Ogg container is missing a valid Vorbis identification header.");
            }

            // Vorbis header: Type(1) "vorbis"(6) Version(4) Channels(1) SampleRate(4) BitrateMax(4) BitrateNom(4) BitrateMin(4) Blocksizes(1) Framing(1)
            // Type(1) + "vorbis"(6) = 7 bytes. Version(offset 7), Channels(offset 11), SampleRate(offset 12).
            uint version = BinaryPrimitives.ReadUInt32LittleEndian(oggBytes.Slice(vorbisIdOffset + 7, 4));
            int channels = oggBytes[vorbisIdOffset + 11];
            int sampleRate = BinaryPrimitives.ReadInt32LittleEndian(oggBytes.Slice(vorbisIdOffset + 12, 4));

            // Only version 0, mono or stereo, and 8-48 kHz are accepted. These bounds also keep
            // the duration division by sampleRate away from zero or negative divisors.
            if (version != 0 || channels < 1 || channels > 2 || sampleRate < 8000 || sampleRate > 48000)
            {
                return new SafeDecodeResult<OggVorbisHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"Ogg Vorbis header parameters out of bounds (v={version}, ch={channels}, rate={sampleRate}).");
            }

            // 3. Compute approximate duration from last Ogg page's Granule Position
            // Scanning backwards within the last 64 KB for "OggS" capture page:
            long totalGranulePosition = 0;
            // Only the final 64 KiB is scanned, so the cost stays bounded however large the file
            // is.
            int scanRangeStart = Math.Max(0, oggBytes.Length - 65536);
            // The scan starts at Length - 14 so the 8-byte granule read at i + 6 ends no later
            // than the last byte. It walks backwards and stops at the first match, which is the
            // last page in the buffer.
            for (int i = oggBytes.Length - 14; i >= scanRangeStart; i--)
            {
                if (oggBytes[i] == 0x4F && oggBytes[i + 1] == 0x67 && oggBytes[i + 2] == 0x67 &&
                    oggBytes[i + 3] == 0x53 && oggBytes[i + 4] == 0x00)
                {
                    long gp = BinaryPrimitives.ReadInt64LittleEndian(oggBytes.Slice(i + 6, 8));
                    if (gp > totalGranulePosition)
                    {
                        totalGranulePosition = gp;
                    }
                    break; // Found the last page
                }
            }

            // The granule position counts samples per channel, so dividing by the sample rate
            // gives seconds. For example, 8,640,000 at 48,000 Hz is exactly the 180 s cap. When no
            // page with a positive granule is found, the size is divided by 16,000 bytes per
            // second instead.
            double durationSec = totalGranulePosition > 0
                ? (double)totalGranulePosition / sampleRate
                : (double)oggBytes.Length / 16000.0; // fallback estimate

            if (durationSec > MaxOggDurationSeconds)
            {
                return new SafeDecodeResult<OggVorbisHeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"Ogg Vorbis duration ({durationSec:F1}s) exceeds max allowed ({MaxOggDurationSeconds:F1}s).");
            }

            return new SafeDecodeResult<OggVorbisHeaderInfo>(true, new OggVorbisHeaderInfo(channels, sampleRate, oggBytes.Length, durationSec));
        }

        /// <summary>
        /// Strictly parses WAV RIFF/WAVE headers to inspect fmt and data chunks.
        /// Validates strictly allowed uncompressed PCM WAV (audioFormat=1, bitsPerSample=16).
        /// Caps total file size at 16 MB and duration at 60 seconds for SFX.
        /// </summary>
        public static SafeDecodeResult<WavPcm16HeaderInfo> TryInspectWavPcm16Header(ReadOnlySpan<byte> wavBytes)
        {
            if (wavBytes.Length < 44) // Minimum WAV header size (44 bytes)
            {
                return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    "WAV buffer is smaller than minimum 44-byte RIFF/WAVE header.");
            }

            if (wavBytes.Length > MaxAudioRawBytes)
            {
                return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"WAV size ({wavBytes.Length} bytes) exceeds cap ({MaxAudioRawBytes} bytes).");
            }

            // 1. RIFF/WAVE magic check
            if (!ContentAllowList.IsRiffWave(wavBytes))
            {
                return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.MAGIC_MISMATCH,
                    "File does not have a valid RIFF/WAVE signature.");
            }

            // 2. Parse WAV chunks
            int currentOffset = 12;
            bool fmtFound = false;
            int numChannels = 0;
            int sampleRate = 0;
            int bitsPerSample = 0;
            int dataOffset = -1;
            int dataSize = 0;

            while (currentOffset + 8 <= wavBytes.Length)
            {
                string chunkId = Encoding.ASCII.GetString(wavBytes.Slice(currentOffset, 4));
                int chunkSize = BinaryPrimitives.ReadInt32LittleEndian(wavBytes.Slice(currentOffset + 4, 4));

                // A size with the high bit set reads as negative and is rejected, as is any chunk
                // that runs past the buffer.
                if (chunkSize < 0 || (long)currentOffset + 8 + chunkSize > wavBytes.Length)
                {
                    return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                        $"WAV chunk '{chunkId}' has invalid or truncated length ({chunkSize}).");
                }

                if (chunkId == "fmt ")
                {
                    // 16 bytes is the smallest fmt body that contains every field read here.
                    if (chunkSize < 16)
                    {
                        return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                            "WAV 'fmt ' chunk is smaller than 16 bytes.");
                    }

                    ushort audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(wavBytes.Slice(currentOffset + 8, 2));
                    numChannels = BinaryPrimitives.ReadUInt16LittleEndian(wavBytes.Slice(currentOffset + 10, 2));
                    sampleRate = BinaryPrimitives.ReadInt32LittleEndian(wavBytes.Slice(currentOffset + 12, 4));
                    // Bits per sample sits at offset 14 within the fmt body, which is 22 from the
                    // chunk start.
                    bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(wavBytes.Slice(currentOffset + 22, 2));

                    if (audioFormat != 1)
                    {
                        return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                            $"WAV audioFormat ({audioFormat}) is not uncompressed PCM (1).");
                    }

                    if (bitsPerSample != 16 || numChannels < 1 || numChannels > 2 || sampleRate < 8000 || sampleRate > 48000)
                    {
                        return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                            $"WAV PCM parameters out of bounds (bits={bitsPerSample}, ch={numChannels}, rate={sampleRate}); only 16-bit PCM 1-2ch 8-48kHz is allowed.");
                    }
                    fmtFound = true;
                }
                else if (chunkId == "data")
                {
                    dataOffset = currentOffset + 8;
                    dataSize = chunkSize;
                    // Parsing stops at the data chunk, so any chunk after it is never examined. A
                    // fmt chunk that appears after data is therefore never seen.
                    break; // Found data chunk start
                }

                // RIFF pads odd-sized chunks with one byte that the size field does not count. For
                // example, a chunk size of 5 advances the offset by 8 + 5 + 1 = 14.
                currentOffset += 8 + chunkSize + (chunkSize & 1); // Align chunks to even byte boundaries
            }

            // A fmt chunk must appear before data, and the data chunk must be non-empty.
            if (!fmtFound || dataOffset < 0 || dataSize <= 0)
            {
                return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    "WAV file is missing required 'fmt ' or 'data' chunk.");
            }

            // 3. Duration cap check
            double bytesPerSec = (double)sampleRate * numChannels * (bitsPerSample / 8);
            double durationSec = bytesPerSec > 0 ? (double)dataSize / bytesPerSec : 0;

            if (durationSec > MaxWavDurationSeconds)
            {
                return new SafeDecodeResult<WavPcm16HeaderInfo>(false, null, ContentSecurityCode.DECODE_LIMIT,
                    $"WAV duration ({durationSec:F1}s) exceeds max allowed ({MaxWavDurationSeconds:F1}s).");
            }

            return new SafeDecodeResult<WavPcm16HeaderInfo>(true, new WavPcm16HeaderInfo(
                numChannels, sampleRate, bitsPerSample, dataOffset, dataSize, durationSec));
        }
    }
}
