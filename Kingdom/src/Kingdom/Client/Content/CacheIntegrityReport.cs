/*
 * Carries the result of a cache integrity check: clean flag, launch number, full-rehash flag,
 * dirty packs and tamper reasons.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Kingdom.Client.Content;

public record CacheIntegrityReport(
    bool IsClean,
    int LaunchNumber,
    bool FullRehashExecuted,
    IReadOnlyCollection<string> DirtyPackIds,
    IReadOnlyList<string> TamperReasons);
