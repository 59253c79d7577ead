/*
 * Decides whether the content client may use an endpoint and a TLS connection. ValidateEndpointUrl
 * accepts https and wss outright, and accepts http or ws only when the caller allows dev plaintext
 * and the host is one of the IsLocalOrDevHost literals. Certificate pinning hashes a certificate's
 * DER SubjectPublicKeyInfo with SHA-256 and compares the base64 digest ordinally against a
 * configured pin set. EvaluateCertificatePinning computes those pins from a live chain, while
 * EvaluatePinSet takes pins already computed elsewhere. Both pinning paths first reject trust
 * errors, except a lone chain error in dev mode, and both fail closed on an empty pin set. Keys
 * the platform cannot export as RSA, ECDSA or DSA go through the small DER encoder at the end of
 * the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Kingdom.Shared.Content;

/// <summary>
/// Transport-level security policies for Content Delivery Network (CDN) communication.
/// Enforces HTTPS/WSS for production endpoints, permits controlled local plaintext exceptions
/// for development/emulator environments, and implements certificate SPKI public-key pinning
/// to defend against captive portals, MITM attempts, and certificate authority compromises.
/// </summary>
public static class ContentTransportPolicy
{
    /// <summary>
    /// Standard SHA-256 digest byte length.
    /// </summary>
    public const int SpkiSha256ByteLength = 32;

    /// <summary>
    /// Evaluates an absolute endpoint URL for transport protocol safety.
    /// </summary>
    public static TransportSecurityResult ValidateEndpointUrl(string? url, bool allowDevPlaintext)
    {
        // Null, empty and blank input fail with the same plaintext-refused code as a bad scheme,
        // so callers get one failure category for any unusable URL; only the detail text differs.
        if (string.IsNullOrWhiteSpace(url))
        {
            return new TransportSecurityResult(
                false,
                ContentSecurityCode.TLS_PLAINTEXT_REFUSED,
                ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.TLS_PLAINTEXT_REFUSED),
                "Endpoint URL is empty.");
        }

        // Trimming first lets surrounding whitespace pass; a relative form such as 'cdn/packs'
        // fails here because UriKind.Absolute is required.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return new TransportSecurityResult(
                false,
                ContentSecurityCode.TLS_PLAINTEXT_REFUSED,
                ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.TLS_PLAINTEXT_REFUSED),
                $"Endpoint URL '{url}' is not a valid absolute URI.");
        }

        // Lowercasing keeps the literal scheme comparisons below independent of how the scheme was
        // written.
        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme == "https" || scheme == "wss")
        {
            return new TransportSecurityResult(true);
        }

        // Plaintext needs both the dev flag and a local host; a plaintext URL to any other host
        // falls through to the refusal below even in dev mode.
        if (allowDevPlaintext && (scheme == "http" || scheme == "ws"))
        {
            if (IsLocalOrDevHost(uri.Host))
            {
                return new TransportSecurityResult(true);
            }
        }

        return new TransportSecurityResult(
            false,
            ContentSecurityCode.TLS_PLAINTEXT_REFUSED,
            ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.TLS_PLAINTEXT_REFUSED),
            $"Plaintext scheme '{scheme}://' for host '{uri.Host}' is refused; HTTPS/WSS is required.");
    }

    public static bool IsLocalOrDevHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        var normalized = host.Trim().ToLowerInvariant();
        return normalized == "localhost" ||
               normalized == "127.0.0.1" ||
               normalized == "::1" ||
               normalized == "[::1]" ||
               normalized == "10.0.2.2";
    }

    /// <summary>
    /// Computes the base64-encoded SHA-256 pin of an X509 certificate's SubjectPublicKeyInfo (SPKI) structure.
    /// </summary>
    public static string ComputeCertificateSpkiPinBase64(X509Certificate2 certificate)
    {
        // Unlike EvaluateCertificatePinning, which turns a null leaf into a failed result, this
        // method throws on null.
        if (certificate == null) throw new ArgumentNullException(nameof(certificate));

        // The hash covers only the public key and its algorithm identifier, so a pin stays the
        // same when a certificate is reissued with the same key.
        var spki = ExportSubjectPublicKeyInfoDer(certificate);
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(spki);
        // A SHA-256 digest is 32 bytes, which base64 encodes as 44 characters ending in one '='
        // pad.
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Validates that a string is a strictly formatted base64-encoded 32-byte (256-bit) SPKI SHA-256 pin digest.
    /// </summary>
    public static bool IsValidSpkiPinFormat(string? pinBase64)
    {
        if (string.IsNullOrWhiteSpace(pinBase64)) return false;
        try
        {
            // Convert.FromBase64String throws FormatException on malformed input, which the catch
            // turns into false; the length check then rejects well-formed base64 of any size other
            // than 32 bytes.
            var bytes = Convert.FromBase64String(pinBase64.Trim());
            return bytes.Length == SpkiSha256ByteLength;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Validates a negotiated certificate chain against a set of active SPKI certificate pins.
    /// </summary>
    /// <param name="leafCertificate">The server's leaf TLS certificate.</param>
    /// <param name="chain">The resolved X509Chain, including intermediates and roots.</param>
    /// <param name="sslPolicyErrors">Standard SslPolicyErrors flags indicating system trust failures.</param>
    /// <param name="activePinsBase64">Set of active SPKI pins.</param>
    /// <param name="allowDevSelfSignedChain">Permit chain errors such as self-signed chains in dev/emulator (defaults to false).</param>
    public static TransportSecurityResult EvaluateCertificatePinning(
        X509Certificate2? leafCertificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors,
        IReadOnlyCollection<string>? activePinsBase64,
        bool allowDevSelfSignedChain = false)
    {
        // Every failure in this method reports the pin-mismatch code, including trust-policy
        // errors and a missing pin set, so callers can tell the cases apart only by the detail
        // text.
        if (leafCertificate == null)
        {
            return new TransportSecurityResult(
                false,
                ContentSecurityCode.PIN_MISMATCH,
                ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
                "Server presented no TLS certificate.");
        }

        // Baseline trust policy errors check.
        var isPolicyErrorAcceptable = (sslPolicyErrors == SslPolicyErrors.None ||
            (allowDevSelfSignedChain && sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors));

        // Only exact flag values pass: None always, and RemoteCertificateChainErrors alone when
        // dev chains are allowed. A name mismatch or an unavailable certificate, alone or combined
        // with chain errors, is refused even in dev mode.
        if (!isPolicyErrorAcceptable)
        {
            return new TransportSecurityResult(
                false,
                ContentSecurityCode.PIN_MISMATCH,
                ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
                $"TLS certificate policy validation failed ({sslPolicyErrors}) for subject '{leafCertificate.Subject}'.");
        }

        // Empty active pins sets are treated as fatal, non-connectable, fail-closed defense conditions.
        if (activePinsBase64 == null || activePinsBase64.Count == 0)
        {
            return new TransportSecurityResult(
                false,
                ContentSecurityCode.PIN_MISMATCH,
                ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
                "Active SPKI pin set is empty; refusing connection.");
        }

        // Blank pins are dropped and the rest trimmed; comparison is ordinal, so configured pins
        // must match the case of Convert.ToBase64String output exactly.
        var pinSet = new HashSet<string>(
            activePinsBase64.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()),
            StringComparer.Ordinal);

        // Collects every computed pin in chain order so the failure message shows what the server
        // actually presented.
        var presentedPins = new List<string>();

        // Iterate over chain elements starting from leaf up to Root CA.
        if (chain != null && chain.ChainElements != null && chain.ChainElements.Count > 0)
        {
            // The first chain element whose pin is in the set wins, so a match on any one of leaf,
            // intermediate or root is enough; with a root pin configured, any leaf issued under
            // that root passes.
            foreach (var element in chain.ChainElements)
            {
                if (element?.Certificate == null) continue;

                var pinB64 = ComputeCertificateSpkiPinBase64(element.Certificate);
                presentedPins.Add(pinB64);

                if (pinSet.Contains(pinB64))
                {
                    return new TransportSecurityResult(true, MatchedPinBase64: pinB64);
                }
            }
        }
        else
        {
            // Fallback: evaluate leaf certificate pinning if chain is unavailable.
            var leafPinB64 = ComputeCertificateSpkiPinBase64(leafCertificate);
            presentedPins.Add(leafPinB64);

            // Without a chain only the leaf key can match, so a pin set holding only intermediate
            // or root pins fails on this path.
            if (pinSet.Contains(leafPinB64))
            {
                return new TransportSecurityResult(true, MatchedPinBase64: leafPinB64);
            }
        }

        // Reached only when no presented pin matched.
        var presentedPinsStr = string.Join(", ", presentedPins);
        return new TransportSecurityResult(
            false,
            ContentSecurityCode.PIN_MISMATCH,
            ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
            $"SPKI certificate pin mismatch for subject '{leafCertificate.Subject}'. Observed chain SPKI SHA-256 pins: [{presentedPinsStr}].");
    }

    /// <summary>
    /// Stateless evaluation of pinned fingerprints against available negotiation metadata.
    /// </summary>
    public static TransportSecurityResult EvaluatePinSet(
        SslPolicyErrors sslPolicyErrors,
        IEnumerable<string>? presentedChainSpkiPinsBase64,
        IReadOnlyCollection<string>? activePinsBase64,
        bool allowDevSelfSignedChain = false)
    {
        // Applies the same trust-error and empty-set rules as EvaluateCertificatePinning, but to
        // pins supplied by the caller, so the pin logic runs without real certificates.
        var isPolicyErrorAcceptable = (sslPolicyErrors == SslPolicyErrors.None ||
            (allowDevSelfSignedChain && sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors));

        if (!isPolicyErrorAcceptable)
        {
            return new TransportSecurityResult(
                false,
                ContentSecurityCode.PIN_MISMATCH,
                ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
                $"TLS certificate policy validation failed ({sslPolicyErrors}).");
        }

        if (activePinsBase64 == null || activePinsBase64.Count == 0)
        {
            return new TransportSecurityResult(
                false,
                ContentSecurityCode.PIN_MISMATCH,
                ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
                "Active SPKI pin set is empty.");
        }

        var pinSet = new HashSet<string>(
            activePinsBase64.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()),
            StringComparer.Ordinal);

        var presentedPins = new List<string>();
        if (presentedChainSpkiPinsBase64 != null)
        {
            // Presented pins are trimmed before lookup, and blank entries are skipped without
            // being reported; the loop stops at the first match, so later entries of a lazy
            // sequence are never enumerated.
            foreach (var pin in presentedChainSpkiPinsBase64)
            {
                if (string.IsNullOrWhiteSpace(pin)) continue;
                var normalized = pin.Trim();
                presentedPins.Add(normalized);
                if (pinSet.Contains(normalized))
                {
                    return new TransportSecurityResult(true, MatchedPinBase64: normalized);
                }
            }
        }

        return new TransportSecurityResult(
            false,
            ContentSecurityCode.PIN_MISMATCH,
            ContentDisplayNames.GetSecurityCodeMessage(ContentSecurityCode.PIN_MISMATCH),
            $"SPKI certificate pin mismatch. Observed pins: [{string.Join(", ", presentedPins)}].");
    }

    /// <summary>
    /// Exports the Subject Public Key Info (SPKI) structure in ASN.1 DER format.
    /// Falls back to manual ASN.1 serialization for public keys that are not RSA, ECDSA or DSA.
    /// </summary>
    private static byte[] ExportSubjectPublicKeyInfoDer(X509Certificate2 cert)
    {
        // Each typed accessor returns null when the key belongs to another algorithm, so the
        // checks fall through in turn; each key object obtained is disposed by its using
        // declaration.
        using var rsa = cert.GetRSAPublicKey();
        if (rsa != null)
        {
            return rsa.ExportSubjectPublicKeyInfo();
        }

        using var ecdsa = cert.GetECDsaPublicKey();
        if (ecdsa != null)
        {
            return ecdsa.ExportSubjectPublicKeyInfo();
        }

        using var dsa = cert.GetDSAPublicKey();
        if (dsa != null)
        {
            return dsa.ExportSubjectPublicKeyInfo();
        }

        // Reached for keys of any other algorithm; these hand-built bytes are hashed exactly like
        // exporter output, so any encoding difference changes the resulting pin.
        return BuildAsn1SubjectPublicKeyInfo(cert.PublicKey);
    }

    /// <summary>
    /// Manually serializes an ASN.1 DER SubjectPublicKeyInfo structure for custom/legacy keys.
    /// SPKI ::= SEQUENCE { algorithm AlgorithmIdentifier, subjectPublicKey BIT STRING }
    /// </summary>
    private static byte[] BuildAsn1SubjectPublicKeyInfo(PublicKey publicKey)
    {
        // 1. Serialize AlgorithmIdentifier OID & parameters
        var oidBytes = EncodeAsn1Oid(publicKey.Oid.Value ?? "1.2.840.113549.1.1.1");
        var paramsBytes = publicKey.EncodedParameters?.RawData;
        if (paramsBytes == null || paramsBytes.Length == 0)
        {
            paramsBytes = new byte[] { 0x05, 0x00 }; // ASN.1 NULL
        }
        // AlgorithmIdentifier is SEQUENCE { OID, parameters }; EncodedParameters.RawData is
        // already a complete DER element, so it is appended without another tag.
        var algorithmIdentifierDer = WrapAsn1Sequence(CombineBytes(oidBytes, paramsBytes));

        // 2. Serialize SubjectPublicKey BIT STRING
        var keyValueRaw = publicKey.EncodedKeyValue.RawData;
        // The BIT STRING content is one byte longer than the key, because its first byte holds the
        // unused-bit count.
        var bitStringContent = new byte[keyValueRaw.Length + 1];
        bitStringContent[0] = 0x00; // No unused trailing bits
        Buffer.BlockCopy(keyValueRaw, 0, bitStringContent, 1, keyValueRaw.Length);
        var bitStringDer = WrapAsn1Tag(0x03, bitStringContent);

        // 3. Assemble outer SubjectPublicKeyInfo SEQUENCE
        return WrapAsn1Sequence(CombineBytes(algorithmIdentifierDer, bitStringDer));
    }

    private static byte[] EncodeAsn1Oid(string oidStr)
    {
        var parts = oidStr.Split('.');
        // An OID needs at least two arcs; with fewer, an empty OID element (tag 0x06, length 0) is
        // returned instead of throwing.
        if (parts.Length < 2) return new byte[] { 0x06, 0x00 };

        var buffer = new List<byte>();
        // DER packs the first two arcs into one value, 40 × first + second; for arcs 1 and 2 that
        // is 42, written as the single byte 0x2A. int.Parse throws if either arc is not numeric.
        int first = (int.Parse(parts[0]) * 40) + int.Parse(parts[1]);
        AppendBase128(buffer, first);

        for (int i = 2; i < parts.Length; i++)
        {
            // Later arcs that do not parse as long are skipped rather than raising an error.
            if (long.TryParse(parts[i], out var val))
            {
                AppendBase128(buffer, val);
            }
        }

        return WrapAsn1Tag(0x06, buffer.ToArray());
    }

    /// <summary>
    /// Writes the value big-endian in 7-bit groups, setting the high bit on every byte but the
    /// last; for example 300 is 2 × 128 + 44, giving 0x82 0x2C.
    /// </summary>
    private static void AppendBase128(List<byte> buffer, long value)
    {
        // Zero needs its own branch because the loop below emits no bytes for it.
        if (value == 0)
        {
            buffer.Add(0x00);
            return;
        }

        var subBuffer = new List<byte>();
        while (value > 0)
        {
            subBuffer.Add((byte)(value & 0x7F));
            value >>= 7;
        }

        // Groups were collected least-significant first, so they are written back in reverse.
        for (int i = subBuffer.Count - 1; i >= 0; i--)
        {
            var b = subBuffer[i];
            if (i > 0) b |= 0x80;
            buffer.Add(b);
        }
    }

    private static byte[] WrapAsn1Sequence(byte[] content) => WrapAsn1Tag(0x30, content);

    /// <summary>
    /// Builds a tag-length-value element: one tag byte, the DER length bytes, then the content
    /// unchanged.
    /// </summary>
    private static byte[] WrapAsn1Tag(byte tag, byte[] content)
    {
        var lengthBytes = EncodeAsn1Length(content.Length);
        var result = new byte[1 + lengthBytes.Length + content.Length];
        result[0] = tag;
        Buffer.BlockCopy(lengthBytes, 0, result, 1, lengthBytes.Length);
        Buffer.BlockCopy(content, 0, result, 1 + lengthBytes.Length, content.Length);
        return result;
    }

    private static byte[] EncodeAsn1Length(int length)
    {
        // Short form stores lengths up to 127 in one byte; longer lengths use long form, a first
        // byte of 0x80 plus the count of big-endian length bytes that follow, so 300 becomes 0x82
        // 0x01 0x2C.
        if (length < 128)
        {
            return new[] { (byte)length };
        }

        var multiBytes = new List<byte>();
        var val = length;
        while (val > 0)
        {
            multiBytes.Insert(0, (byte)(val & 0xFF));
            val >>= 8;
        }

        var res = new byte[1 + multiBytes.Count];
        res[0] = (byte)(0x80 | multiBytes.Count);
        for (int i = 0; i < multiBytes.Count; i++)
        {
            res[1 + i] = multiBytes[i];
        }
        return res;
    }

    private static byte[] CombineBytes(byte[] a, byte[] b)
    {
        var result = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, result, 0, a.Length);
        Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
        return result;
    }
}
