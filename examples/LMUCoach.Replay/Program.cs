// Replays LMU telemetry through ILmuTelemetryReader into a recorded training, joining the two parts as the app does.
using LMUCoach.Core.Telemetry;
using LMUCoach.Core.Training;
using LMUCoach.Telemetry;

// Without a CSV path, the program prints usage and exits with code 2; the data folder argument is
// optional.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: LMUCoach.Replay <file.csv> [data folder]");
    return 2;
}

// The data folder defaults to LMUCoach under local application data, and it holds both
// trainings.db and the telemetry subfolder.
var data = args.Length > 1
    ? args[1]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LMUCoach");
using var repository = new SqliteTrainingRepository(Path.Combine(data, "trainings.db"));
repository.Initialize();
var processor = new TrainingTickProcessor(repository, new TrainingFileStore(Path.Combine(data, "telemetry")));
var detector = new LmuSessionBoundaryDetector();
using ILmuTelemetryReader reader = new ReplayTelemetryReader(args[0]);
string? overlay = null;

// Each snapshot goes to the boundary detector first and then to recording; the loop ends only
// through the return taken once a snapshot reports that the game is not running.
while (true)
{
    var snapshot = reader.Read();
    var decision = detector.Observe(ToBoundaryInput(snapshot), DateTimeOffset.UtcNow);
    // A close is handled before an open is reported, so on a ClosedAndOpened frame the old
    // training is stopped before a new one can start later in the same iteration.
    if (decision.Closed is { } closed)
    {
        Console.WriteLine($"session closed: {closed.Reason}");
        StopTraining();
    }

    if (decision.Opened is { } opened)
        Console.WriteLine($"session opened: {opened.TrackRaw} / {opened.CarRaw} ({opened.SessionType})");

    // When the game stops, any recording is stopped and stored before the program exits with code
    // 0.
    if (!snapshot.GameRunning)
    {
        StopTraining();
        return 0;
    }

    // A training starts only when nothing is recording, the detector reports an open session and
    // the snapshot allows a start; the starting snapshot reaches the processor as InitialFrame,
    // not through Process.
    if (!processor.IsRecording && detector.IsSessionOpen && snapshot.TrainingCanStart)
    {
        var session = processor.Start(ToStartInfo(snapshot));
        Console.WriteLine($"training started: {session.Id}");
    }
    else if (processor.Process(ToFrame(snapshot)) is { } lap)
    {
        Console.WriteLine($"lap completed: {lap.Kind} {(lap.FlyingLapNumber is int n ? $"#{n} " : "")}{Time(lap.LapTime)}"
            + $" S1 {Time(lap.Sector1)} S2 {Time(lap.Sector2)} S3 {Time(lap.Sector3)}"
            + $" {(lap.IsValid ? "valid" : "invalid")}{(lap.TelemetryFilePath is { } file ? $" file {file}" : "")}");
    }

    // The overlay line is printed only when its text differs from the previous frame's text, so an
    // unchanged overlay prints once.
    var (primary, secondary) = TrainingOverlayCopy.For(processor.Tracker);
    var text = secondary is null ? primary : $"{primary} · {secondary}";
    if (text != overlay)
        Console.WriteLine($"overlay: {text}");
    overlay = text;
}

// Stop returns null when nothing was stored; the discard message appears only if a recording was
// running, so calls made while idle print nothing.
void StopTraining()
{
    var wasRecording = processor.IsRecording;
    var stopped = processor.Stop();
    if (stopped is null)
    {
        if (wasRecording)
            Console.WriteLine("training discarded: no flying lap");
        return;
    }

    // After a successful Stop, the stored session and its laps are read back from the repository
    // to print a summary.
    var stored = repository.GetSession(stopped.Id)!;
    Console.WriteLine($"stored training {stored.Id}: {stored.RawTrackName} / {stored.RawVehicleName} ({stored.LmuSessionType}),"
        + $" {stored.Status}/{stored.UploadStatus}, {stored.LapCount} laps, {stored.ValidLapCount} valid, best {Time(stored.BestLapTime)}");
    foreach (var lap in repository.ListLaps(stored.Id))
    {
        Console.WriteLine($"  lap {lap.LapNumber}: {Time(lap.LapTime)} S1 {Time(lap.Sector1)} S2 {Time(lap.Sector2)} S3 {Time(lap.Sector3)}"
            + $" {(lap.IsValid ? "valid" : "invalid")} stint {lap.StintIndex} file {lap.TelemetryFilePath}");
    }
}

// Formats as minutes:seconds.milliseconds, so 95.5 seconds gives 1:35.500; null gives a dash.
static string Time(TimeSpan? time) => time is { } t ? t.ToString(@"m\:ss\.fff") : "-";

// The session type is passed on as its ToString name.
static LmuSessionBoundaryInput ToBoundaryInput(TelemetrySnapshot s) => new(
    GameRunning: s.GameRunning,
    RawSession: s.RawSession,
    NumVehicles: s.NumVehicles,
    ActiveSessionAvailable: s.ActiveSessionAvailable,
    SessionCurrentEt: s.SessionCurrentEt,
    TrackRaw: s.Track,
    CarRaw: s.Car,
    VehicleModel: s.VehicleModel,
    SessionType: s.SessionType.ToString());

static TrainingStartInfo ToStartInfo(TelemetrySnapshot s) => new()
{
    RawTrackName = s.Track,
    RawCarName = s.Car,
    LmuSessionType = s.SessionType.ToString(),
    InitialFrame = ToFrame(s),
};

// Lap and sector TimeSpans are converted to seconds, and a missing sector time stays null.
static TrainingTickFrame ToFrame(TelemetrySnapshot s) => new(
    InPits: s.InPits,
    PlayerInRealtime: s.PlayerInRealtime,
    PlayerVehicleAvailable: s.PlayerVehicleAvailable,
    LastLapTimeSeconds: s.LastLapTime.TotalSeconds,
    CurrentLapTimeSeconds: s.CurrentLapTime.TotalSeconds,
    LapNumber: s.LapNumber,
    LapStartEt: s.LapStartEt,
    LapDistanceM: s.LapDistance,
    TrackLengthM: s.TrackLength,
    IsCurrentLapValid: s.IsCurrentLapValid,
    AbsLevel: s.AbsLevel,
    TcLevel: s.TcLevel,
    TcCut: s.TcCut,
    Throttle: s.Throttle,
    Brake: s.Brake,
    Steering: s.Steering,
    SpeedKph: s.SpeedKph,
    DeltaBest: s.DeltaBest,
    PosX: s.PositionX,
    PosY: s.PositionY,
    PosZ: s.PositionZ,
    LastSector1Seconds: s.LastSector1?.TotalSeconds,
    LastSector2Seconds: s.LastSector2?.TotalSeconds,
    LastSector3Seconds: s.LastSector3?.TotalSeconds,
    Track: s.Track,
    Car: s.Car,
    Gear: s.Gear,
    Rpm: s.Rpm,
    Fuel: s.Fuel,
    AbsActive: s.AbsActive,
    TcActive: s.TcActive,
    TcSlip: s.TcSlip,
    FuelCapacity: s.FuelCapacity,
    RearBrakeBias: s.RearBrakeBias,
    Sector: s.Sector);
