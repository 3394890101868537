namespace LMUCoach.Core;

/// <summary>
/// Current-lap snapshot for the in-flight lap.
/// </summary>
public sealed record LapStatus(
    int Number,
    TimeSpan? LapTime,
    bool IsValid,
    LapState State,
    string? Summary = null);
