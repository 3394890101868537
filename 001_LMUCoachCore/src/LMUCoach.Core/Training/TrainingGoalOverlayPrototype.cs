/*
 * Turns free-text settings into an overlay density and a goal intent, and returns the fixed
 * overlay text for the chosen intent. TryParseIntent, or its alias TryParseScenario, picks an
 * intent, and For maps that intent to one of two static content records. The density parsers work
 * on their own and always report Full.
 */
namespace LMUCoach.Core.Training;

/// <summary>Prototype: treść pojedynczego wariantu intencji celu treningowego.</summary>
public sealed record TrainingGoalOverlayContent(
    string IntentLabel,
    string Scope,
    string ObjectiveShort,
    string ObjectiveLine,
    string TargetText,
    string SuccessText);

public static class TrainingGoalOverlayPrototype
{
    /// <summary>
    /// Whatever the input, density comes out as Full. The return value only tells whether the text
    /// matched one of four names, compared ignoring case. Null, empty or whitespace input returns
    /// false before any comparison is made.
    /// </summary>
    public static bool TryParseDensity(string? value, out TrainingGoalOverlayDensity density)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            density = TrainingGoalOverlayDensity.Full;
            return false;
        }

        if (string.Equals(value, "Balanced", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Full", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Compact", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Minimal", StringComparison.OrdinalIgnoreCase))
        {
            density = TrainingGoalOverlayDensity.Full;
            return true;
        }

        density = TrainingGoalOverlayDensity.Full;
        return false;
    }

    /// <summary>
    /// Gives the same result as TryParseDensity under another name.
    /// </summary>
    public static bool TryParseVariant(string? value, out TrainingGoalOverlayDensity density)
        => TryParseDensity(value, out density);


    /// <summary>
    /// Polish and English names are both accepted, ignoring case, and "Sector" and "Sektor" also
    /// select Consistency. Null or any other text matches none of the string.Equals checks, so the
    /// method sets Pace and returns false; a caller that ignores the result gets Pace.
    /// </summary>
    public static bool TryParseIntent(string? value, out TrainingGoalPlanIntent intent)
    {
        if (string.Equals(value, "Tempo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Pace", StringComparison.OrdinalIgnoreCase))
        {
            intent = TrainingGoalPlanIntent.Pace;
            return true;
        }

        if (string.Equals(value, "Regularność", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Consistency", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Sector", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Sektor", StringComparison.OrdinalIgnoreCase))
        {
            intent = TrainingGoalPlanIntent.Consistency;
            return true;
        }

        intent = TrainingGoalPlanIntent.Pace;
        return false;
    }

    public static bool TryParseScenario(string? value, out TrainingGoalPlanIntent intent)
        => TryParseIntent(value, out intent);

    /// <summary>
    /// Any intent other than Consistency gets the Pace text.
    /// </summary>
    public static TrainingGoalOverlayContent For(TrainingGoalPlanIntent intent)
        => intent == TrainingGoalPlanIntent.Consistency ? ConsistencyContent : PaceContent;

    /// <summary>
    /// Both content records are created once, and each access returns the same instance.
    /// </summary>
    public static TrainingGoalOverlayContent PaceContent { get; } = new(
        IntentLabel: "TEMPO",
        Scope: "T7",
        ObjectiveShort: "Więcej prędkości w środku",
        ObjectiveLine: "Utrzymaj więcej prędkości",
        TargetText: "≥ 130 km/h",
        SuccessText: "3 kolejne poprawne próby");

    public static TrainingGoalOverlayContent ConsistencyContent { get; } = new(
        IntentLabel: "REGULARNOŚĆ",
        Scope: "T5",
        ObjectiveShort: "Powtarzaj zakręt w tym samym tempie",
        ObjectiveLine: "Powtarzaj zakręt w tym samym tempie",
        TargetText: "90–96 km/h",
        SuccessText: "4 z 5 prób w zakresie");
}
