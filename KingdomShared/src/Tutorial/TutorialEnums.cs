/*
 * Tutorial progress states and step kinds, numbered from zero in declared order.
 */
namespace Kingdom.Shared.Tutorial;

public enum TutorialState
{
    NotOffered,
    InProgress,
    Skipped,
    Completed,
}

public enum TutorialStepKind
{
    Info,
    Action,
}
