using System.Buffers.Binary;
using System.Linq;

namespace Kingdom.Shared.Content;

/// <summary>
/// Result of a safe decode operation: Success or a security-violation reason.
/// </summary>
public record SafeDecodeResult<T>(
    bool IsSuccess,
    T? Value,
    ContentSecurityCode? SecurityCode = null,
    string? ErrorReason = null);

/// <summary>
/// Image header information extracted from file bytes (without full decode).
/// </summary>
public record ImageHeaderInfo(
    string Format,
    int Width,
    int Height,
    long EstimatedRgbaBytes);

/// <summary>
/// WAV/PCMオーディオのヘッダー情報。
/// </summary>
public record WavPcm16HeaderInfo(
    int Channels,
    int SampleRate,
    int BitsPerSample,
    int DataOffset,
    int DataSizeBytes,
    double DurationSeconds);

/// <summary>
/// Ogg/Vorbis オーディオのメタ情報。
/// </summary>
public record OggVorbisHeaderInfo(
    int Channels,
    int SampleRate,
    long FileSizeBytes,
    double EstimatedDurationSeconds);
