/*
 * Defines fixed numeric codes for the game phase and the session type.
 */
namespace LMUCoach.Telemetry;

public enum LmuGamePhase : byte
{
    BeforeSession = 0,
    Reconnaissance = 1,
    GridWalkThrough = 2,
    FormationLap = 3,
    StartingLights = 4,
    GreenFlag = 5,
    FullCourseYellow = 6,
    SessionStopped = 7,
    SessionOver = 8,
    Paused = 9
}

/// <summary>
/// None (-1) and Unknown (99) lie outside the contiguous 0 to 4 session codes.
/// </summary>
public enum LmuSessionType : int
{
    None = -1,
    TestDay = 0,
    Practice = 1,
    Qualifying = 2,
    Warmup = 3,
    Race = 4,
    Unknown = 99
}
