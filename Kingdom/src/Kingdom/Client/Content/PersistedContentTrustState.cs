/*
 * Holds the client's persisted content trust data as one object that System.Text.Json reads and
 * writes under fixed JSON names: the highest manifest and keyring versions, a payload hash, a
 * launch count, a rehash flag, trusted and revoked keys, and extra SPKI pins.
 */
using Godot;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kingdom.Shared;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content{
    /// <summary>
    /// Serialized with System.Text.Json under the camelCase names below, so renaming a JSON
    /// property orphans values already saved on disk.
    /// </summary>
    public sealed class PersistedContentTrustState{
        /// <summary>
        /// A file written from a new instance carries this description text.
        /// </summary>
        [JsonPropertyName("_note")]
        public string Note{ get; set; } = "Persisted RichKingdoms content streaming anti-rollback and keyring state.";

        [JsonPropertyName("highestManifestVersion")]
        public int HighestManifestVersion{ get; set; }

        [JsonPropertyName("highestKeyringVersion")]
        public int HighestKeyringVersion{ get; set; }

        /// <summary>
        /// Starts as an empty string rather than null, so a fresh state serializes this property as
        /// "".
        /// </summary>
        [JsonPropertyName("highestPayloadSha256")]
        public string HighestPayloadSha256{ get; set; } = string.Empty;

        [JsonPropertyName("launchCounter")]
        public int LaunchCounter{ get; set; }

        [JsonPropertyName("forceFullRehashNextRun")]
        public bool ForceFullRehashNextRun{ get; set; }

        /// <summary>
        /// On a newly constructed instance, this dictionary matches key ids without regard to case.
        /// </summary>
        [JsonPropertyName("trustedKeys")]
        public Dictionary<string, string> TrustedKeys{ get; set; } = new(StringComparer.OrdinalIgnoreCase);

        [JsonPropertyName("revokedKeyIds")]
        public List<string> RevokedKeyIds{ get; set; } = new();

        [JsonPropertyName("additionalSpkiPins")]
        public List<string> AdditionalSpkiPins{ get; set; } = new();
    }
}
