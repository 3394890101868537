using LMUCoach.Core;

namespace LMUCoach.Core.Training;

/// <summary>
/// Derives Coach S1/S2/S3 from scoring current-lap clock (rF2 wiki: CurrentSector1,
/// cumulative current-lap seconds at S1, S2, and finish). No same-class mates needed.
/// S3 is filled only on lap finish when S1+S2 are valid and match lap time.
/// </summary>
public sealed class CoachSectorSplit
{
    private int _prevSector = -1;
    private double _lapStartEt = double.NaN;
    private double? _s1;
    private double? _s2;

    public double? Sector1Seconds => _s1;
    public double? Sector2Seconds => _s2;

    public void Reset()
    {
        _prevSector = -1;
        _lapStartEt = double.NaN;
        _s1 = _s2 = null;
    }

    /// <param name="sector">0/1/2 from HUD (matches scoring index).</param>
    public void Observe(int sector, double lapStartEt, double currentLapTimeSeconds)
    {
        _lapStartEt = lapStartEt;
        // Under 0.5 s the lap clock has just restarted, so only the sector is recorded and nothing
        // is latched from a near-zero time.
        if (currentLapTimeSeconds < 0.5)
        {
            _prevSector = sector;
            return;
        }

        // First observation has no previous sector to compare, so only what the current level
        // alone implies is derived.
        if (_prevSector < 0)
        {
            _prevSector = sector;
            TryLevel(sector, currentLapTimeSeconds);
            return;
        }

        // S1 ends on entering sector 2, including a jump from 0 straight to 2; it is latched once
        // per lap.
        if ((_prevSector == 1 && sector == 2 || _prevSector != 2 && sector == 2 && _s1 == null)
            && _s1 == null)
        {
            _s1 = currentLapTimeSeconds;
        }

        if ((_prevSector == 2 && sector == 0 || sector == 0 && _s1 != null && _s2 == null)
            && _s2 == null)
        {
            // S2 is the clock at sector 0 minus S1, e.g. 71.3 − 30.1 = 41.2 s; within 0.05 s of S1
            // it stays null.
            _s2 = _s1 != null && currentLapTimeSeconds > _s1.Value + 0.05
                ? currentLapTimeSeconds - _s1.Value
                : null;
        }

        _prevSector = sector;
    }

    /// <returns>S1, S2, S3 with S3 filled when split is consistent; otherwise null.</returns>
    public (TimeSpan? S1, TimeSpan? S2, TimeSpan? S3) TryResolve(double finishedLapSeconds)
    {
        if (_s1 == null || _s2 == null || finishedLapSeconds < 1d)
        {
            return (null, null, null);
        }

        // S3 is the remainder, e.g. 100.0 − 30.0 − 35.0 = 35.0 s.
        var s3 = finishedLapSeconds - _s1.Value - _s2.Value;
        // Any sector under 0.05 s points to a missed gate, so the whole split is dropped.
        if (_s1.Value < 0.05 || _s2.Value < 0.05 || s3 < 0.05)
        {
            return (null, null, null);
        }

        if (Math.Abs(_s1.Value + _s2.Value + s3 - finishedLapSeconds) > 0.5)
        {
            return (null, null, null);
        }

        return (
            TimeSpan.FromSeconds(_s1.Value),
            TimeSpan.FromSeconds(_s2.Value),
            TimeSpan.FromSeconds(s3));
    }

    private void TryLevel(int sector, double currentLapTimeSeconds)
    {
        if (sector == 2 && _s1 == null)
        {
            // S1 ended before the first observation; its time is unknown, so this lap gets no split.
            return;
        }

        if (sector == 0 && _s1 != null && _s2 == null)
        {
            _s2 = currentLapTimeSeconds > _s1.Value + 0.05
                ? currentLapTimeSeconds - _s1.Value
                : null;
        }
    }
}
