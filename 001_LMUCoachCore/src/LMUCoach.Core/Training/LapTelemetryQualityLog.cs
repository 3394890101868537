namespace LMUCoach.Core.Training;

/// <summary>
/// Dev-only sink for <see cref="LapTelemetryQuality"/> lines. Appends to
/// <c>%LocalAppData%\LMUCoach\logs\lap-telemetry-quality.log</c>. Open this folder to grep/tail on demand
/// without showing UI.
/// </summary>
public static class LapTelemetryQualityLog
{
    private static readonly object Gate = new();
    private static string? _logPath;

    public static void Write(Guid trainingId, int lapNumber, IReadOnlyList<LapTelemetrySample> samples)
    {
        try
        {
            var report = LapTelemetryQuality.Analyze(samples);
            string line = LapTelemetryQuality.FormatLine(trainingId, lapNumber, report) + Environment.NewLine;
            // The lock keeps concurrent lap writes from interleaving and makes the path setup run
            // once; analysis and formatting stay outside it.
            lock (Gate)
            {
                var path = EnsureLogPath();
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Diagnostics must never throw into the training path.
        }
    }

    /// <summary>
    /// Creates the directory on the first call only, then returns the cached path.
    /// </summary>
    private static string EnsureLogPath()
    {
        if (_logPath is not null) return _logPath;
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LMUCoach",
            "logs");
        Directory.CreateDirectory(dir);
        _logPath = Path.Combine(dir, "lap-telemetry-quality.log");
        return _logPath;
    }
}
