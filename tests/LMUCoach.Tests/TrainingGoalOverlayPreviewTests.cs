/*
 * Checks the overlay prototype's name parsing and the preview samples that the overlay builds for
 * each status. Density and intent names are matched regardless of case, Polish and English words
 * map to the same intent, and blank or unknown names are rejected. Every status of both intents
 * yields a sample with a fixed target text, a bounded progress counter and, for consistency,
 * mismatch detail only when the status asks for it.
 */
using LMUCoach.Core.Training;

namespace LMUCoach.Tests;

public class TrainingGoalOverlayPreviewTests
{
    [Fact]
    public void Density_and_intent_names_are_accepted_in_polish_and_english()
    {
        // The mixed casing here is what shows that density names are matched case-insensitively.
        foreach (var name in new[] { "Balanced", "full", "COMPACT", "Minimal" })
            Assert.True(TrainingGoalOverlayPrototype.TryParseDensity(name, out _));
        // Null, whitespace-only and unknown names must fail instead of falling back to a default
        // density.
        foreach (var name in new[] { null, " ", "Huge" })
            Assert.False(TrainingGoalOverlayPrototype.TryParseDensity(name, out _));

        // The sector words, in both languages, parse to Consistency and not to an intent of their
        // own.
        foreach (var (name, intent) in new[] { ("Tempo", TrainingGoalPlanIntent.Pace), ("pace", TrainingGoalPlanIntent.Pace),
                     ("Regularność", TrainingGoalPlanIntent.Consistency), ("Consistency", TrainingGoalPlanIntent.Consistency),
                     ("Sector", TrainingGoalPlanIntent.Consistency), ("sektor", TrainingGoalPlanIntent.Consistency) })
        {
            Assert.True(TrainingGoalOverlayPrototype.TryParseIntent(name, out var parsed));
            Assert.Equal(intent, parsed);
        }
        Assert.False(TrainingGoalOverlayPrototype.TryParseIntent("Drift", out _));
        // The intent label is the upper-case Polish word, accents included.
        Assert.Equal("REGULARNOŚĆ", TrainingGoalOverlayPrototype.For(TrainingGoalPlanIntent.Consistency).IntentLabel);
    }

    [Fact]
    public void Preview_gives_each_status_of_each_intent_with_its_target_and_progress()
    {
        // Enum.GetValues walks every status, so a newly added status is covered without editing
        // the test.
        foreach (var status in Enum.GetValues<TrainingGoalOverlayStatus>())
        {
            var pace = TrainingGoalOverlaySamples.ForPreview(TrainingGoalPlanIntent.Pace, status);
            var consistency = TrainingGoalOverlaySamples.ForPreview(TrainingGoalPlanIntent.Consistency, status);
            Assert.Equal((status, status), (pace.Status, consistency.Status));
            // Pace shows a lower bound with "≥", while consistency shows a band joined by an en
            // dash.
            Assert.Equal(("≥ 156 km/h", "88.5–99.5 km/h"), (pace.FormatTarget(), consistency.FormatTarget()));
            Assert.Matches("^[0-3]/3$", pace.ProgressCounter());
            Assert.Matches("^[0-5]/5$", consistency.ProgressCounter());
            // Only the ContextMismatch sample carries mismatch detail. Every other status must
            // leave it null.
            Assert.Equal(status == TrainingGoalOverlayStatus.ContextMismatch, consistency.ContextMismatch is not null);
        }

        Assert.Equal("2/3", TrainingGoalOverlaySamples.ForPreview(TrainingGoalPlanIntent.Pace, TrainingGoalOverlayStatus.Hit).ProgressCounter());
        Assert.Equal("3/5", TrainingGoalOverlaySamples.ForPreview(TrainingGoalPlanIntent.Consistency, TrainingGoalOverlayStatus.Miss).ProgressCounter());
        // With no status given, the sample is a live attempt at 3/5 with no plan goal met yet.
        var live = TrainingGoalOverlaySamples.ForPreview(TrainingGoalPlanIntent.Consistency);
        Assert.Equal((TrainingGoalOverlayStatus.LiveAttempt, "3/5", "93 km/h", "Plan 0/3"),
            (live.Status, live.ProgressCounter(), live.FormatLive(), live.PlanProgressLabel()));
    }
}
