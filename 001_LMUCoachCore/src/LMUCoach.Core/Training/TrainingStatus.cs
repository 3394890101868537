namespace LMUCoach.Core.Training;

/// <summary>Lifecycle of a training; stored as int.</summary>
public enum TrainingStatus
{
    /// <summary>
    /// Stored as int, so reordering or inserting members would change the meaning of saved rows.
    /// </summary>
    Recording,
    Completed,
    Incomplete
}
