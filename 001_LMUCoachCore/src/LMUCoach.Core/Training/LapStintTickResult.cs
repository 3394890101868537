namespace LMUCoach.Core.Training;

/// <summary>Outcome of one lap-stint tick through the driving-trainer lap chain.</summary>
/// <param name="Completed">The lap completed on this tick, or null when none was completed.</param>
/// <param name="AcceptSampleIntoCurrentLap">Whether the tick's position sample joins the open lap.</param>
public readonly record struct LapStintTickResult(ClassifiedLapResult? Completed, bool AcceptSampleIntoCurrentLap);
