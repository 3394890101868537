namespace LMUCoach.Core.Training;

/// <summary>
/// A record-mode lap result. The telemetry file path is set after the lap completes.
/// </summary>
public sealed class ClassifiedLapResult
{
    public required TrainingLapKind Kind { get; init; }
    public required TimeSpan LapTime { get; init; }
    public TimeSpan? Sector1 { get; init; }
    public TimeSpan? Sector2 { get; init; }
    public TimeSpan? Sector3 { get; init; }
    public required bool IsValid { get; init; }

    public required int StintIndex { get; init; }
    public int? FlyingLapNumber { get; init; }
    public DriverAssists AssistsAtStart { get; init; }

    /// <summary>
    /// Settable, unlike the other members, because the telemetry file path is only known after the
    /// lap completes.
    /// </summary>
    public string? TelemetryFilePath { get; set; }
}
