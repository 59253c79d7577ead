namespace RichKingdoms.Launcher;

/// <summary>
/// Parsed command-line options for the Rich Kingdoms launcher.
/// </summary>
public sealed class LauncherOptions
{
    // Normal launcher flags (no args = normal update-then-run flow).
    public bool UpdateMode { get; set; }
    /// <summary>
    /// Null means the flag was absent or its value was not an integer.
    /// </summary>
    public int? WaitPid { get; set; }
    public string? ServerOverride { get; set; }

    // Update-engine-only flags.
    public string? ApplyElevatedPlanPath { get; set; }
    public bool FinishSelfUpdate { get; set; }
    public string? TargetPath { get; set; }
    public string? AppDirOverride { get; set; }
    public int? FromBuild { get; set; }
    public int? TargetBuild { get; set; }
    public bool Verbose { get; set; }
}
