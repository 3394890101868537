namespace LMUCoach.Core.Training;

/// <summary>
/// Snapshot captured at the moment a training begins. Combined with the first
/// telemetry tick to seed a <see cref="LapStintTracker"/> and a <see cref="TrainingSession"/>.
/// </summary>
public sealed class TrainingStartInfo
{
    /// <summary>
    /// Only the raw track and car names are required; every resolved name may be null.
    /// </summary>
    public required string RawTrackName { get; init; }
    public string? TrackKey { get; init; }
    public string? TrackDisplayName { get; init; }
    public string? TrackOfficialName { get; init; }

    public required string RawCarName { get; init; }
    public string? CarKey { get; init; }
    public string? CarDisplayName { get; init; }
    public string? CarClass { get; init; }
    public string? TeamName { get; init; }
    public string? CarNumber { get; init; }

    /// <summary>
    /// Defaults to "Practice", whereas TrainingSession defaults to "None".
    /// </summary>
    public string LmuSessionType { get; init; } = "Practice";

    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>
    /// Not required, so a start info built without it carries the default TrainingTickFrame value.
    /// </summary>
    public TrainingTickFrame InitialFrame { get; init; }
}
