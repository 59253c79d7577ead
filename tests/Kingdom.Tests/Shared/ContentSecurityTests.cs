/*
 * Tests the content trust checks end to end with xUnit. They cover Ed25519 signatures over
 * domain-separated payloads, signed envelopes and keyring records, and manifest rules for pack
 * paths, sequence, expiry and dependency order. They also cover the transport and certificate-pin
 * policy and signed client release manifests. One BouncyCastle key is generated per run, and the
 * Sign helper builds its input with ContentSignature.BuildDomainSeparatedBytes, so the verifiers
 * get bytes laid out as they expect. Builder helpers return an object that passes every check, and
 * each test changes one field with a `with` expression so that exactly one refusal path is hit.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Kingdom.Shared.Content;
using Kingdom.Shared.Versioning;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace Kingdom.Tests.Shared;

public class ContentSecurityTests
{
    /// <summary>
    /// Shared by every test in the class and generated fresh each run, so no assertion depends on
    /// fixed key material.
    /// </summary>
    private static readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());
    /// <summary>
    /// Raw 32-byte Ed25519 public key in Base64, the form that the verifiers and the trust
    /// dictionaries take.
    /// </summary>
    private static readonly string PublicKey = Convert.ToBase64String(Key.GeneratePublicKey().GetEncoded());

    /// <summary>
    /// Signs the domain prefix followed by the payload's UTF-8 bytes. Passing another key gives a
    /// well-formed signature that must still fail against PublicKey.
    /// </summary>
    private static string Sign(string domain, string payload, Ed25519PrivateKeyParameters? key = null)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key ?? Key);
        var bytes = ContentSignature.BuildDomainSeparatedBytes(domain, Encoding.UTF8.GetBytes(payload));
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>
    /// Builds an envelope that passes every check. The hash is lowercase hex SHA-256 of the
    /// payload's UTF-8 bytes, and the signature uses the given domain, which defaults to the
    /// manifest domain.
    /// </summary>
    private static ContentEnvelopeDto Envelope(string payload, string domain = ManifestRules.ManifestDomainPrefix, string keyId = "test-key") =>
        new(keyId, "Ed25519", payload, ZipInspector.ComputeSha256Hex(Encoding.UTF8.GetBytes(payload)), Sign(domain, payload));

    [Fact]
    public void ContentSignature_AcceptsAPayloadSignedByTheKey_AndRefusesAnyChange()
    {
        const string payload = """{"version":3}""";
        var sig = Sign("rk-manifest-v1\n", payload);
        Assert.True(ContentSignature.Verify(PublicKey, "rk-manifest-v1\n", payload, sig));

        // Changing one character of the payload is enough to invalidate the signature.
        Assert.False(ContentSignature.Verify(PublicKey, "rk-manifest-v1\n", """{"version":4}""", sig));
        // The same signature checked under the keyring domain fails, so a manifest signature
        // cannot be replayed as a keyring signature.
        Assert.False(ContentSignature.Verify(PublicKey, "rk-keyring-v1\n", payload, sig));
        var otherKey = Convert.ToBase64String(new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded());
        Assert.False(ContentSignature.Verify(otherKey, "rk-manifest-v1\n", payload, sig));
        var flipped = Convert.FromBase64String(sig);
        // Flips the lowest bit of one signature byte and checks it through the byte-array
        // overload.
        flipped[10] ^= 1;
        Assert.False(ContentSignature.Verify(Convert.FromBase64String(PublicKey), "rk-manifest-v1\n", Encoding.UTF8.GetBytes(payload), flipped));
        // A 31-byte key is the wrong length for Ed25519 (32 bytes). Like the empty domain and the
        // malformed Base64 below, it yields false rather than an exception.
        Assert.False(ContentSignature.Verify(new byte[31], "rk-manifest-v1\n", Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(sig)));
        Assert.False(ContentSignature.Verify(PublicKey, "", payload, sig));
        Assert.False(ContentSignature.Verify("not base64!", "rk-manifest-v1\n", payload, sig));
        // Shows the exact byte layout: domain bytes, then payload bytes, with no separator or
        // length prefix. The trailing newline in each real domain prefix is therefore the only
        // boundary.
        Assert.Equal("ab"u8.ToArray().Concat("xy"u8.ToArray()), ContentSignature.BuildDomainSeparatedBytes("ab", "xy"u8));
    }

    [Fact]
    public void ContentSignature_VerifyEnvelope_ChecksKeyAlgorithmHashThenSignature()
    {
        var good = Envelope("""{"packs":[]}""");
        // Full success equals a bare ManifestValidationResult(true), with no security code set.
        Assert.Equal(new ManifestValidationResult(true), ContentSignature.VerifyEnvelope(good, PublicKey));
        // The stored hash is compared without regard to case.
        Assert.True(ContentSignature.VerifyEnvelope(good with { PayloadSha256 = good.PayloadSha256!.ToUpperInvariant() }, PublicKey).IsValid);
        // With no hash present, the hash check is skipped and the signature alone decides.
        Assert.True(ContentSignature.VerifyEnvelope(good with { PayloadSha256 = null }, PublicKey).IsValid);

        Assert.Equal(ContentSecurityCode.SIG_INVALID, ContentSignature.VerifyEnvelope(null, PublicKey).SecurityCode);
        // A whitespace-only key id is reported as KEY_UNKNOWN before any signature work.
        Assert.Equal(ContentSecurityCode.KEY_UNKNOWN, ContentSignature.VerifyEnvelope(good with { KeyId = " " }, PublicKey).SecurityCode);
        // Any algorithm other than Ed25519 is refused as SIG_INVALID.
        Assert.Equal(ContentSecurityCode.SIG_INVALID, ContentSignature.VerifyEnvelope(good with { Algorithm = "RSA" }, PublicKey).SecurityCode);
        // The hash is checked before the signature: a changed payload with its old hash reports
        // HASH_MISMATCH, not SIG_INVALID.
        Assert.Equal(ContentSecurityCode.HASH_MISMATCH, ContentSignature.VerifyEnvelope(good with { PayloadJson = """{"packs":[1]}""" }, PublicKey).SecurityCode);
        // Dropping the hash moves the same tampering on to the signature check, which then refuses
        // it.
        var tampered = ContentSignature.VerifyEnvelope(good with { PayloadJson = """{"packs":[1]}""", PayloadSha256 = null }, PublicKey);
        Assert.Equal((false, ContentSecurityCode.SIG_INVALID), (tampered.IsValid, tampered.SecurityCode));
    }

    [Fact]
    public void ContentSignature_VerifyKeyringRecord_UsesTheKeyringDomain()
    {
        const string payload = """{"keyringVersion":2}""";
        // The keyring record carries a version, the signer key id, the payload and a signature
        // made under the keyring domain prefix.
        var record = new KeyringRecordDto(2, "test-key", payload, Sign(ManifestRules.KeyringDomainPrefix, payload));
        Assert.True(ContentSignature.VerifyKeyringRecord(record, PublicKey).IsValid);
        // A manifest-domain signature over identical bytes is refused.
        Assert.False(ContentSignature.VerifyKeyringRecord(record with { SignatureBase64 = Sign(ManifestRules.ManifestDomainPrefix, payload) }, PublicKey).IsValid);
        Assert.Equal(ContentSecurityCode.KEY_UNKNOWN, ContentSignature.VerifyKeyringRecord(record with { SignerKeyId = "" }, PublicKey).SecurityCode);
        // An empty payload is refused as SIG_INVALID.
        Assert.Equal(ContentSecurityCode.SIG_INVALID, ContentSignature.VerifyKeyringRecord(record with { PayloadJson = "" }, PublicKey).SecurityCode);
    }

    [Theory]
    [InlineData("packs/base_art/3/base_art.zip", true)]
    [InlineData("packs/Base/3/base.zip", false)]
    [InlineData("packs/base/x/base.zip", false)]
    [InlineData("packs/base/3/../base.zip", false)]
    [InlineData("", false)]
    public void ManifestRules_PackUrlPaths(string path, bool valid) => Assert.Equal(valid, ManifestRules.IsValidPackUrlPath(path));

    [Fact]
    public void ManifestRules_PackIdsAndBaseUrls()
    {
        // Ids allow lowercase letters, digits and underscores. Uppercase and hyphens are refused,
        // and null returns false without throwing.
        Assert.True(ManifestRules.IsValidPackId("ui_core_2"));
        Assert.False(ManifestRules.IsValidPackId("UI-core"));
        Assert.False(ManifestRules.IsValidPackId(null));
        Assert.True(ManifestRules.ValidateBaseUrl("https://cdn.example/packs").IsValid);
        // Plain http is refused with TLS_PLAINTEXT_REFUSED. The next line shows loopback http
        // accepted once allowHttpForDev is set.
        Assert.Equal(ContentSecurityCode.TLS_PLAINTEXT_REFUSED, ManifestRules.ValidateBaseUrl("http://cdn.example").SecurityCode);
        Assert.True(ManifestRules.ValidateBaseUrl("http://127.0.0.1:5000", allowHttpForDev: true).IsValid);
        Assert.False(ManifestRules.ValidateBaseUrl("not a url").IsValid);
        Assert.False(ManifestRules.ValidateBaseUrl(" ").IsValid);
    }

    /// <summary>
    /// The change argument picks the row variant, and version and highest are the incoming and
    /// stored sequence numbers. The rows show: 5 over 4 passes, and 0 is refused even when the
    /// highest is 0. Version 4 against 4 passes only with a matching hash ("AA" matches the stored
    /// "aa"), while "bb" at the same version is refused as SEQ_ROLLBACK. The strict flag refuses
    /// any equal version.
    /// </summary>
    [Theory]
    [InlineData("", 5, 4, "aa", null, -60, null)]
    [InlineData("env", 5, 4, "aa", null, -60, ContentSecurityCode.ENV_MISMATCH)]
    [InlineData("", 0, 0, "aa", null, -60, ContentSecurityCode.SEQ_ROLLBACK)]
    [InlineData("", 3, 4, "aa", null, -60, ContentSecurityCode.SEQ_ROLLBACK)]
    [InlineData("", 4, 4, "AA", null, -60, null)]
    [InlineData("", 4, 4, "bb", null, -60, ContentSecurityCode.SEQ_ROLLBACK)]
    [InlineData("strict", 4, 4, "aa", null, -60, ContentSecurityCode.SEQ_ROLLBACK)]
    [InlineData("", 5, 4, "aa", null, 4, null)]
    [InlineData("", 5, 4, "aa", null, 6, ContentSecurityCode.MANIFEST_EXPIRED)]
    [InlineData("", 5, 4, "aa", 6, -60, ContentSecurityCode.MANIFEST_EXPIRED)]
    [InlineData("", 5, 4, "aa", -600, 4, null)]
    [InlineData("inverted", 5, 4, "aa", null, -60, ContentSecurityCode.MANIFEST_EXPIRED)]
    public void ManifestRules_EvaluateSequenceAndExpiry_RefusesRollbackEquivocationAndExpiredManifests(
        string change, int version, int highest, string sha, int? serverMinutesPastExpiry, int deviceMinutesPastExpiry, ContentSecurityCode? code)
    {
        // All offsets are counted from this expiry. The issue time is seven days earlier, except
        // in the "inverted" row, where issue equals expiry and the manifest counts as expired.
        var expires = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        // The configured environment "PROD " matches "prod" in the passing rows, so the comparison
        // ignores case and surrounding whitespace. The device clock may run 4 minutes past expiry
        // but not 6. A server Date header 6 minutes past expiry refuses the manifest even when the
        // device is 60 minutes early, and a header 600 minutes early lets a device 4 minutes past
        // pass.
        var result = ManifestRules.EvaluateSequenceAndExpiry(
            version, sha, change == "env" ? "staging" : "prod", "PROD ",
            issuedUtc: change == "inverted" ? expires : expires.AddDays(-7), expiresUtc: expires,
            highestAcceptedVersion: highest, highestAcceptedPayloadSha256: "aa",
            deviceClockUtc: expires.AddMinutes(deviceMinutesPastExpiry),
            serverDateHeaderUtc: serverMinutesPastExpiry is int s ? expires.AddMinutes(s) : null,
            requireStrictlyGreaterSequence: change == "strict");
        // A null expected code means the result must be valid with no security code.
        Assert.Equal(code, result.SecurityCode);
        Assert.Equal(code == null, result.IsValid);
    }

    /// <summary>
    /// Builds a version-1 pack whose URL path matches the format tested above; dependency ids are
    /// passed through unchanged.
    /// </summary>
    private static ContentPackEntryDto Pack(string id, ContentPackPriority priority = ContentPackPriority.Required, params string[] dependsOn) =>
        new(id, id, 1, priority, $"packs/{id}/1/{id}.zip", "", "", 1, 1, 1, DependsOn: [.. dependsOn]);

    [Fact]
    public void ManifestRules_TopologicalSortPacks_PutsDependenciesFirst_ThenPriorityAndId()
    {
        // Core has no dependencies, so it comes first. Among the packs then ready, the Required
        // art precedes the Optional audio and ui, which are ordered by id. Art listing both "CORE"
        // and "core" shows that dependency ids match without regard to case and that repeats
        // collapse.
        var sorted = ManifestRules.TopologicalSortPacks([Pack("ui", ContentPackPriority.Optional, "core"), Pack("core"), Pack("audio", ContentPackPriority.Optional), Pack("art", ContentPackPriority.Required, "CORE", "core")]);
        Assert.Equal(["core", "art", "audio", "ui"], sorted.Select(p => p.PackId));
        // Null input yields an empty result rather than an exception.
        Assert.Empty(ManifestRules.TopologicalSortPacks(null));

        // Each malformed graph throws InvalidOperationException, and each test checks the message
        // text. The cases are a two-pack cycle, an unknown dependency, a pack depending on itself,
        // and ids differing only by case.
        Assert.Contains("Circular", Assert.Throws<InvalidOperationException>(() => ManifestRules.TopologicalSortPacks([Pack("a", default, "b"), Pack("b", default, "a")])).Message);
        Assert.Contains("unknown pack", Assert.Throws<InvalidOperationException>(() => ManifestRules.TopologicalSortPacks([Pack("a", default, "zz"), Pack("b")])).Message);
        Assert.Contains("itself", Assert.Throws<InvalidOperationException>(() => ManifestRules.TopologicalSortPacks([Pack("a", default, "a"), Pack("b")])).Message);
        Assert.Contains("Duplicate", Assert.Throws<InvalidOperationException>(() => ManifestRules.TopologicalSortPacks([Pack("a"), Pack("A")])).Message);
    }

    /// <summary>
    /// https and wss are always allowed. http and ws are allowed only to the loopback hosts shown
    /// and only in dev mode; other http hosts and ftp are refused even in dev, as is the empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData("https://api.example/x", false, true)]
    [InlineData("wss://api.example/ws", false, true)]
    [InlineData("http://api.example", false, false)]
    [InlineData("http://127.0.0.1:5000", false, false)]
    [InlineData("http://127.0.0.1:5000", true, true)]
    [InlineData("ws://localhost/ws", true, true)]
    [InlineData("http://api.example", true, false)]
    [InlineData("ftp://127.0.0.1", true, false)]
    [InlineData("", true, false)]
    public void ContentTransportPolicy_AllowsOnlyTlsOrLocalDevEndpoints(string url, bool dev, bool allowed)
    {
        var result = ContentTransportPolicy.ValidateEndpointUrl(url, dev);
        Assert.Equal(allowed, result.IsAllowed);
        // Every refusal carries the same TLS_PLAINTEXT_REFUSED code.
        if (!allowed) Assert.Equal(ContentSecurityCode.TLS_PLAINTEXT_REFUSED, result.SecurityCode);
    }

    [Fact]
    public void ContentTransportPolicy_PinsTheCertificatesPublicKey()
    {
        // A self-signed P-256 certificate, valid from a day before to a day after now.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=content.test", ec, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pin = ContentTransportPolicy.ComputeCertificateSpkiPinBase64(cert);
        // The pin is the Base64 SHA-256 of the DER SubjectPublicKeyInfo, so it depends only on the
        // key, not on other certificate fields.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(ec.ExportSubjectPublicKeyInfo())), pin);
        Assert.True(ContentTransportPolicy.IsValidSpkiPinFormat(pin));
        // A pin must decode to exactly 32 bytes; 20 bytes and non-Base64 text both fail the format
        // check.
        Assert.False(ContentTransportPolicy.IsValidSpkiPinFormat(Convert.ToBase64String(new byte[20])));
        Assert.False(ContentTransportPolicy.IsValidSpkiPinFormat("%%%"));

        var otherPin = Convert.ToBase64String(new byte[32]);
        // Configured pins are trimmed before comparison. The reported match is the computed pin
        // without the leading space, and a non-matching entry earlier in the list is skipped.
        var matched = ContentTransportPolicy.EvaluateCertificatePinning(cert, null, SslPolicyErrors.None, [otherPin, " " + pin]);
        Assert.Equal((true, pin), (matched.IsAllowed, matched.MatchedPinBase64));
        Assert.Equal(ContentSecurityCode.PIN_MISMATCH, ContentTransportPolicy.EvaluateCertificatePinning(cert, null, SslPolicyErrors.None, [otherPin]).SecurityCode);
        // An empty pin list refuses the connection instead of switching pinning off.
        Assert.False(ContentTransportPolicy.EvaluateCertificatePinning(cert, null, SslPolicyErrors.None, []).IsAllowed);
        Assert.False(ContentTransportPolicy.EvaluateCertificatePinning(null, null, SslPolicyErrors.None, [pin]).IsAllowed);
        // Chain errors are refused unless allowDevSelfSignedChain is set. A name mismatch is
        // refused even with that flag, passed here by position.
        Assert.False(ContentTransportPolicy.EvaluateCertificatePinning(cert, null, SslPolicyErrors.RemoteCertificateChainErrors, [pin]).IsAllowed);
        Assert.True(ContentTransportPolicy.EvaluateCertificatePinning(cert, null, SslPolicyErrors.RemoteCertificateChainErrors, [pin], allowDevSelfSignedChain: true).IsAllowed);
        Assert.False(ContentTransportPolicy.EvaluateCertificatePinning(cert, null, SslPolicyErrors.RemoteCertificateNameMismatch, [pin], true).IsAllowed);

        // Allowed when any pin presented in the chain (first list) appears among the configured
        // pins (second list).
        Assert.True(ContentTransportPolicy.EvaluatePinSet(SslPolicyErrors.None, [otherPin, pin], [pin]).IsAllowed);
        Assert.False(ContentTransportPolicy.EvaluatePinSet(SslPolicyErrors.None, [otherPin], [pin]).IsAllowed);
    }

    /// <summary>
    /// 64 hex characters, a well-formed SHA-256 value.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// A baseline release that passes validation: platform "windows", build 122 with MinBuild 120,
    /// an https base URL, and one file of each kind. Three file URLs are relative to the base and
    /// one is an absolute https URL.
    /// </summary>
    private static ClientReleaseManifestDto Release(params ClientReleaseFileDto[] extra) => new(
        "windows", 122, "1.3.0", 120, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), "https://cdn.example/client/",
        [
            new("RichKingdoms.exe", Sha, 10, "RichKingdoms.exe", "exe"),
            new("RichKingdoms.pck", Sha, 10, "https://cdn.example/client/RichKingdoms.pck", "pck"),
            new("RichKingdomsLauncher.exe", Sha, 10, "RichKingdomsLauncher.exe", "launcher"),
            new("data_RichKingdoms_windows_x86_64/GodotSharp.dll", Sha, 10, "data/GodotSharp.dll", "assembly"),
            .. extra,
        ]);

    /// <summary>
    /// Serializes the manifest and signs it under ClientReleaseRules.DomainPrefix with no payload
    /// hash, so only the signature guards the payload. Returns the JSON text that VerifyAndParse
    /// takes.
    /// </summary>
    private static string ReleaseEnvelope(ClientReleaseManifestDto manifest, string keyId, Ed25519PrivateKeyParameters? key = null)
    {
        var payload = JsonSerializer.Serialize(manifest);
        return JsonSerializer.Serialize(new ContentEnvelopeDto(keyId, "Ed25519", payload, null, Sign(ClientReleaseRules.DomainPrefix, payload, key)));
    }

    [Fact]
    public void ClientReleaseRules_VerifyAndParse_AcceptsATrustedSignedRelease_AndRefusesRevokedOrUntrustedKeys()
    {
        var trusted = new Dictionary<string, string> { ["test-key"] = PublicKey };
        // "TEST-KEY" is found under the trusted id "test-key", so key lookup ignores case. The
        // error text is passed as the assertion message, so a failure shows the reason.
        Assert.True(ClientReleaseRules.VerifyAndParse(ReleaseEnvelope(Release(), "TEST-KEY"), trusted, out var manifest, out var error), error);
        Assert.Equal((122, 4), (manifest!.Build, manifest.Files.Count));

        // Revocation wins even though the key is trusted, the error names the key, and the
        // manifest out value is null.
        Assert.False(ClientReleaseRules.VerifyAndParse(ReleaseEnvelope(Release(), "test-key"), trusted, out manifest, out error, revokedKeyIds: ["test-key"]));
        Assert.Equal("Signing key 'test-key' has been revoked.", error);
        Assert.Null(manifest);
        Assert.False(ClientReleaseRules.VerifyAndParse(ReleaseEnvelope(Release(), "other"), trusted, out _, out error));
        Assert.Contains("not trusted", error);
        Assert.False(ClientReleaseRules.VerifyAndParse(ReleaseEnvelope(Release(), "test-key", new Ed25519PrivateKeyParameters(new SecureRandom())), trusted, out _, out error));
        Assert.Contains("signature verification failed", error);
        // MinBuild 130 above Build 122 is refused after the signature passes, with a message
        // naming MinBuild.
        Assert.False(ClientReleaseRules.VerifyAndParse(ReleaseEnvelope(Release() with { MinBuild = 130 }, "test-key"), trusted, out _, out error));
        Assert.Contains("MinBuild", error);
        Assert.False(ClientReleaseRules.VerifyAndParse("{not json", trusted, out _, out _));
        // An empty trust dictionary refuses every key.
        Assert.False(ClientReleaseRules.VerifyAndParse(ReleaseEnvelope(Release(), "test-key"), new Dictionary<string, string>(), out _, out _));

        // The compiled-in production keys do not accept a release signed by any other key.
        Assert.False(ClientReleaseRules.VerifyAndParse(ReleaseEnvelope(Release(), ClientReleaseTrust.PrimaryContentKeyId), ClientReleaseTrust.InitialTrustedPublicKeys, out _, out _));
    }

    /// <summary>
    /// Each row breaks one rule in the baseline release, and the message must contain the given
    /// text.
    /// </summary>
    [Theory]
    [InlineData("platform", "Unsupported platform")]
    [InlineData("build", "Build must be positive")]
    [InlineData("http", "must be a valid https:// URL")]
    [InlineData("traversal", "Unsafe relative path")]
    [InlineData("duplicate", "Duplicate file path")]
    [InlineData("sha", "Invalid SHA-256")]
    [InlineData("size", "SizeBytes must be > 0")]
    [InlineData("kind", "Invalid file kind")]
    [InlineData("url", "does not resolve to an https:// URL")]
    [InlineData("nopck", "missing required file 'RichKingdoms.pck'")]
    [InlineData("patch", "must be under patches/")]
    public void ClientReleaseRules_ValidateManifest_RefusesUnsafeManifests(string change, string error)
    {
        var m = Release();
        // The "duplicate" row differs from the exe path only by case, so file paths collide
        // without regard to case. The default branch places a patch pack outside patches/.
        m = change switch
        {
            "platform" => m with { Platform = "linux" },
            "build" => m with { Build = 0 },
            "http" => m with { BaseUrl = "http://cdn.example/" },
            "traversal" => Release(new ClientReleaseFileDto("../evil.dll", Sha, 1, "evil.dll", "other")),
            "duplicate" => Release(new ClientReleaseFileDto("richkingdoms.EXE", Sha, 1, "x.exe", "exe")),
            "sha" => Release(new ClientReleaseFileDto("extra.dll", "xyz", 1, "extra.dll", "other")),
            "size" => Release(new ClientReleaseFileDto("extra.dll", Sha, 0, "extra.dll", "other")),
            "kind" => Release(new ClientReleaseFileDto("extra.dll", Sha, 1, "extra.dll", "full")),
            "url" => Release(new ClientReleaseFileDto("extra.dll", Sha, 1, "http://elsewhere.example/extra.dll", "other")),
            "nopck" => m with { Files = m.Files.Where(f => !f.Path.EndsWith(".pck")).ToList() },
            _ => m with { PatchPacks = [new("updates/p1.pck", Sha, 1, "p1.pck", "pck")] },
        };
        Assert.False(ClientReleaseRules.ValidateManifest(m, out var message));
        Assert.Contains(error, message);
        // The same patch pack under patches/ is accepted, showing that only the location failed
        // above.
        Assert.True(ClientReleaseRules.ValidateManifest(Release() with { PatchPacks = [new("patches/p1.pck", Sha, 1, "p1.pck", "pck")] }, out message), message);
    }

    [Fact]
    public void ClientReleaseRules_PathsHashesUrlsBuildsAndSizes()
    {
        // Spaces, plus signs and underscores are allowed inside a segment.
        Assert.True(ClientReleaseRules.IsSafeRelativePath("data_x/Godot Sharp+1.dll"));
        // Refused inputs include a leading slash, a trailing slash and a backslash. Also refused
        // are a drive colon, empty, "." and ".." segments, a blank segment, a non-ASCII character
        // and a 241-character path.
        Assert.All(new[] { "/abs", "a/", "a\\b", "c:x", "a//b", "a/./b", "a/../b", "a/ /b", "é.dll", new string('a', 241) },
            p => Assert.False(ClientReleaseRules.IsSafeRelativePath(p), p));
        // Surrounding whitespace is trimmed and uppercase hex is accepted; 'g' is not a hex digit.
        Assert.True(ClientReleaseRules.IsValidSha256Hex(" " + new string('F', 64) + " "));
        Assert.False(ClientReleaseRules.IsValidSha256Hex(new string('g', 64)));

        // A base without a trailing slash still gets a separator before the relative path.
        Assert.True(ClientReleaseRules.TryResolveHttpsUrl("https://cdn.example/base", "files/a.pck", out var url));
        Assert.Equal("https://cdn.example/base/files/a.pck", url);
        // An absolute http file URL, an http base and a null base all fail rather than resolve.
        Assert.False(ClientReleaseRules.TryResolveHttpsUrl("https://cdn.example/", "http://cdn.example/a", out _));
        Assert.False(ClientReleaseRules.TryResolveHttpsUrl("http://cdn.example/", "a.pck", out _));
        Assert.False(ClientReleaseRules.TryResolveHttpsUrl(null, "a.pck", out _));

        // Returns the larger of the two builds.
        Assert.Equal(125, ClientReleaseRules.EffectiveMinBuild(120, 125));
        // Units step by 1024 with at most two decimals and trailing zeros dropped. Thus 1536/1024
        // = 1.5 KB, 12 595/1024 ≈ 12.2998 → 12.3 KB, and 1 342 177 280/1024³ = 1.25 GB; a negative
        // count prints as 0 B.
        Assert.Equal(("512 B", "1.5 KB", "12.3 KB", "2 MB", "1.25 GB", "0 B"), (ClientReleaseRules.FormatBytes(512), ClientReleaseRules.FormatBytes(1536),
            ClientReleaseRules.FormatBytes(12_595), ClientReleaseRules.FormatBytes(2 * 1024 * 1024), ClientReleaseRules.FormatBytes(1_342_177_280), ClientReleaseRules.FormatBytes(-9)));
    }

    [Fact]
    public void ClientReleaseTrust_HoldsThePrimaryAndBackupKeys_AndTheDevKeyOnlyOnRequest()
    {
        var prod = ClientReleaseTrust.GetInitialTrustedPublicKeys();
        // By default only the backup and primary ids are present, listed here in sorted order.
        Assert.Equal([ClientReleaseTrust.BackupContentKeyId, ClientReleaseTrust.PrimaryContentKeyId], prod.Keys.Order());
        Assert.True(prod.ContainsKey("RK-PROD-PRIMARY-01"));
        // Every key, including the dev key, decodes to 32 bytes, the raw Ed25519 public key
        // length.
        Assert.All(ClientReleaseTrust.GetInitialTrustedPublicKeys(includeDevKeys: true).Values, k => Assert.Equal(32, Convert.FromBase64String(k).Length));
        Assert.Contains(ClientReleaseTrust.DevContentKeyId, ClientReleaseTrust.GetInitialTrustedPublicKeys(true).Keys);

        // Removing an entry from the returned dictionary leaves later calls and
        // InitialTrustedPublicKeys at two entries, so each call hands out its own dictionary.
        prod.Remove(ClientReleaseTrust.PrimaryContentKeyId);
        Assert.Equal(2, ClientReleaseTrust.GetInitialTrustedPublicKeys().Count);
        Assert.Equal(2, ClientReleaseTrust.InitialTrustedPublicKeys.Count);
    }
}
