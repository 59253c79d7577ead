using System;
using System.Collections.Generic;
using System.Linq;
using Kingdom.Shared.Content;
using Kingdom.Shared.Versioning;

namespace Kingdom.Client.Content
{
    /// <summary>
    /// Represents the result of validating and resolving a virtual content path.
    /// </summary>
    public record ResolvedContentPath(
        bool IsValidPath,
        string NormalizedRelativePath,
        string FallbackResPath,
        bool HasVerifiedStreamedOverride,
        string? StreamedPhysicalPath = null,
        ContentSecurityCode? SecurityCode = null,
        string? ErrorReason = null,
        string? PackId = null,
        int? PackVersion = null);

    /// <summary>
    /// Contains the centralized SPKI pins and cryptographic keys for Kingdom content security.
    /// </summary>
    public static class ContentSecurityConfig
    {
        /// <summary>
        /// Primary SHA-256 SPKI fingerprint.
        /// </summary>
        public const string PrimarySpkiPinBase64 = "BRmY/n5TTRn3f4ZqmbU6qQJgCY3l2OD2F4ivcv9WO08=";

        /// <summary>
        /// Primary SHA-256 SPKI fingerprint for client pinning.
        /// </summary>
        public const string CurrentSpkiPin = PrimarySpkiPinBase64;

        /// <summary>
        /// Backup SHA-256 SPKI fingerprint used during certificate rotations.
        /// </summary>
        public const string BackupSpkiPin = "7qW9xZ2mN4pL8vR1yT6uI0oP3aS5dF7gH9jK2lM4nB8=";

        /// <summary>
        /// Intermediate CA SHA-256 SPKI fingerprint.
        /// </summary>
        public const string IntermediateCaSpkiPin = "y7xVm0TVJ+52sN32w62+x97/M1u7h3X8vK2pL9wQ4rE=";

        /// <summary>
        /// SHA-256 SPKI fingerprints of the edge intermediate CAs.
        /// </summary>
        public static readonly string[] CloudflareEdgeCaSpkiPins = new[]
        {
            "hxqRlPTu1bMS/0DITB1SSu0vd4u/8l8TjPgfaAp63Gc=",
            "Vfd95BwDeSQo+NUYxVEEIlvkOlWY2SalKK1lPhzOx78=",
            "QXnt2YHvdHR3tJYmQIr0Paosp6t/nggsEGD4QJZ3Q0g=",
            "mEflZT5enoR1FuXLgYYGqnVEoZvmf9c2bVBpiOjYQ0c=",
            "K87oWBWM9UZfyddvDfoxL+8lpNyoUB2ptGtn0fv6G2Q=",
            "C5+lpZ7tcVwmwQIMcRtPbsQtWLABXhQzejna0wHFr8M=",
            "diGVwiVYbubAI3RW4hB9xU8e/CH2GnkuvVFZE8zmgzI=",
            "K89VOmb1cJAN3TK6bf4ezAbJGC1mLcG2Dh97dnwr3VQ=",
            "G/ANXI8TwJTdF+AFBM8IiIUPEv0Gf6H5LA/b9guG4yE=",
            "0cRTd+vc1hjNFlHcLgLCHXUeWqn80bNDH/bs9qMTSPo=",
            "oyD01TTXvpfBro3QSZc1vIlcMjrdLTiL/M9mLCPX+Zo="
        };

        // Thread-safe dynamic whitelist for pins taken from verified keyring records.
        private static readonly object PinLock = new object();
        private static readonly HashSet<string> DynamicKeyringPins = new(StringComparer.Ordinal);

        // Content-signing keys.
        // Primary key signs the content manifests;
        // backup key allows content-signing key rotation.
        public const string PrimaryContentKeyId = "rk-prod-primary-01";
        public const string PrimaryContentPublicKeyBase64 = "LQc7juBfy+GZgECFCBf+PWOotj2oNieZPboiPG/wD90=";

        public const string BackupContentKeyId = "rk-prod-backup-01";
        public const string BackupContentPublicKeyBase64 = "eVztwpfOAo2v1+V9oxajqLKEDHqVd+CgsQpzgKhcSZA=";

        /// <summary>
        /// Indicates whether this assembly was compiled as a debug build.
        /// </summary>
        public static bool IsDevBuild
        {
#if DEBUG
            get => true;
#else
            get => false;
#endif
        }

        /// <summary>
        /// Determines the active environment tier based on whether the game is Debug or Release.
        /// </summary>
        public static string ExpectedEnvironment => IsDevBuild ? "dev" : "prod";

        /// <summary>
        /// Retrieves the compiled signing public keys for the active execution environment.
        /// </summary>
        public static Dictionary<string, string> GetInitialTrustedPublicKeys()
        {
            return ClientReleaseTrust.GetInitialTrustedPublicKeys(IsDevBuild);
        }

        /// <summary>
        /// Retrieves the combined list of SPKI pins (static pins + edge CAs + dynamic verified pins).
        /// </summary>
        public static IReadOnlyCollection<string> GetActiveSpkiPins()
        {
            lock (PinLock)
            {
                var pins = new HashSet<string>(StringComparer.Ordinal)
                {
                    PrimarySpkiPinBase64,
                    BackupSpkiPin,
                    IntermediateCaSpkiPin
                };

                foreach (var pin in CloudflareEdgeCaSpkiPins)
                {
                    pins.Add(pin);
                }

                foreach (var pin in DynamicKeyringPins)
                {
                    pins.Add(pin);
                }

                return pins.ToList();
            }
        }

        /// <summary>
        /// Safely registers SPKI pins extracted from a verified remote zero-trust keyring.
        /// </summary>
        public static int AddVerifiedKeyringPins(IEnumerable<string>? additionalPins)
        {
            if (additionalPins == null) return 0;

            int added = 0;
            lock (PinLock)
            {
                foreach (var pin in additionalPins)
                {
                    if (string.IsNullOrWhiteSpace(pin)) continue;
                    var normalized = pin.Trim();
                    if (ContentTransportPolicy.IsValidSpkiPinFormat(normalized))
                    {
                        if (DynamicKeyringPins.Add(normalized))
                        {
                            added++;
                        }
                    }
                }
            }
            return added;
        }
    }
}
