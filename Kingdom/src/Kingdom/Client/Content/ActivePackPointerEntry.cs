using System;
using System.Text.Json.Serialization;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content
{
    /// <summary>
    /// One verified pack in active.json / pending_next_launch.json: which version is installed,
    /// the hashes it was verified against, and when it was activated.
    /// </summary>
    public sealed class ActivePackPointerEntry
    {
        [JsonPropertyName("packId")]
        public string PackId { get; set; } = string.Empty;

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("priority")]
        public ContentPackPriority Priority { get; set; }

        /// <summary>SHA-256 of the downloaded pack archive.</summary>
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        /// <summary>SHA-256 over the extracted files' manifest, checked again by the cache scan.</summary>
        [JsonPropertyName("filesManifestSha256")]
        public string FilesManifestSha256 { get; set; } = string.Empty;

        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonPropertyName("uncompressedBytes")]
        public long UncompressedBytes { get; set; }

        [JsonPropertyName("fileCount")]
        public int FileCount { get; set; }

        [JsonPropertyName("activatedUtc")]
        public DateTime ActivatedUtc { get; set; }
    }
}
