namespace LMUCoach.Core.Reference;

/// Gładka ścieżka dystansu bieżącego lapu: między odczytami scoringu dystans
/// jest całkowany z prędkości, a każdy nowy odczyt scoringu koryguje estymację
/// (zamiast skakać o kilkadziesiąt metrów).
public sealed class LiveLapDistanceEstimator
{
    private double _estimated = double.NaN;
    private double _lastElapsedS = double.NaN;
    private double _lastScoredDist = double.NaN;

    /// Mała korekta ciągła; twardy snap tylko przy dużym błędzie (≥80 m) lub wrap/reset.
    public const double ScoringBlend = 0.28;
    public const double HardSnapErrorM = 80;

    public void Reset()
    {
        _estimated = double.NaN;
        _lastElapsedS = double.NaN;
        _lastScoredDist = double.NaN;
    }

    /// Zwraca wygładzony dystans; przy niepoprawnych danych wejściowych
    /// zwraca surowy dystans scoringu.
    public double Estimate(
        double scoredDistM,
        double elapsedS,
        double speedKph,
        double trackLengthM)
    {
        // Invalid input is returned unchanged and the stored state is left as it was.
        if (scoredDistM < 0 || double.IsNaN(scoredDistM) || double.IsInfinity(scoredDistM))
            return scoredDistM;
        if (elapsedS < 0 || double.IsNaN(elapsedS) || double.IsInfinity(elapsedS))
            return scoredDistM;

        // A real backwards jump or an S/F wrap makes the integrated estimate meaningless, so it
        // restarts from the scored value.
        if (!double.IsNaN(_lastScoredDist)
            && (LiveReferenceDelta.IsLargeBackwardsJump(
                _lastScoredDist, scoredDistM, trackLengthM)
                || IsStartFinishWrap(_lastScoredDist, scoredDistM, trackLengthM)))
        {
            return Reseed(scoredDistM, elapsedS);
        }

        if (double.IsNaN(_estimated) || double.IsNaN(_lastElapsedS))
            return Reseed(scoredDistM, elapsedS);

        var dtS = elapsedS - _lastElapsedS;
        // Time going backwards, or a gap over 2 s, is not integrated across. The estimate is
        // reseeded instead.
        if (dtS < 0 || dtS > 2.0)
            return Reseed(scoredDistM, elapsedS);

        if (dtS > 1e-6)
        {
            // Negative speed is clamped so integration never moves the estimate backwards.
            // Example: 180 kph is 50 m/s, so dt 0.1 s adds 5 m.
            var speedMs = Math.Max(0, speedKph) / 3.6;
            _estimated += speedMs * dtS;
        }

        _lastElapsedS = elapsedS;

        // Correction is applied only when scoring publishes a new position. Otherwise a repeated
        // stale value would pull the estimate back on every tick.
        var scoredChanged = double.IsNaN(_lastScoredDist)
            || Math.Abs(scoredDistM - _lastScoredDist) > 1e-3;
        _lastScoredDist = scoredDistM;

        if (scoredChanged)
        {
            // Delikatny blend na nowych pozycjach scoringu — twardy snap
            // tylko przy dużym błędzie (≥ HardSnapErrorM).
            var error = scoredDistM - _estimated;
            // Example: an error of 10 m moves the estimate 2.8 m toward scoring. An error of 80 m
            // or more replaces it outright.
            if (Math.Abs(error) >= HardSnapErrorM)
                _estimated = scoredDistM;
            else
                _estimated += error * ScoringBlend;
        }

        if (_estimated < 0) _estimated = 0;
        // The estimate is kept just below track length, and only when the length exceeds 100 m.
        if (trackLengthM > 100.0)
            _estimated = Math.Min(_estimated, trackLengthM - 0.05);

        return _estimated;
    }

    private double Reseed(double scoredDistM, double elapsedS)
    {
        _estimated = scoredDistM;
        _lastElapsedS = elapsedS;
        _lastScoredDist = scoredDistM;
        return _estimated;
    }

    private static bool IsStartFinishWrap(
        double prevScored, double scored, double trackLengthM)
    {
        // Same S/F rule that IsLargeBackwardsJump excludes, so such a drop still reseeds through
        // this path.
        return trackLengthM > 100.0
            && prevScored - scored > 200.0
            && prevScored >= 0.5 * trackLengthM
            && scored <= 0.25 * trackLengthM;
    }
}
