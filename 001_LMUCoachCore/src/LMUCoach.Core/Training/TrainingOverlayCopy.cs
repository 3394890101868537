/*
 * Picks the overlay's two text lines from a LapStintTracker's phase, stint and current flying lap
 * number.
 */
namespace LMUCoach.Core.Training;

public static class TrainingOverlayCopy
{
    public static (string Primary, string? Secondary) For(LapStintTracker tracker)
    {
        var stint = $"STINT {tracker.StintIndex}";
        // Garage splits on whether StintIndex is still 0 or below; Flying omits the number when
        // none is set.
        return tracker.Phase switch
        {
            TrainingLapPhase.Garage when tracker.StintIndex <= 0 => ("Trening aktywny", "Oczekiwanie na wyjazd"),
            TrainingLapPhase.Garage => ("Trening aktywny", "Oczekiwanie na kolejny wyjazd"),
            TrainingLapPhase.OutLap => (stint, "Okrążenie wyjazdowe"),
            TrainingLapPhase.InLap => (stint, "Okrążenie zjazdowe"),
            TrainingLapPhase.Flying => (stint, tracker.CurrentFlyingLapNumber is int n ? $"Okrążenie {n}" : "Okrążenie"),
            _ => ("Trening aktywny", null),
        };
    }
}
