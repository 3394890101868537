namespace LMUCoach.Core.Training;

public sealed class TrainingLap
{
    /// <summary>
    /// Each instance generates a fresh id unless an object initializer supplies one, so a rebuilt
    /// copy must set Id to keep the same identity.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TrainingId { get; init; }

    public int LapNumber { get; set; }
    public TimeSpan LapTime { get; set; }

    /// <summary>
    /// Sector times may be absent independently of LapTime, which is always set.
    /// </summary>
    public TimeSpan? Sector1 { get; set; }
    public TimeSpan? Sector2 { get; set; }
    public TimeSpan? Sector3 { get; set; }

    public bool IsValid { get; set; }
    /// <summary>
    /// Defaults to Flying, so a lap created without setting Kind is treated as a flying lap.
    /// </summary>
    public TrainingLapKind Kind { get; set; } = TrainingLapKind.Flying;

    /// <summary>
    /// True only for laps that belong to the active training plan and may count
    /// toward plan progress. Pit-outlaps, pit-inlaps and invalid laps set this to false.
    /// </summary>
    public bool CountsTowardPlan { get; set; }

    /// <summary>
    /// 0 = lap before the first pit out (outlap or in-lap only). Increments on every
    /// pit-in, so the first flying lap of each subsequent stint has StintIndex &gt;= 1.
    /// </summary>
    public int StintIndex { get; set; }

    // Driver settings snapshot (best-effort; may be null when not readable from plugin).
    public int? AbsLevel { get; set; }
    public int? TcLevel { get; set; }   // 0 = off, 1..3 = level
    public int? TcCut { get; set; }

    public int? TcSlip { get; set; }
    public float? FuelCapacity { get; set; }
    public float? RearBrakeBias { get; set; }

    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset FinishedAt { get; set; }

    public string? TelemetryFilePath { get; set; }
}
