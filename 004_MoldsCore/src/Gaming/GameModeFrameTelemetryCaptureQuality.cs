namespace Molds.Core.Gaming;

public enum GameModeFrameTelemetryCaptureQuality
{
    /// <summary>
    /// AcceptedWithWarning still counts as usable data; only Rejected throws the capture away.
    /// </summary>
    Accepted,
    AcceptedWithWarning,
    Rejected
}
