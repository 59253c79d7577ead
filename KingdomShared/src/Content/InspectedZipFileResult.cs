namespace Kingdom.Shared.Content;

/// <summary>
/// Metadati di un singolo file all'interno di uno ZIP ispezionato.
/// </summary>
public record InspectedZipFileResult(
    string Path,
    long UncompressedBytes,
    long CompressedBytes,
    string Sha256,
    ContentAssetCategory Category,
    string ContentType,
    bool Allowed,
    ContentSecurityCode? SecurityCode = null,
    string? Reason = null);
