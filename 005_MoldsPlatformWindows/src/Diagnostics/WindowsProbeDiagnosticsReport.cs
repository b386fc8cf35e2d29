using System.Collections.Generic;
using System.Security.Principal;

namespace Molds.Platform.Windows.Diagnostics;

/// <summary>
/// Redaction-safe report of a read-only diagnostic probe for Reserved Storage COM connectivity.
/// </summary>
public sealed record WindowsProbeDiagnosticsReport
{
    /// <summary>
    /// Gets the redaction-safe outcome label.
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    /// Gets whether the process was elevated.
    /// </summary>
    public bool IsElevated { get; init; }

    /// <summary>
    /// Gets whether the operating system is 64-bit.
    /// </summary>
    public bool Is64BitOperatingSystem { get; init; }

    /// <summary>
    /// Gets whether the current process is 64-bit.
    /// </summary>
    public bool Is64BitProcess { get; init; }

    /// <summary>
    /// Gets redacted per-phase probe diagnostics.
    /// </summary>
    public required IReadOnlyList<WindowsProbeDiagnostic> Probes { get; init; }

    /// <summary>
    /// Gets whether the public transaction itself changed settings.
    /// </summary>
    public bool WindowsConfigurationChangesMade { get; init; }
}
