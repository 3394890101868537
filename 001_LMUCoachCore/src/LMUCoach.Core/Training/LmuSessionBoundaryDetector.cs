/*
 * Turns per-frame game readings into session open and close decisions, keeping the open session's
 * track, car, model, type and last accepted elapsed time (ET) between calls. Callers pass each
 * frame to Observe. It drops malformed frames, closes when the game stops running, and opens once
 * track and car are known and a session is active. It replaces the session when the combination
 * changes or ET jumps back. Opened events are built from the stored fields after Open has written
 * them.
 */
namespace LMUCoach.Core.Training;

/// <summary>Pure input captured from an LMU pass frame.</summary>
public readonly record struct LmuSessionBoundaryInput(
    bool GameRunning,
    int RawSession,
    int NumVehicles,
    bool ActiveSessionAvailable,
    double SessionCurrentEt,
    string TrackRaw,
    string CarRaw,
    string VehicleModel,
    string SessionType);

/// <summary>Close events expressed without live DB/SDK objects.</summary>
public sealed class LmuSessionClosedEvent
{
    public required LmuSessionCloseReason Reason { get; init; }
}

/// <summary>Open events expressed without live DB/SDK objects.</summary>
public sealed class LmuSessionOpenedEvent
{
    public required string TrackRaw { get; init; }
    public required string CarRaw { get; init; }
    public required string VehicleModel { get; init; }
    public required string SessionType { get; init; }
    /// <summary>
    /// Set from the `now` passed to the Observe call that opened the session.
    /// </summary>
    public required DateTimeOffset FirstSeenAt { get; init; }
}

public sealed class LmuSessionBoundaryResult
{
    public required LmuSessionBoundaryDecisionKind Kind { get; init; }
    /// <summary>
    /// Short code naming the branch taken, such as "bad_frame", "et_reset" or "none".
    /// </summary>
    public required string Reason { get; init; }
    public LmuSessionClosedEvent? Closed { get; init; }
    public LmuSessionOpenedEvent? Opened { get; init; }

    public static LmuSessionBoundaryResult None() => new()
    {
        Kind = LmuSessionBoundaryDecisionKind.None,
        Reason = "none",
    };

    public static LmuSessionBoundaryResult Ignored(string reason) => new()
    {
        Kind = LmuSessionBoundaryDecisionKind.Ignored,
        Reason = reason,
    };
}

/// <summary>
/// Classifies LMU shared-memory frames into session open/close decisions. This
/// is intentionally context-free: callers bring model, ET, game/session truth.
/// </summary>
public sealed class LmuSessionBoundaryDetector
{
    /// <summary>
    /// Only Open sets this to true; only CloseState sets it to false.
    /// </summary>
    private bool _sessionOpen;
    private string _track = "";
    private string _car = "";
    private string _vehicleModel = "";
    private string _sessionType = "";
    /// <summary>
    /// ET from the last frame accepted while open; a drop from it is treated as a session restart.
    /// </summary>
    private double _lastGoodEt;
    private bool _hasLastGoodEt;
    private DateTimeOffset _firstSeenAt;

    public bool IsSessionOpen => _sessionOpen;

