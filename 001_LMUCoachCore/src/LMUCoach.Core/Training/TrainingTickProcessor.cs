/*
 * Drives a training run from per-tick telemetry frames. Each frame goes through LapStintTracker,
 * completed laps are persisted through ITrainingRepository and ITrainingFileStore, and per-tick
 * samples collect in a lap buffer that becomes the lap's telemetry file. Tracking (counting laps)
 * and recording (a materialized TrainingSession) are separate states. BeginTracking starts the
 * tracker without a session, Start or Materialize creates one, and Stop, FinishAndRearm or
 * DiscardTracking end them. Every public method and property takes the same lock, while the
 * private *Unlocked helpers expect the caller to hold it already.
 */
using LMUCoach.Core.Telemetry;

namespace LMUCoach.Core.Training;

/// Orkiestracja Aktywnego Treningu. Trzyma `LapStintTracker`.
/// `Process(frame)` zasilany raz na tick; stan chroniony `lock`.
/// Bufor próbek lapu; `Stop` zamyka przejazd.
public sealed class TrainingTickProcessor
{
    private readonly ITrainingRepository _repository;
    private readonly ITrainingFileStore _files;

    private TrainingSession? _active;
    private bool _tracking;
    private bool _countsTowardPlanActive;   // stempel `CountsTowardPlan` dla nowo zapisywanych lapów
    private readonly object _gate = new();
    private readonly LapTelemetryBuffer _lapBuffer = new();
    private readonly LapStintTracker _tracker = new();
    /// <summary>
    /// Holds on-track samples from ticks where the tracker refuses samples for the current lap. On
    /// the next accepting tick they are moved into _lapBuffer in arrival order if the player is on
    /// track, and dropped otherwise.
    /// </summary>
    private readonly List<LapTelemetrySample> _deferredSamples = new();

    public TrainingTickProcessor(ITrainingRepository repository, ITrainingFileStore files)
    {
        _repository = repository;
        _files = files;
    }

    /// Ustawia flagę "czas/sektory trafiają do Mojej Jazdy i
    /// Trendu" dla NOWO rejestrowanych lapów (snapshot przy zapisie — już
    /// zapisane lapy nie są zmieniane).
    public void SetCountsTowardPlanActive(bool active) { lock (_gate) _countsTowardPlanActive = active; }
    public bool CountsTowardPlanActive { get { lock (_gate) return _countsTowardPlanActive; } }

    public TrainingSession? ActiveSession { get { lock (_gate) return _active; } }
    public LapStintTracker Tracker { get { lock (_gate) return _tracker; } }

    /// Tracking jest niezależny od przejazdu. Tracker lapów/sektorów
    /// działa gdy `IsTracking`; przejazd trwa gdy `IsRecording`. Rozdzielone stany:
    /// - `IsTracking == true` + `ActiveSession == null` → tracking żyje ale przejazdu nie ma
    ///   (np. po BeginTracking / FinishAndRearm, przed materializacją).
    /// - `IsTracking == true` + `ActiveSession != null` → przejazd trwa, lapy mapują się do niego.
    public bool IsTracking { get { lock (_gate) return _tracking; } }     // tracker liczy lapy + sektory TERAZ
    public bool IsRecording { get { lock (_gate) return _active is { Status: TrainingStatus.Recording }; } } // przejazd trwa

    /// Zacznij tracking BEZ materializacji przejazdu.
    public void BeginTracking()
    {
        lock (_gate)
        {
            if (_tracking) return; // idempotent
            BeginTrackingUnlocked();
        }
    }

    /// Rozpoczyna tracking i od razu materializuje przejazd; rzuca, gdy przejazd już trwa.
    public TrainingSession Start(TrainingStartInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        lock (_gate)
        {
            if (_active is { Status: TrainingStatus.Recording })
                throw new InvalidOperationException("Trening już trwa.");
            // Start always resets the tracker, even if tracking was already running. It then feeds
            // InitialFrame, so the tracker's state starts from that frame before the session row
            // is created.
            BeginTrackingUnlocked();
            _tracker.Process(ToTickInput(info.InitialFrame));
            return MaterializeUnlocked(info);
        }
    }

    public TrainingSession Materialize(TrainingStartInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        lock (_gate)
        {
            // Materialize is idempotent: while a session is recording it returns that session and
            // ignores info. If tracking is already on, the tracker keeps its state, so laps
            // counted before materialization continue.
            if (_active is { Status: TrainingStatus.Recording })
                return _active;
            if (!_tracking)
                BeginTrackingUnlocked();
            return MaterializeUnlocked(info);
        }
    }

