namespace LMUCoach.Core.Training;

/// <summary>Where the driver is in the stint; a fresh tracker starts in the garage.</summary>
public enum TrainingLapPhase
{
    Garage,
    OutLap,
    Flying,
    InLap
}
