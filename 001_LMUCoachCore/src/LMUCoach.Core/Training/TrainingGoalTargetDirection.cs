namespace LMUCoach.Core.Training;

/// <summary>How the live value is compared with the goal target.</summary>
public enum TrainingGoalTargetDirection
{
    GreaterOrEqual,
    LessOrEqual,
    /// <summary>
    /// TargetValue is the low bound and TargetHigh the high bound.
    /// </summary>
    InBand
}
