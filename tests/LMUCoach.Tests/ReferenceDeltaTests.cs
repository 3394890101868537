/*
 * Checks how ReferenceSeries interpolates and finds brake onsets, how LiveReferenceDelta computes
 * the time delta and spots backwards jumps, and how LiveLapDistanceEstimator blends its projection
 * with the scoring distance.
 */
using LMUCoach.Core.Reference;

namespace LMUCoach.Tests;

public class ReferenceDeltaTests
{
    /// <summary>
    /// Points at 0, 100, 200 and 300 m have times 0, 2, 4 and 6 s, plus three more per-point
    /// channels. The last argument lists the brake-onset distances.
    /// </summary>
    private static ReferenceSeries Reference(params double[] brakeOnsets) => new(
        "monza", "bmw", 6, "v1", 100,
        [0, 100, 200, 300], [0, 2, 4, 6], [100, 200, 300, 400], [0, 1, 0, 0], [1, 0, 1, 1], brakeOnsets);

    [Fact]
    public void Series_interpolates_clamps_and_finds_the_next_brake_onset()
    {
        var reference = Reference(150, 250);

        // At 50 m, halfway between the first two points, time interpolates to 1 s and the other
        // channels to their midpoints: 150, 0.5 and 0.5.
        Assert.Equal(new ReferenceSampleAtDistance(1, 150, 0.5, 0.5), reference.SampleAtDistance(50));
        // Distances outside the points clamp to the end values: -10 m gives 0 s and 400 m gives
        // the last time, 6 s.
        Assert.Equal(0, reference.SampleAtDistance(-10)!.Value.TimeS);
        Assert.Equal(6, reference.SampleAtDistance(400)!.Value.TimeS);

        Assert.Equal(50, reference.DistanceToNextBrakeOnset(100));
        Assert.Equal(190, reference.DistanceToNextBrakeOnset(260));
        // An onset beyond maxAheadM yields null, as does a reference with no onsets.
        Assert.Null(reference.DistanceToNextBrakeOnset(10, maxAheadM: 100));
        Assert.Null(Reference().DistanceToNextBrakeOnset(10));
        // A time array shorter than the distance array is rejected.
        Assert.Throws<ArgumentException>(() => new ReferenceSeries("m", "b", 1, "v1", 1, [0, 1], [0], [0, 1], [0, 1], [0, 1], []));
    }

    [Fact]
    public void Live_delta_compares_with_the_reference_and_tells_jumps_from_the_line_reset()
    {
        // At 100 m the reference time is 2 s, so a live time of 2.5 s gives +0.5 s.
        Assert.Equal(0.5, LiveReferenceDelta.Compute(TimeSpan.FromSeconds(2.5), 100, Reference())!.Value, 9);
        Assert.Null(LiveReferenceDelta.Compute(TimeSpan.FromSeconds(2.5), 100, null));
        // A negative distance or a negative time gives no delta.
        Assert.Null(LiveReferenceDelta.Compute(TimeSpan.FromSeconds(2.5), -1, Reference()));
        Assert.Null(LiveReferenceDelta.Compute(TimeSpan.FromSeconds(-1), 100, Reference()));

        // A 300 m drop in mid lap is a large backwards jump. A drop from near the end to near the
        // start is a line crossing, and neither a 150 m drop nor negative distances count.
        Assert.True(LiveReferenceDelta.IsLargeBackwardsJump(3000, 2700, 4000));
        Assert.False(LiveReferenceDelta.IsLargeBackwardsJump(3900, 50, 4000));
        Assert.False(LiveReferenceDelta.IsLargeBackwardsJump(500, 350, 4000));
        Assert.False(LiveReferenceDelta.IsLargeBackwardsJump(-1, -300, 4000));
    }

    [Fact]
    public void Estimator_blends_snaps_and_reseeds()
    {
        var estimator = new LiveLapDistanceEstimator();

        // The first call seeds the estimate from the scoring distance.
        Assert.Equal(100, estimator.Estimate(100, 0, 36, 4000));
        // 36 km/h is 10 m/s, so one second later the estimate advances from 100 to 110 m.
        Assert.Equal(110, estimator.Estimate(100, 1, 36, 4000), 9);
        // The projection is 120 m and scoring says 130 m, so the estimate moves ScoringBlend of
        // that 10 m gap toward scoring.
        Assert.Equal(120 + 10 * LiveLapDistanceEstimator.ScoringBlend, estimator.Estimate(130, 2, 36, 4000), 9);
        // A scoring distance far from the projection is taken as it is, and so is the backwards 50
        // m that follows.
        Assert.Equal(300, estimator.Estimate(300, 3, 36, 4000));
        Assert.Equal(50, estimator.Estimate(50, 3.5, 36, 4000));
        Assert.Equal(3990, estimator.Estimate(3990, 10, 36, 4000));
        // 3990 m to 5 m crosses the line, so the new lap's distance is accepted. The -1 that
        // follows is passed through unchanged.
        Assert.Equal(5, estimator.Estimate(5, 10.5, 36, 4000));
        Assert.Equal(-1, estimator.Estimate(-1, 11, 36, 4000));
    }
}
