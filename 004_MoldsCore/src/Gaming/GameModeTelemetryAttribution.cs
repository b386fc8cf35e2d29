/*
 * Holds the data for a Game Mode compatibility check: evidence about the selected process, its
 * parent and its direct children, and the request that starts a check run. Both records are
 * immutable, and neither runs its rules on construction, so callers must call Validate themselves.
 * Each Validate method stops at the first broken rule. It throws InvalidDataException for most
 * rules and ArgumentException for blank required strings. Request validation also calls Validate
 * on the executable identity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Molds.Core.Gaming;

public sealed record GameModeProcessTopologyEvidence
{
    public required int ExactProcessId { get; init; }
    public required string ExactExecutablePath { get; init; }
    public required DateTimeOffset ExactProcessStartTimeUtc { get; init; }
    public int? ParentProcessId { get; init; }
    public string? ParentExecutablePath { get; init; }
    public string? ParentExecutableName { get; init; }
    /// <summary>
    /// Defaults to an empty list, which passes Validate, but a null list supplied through init
    /// fails it.
    /// </summary>
    public IReadOnlyList<int> DirectChildProcessIds { get; init; } = Array.Empty<int>();
    /// <summary>
    /// Each path is checked on its own. Unlike the IDs, duplicate paths are allowed.
    /// </summary>
    public IReadOnlyList<string> DirectChildExecutablePaths { get; init; } = Array.Empty<string>();
    public required bool ExactSelectedProcessProducedFrames { get; init; }
    /// <summary>
    /// True only when the exact selected process lacks frame rows but a tightly
    /// matching related process has them. This is an attribution warning, not a
    /// boost classification of either process.
    /// </summary>
    public required bool RenderingTransferSuspected { get; init; }
    public required string TopologySummary { get; init; }

    public void Validate()
    {
        // A default DateTimeOffset, which is MinValue, counts as an unset start time.
        if (ExactProcessId <= 0 || ExactProcessStartTimeUtc == default)
        {
            throw new InvalidDataException("The compatibility topology requires a positive exact-process ID and a valid process start time.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(ExactExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(TopologySummary);
        // An absolute path such as C:\Games\x.exe passes, while a relative one such as Games\x.exe
        // or the drive-relative C:x.exe fails.
        if (!Path.IsPathFullyQualified(ExactExecutablePath))
        {
            throw new InvalidDataException("The compatibility topology exact executable path must be absolute.");
        }

        // The pattern is false for null, so a missing parent is allowed. Only a present ID of zero
        // or below fails.
        if (ParentProcessId is <= 0)
        {
            throw new InvalidDataException("The compatibility topology parent-process ID is invalid.");
        }

        // A null or whitespace parent path skips the absolute-path check.
        if (!string.IsNullOrWhiteSpace(ParentExecutablePath) && !Path.IsPathFullyQualified(ParentExecutablePath))
        {
            throw new InvalidDataException("The compatibility topology parent path must be absolute when present.");
        }

        // Duplicates are caught by comparing counts: for [4, 4, 7], Distinct gives 2 against a
        // count of 3, so the list is rejected.
        if (DirectChildProcessIds is null ||
            DirectChildProcessIds.Any(static id => id <= 0) ||
            DirectChildProcessIds.Distinct().Count() != DirectChildProcessIds.Count)
        {
            throw new InvalidDataException("The compatibility topology child-process IDs are invalid.");
        }

        if (DirectChildExecutablePaths is null ||
            DirectChildExecutablePaths.Any(static path =>
                string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)))
        {
            throw new InvalidDataException("The compatibility topology child executable paths are invalid.");
        }

        // The two flags exclude each other, but both may be false.
        if (RenderingTransferSuspected && ExactSelectedProcessProducedFrames)
        {
            throw new InvalidDataException("A process cannot both produce frame rows and be classified as a suspected rendering transfer.");
        }
    }
}

public sealed record GameModeCompatibilityCheckRequest
{
    /// <summary>
    /// Validate accepts only schema version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required Guid CheckId { get; init; }
    public required Guid ProfileId { get; init; }
    public required GameExecutableIdentitySnapshot ExecutableIdentity { get; init; }
    public required DateTimeOffset RequestedAtUtc { get; init; }
    /// <summary>
    /// The two-minute default falls inside the 10-second to 10-minute range that Validate enforces.
    /// </summary>
    public TimeSpan ProcessWaitTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan TelemetryDuration { get; init; } = TimeSpan.FromSeconds(GameModeCompatibilityConstants.DefaultDurationSeconds);
    public int MinimumFrameSamples { get; init; } = GameModeCompatibilityConstants.DefaultMinimumFrameSamples;

    public void Validate()
    {
        if (SchemaVersion != 1)
        {
            throw new InvalidDataException("Unsupported Game Mode compatibility-check request schema version.");
        }

        if (CheckId == Guid.Empty || ProfileId == Guid.Empty || RequestedAtUtc == default)
        {
            throw new InvalidDataException("The Game Mode compatibility-check identifiers and request timestamp are required.");
        }

        ArgumentNullException.ThrowIfNull(ExecutableIdentity);
        ExecutableIdentity.Validate();
        // The bounds are inclusive, so exactly 10 seconds or exactly 10 minutes passes.
        if (ProcessWaitTimeout < TimeSpan.FromSeconds(10) || ProcessWaitTimeout > TimeSpan.FromMinutes(10))
        {
            throw new InvalidDataException("The compatibility process wait timeout must be between 10 seconds and 10 minutes.");
        }

        // The check is also inclusive: 5 and 30 seconds both pass, and 4.9 seconds fails.
        if (TelemetryDuration < TimeSpan.FromSeconds(5) || TelemetryDuration > TimeSpan.FromSeconds(30))
        {
            throw new InvalidDataException("The compatibility telemetry duration must be between 5 and 30 seconds.");
        }

        // Only a lower bound is enforced here. Any count from 30 up passes.
        if (MinimumFrameSamples < 30)
        {
            throw new InvalidDataException("The compatibility check requires at least 30 frame samples.");
        }
    }
}
