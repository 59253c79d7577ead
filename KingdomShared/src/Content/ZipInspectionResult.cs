using System.Collections.Generic;

namespace Kingdom.Shared.Content;

/// <summary>
/// Risultato complessivo dell'ispezione dello ZIP di un pacchetto.
/// </summary>
public record ZipInspectionResult(
    bool IsValid,
    ContentSecurityCode? SecurityCode,
    string? Reason,
    string? PackJsonSha256 = null,
    PackFilesManifestDto? PackManifest = null,
    long TotalUncompressedBytes = 0,
    int FileCount = 0,
    IReadOnlyList<InspectedZipFileResult>? Files = null);
