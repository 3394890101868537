/*
 * Returns time, speed, brake and throttle at any lap distance. It interpolates linearly between
 * the two neighbouring points of a distance-indexed series, and distances outside the covered
 * range are clamped to the nearest end.
 */
namespace LMUCoach.Core.Reference;

/// Ciągły odczyt serii dystansowej z interpolacją liniową.
/// Odczyt per-tick na żywo, allocation-free.
public sealed class DistanceSeriesLookup
{
    private readonly double[] _dist;
    private readonly double[] _time;
    private readonly double[] _speed;
    private readonly double[] _brake;
    private readonly double[] _throttle;

    public DistanceSeriesLookup(
        IReadOnlyList<double> distM,
        IReadOnlyList<double> timeS,
        IReadOnlyList<double> speedKph,
        IReadOnlyList<double> brake,
        IReadOnlyList<double> throttle)
    {
        // The five lists must have equal length and at least 2 points. They are copied into arrays
        // once, so each SampleAtDistance call only indexes arrays and allocates nothing on the
        // heap.
        var n = distM.Count;
        if (n < 2 || timeS.Count != n || speedKph.Count != n
            || brake.Count != n || throttle.Count != n)
            throw new ArgumentException("Series arrays must share length >= 2.");

        _dist = new double[n];
        _time = new double[n];
        _speed = new double[n];
        _brake = new double[n];
        _throttle = new double[n];
        for (var i = 0; i < n; i++)
        {
            _dist[i] = distM[i];
            _time[i] = timeS[i];
            _speed[i] = speedKph[i];
            _brake[i] = brake[i];
            _throttle[i] = throttle[i];
        }
    }

    /// Czas/prędkość/pedały na DOKŁADNYM dystansie (z linearną interpolacją).
    /// Dystans poza zakresem: clamp na najbliższy koniec (referencja zamknięta).
    public ReferenceSampleAtDistance? SampleAtDistance(double distance)
    {
        var n = _dist.Length;
        if (n == 0) return null;

        if (distance <= _dist[0])
            return new ReferenceSampleAtDistance(_time[0], _speed[0], _brake[0], _throttle[0]);

        var last = n - 1;
        if (distance >= _dist[last])
            return new ReferenceSampleAtDistance(_time[last], _speed[last], _brake[last], _throttle[last]);

        // Binary search: _dist[lo] <= distance < _dist[hi]
        int lo = 0, hi = last;
        // Binary search over distances, which must be in ascending order. The loop keeps _dist[lo]
        // <= distance < _dist[hi] and stops when the two indices are adjacent. Example: for
        // distances 0, 10, 20, 30 and a distance of 15, it ends with lo 1 and hi 2.
        while (hi - lo > 1)
        {
            var mid = (lo + hi) >> 1;
            if (_dist[mid] <= distance)
                lo = mid;
            else
                hi = mid;
        }

        var distA = _dist[lo];
        var distB = _dist[hi];
        // If two points are closer than 1e-9 m, computing t would divide by nearly zero, so the
        // later point is returned unchanged.
        if (distB - distA < 1e-9)
            return new ReferenceSampleAtDistance(_time[hi], _speed[hi], _brake[hi], _throttle[hi]);

        // t is the fraction of the way from lo to hi. At 15 m between points at 10 m and 20 m, t
        // is 0.5, so each returned value is the midpoint of its two neighbours.
        var t = (distance - distA) / (distB - distA);
        return new ReferenceSampleAtDistance(
            _time[lo] + t * (_time[hi] - _time[lo]),
            _speed[lo] + t * (_speed[hi] - _speed[lo]),
            _brake[lo] + t * (_brake[hi] - _brake[lo]),
            _throttle[lo] + t * (_throttle[hi] - _throttle[lo]));
    }
}
