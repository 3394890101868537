/*
 * Turns the per-tick sector index and current-lap clock into S1, S2 and S3 times and their deltas
 * against reference sectors. Observe drives it all. On each sector change it latches S1 or S2 from
 * the lap clock. When lapStartEt changes it derives S3 from the finished lap time, fills
 * still-missing sectors from the fallback values and starts a hold. While the hold runs no level
 * latches are taken, so the completed lap stays readable; the first tick at or after the hold's
 * end clears every latch and restarts sector tracking.
 */
using System.Globalization;
using LMUCoach.Core;

namespace LMUCoach.Core.Training;

/// <summary>
/// Coach delta — LMU shared-memory S1/S2/S3 only.
/// rF2 FixTiming zeros other sectors when one fires, so we latch the first non-zero at each gate.
/// </summary>
public sealed class DeltaSectorLatch
{
    /// <summary>
    /// Deltas are actual minus reference seconds, so a negative value is faster. Each delta stays
    /// null when no reference was passed, even if the matching time is latched.
    /// </summary>
    private double? _latchedS1;
    private double? _latchedS2;
    private double? _latchedS3;
    /// <summary>
    /// Raw sector times; these, not the deltas, decide whether a sector still needs latching.
    /// </summary>
    private double? _timeS1;
    private double? _timeS2;
    private double? _timeS3;
    private bool _s1IsBest;
    private bool _s2IsBest;
    private bool _s3IsBest;
    /// <summary>
    /// -1 means no sector seen yet, so the next observed sector always counts as a change.
    /// </summary>
    private int _prevSector = -1;
    /// <summary>
    /// NaN until the first tick, so the first call is never taken as a lap completion.
    /// </summary>
    private double _lapStartEt = double.NaN;

    /// <summary>How long the completed lap's S1–S3 stay frozen after the hold begins.</summary>
    public static readonly TimeSpan HoldAfterLapComplete = TimeSpan.FromSeconds(6);

    private DateTimeOffset? _holdUntilUtc;
    private bool _holdingCompletedLap;

    public double? Sector1Delta => _latchedS1;
    public double? Sector2Delta => _latchedS2;
    public double? Sector3Delta => _latchedS3;

    public double? Sector1Time => _timeS1;
    public double? Sector2Time => _timeS2;
    public double? Sector3Time => _timeS3;

    public bool Sector1IsBest => _s1IsBest;
    public bool Sector2IsBest => _s2IsBest;
    public bool Sector3IsBest => _s3IsBest;

    /// <summary>True while the completed lap's sectors are being held.</summary>
    public bool IsHoldingCompletedLap => _holdingCompletedLap;

    public void Reset()
    {
        _prevSector = -1;
        ClearLatches();
        _lapStartEt = double.NaN;
        _holdUntilUtc = null;
        _holdingCompletedLap = false;
    }

    /// <summary>
    /// Per-tick entry. Latches S1/S2 at the sector changes; when a lap completes (new
    /// <paramref name="lapStartEt"/>) latches S3 from the finished lap time, fills what is still
    /// missing from the game's published sectors and holds the completed lap's values.
    /// </summary>
    /// <param name="sector">0/1/2 from HUD (matches scoring index).</param>
    public void Observe(int sector, double lapStartEt, double currentLapTimeSeconds, double? finishedLapSeconds,
        double? fallbackS1, double? fallbackS2, double? fallbackS3,
        double? refS1, double? refS2, double? refS3, DateTimeOffset now)
    {
        // Expiry runs first, so the tick that ends a hold can latch again in the same call.
        ExpireHoldIfNeeded(now);

        // A changed lapStartEt marks a completed lap. S3 is derived before the fallbacks run, so a
        // clock-based S3 takes priority over the published one.
        if (!double.IsNaN(_lapStartEt) && lapStartEt != _lapStartEt)
        {
            LatchS3FromFinished(finishedLapSeconds, refS3);
            ApplyFallbacksIfNeeded(fallbackS1, fallbackS2, fallbackS3, refS1, refS2, refS3);
            BeginHold(now);
        }

        // Only a sector change latches, so repeated ticks in the same sector never re-read the
        // clock.
        if (!_holdingCompletedLap && sector != _prevSector)
        {
            TryLatchFromSectorLevel(sector, currentLapTimeSeconds, refS1, refS2);
        }

        _prevSector = sector;
        _lapStartEt = lapStartEt;
    }

    /// <summary>
    /// Flip-time hold — freeze sectors for a short window only.
    /// </summary>
    private void BeginHold(DateTimeOffset now)
    {
        _holdUntilUtc = now + HoldAfterLapComplete;
        _holdingCompletedLap = true;
    }

