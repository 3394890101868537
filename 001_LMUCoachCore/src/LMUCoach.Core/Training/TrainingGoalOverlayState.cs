/*
 * Records that carry overlay details: plan car and track versus current ones, pace attempts
 * against a required count, and a consistency hit window.
 */
namespace LMUCoach.Core.Training;

public sealed record TrainingGoalContextMismatch(
    string CurrentCar,
    string CurrentTrack,
    string PlanCar,
    string PlanTrack);

public sealed record TrainingGoalPaceProgress(int Current, int Required);

public sealed record TrainingGoalConsistencyProgress(
    int Hits,
    int WindowSize,
    IReadOnlyList<bool> History);
