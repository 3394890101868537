/*
 * Checks the statistics LapTelemetryQuality.Analyze computes over a five-sample lap and the
 * one-line text FormatLine builds from them. Also checks that LapTelemetryQualityLog appends that
 * line to a log under local application data.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

public class LapTelemetryQualityTests
{
    /// <summary>
    /// The samples are at 0, 20, 40, 200 and 220 ms, with distances 0, 5, 5, 5 and 12 m.
    /// </summary>
    private static readonly LapTelemetrySample[] Samples =
    [
        new(0.00f, 0f, 1, 0, 0, 100, 0, 0, 0, 0, Gear: 3, Rpm: 5000, Fuel: 50, AbsLevel: 2, TcLevel: 3, TcCut: 1),
        new(0.02f, 5f, 1, 0, 0, 100, 0, 0, 0, 0, Gear: 3, Rpm: 5200, Fuel: 49.9f, AbsLevel: 2, TcLevel: 3, TcCut: 1),
        new(0.04f, 5f, 1, 0, 0, 100, 0, 0, 0, 0, Gear: 4, Rpm: 4800, Fuel: 49.8f, AbsActive: true, AbsLevel: 2, TcLevel: 3, TcCut: 1),
        new(0.20f, 5f, 1, 0, 0, 100, 0, 0, 0, 0, Gear: 4, Rpm: 5100, Fuel: 49.7f, TcActive: true, AbsLevel: 2, TcLevel: 4, TcCut: 1),
        new(0.22f, 12f, 1, 0, 0, 100, 0, 0, 0, 0, Gear: 5, Rpm: 5300, Fuel: 49.6f, AbsLevel: 2, TcLevel: 4, TcCut: 1),
    ];

    [Fact]
    public void Analyze_counts_gaps_repeated_distances_and_assists()
    {
        var r = LapTelemetryQuality.Analyze(Samples);

        Assert.Equal(5, r.SampleCount);
        // 4 gaps over 0.22 s give the rate, and 220 / 4 = 55 ms is the average gap. The single 160
        // ms gap exceeds both 40 and 100 ms.
        Assert.Equal(4 / 0.22, r.AvgHz!.Value, 3);
        Assert.Equal(20, r.MinGapMs!.Value, 3);
        Assert.Equal(160, r.MaxGapMs!.Value, 3);
        Assert.Equal(55, r.AvgGapMs!.Value, 3);
        Assert.Equal((1, 1), (r.GapsOver40Ms, r.GapsOver100Ms));
        // The three samples at 5 m form the longest identical run and give two identical pairs.
        // The positive jumps of 5 and 7 m average 6 m.
        Assert.Equal((3, 2), (r.IdenticalDistRunsMax, r.IdenticalDistSamplePairs));
        Assert.Equal((7.0, 6.0), (r.MaxDistJumpM, r.AvgPositiveDistJumpM));
        Assert.Equal((3, 5, 3), (r.GearMin, r.GearMax, r.DistinctGears));
        Assert.Equal((4800f, 5300f, 50f, 49.6f), (r.RpmMin, r.RpmMax, r.FuelFirst, r.FuelLast));
        // ABS and TC are each active in one sample. TcLevel takes the values 3 and 4, so it has
        // two distinct levels.
        Assert.Equal((1, 1, 1, 2, 1), (r.AbsActiveCount, r.TcActiveCount, r.DistinctAbsLevels, r.DistinctTcLevels, r.DistinctTcCuts));

        // With no samples the rate and jump values are null and the counts are zero.
        var empty = LapTelemetryQuality.Analyze([]);
        Assert.Equal((0, null, null, 0), (empty.SampleCount, empty.AvgHz, empty.MaxDistJumpM, empty.IdenticalDistRunsMax));

        var id = Guid.NewGuid();
        var line = LapTelemetryQuality.FormatLine(id, 3, r);
        foreach (var part in new[] { $" training={id}", " lap=3", " samples=5", " maxGapMs=160.00", " gaps>40ms=1", " gaps>100ms=1",
                     " distIdenticalRunMax=3", " gear=[3..5] distinct=3", " rpm=[4800..5300]", " assists=2/3/1", " assistsDistinct=1/2/1" })
            Assert.Contains(part, line);
        // An empty result prints its rate as n/a.
        Assert.Contains(" avgHz=n/a", LapTelemetryQuality.FormatLine(id, 1, empty));
    }

    [Fact]
    public void Log_appends_the_lap_line_under_local_application_data()
    {
        var id = Guid.NewGuid();

        LapTelemetryQualityLog.Write(id, 7, Samples);

        var log = File.ReadAllLines(Path.Combine(TestEnvironment.LocalAppData, "LMUCoach", "logs", "lap-telemetry-quality.log"));
        // The GUID picks this run's single line out of lines appended by other runs.
        Assert.Contains($"training={id} lap=7 samples=5", Assert.Single(log, l => l.Contains(id.ToString())));
    }
}
