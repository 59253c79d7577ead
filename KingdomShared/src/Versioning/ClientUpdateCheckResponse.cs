namespace Kingdom.Shared.Versioning;

/// <summary>
/// What the client gets when asking: “Any update for me?”
/// If there is an update, EnvelopeJson contains the signed manifest (.sig.json format).
/// </summary>
public record ClientUpdateCheckResponse(
    bool HasRelease,
    int LatestBuild,
    int MinBuild,
    bool UpdateAvailable,
    bool UpdateRequired,
    string EnvelopeJson // JSON of ReleaseManifestEnvelope
);
