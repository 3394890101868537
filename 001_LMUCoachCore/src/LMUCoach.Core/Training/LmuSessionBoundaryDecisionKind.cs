namespace LMUCoach.Core.Training;

/// <summary>Decision of <see cref="LmuSessionBoundaryDetector"/> for one frame.</summary>
public enum LmuSessionBoundaryDecisionKind
{
    None,
    Ignored,
    Opened,
    Closed,
    ClosedAndOpened
}