    public ClassifiedLapResult? Process(in TrainingTickFrame frame)
    {
        lock (_gate)
        {
            if (!_tracking) return null;

            var lap = _tracker.Process(ToTickInput(frame));
            ClassifiedLapResult? completed = lap.Completed;
            // Out and In laps are always applied, which only clears the buffer. A Flying lap is
            // applied only when a session exists. Otherwise it is returned unapplied, and
            // CommitFlyingLap accepts such a result once a session exists.
            if (completed is not null
                && (completed.Kind != TrainingLapKind.Flying || _active is not null))
            {
                // The lap is applied before this tick's sample is buffered, so the sample on the
                // lap-boundary tick goes into the next lap's buffer.
                ApplyCompletedLap(completed, frame);
            }

            var sample = ToSample(frame);
            // Samples are kept only when the player is both in realtime and has an available
            // vehicle.
            var playerOnTrack = frame.PlayerInRealtime && frame.PlayerVehicleAvailable;

            // While the tracker rejects samples for the current lap, on-track samples wait in
            // _deferredSamples instead of being dropped.
            if (!lap.AcceptSampleIntoCurrentLap)
            {
                if (playerOnTrack)
                    _deferredSamples.Add(sample);
                return completed;
            }

            if (playerOnTrack)
            {
                // Deferred samples go in first, so the buffer stays in tick order ahead of the
                // current sample.
                foreach (var queued in _deferredSamples)
                    _lapBuffer.Add(queued);
                _deferredSamples.Clear();
                _lapBuffer.Add(sample);
            }
            else
            {
                // An off-track tick on an accepting frame throws away anything still deferred.
                _deferredSamples.Clear();
            }

            return completed;
        }
    }

    public TrainingSession? Stop()
    {
        lock (_gate)
        {
            return StopUnlocked();
        }
    }

    /// Zakończ bieżący przejazd i od razu wznów tracking (pod jedną blokadą).
    public TrainingSession? FinishAndRearm()
    {
        lock (_gate)
        {
            var stopped = StopUnlocked();
            BeginTrackingUnlocked();
            return stopped;
        }
    }

    private TrainingSession? StopUnlocked()
    {
        // Nothing to stop: repeated Stop calls return null without touching the repository.
        if (!_tracking && _active is null) return null;

        // Czyścisz bufory tracking + stan trackera
        _lapBuffer.Clear();
        _deferredSamples.Clear();
        _tracker.Reset();
        _tracking = false;

        // Tracking is already cleared here, so Stop also ends a tracking-only state that has no
        // session.
        if (_active is null) return null;

        var closing = _active;       // od tej chwili nowe Process
        _active = null;              // nie widzi zamkniętego przejazdu

        // A session that recorded no laps is removed entirely, files first and then its row, and
        // Stop reports null as if nothing had been recorded.
        if (closing.LapCount <= 0)
        {
            _files.DeleteSessionFiles(closing.Id);
            _repository.DeleteSession(closing.Id);
            return null;
        }

        var now = DateTimeOffset.UtcNow;
        closing.FinishedAt = now;
        closing.Status = TrainingStatus.Completed;
        // A finished session is marked Completed with upload status Local, replacing the None set
        // at materialization.
        closing.UploadStatus = UploadStatus.Local;
        closing.UpdatedAt = now;
        _repository.UpdateSession(closing);
        return closing;
    }

    /// Porzuca tracking bez zapisu; niedozwolone, gdy przejazd jest już
    /// zmaterializowany (wtedy należy użyć `Stop`).
    public void DiscardTracking()
    {
        lock (_gate)
        {
            // Discarding is allowed only before materialization, because it resets state without
            // closing or saving a session.
            if (_active is not null)
                throw new InvalidOperationException(
                    "Nie można porzucić trackingu przy zmaterializowanym przejeździe — użyj Stop().");
            _lapBuffer.Clear();
            _deferredSamples.Clear();
            _tracker.Reset();
            _tracking = false;
        }
    }

    /// Whether `id` is the currently-recording session. A
    /// background lap-capture task must re-check this immediately before
    /// committing — the user may have stopped/resumed (a new session) while
    /// the capture was writing samples off to the side.
    public bool IsActiveRecording(Guid id)
    {
        lock (_gate)
        {
            return _active is not null && _active.Id == id && _active.Status == TrainingStatus.Recording;
        }
    }

