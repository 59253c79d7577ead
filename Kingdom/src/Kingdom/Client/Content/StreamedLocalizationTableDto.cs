using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Client.Content;

/// <summary>
/// On-disk shape of a per-locale string table inside a downloaded pack. Keys are string keys
/// (e.g. "ui.main_menu.continue"); values are the localized strings in the table's
/// <see cref="Locale"/>. The file has shape
/// <c>{ "locale": "&lt;locale&gt;", "strings": { ... } }</c>.
/// </summary>
public sealed class StreamedLocalizationTableDto
{
    /// <summary>
    /// Locale code this table localizes.
    /// </summary>
    [JsonPropertyName("locale")]
    public string Locale { get; set; } = "en";

    /// <summary>
    /// Map of string key to localized value; keys are compared case-insensitively.
    /// </summary>
    [JsonPropertyName("strings")]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> Strings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Optional free-form note.
    /// </summary>
    [JsonPropertyName("_note")]
    public string? Note { get; set; }
}
