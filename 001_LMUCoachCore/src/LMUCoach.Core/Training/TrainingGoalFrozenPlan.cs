using System.Collections.Generic;

namespace LMUCoach.Core.Training;

/// <summary>
/// Mirrors <c>training_goal_plans.frozen_json</c>. Built at plan-start and
/// never recomputed; later coaching and revision logic reads this snapshot.
/// </summary>
public sealed record TrainingGoalFrozenPlan(
    long PlanId,
    string? TrackKey,
    string? CarKey,
    TrainingGoalPlanIntent Intent,
    string Metric,
    string Sector,
    string CornerId,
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
    string Unit,
    string IntentBadge,
    string ScopeLabel,
    string MetricLabel,
    // Link-back to the rows that spawned this plan.
    long FocusObjectiveId = 0,
    string? PlanTrackCar = "",
    int PlanCompleted = 0,
    int PlanTotal = 0,
    IReadOnlyList<TrainingGoalTaskRow>? Tasks = null,
    IReadOnlyList<TrainingGoalFrozenObjective>? Objectives = null);
