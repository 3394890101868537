namespace LMUCoach.Core.Training;

/// <summary>
/// Read-only goal-objective DTO: the metric, scope, success rule, targets and
/// display labels of one objective of a frozen training goal.
/// </summary>
public sealed record TrainingGoalFrozenObjective(
    long ObjectiveId,
    int SortOrder,
    TrainingGoalPlanIntent Intent,
    string Metric,
    string? Sector,
    string? CornerId,
    double? CornerStartDistM,
    double? CornerEndDistM,
    string SuccessComparator,
    string WindowMode,
    int WindowSize,
    int SuccessRequired,
    int MinimumAttempts,
    double? Target,
    double? TargetLow,
    double? TargetHigh,
    double? Tolerance,
    double? SuccessThreshold,
    string? Unit,
    string IntentBadge,
    string ScopeLabel,
    string MetricLabel,
    string TargetShort,
    bool ServerAchieved = false);
