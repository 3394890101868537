namespace LMUCoach.Core.Training;

/// <summary>Layout density of the training-goal overlay.</summary>
public enum TrainingGoalOverlayDensity
{
    Full
}
