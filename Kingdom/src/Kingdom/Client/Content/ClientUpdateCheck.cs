using System;
using System.Linq;
using System.Threading.Tasks;

namespace Kingdom.Client.Content
{
    /// <summary>
    /// One client-update check (login button, in-game modal or background timer) against the
    /// signed release the server advertises. Checks share one gate: one at a time, and none within
    /// a few seconds of the last.
    /// </summary>
    public static class ClientUpdateCheck
    {
        private const int InstalledBuild = Kingdom.Shared.Versioning.VersionInfo.ClientBuild;
        private static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(10);

        private static bool _running;
        private static DateTime _lastCompletedUtc = DateTime.MinValue;

        public enum Outcome
        {
            UpToDate,
            NoRelease,
            Available,
            Required,
            Failed,
        }

        public sealed class Result
        {
            public Outcome Outcome { get; init; }
            public int LatestBuild { get; init; }
            public int MinBuild { get; init; }
            /// <summary>Version string of the verified release; empty when there is none.</summary>
            public string Version { get; init; } = string.Empty;
            /// <summary>Size of every file the release lists; null when there is no verified release.</summary>
            public long? EstimatedDownloadBytes { get; init; }
            /// <summary>Failure code from the network client (e.g. NETWORK, TIMEOUT, SIG_INVALID).</summary>
            public string FailureReason { get; init; } = string.Empty;
        }

        public static bool CanCheckNow => !_running && DateTime.UtcNow - _lastCompletedUtc >= MinInterval;

        public static void MarkStarted() => _running = true;

        public static void MarkCompleted()
        {
            _running = false;
            _lastCompletedUtc = DateTime.UtcNow;
        }

        public static async Task<Result> RunAsync()
        {
            var client = NetworkClient.Instance;
            if (client == null) return new Result { Outcome = Outcome.Failed, FailureReason = "NO_CLIENT" };

            var info = await client.CheckClientUpdateAsync();
            if (info == null)
            {
                return new Result
                {
                    Outcome = Outcome.Failed,
                    FailureReason = client.LastClientUpdateCheckFailure ?? string.Empty,
                };
            }

            var response = info.Response;
            if (!response.HasRelease)
            {
                return new Result { Outcome = Outcome.NoRelease, LatestBuild = response.LatestBuild, MinBuild = response.MinBuild };
            }

            var manifest = info.VerifiedManifest;
            long? size = null;
            if (manifest != null)
            {
                long total = (manifest.Files?.Sum(f => f.SizeBytes) ?? 0) + (manifest.PatchPacks?.Sum(f => f.SizeBytes) ?? 0);
                if (total > 0) size = total;
            }

            int latest = response.LatestBuild > 0 ? response.LatestBuild : manifest?.Build ?? 0;
            Outcome outcome = response.UpdateRequired || response.MinBuild > InstalledBuild
                ? Outcome.Required
                : response.UpdateAvailable && latest > InstalledBuild
                    ? Outcome.Available
                    : Outcome.UpToDate;

            return new Result
            {
                Outcome = outcome,
                LatestBuild = latest,
                MinBuild = response.MinBuild,
                Version = manifest?.Version ?? string.Empty,
                EstimatedDownloadBytes = size,
            };
        }
    }
}
