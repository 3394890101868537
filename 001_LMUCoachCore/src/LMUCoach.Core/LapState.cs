namespace LMUCoach.Core;

/// <summary>State of the in-flight lap in <see cref="LapStatus"/>.</summary>
public enum LapState
{
    InProgress,
    Completed
}
