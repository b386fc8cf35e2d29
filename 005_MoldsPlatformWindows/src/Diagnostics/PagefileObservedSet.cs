/*
 * Generic immutable result of a pagefile enumeration, holding its status, rows, completeness flag,
 * start and completion timestamps, and provider reason.
 */
using System;
using System.Collections.Immutable;

namespace Molds.Platform.Windows.Diagnostics;

public sealed record PagefileObservedSet<T>(
    string ProbeStatus,
    ImmutableArray<T> Rows,
    bool EnumerationComplete,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    string ProviderReason);
