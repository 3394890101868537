/*
 * Produces one lap distance per tick from scoring metres, speed and lap start time, and returns -1
 * while the distance is unknown. Fresh scoring readings move the value forward, but a reading more
 * than 0.5 m behind is ignored. The exception is a drop of over 120 m from above 200 m, which is
 * taken as a lap wrap. Between readings the value is extrapolated from speed and elapsed time,
 * capped a little beyond the last reading. A change of lapStartEt restarts the value for the new
 * lap.
 */
using LMUCoach.Core;

namespace LMUCoach.Core.Training;

/// <summary>
/// Latest lap metres for coach zones — monotonic along the straight; reset on new lap.
/// Scoring ticks are accepted only when they advance on track (they often snap early in a lap).
/// </summary>
public sealed class LapDistanceSmoother
{
    /// <summary>
    /// -1 means unknown; later steps check for a negative value before extrapolating.
    /// </summary>
    private double _dist = -1;
    private double _lastScoring = double.NaN;
    private double _lapStartEt = double.NaN;
    private long _lastTickMs = -1;
    private int _suppressBackCount;

    public double Current => _dist;

    public void Reset()
    {
        _dist = -1;
        _lastScoring = double.NaN;
        _lapStartEt = double.NaN;
        _lastTickMs = -1;
        _suppressBackCount = 0;
    }

    public double Observe(double scoringLapDistanceM, double speedKph, double lapStartEt)
    {
        var now = Environment.TickCount64;
        // A change of more than 0.001 s means a new lap, unless the value drops below 0.5 from
        // above 1.0. That glitch case keeps the old start time and goes on to the normal path.
        if (!double.IsNaN(_lapStartEt) && Math.Abs(lapStartEt - _lapStartEt) > 0.001)
        {
            // lapStartEt briefly reports 0 while scoring still runs — keep smoothed dist.
            if (lapStartEt < 0.5 && _lapStartEt > 1.0)
            {
                OverlayDebugLog.Event("dist", $"ignoreEtGlitch {_lapStartEt:F3}->0 (keep dist={_dist:F1})");
                lapStartEt = _lapStartEt;
            }
            else
            {
                OverlayDebugLog.Event("dist", $"lapStartEt {_lapStartEt:F3}->{lapStartEt:F3} reset dist={scoringLapDistanceM:F1} (was {_dist:F1})");
                // SC often keeps the last scoring metres a few frames into the new lap — taking
                // max(old high, scoring) breaks S/F detection (distance never resets below SF guard).
                if (scoringLapDistanceM > 200 && _dist > 200 && Math.Abs(scoringLapDistanceM - _dist) < 80)
                {
                    // Both readings past 200 m and within 80 m of each other mean the scoring
                    // value still belongs to the old lap. Distance becomes unknown until a fresh
                    // reading arrives.
                    _dist = -1;
                    _lastScoring = double.NaN;
                }
                else
                {
                    _dist = scoringLapDistanceM >= 0 ? scoringLapDistanceM : 0;
                    _lastScoring = scoringLapDistanceM >= 0 ? scoringLapDistanceM : double.NaN;
                }

                _lapStartEt = lapStartEt;
                _lastTickMs = now;
                _suppressBackCount = 0;
                return _dist;
            }
        }

        _lapStartEt = lapStartEt;

        // A reading counts as fresh only when it moves more than 0.05 m; an unchanged value falls
        // through to extrapolation.
        if (scoringLapDistanceM >= 0
            && (double.IsNaN(_lastScoring) || Math.Abs(scoringLapDistanceM - _lastScoring) > 0.05))
        {
            // Example: a last reading of 5200 m followed by 15 m is a wrap and is taken as is.
            if (!double.IsNaN(_lastScoring)
                && scoringLapDistanceM + 120 < _lastScoring
                && _lastScoring > 200)
            {
                OverlayDebugLog.Event("dist", $"wrap scoring {_lastScoring:F1}->{scoringLapDistanceM:F1} smoothWas={_dist:F1}");
                _dist = scoringLapDistanceM;
                _lastScoring = scoringLapDistanceM;
                _lastTickMs = now;
                return _dist;
            }

            if (_dist >= 0 && scoringLapDistanceM + 0.5 < _dist)
            {
                _suppressBackCount++;
                // Logs only the first suppression and every 25th after it, so a long run of
                // backward readings adds few log lines.
                if (_suppressBackCount == 1 || _suppressBackCount % 25 == 0)
                {
                    OverlayDebugLog.Event("dist", $"suppressBack n={_suppressBackCount} scoring={scoringLapDistanceM:F1} smooth={_dist:F1} spd={speedKph:F0}");
                }
            }
            else if (_dist < 0 || scoringLapDistanceM >= _dist - 0.5)
            {
                // When _dist is -1, Max simply takes the scoring value.
                _dist = Math.Max(_dist, scoringLapDistanceM);
            }

            _lastScoring = scoringLapDistanceM;
            _lastTickMs = now;
            return _dist;
        }

        if (_dist < 0 && scoringLapDistanceM >= 0)
        {
            _dist = scoringLapDistanceM;
            _lastScoring = scoringLapDistanceM;
            _lastTickMs = now;
            return _dist;
        }

        if (_dist >= 0 && _lastTickMs >= 0 && speedKph > 0.5)
        {
            // Example: 180 km/h is 50 m/s, so the 0.05 s clamp allows at most 2.5 m per tick. The
            // ceiling sits 17.5 m past the last reading, and never less than 8 m past it.
            var dtSec = Math.Clamp((now - _lastTickMs) / 1000.0, 0, 0.05);
            var deltaM = speedKph / 3.6 * dtSec;
            var ceiling = double.IsNaN(_lastScoring)
                ? _dist + deltaM
                : _lastScoring + Math.Max(8, speedKph / 3.6 * 0.35);
            _dist = Math.Min(_dist + deltaM, ceiling);
        }

        _lastTickMs = now;
        return _dist;
    }
}
