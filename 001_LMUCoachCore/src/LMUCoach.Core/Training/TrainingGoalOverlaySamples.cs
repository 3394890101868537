/*
 * Builds ready-made overlay states for previewing each status of both goal intents, using fixed
 * sample speeds, hit histories and a three-task plan list. ForPreview picks the Pace or
 * Consistency table. Each status arm passes its sample values to BasePace or BaseConsistency,
 * which add the constant target, labels and plan data. Nothing is read from live data, and every
 * call builds a new state from literals.
 */
namespace LMUCoach.Core.Training;

/// <summary>Prototype: próbki stanu overlayu (jeden kształt per intencja).</summary>
public static class TrainingGoalOverlaySamples
{
    public static TrainingGoalOverlayState ForPreview(
        TrainingGoalPlanIntent intent,
        TrainingGoalOverlayStatus? forceStatus = null)
    {
        // A null forced status previews the live attempt, and any intent other than Consistency
        // shows Pace.
        var status = forceStatus ?? TrainingGoalOverlayStatus.LiveAttempt;
        return intent == TrainingGoalPlanIntent.Consistency
            ? Consistency(status)
            : Pace(status);
    }

    /// <summary>
    /// Samples are set against the 156 km/h floor from BasePace: Hit shows 158, Miss shows 149, and
    /// statuses with no reading pass null. ProvisionallyAchieved marks only the focused task done,
    /// so tasks 1 and 2 show done. Achieved marks all three tasks done and clears the focus. The
    /// with expressions build new rows and leave DemoTasks unchanged. The discard arm substitutes
    /// LiveAttempt, so LiveAttempt and any unlisted status both preview as an attempt in progress
    /// at 1 of 3.
    /// </summary>
    public static TrainingGoalOverlayState Pace(TrainingGoalOverlayStatus status) => status switch
    {
        TrainingGoalOverlayStatus.NoActivePlan => BasePace(
            status, null, new TrainingGoalPaceProgress(0, 3), "Brak aktywnego planu", 0),
        TrainingGoalOverlayStatus.NotEnoughData => BasePace(
            status, null, new TrainingGoalPaceProgress(0, 3), "Czekamy na podejście", 1),
        TrainingGoalOverlayStatus.PausedOutOfLap => BasePace(
            status, null, new TrainingGoalPaceProgress(1, 3), "Okrążenie nie liczone", 1),
        TrainingGoalOverlayStatus.Hit => BasePace(
            status, 158.0, new TrainingGoalPaceProgress(2, 3), "Trafione", 1),
        TrainingGoalOverlayStatus.Miss => BasePace(
            status, 149.0, new TrainingGoalPaceProgress(0, 3), "Pudło", 1),
        TrainingGoalOverlayStatus.ProvisionallyAchieved => BasePace(
            status, 160.0, new TrainingGoalPaceProgress(3, 3), "Zadanie zaliczone", 2,
            tasks: DemoTasks.Select(t => t.IsFocus ? t with { IsDone = true } : t).ToArray()),
        TrainingGoalOverlayStatus.Achieved => BasePace(
            status, 160.0, new TrainingGoalPaceProgress(3, 3), "Cel osiągnięty", 3,
            tasks: DemoTasks.Select(t => t with { IsDone = true, IsFocus = false }).ToArray()),
        TrainingGoalOverlayStatus.InvalidLap => BasePace(
            status, null, new TrainingGoalPaceProgress(1, 3), "Okrążenie nie liczone", 1),
        TrainingGoalOverlayStatus.ContextMismatch => BasePace(
            status, null, new TrainingGoalPaceProgress(0, 3), "Plan nieaktywny. Jesteś na innym torze lub w innym aucie.", 0,
            mismatch: new TrainingGoalContextMismatch("Ferrari 296 GT3", "Monza", "BMW M4 GT3", "Monza")),
        _ => BasePace(
            TrainingGoalOverlayStatus.LiveAttempt, 158.0, new TrainingGoalPaceProgress(1, 3), "W trakcie", 1),
    };

