/*
 * Turns a frozen plan's metric into one number for a lap: sector time in seconds from the
 * classified lap, or the lowest speed inside the plan's corner distance window from raw samples.
 * Metric and sector names are trimmed and case-folded before matching. Each case the code cannot
 * measure returns null instead of a value: unknown metric or sector, non-positive sector time,
 * missing or inverted corner bounds, or no qualifying sample.
 */
using System;
using System.Collections.Generic;

namespace LMUCoach.Core.Training;

/// <summary>
/// Pulls the plan's metric value out of a classified lap + raw samples.
/// </summary>
public static class TrainingGoalMetricExtractor
{
    public static double? TryExtract(
        TrainingGoalFrozenPlan plan,
        ClassifiedLapResult lap,
        IReadOnlyList<LapTelemetrySample> samples)
    {
        string metric = plan.Metric.Trim().ToLowerInvariant();
        if (metric is "sector_time_s" or "sector_time")
            return SectorSeconds(lap, plan.Sector);
        if (metric is "v_min_kph" or "min_speed_kph")
            return MinSpeedInCorner(samples, plan.CornerStartDistM, plan.CornerEndDistM);
        return null;
    }

    private static double? SectorSeconds(ClassifiedLapResult lap, string sector)
    {
        string s = (sector ?? "").Trim().ToUpperInvariant();
        TimeSpan? t = s switch
        {
            "S1" => lap.Sector1,
            "S2" => lap.Sector2,
            "S3" => lap.Sector3,
            _ => null,
        };
        if (t is null || t.Value <= TimeSpan.Zero) return null;
        return t.Value.TotalSeconds;
    }

    private static double? MinSpeedInCorner(
        IReadOnlyList<LapTelemetrySample> samples,
        double? startM,
        double? endM)
    {
        if (samples == null || samples.Count == 0 || startM is null || endM is null) return null;
        if (endM.Value <= startM.Value) return null;
        double? min = null;
        foreach (var sample in samples)
        {
            float lapDist = sample.LapDistanceM;
            // Both bounds are inclusive, so with a 120–180 m window, samples at exactly 120 m and
            // at 180 m both count.
            if (lapDist < startM.Value || lapDist > endM.Value) continue;
            if (sample.SpeedKph <= 0f) continue;
            if (min == null || sample.SpeedKph < min.Value) min = sample.SpeedKph;
        }
        return min;
    }
}
