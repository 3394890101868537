namespace LMUCoach.Core.Training;

/// <summary>Why <see cref="LmuSessionBoundaryDetector"/> closed a session.</summary>
public enum LmuSessionCloseReason
{
    GameGone,
    ComboChanged,
    EtReset
}
