/*
 * Checks Ed25519 signatures where the signed message is the UTF-8 bytes of a domain string
 * followed by the payload bytes. Every overload ends in the span-based Verify. Array inputs are
 * wrapped as spans, and Base64 strings are trimmed and decoded first. VerifyEnvelope and
 * VerifyKeyringRecord run structural checks, then call the string-key overload with their own
 * domain tag and turn each failure into a ContentSecurityCode with a message. Nothing is shared
 * between calls, and malformed keys, bad Base64 or library exceptions come back as false instead
 * of being thrown.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Kingdom.Shared.Content;

/// <summary>
/// Provides Ed25519 cryptographic signing and verification utilities for content assets.
/// </summary>
public static class ContentSignature
{
    /// <summary>
    /// VerifyEnvelope compares this case-insensitively, so an envelope saying "ed25519" is
    /// accepted.
    /// </summary>
    public const string AlgorithmEd25519 = "Ed25519";
    /// <summary>
    /// The span overload checks both sizes before BouncyCastle parses anything, so a 33-byte key or
    /// a 63-byte signature just returns false.
    /// </summary>
    public const int PublicKeySizeBytes = 32;
    public const int SignatureSizeBytes = 64;

    /// <summary>
    /// Verifies an Ed25519 signature over bytes prefixed with a domain byte string.
    /// Strictly enforces the 32-byte public key and 64-byte signature payload constraints.
    /// </summary>
    public static bool Verify(byte[] publicKey, string domain, byte[] payload, byte[] sig)
    {
        if (publicKey == null || payload == null || sig == null || string.IsNullOrEmpty(domain))
            return false;

        return Verify(publicKey.AsSpan(), domain, payload.AsSpan(), sig.AsSpan());
    }

    /// <summary>
    /// Verifies an Ed25519 signature over bytes prefixed with a domain byte string.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> publicKey, string domain, ReadOnlySpan<byte> payload, ReadOnlySpan<byte> sig)
    {
        // An empty domain is rejected, so no payload verifies without a domain prefix in front of
        // it.
        if (string.IsNullOrEmpty(domain))
            return false;

        if (publicKey.Length != PublicKeySizeBytes || sig.Length != SignatureSizeBytes)
            return false;

        try
        {
            // BouncyCastle takes arrays, so the span is copied and read from offset 0.
            var pubKeyParams = new Ed25519PublicKeyParameters(publicKey.ToArray(), 0);
            var verifier = new Ed25519Signer();
            // Passing false puts the signer in verify mode rather than sign mode.
            verifier.Init(false, pubKeyParams);

            // The domain goes in before the payload, so the verified message is domain||payload,
            // the same bytes BuildDomainSeparatedBytes returns for a non-null domain.
            var domainBytes = Encoding.UTF8.GetBytes(domain);
            verifier.BlockUpdate(domainBytes, 0, domainBytes.Length);

            byte[] payloadBytes = payload.ToArray();
            // With an empty payload the check covers the domain bytes alone.
            if (payloadBytes.Length > 0)
            {
                verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
            }

            return verifier.VerifySignature(sig.ToArray());
        }
        catch
        {
            // Any exception, such as a public key the library refuses, counts as a failed
            // verification.
            return false;
        }
    }

    /// <summary>
    /// Verifies an Ed25519 signature over a UTF-8 payload, prefixed by the domain string.
    /// </summary>
    public static bool Verify(string publicKeyBase64, string domain, string payloadUtf8, string signatureBase64)
    {
        // Only a null payload is rejected. An empty string encodes to zero bytes and is still
        // checked.
        if (string.IsNullOrWhiteSpace(publicKeyBase64) || string.IsNullOrEmpty(domain) || payloadUtf8 == null || string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }

        byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadUtf8);
        return Verify(publicKeyBase64, domain, payloadBytes.AsSpan(), signatureBase64);
    }

    /// <summary>
    /// Verifies an Ed25519 signature over raw binary bytes, prefixed by the domain string.
    /// </summary>
    public static bool Verify(string publicKeyBase64, string domain, ReadOnlySpan<byte> payload, string signatureBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64) || string.IsNullOrEmpty(domain) || string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }

        try
        {
            // Trim drops surrounding whitespace and newlines first. FromBase64String throws on
            // invalid text, and the catch below turns that into false.
            byte[] pubKeyBytes = Convert.FromBase64String(publicKeyBase64.Trim());
            byte[] signatureBytes = Convert.FromBase64String(signatureBase64.Trim());

            return Verify(pubKeyBytes.AsSpan(), domain, payload, signatureBytes.AsSpan());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Concatenates the literal domain string bytes with raw binary byte arrays.
    /// </summary>
    public static byte[] BuildDomainSeparatedBytes(string domain, ReadOnlySpan<byte> payload)
    {
        // A null domain counts as empty, so the result is just a copy of the payload.
        byte[] domainBytes = Encoding.UTF8.GetBytes(domain ?? string.Empty);
        // For example, a 14-byte domain such as "rk-keyring-v1\n" plus a 100-byte payload gives a
        // 114-byte buffer.
        byte[] combined = new byte[domainBytes.Length + payload.Length];

        Buffer.BlockCopy(domainBytes, 0, combined, 0, domainBytes.Length);
        payload.CopyTo(combined.AsSpan(domainBytes.Length));

        return combined;
    }

    /// <summary>
    /// Executes full cryptographic and hash-identity verification of a content envelope against a publisher public key.
    /// </summary>
    public static ManifestValidationResult VerifyEnvelope(
        ContentEnvelopeDto? envelope,
        string publicKeyBase64,
        string domain = "rk-manifest-v1\n")
    {
        // The checks run in order and the first one that fails sets the security code. The default
        // domain ends with a newline that is part of the signed bytes.
        if (envelope == null)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Content envelope is null.");
        }

        // KeyId is only checked for being present. The key actually used is the publicKeyBase64
        // argument.
        if (string.IsNullOrWhiteSpace(envelope.KeyId))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.KEY_UNKNOWN, "Content envelope is missing KeyId.");
        }

        if (!string.Equals(envelope.Algorithm, AlgorithmEd25519, StringComparison.OrdinalIgnoreCase))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, $"Unsupported signature algorithm '{envelope.Algorithm}'. Expected 'Ed25519'.");
        }

        // An empty PayloadJson is rejected, but a whitespace-only one goes on to the later checks.
        if (string.IsNullOrEmpty(envelope.PayloadJson) || string.IsNullOrWhiteSpace(envelope.SignatureBase64))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Content envelope is missing PayloadJson or SignatureBase64.");
        }

        byte[] payloadBytes = Encoding.UTF8.GetBytes(envelope.PayloadJson);
        // The hash is taken over the exact UTF-8 bytes that are later signature-checked, so both
        // checks see the same data.
        string computedHash = ZipInspector.ComputeSha256Hex(payloadBytes.AsSpan());

        // The declared hash is optional, and a blank one skips this check. It is trimmed and
        // compared case-insensitively, so uppercase hex still matches.
        if (!string.IsNullOrWhiteSpace(envelope.PayloadSha256) && !string.Equals(envelope.PayloadSha256.Trim(), computedHash, StringComparison.OrdinalIgnoreCase))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.HASH_MISMATCH, $"Envelope PayloadSha256 ({envelope.PayloadSha256}) does not match actual PayloadJson SHA-256 ({computedHash}).");
        }

        // The hash check comes first, so an edited payload that still carries its old declared
        // hash reports HASH_MISMATCH, not SIG_INVALID.
        bool cryptoValid = Verify(publicKeyBase64, domain, payloadBytes.AsSpan(), envelope.SignatureBase64);
        if (!cryptoValid)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Ed25519 signature verification failed for content envelope.");
        }

        return new ManifestValidationResult(true);
    }

    /// <summary>
    /// Verifies an Ed25519 cryptographic signature for a keyring record using the signer's public key.
    /// </summary>
    public static ManifestValidationResult VerifyKeyringRecord(
        KeyringRecordDto? record,
        string signerPublicKeyBase64)
    {
        if (record == null)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Keyring record is null.");
        }

        // SignerKeyId is only checked for being present. The key comes from signerPublicKeyBase64.
        if (string.IsNullOrWhiteSpace(record.SignerKeyId))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.KEY_UNKNOWN, "Keyring record is missing SignerKeyId.");
        }

        if (string.IsNullOrEmpty(record.PayloadJson) || string.IsNullOrWhiteSpace(record.SignatureBase64))
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Keyring record is missing PayloadJson or SignatureBase64.");
        }

        byte[] payloadBytes = Encoding.UTF8.GetBytes(record.PayloadJson);
        // This fixed domain differs from the manifest default, so a signature made over the same
        // JSON under the manifest domain does not verify here.
        bool cryptoValid = Verify(
            signerPublicKeyBase64,
            "rk-keyring-v1\n",
            payloadBytes.AsSpan(),
            record.SignatureBase64);

        if (!cryptoValid)
        {
            return new ManifestValidationResult(false, ContentSecurityCode.SIG_INVALID, "Ed25519 signature verification failed for keyring record.");
        }

        return new ManifestValidationResult(true);
    }
}
