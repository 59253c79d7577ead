/*
 * Carries the outcome of a content sync at launch as an immutable object whose init-only
 * properties are set once at construction: success, cached-fallback and update-required flags,
 * pack IDs grouped by outcome, offline permission, and an optional error code and message.
 */
using System;
using System.Collections.Generic;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content
{
    public sealed class ContentLaunchSyncResult
    {
        public bool Succeeded { get; init; }

        public bool UsedCachedFallback { get; init; }

        public bool UpdateRequired { get; init; }

        public int RequiredClientBuild { get; init; }

        public int ManifestVersion { get; init; }

        /// <summary>
        /// Each pack-ID list defaults to an empty array, so readers get an empty list rather than
        /// null unless an initializer assigns null.
        /// </summary>
        public IReadOnlyList<string> InstalledPackIds { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> SkippedUpToDatePackIds { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> DeferredOptionalPackIds { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> FailedSoftPackIds { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> DeactivatedStalePackIds { get; init; } = Array.Empty<string>();

        public BinaryUpdateLinksDto? BinaryUpdateLinks { get; init; }

        public bool IsOfflineAllowed { get; init; }

        public string? OfflineBannerText { get; init; }

        public ContentSecurityCode? ErrorCode { get; init; }

        public string? ErrorMessage { get; init; }
    }
}
