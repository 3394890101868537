/*
 * Reduces one lap's telemetry samples to a Report of timing, distance-progress, drivetrain and
 * assist statistics, then renders a Report as a single space-separated key=value line. Analyze
 * makes independent passes over the list: timestamp gaps, adjacent distance deltas, and a final
 * sweep for gear, RPM, fuel and assist values. FormatLine only reads a finished Report, so Analyze
 * has to run first. Metrics that could not be measured stay null and print as n/a. Neither method
 * keeps state between calls.
 */
using System.Globalization;
using System.Text;

namespace LMUCoach.Core.Training;

/// <summary>
/// Lightweight per-lap integrity metrics for offline debugging. These numbers let us tell apart a clean high-rate
/// stream from a stale-frame + rate-decimation artefact.
/// </summary>
public static class LapTelemetryQuality
{
    /// <summary>
    /// Nullable members stay null when the lap lacks the data to measure them, such as fewer than
    /// two samples, no positive time span or no forward motion.
    /// </summary>
    public readonly record struct Report(
        int SampleCount,
        double? AvgHz,
        double? MinGapMs,
        double? MaxGapMs,
        double? AvgGapMs,
        int GapsOver40Ms,
        int GapsOver100Ms,
        /// <summary>
        /// Longest consecutive chain of samples that share the same <see cref="LapTelemetrySample.LapDistanceM"/>
        /// (within 1e-6 m). A steady moving vehicle should not produce these unless the same upstream
        /// sample is repeated on the wire.
        /// </summary>
        int IdenticalDistRunsMax,
        /// <summary>Number of adjacent sample pairs whose <c>LapDistanceM</c> differs by less than 1e-6 m.</summary>
        int IdenticalDistSamplePairs,
        /// <summary>Largest forward <c>LapDistanceM</c> delta between adjacent samples (m). Null if no forward motion observed.</summary>
        double? MaxDistJumpM,
        /// <summary>Mean positive forward delta over moving pairs (m). Null if no forward motion observed.</summary>
        double? AvgPositiveDistJumpM,
        int GearMin,
        int GearMax,
        int DistinctGears,
        float RpmMin,
        float RpmMax,
        float FuelFirst,
        float FuelLast,
        int AbsActiveCount,
        int TcActiveCount,
        byte AbsLevelFirst,
        byte TcLevelFirst,
        byte TcCutFirst,
        int DistinctAbsLevels,
        int DistinctTcLevels,
        int DistinctTcCuts);

    /// <summary>
    /// Assumes samples are in recording order, because rate, gaps, runs and first/last values are
    /// all read from neighbouring list positions rather than sorted by time or distance.
    /// </summary>
    public static Report Analyze(IReadOnlyList<LapTelemetrySample> samples)
    {
        int n = samples.Count;
        // With no samples every count is zero and every optional metric null, and returning here
        // keeps the later samples[0] reads off an empty list.
        if (n == 0)
            return new Report(0, null, null, null, null, 0, 0, 0, 0, null, null,
                              0, 0, 0, 0f, 0f, 0f, 0f, 0, 0, 0, 0, 0, 0, 0, 0);

        double? avgHz = null;
        double? minGap = null;
        double? maxGap = null;
        double? avgGap = null;
        int over40 = 0;
        int over100 = 0;

        // Timing needs two samples; with one, rate and gap stats stay null and both gap counters
        // stay zero.
        if (n >= 2)
        {
            float spanS = samples[n - 1].LapTimeS - samples[0].LapTimeS;
            // Rate is intervals over elapsed time: 11 samples spanning 0.5 s give 10 / 0.5 = 20
            // Hz. A zero or negative span leaves AvgHz null instead of dividing by it.
            if (spanS > 1e-6)
                avgHz = (n - 1) / spanS;

            double gapSum = 0;
            int gapCount = 0;
            for (int i = 1; i < n; i++)
            {
                float gapS = samples[i].LapTimeS - samples[i - 1].LapTimeS;
                // A backwards timestamp is dropped entirely, so it affects neither min, max nor
                // the threshold counts, and the average divides only by the gaps kept.
                if (gapS < 0) continue;
                double gapMs = gapS * 1000.0;
                gapSum += gapMs;
                gapCount++;
                if (minGap is null || gapMs < minGap.Value) minGap = gapMs;
                if (maxGap is null || gapMs > maxGap.Value) maxGap = gapMs;
                // Thresholds are strict: a gap of exactly 40 ms is not counted, while a 120 ms gap
                // counts in both counters.
                if (gapMs > 40) over40++;
                if (gapMs > 100) over100++;
            }
            if (gapCount > 0) avgGap = gapSum / gapCount;
        }

        int distPairs = 0;
        // run counts samples in the current equal-distance chain, so it starts at one; three equal
        // distances in a row add two to distPairs and raise run to 3.
        int runMax = 1;
        int run = 1;
        double? maxDistJump = null;
        double distPosSum = 0;
        int distPosCount = 0;
        for (int i = 1; i < n; i++)
        {
            float a = samples[i - 1].LapDistanceM;
            float b = samples[i].LapDistanceM;
            if (Math.Abs(b - a) < 1e-6f)
            {
                distPairs++;
                run++;
                runMax = Math.Max(runMax, run);
            }
            else
            {
                // Any change in distance ends the chain; backward deltas, such as a wrap at the
                // start line, reset it but stay out of the jump statistics.
                run = 1;
                float d = b - a;
                if (d > 0)
                {
                    maxDistJump = maxDistJump is null ? d : Math.Max(maxDistJump.Value, d);
                    distPosSum += d;
                    distPosCount++;
                }
            }
        }

        // Seeding min and max from the first sample relies on the empty case having returned
        // earlier.
        int gearMin = samples[0].Gear;
        int gearMax = samples[0].Gear;
        var gearSet = new HashSet<int>();
        float rpmMin = samples[0].Rpm;
        float rpmMax = samples[0].Rpm;
        int absOn = 0;
        int tcOn = 0;
        var absLevels = new HashSet<byte>();
        var tcLevels = new HashSet<byte>();
        var tcCuts = new HashSet<byte>();
        foreach (var s in samples)
        {
            gearMin = Math.Min(gearMin, s.Gear);
            gearMax = Math.Max(gearMax, s.Gear);
            gearSet.Add(s.Gear);
            rpmMin = Math.Min(rpmMin, s.Rpm);
            rpmMax = Math.Max(rpmMax, s.Rpm);
            if (s.AbsActive) absOn++;
            if (s.TcActive) tcOn++;
            absLevels.Add(s.AbsLevel);
            tcLevels.Add(s.TcLevel);
            tcCuts.Add(s.TcCut);
        }

        // A single sample would leave runMax at its starting 1 with no pair compared, so the run
        // metric is forced to 0 below two samples.
        return new Report(
            SampleCount: n,
            AvgHz: avgHz,
            MinGapMs: minGap,
            MaxGapMs: maxGap,
            AvgGapMs: avgGap,
            GapsOver40Ms: over40,
            GapsOver100Ms: over100,
            IdenticalDistRunsMax: n >= 2 ? runMax : 0,
            IdenticalDistSamplePairs: distPairs,
            MaxDistJumpM: maxDistJump,
            AvgPositiveDistJumpM: distPosCount > 0 ? distPosSum / distPosCount : null,
            GearMin: gearMin,
            GearMax: gearMax,
            DistinctGears: gearSet.Count,
            RpmMin: rpmMin,
            RpmMax: rpmMax,
            FuelFirst: samples[0].Fuel,
            FuelLast: samples[n - 1].Fuel,
            AbsActiveCount: absOn,
            TcActiveCount: tcOn,
            AbsLevelFirst: samples[0].AbsLevel,
            TcLevelFirst: samples[0].TcLevel,
            TcCutFirst: samples[0].TcCut,
            DistinctAbsLevels: absLevels.Count,
            DistinctTcLevels: tcLevels.Count,
            DistinctTcCuts: tcCuts.Count);
    }

