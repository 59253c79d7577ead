using System.Collections.Generic;
using Kingdom.Shared.Content;

namespace Kingdom.Client.Content
{
    /// <summary>Result of diffing the content manifest against the installed packs.</summary>
    public record ContentUpdatePlan(
        int ManifestVersion,
        string ContentBaseUrl,
        /// <summary>Mandatory or soft packs the client must (re)install now.</summary>
        IReadOnlyList<ContentPackEntryDto> RequiredAndSoftPacksToInstall,
        /// <summary>Optional packs: verify + stage for next launch in background.</summary>
        IReadOnlyList<ContentPackEntryDto> OptionalPacksToStageInBackground,
        /// <summary>Packs already present at the correct version and verified.</summary>
        IReadOnlyList<ContentPackEntryDto> UpToDateSkippedPacks,
        /// <summary>Pack ids whose installed files are kept but which are deactivated at runtime.</summary>
        IReadOnlyList<string> DeactivatedStalePackIds = null
    );
}
