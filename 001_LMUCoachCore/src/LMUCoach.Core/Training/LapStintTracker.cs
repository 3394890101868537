/*
 * Turns a per-tick stream of game timing signals into classified training laps, one Process call
 * per tick. Each tick first settles pit edges and the phase (Garage, OutLap, Flying, InLap). It
 * then either advances a pending completion or looks for a new one, from a change in LastLapTime
 * or, on the out lap only, from lap distance wrapping at the start/finish line. A completion is
 * held for up to PendingGraceTicks ticks so late game values can fill it. FinalizePending then
 * classifies it and BeginLapAfterCompletion sets up the next lap.
 */
namespace LMUCoach.Core.Training;

/// <summary>
/// Machina stanów okrążeń dla treningu. Klasyfikuje ukończone okrążenia jako wyjazdowe,
/// pomiarowe lub zjazdowe w ramach stintu: wyjazd z boksu → okrążenia pomiarowe → zjazd.
/// Garaż nie wchodzi do stintu.
///
/// Sektory, których brakuje w danych gry, uzupełniane są z <see cref="CoachSectorSplit"/>.
/// Wartości z gry mają pierwszeństwo.
/// </summary>
public sealed class LapStintTracker
{
    /// <summary>
    /// Ticks are counted down only after the tick that opened the pending lap, so with 8 it
    /// finalizes on the eighth following tick unless the car is in the pits sooner.
    /// </summary>
    public const int PendingGraceTicks = 8;

    /// <summary>
    /// Peak current-lap time (seconds) below which an unexpected LastLapTime change right
    /// after a detected crossing is treated as the delayed publication of that crossing
    /// and absorbed instead of starting a new pending lap.
    /// </summary>
    private const double AbsorbDelayedLastLapMaxPeakCurrentSeconds = 8.0;

    private bool _prevInPits = true;
    /// <summary>
    /// -1 means nothing seen yet; a new lap time must differ from this by more than 0.0005 s.
    /// </summary>
    private double _lastSeenLastLapSeconds = -1;
    private int _prevLapNumber = -1;
    private double _prevLapStartEt = -1;
    /// <summary>
    /// At a start/finish wrap this still holds the timer of the lap just completed.
    /// </summary>
    private double _prevCurrentLapSeconds;
    /// <summary>
    /// -1 marks an unknown distance, which makes DetectStartFinishCrossing return false.
    /// </summary>
    private double _prevLapDistanceM = -1;

    /// <summary>
    /// Highest current-lap time since the last baseline or lap start; it decides whether a
    /// LastLapTime change is the late publication of a crossing already handled.
    /// </summary>
    private double _peakCurrentLapSeconds;
    private bool _seeded;
    /// <summary>
    /// Any invalid tick outside a pending lap latches this to false; it is copied into the next
    /// pending lap and reset from the current tick at each finalization.
    /// </summary>
    private bool _prevLapValid = true;
    /// <summary>
    /// Armed when a crossing is found from lap distance before LastLapTime moved; cleared when the
    /// late value is consumed or absorbed, or once the new lap passes 8 s.
    /// </summary>
    private bool _absorbDelayedLastLapChange;
    private bool _startedAfterPitExit;
    private bool _enteredPitsThisLap;
    private bool _needAssistsCapture;
    /// <summary>
    /// Copied into each pending lap; pit exit leaves it unchanged, so an out lap carries the last
    /// captured value.
    /// </summary>
    private DriverAssists _assistsAtLapStart;
    /// <summary>
    /// Non-null from detection until finalization; while set, Process opens no new completion and
    /// feeds no coach sectors.
    /// </summary>
    private PendingLapCompletion? _pending;
    private readonly CoachSectorSplit _coachSectors = new();

    public int StintIndex { get; private set; }
    public int FlyingLapCount { get; private set; }
    public TrainingLapPhase Phase { get; private set; }
    public bool CurrentInPits { get; private set; } = true;