    /// <summary>Formats a compact single-line summary (stable key order) for terminal / file logs.</summary>
    public static string FormatLine(Guid trainingId, int lapNumber, in Report r)
    {
        // Invariant culture keeps '.' as the decimal separator and a fixed timestamp format on any
        // machine; the timestamp is when the line is built, not when the lap was driven.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(512);
        sb.Append(DateTimeOffset.UtcNow.ToString("O", inv));
        sb.Append(" training=").Append(trainingId.ToString("D"));
        sb.Append(" lap=").Append(lapNumber);
        sb.Append(" samples=").Append(r.SampleCount);
        sb.Append(" avgHz=").Append(Fmt(r.AvgHz, inv));
        sb.Append(" minGapMs=").Append(Fmt(r.MinGapMs, inv));
        sb.Append(" maxGapMs=").Append(Fmt(r.MaxGapMs, inv));
        sb.Append(" avgGapMs=").Append(Fmt(r.AvgGapMs, inv));
        sb.Append(" gaps>40ms=").Append(r.GapsOver40Ms);
        sb.Append(" gaps>100ms=").Append(r.GapsOver100Ms);
        sb.Append(" distIdenticalPairs=").Append(r.IdenticalDistSamplePairs);
        sb.Append(" distIdenticalRunMax=").Append(r.IdenticalDistRunsMax);
        sb.Append(" distMaxJumpM=").Append(Fmt(r.MaxDistJumpM, inv));
        sb.Append(" distAvgPosJumpM=").Append(Fmt(r.AvgPositiveDistJumpM, inv));
        sb.Append(" gear=[").Append(r.GearMin).Append("..").Append(r.GearMax).Append("] distinct=").Append(r.DistinctGears);
        sb.Append(" rpm=[").Append(r.RpmMin.ToString("F0", inv)).Append("..").Append(r.RpmMax.ToString("F0", inv)).Append(']');
        sb.Append(" fuel=").Append(r.FuelFirst.ToString("F3", inv)).Append("→").Append(r.FuelLast.ToString("F3", inv));
        sb.Append(" absOn=").Append(r.AbsActiveCount);
        sb.Append(" tcOn=").Append(r.TcActiveCount);
        sb.Append(" assists=").Append(r.AbsLevelFirst).Append('/').Append(r.TcLevelFirst).Append('/').Append(r.TcCutFirst);
        sb.Append(" assistsDistinct=").Append(r.DistinctAbsLevels).Append('/').Append(r.DistinctTcLevels).Append('/').Append(r.DistinctTcCuts);
        return sb.ToString();
    }

    /// <summary>
    /// Null prints as n/a, otherwise two decimals, so 19.987 becomes 19.99.
    /// </summary>
    private static string Fmt(double? v, CultureInfo inv) =>
        v is null ? "n/a" : v.Value.ToString("F2", inv);
}
