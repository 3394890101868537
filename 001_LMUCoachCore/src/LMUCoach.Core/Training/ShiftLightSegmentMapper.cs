namespace LMUCoach.Core.Training;

/// <summary>
/// Converts a continuous rpm reading into "how many of N physical
/// segments should be lit right now". At 4000 RPM on a 9800 max a hard
/// threshold says the lights are off -- but the driver needs a continuous
/// build-up across the strip to know how close they are to the shift point.
///
/// The function is pure and lives under Core so it's directly unit-testable.
/// </summary>
public static class ShiftLightSegmentMapper
{
    /// <summary>
    /// Converts a continuous rpm reading into a lit-segment count over
    /// <c>greenCount + yellowCount + redCount</c> total segments.
    /// Defensive: negative counts are clamped to zero and a degenerate max
    /// yields zero, so the caller always gets a sensible count out.
    /// </summary>
    /// <param name="rpm">Current engine rpm; non-positive yields 0.</param>
    /// <param name="maxRpm">Shift point rpm (yields 0 when &lt;= 1).</param>
    /// <param name="greenCount">Configured green segment count (0..total).</param>
    /// <param name="yellowCount">Configured yellow segment count (0..total).</param>
    /// <param name="redCount">Configured red segment count (0..total).</param>
    /// <param name="softZoneRatio">Unused — kept for backward compatibility.</param>
    /// <param name="urgentZoneRatio">Unused — kept for backward compatibility.</param>
    public static int ComputeLitSegments(
        double rpm,
        double maxRpm,
        int greenCount,
        int yellowCount,
        int redCount,
        double softZoneRatio = 0.0,
        double urgentZoneRatio = 0.0)
    {
        if (maxRpm <= 1.0 || rpm <= 0.0)
        {
            return 0;
        }
        // Counts are clamped before summing so a negative count cannot cancel others: green 5 and
        // yellow -2 gives 5 segments, not 3.
        greenCount = System.Math.Max(0, greenCount);
        yellowCount = System.Math.Max(0, yellowCount);
        redCount = System.Math.Max(0, redCount);
        int total = greenCount + yellowCount + redCount;
        if (total == 0)
        {
            return 0;
        }
        // Worked example: 4000 rpm on 9800 max with 10 segments gives 0.408 * 10 = 4.08, so 4 lit.
        // Rpm above max is capped at the full strip.
        double fraction = System.Math.Clamp(rpm / maxRpm, 0.0, 1.0);
        // Halves round up rather than to even: a fraction of 0.45 over 10 segments lights 5, not
        // 4.
        int lit = (int)System.Math.Round(fraction * total, System.MidpointRounding.AwayFromZero);
        return System.Math.Clamp(lit, 0, total);
    }
}