    public void CommitFlyingLap(ClassifiedLapResult completed, in TrainingTickFrame frame)
    {
        lock (_gate)
        {
            if (_active is null)
                throw new InvalidOperationException("Brak zmaterializowanego przejazdu.");
            if (completed.Kind != TrainingLapKind.Flying)
                throw new InvalidOperationException("CommitFlyingLap tylko dla Flying.");
            ApplyCompletedLap(completed, frame);
        }
    }

    /// <summary>
    /// Clears the buffers and the tracker, so calling it during a run loses any unsaved samples and
    /// lap progress.
    /// </summary>
    private void BeginTrackingUnlocked()
    {
        _lapBuffer.Clear();
        _deferredSamples.Clear();
        _tracker.Reset();
        _tracking = true;
    }

    private TrainingSession MaterializeUnlocked(TrainingStartInfo info)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new TrainingSession
        {
            Id = Guid.NewGuid(),
            StartedAt = info.StartedAt ?? now,
            FinishedAt = null,
            RawTrackName = info.RawTrackName,
            TrackKey = info.TrackKey,
            TrackDisplayName = info.TrackDisplayName,
            TrackOfficialName = info.TrackOfficialName,
            RawVehicleName = info.RawCarName,
            CarKey = info.CarKey,
            CarDisplayName = info.CarDisplayName,
            CarClass = info.CarClass,
            TeamName = info.TeamName,
            CarNumber = info.CarNumber,
            LmuSessionType = info.LmuSessionType,
            LapCount = 0,
            ValidLapCount = 0,
            BestLapTime = null,
            Status = TrainingStatus.Recording,
            UploadStatus = UploadStatus.None,
            CreatedAt = now,
            UpdatedAt = now
        };

