/*
 * Checks the content-pack safety layer. ZipInspector validates an uploaded archive against its
 * pack.json manifest, and SafeContentDecoders parses JSON, CSV, localised strings, BBCode, image
 * and audio headers, and content paths within fixed limits. Fixtures are built in memory: PackJson
 * writes a manifest with each file's path, size and SHA-256, Zip writes a real archive from name
 * and byte pairs, and Wav and Ogg write minimal audio headers field by field. Each failure test
 * asserts both the ContentSecurityCode and a fragment of the reason text, so changing either one
 * fails here.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Kingdom.Shared.Content;
using Xunit;

namespace Kingdom.Tests.Shared;

public class ContentDecodingTests
{
    /// <summary>
    /// The image test expects to read this fixture as a 100 by 50 png; the archive tests also use
    /// it as the bytes of art/icon.png.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 100, 0, 0, 0, 50];
    private static readonly byte[] Cards = Encoding.UTF8.GetBytes("""{"cards":[1,2,3]}""");

    /// <summary>
    /// The manifest hashes come from ZipInspector's own helper, so they match what Inspect computes
    /// for the same bytes.
    /// </summary>
    private static byte[] PackJson(params (string Path, byte[] Data)[] files) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        packId = "base",
        version = 1,
        files = files.Select(f => new { path = f.Path, sizeBytes = f.Data.Length, sha256 = ZipInspector.ComputeSha256Hex(f.Data), contentType = "" }),
    });

    private static MemoryStream Zip(params (string Name, byte[] Data)[] entries)
    {
        var ms = new MemoryStream();
        // ZipArchive writes its central directory when disposed, so this block has to close before
        // the stream is rewound; leaveOpen keeps the MemoryStream usable after that.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, data) in entries)
            {
                var entry = zip.CreateEntry(name);
                // A name ending in "@link" is written as a Unix symbolic link.
                if (name.EndsWith("@link")) entry.ExternalAttributes = unchecked((int)0xA1FF0000);
                using var s = entry.Open();
                s.Write(data);
            }
        }
        // Rewinds the stream so Inspect reads from the first byte.
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public void ZipInspector_AcceptsAPackWhoseFilesMatchItsManifest()
    {
        var packJson = PackJson(("data/cards.json", Cards), ("art/icon.png", Png));
        using var zip = Zip(("pack.json", packJson), ("data/cards.json", Cards), ("art/icon.png", Png));

        // The expected manifest hash is given in upper case and is still accepted, so the hex
        // comparison ignores case.
        var result = ZipInspector.Inspect(zip, expectedFilesManifestSha256: ZipInspector.ComputeSha256Hex(packJson).ToUpperInvariant());
        Assert.True(result.IsValid, result.Reason);
        // FileCount is 2 because pack.json itself is not counted, and the byte total covers only
        // the two listed files.
        Assert.Equal((2, (long)(Cards.Length + Png.Length), "base"), (result.FileCount, result.TotalUncompressedBytes, result.PackManifest!.PackId));
        Assert.Equal(ZipInspector.ComputeSha256Hex(packJson), result.PackJsonSha256);
        var icon = result.Files!.Single(f => f.Path == "art/icon.png");
        Assert.Equal((ContentAssetCategory.Art, "image/png", ZipInspector.ComputeSha256Hex(Png)), (icon.Category, icon.ContentType, icon.Sha256));

        // The first Inspect read the stream to its end, so it is rewound; passing a different
        // expected hash then gives HASH_MISMATCH.
        zip.Position = 0;
        Assert.Equal(ContentSecurityCode.HASH_MISMATCH, ZipInspector.Inspect(zip, expectedFilesManifestSha256: new string('0', 64)).SecurityCode);
    }

    [Theory]
    [InlineData("traversal", ContentSecurityCode.ZIP_UNSAFE, "traversal")]
    [InlineData("absolute", ContentSecurityCode.ZIP_UNSAFE, "leading slash")]
    [InlineData("bomb", ContentSecurityCode.ZIP_UNSAFE, "compression ratio")]
    [InlineData("duplicate", ContentSecurityCode.ZIP_UNSAFE, "Duplicate ZIP entry")]
    [InlineData("symlink", ContentSecurityCode.ZIP_UNSAFE, "symbolic link")]
    [InlineData("directory", ContentSecurityCode.ZIP_UNSAFE, "'data/'")]
    [InlineData("exe", ContentSecurityCode.DISALLOWED_TYPE, "not on the content allow-list")]
    [InlineData("disguised", ContentSecurityCode.MAGIC_MISMATCH, "magic bytes")]
    [InlineData("nopack", ContentSecurityCode.FILESET_MISMATCH, "missing required root 'pack.json'")]
    [InlineData("extra", ContentSecurityCode.FILESET_MISMATCH, "undeclared extra file")]
    [InlineData("missing", ContentSecurityCode.FILESET_MISMATCH, "missing from the ZIP")]
    [InlineData("size", ContentSecurityCode.HASH_MISMATCH, "does not match 'pack.json' declared size")]
    [InlineData("entries", ContentSecurityCode.ZIP_UNSAFE, "entry count")]
    [InlineData("entrysize", ContentSecurityCode.ZIP_UNSAFE, "per-entry uncompressed size")]
    [InlineData("notzip", ContentSecurityCode.ZIP_UNSAFE, "'PK' signature")]
    public void ZipInspector_FailsClosedOnUnsafeArchives(string kind, ContentSecurityCode code, string reason)
    {
        // Every case starts from a manifest that declares only data/cards.json, so each archive
        // differs from a valid one in a single way.
        var pack = ("pack.json", PackJson(("data/cards.json", Cards)));
        var limits = new ZipInspectionLimits();
        // In the bomb case, 1 MiB of spaces compresses to very few bytes and trips the ratio
        // check. The size case keeps the declared name but carries longer content. The entries and
        // entrysize cases fall to the default, a valid archive.
        MemoryStream zip = kind switch
        {
            "traversal" => Zip(pack, ("../cards.json", Cards)),
            "absolute" => Zip(pack, ("/etc/cards.json", Cards)),
            "bomb" => Zip(pack, ("data/cards.json", Encoding.UTF8.GetBytes(new string(' ', 1 << 20)))),
            "duplicate" => Zip(pack, ("data/cards.json", Cards), ("data/cards.json", Cards)),
            "symlink" => Zip(pack, ("data/cards.json@link", Cards)),
            "directory" => Zip(pack, ("data/", [])),
            "exe" => Zip(pack, ("tools/run.exe", "MZ"u8.ToArray())),
            "disguised" => Zip(pack, ("art/icon.png", "MZ\x90\0\x03\0\0\0"u8.ToArray())),
            "nopack" => Zip(("data/cards.json", Cards)),
            "extra" => Zip(pack, ("data/cards.json", Cards), ("data/more.json", Cards)),
            "missing" => Zip(pack),
            "size" => Zip(pack, ("data/cards.json", Encoding.UTF8.GetBytes("""{"cards":[1,2,3,4]}"""))),
            "notzip" => new MemoryStream(Encoding.UTF8.GetBytes("this is plainly not a zip archive")),
            _ => Zip(pack, ("data/cards.json", Cards)),
        };
        // pack.json plus cards.json is two entries, over a limit of 1; the 17-byte cards file is
        // over a per-entry limit of 4.
        if (kind == "entries") limits.MaxEntries = 1;
        if (kind == "entrysize") limits.MaxEntryUncompressedBytes = 4;

        var result = ZipInspector.Inspect(zip, limits);
        Assert.False(result.IsValid);
        Assert.Equal(code, result.SecurityCode);
        Assert.Contains(reason, result.Reason);
    }

    /// <summary>
    /// Nine path segments pass and ten fail. Dot segments, empty segments, drive letters,
    /// backslashes, upper case, a trailing dot, leading spaces and tabs are all refused.
    /// </summary>
    [Theory]
    [InlineData("data/cards.json", true)]
    [InlineData("a/b/c/d/e/f/g/h/i.json", true)]
    [InlineData("a/b/c/d/e/f/g/h/i/j.json", false)]
    [InlineData("data/../cards.json", false)]
    [InlineData("data//cards.json", false)]
    [InlineData("c:/cards.json", false)]
    [InlineData("data\\cards.json", false)]
    [InlineData("Data/Cards.json", false)]
    [InlineData("data/cards.json.", false)]
    [InlineData(" data/cards.json", false)]
    [InlineData("data/./cards.json", false)]
    [InlineData("data/\tcards.json", false)]
    [InlineData("", false)]
    public void ZipInspector_ValidateRelativePath_RefusesAnythingThatCouldEscapeOrAlias(string path, bool ok)
    {
        Assert.Equal(ok, ZipInspector.ValidateRelativePath(path, out var normalized, out var failure));
        // On success the normalized path is the input unchanged, and the failure text is empty.
        Assert.Equal(ok ? path : "", normalized);
        Assert.Equal(ok, failure == "");
        // A 201-character path is refused for length alone.
        Assert.False(ZipInspector.ValidateRelativePath(new string('a', 201), out _, out _));
    }

    public class Sample
    {
        public string Name { get; set; } = "";
        public List<int> Values { get; set; } = [];
    }

    [Fact]
    public void SafeContentDecoders_TryParseStrictJson_ParsesKnownShapes_AndRefusesEverythingElse()
    {
        // Property names match regardless of case ("VALUES"), and the underscore-prefixed "_note"
        // key is skipped rather than refused.
        var ok = SafeContentDecoders.TryParseStrictJson<Sample>("""{"_note":"x","name":"a","VALUES":[1,2]}"""u8);
        Assert.True(ok.IsSuccess, ok.ErrorReason);
        Assert.Equal("a", ok.Value!.Name);
        Assert.Equal([1, 2], ok.Value.Values);

        // Forty nested arrays go past the parser's depth limit.
        string deep = "{\"values\":" + new string('[', 40) + new string(']', 40) + "}";
        // Each bad input has to fail with DECODE_LIMIT and the listed reason; trailing commas and
        // comments count as parse errors.
        foreach (var (json, reason) in new[]
                 {
                     ("""{"name":"a","extra":1}""", "Unmapped JSON property 'extra'"),
                     ("""{"$type":"Evil","name":"a"}""", "Forbidden polymorphic"),
                     (deep, "depth"),
                     ("""{"name":"a",}""", "parse error"),
                     ("""{"name":"a"} // note""", "parse error"),
                     ("", "empty"),
                 })
        {
            var bad = SafeContentDecoders.TryParseStrictJson<Sample>(Encoding.UTF8.GetBytes(json));
            Assert.False(bad.IsSuccess, json);
            Assert.Equal(ContentSecurityCode.DECODE_LIMIT, bad.SecurityCode);
            Assert.Contains(reason, bad.ErrorReason);
        }

        Assert.Contains("Invalid UTF-8", SafeContentDecoders.TryParseStrictJson<Sample>(new byte[] { 0x7B, 0xC3, 0x28, 0x7D }).ErrorReason);
        // The optional validator returns an (ok, reason) pair, and its reason is passed through as
        // the error.
        Assert.Contains("no name", SafeContentDecoders.TryParseStrictJson<Sample>("""{"name":""}"""u8, s => (s.Name != "", "no name")).ErrorReason);
        // An object target is refused, because parsing needs a concrete type.
        Assert.Contains("concrete", SafeContentDecoders.TryParseStrictJson<object>("{}"u8).ErrorReason);
    }

    [Fact]
    public void SafeContentDecoders_TryParseBoundedCsv_HandlesQuotes_AndEnforcesItsLimits()
    {
        // CRLF and LF both end rows, the blank line is dropped, a quoted comma stays in its cell,
        // and doubled quotes become one quote.
        var csv = SafeContentDecoders.TryParseBoundedCsv("id,text\r\n\"a,1\",\"say \"\"hi\"\"\"\n\n7,x"u8);
        Assert.True(csv.IsSuccess, csv.ErrorReason);
        Assert.Equal(new[] { new[] { "id", "text" }, ["a,1", "say \"hi\""], ["7", "x"] }, csv.Value!.Select(r => r.ToArray()));

        Assert.Contains("unclosed quoted field", SafeContentDecoders.TryParseBoundedCsv("a,\"b"u8).ErrorReason);
        Assert.Contains("unescaped quote", SafeContentDecoders.TryParseBoundedCsv("a,b\"c"u8).ErrorReason);
        Assert.Contains("column limit", SafeContentDecoders.TryParseBoundedCsv("a,b,c"u8, maxColumns: 2).ErrorReason);
        Assert.Contains("row limit", SafeContentDecoders.TryParseBoundedCsv("a\nb\n"u8, maxRows: 1).ErrorReason);
        Assert.Contains("cell exceeds", SafeContentDecoders.TryParseBoundedCsv("abcdef"u8, maxCellChars: 5).ErrorReason);
        // Empty input is a failure, not an empty table.
        Assert.False(SafeContentDecoders.TryParseBoundedCsv([]).IsSuccess);
    }

    [Fact]
    public void SafeContentDecoders_LocalisedTextKeepsItsPlaceholders_AndBbCodeIsSanitised()
    {
        // The placeholders may come in a different order, as long as the set matches.
        Assert.Equal("Bonjour {name}, {count} !", SafeContentDecoders.ValidateLocalizationStringOrFallback("k", "Bonjour {name}, {count} !", "Hello {count} {name}", out var bad, out _));
        Assert.False(bad);
        // {nom} does not match {name}, so the source text is returned and the bad flag is set.
        Assert.Equal("Hello {name}", SafeContentDecoders.ValidateLocalizationStringOrFallback("k", "Bonjour {nom}", "Hello {name}", out bad, out var why));
        Assert.True(bad);
        Assert.Contains("placeholder set", why);
        // An unbalanced brace makes the translation malformed, and the fallback is used.
        Assert.Equal("Hello", SafeContentDecoders.ValidateLocalizationStringOrFallback("k", "Bonjour {{name}", "Hello", out bad, out why));
        Assert.Contains("malformed", why);
        // A 5000-character translation is over the 4 KB cap.
        Assert.Equal("Hello", SafeContentDecoders.ValidateLocalizationStringOrFallback("k", new string('x', 5000), "Hello", out bad, out why));
        Assert.Contains("4 KB", why);
        // An empty translation silently falls back, without being flagged as bad.
        Assert.Equal("Hello", SafeContentDecoders.ValidateLocalizationStringOrFallback("k", "", "Hello", out bad, out _));
        Assert.False(bad);

        // The url tag is removed but its text is kept, b and color survive, and the unknown
        // [script] tag has its opening bracket escaped as [lb].
        Assert.Equal("[b]Hi[/b] link [color=#ff0000]red[/color] [lb]script]",
            SafeContentDecoders.SanitizeBbCode("[b]Hi[/b] [url=https://x.example]link[/url] [color=#ff0000]red[/color] [script]"));
        Assert.Equal("", SafeContentDecoders.SanitizeBbCode(null!));
    }

    [Fact]
    public void SafeContentDecoders_InspectImageAndAudioHeaders_WithinTheirCaps()
    {
        Assert.Equal(new ImageHeaderInfo("png", 100, 50, 20_000), SafeContentDecoders.TryInspectImageHeader(Png).Value);
        var huge = (byte[])Png.Clone();
        // Writes 3000 big-endian at offset 16; the result still passes on desktop but goes over
        // the mobile cap, giving DECODE_LIMIT.
        BinaryPrimitives.WriteInt32BigEndian(huge.AsSpan(16), 3000);
        Assert.True(SafeContentDecoders.TryInspectImageHeader(huge).IsSuccess);
        Assert.Equal(ContentSecurityCode.DECODE_LIMIT, SafeContentDecoders.TryInspectImageHeader(huge, isMobilePlatform: true).SecurityCode);
        // A GIF header is refused with MAGIC_MISMATCH.
        Assert.Equal(ContentSecurityCode.MAGIC_MISMATCH, SafeContentDecoders.TryInspectImageHeader("GIF89a......................"u8).SecurityCode);

        // Worked example: 1600 data bytes / (8000 Hz × 1 channel × 2 bytes) = 0.1 s, with the data
        // starting at offset 44.
        Assert.Equal(new WavPcm16HeaderInfo(1, 8000, 16, 44, 1600, 0.1), SafeContentDecoders.TryInspectWavPcm16Header(Wav(1, 8000, 16, 1600)).Value);
        // Stereo at 24 bits is outside the allowed PCM16 bounds.
        Assert.Contains("out of bounds", SafeContentDecoders.TryInspectWavPcm16Header(Wav(2, 8000, 24, 1600)).ErrorReason);
        // Cutting the 1644-byte file to 100 bytes leaves the declared data truncated.
        Assert.Contains("truncated", SafeContentDecoders.TryInspectWavPcm16Header(Wav(1, 8000, 16, 1600)[..100]).ErrorReason);
        // Sixty-four zero bytes carry no RIFF tag.
        Assert.Equal(ContentSecurityCode.MAGIC_MISMATCH, SafeContentDecoders.TryInspectWavPcm16Header(new byte[64]).SecurityCode);

        var ogg = Ogg(channels: 2, rate: 44_100, granule: 88_200);
        // Worked example: 88,200 granules / 44,100 Hz = 2.0 s, and the reported size is the whole
        // buffer length.
        Assert.Equal(new OggVorbisHeaderInfo(2, 44_100, ogg.Length, 2.0), SafeContentDecoders.TryInspectOggVorbisHeader(ogg).Value);
        // 8000 × 200 granules at 8000 Hz is 200 s, which is over the maximum length.
        Assert.Contains("exceeds max", SafeContentDecoders.TryInspectOggVorbisHeader(Ogg(1, 8000, 8000L * 200)).ErrorReason);
        // Three channels is outside the accepted range.
        Assert.Contains("out of bounds", SafeContentDecoders.TryInspectOggVorbisHeader(Ogg(3, 44_100, 1)).ErrorReason);
    }

    private static byte[] Wav(short channels, int rate, short bits, int dataBytes)
    {
        // Writes the standard 44-byte RIFF/WAVE header with PCM format 1. The byte-rate and
        // block-align fields are left at zero.
        var b = new byte[44 + dataBytes];
        "RIFF"u8.CopyTo(b);
        // The RIFF size is the rest of the file after this field: 36 header bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), 36 + dataBytes);
        "WAVEfmt "u8.CopyTo(b.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(22), channels);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(24), rate);
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(34), bits);
        "data"u8.CopyTo(b.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(40), dataBytes);
        return b;
    }

    /// <summary>One Ogg page whose granule position gives the length, carrying a Vorbis id header.</summary>
    private static byte[] Ogg(byte channels, int rate, long granule)
    {
        var b = new byte[64];
        "OggS"u8.CopyTo(b);
        // The granule position sits at offset 6 of the Ogg page header. The Vorbis identification
        // packet is written at offset 28, with channels at 39 and rate at 40.
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(6), granule);
        "\x01vorbis"u8.CopyTo(b.AsSpan(28));
        b[39] = channels;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(40), rate);
        return b;
    }

    [Theory]
    [InlineData("res://data/cards.json", "data/cards.json", null)]
    [InlineData("/localization/en.csv", "localization/en.csv", null)]
    [InlineData("user://content/cards.json", "", ContentSecurityCode.DISALLOWED_TYPE)]
    [InlineData("models/castle.glb", "", ContentSecurityCode.DISALLOWED_TYPE)]
    [InlineData("data/tool.dll", "", ContentSecurityCode.DISALLOWED_TYPE)]
    [InlineData("res://../secrets.json", "", ContentSecurityCode.ZIP_UNSAFE)]
    [InlineData(" ", "", ContentSecurityCode.DISALLOWED_TYPE)]
    public void SafeContentDecoders_TryNormalizeContentPath_MapsLogicalPathsIntoTheContentRoot(string path, string normalized, ContentSecurityCode? code)
    {
        // Success is expected exactly when no error code is given; on failure the normalized path
        // is empty and the error code is set.
        Assert.Equal(code == null, SafeContentDecoders.TryNormalizeContentPath(path, out var result, out var error, out _));
        Assert.Equal((normalized, code), (result, error));
    }
}
