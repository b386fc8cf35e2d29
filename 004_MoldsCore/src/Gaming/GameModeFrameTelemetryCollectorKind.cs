namespace Molds.Core.Gaming;

public enum GameModeFrameTelemetryCollectorKind
{
    /// <summary>
    /// First-party PresentMon engine profile. Qualify a bundled pinned artifact before extraction.
    /// </summary>
    PresentMon
}
