using System;
using System.Collections.Generic;
using System.IO;

namespace LMUCoach.Core.Training;

/// <summary>
/// Small, dependency-free file logger used by the live overlay. Continuously
/// rewind / replay controllers call <see cref="Maybe"/> and
/// <see cref="Heartbeat"/> many times per second (rewind recovery edge stress:
/// every iteration writes "lane-gate-rewind-continue"), and a naïve synchronous
/// <see cref="File.AppendAllText"/> per attempt blocks the HUD tick while the
/// file is write-locked by the log viewer. Three layers in one module:
///
///   * <see cref="Event"/> — unconditional, mutex-serialized callers (rare
///     state transitions worth recording).
///   * <see cref="Maybe"/> — dedup: identical message within the same tag
///     suppresses. Use for high-velocity diagnostics.
///   * <see cref="Heartbeat"/> — emits at most one line per (tag, time
///     window). Use for sparse keepalive diagnostics where we still want
///     a trace that the loop is progressing.
///
/// All three take the process-wide lock and append lines to
/// `coach-diag.log`. Log IO exceptions are swallowed — the HUD
/// tick death is the thing we're trying to diagnose, and we can't let a
/// log bug compound it.
///
/// Every line goes to `coach-diag.log`; lines starting with `delta `,
/// `delta-hist `, `dist `, `ref `, `telem `, `sector `, `sector-ui `, `pb `,
/// `atc `, `goal ` or `goal-live ` are also mirrored to `overlay-delta.log`
/// so they can be filtered without grepping the full diagnostics session.
/// </summary>
public static class OverlayDebugLog
{
    /// <summary>
    /// One lock guards the dictionaries, the cached paths and file appends, so lines from different
    /// threads never interleave.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Only the last key per tag is kept, so only consecutive repeats are dropped: keys A, B, A for
    /// one tag write three lines.
    /// </summary>
    private static readonly Dictionary<string, string> LastDedupKeyByTag = new();
    private static readonly Dictionary<string, DateTimeOffset> LastHeartbeatByTag = new();
    /// <summary>
    /// Both paths are resolved lazily on first use, under Gate, so each session-start banner is
    /// written at most once per process.
    /// </summary>
    private static string? _diagPath;
    private static string? _deltaPath;

    /// <summary>
    /// Unconditional log line — every call writes. Serialized on the same
    /// lock as <see cref="Maybe"/> / <see cref="Heartbeat"/> so a boot
    /// sequence doesn't interleave mid-line bytes.
    /// </summary>
    public static void Event(string tag, string message) => WriteRaw(tag + " " + message);

    /// <summary>
    /// Emits at most once per unique <paramref name="key"/> within
    /// <paramref name="tag"/>. Subsequent calls with the same (tag, key)
    /// pair are suppressed until a different key arrives. Useful for
    /// "controller decision changed" logs that would otherwise fire at
    /// 10 Hz during a re-arming plateau.
    /// </summary>
    public static void Maybe(string key, string tag, string message)
    {
        // The lookup and the update share the lock, so two threads with the same key cannot both
        // write.
        lock (Gate)
        {
            if (LastDedupKeyByTag.TryGetValue(tag, out var prev) && prev == key)
            {
                return;
            }
            // The key is stored before writing, and write failures are swallowed, so a failed line
            // is still counted as emitted.
            LastDedupKeyByTag[tag] = key;
            WriteLocked(tag + " " + message);
        }
    }

    /// <summary>
    /// Emits a keepalive at most once per <paramref name="interval"/> per
    /// <paramref name="tag"/>. Ensures the trace makes it into the log
    /// even during a long-running controller loop, without flooding every
    /// tick. If the same tag calls more than once inside the window
    /// nothing is written.
    /// </summary>
    public static void Heartbeat(TimeSpan interval, string tag, string message)
    {
        // The time is read before the lock is taken. Under contention a caller can hold an older
        // time than the stored one; the negative difference is below any positive interval, so
        // that call is dropped.
        var now = DateTimeOffset.UtcNow;
        lock (Gate)
        {
            if (LastHeartbeatByTag.TryGetValue(tag, out var prev) && now - prev < interval)
            {
                return;
            }
            // The time is stored only when a line is written, so the window runs from the last
            // written line, not from the last call.
            LastHeartbeatByTag[tag] = now;
            WriteLocked(tag + " " + message);
        }
    }

    private static void WriteRaw(string body)
    {
        lock (Gate)
        {
            WriteLocked(body);
        }
    }

    private static void WriteLocked(string body)
    {
        // This try also covers creating the directory. If the diag append throws, the mirror
        // append is skipped for that line.
        try
        {
            // The stamp is local time with offset in round-trip format, while heartbeat windows
            // use UTC.
            var line = $"{DateTimeOffset.Now:O} {body}{System.Environment.NewLine}";
            File.AppendAllText(EnsureDiagPath(), line);
            // The body starts with the tag, so the tag and its trailing space decide mirroring.
            // Matching is ordinal and case-sensitive: "delta x" is mirrored, "deltax" and "Delta
            // x" are not.
            if (body.StartsWith("delta ", System.StringComparison.Ordinal)
                || body.StartsWith("delta-hist ", System.StringComparison.Ordinal)
                || body.StartsWith("dist ", System.StringComparison.Ordinal)
                || body.StartsWith("ref ", System.StringComparison.Ordinal)
                || body.StartsWith("telem ", System.StringComparison.Ordinal)
                || body.StartsWith("sector ", System.StringComparison.Ordinal)
                || body.StartsWith("sector-ui ", System.StringComparison.Ordinal)
                || body.StartsWith("pb ", System.StringComparison.Ordinal)
                || body.StartsWith("atc ", System.StringComparison.Ordinal)
                || body.StartsWith("goal ", System.StringComparison.Ordinal)
                || body.StartsWith("goal-live ", System.StringComparison.Ordinal))
            {
                // The same line string is used in both files, so timestamps match across them.
                File.AppendAllText(EnsureDeltaPath(), line);
            }
        }
        catch { }
    }

    private static string LogsDir()
    {
        var dir = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "LMUCoach", "logs");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string EnsureDiagPath()
    {
        if (_diagPath is not null)
        {
            return _diagPath;
        }
        // The path is cached before the banner is attempted, so a failed banner is never retried
        // but later lines still target the file.
        _diagPath = Path.Combine(LogsDir(), "coach-diag.log");
        try
        {
            File.AppendAllText(_diagPath,
                $"{DateTimeOffset.Now:O} === coach-diag session start (delta+pb+training) ==={System.Environment.NewLine}");
        }
        catch { }
        return _diagPath;
    }

    private static string EnsureDeltaPath()
    {
        if (_deltaPath is not null)
        {
            return _deltaPath;
        }
        // The path is only resolved on the first mirrored line, so this file is not written to
        // until such a line arrives.
        _deltaPath = Path.Combine(LogsDir(), "overlay-delta.log");
        try
        {
            File.AppendAllText(_deltaPath,
                $"{DateTimeOffset.Now:O} === overlay-delta session start ==={System.Environment.NewLine}");
        }
        catch { }
        return _deltaPath;
    }
}
