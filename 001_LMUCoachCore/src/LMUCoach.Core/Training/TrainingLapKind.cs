namespace LMUCoach.Core.Training;

/// <summary>How a completed lap is classified within a stint.</summary>
public enum TrainingLapKind
{
    Out,
    /// <summary>
    /// Only Flying laps feed goal results in TrainingGoalRuntime.
    /// </summary>
    Flying,
    In
}
