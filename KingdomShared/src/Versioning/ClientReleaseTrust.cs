using System;
using System.Collections.Generic;

namespace Kingdom.Shared.Versioning;

/// <summary>
/// Host-free bootstrap trust pins for the native release manifest
/// (content envelope) signing keys. These are compiled into the shipped
/// client/launcher as the <em>initial</em> trusted set.
/// </summary>
public static class ClientReleaseTrust
{
    /// <summary>Production content signing key id we expect to sign manifests.</summary>
    public const string PrimaryContentKeyId = "rk-prod-primary-01";

    /// <summary>Public key for <see cref="PrimaryContentKeyId"/> (Base64 raw Ed25519).</summary>
    public const string PrimaryContentPublicKeyBase64 = "LQc7juBfy+GZgECFCBf+PWOotj2oNieZPboiPG/wD90=";

    /// <summary>Backup production key (trusted when pinned; not always used for signing).</summary>
    public const string BackupContentKeyId = "rk-prod-backup-01";

    /// <summary>Public key for <see cref="BackupContentKeyId"/> (Base64 raw Ed25519).</summary>
    public const string BackupContentPublicKeyBase64 = "eVztwpfOAo2v1+V9oxajqLKEDHqVd+CgsQpzgKhcSZA=";

    /// <summary>Current dev/test content signing key id (trusted only when dev keys are allowed).</summary>
    public const string DevContentKeyId = "rk-dev-test-02";

    /// <summary>Public key for <see cref="DevContentKeyId"/> (Base64 raw Ed25519).</summary>
    public const string DevContentPublicKeyBase64 = "G3AMZT1/5kxTuN3916bV1uAUZAs3epT0BEnMjKJsTUo=";

    /// <summary>
    /// Initial pinned keys for Production clients. Includes both production keys
    /// and, when <paramref name="includeDevKeys"/> is true, the dev/test key for
    /// QA / smoke installs only.
    /// </summary>
    public static Dictionary<string, string> GetInitialTrustedPublicKeys(bool includeDevKeys = false)
    {
        // A fresh copy is returned on each call, so callers may add or remove keys without
        // changing the shared production pin set.
        var keys = InitialTrustedPublicKeys.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        if (includeDevKeys)
        {
            // The dev key is added only on request and overwrites any existing entry with the same
            // id.
            keys[DevContentKeyId] = DevContentPublicKeyBase64;
        }

        return keys;
    }

    /// <summary>
    /// Production-only initial pin set (primary and backup keys, no dev key).
    /// </summary>
    public static IReadOnlyDictionary<string, string> InitialTrustedPublicKeys { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [PrimaryContentKeyId] = PrimaryContentPublicKeyBase64,
        [BackupContentKeyId] = BackupContentPublicKeyBase64
    };
}
