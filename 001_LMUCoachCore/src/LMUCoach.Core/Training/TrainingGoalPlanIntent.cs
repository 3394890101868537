namespace LMUCoach.Core.Training;

/// <summary>What a training goal asks for: more pace, or repeatable pace.</summary>
public enum TrainingGoalPlanIntent
{
    Pace,
    /// <summary>
    /// Pace shows a success streak; Consistency shows hits over the window size.
    /// </summary>
    Consistency
}