    private void TryLatchFromSectorLevel(int sector, double currentLapTimeSeconds, double? refS1, double? refS2)
    {
        // The code treats entering sector 2 as the end of S1, so the lap clock at that tick is the
        // S1 time. The 0.2 s floor skips ticks just after the clock restarts.
        if (sector == 2 && _timeS1 == null && currentLapTimeSeconds > 0.2)
        {
            LatchS1(currentLapTimeSeconds, refS1);
            OverlayDebugLog.Event("sector", $"S1 latch (level) act={Fmt(currentLapTimeSeconds)} ref={Fmt(refS1)}");
        }

        // Entering sector 0 ends S2. For example, with S1 latched at 32.40 and the change seen at
        // 71.90, S2 is 39.50.
        if (sector == 0 && _timeS1 != null && _timeS2 == null)
        {
            var split = SplitS2FromClock(currentLapTimeSeconds);
            if (split != null)
            {
                LatchS2(split, refS2);
                OverlayDebugLog.Event("sector", $"S2 latch (level) act={Fmt(split)} ref={Fmt(refS2)}");
            }
        }
    }

    private void ApplyFallbacksIfNeeded(double? fb1, double? fb2, double? fb3, double? ref1, double? ref2, double? ref3)
    {
        // Fallbacks fill only sectors that are still null, and only with values above 0.05 s, so
        // zeroed game sectors are skipped.
        if (_timeS1 == null && fb1 is > 0.05)
        {
            LatchS1(fb1, ref1);
        }

        if (_timeS2 == null && fb2 is > 0.05)
        {
            LatchS2(fb2, ref2);
        }

        if (_timeS3 == null && fb3 is > 0.05)
        {
            LatchS3(fb3, ref3);
        }
    }

    private void LatchS3FromFinished(double? finishedLapSeconds, double? reference)
    {
        // Needs S1, S2 and a finished time, for example 105.30 - 32.40 - 39.50 = 33.40 s. A result
        // under 0.05 s leaves S3 to the fallback.
        if (_timeS3 != null || _timeS1 == null || _timeS2 == null || finishedLapSeconds == null)
        {
            return;
        }

        var s3 = finishedLapSeconds.Value - _timeS1.Value - _timeS2.Value;
        if (s3 < 0.05)
        {
            return;
        }

        LatchS3(s3, reference);
    }

    private double? SplitS2FromClock(double currentLapTimeSeconds)
    {
        if (_timeS1 == null)
        {
            return null;
        }

        // The clock must be more than 0.05 s past S1; otherwise no split is returned and S2 stays
        // unlatched.
        return currentLapTimeSeconds > _timeS1.Value + 0.05
            ? currentLapTimeSeconds - _timeS1.Value
            : null;
    }

    private void ExpireHoldIfNeeded(DateTimeOffset now)
    {
        if (_holdUntilUtc == null || now < _holdUntilUtc.Value)
        {
            return;
        }

        OverlayDebugLog.Event("sector", "hold EXPIRE clear latches");
        ClearLatches();
        _holdUntilUtc = null;
        _holdingCompletedLap = false;
        // Forgetting the sector makes whatever sector the next tick reports count as a fresh
        // change.
        _prevSector = -1;
    }

    private void ClearLatches()
    {
        _latchedS1 = _latchedS2 = _latchedS3 = null;
        _timeS1 = _timeS2 = _timeS3 = null;
        _s1IsBest = _s2IsBest = _s3IsBest = false;
    }

    /// <summary>
    /// LatchS2 and LatchS3 follow the same rules. A null actual latches nothing, and a null
    /// reference stores only the time.
    /// </summary>
    private void LatchS1(double? actual, double? reference)
    {
        if (actual == null)
        {
            return;
        }

        _timeS1 = actual.Value;
        if (reference == null)
        {
            return;
        }

        _latchedS1 = actual.Value - reference.Value;
        // Best means beating the reference by more than 0.0005 s. For example, 30.120 against
        // 30.500 gives a delta of -0.380 and best true, while an equal time is not best.
        _s1IsBest = actual.Value + 0.0005 < reference.Value;
    }

    private void LatchS2(double? actual, double? reference)
    {
        if (actual == null)
        {
            return;
        }

        _timeS2 = actual.Value;
        if (reference == null)
        {
            return;
        }

        _latchedS2 = actual.Value - reference.Value;
        _s2IsBest = actual.Value + 0.0005 < reference.Value;
    }

    private void LatchS3(double? actual, double? reference)
    {
        if (actual == null)
        {
            return;
        }

        _timeS3 = actual.Value;
        if (reference == null)
        {
            return;
        }

        _latchedS3 = actual.Value - reference.Value;
        _s3IsBest = actual.Value + 0.0005 < reference.Value;
    }

    /// <summary>
    /// Three decimals in invariant culture keep the log text the same under any locale.
    /// </summary>
    private static string Fmt(double? v) => v == null
        ? "null"
        : v.Value.ToString("0.000", CultureInfo.InvariantCulture);
}
