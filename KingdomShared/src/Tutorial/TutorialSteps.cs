namespace Kingdom.Shared.Tutorial;

/// <summary>The single source of truth for the guided-intro script. Server
/// and client both read this registry: the client renders the steps, and the
/// server recognizes which ids are valid. Ordering is the tutorial
/// order.</summary>
public static class TutorialSteps
{
    /// <summary>Stable step ids. Once a build is public these ids are
    /// persistent data: new ids may be added at the end, but existing ones
    /// keep their meaning.</summary>
    public const string StepWelcomeId = "welcome";
    /// <summary>
    /// Order in All, not the order of these constants, decides the tutorial sequence.
    /// </summary>
    public const string StepResourcesId = "resources";
    public const string StepUpgradeCastleId = "upgrade_castle";
    public const string StepUpgradeFarmId = "upgrade_farm";
    public const string StepAttackCampId = "attack_camp";

    /// <summary>Highlight key used when a step highlights no widget.</summary>
    public const string TargetNone = "none";

    /// <summary>Highlight key set. The screen-switch key points at the HUD
    /// button that moves the player between the city screen and the world
    /// map.</summary>
    public const string TargetHudResources = "hud.resources";
    /// <summary>
    /// Suffixes match the building type names exactly, since IsAllowed compares ordinally.
    /// </summary>
    public const string TargetCityCastle = "city.building.Castle";
    public const string TargetCityFarm = "city.building.Farm";
    public const string TargetUiUpgradeConfirm = "ui.upgradeConfirm";
    public const string TargetHudSwitchView = "hud.switchView";
    public const string TargetWorldCamp = "world.camp";
    public const string TargetUiCampAttack = "ui.campAttack";

    /// <summary>Default-locale step copy (en-US).</summary>
    private const string WelcomeTitle = "Welcome, my Lord!";
    /// <summary>
    /// Plain text; the client escapes it before display.
    /// </summary>
    private const string WelcomeBody =
        "This short tour shows you how to grow your kingdom. You can skip it any time from the box below or restart it from the ☰ menu.";
    private const string ResourcesTitle = "Your resources";
    private const string ResourcesBody =
        "Food, Wood, Stone and Iron pay for buildings, troops and walls. Farms and Lumber Mills produce them every second, even while you're offline.";
    private const string UpgradeCastleTitle = "Upgrade your Castle";
    private const string UpgradeCastleBody =
        "Your Castle sets the level cap for every other building. Click your Castle and press Upgrade.";
    private const string UpgradeFarmTitle = "Upgrade your Farm";
    private const string UpgradeFarmBody =
        "Once your Castle reaches Lv. 2, click your Farm and press Upgrade. Higher levels produce more Food.";
    private const string AttackCampTitle = "March on a nearby camp";
    private const string AttackCampBody =
        "Open the World Map, select a nearby monster camp, and send your army to defeat it.";

    /// <summary>All steps, in tutorial order.</summary>
    public static IReadOnlyList<TutorialStepDef> All { get; } =
    [
        new(StepWelcomeId, TutorialStepKind.Info, WelcomeTitle, WelcomeBody, TargetNone, [], AllowCameraPan: false),
        new(StepResourcesId, TutorialStepKind.Info, ResourcesTitle, ResourcesBody, TargetHudResources, [], AllowCameraPan: false),

        new(StepUpgradeCastleId, TutorialStepKind.Action, UpgradeCastleTitle, UpgradeCastleBody,
            TargetCityCastle, [TargetCityCastle, TargetUiUpgradeConfirm, TargetHudSwitchView], AllowCameraPan: true),
        new(StepUpgradeFarmId, TutorialStepKind.Action, UpgradeFarmTitle, UpgradeFarmBody,
            TargetCityFarm, [TargetCityFarm, TargetUiUpgradeConfirm, TargetHudSwitchView], AllowCameraPan: true),
        new(StepAttackCampId, TutorialStepKind.Action, AttackCampTitle, AttackCampBody,
            TargetHudSwitchView, [TargetHudSwitchView, TargetWorldCamp, TargetUiCampAttack], AllowCameraPan: true),
    ];

    /// <summary>The first step — shown to every account that lacks it.</summary>
    public static TutorialStepDef First => All[0];

    /// <summary>
    /// True only when the key is listed in the step's AllowedTargets; the highlighted TargetKey
    /// alone grants nothing, so a callout must also appear in the list to be usable.
    /// </summary>
    public static bool IsAllowed(TutorialStepDef? step, string key)
    {
        // A null step, a null or empty allowed list, or an empty key all deny, so a step with no
        // allowed targets gates every widget.
        if (step?.AllowedTargets is not { Count: > 0 } || string.IsNullOrEmpty(key)) return false;
        for (var i = 0; i < step.AllowedTargets.Count; i++)
        {
            // Ordinal match: keys are case-sensitive, so "City.building.Castle" does not unlock
            // the Castle widget.
            if (string.Equals(step.AllowedTargets[i], key, StringComparison.Ordinal)) return true;
        }

        return false;
    }

    /// <summary>Index of the step with this id, or -1 when unknown.</summary>
    public static int Index(string? id)
    {
        // Null and empty ids are reported as unknown rather than matched against any step.
        if (string.IsNullOrEmpty(id)) return -1;
        for (var i = 0; i < All.Count; i++)
        {
            // Ordinal, case-sensitive id match; the first match wins, so a duplicate id would
            // shadow every later step that shares it.
            if (string.Equals(All[i].Id, id, StringComparison.Ordinal)) return i;
        }

        return -1;
    }

    /// <summary>The step with this id, or null when unknown.</summary>
    public static TutorialStepDef? GetById(string? id)
    {
        var i = Index(id);
        // Negative index means unknown; never index All with it.
        return i >= 0 ? All[i] : null;
    }

    /// <summary>The step after the one with this id, or null when this is the
    /// last step or the id is unknown.</summary>
    public static TutorialStepDef? NextAfter(string? id)
    {
        // Unknown id gives -1 and the last step gives i + 1 == Count; both return null, so a
        // caller cannot tell "finished" from "unknown" without IsKnown.
        var i = Index(id);
        return i >= 0 && i + 1 < All.Count ? All[i + 1] : null;
    }

    /// <summary>True when the id belongs to this build's script.</summary>
    public static bool IsKnown(string? id) => Index(id) >= 0;
}