    /// <summary>
    /// Number the current lap would get if completed as a flying lap; null outside the flying phase.
    /// </summary>
    public int? CurrentFlyingLapNumber =>
        Phase == TrainingLapPhase.Flying ? FlyingLapCount + 1 : null;

    /// <summary>
    /// Clears any pending lap without emitting it and un-seeds the tracker, so the next Process
    /// call takes fresh baselines.
    /// </summary>
    public void Reset()
    {
        StintIndex = 0;
        FlyingLapCount = 0;
        Phase = TrainingLapPhase.Garage;
        CurrentInPits = true;
        _prevInPits = true;
        _lastSeenLastLapSeconds = -1;
        _prevLapNumber = -1;
        _prevLapStartEt = -1;
        _prevCurrentLapSeconds = 0;
        _prevLapDistanceM = -1;
        _peakCurrentLapSeconds = 0;
        _seeded = false;
        _prevLapValid = true;
        _absorbDelayedLastLapChange = false;
        _startedAfterPitExit = false;
        _enteredPitsThisLap = false;
        _needAssistsCapture = false;
        _assistsAtLapStart = default;
        _pending = null;
        _coachSectors.Reset();
    }

    /// <summary>
    /// Returns a finished lap only on the tick its pending completion is finalized; pit edges and
    /// phase must be settled first, because finalization and new detection both read them.
    /// </summary>
    public LapStintTickResult Process(in LapStintTickInput input)
    {
        CurrentInPits = input.InPits;

        // Skipped while a lap is pending, so ticks of the following lap never feed the splits used
        // for the pending lap's sectors.
        if (_pending is null)
            _coachSectors.Observe(input.Sector, input.LapStartEt, input.CurrentLapTimeSeconds);

        if (!_seeded)
        {
            // Seeding takes the current LastLapTime, distance and timers as baseline, so a lap
            // time already shown when tracking starts is not reported as a completion.
            BaselineCrossingSignals(in input);
            _prevInPits = input.InPits;
            _seeded = true;
        }

        bool justLeftPits = _prevInPits && !input.InPits;
        bool justEnteredPits = !_prevInPits && input.InPits;

        // Rebaselining here drops pit-lane distance and timer values so they cannot be read as a
        // start/finish wrap or a new lap time.
        if (justLeftPits)
        {
            StintIndex++;
            _startedAfterPitExit = true;
            _enteredPitsThisLap = false;
            Phase = TrainingLapPhase.OutLap;
            _needAssistsCapture = false;
            _absorbDelayedLastLapChange = false;
            BaselineCrossingSignals(in input);
        }

        if (justEnteredPits)
        {
            _enteredPitsThisLap = true;
            if (Phase is TrainingLapPhase.OutLap or TrainingLapPhase.Flying or TrainingLapPhase.InLap)
                Phase = TrainingLapPhase.InLap;
        }
        else if (input.InPits && Phase is TrainingLapPhase.OutLap or TrainingLapPhase.Flying)
        {
            _enteredPitsThisLap = true;
            Phase = TrainingLapPhase.InLap;
        }

        // Garage stop without an entry/exit edge.
        if (input.InPits
            && !input.PlayerInRealtime
            && _pending is null
            && Phase is TrainingLapPhase.OutLap or TrainingLapPhase.Flying or TrainingLapPhase.InLap)
        {
            // A pending lap is left untouched here so it can finalize as an in lap first.
            Phase = TrainingLapPhase.Garage;
        }

        _prevInPits = input.InPits;

        // Track peak before timers can reset in the garage.
        if (input.CurrentLapTimeSeconds > _peakCurrentLapSeconds)
            _peakCurrentLapSeconds = input.CurrentLapTimeSeconds;

        // After 8 s of a flying lap, any later LastLapTime change counts as a real completion.
        if (_absorbDelayedLastLapChange
            && Phase == TrainingLapPhase.Flying
            && _peakCurrentLapSeconds >= AbsorbDelayedLastLapMaxPeakCurrentSeconds)
        {
            _absorbDelayedLastLapChange = false;
        }

        if (_pending is not null)
        {
            if (input.InPits)
                _pending.EnteredPits = true;

            TryRefreshPendingFromLastLap(in input);
            TryRefreshPendingSectors(in input);

            // Example: opened with 8, this reaches 0 on the eighth later tick.
            _pending.TicksRemaining--;
            if (input.InPits || _pending.TicksRemaining <= 0)
            {
                // Fallback sectors must be in place before FinalizePending copies them, and the
                // splitter is reset only afterwards; validity is reset from this tick so the new
                // lap starts clean.
                ApplyCoachSectorFallback(_pending);
                var result = FinalizePending(_pending, input.InPits);
                _pending = null;
                _coachSectors.Reset();
                BeginLapAfterCompletion(result.Kind, in input);
                RememberCrossingSignals(in input);
                ResetLapValidity(input.IsCurrentLapValid);
                return new LapStintTickResult(result, true);
            }

            RememberCrossingSignals(in input);
            return new LapStintTickResult(null, false);
        }

        // Runs only with no lap pending, so invalid ticks inside the grace window are not latched.
        LatchLapValidity(input.IsCurrentLapValid);

        double lastLap = input.LastLapTimeSeconds;
        // Example: 92.3410 then 92.3412 is no change; 0 or -1 is ignored.
        bool lastLapChanged = lastLap > 0.5
            && Math.Abs(lastLap - _lastSeenLastLapSeconds) > 0.0005;

        if (lastLapChanged && _absorbDelayedLastLapChange)
        {
            // Example: an out-lap crossing finalizes, then LastLapTime appears while the new lap's
            // peak is 3 s; it is only recorded, so the lap is not reported twice.
            if (_peakCurrentLapSeconds < AbsorbDelayedLastLapMaxPeakCurrentSeconds)
            {
                _lastSeenLastLapSeconds = lastLap;
                _absorbDelayedLastLapChange = false;
                RememberCrossingSignals(in input);
                MaybeCaptureAssists(in input);
                return new LapStintTickResult(
                    null,
                    Phase is TrainingLapPhase.OutLap or TrainingLapPhase.Flying or TrainingLapPhase.InLap);
            }

            _absorbDelayedLastLapChange = false;
        }

        if (lastLapChanged)
        {
            // SawLastLapTime set to true keeps TryRefreshPendingFromLastLap from overwriting these
            // game values.
            _pending = new PendingLapCompletion
            {
                LapTime = TimeSpan.FromSeconds(lastLap),
                Sector1 = input.LastSector1,
                Sector2 = input.LastSector2,
                Sector3 = input.LastSector3,
                IsValid = _prevLapValid,
                StartedAfterPitExit = _startedAfterPitExit,
                EnteredPits = _enteredPitsThisLap || input.InPits,
                AssistsAtStart = _assistsAtLapStart,
                StintIndex = StintIndex,
                TicksRemaining = PendingGraceTicks,
                SawLastLapTime = true,
            };
            _lastSeenLastLapSeconds = lastLap;
            _absorbDelayedLastLapChange = false;

            // A lap that touched the pits is finalized at once as an in lap, without a grace
            // window.
            if (_pending.EnteredPits)
            {
                ApplyCoachSectorFallback(_pending);
                var result = FinalizePending(_pending, endsInPits: true);
                _pending = null;
                _coachSectors.Reset();
                BeginLapAfterCompletion(result.Kind, in input);
                RememberCrossingSignals(in input);
                ResetLapValidity(input.IsCurrentLapValid);
                return new LapStintTickResult(result, true);
            }

            RememberCrossingSignals(in input);
            return new LapStintTickResult(null, false);
        }

        // Przejazd przez linię start/meta wykryty z CurrentLapDistance na okrążeniu
        // wyjazdowym, zanim LastLapTime zostało opublikowane.
        if (Phase == TrainingLapPhase.OutLap
            && DetectStartFinishCrossing(in input))
        {
            // Example: timer 125.4 on the previous tick and 0.1 now gives 125.4; if the previous
            // timer was not above 0.5 s, the current one is used, kept at least 0.01 s.
            double pendingTimeSeconds = _prevCurrentLapSeconds > 0.5
                ? _prevCurrentLapSeconds
                : Math.Max(input.CurrentLapTimeSeconds, 0.01);

            _pending = new PendingLapCompletion
            {
                LapTime = TimeSpan.FromSeconds(pendingTimeSeconds),
                Sector1 = input.LastSector1,
                Sector2 = input.LastSector2,
                Sector3 = input.LastSector3,
                IsValid = _prevLapValid,
                StartedAfterPitExit = _startedAfterPitExit,
                EnteredPits = _enteredPitsThisLap || input.InPits,
                AssistsAtStart = _assistsAtLapStart,
                StintIndex = StintIndex,
                TicksRemaining = PendingGraceTicks,
                SawLastLapTime = false,
            };
            // A late LastLapTime publication for this completed lap often follows
            // within a few ticks; the absorb flag keeps it from opening a second pending lap.
            _absorbDelayedLastLapChange = true;

            if (_pending.EnteredPits)
            {
                ApplyCoachSectorFallback(_pending);
                var result = FinalizePending(_pending, endsInPits: true);
                _pending = null;
                _coachSectors.Reset();
                BeginLapAfterCompletion(result.Kind, in input);
                RememberCrossingSignals(in input);
                ResetLapValidity(input.IsCurrentLapValid);
                return new LapStintTickResult(result, true);
            }

            RememberCrossingSignals(in input);
            return new LapStintTickResult(null, false);
        }

        MaybeCaptureAssists(in input);
        RememberCrossingSignals(in input);
        return new LapStintTickResult(null, Phase is TrainingLapPhase.OutLap or TrainingLapPhase.Flying or TrainingLapPhase.InLap);
    }

