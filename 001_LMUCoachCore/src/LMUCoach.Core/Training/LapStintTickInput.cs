using System;

namespace LMUCoach.Core.Training;

/// <summary>
/// Per-tick input for the lap-stint chain; the trailing fields have defaults, so callers may omit
/// them, and zero there means not captured.
/// </summary>
public readonly record struct LapStintTickInput(
    bool InPits,
    bool PlayerInRealtime,
    double LastLapTimeSeconds,
    double CurrentLapTimeSeconds,
    int LapNumber,
    double LapStartEt,
    double LapDistanceM,
    double TrackLengthM,
    bool IsCurrentLapValid,
    int AbsLevel,
    int TcLevel,
    int TcCut,
    TimeSpan? LastSector1,
    TimeSpan? LastSector2,
    TimeSpan? LastSector3,
    // 0 means "no slip captured".
    int TcSlip = 0,
    // 0 / 0.0 = "not captured".
    double FuelCapacity = 0,
    double RearBrakeBias = 0,
    // Track-split sector: 1, 2 or 3 (default 1 for the no-split fallback).
    int Sector = 1);