    /// <summary>
    /// Histories are set against the 88.5–99.5 km/h band from BaseConsistency: Hit reads 94, inside
    /// the band, and Miss reads 88, just below it. True entries count as hits, so Hit's history
    /// gives 4 of 5 and Achieved's gives 5 of 5. Shorter arrays, such as InvalidLap's three
    /// entries, and empty ones, which give 0 hits, are passed unchanged. Only ProvisionallyAchieved
    /// and Achieved pass a completed count above zero. The discard arm again forces LiveAttempt.
    /// </summary>
    public static TrainingGoalOverlayState Consistency(TrainingGoalOverlayStatus status) => status switch
    {
        TrainingGoalOverlayStatus.NoActivePlan => BaseConsistency(
            status, null, Array.Empty<bool>(), "Brak aktywnego planu", 0),
        TrainingGoalOverlayStatus.NotEnoughData => BaseConsistency(
            status, null, Array.Empty<bool>(), "Czekamy na podejście", 0),
        TrainingGoalOverlayStatus.PausedOutOfLap => BaseConsistency(
            status, null, new[] { true, true, false, true }, "Okrążenie nie liczone", 0),
        TrainingGoalOverlayStatus.Hit => BaseConsistency(
            status, 94.0, new[] { true, false, true, true, true }, "Trafione", 0),
        TrainingGoalOverlayStatus.Miss => BaseConsistency(
            status, 88.0, new[] { true, true, true, false, false }, "Pudło", 0),
        TrainingGoalOverlayStatus.ProvisionallyAchieved => BaseConsistency(
            status, 93.0, new[] { true, true, true, true, false }, "Zadanie zaliczone", 1),
        TrainingGoalOverlayStatus.Achieved => BaseConsistency(
            status, 93.0, new[] { true, true, true, true, true }, "Cel osiągnięty", 1),
        TrainingGoalOverlayStatus.InvalidLap => BaseConsistency(
            status, null, new[] { true, true, false }, "Okrążenie nie liczone", 0),
        TrainingGoalOverlayStatus.ContextMismatch => BaseConsistency(
            status, null, Array.Empty<bool>(), "Plan nieaktywny. Jesteś na innym torze lub w innym aucie.", 0,
            mismatch: new TrainingGoalContextMismatch("Porsche 911 GT3 R", "Monza", "BMW M4 GT3", "Monza")),
        _ => BaseConsistency(
            TrainingGoalOverlayStatus.LiveAttempt, 93.0, new[] { true, true, false, true }, "W trakcie", 0),
    };

    /// <summary>
    /// Used by every Pace sample that supplies no tasks. Task 2 is the focus, and task 1 is already
    /// done.
    /// </summary>
    private static readonly TrainingGoalTaskRow[] DemoTasks =
    {
        new(1L, 0, "REGULARNOŚĆ", "T5", "88.5–99.5 km/h", IsFocus: false, IsDone: true),
        new(2L, 1, "TEMPO", "T10", "≥ 156 km/h", IsFocus: true, IsDone: false),
        new(3L, 2, "REGULARNOŚĆ", "T6", "148.5–158.5 km/h", IsFocus: false, IsDone: false),
    };

    /// <summary>
    /// The Pace target is fixed at 156 km/h or more with no upper bound, across three plan tasks.
    /// Only status, live speed, progress, footer, completed count, mismatch and tasks vary between
    /// calls. Null tasks fall back to the shared DemoTasks array.
    /// </summary>
    private static TrainingGoalOverlayState BasePace(
        TrainingGoalOverlayStatus status,
        double? live,
        TrainingGoalPaceProgress progress,
        string footer,
        int completed,
        TrainingGoalContextMismatch? mismatch = null,
        IReadOnlyList<TrainingGoalTaskRow>? tasks = null)
        => new(
            PlanIntent: TrainingGoalPlanIntent.Pace,
            Status: status,
            MetricLabel: "Prędkość min.",
            Unit: "km/h",
            ScopeLabel: "T10",
            IntentBadge: "TEMPO",
            TargetValue: 156,
            TargetHigh: null,
            TargetDirection: TrainingGoalTargetDirection.GreaterOrEqual,
            LiveValue: live,
            PaceProgress: progress,
            ConsistencyProgress: null,
            ContextMismatch: mismatch,
            FooterHint: footer,
            PlanTrackCar: "Monza · BMW",
            PlanCompleted: completed,
            PlanTotal: 3,
            Tasks: tasks ?? DemoTasks);

    private static TrainingGoalOverlayState BaseConsistency(
        TrainingGoalOverlayStatus status,
        double? live,
        bool[] history,
        string footer,
        int completed,
        TrainingGoalContextMismatch? mismatch = null)
    {
        // Hits are the true entries in the history, counted whatever its length, against a fixed
        // window of 5. For example, {true, true, false, true} gives 3 of 5.
        const int windowSize = 5;
        var hits = history.Count(h => h);
        // A new task list is built on each call, with task 1, the Consistency goal, as the focus.
        // It shows done only when completed is above zero.
        TrainingGoalTaskRow[] tasks =
        [
            new(1L, 0, "REGULARNOŚĆ", "T5", "88.5–99.5 km/h", IsFocus: true, IsDone: completed > 0),
            new(2L, 1, "TEMPO", "T10", "≥ 156 km/h", IsFocus: false, IsDone: false),
            new(3L, 2, "REGULARNOŚĆ", "T6", "148.5–158.5 km/h", IsFocus: false, IsDone: false),
        ];

        return new TrainingGoalOverlayState(
            PlanIntent: TrainingGoalPlanIntent.Consistency,
            Status: status,
            MetricLabel: "Prędkość min.",
            Unit: "km/h",
            ScopeLabel: "T5",
            IntentBadge: "REGULARNOŚĆ",
            TargetValue: 88.5,
            TargetHigh: 99.5,
            TargetDirection: TrainingGoalTargetDirection.InBand,
            LiveValue: live,
            PaceProgress: null,
            ConsistencyProgress: new TrainingGoalConsistencyProgress(hits, windowSize, history),
            ContextMismatch: mismatch,
            FooterHint: footer,
            PlanTrackCar: "Monza · BMW",
            PlanCompleted: completed,
            PlanTotal: 3,
            Tasks: tasks);
    }
}
