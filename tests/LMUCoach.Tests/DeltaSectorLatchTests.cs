/*
 * Drives DeltaSectorLatch through Tick, which fixes the best sectors at 30, 35 and 33 s, and
 * checks the latched sector times, their deltas against those bests and the best flags. It also
 * covers the hold that keeps a completed lap on show and the fallback to the game's published
 * split when a sector change was missed.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

public class DeltaSectorLatchTests
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly DeltaSectorLatch _latch = new();

    /// <summary>
    /// Argument order is sector, lap start ET, running lap time, then the finished lap and its
    /// published splits, which are null while a lap is still running.
    /// </summary>
    private void Tick(int sector, double lapStartEt, double lapTime, DateTimeOffset now, double? finished = null,
        double? fb1 = null, double? fb2 = null, double? fb3 = null)
        => _latch.Observe(sector, lapStartEt, lapTime, finished, fb1, fb2, fb3, 30, 35, 33, now);

    [Fact]
    public void Sectors_latch_at_changes_hold_after_lap_and_clear_after_hold()
    {
        Tick(1, 100, 0.5, T0);
        Tick(1, 100, 10, T0);
        // Leaving sector 1 at 29 s latches S1 = 29: 1 s under the 30 s best, so the delta is -1
        // and it is flagged best.
        Tick(2, 100, 29, T0);
        Assert.Equal((29.0, -1.0, true), (_latch.Sector1Time, _latch.Sector1Delta, _latch.Sector1IsBest));
        Assert.Null(_latch.Sector2Time);

        // Sector 0 is the last sector, so S2 = 65 - 29 = 36 s, 1 s over the 35 s best.
        Tick(0, 100, 65, T0);
        Assert.Equal((36.0, 1.0, false), (_latch.Sector2Time, _latch.Sector2Delta, _latch.Sector2IsBest));

        // A new lap start ET together with a finished time closes the lap; S3 comes from the
        // published 33 s, equal to the best, so the delta is 0 and it is not flagged best.
        Tick(1, 198, 0.1, T0, finished: 98, fb1: 29, fb2: 36, fb3: 33);
        Assert.Equal((33.0, 0.0, false), (_latch.Sector3Time, _latch.Sector3Delta, _latch.Sector3IsBest));
        Assert.True(_latch.IsHoldingCompletedLap);

        // One millisecond before the hold ends, all three splits of the finished lap are still
        // shown, even though the new lap has reached sector 2.
        Tick(2, 198, 5, T0 + DeltaSectorLatch.HoldAfterLapComplete - TimeSpan.FromMilliseconds(1));
        Assert.Equal((29.0, 36.0, 33.0), (_latch.Sector1Time, _latch.Sector2Time, _latch.Sector3Time));

        Tick(1, 198, 6, T0 + DeltaSectorLatch.HoldAfterLapComplete);
        Assert.False(_latch.IsHoldingCompletedLap);
        Assert.Equal((null, null, null), (_latch.Sector1Time, _latch.Sector2Time, _latch.Sector3Time));
        Assert.Equal((null, null, null), (_latch.Sector1Delta, _latch.Sector2Delta, _latch.Sector3Delta));
    }

    [Fact]
    public void Sector_missed_by_the_level_latch_comes_from_the_published_value()
    {
        Tick(1, 100, 0.5, T0);
        Tick(2, 100, 29, T0);
        // The latch never saw sector 0 on this lap, so S2 comes from the published 36 s, while S1
        // keeps its own latched 29 s rather than the published 28 s.
        Tick(1, 198, 0.1, T0, finished: 98, fb1: 28, fb2: 36, fb3: 33);

        Assert.Equal(29.0, _latch.Sector1Time);
        Assert.Equal((36.0, 1.0), (_latch.Sector2Time, _latch.Sector2Delta));
        Assert.Equal((33.0, 0.0), (_latch.Sector3Time, _latch.Sector3Delta));
    }
}
