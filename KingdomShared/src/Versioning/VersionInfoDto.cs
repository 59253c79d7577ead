namespace Kingdom.Shared.Versioning;

/// <summary>Backwards-compatible public version payload. Existing callers
/// that constructed the 8-arg form keep working — the
/// <see cref="LatestClientBuild"/> parameter defaults to zero when the
/// endpoint does not advertise this field.</summary>
public record VersionInfoDto(
    string ServerVersion,
    string ClientVersion,
    string AdminPortalVersion,
    string UserPortalVersion,
    int ClientBuild,
    int ContentManifestVersion,
    int MinClientBuild,
    string Environment,
    int LatestClientBuild = 0);
