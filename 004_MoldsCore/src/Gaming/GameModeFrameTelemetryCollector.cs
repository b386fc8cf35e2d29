/*
 * Describes frame telemetry collection: a status record reports whether a collector of some kind
 * is usable, and a capture request identifies one running process and its executable to measure
 * for a bounded time. Each record's Validate throws on inconsistent input rather than returning a
 * result. A request may carry an optional bundle binding, which ValidateBinding checks on its own
 * and then requires to match the request's session, profile, process id, process start time and
 * preset exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Molds.Core.Gaming;

public sealed record GameModeFrameTelemetryCollectorStatus
{
    public required GameModeFrameTelemetryCollectorKind CollectorKind { get; init; }
    public required bool IsAvailable { get; init; }
    public string? ExecutablePath { get; init; }
    public string? Version { get; init; }
    public required string StatusMessage { get; init; }

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(StatusMessage);
        // Only an available collector must name an executable, and that path must be fully
        // qualified; an unavailable one may leave the path empty.
        if (IsAvailable)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
            if (!Path.IsPathFullyQualified(ExecutablePath))
            {
                throw new InvalidDataException("The frame telemetry collector path must be absolute when the collector is available.");
            }
        }
    }
}

public sealed record GameModeFrameTelemetryCaptureRequest
{
    public GameModeBundleCaptureBinding? BundleBinding { get; init; }
    public required Guid CaptureId { get; init; }
    public required Guid SessionId { get; init; }
    public required Guid ProfileId { get; init; }
    public required string PresetId { get; init; }
    public required string ExecutablePath { get; init; }
    public required string ExecutableSha256 { get; init; }
    public required int ProcessId { get; init; }
    public required DateTimeOffset ProcessStartTimeUtc { get; init; }
    public required DateTimeOffset RequestedAtUtc { get; init; }
    public required TimeSpan Duration { get; init; }
    public int MinimumFrameSamples { get; init; } = 120;

    public void Validate()
    {
        // The binding is checked first, so a mismatched binding is reported before missing
        // identifiers or malformed fields.
        ValidateBinding(BundleBinding, SessionId, ProfileId, ProcessId, ProcessStartTimeUtc, PresetId);
        if (CaptureId == Guid.Empty || SessionId == Guid.Empty || ProfileId == Guid.Empty)
        {
            throw new ArgumentException("Frame telemetry capture identifiers are required.");
        }
        ArgumentException.ThrowIfNullOrWhiteSpace(PresetId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(ExecutableSha256);
        if (!Path.IsPathFullyQualified(ExecutablePath))
        {
            throw new InvalidDataException("The frame telemetry executable path must be absolute.");
        }
        // A SHA-256 digest is 32 bytes, written as 64 hex characters; Uri.IsHexDigit accepts both
        // upper and lower case.
        if (ExecutableSha256.Length != 64 || ExecutableSha256.Any(static character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("The frame telemetry executable SHA-256 is invalid.");
        }
        if (ProcessId <= 0) throw new ArgumentOutOfRangeException(nameof(ProcessId));
        // Up to five seconds of clock skew is tolerated: a request at time T accepts a process
        // start time of T+4s but throws for T+6s.
        if (ProcessStartTimeUtc > RequestedAtUtc.AddSeconds(5))
        {
            throw new InvalidDataException("The frame telemetry process start time cannot be after the capture request.");
        }
        // Both bounds are inclusive, so exactly 5 seconds or exactly 10 minutes passes.
        if (Duration < TimeSpan.FromSeconds(5) || Duration > TimeSpan.FromMinutes(10))
        {
            throw new ArgumentOutOfRangeException(nameof(Duration), "Frame telemetry duration must be between 5 seconds and 10 minutes.");
        }
        if (MinimumFrameSamples < 30)
        {
            throw new ArgumentOutOfRangeException(nameof(MinimumFrameSamples), "At least 30 frame samples are required.");
        }
    }

    internal static void ValidateBinding(
        GameModeBundleCaptureBinding? binding,
        Guid sessionId,
        Guid profileId,
        int processId,
        DateTimeOffset startTime,
        string presetId)
    {
        // With no binding there is nothing to cross-check, and the request is validated on its own
        // fields alone.
        if (binding is null)
        {
            return;
        }
        binding.Validate();
        // DateTimeOffset equality compares the instant, so the same moment written with different
        // offsets still matches.
        if (binding.SessionId != sessionId ||
            binding.ProfileId != profileId ||
            binding.ProcessId != processId ||
            binding.ProcessStartTimeUtc != startTime ||
            binding.RequestedIntent.PresetId != presetId)
        {
            throw new InvalidDataException("Capture configuration binding differs from the exact capture identity.");
        }
    }
}
