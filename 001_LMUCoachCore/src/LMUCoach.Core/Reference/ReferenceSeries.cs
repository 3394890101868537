/*
 * Holds one reference lap as parallel per-distance series (time, speed, brake, throttle) plus a
 * list of brake-onset distances, identified by track, car and version strings. The constructor
 * validates the inputs and builds a DistanceSeriesLookup over the same series, which
 * SampleAtDistance delegates to. DistanceToNextBrakeOnset searches the onset list and treats the
 * lap as closed, so a search past the last onset wraps into the next lap.
 */
namespace LMUCoach.Core.Reference;

/// Referencja dystansowa: SERIA CIĄGŁA indeksowana metrami od S/F
/// tworzącego przejazdu (nie 0..1). Immutable. Puste tablice hamowania →
/// brak znaczników (degradacja jawna, nie crash).
public sealed class ReferenceSeries
{
    public ReferenceSeries(
        string trackKey,
        string carKey,
        double lapTimeS,
        string referenceVersion,
        double stepM,
        IReadOnlyList<double> distM,
        IReadOnlyList<double> timeS,
        IReadOnlyList<double> speedKph,
        IReadOnlyList<double> brake,
        IReadOnlyList<double> throttle,
        IReadOnlyList<double> brakeOnsetsM)
    {
        // Track key, car key and version must be non-blank, and every list must be non-null. The
        // series must share a length of at least 2, the same rule DistanceSeriesLookup enforces.
        // brakeOnsetsM may be empty.
        ArgumentException.ThrowIfNullOrWhiteSpace(trackKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(carKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(referenceVersion);
        ArgumentNullException.ThrowIfNull(distM);
        ArgumentNullException.ThrowIfNull(timeS);
        ArgumentNullException.ThrowIfNull(speedKph);
        ArgumentNullException.ThrowIfNull(brake);
        ArgumentNullException.ThrowIfNull(throttle);
        ArgumentNullException.ThrowIfNull(brakeOnsetsM);

        var n = distM.Count;
        if (n < 2 || timeS.Count != n || speedKph.Count != n
            || brake.Count != n || throttle.Count != n)
            throw new ArgumentException("Reference series arrays must share length >= 2.");

        TrackKey = trackKey;
        CarKey = carKey;
        LapTimeS = lapTimeS;
        ReferenceVersion = referenceVersion;
        StepM = stepM;
        DistM = distM;
        TimeS = timeS;
        SpeedKph = speedKph;
        Brake = brake;
        Throttle = throttle;
        BrakeOnsetsM = brakeOnsetsM;

        Lookup = new DistanceSeriesLookup(distM, timeS, speedKph, brake, throttle);
    }

    public string TrackKey { get; }
    public string CarKey { get; }

    /// Czas referencyjnego przejazdu (reference=fastest).
    public double LapTimeS { get; }
    public string ReferenceVersion { get; }
    public double StepM { get; }

    public IReadOnlyList<double> DistM { get; }
    public IReadOnlyList<double> TimeS { get; }
    public IReadOnlyList<double> SpeedKph { get; }
    public IReadOnlyList<double> Brake { get; }
    public IReadOnlyList<double> Throttle { get; }
    public IReadOnlyList<double> BrakeOnsetsM { get; }

    /// <summary>
    /// Index 0 and ^1 always exist because the constructor requires at least two points. These two
    /// bounds also drive the wrap calculation in DistanceToNextBrakeOnset.
    /// </summary>
    public double DistMin => DistM[0];
    public double DistMax => DistM[^1];

    public DistanceSeriesLookup Lookup { get; }

    public ReferenceSampleAtDistance? SampleAtDistance(double distM)
        => Lookup.SampleAtDistance(distM);

    public double? DistanceToNextBrakeOnset(double currentDistM, double maxAheadM = 250d)
    {
        // With no onsets the method returns null, which is how a reference without braking data
        // shows no markers.
        var onsets = BrakeOnsetsM;
        if (onsets.Count == 0) return null;

        // Pierwszy onset > bieżącego dystansu. Referencja zamknięta w SF:
        // jeżeli brak dalej w lapie — liczymy przez wrap do końca + pierwszy
        // onset referencji (te same punkty, kolejna iteracja lapu).
        double? next = null;
        // Scans in list order and takes the first onset more than 0.5 m ahead, so an onset almost
        // at the current distance counts as already passed. This relies on the onsets being in
        // ascending order.
        for (var i = 0; i < onsets.Count; i++)
        {
            var o = onsets[i];
            if (o > currentDistM + 0.5)
            {
                next = o - currentDistM;
                break;
            }
        }

        if (next is null)
        {
            var lapEnd = DistMax;
            // The wrap distance is the rest of this lap plus the first onset's offset from the
            // series start. Example: DistMax 4000, current 3900, first onset 50 and DistMin 0 give
            // 100 + 50 = 150 m.
            var wrapRemain = lapEnd - currentDistM + (onsets[0] - DistMin);
            if (wrapRemain > 0.5) next = wrapRemain;
        }

        // An onset farther ahead than maxAheadM (250 m by default) is reported as none.
        if (next is null || next.Value > maxAheadM) return null;
        return next.Value;
    }
}

/// Kadr interpolowany na dystansie referencji.
public readonly record struct ReferenceSampleAtDistance(
    double TimeS, double SpeedKph, double Brake, double Throttle);
