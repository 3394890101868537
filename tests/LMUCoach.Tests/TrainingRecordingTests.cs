/*
 * Records simulated stints through the tick processor into a SQLite repository and a telemetry
 * file store, both inside a temporary folder per test. It then reads sessions, laps and per-lap
 * telemetry files back. Further tests check that a session with no flying lap is dropped along
 * with its folder, that Start and DiscardTracking throw while recording, and that FinishAndRearm
 * completes the session and keeps tracking.
 */
using LMUCoach.Core.Telemetry;
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

public sealed class TrainingRecordingTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder, and Dispose deletes it
    /// afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lmucoach-rec-").FullName;
    private readonly SqliteTrainingRepository _repository;
    private readonly TrainingTickProcessor _processor;

    public TrainingRecordingTests()
    {
        _repository = new SqliteTrainingRepository(Path.Combine(_dir, "trainings.db"));
        // The schema must exist before the processor writes sessions or laps.
        _repository.Initialize();
        _processor = new TrainingTickProcessor(_repository, new TrainingFileStore(Path.Combine(_dir, "telemetry")));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private TrainingSession Record(SimulatedStint stint)
    {
        // The first frame supplies the raw names and the initial frame to Start. The remaining
        // frames go to Process in order.
        var frames = stint.Frames;
        var session = _processor.Start(new TrainingStartInfo
        {
            RawTrackName = frames[0].Track,
            RawCarName = frames[0].Car,
            InitialFrame = frames[0],
        });
        foreach (var frame in frames.Skip(1))
            _processor.Process(frame);
        return session;
    }

    [Fact]
    public void Recorded_training_reads_back_from_database_and_files()
    {
        // The stint is an out-lap from the pits, a 90 s lap with ABS, an invalid 95 s lap, and a
        // lap that enters the pits at 90 %. Only the two middle laps are stored.
        var session = Record(new SimulatedStint().Garage(5).Lap(100, pitExitTicks: 6)
            .Lap(90, abs: 2, absFromHalf: 5).Lap(95, valid: false).Lap(110, pitEntryAt: 0.9).Garage(5));

        var stopped = _processor.Stop();

        Assert.Equal(session.Id, stopped!.Id);
        var stored = _repository.GetSession(session.Id)!;
        Assert.Equal(TrainingStatus.Completed, stored.Status);
        Assert.Equal(UploadStatus.Local, stored.UploadStatus);
        Assert.Equal(2, stored.LapCount);
        Assert.Equal(1, stored.ValidLapCount);
        Assert.Equal(TimeSpan.FromSeconds(90), stored.BestLapTime);
        Assert.NotNull(stored.FinishedAt);

        var laps = _repository.ListLaps(session.Id);
        Assert.Equal(new[] { 1, 2 }, laps.Select(l => l.LapNumber));
        Assert.Equal(new[] { 90.0, 95.0 }, laps.Select(l => l.LapTime.TotalSeconds));
        Assert.Equal(new[] { true, false }, laps.Select(l => l.IsValid));
        // The 90 s lap splits into 27 + 31.5 + 31.5 s, that is 30 %, 35 % and 35 %.
        Assert.Equal((27.0, 31.5, 31.5), (laps[0].Sector1!.Value.TotalSeconds, laps[0].Sector2!.Value.TotalSeconds, laps[0].Sector3!.Value.TotalSeconds));
        Assert.All(laps, l => Assert.Equal((1, TrainingLapKind.Flying, 2, 3), (l.StintIndex, l.Kind, l.TcLevel!.Value, l.TcCut!.Value)));
        Assert.Equal(2, laps[0].AbsLevel);

        for (int i = 0; i < laps.Count; i++)
        {
            var samples = LapTelemetryFile.Read(laps[i].TelemetryFilePath!);
            // There is one sample per Step seconds. The first sample is at 0, and the last is one
            // step before the lap time.
            Assert.Equal(laps[i].LapTime.TotalSeconds / SimulatedStint.Step, samples.Count);
            Assert.Equal(0f, samples[0].LapTimeS);
            Assert.Equal((float)(laps[i].LapTime.TotalSeconds - SimulatedStint.Step), samples[^1].LapTimeS);
            // Telemetry files are named by lap number, padded to three digits.
            Assert.Equal($"lap-{i + 1:D3}.lmtl", Path.GetFileName(laps[i].TelemetryFilePath));
        }
    }

    [Fact]
    public void Training_without_flying_lap_is_discarded_with_its_folder()
    {
        // With only an out-lap and an in-lap there is no flying lap. Stop returns null and deletes
        // both the session row and its folder, which is named by the session id in "D" format.
        var session = Record(new SimulatedStint().Garage(5).Lap(100, pitExitTicks: 6).Lap(110, pitEntryAt: 0.9).Garage(5));
        var folder = Path.Combine(_dir, "telemetry", session.Id.ToString("D"));
        Assert.True(Directory.Exists(folder));

        Assert.Null(_processor.Stop());

        Assert.Null(_repository.GetSession(session.Id));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void Start_while_recording_throws_and_finish_and_rearm_keeps_tracking()
    {
        var first = Record(new SimulatedStint().Garage(5).Lap(100, pitExitTicks: 6).Lap(90).Lap(92));
        var info = new TrainingStartInfo { RawTrackName = "Monza", RawCarName = "BMW M4 GT3" };

        // Both calls throw while a recording is active.
        Assert.Throws<InvalidOperationException>(() => _processor.Start(info));
        Assert.Throws<InvalidOperationException>(() => _processor.DiscardTracking());

        // FinishAndRearm completes the current session and returns its id. The processor keeps
        // tracking without recording, so Materialize then creates a new session with a different
        // id.
        var finished = _processor.FinishAndRearm();
        Assert.Equal(first.Id, finished!.Id);
        Assert.Equal(TrainingStatus.Completed, _repository.GetSession(first.Id)!.Status);
        Assert.True(_processor.IsTracking);
        Assert.False(_processor.IsRecording);
        Assert.NotEqual(first.Id, _processor.Materialize(info).Id);
    }
}
