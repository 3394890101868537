/*
 * Records that hold a training goal card's display state and turn its target, live value and
 * progress into short text, plus one checklist row and the result of one live tracker tick. The
 * formatting methods read only the record's own fields, and a missing value shows as a dash or an
 * empty string.
 */
namespace LMUCoach.Core.Training;

public sealed record TrainingGoalOverlayState(
    TrainingGoalPlanIntent PlanIntent,
    TrainingGoalOverlayStatus Status,
    string MetricLabel,
    string Unit,
    string ScopeLabel,
    string IntentBadge,
    double? TargetValue,
    double? TargetHigh,
    TrainingGoalTargetDirection TargetDirection,
    double? LiveValue,
    TrainingGoalPaceProgress? PaceProgress,
    TrainingGoalConsistencyProgress? ConsistencyProgress,
    TrainingGoalContextMismatch? ContextMismatch,
    string? FooterHint = null,
    string? PlanTrackCar = null,
    int PlanCompleted = 0,
    int PlanTotal = 0,
    IReadOnlyList<TrainingGoalTaskRow>? Tasks = null
)
{
    public string FormatTarget()
    {
        // A band shows both bounds, e.g. 90 and 92.5 with unit "s" gives "90–92.5 s"; Trim drops
        // the trailing space when Unit is empty.
        if (TargetDirection == TrainingGoalTargetDirection.InBand && TargetValue is { } lo && TargetHigh is { } hi)
            return $"{FormatNum(lo)}–{FormatNum(hi)} {Unit}".Trim();
        if (TargetValue is not { } target)
            return "—";
        // Every direction but LessOrEqual shows "≥", including InBand when TargetHigh is null.
        var op = TargetDirection == TrainingGoalTargetDirection.LessOrEqual ? "≤" : "≥";
        return $"{op} {FormatNum(target)} {Unit}".Trim();
    }

    public string FormatLive()
        => LiveValue is { } v ? (FormatNum(v) + " " + Unit).Trim() : "—";

    public string ProgressCounter()
    {
        if (PlanIntent == TrainingGoalPlanIntent.Pace && PaceProgress is { } p)
            return $"{Math.Clamp(p.Current, 0, p.Required)}/{Math.Max(1, p.Required)}";
        if (PlanIntent == TrainingGoalPlanIntent.Consistency && ConsistencyProgress is { } c)
            return $"{Math.Clamp(c.Hits, 0, c.WindowSize)}/{Math.Max(1, c.WindowSize)}";
        return "";
    }

    /// <summary>Session coach-plan checklist count; empty when unavailable.</summary>
    public string PlanProgressLabel()
    {
        // A zero or negative total returns an empty label.
        if (PlanTotal <= 0)
            return "";
        return $"Plan {Math.Clamp(PlanCompleted, 0, PlanTotal)}/{PlanTotal}";
    }

    private static string FormatNum(double v)
    {
        // Values within 1e-6 of a whole number print as integers, so 3.0000004 gives "3"; other
        // values get at most one decimal, so 1.26 gives "1.3".
        if (Math.Abs(v - Math.Round(v)) < 1e-6)
            return ((int)Math.Round(v)).ToString();
        return v.ToString("0.#");
    }
}

/// <summary>One row in the goal-card coaching session checklist (driver notes / improvement objectives).</summary>
public sealed record TrainingGoalTaskRow(
    long ObjectiveId,
    int SortOrder,
    string IntentBadge,
    string ScopeLabel,
    string TargetShort,
    bool IsFocus,
    bool IsDone
);

/// <summary>In-session goal tracker state (live hints + same-lap approach cues for mid-corner exits).</summary>
public readonly record struct TrainingGoalLiveTickResult(
    int ApproachCueMeters,
    bool CornerResolved,
    bool ResolvedHit,
    bool OverlayHintChanged
);
