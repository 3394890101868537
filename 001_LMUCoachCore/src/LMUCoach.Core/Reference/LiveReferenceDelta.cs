namespace LMUCoach.Core.Reference;

/// Live delta do referencji: interpolacja per-tick, dopasowanie po
/// dystansie scoringu.
public static class LiveReferenceDelta
{
    /// Minimalny spadek dystansu scoringu (m) w jednym kroku, traktowany jako
    /// realny skok wstecz (zapas przed false-positive).
    public const double LargeBackwardsJumpM = 200.0;

    /// Delta czasu względem referencji na bieżącym dystansie. Null:
    /// brak referencji / brak próbki / niepoprawny dystans lub czas.
    public static double? Compute(
        TimeSpan currentLapTime,
        double lapDistanceM,
        ReferenceSeries? reference)
    {
        if (reference is null) return null;
        if (lapDistanceM < 0 || double.IsNaN(lapDistanceM) || double.IsInfinity(lapDistanceM))
            return null;

        // Distances outside the reference clamp to its ends, so near S/F the delta compares
        // against the first or last sample.
        var sample = reference.SampleAtDistance(lapDistanceM);
        if (sample is null) return null;

        var elapsed = currentLapTime.TotalSeconds;
        if (elapsed < 0 || double.IsNaN(elapsed) || double.IsInfinity(elapsed))
            return null;

        // A positive result means slower than the reference. Example: 42.3 s elapsed against a
        // reference 41.8 s gives +0.5.
        return elapsed - sample.Value.TimeS;
    }

    /// Czy przejście z previousDistM do currentDistM to realny skok wstecz,
    /// a nie normalny reset dystansu na S/F (previousDistM w drugiej połowie
    /// toru, currentDistM w pierwszej ćwiartce)?
    /// Ujemne dystanse — zawsze false.
    public static bool IsLargeBackwardsJump(
        double previousDistM,
        double currentDistM,
        double trackLengthM)
    {
        if (previousDistM < 0 || currentDistM < 0) return false;
        // Drops smaller than 200 m are never treated as a jump.
        if (previousDistM - currentDistM < LargeBackwardsJumpM) return false;

        // Legalny reset scoringu na S/F — spodziewany "skok wstecz".
        if (trackLengthM > 100.0
            && previousDistM >= 0.5 * trackLengthM
            && currentDistM <= 0.25 * trackLengthM)
            return false;

        return true;
    }
}
