namespace Kingdom.Shared.Content;

/// <summary>
/// A signed content envelope: the payload JSON text, its optional SHA-256 and the detached
/// Ed25519 signature made by the key named in KeyId.
/// </summary>
public record ContentEnvelopeDto(
    string KeyId,
    string Algorithm,
    string PayloadJson,
    string? PayloadSha256,
    string SignatureBase64);
