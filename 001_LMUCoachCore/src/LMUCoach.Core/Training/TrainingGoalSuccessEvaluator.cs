/*
 * Decides whether a measured value meets a goal. The objective overload and the frozen-plan
 * overload both unpack their fields into one loose-argument check, so comparator handling is
 * identical for both. The comparator string is trimmed and lowercased, and an unrecognized
 * comparator counts as failure.
 */
using System;

namespace LMUCoach.Core.Training;

public static class TrainingGoalSuccessEvaluator
{
    /// <summary>
    /// Tests a value against a single objective's bands. Mirrors the frozen-plan
    /// version below.
    /// </summary>
    public static bool IsSuccessful(double value, TrainingGoalFrozenObjective obj)
    {
        return IsSuccessful(
            value,
            obj.SuccessComparator,
            obj.TargetLow,
            obj.TargetHigh,
            obj.SuccessThreshold,
            obj.Target,
            obj.Tolerance);
    }
    public static bool IsSuccessful(double value, TrainingGoalFrozenPlan plan)
    {
        return IsSuccessful(
            value,
            plan.SuccessComparator,
            plan.TargetLow,
            plan.TargetHigh,
            plan.SuccessThreshold,
            plan.Target,
            plan.Tolerance);
    }

    /// <summary>
    /// Loose-argument entry point shared by the frozen-plan path and the
    /// objective path, so both use the same comparator semantics.
    /// </summary>
    public static bool IsSuccessful(
        double value,
        string successComparator,
        double? targetLow,
        double? targetHigh,
        double? successThreshold,
        double? target,
        double? tolerance)
    {
        // A missing band side is left open: with low 80 and high null, 95 passes and 79 fails.
        // Threshold comparators fail when no threshold is set, and target comparators fail without
        // a target. A null tolerance means an exact limit, so target 100 with tolerance 2 passes
        // 98 under gte_target_minus_tol.
        return successComparator.Trim().ToLowerInvariant() switch
        {
            "in_band" => value >= (targetLow ?? double.NegativeInfinity)
                         && value <= (targetHigh ?? double.PositiveInfinity),
            "gte_success_threshold" => successThreshold is not null && value >= successThreshold.Value,
            "lte_success_threshold" => successThreshold is not null && value <= successThreshold.Value,
            "gte_target_minus_tol" => target is not null
                                     && value >= target.Value - (tolerance ?? 0.0),
            "lte_target_plus_tol" => target is not null
                                    && value <= target.Value + (tolerance ?? 0.0),
            _ => false,
        };
    }
}
