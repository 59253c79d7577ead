using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Versioning;

/// <summary>
/// Server-side release index manifest.
/// </summary>
public record ClientReleaseManifestDto(
    string Platform,          // "windows", "linux", "android"
    int Build,                // numeric build number
    string Version,           // semver string
    int MinBuild,             // minimum build allowed to run
    DateTime IssuedUtc,       // when the manifest was issued
    string BaseUrl,           // base URL for downloading files
    List<ClientReleaseFileDto> Files,
    List<ClientReleaseFileDto>? PatchPacks = null,
    string? Notes = null
);
