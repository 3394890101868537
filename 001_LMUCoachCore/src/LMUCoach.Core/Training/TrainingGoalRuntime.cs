/*
 * Tracks a driver's progress on a frozen training plan's objectives from live lap telemetry and
 * turns it into an overlay state. A caller binds a plan and the session's track and car, then
 * feeds each telemetry tick to OnLiveTick. That method picks the objective in focus, fires
 * approach cues, samples speed inside corners and resolves a corner once it is left.
 * OnFlyingLapCompleted then evaluates any objective the live path did not resolve, using the lap
 * result or its samples. Per-objective state sits in a dictionary keyed by objective id, next to
 * shared fields for focus, shown value, status and previous distance, which BuildState reads to
 * render.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LMUCoach.Core.Training;

public sealed class TrainingGoalRuntime
{
    /// <summary>
    /// Distances before a corner's start at which cues fire; index i maps to bit 1 &lt;&lt; i in
    /// ApproachFiredMask, so each cue fires at most once per objective per lap.
    /// </summary>
    public static readonly int[] ApproachCueDistancesM = [300, 200, 100];

    /// <summary>
    /// Per-objective runtime keyed by ObjectiveId; rebuilt on every non-null BindPlan, and never
    /// empty afterwards because ResolveObjectives yields at least one objective.
    /// </summary>
    private readonly Dictionary<long, ObjectiveRuntime> _byId = new();
    private TrainingGoalFrozenPlan? _plan;
    /// <summary>
    /// Lap distance of the previous accepted tick; -1 means no tick yet this lap, which makes the
    /// next tick a first tick that neither fires cues nor resolves corners.
    /// </summary>
    private double _prevDistM = -1;
    /// <summary>
    /// Objective shown on the overlay; 0 or an id missing from _byId makes FocusRuntime return
    /// null.
    /// </summary>
    private long _focusId;
    /// <summary>
    /// Value shown beside the status; BuildState may overwrite it when it re-checks a shown result.
    /// </summary>
    private double? _lastValue;
    private TrainingGoalOverlayStatus _status = TrainingGoalOverlayStatus.NoActivePlan;
    /// <summary>
    /// Session keys from SetSessionIdentity; while either is blank IsContextMismatch reports no
    /// mismatch.
    /// </summary>
    private string? _sessionTrackKey;
    private string? _sessionCarKey;

    public TrainingGoalFrozenPlan? Plan => _plan;

    /// <summary>
    /// A plan whose PlanId, TrackKey and CarKey equal the bound plan's (ordinal comparison) counts
    /// as the same instance: objectives are rebuilt from the new definitions but flags and lap
    /// state carry over by id, and status is kept. Any other plan resets lap state and status and
    /// picks a focus at the last known distance.
    /// </summary>
    public void BindPlan(TrainingGoalFrozenPlan? plan)
    {
        if (plan is null)
        {
            if (_plan is not null)
                OverlayDebugLog.Event("goal", "bind NULL (cleared)");
            _plan = null;
            _byId.Clear();
            _focusId = 0;
            ResetLiveLap();
            _status = TrainingGoalOverlayStatus.NoActivePlan;
            return;
        }

        var sameInstance = _plan is not null
            && _plan.PlanId == plan.PlanId
            && string.Equals(_plan.TrackKey, plan.TrackKey, StringComparison.Ordinal)
            && string.Equals(_plan.CarKey, plan.CarKey, StringComparison.Ordinal);

        _plan = plan;
        // Must run before EnsureFocusAt below, which searches the rebuilt _byId.
        RebuildObjectiveRuntimes(preserveLapState: sameInstance);

        if (!sameInstance)
        {
            var objsSummary = string.Join(",",
                plan.Objectives?.Select(o => $"{o.ScopeLabel}:{o.Intent}") ?? Array.Empty<string>());
            OverlayDebugLog.Event("goal",
                $"bind planId={plan.PlanId} {plan.TrackKey}|{plan.CarKey} tasks={plan.PlanTotal} completed={plan.PlanCompleted} focusId={plan.FocusObjectiveId} objs=[{objsSummary}]");
        }

        if (!sameInstance)
        {
            // New plan binding: previous best status must not carry over.
            ResetLiveLap();
            _status = TrainingGoalOverlayStatus.NotEnoughData;
            _lastValue = null;
            // With no tick yet this lap (_prevDistM is -1) the focus search starts from distance
            // 0.
            EnsureFocusAt(_prevDistM < 0 ? 0 : _prevDistM);
        }
        else if (_focusId == 0 || !_byId.ContainsKey(_focusId))
        {
            EnsureFocusAt(_prevDistM < 0 ? 0 : _prevDistM);
        }
    }

    /// <summary>
    /// Stores the keys every call but only logs when either changes, compared ignoring case.
    /// </summary>
    public void SetSessionIdentity(string? trackKey, string? carKey)
    {
        var changed = !string.Equals(_sessionTrackKey, trackKey, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_sessionCarKey, carKey, StringComparison.OrdinalIgnoreCase);
        _sessionTrackKey = trackKey;
        _sessionCarKey = carKey;
        if (changed)
            OverlayDebugLog.Event("goal",
                $"sessionIdentity {trackKey}|{carKey} plan={_plan?.TrackKey}|{_plan?.CarKey} mismatch={IsContextMismatch()}");
    }

    /// <summary>
    /// Clears every objective's success history, so windows and streaks restart from zero for the
    /// new recording.
    /// </summary>
    public void OnRecordingStarted()
    {
        foreach (var o in _byId.Values)
            o.Flags.Clear();
        ResetLiveLap();
        _lastValue = null;
        _status = _plan is null ? TrainingGoalOverlayStatus.NoActivePlan : TrainingGoalOverlayStatus.NotEnoughData;
        EnsureFocusAt(0);
    }

    /// <summary>
    /// Per-lap state is dropped but flags stay; status becomes ProvisionallyAchieved if the focus
    /// window is met, else PausedOutOfLap if any objective has history, else it is left as it was.
    /// </summary>
    public void OnRecordingStopped()
    {
        ResetLiveLap();
        if (_plan is null)
        {
            _status = TrainingGoalOverlayStatus.NoActivePlan;
            return;
        }

        var focus = FocusRuntime();
        if (focus is not null && WindowMet(focus))
            _status = TrainingGoalOverlayStatus.ProvisionallyAchieved;
        else if (_byId.Values.Any(o => o.Flags.Count > 0))
            _status = TrainingGoalOverlayStatus.PausedOutOfLap;
    }

    /// <summary>
    /// Steps run in a fixed order: guards, lap wrap, focus move, approach cue, corner sampling and
    /// resolution, then storing the distance. Guarded-out ticks return the default result and leave
    /// _prevDistM untouched.
    /// </summary>
    public TrainingGoalLiveTickResult OnLiveTick(
        double lapDistM,
        double speedKph,
        bool isFlyingLap,
        bool lapValid,
        double trackLengthM)
    {
        var result = default(TrainingGoalLiveTickResult);

        if (_plan is null || IsContextMismatch() || _byId.Count == 0)
            return result;

        if (!isFlyingLap || lapDistM < 0)
            return result;

        // A large backward jump in distance is treated as a new lap. ResetLiveLap sets _prevDistM
        // to -1, so this same tick counts as a first tick below.
        if (_prevDistM >= 0 && IsLapDistanceWrap(_prevDistM, lapDistM, trackLengthM))
        {
            ResetLiveLap();
            _status = TrainingGoalOverlayStatus.NotEnoughData;
            _lastValue = null;
            EnsureFocusAt(0);
            result = result with { OverlayHintChanged = true };
        }

        // On a first tick there is no previous distance to test crossings against, so cues and
        // corner exits are skipped; in-corner samples are still taken.
        var firstTick = _prevDistM < 0;

        // Cue typu "co dalej" pojawia sie NATYCHMIAST po zamknieciu poprzedniego
        // zakretu (a nie dopiero gdy pierwszy split w polu punktow histerezy).
        // Po rozstrzygnieciu zakretu reset focusu na najblizszy przyszly cel,
        // o ile pozycja jest "po" jego wejsciu — inaczej zostaje na zakonczonym
        // zadaniu z live value i statusem HIT/MISS do nastepnego tic-u.
        if (!firstTick
            && (_status == TrainingGoalOverlayStatus.Hit
                || _status == TrainingGoalOverlayStatus.Miss
                || _status == TrainingGoalOverlayStatus.ProvisionallyAchieved
                || _status == TrainingGoalOverlayStatus.InvalidLap))
        {
            // Focus leaves a resolved corner only once the car is more than 40 m past its end,
            // e.g. end 620 m keeps the result on screen until 660 m.
            if (FocusRuntime() is { ResolvedThisLap: true } resolvedFocus
                && resolvedFocus.Def.CornerEndDistM is { } focusEnd
                && lapDistM > focusEnd + 40)
            {
                var resolvedId = resolvedFocus.Def.ObjectiveId;
                EnsureFocusAt(lapDistM);
                var newFocus = FocusRuntime();
                if (newFocus is not null && newFocus.Def.ObjectiveId != resolvedId)
                {
                    _status = newFocus.InCornerSeen ? TrainingGoalOverlayStatus.LiveAttempt : TrainingGoalOverlayStatus.NotEnoughData;
                    _lastValue = newFocus.LiveValue;
                    result = result with { OverlayHintChanged = true };
                }
                else if (newFocus is not null && newFocus.Def.ObjectiveId == resolvedId)
                {
                    // Focus wciaz ten sam (najblizszy zakret = ten sam) — odswiez do
                    // czystego stanu oczekiwania, bez statusu HIT/MISS z poprzedniego.
                    _status = TrainingGoalOverlayStatus.NotEnoughData;
                    _lastValue = null;
                    result = result with { OverlayHintChanged = true };
                }
            }
        }
        else
        {
            // While no result is on screen, focus simply follows position; a change resets the
            // shown value to the new focus's live value.
            var focusIdBefore = _focusId;
            EnsureFocusAt(lapDistM);
            if (_focusId != focusIdBefore)
            {
                var newFocus = FocusRuntime();
                _lastValue = newFocus?.LiveValue;
                _status = newFocus?.InCornerSeen == true
                    ? TrainingGoalOverlayStatus.LiveAttempt
                    : TrainingGoalOverlayStatus.NotEnoughData;
                result = result with { OverlayHintChanged = true };
            }
        }

        var focus = FocusRuntime();

        // Cues only for an unresolved focus with a usable corner range, and only while still
        // before its start.
        if (!firstTick && focus is not null && SupportsLiveCorner(focus.Def) && !focus.ResolvedThisLap)
        {
            double start = focus.Def.CornerStartDistM!.Value;
            if (lapDistM < start)
            {
                for (var ci = 0; ci < ApproachCueDistancesM.Length; ci++)
                {
                    var bit = 1 << ci;
                    if ((focus.ApproachFiredMask & bit) != 0)
                        continue;
                    // Example: corner start 850 m gives cue points 550, 650 and 750 m; a tick from
                    // 540 to 560 crosses 550 and reports 300. A point below 0 (start 150, cue 300)
                    // is skipped. If one tick crosses two points, the first unfired in array order
                    // fires and breaks; the other is never reported, since _prevDistM is then past
                    // it.
                    var cueDist = start - ApproachCueDistancesM[ci];
                    if (cueDist < 0 || _prevDistM >= cueDist || lapDistM < cueDist)
                        continue;
                    focus.ApproachFiredMask |= bit;
                    result = result with { ApproachCueMeters = ApproachCueDistancesM[ci] };
                    break;
                }
            }
        }

        // Objectives in track order, so several corners are checked in driving sequence.
        foreach (var obj in LiveObjectivesOrdered())
        {
            if (obj.ResolvedThisLap || !SupportsLiveCorner(obj.Def))
                continue;

            double start = obj.Def.CornerStartDistM!.Value;
            double end = obj.Def.CornerEndDistM!.Value;

            // Samples only inside the inclusive range [start, end] and with positive speed.
            if (lapDistM >= start && lapDistM <= end && speedKph > 0)
            {
                obj.InCornerSeen = true;
                UpdateLiveSample(obj, speedKph);
                // Only the focus objective switches status to LiveAttempt, and not over a shown
                // Hit, Miss or ProvisionallyAchieved; InvalidLap is not in that list, so a live
                // attempt replaces it.
                if (obj.Def.ObjectiveId == _focusId
                    && _status != TrainingGoalOverlayStatus.Hit
                    && _status != TrainingGoalOverlayStatus.Miss
                    && _status != TrainingGoalOverlayStatus.ProvisionallyAchieved)
                {
                    _status = TrainingGoalOverlayStatus.LiveAttempt;
                    _lastValue = obj.LiveValue;
                    result = result with { OverlayHintChanged = true };
                }
            }

            // Resolves on the tick that crosses the corner end, and only if a sample was seen
            // inside; a corner passed without samples stays for OnFlyingLapCompleted.
            if (!firstTick && !obj.ResolvedThisLap && obj.InCornerSeen && _prevDistM <= end && lapDistM > end)
            {
                // Focus jumps to the resolved objective even if another one was focused.
                var hit = ResolveObjective(obj, lapValid);
                _focusId = obj.Def.ObjectiveId;
                _lastValue = obj.LiveValue;
                _status = hit
                    ? (WindowMet(obj) ? TrainingGoalOverlayStatus.ProvisionallyAchieved : TrainingGoalOverlayStatus.Hit)
                    : (lapValid ? TrainingGoalOverlayStatus.Miss : TrainingGoalOverlayStatus.InvalidLap);
                // ResolveObjective already returns false on an invalid lap, so InvalidLap here
                // comes from hit false with lapValid false.
                result = result with { CornerResolved = true, ResolvedHit = hit && lapValid, OverlayHintChanged = true };
                // At most one corner resolves per tick.
                break;
            }
        }

        _prevDistM = lapDistM;
        return result;
    }

    /// <summary>
    /// Invalid laps record no flags and non-flying laps only reset. On a valid flying lap every
    /// objective not resolved live is evaluated in track order, objectives without a corner start
    /// last; those with no value are skipped, and the last one evaluated sets focus, value and
    /// status.
    /// </summary>
    public void OnFlyingLapCompleted(
        ClassifiedLapResult lap,
        IReadOnlyList<LapTelemetrySample>? samples)
    {
        if (_plan is null)
        {
            _status = TrainingGoalOverlayStatus.NoActivePlan;
            ResetLiveLap();
            return;
        }

        if (IsContextMismatch())
        {
            _status = TrainingGoalOverlayStatus.ContextMismatch;
            ResetLiveLap();
            return;
        }

        if (lap.Kind != TrainingLapKind.Flying)
        {
            ResetLiveLap();
            return;
        }

        if (!lap.IsValid)
        {
            _status = TrainingGoalOverlayStatus.InvalidLap;
            ResetLiveLap();
            EnsureFocusAt(0);
            return;
        }

        TrainingGoalOverlayStatus? newStatus = null;
        double? newLive = null;
        var newFocusId = _focusId;

        foreach (var obj in _byId.Values.OrderBy(o => o.Def.CornerStartDistM ?? double.MaxValue).ThenBy(o => o.Def.SortOrder))
        {
            if (obj.ResolvedThisLap)
                continue;

            // A live-sampled corner value is preferred; otherwise the value comes from the lap
            // result and samples.
            double? value = SupportsLiveCorner(obj.Def) && obj.InCornerSeen && obj.LiveValue is not null
                ? obj.LiveValue
                : TryExtract(obj.Def, lap, samples);

            if (value is not { } v)
                continue;

            var ok = TrainingGoalSuccessEvaluator.IsSuccessful(v, obj.Def);
            ApplyFlag(obj, ok);
            obj.ResolvedThisLap = true;
            obj.LiveValue = v;
            newLive = v;
            newFocusId = obj.Def.ObjectiveId;
            newStatus = ok
                ? (WindowMet(obj) ? TrainingGoalOverlayStatus.ProvisionallyAchieved : TrainingGoalOverlayStatus.Hit)
                : TrainingGoalOverlayStatus.Miss;
        }

        // If nothing could be evaluated, the previous focus and status remain.
        if (newStatus is { } status)
        {
            _focusId = newFocusId;
            _lastValue = newLive;
            _status = status;
        }

        ResetLiveLap();
        // A shown result stays on its own objective; the next lap's first tick moves the focus on.
        if (_status is not (TrainingGoalOverlayStatus.Hit
            or TrainingGoalOverlayStatus.Miss
            or TrainingGoalOverlayStatus.ProvisionallyAchieved))
            EnsureFocusAt(0);
    }

    /// <summary>
    /// Without a plan a fixed placeholder state is returned; on a context mismatch the footer names
    /// the plan's track and car. Otherwise the stored status is reconciled with the focus objective
    /// and the shown value before building the state.
    /// </summary>
    public TrainingGoalOverlayState BuildState()
    {
        if (_plan is null)
        {
            return new TrainingGoalOverlayState(
                TrainingGoalPlanIntent.Pace,
                TrainingGoalOverlayStatus.NoActivePlan,
                "cel treningu", "", "", "—",
                null, null, TrainingGoalTargetDirection.GreaterOrEqual, null,
                new TrainingGoalPaceProgress(0, 3), null, null,
                "Brak aktywnego planu",
                null, 0, 0, null);
        }

        if (IsContextMismatch())
        {
            var focusDef = FocusRuntime()?.Def ?? SyntheticFromPlan(_plan);
            return ToState(focusDef, FocusRuntime(), TrainingGoalOverlayStatus.ContextMismatch, _lastValue,
                "Plan: " + _plan.TrackKey + "/" + _plan.CarKey);
        }

        var focusRt = FocusRuntime();
        var focus = focusRt?.Def ?? SyntheticFromPlan(_plan);
        var status = _status;

        // A Hit or a Miss is shown as ProvisionallyAchieved once the focus objective's window is
        // met.
        if (focusRt is not null && status is TrainingGoalOverlayStatus.Hit or TrainingGoalOverlayStatus.Miss
            && WindowMet(focusRt))
            status = TrainingGoalOverlayStatus.ProvisionallyAchieved;

        // The shown value is re-tested against the current focus, which may differ from the
        // objective that produced it: a success status with a failing value falls back to
        // NotEnoughData and the focus's own live value, and a Miss with a passing value becomes
        // Hit or ProvisionallyAchieved. This writes _lastValue, so BuildState changes state.
        if (_lastValue.HasValue && status is TrainingGoalOverlayStatus.Hit
            or TrainingGoalOverlayStatus.Miss
            or TrainingGoalOverlayStatus.ProvisionallyAchieved)
        {
            var ok = TrainingGoalSuccessEvaluator.IsSuccessful(_lastValue.Value, focus);
            if ((status == TrainingGoalOverlayStatus.Hit || status == TrainingGoalOverlayStatus.ProvisionallyAchieved) && !ok)
            {
                status = TrainingGoalOverlayStatus.NotEnoughData;
                _lastValue = focusRt?.LiveValue;
            }
            else if (status == TrainingGoalOverlayStatus.Miss && ok)
                status = WindowMet(focusRt!) ? TrainingGoalOverlayStatus.ProvisionallyAchieved : TrainingGoalOverlayStatus.Hit;
        }

        var state = ToState(focus, focusRt, status, _lastValue);
        
        // Progress text is built only for the debug log line below.
        string progress = state.PaceProgress is { } p
            ? $"{p.Current}/{p.Required}"
            : state.ConsistencyProgress is { } c
                ? $"{c.Hits}/{c.WindowSize}"
                : "-";

        // Distance and corner range are also only used in the log lines.
        double dist = _prevDistM >= 0 ? _prevDistM : 0;
        string corner = focus.CornerStartDistM is { } cs && focus.CornerEndDistM is { } ce
            ? $"{cs:F0}-{ce:F0}" : "n/a";
        OverlayDebugLog.Maybe($"goal-ui:{state.Status}:{state.ScopeLabel}:{state.IntentBadge}", "goal",
            $"ui status={state.Status} focus={state.ScopeLabel} intent={state.IntentBadge} live={state.LiveValue} target={state.TargetValue} progress={progress} dist={dist:F0} corner={corner}");
        if (state.Status is TrainingGoalOverlayStatus.LiveAttempt
            or TrainingGoalOverlayStatus.Hit
            or TrainingGoalOverlayStatus.Miss
            or TrainingGoalOverlayStatus.ProvisionallyAchieved)
        {
            OverlayDebugLog.Heartbeat(TimeSpan.FromSeconds(2), "goal-live",
                $"live status={state.Status} focus={state.ScopeLabel} live={state.LiveValue} target={state.TargetValue} dist={dist:F0} corner={corner}");
        }
        return state;
    }

    /// <summary>
    /// Snapshots per-id state when preserving, rebuilds runtimes from the plan, and restores
    /// snapshots by id; new objectives start empty and removed ones are dropped.
    /// </summary>
    private void RebuildObjectiveRuntimes(bool preserveLapState)
    {
        Dictionary<long, ObjectiveRuntimeSnapshot>? saved = null;
        if (preserveLapState && _byId.Count > 0)
        {
            // Flags are copied with ToList so the snapshot does not share a list with the
            // discarded runtime.
            saved = _byId.ToDictionary(
                kv => kv.Key,
                kv => new ObjectiveRuntimeSnapshot(
                    kv.Value.Flags.ToList(),
                    kv.Value.ApproachFiredMask,
                    kv.Value.InCornerSeen,
                    kv.Value.ResolvedThisLap,
                    kv.Value.LiveValue));
        }

        _byId.Clear();
        foreach (var obj in ResolveObjectives(_plan!))
        {
            var rt = new ObjectiveRuntime(obj);
            if (saved is not null && saved.TryGetValue(obj.ObjectiveId, out var snap))
            {
                rt.Flags.AddRange(snap.Flags);
                rt.ApproachFiredMask = snap.ApproachFiredMask;
                rt.InCornerSeen = snap.InCornerSeen;
                rt.ResolvedThisLap = snap.ResolvedThisLap;
                rt.LiveValue = snap.LiveValue;
            }

            _byId[obj.ObjectiveId] = rt;
        }

        // Fallback focus is the first objective in track order; those without a corner start sort
        // last, ties broken by SortOrder.
        if (_focusId == 0 || !_byId.ContainsKey(_focusId))
        {
            _focusId = _byId.Values
                .OrderBy(o => o.Def.CornerStartDistM ?? double.MaxValue)
                .ThenBy(o => o.Def.SortOrder)
                .FirstOrDefault()?.Def.ObjectiveId ?? 0;
        }
    }

    /// <summary>
    /// A plan without objectives yields one synthetic objective built from the plan's own fields.
    /// </summary>
    private static List<TrainingGoalFrozenObjective> ResolveObjectives(TrainingGoalFrozenPlan plan) =>
        plan.Objectives is { Count: > 0 }
            ? plan.Objectives.ToList()
            : [SyntheticFromPlan(plan)];

    /// <summary>
    /// The synthetic id is FocusObjectiveId when non-zero, else PlanId, so a plan's focus id still
    /// resolves to this objective.
    /// </summary>
    private static TrainingGoalFrozenObjective SyntheticFromPlan(TrainingGoalFrozenPlan plan) =>
        new(
            plan.FocusObjectiveId != 0 ? plan.FocusObjectiveId : plan.PlanId,
            0,
            plan.Intent,
            plan.Metric,
            plan.Sector,
            plan.CornerId,
            plan.CornerStartDistM,
            plan.CornerEndDistM,
            plan.SuccessComparator,
            plan.WindowMode,
            plan.WindowSize,
            plan.SuccessRequired,
            plan.MinimumAttempts,
            plan.Target,
            plan.TargetLow,
            plan.TargetHigh,
            plan.Tolerance,
            plan.SuccessThreshold,
            plan.Unit,
            plan.IntentBadge,
            plan.ScopeLabel,
            plan.MetricLabel,
            TargetShort: string.Empty,
            ServerAchieved: false);

    private ObjectiveRuntime? FocusRuntime() =>
        _byId.TryGetValue(_focusId, out var rt) ? rt : null;

    /// <summary>
    /// The Where filter is what backs the ! on CornerStartDistM in the ordering.
    /// </summary>
    private IEnumerable<ObjectiveRuntime> LiveObjectivesOrdered() =>
        _byId.Values.Where(o => SupportsLiveCorner(o.Def))
            .OrderBy(o => o.Def.CornerStartDistM!.Value)
            .ThenBy(o => o.Def.SortOrder);

    /// <summary>
    /// Two passes over unresolved live corners. First, a corner containing the distance gets focus,
    /// and a changed focus becomes LiveAttempt unless a result is shown. Otherwise the first corner
    /// ending at or after the distance gets focus with status untouched. Example: corners 100-200
    /// and 400-500 at 250 m focus the second; past every corner the focus is unchanged.
    /// </summary>
    private void EnsureFocusAt(double lapDistM)
    {
        foreach (var obj in LiveObjectivesOrdered())
        {
            if (obj.ResolvedThisLap)
                continue;
            double start = obj.Def.CornerStartDistM!.Value;
            double end = obj.Def.CornerEndDistM!.Value;
            if (lapDistM >= start && lapDistM <= end)
            {
                if (_focusId != obj.Def.ObjectiveId)
                {
                    _focusId = obj.Def.ObjectiveId;
                    if (_status is not (TrainingGoalOverlayStatus.Hit
                        or TrainingGoalOverlayStatus.Miss
                        or TrainingGoalOverlayStatus.ProvisionallyAchieved))
                        _status = TrainingGoalOverlayStatus.LiveAttempt;
                }
                return;
            }
        }

        foreach (var obj in LiveObjectivesOrdered())
        {
            if (obj.ResolvedThisLap)
                continue;
            if (obj.Def.CornerEndDistM!.Value >= lapDistM)
            {
                _focusId = obj.Def.ObjectiveId;
                return;
            }
        }
    }

    /// <summary>
    /// Minimum-speed metrics keep the running minimum, so a 78 kph dip beats a later 85; exit speed
    /// keeps the latest in-corner sample, which at resolution is the last one before the corner
    /// end. Other metrics are not sampled.
    /// </summary>
    private static void UpdateLiveSample(ObjectiveRuntime obj, double speedKph)
    {
        var metric = obj.Def.Metric.Trim().ToLowerInvariant();
        if (metric is "v_min_kph" or "min_speed_kph")
        {
            if (obj.LiveValue is null || speedKph < obj.LiveValue.Value)
                obj.LiveValue = speedKph;
        }
        else if (metric == "exit_speed_kph")
            obj.LiveValue = speedKph;
    }

    /// <summary>
    /// Marks the objective resolved even when it fails; an invalid lap or missing value returns
    /// false without recording a flag.
    /// </summary>
    private bool ResolveObjective(ObjectiveRuntime obj, bool lapValid)
    {
        obj.ResolvedThisLap = true;
        if (!lapValid || obj.LiveValue is null)
            return false;
        var ok = TrainingGoalSuccessEvaluator.IsSuccessful(obj.LiveValue.Value, obj.Def);
        ApplyFlag(obj, ok);
        return ok;
    }

    /// <summary>
    /// The extractor takes a plan, so the objective's fields are wrapped in a temporary plan with
    /// blank id, keys and counts.
    /// </summary>
    private static double? TryExtract(
        TrainingGoalFrozenObjective def,
        ClassifiedLapResult lap,
        IReadOnlyList<LapTelemetrySample>? samples)
    {
        return TrainingGoalMetricExtractor.TryExtract(new TrainingGoalFrozenPlan(
                0,
                "",
                "",
                def.Intent,
                def.Metric,
                def.Sector,
                def.CornerId,
                def.CornerStartDistM,
                def.CornerEndDistM,
                def.SuccessComparator,
                def.WindowMode,
                def.WindowSize,
                def.SuccessRequired,
                def.MinimumAttempts,
                def.Target,
                def.TargetLow,
                def.TargetHigh,
                def.Tolerance,
                def.SuccessThreshold,
                def.Unit,
                def.IntentBadge,
                def.ScopeLabel,
                def.MetricLabel,
                0,
                "",
                0,
                0,
                null,
                null),
            lap,
            samples);
    }

    /// <summary>
    /// Live tracking only for the three speed metrics and a corner range whose end lies past its
    /// start.
    /// </summary>
    private static bool SupportsLiveCorner(TrainingGoalFrozenObjective def)
    {
        var metric = def.Metric.Trim().ToLowerInvariant();
        if (metric is not ("v_min_kph" or "min_speed_kph" or "exit_speed_kph"))
            return false;
        return def.CornerStartDistM is not null
            && def.CornerEndDistM is not null
            && def.CornerEndDistM.Value > def.CornerStartDistM.Value;
    }

    /// <summary>
    /// A wrap is any backward jump over 500 m, or, with a known length above 100 m, over half the
    /// track. Example: length 5000, 4980 to 10 gives 4970, a wrap; length 800, 450 back exceeds
    /// 400, also a wrap.
    /// </summary>
    private static bool IsLapDistanceWrap(double prev, double cur, double trackLengthM)
    {
        if (cur >= prev)
            return false;
        var delta = prev - cur;
        if (trackLengthM > 100 && delta > trackLengthM * 0.5)
            return true;
        return delta > 500;
    }

    /// <summary>
    /// Consecutive modes keep only the current streak: a success appends, a failure clears. Other
    /// modes keep a rolling window of the last WindowSize results (at least 1), dropping the oldest
    /// first.
    /// </summary>
    private static void ApplyFlag(ObjectiveRuntime obj, bool ok)
    {
        var mode = obj.Def.WindowMode.Trim().ToLowerInvariant();
        if (mode is "consecutive_all" or "consecutive")
        {
            if (ok)
                obj.Flags.Add(true);
            else
                obj.Flags.Clear();
            return;
        }

        obj.Flags.Add(ok);
        var windowSize = Math.Max(1, obj.Def.WindowSize);
        while (obj.Flags.Count > windowSize)
            obj.Flags.RemoveAt(0);
    }

    /// <summary>
    /// Consecutive modes need the last required flags all true. Other modes need a full window, at
    /// least required long, with enough successes. Example: SuccessRequired 3, WindowSize 5:
    /// [T,F,T,T] has only four entries, false; [T,F,T,T,F] has three successes, true.
    /// </summary>
    private static bool WindowMet(ObjectiveRuntime obj)
    {
        var mode = obj.Def.WindowMode.Trim().ToLowerInvariant();
        var required = Math.Max(1, obj.Def.SuccessRequired);
        var windowSize = Math.Max(required, obj.Def.WindowSize);
        var flags = obj.Flags;
        if (mode is "consecutive_all" or "consecutive")
        {
            if (flags.Count < required)
                return false;
            for (var i = flags.Count - required; i < flags.Count; i++)
            {
                if (!flags[i])
                    return false;
            }
            return true;
        }

        if (flags.Count < windowSize)
            return false;
        var successes = flags.Count(f => f);
        return successes >= required;
    }

    /// <summary>
    /// A mismatch needs both session keys non-blank and either differing from the plan's, ignoring
    /// case.
    /// </summary>
    private bool IsContextMismatch()
    {
        if (_plan is null)
            return false;
        if (string.IsNullOrWhiteSpace(_sessionTrackKey) || string.IsNullOrWhiteSpace(_sessionCarKey))
            return false;
        return !string.Equals(_sessionTrackKey, _plan.TrackKey, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_sessionCarKey, _plan.CarKey, StringComparison.OrdinalIgnoreCase);
    }

    private TrainingGoalOverlayState ToState(
        TrainingGoalFrozenObjective focus,
        ObjectiveRuntime? focusRt,
        TrainingGoalOverlayStatus status,
        double? live,
        string? footer = null)
    {
        var plan = _plan!;
        TrainingGoalPaceProgress? pace = null;
        TrainingGoalConsistencyProgress? consistency = null;

        var flags = focusRt?.Flags ?? [];
        // Pace progress is the count of trailing successes capped at SuccessRequired; flags
        // [T,F,T,T] with required 3 give 2/3.
        if (focus.Intent == TrainingGoalPlanIntent.Pace)
        {
            var n = Math.Max(1, focus.SuccessRequired);
            var streak = 0;
            for (var i = flags.Count - 1; i >= 0; i--)
            {
                if (!flags[i])
                    break;
                streak++;
            }

            pace = new TrainingGoalPaceProgress(Math.Min(streak, n), n);
        }
        else
        {
            // Other intents count successes over the whole kept history against the window size
            // and pass the history along.
            var windowSize = Math.Max(1, focus.WindowSize);
            var history = flags.ToArray();
            consistency = new TrainingGoalConsistencyProgress(
                history.Count(h => h),
                windowSize,
                history);
        }

        // in_band is tested first, then lte; any other comparator text counts as greater-or-equal.
        var direction = focus.SuccessComparator.Contains("in_band", StringComparison.OrdinalIgnoreCase)
            ? TrainingGoalTargetDirection.InBand
            : focus.SuccessComparator.Contains("lte", StringComparison.OrdinalIgnoreCase)
                ? TrainingGoalTargetDirection.LessOrEqual
                : TrainingGoalTargetDirection.GreaterOrEqual;

        // The bar target is the low band edge for InBand, else SuccessThreshold, else Target
        // loosened by Tolerance: Target 80 and Tolerance 2 give 82 for lte and 78 otherwise.
        var targetForBar = direction is TrainingGoalTargetDirection.InBand
            ? focus.TargetLow
            : focus.SuccessThreshold
              ?? (direction == TrainingGoalTargetDirection.LessOrEqual
                  ? (focus.Target is { } t1 ? t1 + (focus.Tolerance ?? 0) : null)
                  : (focus.Target is { } t2 ? t2 - (focus.Tolerance ?? 0) : null));

        var taskRows = BuildTaskRows(focus.ObjectiveId);
        var done = taskRows.Count(r => r.IsDone);
        // Completed is the larger of the plan's count and locally done rows; total falls back to
        // the row count, at least 1.
        var completed = Math.Max(plan.PlanCompleted, done);
        var total = plan.PlanTotal > 0 ? plan.PlanTotal : Math.Max(1, taskRows.Count);

        return new TrainingGoalOverlayState(
            focus.Intent,
            status,
            focus.MetricLabel,
            focus.Unit,
            focus.ScopeLabel,
            focus.IntentBadge,
            targetForBar,
            direction == TrainingGoalTargetDirection.InBand ? focus.TargetHigh : null,
            direction,
            live,
            pace,
            consistency,
            status == TrainingGoalOverlayStatus.ContextMismatch
                ? new TrainingGoalContextMismatch(_sessionCarKey ?? "?", _sessionTrackKey ?? "?", plan.CarKey, plan.TrackKey)
                : null,
            footer,
            string.IsNullOrWhiteSpace(plan.PlanTrackCar) ? null : plan.PlanTrackCar,
            completed,
            total,
            taskRows);
    }

    /// <summary>
    /// Rows follow track order; target text comes from the objective or else from the plan task
    /// with the same id, and a row is done when the server says so or its window is met.
    /// </summary>
    private IReadOnlyList<TrainingGoalTaskRow> BuildTaskRows(long focusId)
    {
        var ordered = _byId.Values
            .OrderBy(o => o.Def.CornerStartDistM ?? double.MaxValue)
            .ThenBy(o => o.Def.SortOrder)
            .ToList();

        var rows = new List<TrainingGoalTaskRow>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var o = ordered[i];
            var target = o.Def.TargetShort;
            var tasks = _plan?.Tasks;
            if (string.IsNullOrWhiteSpace(target) && tasks is not null)
                target = tasks.FirstOrDefault(t => t.ObjectiveId == o.Def.ObjectiveId)?.TargetShort ?? "";

            rows.Add(new TrainingGoalTaskRow(
                o.Def.ObjectiveId,
                i,
                o.Def.IntentBadge,
                o.Def.ScopeLabel,
                target,
                o.Def.ObjectiveId == focusId,
                o.Def.ServerAchieved || WindowMet(o)));
        }

        return rows;
    }

    /// <summary>
    /// Clears per-lap fields but keeps each objective's flags; -1 makes the next tick a first tick.
    /// </summary>
    private void ResetLiveLap()
    {
        _prevDistM = -1;
        foreach (var o in _byId.Values)
        {
            o.ApproachFiredMask = 0;
            o.InCornerSeen = false;
            o.ResolvedThisLap = false;
            o.LiveValue = null;
        }
    }

    /// <summary>
    /// Copy of a runtime's mutable fields used to carry state across a same-instance rebind.
    /// </summary>
    private readonly record struct ObjectiveRuntimeSnapshot(
        List<bool> Flags,
        int ApproachFiredMask,
        bool InCornerSeen,
        bool ResolvedThisLap,
        double? LiveValue);

    /// <summary>
    /// Mutable state of one objective: its success history and the fields reset every lap.
    /// </summary>
    private sealed class ObjectiveRuntime
    {
        public ObjectiveRuntime(TrainingGoalFrozenObjective def)
        {
            Def = def;
            Flags = [];
        }

        public TrainingGoalFrozenObjective Def { get; }
        public List<bool> Flags { get; }
        /// <summary>
        /// Bit i set once the cue at ApproachCueDistancesM[i] has fired this lap.
        /// </summary>
        public int ApproachFiredMask;
        /// <summary>
        /// Set once a sample was taken inside the corner; required before the corner can resolve
        /// live.
        /// </summary>
        public bool InCornerSeen;
        /// <summary>
        /// Set once evaluated this lap, so neither the live path nor lap completion evaluates it
        /// twice.
        /// </summary>
        public bool ResolvedThisLap;
        public double? LiveValue;
    }
}
