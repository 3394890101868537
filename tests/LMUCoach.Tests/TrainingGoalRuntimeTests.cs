/*
 * Drives the goal runtime the way a session would. A frozen plan is bound, the session identity is
 * set, recording is started, and then live ticks and completed laps feed corner, sector and
 * sample-based objectives. BuildState, read after each step, gives the overlay state that is
 * asserted. The file also covers track or car mismatch and an unbound plan, and it checks the
 * comparator evaluator on its own.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

public class TrainingGoalRuntimeTests
{
    /// <summary>
    /// Builds a plan for "monza"/"bmw" whose corner T7 spans 1000–1200 m unless start and end are
    /// overridden. The fixed PlanTotal of 2 is what yields the "Plan x/2" labels.
    /// </summary>
    private static TrainingGoalFrozenPlan Plan(TrainingGoalPlanIntent intent, string comparator, string windowMode, int windowSize,
        int required, double? target = null, double? low = null, double? high = null, double? tolerance = null,
        string metric = "v_min_kph", string sector = "", double? start = 1000, double? end = 1200, string unit = "km/h")
        => new(7, "monza", "bmw", intent, metric, sector, "T7", start, end, comparator, windowMode, windowSize, required, 1,
            target, low, high, tolerance, null, unit, "TEMPO", "T7", "Prędkość min.", PlanTotal: 2);

    /// <summary>
    /// The order matters: the identity must match the plan's track and car, and recording must have
    /// started, before ticks and laps are evaluated.
    /// </summary>
    private static TrainingGoalRuntime Runtime(TrainingGoalFrozenPlan plan)
    {
        var runtime = new TrainingGoalRuntime();
        runtime.BindPlan(plan);
        runtime.SetSessionIdentity("monza", "bmw");
        runtime.OnRecordingStarted();
        return runtime;
    }

    /// <summary>
    /// The default is a valid 100 s flying lap with a 40 s second sector. Passing sector2 changes
    /// only the S2 time that sector goals read.
    /// </summary>
    private static ClassifiedLapResult Lap(bool valid = true, double sector2 = 40) => new()
    {
        Kind = TrainingLapKind.Flying, LapTime = TimeSpan.FromSeconds(100), IsValid = valid, StintIndex = 1,
        Sector1 = TimeSpan.FromSeconds(30), Sector2 = TimeSpan.FromSeconds(sector2), Sector3 = TimeSpan.FromSeconds(30),
    };

    /// <summary>Drives one flying lap through the corner at 1000–1200 m; returns the cues and the state at the corner exit.</summary>
    private static (List<int> Cues, TrainingGoalLiveTickResult Exit, TrainingGoalOverlayState State) DriveLap(
        TrainingGoalRuntime runtime, double minSpeed)
    {
        var cues = new List<int>();
        var exit = default(TrainingGoalLiveTickResult);
        // The 50 m steps hit 1000, 1100 and 1200 inside the corner, and 1250 lies just past its
        // exit.
        for (double d = 0; d <= 1250; d += 50)
        {
            // Inside the corner the speed is minSpeed plus |d − 1100| / 10, so the minimum falls
            // exactly at 1100 m. For example, minSpeed 140 gives 150, 145, 140, 145 and 150 at
            // 1000–1200 m. Outside the corner the speed is a constant 200.
            var r = runtime.OnLiveTick(d, d is >= 1000 and <= 1200 ? minSpeed + Math.Abs(d - 1100) / 10 : 200, true, true, 5000);
            if (r.ApproachCueMeters > 0) cues.Add(r.ApproachCueMeters);
            // Keeps the tick on which the corner resolved, so the test can read its hit flag.
            if (r.CornerResolved) exit = r;
        }
        // The state is taken before the lap completes, so it reflects the corner result alone.
        var state = runtime.BuildState();
        runtime.OnFlyingLapCompleted(Lap(), null);
        return (cues, exit, state);
    }

    [Fact]
    public void Pace_corner_goal_cues_resolves_on_exit_and_needs_consecutive_hits()
    {
        // Target 130 with tolerance 0 and a consecutive window of 3: a lap is a hit when its
        // corner minimum is at least 130.
        var runtime = Runtime(Plan(TrainingGoalPlanIntent.Pace, "gte_target_minus_tol", "consecutive", 3, 3, target: 130, tolerance: 0));

        // 140 hits, 120 misses, and 135, 131 and 150 make three hits in a row.
        var laps = new[] { 140.0, 120, 135, 131, 150 }.Select(v => DriveLap(runtime, v)).ToList();

        Assert.All(laps, l => Assert.Equal(new[] { 300, 200, 100 }, l.Cues));
        Assert.All(laps, l => Assert.True(l.Exit.CornerResolved));
        Assert.Equal(new[] { true, false, true, true, true }, laps.Select(l => l.Exit.ResolvedHit));
        Assert.Equal(new[] { TrainingGoalOverlayStatus.Hit, TrainingGoalOverlayStatus.Miss, TrainingGoalOverlayStatus.Hit,
            TrainingGoalOverlayStatus.Hit, TrainingGoalOverlayStatus.ProvisionallyAchieved }, laps.Select(l => l.State.Status));
        // The miss on lap 2 drops the counter back to 0/3. Three consecutive hits reach 3/3, which
        // turns the status to ProvisionallyAchieved and moves the plan label from 0/2 to 1/2.
        Assert.Equal(new[] { "1/3", "0/3", "1/3", "2/3", "3/3" }, laps.Select(l => l.State.ProgressCounter()));
        var first = laps[0].State;
        Assert.Equal(("≥ 130 km/h", "140 km/h", "Plan 0/2"), (first.FormatTarget(), first.FormatLive(), first.PlanProgressLabel()));
        Assert.Equal("Plan 1/2", laps[^1].State.PlanProgressLabel());
    }

    [Fact]
    public void Consistency_goal_counts_hits_in_a_rolling_window()
    {
        // The rolling window holds the last 5 laps and needs 4 of them inside the 90–96 band.
        var runtime = Runtime(Plan(TrainingGoalPlanIntent.Consistency, "in_band", "rolling", 5, 4, low: 90, high: 96));

        var states = new[] { 93.0, 94, 80, 95, 92, 100 }.Select(v => DriveLap(runtime, v).State).ToList();

        Assert.Equal(new[] { TrainingGoalOverlayStatus.Hit, TrainingGoalOverlayStatus.Hit, TrainingGoalOverlayStatus.Miss,
            TrainingGoalOverlayStatus.Hit, TrainingGoalOverlayStatus.ProvisionallyAchieved, TrainingGoalOverlayStatus.Miss },
            states.Select(s => s.Status));
        // After the sixth lap the window holds laps 2–6 (94, 80, 95, 92 and 100), so the first
        // lap's hit drops out and the counter falls from 4/5 to 3/5.
        Assert.Equal(new[] { "1/5", "2/5", "2/5", "3/5", "4/5", "3/5" }, states.Select(s => s.ProgressCounter()));
        Assert.Equal("90–96 km/h", states[0].FormatTarget());
    }

    [Fact]
    public void Lap_completion_resolves_sector_and_sample_goals_and_flags_invalid_laps()
    {
        // The sector objective has no distance range. It reads the S2 time and needs it to be at
        // most 40 + 0.2 s.
        var sector = Runtime(Plan(TrainingGoalPlanIntent.Pace, "lte_target_plus_tol", "consecutive", 2, 2, target: 40, tolerance: 0.2,
            metric: "sector_time_s", sector: "S2", start: null, end: null, unit: "s"));
        // 40.1 s is within 40.2 s, so it counts as a hit.
        sector.OnFlyingLapCompleted(Lap(sector2: 40.1), null);
        var hit = sector.BuildState();
        Assert.Equal((TrainingGoalOverlayStatus.Hit, "≤ 40.2 s", "40.1 s"), (hit.Status, hit.FormatTarget(), hit.FormatLive()));
        sector.OnFlyingLapCompleted(Lap(sector2: 41), null);
        Assert.Equal(TrainingGoalOverlayStatus.Miss, sector.BuildState().Status);
        // An invalid lap reports InvalidLap instead of being judged against the target.
        sector.OnFlyingLapCompleted(Lap(valid: false), null);
        Assert.Equal(TrainingGoalOverlayStatus.InvalidLap, sector.BuildState().Status);

        var cornerPlan = Plan(TrainingGoalPlanIntent.Pace, "gte_target_minus_tol", "consecutive", 3, 3, target: 130);
        var corner = Runtime(cornerPlan);
        // The samples at 900 m and 1250 m lie outside 1000–1200 m. The minimum of the in-corner
        // speeds, 135 and 131, is 131, which meets the target of 130.
        corner.OnFlyingLapCompleted(Lap(), [Sample(900, 100), Sample(1050, 135), Sample(1100, 131), Sample(1250, 90)]);
        Assert.Equal((TrainingGoalOverlayStatus.Hit, 131.0), (corner.BuildState().Status, corner.BuildState().LiveValue));

        // Both objectives resolve from the lap; the overlay shows the last one (S2) with its own status and value.
        static TrainingGoalFrozenObjective Objective(long id, string metric, string scope, double? start, double? end,
            string comparator, double target, double tolerance, string unit)
            => new(id, 0, TrainingGoalPlanIntent.Pace, metric, scope, "", start, end, comparator, "consecutive", 3, 3, 1,
                target, null, null, tolerance, null, unit, "TEMPO", scope, "", "");
        var both = Runtime(cornerPlan with { Objectives = [Objective(1, "v_min_kph", "T7", 1000, 1200, "gte_target_minus_tol", 130, 0, "km/h"),
            Objective(2, "sector_time_s", "S2", null, null, "lte_target_plus_tol", 40, 0.2, "s")] });
        // A single sample at 1100 m resolves the corner, and the lap's 40.1 s S2 resolves the
        // sector objective.
        both.OnFlyingLapCompleted(Lap(sector2: 40.1), [Sample(1100, 131)]);
        var shown = both.BuildState();
        Assert.Equal((TrainingGoalOverlayStatus.Hit, "S2", "40.1 s"), (shown.Status, shown.ScopeLabel, shown.FormatLive()));
    }

    /// <summary>
    /// Only the distance (second argument) and the speed (sixth argument) are set; every other
    /// field is zero.
    /// </summary>
    private static LapTelemetrySample Sample(float dist, float speed) => new(0, dist, 0, 0, 0, speed, 0, 0, 0, 0);

    [Fact]
    public void Other_track_or_car_and_no_plan_show_their_status()
    {
        var runtime = Runtime(Plan(TrainingGoalPlanIntent.Pace, "gte_target_minus_tol", "consecutive", 3, 3, target: 130));
        // Switching the track to spa after recording has started makes the bound monza plan
        // mismatch.
        runtime.SetSessionIdentity("spa", "bmw");

        // A mismatched tick returns the default result, with no cue and no corner resolution.
        Assert.Equal(default, runtime.OnLiveTick(1100, 120, true, true, 5000));
        var mismatch = runtime.BuildState();
        Assert.Equal(TrainingGoalOverlayStatus.ContextMismatch, mismatch.Status);
        // The fields come in the order session car, session track, plan car, plan track.
        Assert.Equal(new TrainingGoalContextMismatch("bmw", "spa", "bmw", "monza"), mismatch.ContextMismatch);

        // Unbinding the plan shows NoActivePlan with dashes for the target and the live value, and
        // an empty plan label.
        runtime.BindPlan(null);
        var none = runtime.BuildState();
        Assert.Equal((TrainingGoalOverlayStatus.NoActivePlan, "—", "—", "0/3", ""),
            (none.Status, none.FormatTarget(), none.FormatLive(), none.ProgressCounter(), none.PlanProgressLabel()));
    }

    [Fact]
    public void Evaluator_applies_each_comparator()
    {
        static bool Ok(double v, string comparator, double? low = null, double? high = null, double? threshold = null,
            double? target = null, double? tolerance = null)
            => TrainingGoalSuccessEvaluator.IsSuccessful(v, comparator, low, high, threshold, target, tolerance);

        // The comparator name is trimmed and matched regardless of case. The band edges are
        // inclusive, so 6.1 falls outside 4–6.
        Assert.True(Ok(5, " IN_BAND ", 4, 6));
        Assert.False(Ok(6.1, "in_band", 4, 6));
        Assert.True(Ok(5, "gte_success_threshold", threshold: 5));
        Assert.False(Ok(4.9, "gte_success_threshold", threshold: 5));
        // A threshold comparator with no threshold fails instead of passing.
        Assert.False(Ok(5, "gte_success_threshold"));
        Assert.True(Ok(5, "lte_success_threshold", threshold: 5));
        Assert.False(Ok(5.1, "lte_success_threshold", threshold: 5));
        // 10 − 0.5 = 9.5 passes because the bound is inclusive; 9.4 fails.
        Assert.True(Ok(9.5, "gte_target_minus_tol", target: 10, tolerance: 0.5));
        Assert.False(Ok(9.4, "gte_target_minus_tol", target: 10, tolerance: 0.5));
        Assert.True(Ok(10.5, "lte_target_plus_tol", target: 10, tolerance: 0.5));
        Assert.False(Ok(10.6, "lte_target_plus_tol", target: 10, tolerance: 0.5));
        Assert.False(Ok(10, "lte_target_plus_tol"));
        // An unrecognised comparator never succeeds, even for a value inside the given range.
        Assert.False(Ok(5, "unknown", 0, 10));
    }
}
