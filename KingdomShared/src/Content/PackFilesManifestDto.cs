namespace Kingdom.Shared.Content;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>One file listed in a pack manifest.</summary>
public record PackFileEntryDto(
    string Path,
    long SizeBytes,
    string Sha256,
    string ContentType);

/// <summary>The pack.files.json shape.</summary>
public record PackFilesManifestDto(
    string PackId,
    int Version,
    List<PackFileEntryDto> Files)
{
    /// <summary>
    /// Serialized under the JSON name "_note" rather than "Note"; it is an init-only property
    /// outside the positional parameters.
    /// </summary>
    [JsonPropertyName("_note")]
    public string? Note { get; init; }
}
