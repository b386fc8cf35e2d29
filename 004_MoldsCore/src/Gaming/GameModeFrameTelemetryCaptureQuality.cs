namespace Molds.Core.Gaming;

/// <summary>
/// Describes how far a finite frame sample can be trusted. AcceptedWithWarning still counts as
/// usable data; only the rejected qualities throw the capture away.
/// </summary>
public enum GameModeFrameTelemetryCaptureQuality
{
    /// <summary>Every bundled completeness and target-attribution guarantee held.</summary>
    AcceptedClean = 0,
    /// <summary>The sample completed, but at least one documented capture quality caveat applies.</summary>
    AcceptedWithWarning = 1,
    /// <summary>The sample is shorter than the requested finite measurement window.</summary>
    RejectedIncomplete = 2,
    /// <summary>The sample cannot be attributed to exactly one measured process and swap chain.</summary>
    RejectedMixedTarget = 3,
    /// <summary>The sample does not contain a true niqps value for every candidate process row.</summary>
    RejectedMissingTrueTiming = 4,
    /// <summary>The capture contains no usable finite minimal frame-dump rows.</summary>
    RejectedEmpty = 5,
    /// <summary>The sample failed one or more integrity checks named in its reasons.</summary>
    Rejected = 6
}
