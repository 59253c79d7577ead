using Godot;

/// <summary>
/// A UI element the tutorial may highlight: its on-screen rect, a rect the highlight must not
/// overlap, whether the player may interact with it, and the tutorial phase it belongs to.
/// </summary>
public readonly record struct TutorialTargetInfo(Rect2 Highlight, Rect2 Avoid, bool Interactive, string PhaseKey);
