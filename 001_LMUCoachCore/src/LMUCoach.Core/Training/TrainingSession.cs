/*
 * Holds one training's record: raw and resolved track and car identity, session type, lap counts
 * and best time, local and upload status, a server-side id, and timestamps.
 */
namespace LMUCoach.Core.Training;

public sealed class TrainingSession
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }

    /// <summary>
    /// Raw names start as empty strings; the resolved keys and names below stay null until filled.
    /// </summary>
    public string RawTrackName { get; set; } = "";
    public string? TrackKey { get; set; }
    public string? TrackDisplayName { get; set; }
    public string? TrackOfficialName { get; set; }

    public string RawVehicleName { get; set; } = "";
    public string? CarKey { get; set; }
    public string? CarDisplayName { get; set; }
    public string? CarClass { get; set; }
    public string? TeamName { get; set; }
    public string? CarNumber { get; set; }

    /// <summary>
    /// Defaults to None, whereas TrainingStartInfo defaults to Practice.
    /// </summary>
    public string LmuSessionType { get; set; } = "None";

    public int LapCount { get; set; }
    public int ValidLapCount { get; set; }
    public TimeSpan? BestLapTime { get; set; }

    public TrainingStatus Status { get; set; }
    public UploadStatus UploadStatus { get; set; }

    public string? ServerTrainingId { get; set; }
    public bool IsRemoteOnly { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
