/*
 * Keeps lap telemetry files on disk under a root folder, with one subfolder per training named by
 * its Guid. EnsureSessionDirectory creates the subfolder that WriteLapTelemetry writes into, and
 * DeleteSessionFiles removes it along with everything inside.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Core.Telemetry;

/// <summary>
/// Lap telemetry files on disk: one folder per training under the root,
/// <c>&lt;root&gt;/&lt;trainingId&gt;/lap-001.lmtl</c> per flying lap.
/// </summary>
public sealed class TrainingFileStore : ITrainingFileStore
{
    private readonly string _root;

    public TrainingFileStore(string root)
    {
        _root = root;
    }

    public void EnsureSessionDirectory(Guid trainingId)
    {
        Directory.CreateDirectory(SessionDirectory(trainingId));
    }

    public string WriteLapTelemetry(Guid trainingId, int lapNumber, IReadOnlyList<LapTelemetrySample> samples)
    {
        // D3 pads the lap number to at least three digits: lap 7 gives lap-007.lmtl, and lap 1234
        // gives lap-1234.lmtl.
        var path = Path.Combine(SessionDirectory(trainingId), $"lap-{lapNumber:D3}.lmtl");
        LapTelemetryFile.Write(path, samples);
        return path;
    }

    public void DeleteSessionFiles(Guid trainingId)
    {
        var dir = SessionDirectory(trainingId);
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }

    private string SessionDirectory(Guid trainingId) => Path.Combine(_root, trainingId.ToString("D"));
}
