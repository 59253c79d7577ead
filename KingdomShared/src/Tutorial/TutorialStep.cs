namespace Kingdom.Shared.Tutorial;

/// <summary>A single guided-intro step as the server describes it to every
/// client: the balloon copy plus what to highlight and whether the camera may
/// pan. Identity is the step <see cref="Id"/>.</summary>
/// <param name="Id">Ordered step id. Persisted per account, so ids are never
/// renamed once a build is public.</param>
/// <param name="Kind">Informational steps are acknowledged by a button;
/// action steps are acknowledged by the advance event their UI performs.</param>
/// <param name="Title">Balloon heading.</param>
/// <param name="Body">Balloon copy (plain text; the client must escape it).</param>
/// <param name="TargetKey">The one highlighted widget (the step callout), or
/// <see cref="TutorialSteps.TargetNone"/>.</param>
/// <param name="AllowedTargets">Every widget the step lets the player use.
/// Nothing outside this list is actionable; empty means nothing is.</param>
/// <param name="AllowCameraPan">Whether the world camera may pan/zoom during
/// this step.</param>
public record TutorialStepDef(
    string Id,
    TutorialStepKind Kind,
    string Title,
    string Body,
    string TargetKey,
    IReadOnlyList<string>? AllowedTargets = null,
    bool AllowCameraPan = false);

/// <summary>Client → server: the player acknowledged step
/// <see cref="FromStepId"/> (button press for Info steps, the gated UI's own
/// confirm event for Action steps). The server advances only if that is still
/// its current step, so stale or replayed acks are ignored.</summary>
public record TutorialAdvanceRequest(string FromStepId);

/// <summary>Server → client result of an advance or replay request.</summary>
/// <param name="State">The player's current step index after the request, or
/// -1 when the sequence is complete.</param>
/// <param name="StepId">The player's current step id ("" when complete).</param>
public record TutorialStatusResponse(bool Success, string Code, string Message, int State, string StepId);