    public LmuSessionBoundaryResult Observe(in LmuSessionBoundaryInput input, DateTimeOffset now)
    {
        // Checked before GameRunning, so a malformed frame never closes a session, even when the
        // game is not running.
        if (input.RawSession < 0 || input.NumVehicles <= 0)
            return LmuSessionBoundaryResult.Ignored("bad_frame");

        if (!input.GameRunning)
        {
            if (!_sessionOpen)
                return LmuSessionBoundaryResult.Ignored("game_gone_idle");
            return CloseOnly(LmuSessionCloseReason.GameGone, "game_gone");
        }

        // Null names become empty strings, and a blank session type becomes "None", which later
        // counts as unknown.
        string track = (input.TrackRaw ?? "").Trim();
        string car = (input.CarRaw ?? "").Trim();
        string model = (input.VehicleModel ?? "").Trim();
        string type = string.IsNullOrWhiteSpace(input.SessionType) ? "None" : input.SessionType.Trim();
        double et = input.SessionCurrentEt;

        if (!_sessionOpen)
        {
            // Opening needs a non-empty track and car plus an active session; the model may be
            // empty.
            if (string.IsNullOrEmpty(track) || string.IsNullOrEmpty(car))
                return LmuSessionBoundaryResult.Ignored("no_identity");
            if (!input.ActiveSessionAvailable)
                return LmuSessionBoundaryResult.Ignored("inactive_no_open");

            Open(track, car, model, type, et, now);
            return new LmuSessionBoundaryResult
            {
                Kind = LmuSessionBoundaryDecisionKind.Opened,
                Reason = "session_opened",
                Opened = CurrentOpenedEvent(),
            };
        }

        // While open, inactive frames keep the session without touching the stored identity or ET.
        if (!input.ActiveSessionAvailable)
            return LmuSessionBoundaryResult.Ignored("active_false_hold");

        // A switch needs both track and car present, and the session type counts only when known.
        // The comparison ignores case, so "Spa" after "SPA" is not a change.
        if (!string.IsNullOrEmpty(track) && !string.IsNullOrEmpty(car) &&
            (Changed(_track, track) || Changed(_car, car) || (type != "None" && Changed(_sessionType, type))))
        {
            LmuSessionClosedEvent closed = CloseState(LmuSessionCloseReason.ComboChanged);
            Open(track, car, model, type, et, now);
            return new LmuSessionBoundaryResult
            {
                Kind = LmuSessionBoundaryDecisionKind.ClosedAndOpened,
                Reason = "combo_changed",
                Closed = closed,
                Opened = CurrentOpenedEvent(),
            };
        }

        // Example: stored ET 1800.5 and new ET 2.0 close and reopen; stored ET 25.0 and new ET 3.0
        // do not, since 25.0 is not above 30.0. Blank fields in the new frame fall back to the
        // stored values.
        if (_hasLastGoodEt && _lastGoodEt > 30.0 && et < 10.0)
        {
            LmuSessionClosedEvent closed = CloseState(LmuSessionCloseReason.EtReset);
            string nextTrack = !string.IsNullOrEmpty(track) ? track : _track;
            string nextCar = !string.IsNullOrEmpty(car) ? car : _car;
            string nextModel = !string.IsNullOrEmpty(model) ? model : _vehicleModel;
            string nextType = !string.IsNullOrEmpty(type) && type != "None" ? type : _sessionType;
            Open(nextTrack, nextCar, nextModel, nextType, et, now);
            return new LmuSessionBoundaryResult
            {
                Kind = LmuSessionBoundaryDecisionKind.ClosedAndOpened,
                Reason = "et_reset",
                Closed = closed,
                Opened = CurrentOpenedEvent(),
            };
        }

        // Blank or "None" values never erase stored identity, while non-blank values overwrite it,
        // including differences only in case.
        if (!string.IsNullOrEmpty(track)) _track = track;
        if (!string.IsNullOrEmpty(car)) _car = car;
        if (!string.IsNullOrEmpty(model)) _vehicleModel = model;
        if (!string.IsNullOrEmpty(type) && type != "None") _sessionType = type;

        // Only frames that reach this point advance the ET baseline.
        _lastGoodEt = et;
        _hasLastGoodEt = true;
        return LmuSessionBoundaryResult.None();
    }

    private LmuSessionBoundaryResult CloseOnly(LmuSessionCloseReason reason, string reasonText)
    {
        LmuSessionClosedEvent closed = CloseState(reason);
        return new LmuSessionBoundaryResult
        {
            Kind = LmuSessionBoundaryDecisionKind.Closed,
            Reason = reasonText,
            Closed = closed,
        };
    }

    /// <summary>
    /// Clears the ET baseline so a later reset check cannot compare against a stale value; identity
    /// fields keep their old contents.
    /// </summary>
    private LmuSessionClosedEvent CloseState(LmuSessionCloseReason reason)
    {
        _sessionOpen = false;
        _hasLastGoodEt = false;
        _lastGoodEt = 0.0;
        return new LmuSessionClosedEvent { Reason = reason };
    }

    /// <summary>
    /// Records `et` as the new baseline, so the next frame's reset check compares against the ET at
    /// open.
    /// </summary>
    private void Open(string track, string car, string model, string sessionType,
        double et, DateTimeOffset now)
    {
        _sessionOpen = true;
        _track = track;
        _car = car;
        _vehicleModel = model;
        _sessionType = sessionType;
        _firstSeenAt = now;
        _lastGoodEt = et;
        _hasLastGoodEt = true;
    }

    private LmuSessionOpenedEvent CurrentOpenedEvent() => new()
    {
        TrackRaw = _track,
        CarRaw = _car,
        VehicleModel = _vehicleModel,
        SessionType = _sessionType,
        FirstSeenAt = _firstSeenAt,
    };

    /// <summary>
    /// Case-insensitive ordinal comparison; two empty strings count as equal.
    /// </summary>
    private static bool Changed(string previous, string next) =>
        !string.Equals(previous, next, StringComparison.OrdinalIgnoreCase);
}
