// Plain stand-in of the Godot 4 engine API, written for this project (headless; see README).
using System;

namespace Godot;

public class AudioStream : Resource
{
    public double GetLength() => StreamLength();

    internal virtual double StreamLength() => 0;
}

public class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long
    {
        Format8Bits = 0,
        Format16Bits = 1,
    }

    public byte[] Data { get; set; } = Array.Empty<byte>();
    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }

    internal override double StreamLength()
    {
        if (MixRate <= 0) return 0;
        long frames = (Data?.Length ?? 0) / (Format == FormatEnum.Format16Bits ? 2 : 1) / (Stereo ? 2 : 1);
        return (double)frames / MixRate;
    }
}

public class AudioStreamOggVorbis : AudioStream
{
    private double _length;

    // Reads the Vorbis identification header (sample rate) and the last page's granule position
    // (samples per channel); the audio itself is not decoded.
    public static AudioStreamOggVorbis LoadFromBuffer(byte[] streamData)
    {
        int sampleRate = 0;
        long lastGranule = 0;
        int at = 0;
        while (streamData != null && at + 27 <= streamData.Length)
        {
            if (streamData[at] != 'O' || streamData[at + 1] != 'g' || streamData[at + 2] != 'g' || streamData[at + 3] != 'S') break;
            long granule = BitConverter.ToInt64(streamData, at + 6);
            int segments = streamData[at + 26];
            int body = at + 27 + segments;
            if (body > streamData.Length) break;
            int bodyLength = 0;
            for (int i = 0; i < segments; i++) bodyLength += streamData[at + 27 + i];
            if (body + bodyLength > streamData.Length) break;
            if (sampleRate == 0 && bodyLength >= 16 && streamData[body] == 1 && System.Text.Encoding.ASCII.GetString(streamData, body + 1, 6) == "vorbis")
            {
                sampleRate = BitConverter.ToInt32(streamData, body + 12);
            }
            if (granule > 0) lastGranule = granule;
            at = body + bodyLength;
        }
        if (sampleRate <= 0)
        {
            GD.PushError("AudioStreamOggVorbis.LoadFromBuffer: the data is not an Ogg Vorbis stream.");
            return null;
        }
        return new AudioStreamOggVorbis { _length = (double)lastGranule / sampleRate };
    }

    internal override double StreamLength() => _length;
}
