using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Kingdom.Client.Security;

/// <summary>
/// Raises an event when a secure value's integrity checksum fails.
/// </summary>
public static class MemoryTamperDetector
{
    /// <summary>
    /// Subscribers receive a single formatted message naming the variable and the details.
    /// </summary>
    public static event Action<string>? OnTamperingDetected;

    public static void TriggerTamperAlert(string variableName, string details)
    {
        OnTamperingDetected?.Invoke($"Memory Tampering Detected on '{variableName}': {details}");
    }
}

/// <summary>
/// Secure 32-bit integer wrapper storing the value under a random XOR mask together with an integrity canary checksum.
/// </summary>
public struct SecureInt
{
    /// <summary>
    /// One salt per process is shared by every SecureInt. Each instance's mask is its own random
    /// number XORed with this salt.
    /// </summary>
    private static readonly int GlobalSalt = Random.Shared.Next(0x10000000, int.MaxValue);
    private readonly int _mask;
    private int _maskedValue;
    private int _canary;

    public SecureInt(int initialValue)
    {
        // Random.Next's upper bound is exclusive, so the random part lies in [0x10000,
        // 0x0FFFFFFE].
        _mask = Random.Shared.Next(0x00010000, 0x0FFFFFFF) ^ GlobalSalt;
        _maskedValue = initialValue ^ _mask;
        // The canary is kept from the masked value, not the plain one, so it reveals nothing
        // beyond what the masked field already holds.
        _canary = ~(_maskedValue ^ 0x5A5A5A5A);
    }

    public int Value
    {
        get
        {
            int unmasked = _maskedValue ^ _mask;
            int expectedCanary = ~(_maskedValue ^ 0x5A5A5A5A);

            // A default instance has every field zero; it is recognised here and reads as 0
            // without raising the alert.
            if (_mask == 0 && _maskedValue == 0 && _canary == 0)
                return 0;

            if (_canary != expectedCanary)
            {
                MemoryTamperDetector.TriggerTamperAlert("SecureInt", "Canary checksum mismatch! Memory was modified externally.");
                // On a mismatch the getter reports the problem and yields 0 instead of the stored
                // value.
                return 0;
            }

            return unmasked;
        }
        set
        {
            _maskedValue = value ^ _mask;
            _canary = ~(_maskedValue ^ 0x5A5A5A5A);
        }
    }

    public static implicit operator int(SecureInt s) => s.Value;
    /// <summary>
    /// Every conversion from int builds a new instance with a fresh mask.
    /// </summary>
    public static implicit operator SecureInt(int v) => new(v);

    public override string ToString() => Value.ToString();
}

/// <summary>
/// Secure 64-bit floating-point (double) wrapper using IEEE-754 bit-level XOR masking.
/// Ensures zero precision loss.
/// </summary>
public struct SecureDouble
{
    /// <summary>
    /// The high 32 bits come from a bounded positive draw and the low 32 bits from a full draw. The
    /// cast to uint keeps the low half from sign-extending into the high half.
    /// </summary>
    private static readonly long GlobalSalt = ((long)Random.Shared.Next(0x10000000, int.MaxValue) << 32) | (uint)Random.Shared.Next();
    private readonly long _mask;
    private long _maskedBits;
    private long _canary;

    public SecureDouble(double initialValue)
    {
        _mask = ((long)Random.Shared.Next(0x00010000, 0x0FFFFFFF) << 32 | (uint)Random.Shared.Next()) ^ GlobalSalt;
        SetNoLock(initialValue);
    }

    public double Value
    {
        get
        {
            long bits = _maskedBits ^ _mask;
            long expectedCanary = ~(_maskedBits ^ 0x5A5A5A5A5A5A5A5A);

            if (_mask == 0 && _maskedBits == 0 && _canary == 0)
                return 0.0;

            if (_canary != expectedCanary)
            {
                MemoryTamperDetector.TriggerTamperAlert("SecureDouble", "Canary checksum mismatch! Memory was altered by a trainer or debugger.");
                return 0.0;
            }

            // Masking works on the raw IEEE-754 bits, so any double round-trips exactly, including
            // NaN payloads and negative zero.
            return BitConverter.Int64BitsToDouble(bits);
        }
        set => SetNoLock(value);
    }

    private void SetNoLock(double v)
    {
        long bits = BitConverter.DoubleToInt64Bits(v);
        _maskedBits = bits ^ _mask;
        _canary = ~(_maskedBits ^ 0x5A5A5A5A5A5A5A5A);
    }

    public static implicit operator double(SecureDouble s) => s.Value;
    public static implicit operator SecureDouble(double v) => new(v);

    /// <summary>
    /// "N0" rounds to a whole number with group separators in the current culture; in en-US, 1234.5
    /// becomes "1,235".
    /// </summary>
    public override string ToString() => Value.ToString("N0");
}
