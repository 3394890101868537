namespace LMUCoach.Core.Training;

/// <summary>Per-lap sample buffer. Single-thread task only — no internal locking.</summary>
public sealed class LapTelemetryBuffer
{
    /// <summary>
    /// Preallocated for 4096 samples; a longer lap still fits, at the cost of regrowth.
    /// </summary>
    private readonly List<LapTelemetrySample> _samples = new(capacity: 4096);

    public int Count => _samples.Count;

    public IReadOnlyList<LapTelemetrySample> Samples => _samples;

    public void Add(in LapTelemetrySample sample)
    {
        _samples.Add(sample);
    }

    public void Clear()
    {
        _samples.Clear();
    }

    /// <summary>Returns a copy of the buffered samples in order and empties the buffer.</summary>
    public List<LapTelemetrySample> TakeAll()
    {
        // The copy belongs to the caller; the buffer keeps its storage for the next lap.
        var copy = new List<LapTelemetrySample>(_samples);
        _samples.Clear();
        return copy;
    }
}
