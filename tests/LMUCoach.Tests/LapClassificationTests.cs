/*
 * Runs a simulated stint through LapStintTracker: garage, an out lap from the pit exit, a 90 s
 * lap, a lap that enters the pits at 90 %, then garage again. Checks the kind of each completed
 * lap and the order of the distinct overlay texts from TrainingOverlayCopy.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

public class LapClassificationTests
{
    [Fact]
    public void Stint_is_classified_as_out_flying_in_with_overlay_text_per_phase()
    {
        var stint = new SimulatedStint().Garage(5)
            .Lap(100, pitExitTicks: 6).Lap(90).Lap(110, pitEntryAt: 0.9).Garage(10);
        var tracker = new LapStintTracker();
        var laps = new List<ClassifiedLapResult>();
        var texts = new List<string>();
        foreach (var input in stint.Inputs())
        {
            if (tracker.Process(input).Completed is { } lap) laps.Add(lap);
            var (primary, secondary) = TrainingOverlayCopy.For(tracker);
            var text = $"{primary} / {secondary}";
            // Only changes are kept, so each phase's text appears once in the expected list.
            if (texts.Count == 0 || texts[^1] != text) texts.Add(text);
        }

        Assert.Equal(new[] { TrainingLapKind.Out, TrainingLapKind.Flying, TrainingLapKind.In }, laps.Select(l => l.Kind));
        // Only flying laps get a flying-lap number. The third lap shows as lap 2 until pit entry
        // turns it into an in-lap.
        Assert.Equal(new int?[] { null, 1, null }, laps.Select(l => l.FlyingLapNumber));
        Assert.Equal(TimeSpan.FromSeconds(90), laps[1].LapTime);
        Assert.All(laps, l => Assert.Equal(1, l.StintIndex));
        Assert.Equal(new[]
        {
            "Trening aktywny / Oczekiwanie na wyjazd",
            "STINT 1 / Okrążenie wyjazdowe",
            "STINT 1 / Okrążenie 1",
            "STINT 1 / Okrążenie 2",
            "STINT 1 / Okrążenie zjazdowe",
            "Trening aktywny / Oczekiwanie na kolejny wyjazd",
        }, texts);
    }
}
