using Molds.Core.Gaming;

namespace Molds.Platform.Windows.Gaming;

/// <summary>Native CPU Set assignment failed before its setter was invoked.</summary>
internal sealed class CpuSetAssignmentNotAttemptedException(Exception cause)
    : InvalidOperationException($"CPU Set assignment was not attempted: {cause.Message}", cause);
