using System;

namespace LMUCoach.Core.Training;

/// <summary>
/// Distinguishes a running session from a frozen one by watching the scoring
/// clock. A running session's clock keeps advancing; a frozen session's clock
/// stops.
///
/// Call <see cref="Observe"/> once per published scoring packet. A value that
/// never moves is not evidence of live play (always-frozen header fields), so
/// liveness fails closed until the clock has moved at least once.
/// </summary>
public sealed class ScoringClockObserver
{
    /// <summary>
    /// How long after the last observed move the clock is still reported live.
    /// Generous enough to cover gaps between scoring packets, short enough that
    /// a frozen session resolves within a few seconds.
    /// </summary>
    public const int LiveWindowMs = 3000;

    private double _lastEt = double.NaN;
    private long _lastChangeTicks;
    private bool _everMoved;

    /// <summary>
    /// Returns true when the clock moved on this packet or moved recently enough
    /// that the session is plausibly still running.
    /// </summary>
    public bool Observe(double currentEt, long nowTicks)
    {
        // The first packet only seeds the baseline; one value cannot show movement.
        if (double.IsNaN(_lastEt))
        {
            _lastEt = currentEt;
            // Zero means "no move yet"; together with _everMoved it keeps the final check false
            // until a real move.
            _lastChangeTicks = 0;
            return false;
        }

        // Changes of 0.0005 or less count as frozen: 12.0003 after 12.0 is still, 12.001 moves. A
        // backward jump also counts as movement.
        if (Math.Abs(currentEt - _lastEt) > 0.0005)
        {
            _lastEt = currentEt;
            _lastChangeTicks = nowTicks;
            _everMoved = true;
            return true;
        }

        // The tick difference is compared directly with LiveWindowMs: a move at 10000 stays live
        // through 13000.
        return _everMoved && _lastChangeTicks > 0 && nowTicks - _lastChangeTicks <= LiveWindowMs;
    }

    public void Reset()
    {
        _lastEt = double.NaN;
        _lastChangeTicks = 0;
        _everMoved = false;
    }
}
