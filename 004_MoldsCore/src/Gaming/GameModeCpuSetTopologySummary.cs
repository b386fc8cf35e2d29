/*
 * Summarizes a machine's CPU Set efficiency classes and decides whether work can be steered toward
 * the highest-class (performance) logical processors. CanPreferPerformanceCores combines a private
 * consistency check with heterogeneity, a single processor group, no existing hard affinity and no
 * unavailable reason. Validate first runs basic range checks that throw specific exceptions, then
 * applies the same consistency check, so a summary that passes Validate has a coherent class range
 * and population.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Molds.Core.Gaming;

public sealed record GameModeCpuSetTopologySummary
{
    public required int LogicalProcessorCount { get; init; }
    public required int EfficiencyClassCount { get; init; }
    public byte? LowestEfficiencyClass { get; init; }
    public byte? HighestEfficiencyClass { get; init; }
    public required int PerformanceClassLogicalProcessorCount { get; init; }
    public required bool SingleProcessorGroup { get; init; }
    public required bool ExistingHardAffinityRestriction { get; init; }
    public string? UnavailableReason { get; init; }

    public bool IsHeterogeneous => EfficiencyClassCount > 1;

    public bool CanPreferPerformanceCores =>
        HasCoherentClassSummary &&
        IsHeterogeneous &&
        SingleProcessorGroup &&
        !ExistingHardAffinityRestriction &&
        PerformanceClassLogicalProcessorCount > 0 &&
        string.IsNullOrWhiteSpace(UnavailableReason);

    /// <summary>
    /// Each counted class must fit inside the lowest-to-highest range and hold at least one
    /// processor, which caps the performance population: with 8 logical processors, 2 classes and
    /// range 0..1, at most 8 - 2 + 1 = 7 can be in the top class. With one class, lowest must equal
    /// highest and every processor counts as performance class.
    /// </summary>
    private bool HasCoherentClassSummary =>
        LogicalProcessorCount > 0 &&
        EfficiencyClassCount > 0 &&
        EfficiencyClassCount <= LogicalProcessorCount &&
        LowestEfficiencyClass is { } lowest &&
        HighestEfficiencyClass is { } highest &&
        lowest <= highest &&
        EfficiencyClassCount <= highest - lowest + 1 &&
        (EfficiencyClassCount != 1 || lowest == highest) &&
        PerformanceClassLogicalProcessorCount > 0 &&
        PerformanceClassLogicalProcessorCount <= LogicalProcessorCount - EfficiencyClassCount + 1 &&
        (EfficiencyClassCount != 1 || PerformanceClassLogicalProcessorCount == LogicalProcessorCount);

    public void Validate()
    {
        if (LogicalProcessorCount <= 0) throw new ArgumentOutOfRangeException(nameof(LogicalProcessorCount));
        if (EfficiencyClassCount <= 0 || EfficiencyClassCount > LogicalProcessorCount)
            throw new ArgumentOutOfRangeException(nameof(EfficiencyClassCount));
        if (PerformanceClassLogicalProcessorCount <= 0 || PerformanceClassLogicalProcessorCount > LogicalProcessorCount)
            throw new ArgumentOutOfRangeException(nameof(PerformanceClassLogicalProcessorCount));
        if (LowestEfficiencyClass is null ||
            HighestEfficiencyClass is null ||
            LowestEfficiencyClass > HighestEfficiencyClass)
        {
            throw new InvalidDataException("The CPU Set efficiency-class range is invalid.");
        }
        if (EfficiencyClassCount == 1 && LowestEfficiencyClass != HighestEfficiencyClass)
        {
            throw new InvalidDataException("A homogeneous CPU Set topology must expose one efficiency class.");
        }
        // The checks above give specific exceptions, and this one catches the remaining
        // combinations, such as more classes than the range spans or more performance processors
        // than the other classes leave room for.
        if (!HasCoherentClassSummary)
        {
            throw new InvalidDataException("The CPU Set class range and population counts are inconsistent.");
        }
        if (!string.IsNullOrWhiteSpace(UnavailableReason) && CanPreferPerformanceCores)
        {
            throw new InvalidDataException("An available performance-core CPU Set topology cannot also declare an unavailable reason.");
        }
    }
}
