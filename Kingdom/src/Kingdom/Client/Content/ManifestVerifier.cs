/*
 * Keeps a small trust state on disk (trusted signing keys, revoked key ids, extra SPKI pins,
 * highest accepted keyring and manifest versions, payload hash and a launch counter) and uses it
 * to check signed keyring records and signed content envelopes. LoadTrustState reads the file,
 * merges in the compiled-in keys and caches the result. The verify methods load that state under
 * StateLock, build the effective key map and call the shared signature and rule checks. Only after
 * every check passes do they write the raised high-water marks back through SaveTrustState. Files
 * are replaced through WriteFileAtomically, and the content root comes from
 * ResolveContentRootPhysicalDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Godot;
using Kingdom.Shared.Content;
using Environment = System.Environment;
using FileAccess = System.IO.FileAccess;

namespace Kingdom.Client.Content;

/// <summary>
/// Verifies the Ed25519 signature of a <see cref="ContentEnvelopeDto"/> the client fetched from the
/// server, enforces monotonic sequence / expiry / revocation rules, pins the new high-water mark
/// to disk, and decides whether the envelope should be applied at all.
///
/// The verifier is a thin shared-rule wrapper around <see cref="ContentSignature"/> and
/// <see cref="ManifestRules"/>; all of the actual cryptographic and sequencing decisions live in
/// <c>Kingdom.Shared.Content</c> so the server and the client can never disagree about what
/// "valid" means.
/// </summary>
public static class ManifestVerifier
{
    /// <summary>
    /// Guards _cachedState and every read-modify-write of the trust file. C# lock is re-entrant on
    /// the same thread, so public methods that already hold it can call LoadTrustState and
    /// SaveTrustState without deadlocking.
    /// </summary>
    private static readonly object StateLock = new();
    /// <summary>
    /// Shared by every read and write here. Case-insensitive property names accept any casing,
    /// input nested deeper than 32 levels throws and is caught by the callers, and indenting only
    /// affects the files written.
    /// </summary>
    private static readonly JsonSerializerOptions StrictJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 32,
        WriteIndented = true,
    };

    private const string TrustStateVirtualPath = "user://content/trust_state.json";
    /// <summary>
    /// Holds the state for the default root only; calls with an override root always reload from
    /// disk. Callers get this same instance back, so the verify methods mutate it in place before
    /// saving.
    /// </summary>
    private static PersistedContentTrustState? _cachedState;

    /// <summary>
    /// Loads <c>user://content/trust_state.json</c>. Returns an empty-but-valid state (with
    /// <see cref="ContentSecurityConfig.GetInitialTrustedPublicKeys"/> merged in) when the file is
    /// missing or unreadable.
    /// </summary>
    public static PersistedContentTrustState LoadTrustState(string? overrideRootDir = null)
    {
        lock (StateLock)
        {
            // A cached state is returned as is, without re-reading the file or re-merging
            // compiled-in keys.
            if (_cachedState != null && string.IsNullOrEmpty(overrideRootDir))
            {
                return _cachedState;
            }

            var path = ResolveTrustStateFilePath(overrideRootDir);
            PersistedContentTrustState? loaded = null;
            if (File.Exists(path))
            {
                try
                {
                    var text = File.ReadAllText(path, Encoding.UTF8);
                    // Deserialization may yield null (for a literal null), which falls into the
                    // defaulting below just like a missing or unreadable file.
                    loaded = JsonSerializer.Deserialize<PersistedContentTrustState>(text, StrictJsonOptions);
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"[ManifestVerifier] Failed to read trust_state.json ({ex.Message}); re-initializing with compiled-in defaults.");
                }
            }

            // Fills in every collection that could be absent from older or partial JSON, so later
            // code can use them without null checks.
            loaded ??= new PersistedContentTrustState();
            loaded.TrustedKeys ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            loaded.RevokedKeyIds ??= new List<string>();
            loaded.AdditionalSpkiPins ??= new List<string>();

            // Always union the compiled-in initial keys on top of whatever was loaded, but never
            // let a persisted entry replace a compiled-in key id (would let an attacker who can
            // write user data weaken the baseline). Revoked keys stay revoked.
            var changed = false;
            // A compiled-in key whose id appears here is skipped, so revoking it through a keyring
            // record outlasts restarts.
            var revokedLookup = new HashSet<string>(loaded.RevokedKeyIds, StringComparer.OrdinalIgnoreCase);
            foreach (var initialKey in ContentSecurityConfig.GetInitialTrustedPublicKeys())
            {
                if (revokedLookup.Contains(initialKey.Key))
                {
                    continue;
                }

                if (loaded.TrustedKeys.TryGetValue(initialKey.Key, out var persisted))
                {
                    // Persisted value must match; if it drifts (e.g. developer rotated the
                    // baked key), refresh from compiled-in so the client stays pinned to the real key.
                    if (!string.Equals(persisted, initialKey.Value, StringComparison.Ordinal))
                    {
                        loaded.TrustedKeys[initialKey.Key] = initialKey.Value;
                        changed = true;
                        // Logs through Godot only for the default root and to the console for
                        // override roots.
                        SafeLog($"[ManifestVerifier] Replaced stale persisted public key for '{initialKey.Key}'.", string.IsNullOrEmpty(overrideRootDir));
                    }
                }
                else
                {
                    // A compiled-in key missing from the file is only added in memory here; it
                    // does not set changed, so by itself it triggers no save.
                    loaded.TrustedKeys[initialKey.Key] = initialKey.Value;
                }
            }

            // Load extra SPKI pins (e.g. staging) from persisted state on top of compiled-in pins.
            if (loaded.AdditionalSpkiPins.Count > 0)
            {
                // Re-registers persisted pins on every real load, since the pins added to
                // ContentSecurityConfig live only in memory.
                ContentSecurityConfig.AddVerifiedKeyringPins(loaded.AdditionalSpkiPins);
            }

            if (string.IsNullOrEmpty(overrideRootDir))
            {
                _cachedState = loaded;
            }

            if (changed)
            {
                // Writes back only when a stored compiled-in key value was replaced, and runs
                // after the cache assignment, so SaveTrustState caches the same object again.
                SaveTrustState(loaded, overrideRootDir);
            }

            return loaded;
        }
    }

    /// <summary>
    /// Atomically writes <paramref name="state"/> to <c>user://content/trust_state.json</c> using a
    /// temp-file + rename sequence so a crash can't leave a half-written file on disk.
    /// </summary>
    public static void SaveTrustState(PersistedContentTrustState state, string? overrideRootDir = null)
    {
        // A null state is ignored quietly rather than writing an empty file.
        if (state == null) return;
        lock (StateLock)
        {
            var finalPath = ResolveTrustStateFilePath(overrideRootDir);
            var dir = Path.GetDirectoryName(finalPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(state, StrictJsonOptions);
            // The JSON is written as UTF-8 without a byte-order mark, matching how LoadTrustState
            // reads it.
            WriteFileAtomically(finalPath, Encoding.UTF8.GetBytes(json));

            if (string.IsNullOrEmpty(overrideRootDir))
            {
                // Refreshes the cache so the next LoadTrustState for the default root returns what
                // was just written.
                _cachedState = state;
            }
        }
    }

    /// <summary>
    /// Increments the LaunchCounter and saves it to disk.
    /// </summary>
    public static int IncrementAndGetLaunchCounter(string? overrideRootDir = null)
    {
        lock (StateLock)
        {
            var state = LoadTrustState(overrideRootDir);
            // A negative stored counter is clamped to zero before adding one: -5 becomes 1, 3
            // becomes 4.
            state.LaunchCounter = Math.Max(0, state.LaunchCounter) + 1;
            SaveTrustState(state, overrideRootDir);
            return state.LaunchCounter;
        }
    }

    /// <summary>
    /// Verifies a signed keyring JSON record and merges it into the trust state.
    /// </summary>
    public static ManifestValidationResult VerifyAndApplyKeyringRecord(string rawKeyringJson, string? overrideRootDir = null)
    {
        // Every early refusal in this method returns a result with a security code; from the parse
        // step on, the same code is also queued through ContentTransport.
        if (string.IsNullOrWhiteSpace(rawKeyringJson))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Keyring JSON is empty.");
        }

        KeyringRecordDto? record;
        try
        {
            record = JsonSerializer.Deserialize<KeyringRecordDto>(rawKeyringJson, StrictJsonOptions);
        }
        catch (Exception ex)
        {
            ContentTransport.QueueSecurityEvent(ContentSecurityCode.SIG_INVALID, $"Malformed keyring envelope: {ex.Message}");
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, $"Malformed keyring envelope: {ex.Message}");
        }

        // PayloadJson is only checked for emptiness, while the key id and signature must also
        // contain non-whitespace.
        if (record == null || string.IsNullOrWhiteSpace(record.SignerKeyId) || string.IsNullOrEmpty(record.PayloadJson) || string.IsNullOrWhiteSpace(record.SignatureBase64))
        {
            ContentTransport.QueueSecurityEvent(ContentSecurityCode.SIG_INVALID, "Keyring envelope missing required fields.");
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Keyring envelope missing required fields.");
        }

        // Everything from loading the state to saving the merged state runs under one lock, so two
        // records can't both pass the version check against the same stored value.
        lock (StateLock)
        {
            var trustState = LoadTrustState(overrideRootDir);

            // Sequence check: keyring must not be older than what we have stored.
            if (record.KeyringVersion < trustState.HighestKeyringVersion)
            {
                ContentTransport.QueueSecurityEvent(ContentSecurityCode.SEQ_ROLLBACK, $"Keyring rollback {record.KeyringVersion} < {trustState.HighestKeyringVersion}");
                return new ManifestValidationResult(false, ContentSecurityCode.SEQ_ROLLBACK, $"Keyring version {record.KeyringVersion} is older than stored version {trustState.HighestKeyringVersion}.");
            }

            // With nothing stored yet (version 0), a record of 0 is not short-circuited; it goes
            // on, and the payload check below refuses it because payload versions must be above 0.
            if (record.KeyringVersion == trustState.HighestKeyringVersion && trustState.HighestKeyringVersion > 0)
            {
                return new ManifestValidationResult(true); // Already have this keyring.
            }

            // Verify signer against currently trusted local key (bootstrap-signed environment).
            var signerKeyId = record.SignerKeyId.Trim();
            var revoked = new HashSet<string>(trustState.RevokedKeyIds, StringComparer.OrdinalIgnoreCase);
            // Checked before the key lookup so a revoked signer reports KEY_REVOKED instead of
            // KEY_UNKNOWN.
            if (revoked.Contains(signerKeyId))
            {
                ContentTransport.QueueSecurityEvent(ContentSecurityCode.KEY_REVOKED, $"Keyring signed by revoked key '{signerKeyId}'.");
                return new ManifestValidationResult(false, ContentSecurityCode.KEY_REVOKED, $"Signer key '{signerKeyId}' is revoked.");
            }

            // The signer must already be trusted before this record is applied, so a record can
            // only be signed by a key trusted at that moment.
            var effectiveKeys = BuildEffectiveTrustedKeyMap(trustState);
            if (!effectiveKeys.TryGetValue(signerKeyId, out var signerPub) || string.IsNullOrWhiteSpace(signerPub))
            {
                ContentTransport.QueueSecurityEvent(ContentSecurityCode.KEY_UNKNOWN, $"Keyring signed by unknown key '{signerKeyId}'.");
                return new ManifestValidationResult(false, ContentSecurityCode.KEY_UNKNOWN, $"Signer key '{signerKeyId}' is not trusted.");
            }

            // The signature covers PayloadJson, and the payload is parsed only after the signature
            // is confirmed.
            var sigResult = ContentSignature.VerifyKeyringRecord(record, signerPub);
            if (!sigResult.IsValid)
            {
                var secureCode = sigResult.SecurityCode ?? ContentSecurityCode.SIG_INVALID;
                ContentTransport.QueueSecurityEvent(secureCode, sigResult.Reason!);
                return sigResult;
            }

            KeyringPayloadDto? payload;
            try
            {
                payload = JsonSerializer.Deserialize<KeyringPayloadDto>(record.PayloadJson, StrictJsonOptions);
            }
            catch (Exception ex)
            {
                ContentTransport.QueueSecurityEvent(ContentSecurityCode.SIG_INVALID, $"Invalid keyring payload JSON: {ex.Message}");
                return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, $"Invalid keyring payload JSON: {ex.Message}");
            }

            // The version inside the signed payload must equal the record's outer version and be
            // positive; otherwise the outer field, which is used for the rollback check, could
            // disagree with what was signed.
            if (payload == null || payload.KeyringVersion != record.KeyringVersion || payload.KeyringVersion <= 0)
            {
                ContentTransport.QueueSecurityEvent(ContentSecurityCode.SEQ_ROLLBACK, "Keyring payload version mismatch.");
                return new ManifestValidationResult(false, ContentSecurityCode.SEQ_ROLLBACK, "Keyring payload version mismatch.");
            }

            // Merge payload into trust state
            if (payload.TrustedKeys != null)
            {
                // Built case-insensitively to match how key ids are compared everywhere else here.
                var initialMap = new Dictionary<string, string>(ContentSecurityConfig.GetInitialTrustedPublicKeys(), StringComparer.OrdinalIgnoreCase);
                foreach (var entry in payload.TrustedKeys)
                {
                    if (!string.IsNullOrWhiteSpace(entry.KeyId) && !string.IsNullOrWhiteSpace(entry.PublicKeyBase64))
                    {
                        var kid = entry.KeyId.Trim();
                        var pk = entry.PublicKeyBase64.Trim();
                        // Never replace compiled-in keys
                        if (initialMap.TryGetValue(kid, out var compiledPk) && !string.Equals(compiledPk, pk, StringComparison.Ordinal))
                        {
                            SafeLog($"[ManifestVerifier] Ignoring keyring entry that would replace compiled-in key '{kid}'.", string.IsNullOrEmpty(overrideRootDir));
                            continue;
                        }
                        // Ids and keys are stored trimmed, matching the trimming done when the
                        // effective map is built.
                        trustState.TrustedKeys[kid] = pk;
                    }
                }
            }

            if (payload.RevokedKeyIds != null)
            {
                foreach (var rKid in payload.RevokedKeyIds)
                {
                    if (!string.IsNullOrWhiteSpace(rKid))
                    {
                        var kid = rKid.Trim();
                        // The local set keeps duplicates, within this payload or already stored,
                        // from being added to the persisted list twice.
                        if (!revoked.Contains(kid))
                        {
                            revoked.Add(kid);
                            trustState.RevokedKeyIds.Add(kid);
                        }
                        // revoked keys are always dropped from the trusted set
                        trustState.TrustedKeys.Remove(kid);
                    }
                }
            }

            if (payload.AdditionalSpkiPins != null && payload.AdditionalSpkiPins.Count > 0)
            {
                foreach (var pin in payload.AdditionalSpkiPins)
                {
                    if (!string.IsNullOrWhiteSpace(pin))
                    {
                        var pinStr = pin.Trim();
                        // Pins are kept only if they pass the shared format check, and exact
                        // duplicates are skipped with an ordinal comparison.
                        if (ContentTransportPolicy.IsValidSpkiPinFormat(pinStr) && !trustState.AdditionalSpkiPins.Contains(pinStr, StringComparer.Ordinal))
                        {
                            trustState.AdditionalSpkiPins.Add(pinStr);
                        }
                    }
                }
                // Passes the whole persisted list, not just the new pins, so the in-memory pin set
                // gets everything stored so far.
                ContentSecurityConfig.AddVerifiedKeyringPins(trustState.AdditionalSpkiPins);
            }

            // The version rises only after every merge step, just before the single save, so a
            // failed step leaves the stored version as it was.
            trustState.HighestKeyringVersion = payload.KeyringVersion;
            SaveTrustState(trustState, overrideRootDir);

            return new ManifestValidationResult(true);
        }
    }

    /// <summary>
    /// Full verification pipeline for an envelope. The returned result contains either the
    /// accepted manifest or a concrete reason the envelope was refused. On
    /// <see cref="ClientManifestVerifyResult.IsValid"/> == true the trust state has been updated
    /// (highest version + payload SHA256) and persisted, so subsequent calls to
    /// <see cref="LoadLastGoodManifest"/> return the newly verified manifest.
    /// </summary>
    /// <param name="rawEnvelopeJson">The full <c>{ payloadJson, signatureBase64, keyId }</c> JSON object.</param>
    /// <param name="deviceClockUtcOverride">
    /// Injectable device clock for tests; defaults to <see cref="DateTime.UtcNow"/>.
    /// </param>
    /// <param name="serverDateHeaderUtcOverride">
    /// Injectable HTTP Date header for tests; defaults to the last value pinned by
    /// <c>ContentTransport</c>.
    /// </param>
    /// <param name="expectedEnvironmentOverride">
    /// Test hook to override <see cref="ContentSecurityConfig.ExpectedEnvironment"/>.
    /// </param>
    /// <param name="allowDevHttpOverride">
    /// Test hook to override <see cref="ContentSecurityConfig.IsDevBuild"/>.
    /// </param>
    public static ClientManifestVerifyResult VerifyAndAcceptEnvelope(
        string rawEnvelopeJson,
        DateTime? deviceClockUtcOverride = null,
        DateTime? serverDateHeaderUtcOverride = null,
        string? expectedEnvironmentOverride = null,
        bool? allowDevHttpOverride = null,
        string? overrideRootDir = null)
    {
        // Checks before the lock use only the input, so they never touch the trust state.
        if (string.IsNullOrWhiteSpace(rawEnvelopeJson))
        {
            return Fail(ContentSecurityCode.SIG_INVALID, "Manifest envelope JSON is empty.");
        }

        ContentEnvelopeDto? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ContentEnvelopeDto>(rawEnvelopeJson, StrictJsonOptions);
        }
        catch (Exception ex)
        {
            return Fail(ContentSecurityCode.SIG_INVALID, $"Failed to parse content envelope JSON: {ex.Message}");
        }

        if (envelope == null)
        {
            return Fail(ContentSecurityCode.SIG_INVALID, "Content envelope deserialized to null.");
        }

        if (string.IsNullOrWhiteSpace(envelope.KeyId))
        {
            return Fail(ContentSecurityCode.KEY_UNKNOWN, "Content envelope is missing KeyId.");
        }

        lock (StateLock)
        {
            var state = LoadTrustState(overrideRootDir);
            var keyId = envelope.KeyId.Trim();
            // Checked before the key map so a revoked key reports KEY_REVOKED; the key map would
            // also leave it out.
            if (state.RevokedKeyIds.Any(r => string.Equals(r, keyId, StringComparison.OrdinalIgnoreCase)))
            {
                return Fail(ContentSecurityCode.KEY_REVOKED, $"Signing key '{keyId}' has been revoked.");
            }

            var effectiveKeys = BuildEffectiveTrustedKeyMap(state);
            if (!effectiveKeys.TryGetValue(keyId, out var publicKeyBase64) || string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                return Fail(ContentSecurityCode.KEY_UNKNOWN, $"Signing key '{keyId}' is not in the client's trusted keyring.");
            }

            // Passes a fixed context string along with the envelope and the key's public key.
            var signatureCheck = ContentSignature.VerifyEnvelope(envelope, publicKeyBase64, "rk-manifest-v1\n");
            if (!signatureCheck.IsValid)
            {
                return Fail(signatureCheck.SecurityCode ?? ContentSecurityCode.SIG_INVALID, signatureCheck.Reason ?? "Envelope Ed25519 signature verification failed.");
            }

            // Capture the exact canonical payload bytes and their SHA-256 hash for rollback protection and audit.
            var payloadSha256 = ZipInspector.ComputeSha256Hex(Encoding.UTF8.GetBytes(envelope.PayloadJson));

            ContentManifestDto? manifest;
            try
            {
                // Parses the same text that was verified, so the fields checked below are covered
                // by the signature.
                manifest = JsonSerializer.Deserialize<ContentManifestDto>(envelope.PayloadJson, StrictJsonOptions);
            }
            catch (Exception ex)
            {
                return Fail(ContentSecurityCode.SIG_INVALID, $"Failed to deserialize verified manifest payload: {ex.Message}");
            }

            if (manifest == null)
            {
                return Fail(ContentSecurityCode.SIG_INVALID, "Verified manifest payload deserialized to null.");
            }

            // Each override falls back to its live source; the server date comes from the last
            // value ContentTransport kept.
            var expectedEnvironment = expectedEnvironmentOverride ?? ContentSecurityConfig.ExpectedEnvironment;
            var deviceClockUtc = deviceClockUtcOverride ?? DateTime.UtcNow;
            var serverDateUtc = serverDateHeaderUtcOverride ?? ContentTransport.LatestPinnedServerDateUtc;

            // The stored highest version and payload hash are passed along, the strict-increase
            // flag is off, and the last argument is a five-minute window.
            var sequenceCheck = ManifestRules.EvaluateSequenceAndExpiry(
                manifestVersion: manifest.ManifestVersion,
                payloadSha256: payloadSha256,
                manifestEnvironment: manifest.Environment,
                expectedEnvironment: expectedEnvironment,
                issuedUtc: manifest.IssuedUtc,
                expiresUtc: manifest.ExpiresUtc,
                highestAcceptedVersion: state.HighestManifestVersion,
                highestAcceptedPayloadSha256: state.HighestPayloadSha256,
                deviceClockUtc: deviceClockUtc,
                serverDateHeaderUtc: serverDateUtc,
                requireStrictlyGreaterSequence: false,
                TimeSpan.FromMinutes(5));
            if (!sequenceCheck.IsValid)
            {
                return Fail(
                    sequenceCheck.SecurityCode ?? ContentSecurityCode.SEQ_ROLLBACK,
                    sequenceCheck.Reason ?? "Manifest sequence or expiry check failed.",
                    manifestVersion: manifest.ManifestVersion);
            }

            var allowHttp = allowDevHttpOverride ?? ContentSecurityConfig.IsDevBuild;
            var baseUrlCheck = ManifestRules.ValidateBaseUrl(manifest.ContentBaseUrl, allowHttp);
            if (!baseUrlCheck.IsValid)
            {
                return Fail(
                    baseUrlCheck.SecurityCode ?? ContentSecurityCode.TLS_PLAINTEXT_REFUSED,
                    baseUrlCheck.Reason ?? "Manifest ContentBaseUrl refused.",
                    manifest.ManifestVersion);
            }

            // Defense-in-depth: enforce the shape rules the server publisher also enforces so a
            // compromised signing key can't instruct the client to save files anywhere unexpected.
            if (manifest.Packs != null)
            {
                foreach (var pack in manifest.Packs)
                {
                    // The null check comes first; the message uses pack?.PackId because pack may
                    // be null here.
                    if (pack == null || !ManifestRules.IsValidPackId(pack.PackId))
                    {
                        return Fail(ContentSecurityCode.MANIFEST_INVALID, $"Invalid packId '{pack?.PackId}' in manifest.", manifest.ManifestVersion);
                    }
                    if (!ManifestRules.IsValidPackUrlPath(pack.UrlPath))
                    {
                        return Fail(
                            ContentSecurityCode.MANIFEST_INVALID,
                            $"Pack '{pack.PackId}' urlPath '{pack.UrlPath}' does not match required pattern ^packs/[a-z0-9_]+/\\d+/[a-z0-9_]+\\.zip$.",
                            manifest.ManifestVersion);
                    }
                    // Size, uncompressed size and file count must all be at least 1, and both hash
                    // strings must be non-blank; a zero in any of them refuses the whole manifest.
                    if (pack.SizeBytes <= 0 || pack.UncompressedBytes <= 0 || pack.FileCount <= 0
                        || string.IsNullOrWhiteSpace(pack.Sha256) || string.IsNullOrWhiteSpace(pack.FilesManifestSha256))
                    {
                        return Fail(
                            ContentSecurityCode.MANIFEST_INVALID,
                            $"Pack '{pack.PackId}' has missing or non-positive size/hash metadata.",
                            manifest.ManifestVersion);
                    }
                }

                // Topological sort checks for deps / cycles / self-deps
                try
                {
                    // Only the exception matters; the sorted order is discarded and a dependency
                    // problem becomes MANIFEST_INVALID.
                    _ = ManifestRules.TopologicalSortPacks(manifest.Packs);
                }
                catch (Exception ex)
                {
                    return Fail(ContentSecurityCode.MANIFEST_INVALID, $"Manifest pack dependency graph invalid: {ex.Message}", manifest.ManifestVersion);
                }
            }

            // Accept: pin the new high-water mark (per-manifest version + payload hash) before
            // returning so the caller can't observe a verified manifest without the state having
            // been committed first.
            if (manifest.ManifestVersion > state.HighestManifestVersion ||
                string.IsNullOrEmpty(state.HighestPayloadSha256))
            {
                state.HighestManifestVersion = manifest.ManifestVersion;
                state.HighestPayloadSha256 = payloadSha256;
                SaveTrustState(state, overrideRootDir);
            }

            // Runs for every accepted manifest, including equal versions; it catches its own
            // errors, so acceptance still returns true if this write fails.
            SaveLastGoodManifest(manifest, overrideRootDir);

            return new ClientManifestVerifyResult(true, Manifest: manifest, PayloadSha256: payloadSha256);
        }
    }

    /// <summary>
    /// Atomically persists an accepted manifest to <c>user://content/last_good_manifest.json</c>.
    /// </summary>
    public static void SaveLastGoodManifest(ContentManifestDto manifest, string? overrideRootDir = null)
    {
        // Logs and swallows failures, so callers get no error signal from a failed write.
        if (manifest == null) return;
        try
        {
            var root = ResolveContentRootPhysicalDir(overrideRootDir);
            var finalPath = Path.Combine(root, "last_good_manifest.json");
            var json = JsonSerializer.Serialize(manifest, StrictJsonOptions);
            WriteFileAtomically(finalPath, Encoding.UTF8.GetBytes(json));
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[ManifestVerifier] Failed to save last_good_manifest.json: {ex.Message}");
        }
    }

    /// <summary>
    /// Loads the last manifest that was successfully verified and accepted. Returns null when the
    /// file doesn't exist or can't be parsed.
    /// </summary>
    public static ContentManifestDto? LoadLastGoodManifest(string? overrideRootDir = null)
    {
        // Any failure to resolve, read or parse is logged and turned into null, the same result as
        // a missing file.
        try
        {
            var root = ResolveContentRootPhysicalDir(overrideRootDir);
            var finalPath = Path.Combine(root, "last_good_manifest.json");
            if (!File.Exists(finalPath))
            {
                return null;
            }

            var json = File.ReadAllText(finalPath, Encoding.UTF8);
            return JsonSerializer.Deserialize<ContentManifestDto>(json, StrictJsonOptions);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"[ManifestVerifier] Failed to load last_good_manifest.json: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds effective trusted keyring: compiled-in keys plus persisted entries that don't collide
    /// with them, with revoked keys removed (revocations always win).
    /// </summary>
    private static Dictionary<string, string> BuildEffectiveTrustedKeyMap(PersistedContentTrustState state)
    {
        // Tolerates a null revoked list, unlike the callers, which rely on LoadTrustState having
        // filled it.
        var revoked = new HashSet<string>(state.RevokedKeyIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var compiled = new Dictionary<string, string>(ContentSecurityConfig.GetInitialTrustedPublicKeys(), StringComparer.OrdinalIgnoreCase);
        var effective = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Worked case: compiled {A:x}, stored {A:y, B:z} and revoked {B} give an effective map of
        // {A:x}, because a stored entry never overrides a compiled id and revocation removes B.
        foreach (var kvp in compiled)
        {
            if (!revoked.Contains(kvp.Key))
            {
                effective[kvp.Key] = kvp.Value;
            }
        }

        if (state.TrustedKeys != null)
        {
            foreach (var kvp in state.TrustedKeys)
            {
                // Blank ids or values are skipped; kept ids and keys are trimmed, so surrounding
                // spaces in the file don't cause a lookup miss.
                if (!string.IsNullOrWhiteSpace(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value))
                {
                    var kid = kvp.Key.Trim();
                    // Cannot override compiled-in keys via persisted state
                    if (!revoked.Contains(kid) && !compiled.ContainsKey(kid))
                    {
                        effective[kid] = kvp.Value.Trim();
                    }
                }
            }
        }

        return effective;
    }

    /// <summary>
    /// Central failure path for envelope checks: it looks up the player-facing message for the
    /// code, queues a security event with the diagnostic text and version, logs it, and returns a
    /// result with no manifest and no hash.
    /// </summary>
    private static ClientManifestVerifyResult Fail(ContentSecurityCode code, string diagnosticReason, int manifestVersion = 0)
    {
        var userMessage = ContentDisplayNames.GetSecurityCodeMessage(code);
        ContentTransport.QueueSecurityEvent(code, diagnosticReason, manifestVersion: manifestVersion);
        GD.PrintErr($"[ManifestVerifier] {code}: {diagnosticReason}");
        return new ClientManifestVerifyResult(
            false,
            SecurityCode: code,
            PlayerMessage: userMessage,
            DiagnosticReason: diagnosticReason,
            Manifest: null,
            PayloadSha256: null);
    }

    internal static string ResolveContentRootPhysicalDir(string? overrideRootDir = null)
    {
        // An override root is turned into a full path and used as given, skipping Godot entirely.
        if (!string.IsNullOrWhiteSpace(overrideRootDir))
        {
            return Path.GetFullPath(overrideRootDir);
        }

        try
        {
            var globalized = ProjectSettings.GlobalizePath("user://content");
            if (!string.IsNullOrWhiteSpace(globalized) && !globalized.StartsWith("user://", StringComparison.OrdinalIgnoreCase))
            {
                return globalized;
            }
        }
        catch
        {
            // Not running inside Godot.
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RichKingdoms",
            "content");
    }

    /// <summary>
    /// Chooses Godot printing or the console based on the flag, which callers set from whether the
    /// default root is in use.
    /// </summary>
    private static void SafeLog(string message, bool useGodotPrint)
    {
        if (useGodotPrint)
        {
            GD.Print(message);
        }
        else
        {
            Console.WriteLine(message);
        }
    }

    private static string ResolveTrustStateFilePath(string? overrideRootDir)
    {
        var root = ResolveContentRootPhysicalDir(overrideRootDir);
        return Path.Combine(root, "trust_state.json");
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> durably via a same-directory temp file + atomic rename,
    /// with write-through + flush to minimize partially-flushed-file risk on crash.
    /// </summary>
    internal static void WriteFileAtomically(string destinationPath, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The temp file sits in the same directory as the target, so the final move stays within
        // one directory; the GUID in N format keeps concurrent temp names from colliding.
        var tempPath = $"{destinationPath}.tmp.{Guid.NewGuid():N}";
        try
        {
            // Write-through plus an explicit flush to disk pushes the bytes out before the rename
            // makes the file visible under its final name.
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk: true);
            }

            if (File.Exists(destinationPath))
            {
                // The two-argument File.Move throws when the target exists, so any old file is
                // deleted first.
                File.Delete(destinationPath);
            }

            File.Move(tempPath, destinationPath);
        }
        finally
        {
            // Runs whether or not the move happened; if the move succeeded the temp file no longer
            // exists, and delete errors here are ignored so they don't hide an earlier exception.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }
}