        // The session row is inserted before its file directory is created, and from then on
        // _active makes IsRecording true.
        _repository.InsertSession(session);
        _files.EnsureSessionDirectory(session.Id);
        _active = session;
        _tracking = true;
        return session;
    }

    private void ApplyCompletedLap(ClassifiedLapResult completed, in TrainingTickFrame frame)
    {
        // Out and In laps are not stored. Their samples are cleared so they cannot leak into the
        // next flying lap's telemetry.
        if (completed.Kind is TrainingLapKind.Out or TrainingLapKind.In)
        {
            _lapBuffer.Clear();
            return;
        }

        if (_active is null) return;

        var samples = _lapBuffer.TakeAll();
        // A Flying lap must carry FlyingLapNumber, because it keys both the telemetry file and the
        // stored lap.
        var lapNumber = completed.FlyingLapNumber
            ?? throw new InvalidOperationException("Flying lap missing number.");
        var telemetryPath = _files.WriteLapTelemetry(_active.Id, lapNumber, samples);
        LapTelemetryQualityLog.Write(_active.Id, lapNumber, samples);

        var now = DateTimeOffset.UtcNow;
        // The start time is derived from processing time: a 92.4 s lap finished now is stamped as
        // starting 92.4 s earlier, not from game time.
        var startedAt = now - completed.LapTime;
        var assists = completed.AssistsAtStart;
        var lap = new TrainingLap
        {
            Id = Guid.NewGuid(),
            TrainingId = _active.Id,
            LapNumber = lapNumber,
            LapTime = completed.LapTime,
            Sector1 = completed.Sector1,
            Sector2 = completed.Sector2,
            Sector3 = completed.Sector3,
            IsValid = completed.IsValid,
            CountsTowardPlan = _countsTowardPlanActive,   // snapshot
            Kind = TrainingLapKind.Flying,
            StintIndex = completed.StintIndex,
            // Asysty ze startu lapu (snapshot).
            AbsLevel = assists.AbsLevel,
            TcLevel = assists.TcLevel,
            TcCut = assists.TcCut,
            TcSlip = assists.TcSlip,
            FuelCapacity = assists.FuelCapacity,
            RearBrakeBias = assists.RearBrakeBias,
            StartedAt = startedAt,
            FinishedAt = now,
            TelemetryFilePath = telemetryPath
        };

        _repository.InsertLap(lap);
        // The file path is written back onto the result, so the caller of Process or
        // CommitFlyingLap can see where the telemetry went.
        completed.TelemetryFilePath = telemetryPath;

        _active.LapCount += 1;
        if (completed.IsValid) _active.ValidLapCount += 1;
        // Only valid laps with a positive time can become best. For example, with a best of 95 s,
        // a valid 93 s lap replaces it but an invalid 90 s lap does not.
        if (completed.IsValid
            && completed.LapTime > TimeSpan.Zero
            && (_active.BestLapTime is null || completed.LapTime < _active.BestLapTime.Value))
        {
            _active.BestLapTime = completed.LapTime;
        }

        // The session's raw track and car names follow the latest frame at each stored lap.
        UpdateTrackCarIfChanged(frame);
        _active.UpdatedAt = DateTimeOffset.UtcNow;
        _repository.UpdateSession(_active);
    }

    private void UpdateTrackCarIfChanged(in TrainingTickFrame frame)
    {
        if (_active is null) return;
        // Blank names in the frame are ignored, and the comparison is ordinal, so a change in
        // letter case also counts as a change.
        if (!string.IsNullOrWhiteSpace(frame.Track) && !string.Equals(_active.RawTrackName, frame.Track, StringComparison.Ordinal))
            _active.RawTrackName = frame.Track;
        if (!string.IsNullOrWhiteSpace(frame.Car) && !string.Equals(_active.RawVehicleName, frame.Car, StringComparison.Ordinal))
            _active.RawVehicleName = frame.Car;
    }

    /// <summary>
    /// Maps a frame to tracker input field by field. Sector times in seconds become TimeSpan
    /// values, with null kept as null.
    /// </summary>
    private static LapStintTickInput ToTickInput(in TrainingTickFrame frame) => new(
        InPits: frame.InPits,
        PlayerInRealtime: frame.PlayerInRealtime,
        LastLapTimeSeconds: frame.LastLapTimeSeconds,
        CurrentLapTimeSeconds: frame.CurrentLapTimeSeconds,
        LapNumber: frame.LapNumber,
        LapStartEt: frame.LapStartEt,
        LapDistanceM: frame.LapDistanceM,
        TrackLengthM: frame.TrackLengthM,
        IsCurrentLapValid: frame.IsCurrentLapValid,
        AbsLevel: frame.AbsLevel,
        TcLevel: frame.TcLevel,
        TcCut: frame.TcCut,
        LastSector1: ToTimeSpan(frame.LastSector1Seconds),
        LastSector2: ToTimeSpan(frame.LastSector2Seconds),
        LastSector3: ToTimeSpan(frame.LastSector3Seconds),
        TcSlip: frame.TcSlip,
        FuelCapacity: frame.FuelCapacity,
        RearBrakeBias: frame.RearBrakeBias,
        Sector: frame.Sector);

    /// <summary>
    /// Builds the compact per-tick sample by narrowing doubles to float. Assist levels are clamped
    /// to the byte range before the cast, so -1 becomes 0 and 300 becomes 255.
    /// </summary>
    private static LapTelemetrySample ToSample(in TrainingTickFrame frame) => new(
        LapTimeS: (float)frame.CurrentLapTimeSeconds,
        LapDistanceM: (float)frame.LapDistanceM,
        Throttle: (float)frame.Throttle,
        Brake: (float)frame.Brake,
        Steering: (float)frame.Steering,
        SpeedKph: (float)frame.SpeedKph,
        DeltaBest: (float)frame.DeltaBest,
        PosX: (float)frame.PosX,
        PosY: (float)frame.PosY,
        PosZ: (float)frame.PosZ,
        Gear: frame.Gear,
        Rpm: (float)frame.Rpm,
        Fuel: (float)frame.Fuel,
        AbsActive: frame.AbsActive,
        TcActive: frame.TcActive,
        // Poziomy asyst per próbka.
        AbsLevel: (byte)Math.Clamp(frame.AbsLevel, 0, 255),
        TcLevel: (byte)Math.Clamp(frame.TcLevel, 0, 255),
        TcCut: (byte)Math.Clamp(frame.TcCut, 0, 255),
        TcSlip: (byte)Math.Clamp(frame.TcSlip, 0, 255),
        FuelCapacity: (float)frame.FuelCapacity,
        RearBrakeBias: (float)frame.RearBrakeBias);

    private static TimeSpan? ToTimeSpan(double? seconds)
        => seconds.HasValue ? TimeSpan.FromSeconds(seconds.Value) : null;
}
