/*
 * Holds one captured observation of GPU Anti-Lag and Chill settings as an immutable record:
 * timing, the GPU identity read before and after, each setting wrapped in its own captured-field
 * value, and a context invalidation record. Four computed guarantee flags are fixed at false and
 * skipped by JSON serialization, so serialized captures carry only the observed data.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Molds.Core.Gpu;

/// <summary>Permissive, independently supplied ADLX coupled observation.</summary>
public sealed record AdlxCoupledStateCapture(
    int SchemaVersion,
    Guid CaptureId,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc,
    double ElapsedMilliseconds,
    AdlxCapturedField<AdlxCapturedGpu> IdentityBefore,
    AdlxCapturedField<AdlxCapturedGpu> IdentityAfter,
    AdlxCapturedField<byte> AntiLagSupported,
    AdlxCapturedField<byte> AntiLagEnabled,
    AdlxCapturedField<bool> LevelInterface,
    AdlxCapturedField<int> AntiLagLevel,
    AdlxCapturedField<byte> ChillSupported,
    AdlxCapturedField<byte> ChillEnabled,
    AdlxCapturedField<AdlxCapturedRange> ChillRange,
    AdlxCapturedField<int> ChillMinimum,
    AdlxCapturedField<int> ChillMaximum,
    AdlxCapturedInvalidation ContextInvalidation)
{
    /// <summary>
    /// These flags are get-only and ignored by JSON, so no serialized input can turn any of them
    /// true.
    /// </summary>
    [JsonIgnore] public bool AtomicSnapshot => false;   // Cannot be proven by independent reads.
    [JsonIgnore] public bool PersistentGpuBindingVerified => false; // Index is transient.
    [JsonIgnore] public bool RecoveryQualified => false;            // No transition record exists.
    [JsonIgnore] public bool MutationAuthorized => false;           // Capture is not a write.
}
