/*
 * Builds TrainingTickFrame values in order, 0.5 s of game time apart, and turns them into
 * LapStintTickInput for LapStintTracker tests. Garage and Lap append ticks and can be chained. Lap
 * number, last lap time and published splits carry over between calls, so a lap's early frames
 * still show the previous lap's values until each of its own gates is crossed.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

/// <summary>
/// Builds the telemetry ticks of a stint as the game publishes them: garage, pit exit, laps, pit entry.
/// Each sector time is published when its gate is crossed; the lap time and S3 at the start/finish line.
/// </summary>
internal sealed class SimulatedStint
{
    public const double TrackLength = 4000;
    public const double Step = 0.5;

    public List<TrainingTickFrame> Frames { get; } = new();
    private double _et = 10;
    private double _lapStartEt = 10;
    /// <summary>
    /// Before any lap is completed, the last lap time reads -1.
    /// </summary>
    private double _lastLap = -1;
    private int _lapNumber;
    /// <summary>
    /// Published splits last until overwritten. S3 is set only when a lap ends.
    /// </summary>
    private double? _s1, _s2, _s3;

    public SimulatedStint Garage(int ticks)
    {
        for (int i = 0; i < ticks; i++)
            Add(inPits: true, t: 0, dist: 0, lapSeconds: 1, valid: true, abs: 1, sector: 1);
        return this;
    }

    /// <summary>One lap; pitExitTicks leave the pit lane at its start, pitEntryAt enters it at that share of the lap.</summary>
    public SimulatedStint Lap(double seconds, bool valid = true, int pitExitTicks = 0, double pitEntryAt = 2,
        bool publishSectors = true, int abs = 1, int absFromHalf = 1)
    {
        // Splits take 30 % and 35 % of the lap, rounded to the millisecond: a 90 s lap gives 27
        // and 31.5 s, leaving 31.5 s for S3.
        double s1 = Math.Round(seconds * 0.3, 3), s2 = Math.Round(seconds * 0.35, 3);
        // A 90 s lap is 180 ticks.
        int ticks = (int)Math.Round(seconds / Step);
        _lapStartEt = _et;
        for (int i = 0; i < ticks; i++)
        {
            double t = i * Step, share = t / seconds;
            // Once the running time passes a gate, that split is published and stays for the rest
            // of the stint until the next lap overwrites it.
            if (publishSectors && t >= s1) _s1 = s1;
            if (publishSectors && t >= s1 + s2) _s2 = s2;
            // Sector 0 stands for the last sector.
            int sector = t < s1 ? 1 : t < s1 + s2 ? 2 : 0;
            // The default pitEntryAt of 2 exceeds any share, so the lap has no pit entry unless
            // one is asked for.
            bool inPits = i < pitExitTicks || share >= pitEntryAt;
            // An invalid lap reads valid in its first half. The ABS level switches to absFromHalf
            // at halfway.
            Add(inPits, t, share * TrackLength, seconds, valid || share < 0.5, share < 0.5 ? abs : absFromHalf, sector);
        }

        _lastLap = seconds;
        _lapNumber++;
        // With publishing off, S3 is cleared but S1 and S2 keep whatever earlier laps published.
        _s3 = publishSectors ? Math.Round(seconds - s1 - s2, 3) : null;
        return this;
    }

    /// <summary>
    /// Only the fields the tracker reads are copied. Splits become TimeSpan, and null stays null.
    /// </summary>
    public IEnumerable<LapStintTickInput> Inputs() => Frames.Select(f => new LapStintTickInput(
        f.InPits, f.PlayerInRealtime, f.LastLapTimeSeconds, f.CurrentLapTimeSeconds, f.LapNumber, f.LapStartEt,
        f.LapDistanceM, f.TrackLengthM, f.IsCurrentLapValid, f.AbsLevel, f.TcLevel, f.TcCut,
        Seconds(f.LastSector1Seconds), Seconds(f.LastSector2Seconds), Seconds(f.LastSector3Seconds), Sector: f.Sector));

    private static TimeSpan? Seconds(double? s) => s is null ? null : TimeSpan.FromSeconds(s.Value);

    private void Add(bool inPits, double t, double dist, double lapSeconds, bool valid, int abs, int sector)
    {
        Frames.Add(new TrainingTickFrame(
            InPits: inPits, PlayerInRealtime: true, PlayerVehicleAvailable: true,
            LastLapTimeSeconds: _lastLap, CurrentLapTimeSeconds: t, LapNumber: _lapNumber, LapStartEt: _lapStartEt,
            LapDistanceM: dist, TrackLengthM: TrackLength, IsCurrentLapValid: valid,
            AbsLevel: abs, TcLevel: 2, TcCut: 3, Throttle: 1, Brake: 0, Steering: 0,
            SpeedKph: TrackLength / lapSeconds * 3.6, DeltaBest: 0, PosX: dist, PosY: 0, PosZ: 0,
            LastSector1Seconds: _s1, LastSector2Seconds: _s2, LastSector3Seconds: _s3,
            Track: "Monza", Car: "BMW M4 GT3", Sector: sector));
        // ET moves one step per tick, in the garage as well, so lap start ET and the session clock
        // stay in step.
        _et += Step;
    }
}
