namespace Kingdom.Shared.Versioning;

/// <summary>
/// One file in the release (archive or patch).
/// </summary>
public record ClientReleaseFileDto(
    string Path,        // e.g. "windows/Kingdom-Windows-From-Build-20260105.zip"
    string Sha256,      // lowercase hex
    long SizeBytes,     // file size in bytes
    string Url,         // direct URL (may include querystring)
    string Kind         // "full" or "patch"
);
