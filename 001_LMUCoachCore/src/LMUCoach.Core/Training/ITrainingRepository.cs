namespace LMUCoach.Core.Training;

/// <summary>Training history storage used by <see cref="TrainingTickProcessor"/>.</summary>
public interface ITrainingRepository
{
    TrainingSession InsertSession(TrainingSession session);
    void UpdateSession(TrainingSession session);
    TrainingLap InsertLap(TrainingLap lap);
    bool DeleteSession(Guid id);
}
