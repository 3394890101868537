using LMUCoach.Core.Training;

namespace LMUCoach.Core.Telemetry;

/// <summary>Per-training folder of lap telemetry files used by <see cref="TrainingTickProcessor"/>.</summary>
public interface ITrainingFileStore
{
    void EnsureSessionDirectory(Guid trainingId);
    string WriteLapTelemetry(Guid trainingId, int lapNumber, IReadOnlyList<LapTelemetrySample> samples);
    void DeleteSessionFiles(Guid trainingId);
}
