namespace LMUCoach.Core.Training;

/// <summary>Status shown on the training-goal overlay.</summary>
public enum TrainingGoalOverlayStatus
{
    NoActivePlan,
    NotEnoughData,
    LiveAttempt,
    Hit,
    Miss,
    /// <summary>
    /// Set by the runtime when an objective's local success window is met.
    /// </summary>
    ProvisionallyAchieved,
    Achieved,
    InvalidLap,
    PausedOutOfLap,
    ContextMismatch
}
