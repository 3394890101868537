/*
 * Covers LmuSessionBoundaryDetector's open, close and ignore decisions, when ScoringClockObserver
 * counts as live, how LapDistanceSmoother keeps distances, sectors LapStintTracker derives from
 * sector changes when the game publishes none, and ShiftLightSegmentMapper's lit-segment counts.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

/// <summary>Session boundaries, scoring clock, lap distance, sectors from the clock and shift lights.</summary>
public class SessionSignalsTests
{
    /// <summary>
    /// Unless a parameter overrides it, Frame builds a running, active practice frame with 12
    /// vehicles and full track and car identity.
    /// </summary>
    private static LmuSessionBoundaryInput Frame(double et, string track = "Monza", string car = "BMW", bool running = true,
        bool active = true, int vehicles = 12, string type = "Practice") => new(running, 1, vehicles, active, et, track, car, "M4", type);

    [Fact]
    public void Boundary_detector_opens_closes_and_ignores_frames()
    {
        var detector = new LmuSessionBoundaryDetector();
        var now = DateTimeOffset.UtcNow;
        string Decide(LmuSessionBoundaryInput input)
        {
            var r = detector.Observe(input, now);
            return $"{r.Kind}:{r.Reason}:{r.Closed?.Reason}";
        }

        // Each frame breaks one condition while no session is open and is ignored with its own
        // reason: no vehicles, game not running, blank track, or inactive.
        Assert.Equal("Ignored:bad_frame:", Decide(Frame(40, vehicles: 0)));
        Assert.Equal("Ignored:game_gone_idle:", Decide(Frame(40, running: false)));
        Assert.Equal("Ignored:no_identity:", Decide(Frame(40, track: " ")));
        Assert.Equal("Ignored:inactive_no_open:", Decide(Frame(40, active: false)));

        var opened = detector.Observe(Frame(40), now);
        Assert.Equal((LmuSessionBoundaryDecisionKind.Opened, "Monza", "BMW", "M4", "Practice", now),
            (opened.Kind, opened.Opened!.TrackRaw, opened.Opened.CarRaw, opened.Opened.VehicleModel, opened.Opened.SessionType, opened.Opened.FirstSeenAt));
        Assert.True(detector.IsSessionOpen);
        // Small ET steps and an empty session type keep the open session unchanged.
        Assert.Equal("None:none:", Decide(Frame(42)));
        Assert.Equal("None:none:", Decide(Frame(43, type: "")));
        // An inactive frame while a session is open is held, not closed.
        Assert.Equal("Ignored:active_false_hold:", Decide(Frame(44, active: false)));
        // A different car closes the session with ComboChanged and opens a new one in the same
        // decision.
        Assert.Equal("ClosedAndOpened:combo_changed:ComboChanged", Decide(Frame(46, car: "Ferrari")));
        Assert.Equal("None:none:", Decide(Frame(60, car: "Ferrari")));
        // ET falling from 60 to 2 with the same combo is read as a reset.
        Assert.Equal("ClosedAndOpened:et_reset:EtReset", Decide(Frame(2, car: "Ferrari")));
        // The game stopping closes the session without opening another.
        Assert.Equal("Closed:game_gone:GameGone", Decide(Frame(4, car: "Ferrari", running: false)));
        Assert.False(detector.IsSessionOpen);
    }

    [Fact]
    public void Scoring_clock_fails_closed_until_it_moves_then_stays_live_within_the_window()
    {
        var clock = new ScoringClockObserver();

        // The clock is not live until ET moves. The window then counts from the move at 2000 ms.
        Assert.False(clock.Observe(10, 1000));
        Assert.False(clock.Observe(10, 1500));
        Assert.True(clock.Observe(10.5, 2000));
        // Live up to exactly LiveWindowMs after the last move; one millisecond later it is not.
        Assert.True(clock.Observe(10.5, 2000 + ScoringClockObserver.LiveWindowMs));
        Assert.False(clock.Observe(10.5, 2001 + ScoringClockObserver.LiveWindowMs));
    }

    [Fact]
    public void Lap_distance_stays_monotonic_wraps_at_the_line_and_resets_on_a_new_lap()
    {
        var smoother = new LapDistanceSmoother();

        Assert.Equal(100, smoother.Observe(100, 200, 50));
        Assert.Equal(150, smoother.Observe(150, 200, 50));
        // A small backwards step keeps the previous maximum of 150 m.
        Assert.Equal(150, smoother.Observe(140, 200, 50));
        Assert.Equal(3900, smoother.Observe(3900, 200, 50));
        // Going from 3900 m to 10 m is a crossing of the line, so the smaller value is accepted.
        Assert.Equal(10, smoother.Observe(10, 200, 50));
        Assert.Equal(20, smoother.Observe(20, 200, 0));
        Assert.Equal(3000, smoother.Observe(3000, 200, 50));
        Assert.Equal(25, smoother.Observe(25, 200, 140));
        Assert.Equal(3000, smoother.Observe(3000, 200, 140));
        Assert.Equal(-1, smoother.Observe(3030, 200, 230));
    }

    [Fact]
    public void Flying_lap_without_game_sectors_gets_them_from_the_sector_changes()
    {
        // With publishing off, the 90 s flying lap has to be split from sector changes. Sector 2
        // starts at 27 s and sector 0 at 58.5 s, giving 27, 31.5 and 31.5 s.
        var stint = new SimulatedStint().Garage(3).Lap(100, pitExitTicks: 6, publishSectors: false)
            .Lap(90, publishSectors: false).Lap(95, publishSectors: false);
        var tracker = new LapStintTracker();

        var flying = stint.Inputs().Select(i => tracker.Process(i).Completed).Single(l => l?.Kind == TrainingLapKind.Flying)!;

        Assert.Equal((27.0, 31.5, 31.5), (flying.Sector1!.Value.TotalSeconds, flying.Sector2!.Value.TotalSeconds, flying.Sector3!.Value.TotalSeconds));

        // Started 40 s into a lap, inside S2: that lap's S1 gate time was not seen, so it gets no made-up split.
        var joined = new LapStintTracker();
        var first = new SimulatedStint().Lap(100, publishSectors: false).Lap(90, publishSectors: false).Inputs().Skip(80)
            .Select(i => joined.Process(i).Completed).First(l => l is not null)!;
        // The full 100 s lap time is still reported.
        Assert.Equal((100.0, null, null), (first.LapTime.TotalSeconds, first.Sector1, first.Sector2));
    }

    [Fact]
    public void Shift_lights_build_up_across_the_strip()
    {
        // The three counts 4, 3 and 3 total the ten segments lit at the 9800 rpm limit. The lit
        // count grows from 0 at 0 rpm and stays capped at 10 above the limit.
        Assert.Equal(new[] { 0, 1, 5, 10, 10 }, new[] { 0, 1000, 4900, 9800, 12000 }.Select(rpm => ShiftLightSegmentMapper.ComputeLitSegments(rpm, 9800, 4, 3, 3)));
        // A negative first count still lights the six segments of the other two counts at the
        // limit.
        Assert.Equal(6, ShiftLightSegmentMapper.ComputeLitSegments(9800, 9800, -2, 3, 3));
        // With all counts zero nothing lights.
        Assert.Equal(0, ShiftLightSegmentMapper.ComputeLitSegments(5000, 9800, 0, 0, 0));
    }
}