    /// <summary>
    /// Example: on a 5000 m track, 4980 then 12 passes the half/quarter test. Without a length
    /// above 500 m it relies on the absolute test (from at least 800 m to at most 250 m, dropping
    /// 500 m) or the out-lap test with a 4000 m hint.
    /// </summary>
    private bool DetectStartFinishCrossing(in LapStintTickInput input)
    {
        if (input.InPits)
            return false;

        double prev = _prevLapDistanceM;
        double cur = input.LapDistanceM;
        if (prev < 0 || cur < 0)
            return false;

        double trackLength = input.TrackLengthM;
        if (trackLength > 500)
        {
            if (prev >= trackLength * 0.5 && cur <= trackLength * 0.25)
                return true;

            if (Phase == TrainingLapPhase.OutLap
                && LooksLikeOutLapStartFinish(prev, cur, trackLength, input.CurrentLapTimeSeconds))
            {
                return true;
            }
        }

        if (prev >= 800 && cur <= 250 && prev - cur >= 500)
            return true;

        if (Phase == TrainingLapPhase.OutLap && trackLength <= 500
            && LooksLikeOutLapStartFinish(prev, cur, 4000, input.CurrentLapTimeSeconds))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Example with hint 4000: band 800 m, required drop 40 m; 700 m to 100 m with the previous
    /// timer at 60 s and the current at 0.4 s passes, since 0.4 is not above min(5, 30).
    /// </summary>
    private bool LooksLikeOutLapStartFinish(
        double prevDist,
        double curDist,
        double trackLengthHint,
        double currentLapTimeSeconds)
    {
        if (prevDist <= curDist)
            return false;

        double startBand = Math.Max(250, trackLengthHint * 0.2);
        if (curDist > startBand)
            return false;

        double minDrop = Math.Max(40, trackLengthHint * 0.008);
        if (prevDist - curDist < minDrop)
            return false;

        // Under 3 s no real lap was running, so no timer reset can be seen.
        if (_prevCurrentLapSeconds < 3.0)
            return false;

        if (currentLapTimeSeconds > Math.Min(5.0, _prevCurrentLapSeconds * 0.5))
            return false;

        return true;
    }

    /// <summary>
    /// Only for laps opened from lap distance: the first new LastLapTime replaces the estimated
    /// time and all three sectors, including null ones, and disarms absorption.
    /// </summary>
    private void TryRefreshPendingFromLastLap(in LapStintTickInput input)
    {
        if (_pending is null || _pending.SawLastLapTime)
            return;

        double lastLap = input.LastLapTimeSeconds;
        if (lastLap <= 0.5 || Math.Abs(lastLap - _lastSeenLastLapSeconds) <= 0.0005)
            return;

        _pending.LapTime = TimeSpan.FromSeconds(lastLap);
        _pending.Sector1 = input.LastSector1;
        _pending.Sector2 = input.LastSector2;
        _pending.Sector3 = input.LastSector3;
        _pending.SawLastLapTime = true;
        _lastSeenLastLapSeconds = lastLap;
        _absorbDelayedLastLapChange = false;
    }

    /// <summary>
    /// Fills sectors still missing in the pending lap from the latest published values.
    /// Nie nadpisuje pól, które już mają wartość.
    /// </summary>
    private void TryRefreshPendingSectors(in LapStintTickInput input)
    {
        if (_pending is null)
            return;

        if (!_pending.Sector1.HasValue && input.LastSector1.HasValue)
            _pending.Sector1 = input.LastSector1;
        if (!_pending.Sector2.HasValue && input.LastSector2.HasValue)
            _pending.Sector2 = input.LastSector2;
        if (!_pending.Sector3.HasValue && input.LastSector3.HasValue)
            _pending.Sector3 = input.LastSector3;
    }

    /// <summary>
    /// Gdy brakuje któregoś sektora, uzupełnia brakujące wartości z <see cref="CoachSectorSplit"/>,
    /// o ile da się wyznaczyć wszystkie trzy.
    /// </summary>
    private void ApplyCoachSectorFallback(PendingLapCompletion pending)
    {
        if (pending.Sector1.HasValue && pending.Sector2.HasValue && pending.Sector3.HasValue)
            return;

        (TimeSpan? s1, TimeSpan? s2, TimeSpan? s3) = _coachSectors.TryResolve(
            pending.LapTime.TotalSeconds);

        if (!s1.HasValue || !s2.HasValue || !s3.HasValue)
            return;

        // Only missing fields are filled, so a lap can mix game sectors with split-derived ones.
        if (!pending.Sector1.HasValue)
            pending.Sector1 = s1;
        if (!pending.Sector2.HasValue)
            pending.Sector2 = s2;
        if (!pending.Sector3.HasValue)
            pending.Sector3 = s3;
    }

    /// <summary>
    /// Unlike RememberCrossingSignals it also takes LastLapTime and restarts the peak.
    /// </summary>
    private void BaselineCrossingSignals(in LapStintTickInput input)
    {
        _lastSeenLastLapSeconds = input.LastLapTimeSeconds;
        _prevLapNumber = input.LapNumber;
        _prevLapStartEt = input.LapStartEt;
        _prevCurrentLapSeconds = input.CurrentLapTimeSeconds;
        _prevLapDistanceM = input.LapDistanceM;
        _peakCurrentLapSeconds = input.CurrentLapTimeSeconds;
    }

    /// <summary>
    /// Called on every return path of Process, so the next tick compares against this one.
    /// </summary>
    private void RememberCrossingSignals(in LapStintTickInput input)
    {
        _prevLapNumber = input.LapNumber;
        _prevLapStartEt = input.LapStartEt;
        _prevCurrentLapSeconds = input.CurrentLapTimeSeconds;
        _prevLapDistanceM = input.LapDistanceM;
    }

    /// <summary>
    /// Only ResetLapValidity sets it true again.
    /// </summary>
    private void LatchLapValidity(bool isCurrentLapValid)
    {
        if (!isCurrentLapValid)
            _prevLapValid = false;
    }

    private void ResetLapValidity(bool isCurrentLapValid)
    {
        _prevLapValid = isCurrentLapValid;
    }

    /// <summary>
    /// Runs only on ticks with no pending lap, so the capture lands on the first such flying tick.
    /// </summary>
    private void MaybeCaptureAssists(in LapStintTickInput input)
    {
        if (!_needAssistsCapture || Phase != TrainingLapPhase.Flying)
            return;

        _assistsAtLapStart = new DriverAssists(
            input.AbsLevel,
            input.TcLevel,
            input.TcCut,
            input.TcSlip,
            (float)input.FuelCapacity,
            (float)input.RearBrakeBias);
        _needAssistsCapture = false;
    }

    private ClassifiedLapResult FinalizePending(PendingLapCompletion pending, bool endsInPits)
    {
        // In wins over Out and Out over Flying: an out lap ending in the pits is reported as In.
        TrainingLapKind kind;
        if (pending.EnteredPits || endsInPits)
            kind = TrainingLapKind.In;
        else if (pending.StartedAfterPitExit)
            kind = TrainingLapKind.Out;
        else
            kind = TrainingLapKind.Flying;

        int? flyingNumber = null;

        if (kind == TrainingLapKind.Flying)
        {
            // The count spans stints and only Reset clears it: laps 1 and 2 in one stint are
            // followed by 3 in the next.
            FlyingLapCount++;
            flyingNumber = FlyingLapCount;
        }

        return new ClassifiedLapResult
        {
            Kind = kind,
            LapTime = pending.LapTime,
            Sector1 = pending.Sector1,
            Sector2 = pending.Sector2,
            Sector3 = pending.Sector3,
            IsValid = pending.IsValid,
            StintIndex = pending.StintIndex,
            FlyingLapNumber = flyingNumber,
            AssistsAtStart = pending.AssistsAtStart,
        };
    }

    /// <summary>
    /// The absorb flag survives the non-In branches, so an out-lap crossing can still absorb the
    /// late LastLapTime during the first flying lap.
    /// </summary>
    private void BeginLapAfterCompletion(TrainingLapKind completedKind, in LapStintTickInput input)
    {
        _startedAfterPitExit = false;
        _enteredPitsThisLap = input.InPits;
        _peakCurrentLapSeconds = input.CurrentLapTimeSeconds;

        if (completedKind == TrainingLapKind.In)
        {
            Phase = TrainingLapPhase.Garage;
            _needAssistsCapture = false;
            _absorbDelayedLastLapChange = false;
            return;
        }

        if (input.InPits)
        {
            Phase = TrainingLapPhase.InLap;
            _enteredPitsThisLap = true;
            _needAssistsCapture = false;
        }
        else
        {
            Phase = TrainingLapPhase.Flying;
            _needAssistsCapture = true;
        }
    }

    /// <summary>
    /// Time and sectors stay settable for grace-window refreshes; the values taken at detection are
    /// init-only.
    /// </summary>
    private sealed class PendingLapCompletion
    {
        public required TimeSpan LapTime { get; set; }
        public TimeSpan? Sector1 { get; set; }
        public TimeSpan? Sector2 { get; set; }
        public TimeSpan? Sector3 { get; set; }
        public required bool IsValid { get; init; }
        public required bool StartedAfterPitExit { get; init; }
        public bool EnteredPits { get; set; }
        public required DriverAssists AssistsAtStart { get; init; }
        public required int StintIndex { get; init; }
        public int TicksRemaining { get; set; }
        public bool SawLastLapTime { get; set; }
    }
}
