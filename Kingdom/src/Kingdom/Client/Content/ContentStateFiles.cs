using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Kingdom.Client.Content
{
    /// <summary>Persisted active (swapped) content state. This is the single switch used at game
    /// launch: pointers rewritten only by the startup atomic swap.</summary>
    public sealed class ActiveContentStateFile
    {
        /// <summary>
        /// Stored under "_note" only as a readable label in the saved file.
        /// </summary>
        [JsonPropertyName("_note")]
        public string Note { get; set; } = "Active verified content pack pointers for RichKingdoms (launch-only atomic swap).";

        /// <summary>
        /// Manifest version the active pack set was resolved from.
        /// </summary>
        [JsonPropertyName("manifestVersion")]
        public int ManifestVersion { get; set; }

        [JsonPropertyName("updatedUtc")]
        public DateTime UpdatedUtc { get; set; }

        /// <summary>
        /// Pack ids compare case-insensitively, so ids differing only by case share one entry. A
        /// deserialized file may not keep this comparer, since the serializer can replace the
        /// dictionary.
        /// </summary>
        [JsonPropertyName("activePacks")]
        public Dictionary<string, ActivePackPointerEntry> ActivePacks { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Combined sha256 of the active pack set. Cheap detection input for the
        /// startup atomic swap.</summary>
        [JsonPropertyName("activeJsonContentSha256")]
        public string ActiveJsonContentSha256 { get; set; } = string.Empty;
    }

    /// <summary>Pending next-launch staged pointers. Rewritten when new packs are verified in the
    /// background. Never activated in-session.</summary>
    public sealed class PendingNextLaunchActivationFile
    {
        [JsonPropertyName("_note")]
        public string Note { get; set; } =
            "Staged optional content packs verified in background; activated only on next game launch.";

        /// <summary>
        /// Keyed like ActivePacks, case-insensitive, with the same entry type, so a staged entry
        /// can be copied into ActivePacks as it stands.
        /// </summary>
        [JsonPropertyName("stagedPacks")]
        public Dictionary<string, ActivePackPointerEntry> StagedPacks { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
