namespace Kingdom.Shared.Content;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One entry in the keyring's trusted-keys list.</summary>
public record PublicKeyEntryDto(
    string KeyId,
    string PublicKeyBase64,
    DateTime AddedUtc);

/// <summary>The keyring payload that is covered by the detached
/// signature.</summary>
public record KeyringPayloadDto(
    int KeyringVersion,
    DateTime IssuedUtc,
    List<PublicKeyEntryDto> TrustedKeys,
    List<string> RevokedKeyIds,
    List<string> AdditionalSpkiPins)
{
    /// <summary>
    /// Serialized as "_note". Because this payload is covered by the detached signature, the note
    /// is part of what gets signed.
    /// </summary>
    [JsonPropertyName("_note")]
    public string? Note { get; init; }
}

/// <summary>The full keyring.json shape: envelope + payload + detached
/// signature.</summary>
public record KeyringRecordDto(
    int KeyringVersion,
    string SignerKeyId,
    string PayloadJson,
    string SignatureBase64,
    KeyringPayloadDto? ParsedPayload = null)
{
    /// <summary>
    /// Serialized as "_note". It sits on the envelope beside PayloadJson, which holds the payload
    /// text that the signature covers.
    /// </summary>
    [JsonPropertyName("_note")]
    public string? Note { get; init; }
}
