namespace Molds.Application.Gpu;

/// <summary>Status of reading the power settings of one selected executable.</summary>
public enum NvidiaSelectedGamePowerReadStatus
{
    /// <summary>No explicit executable selection was provided.</summary>
    SelectionRequired,
    /// <summary>The selected executable's power settings were observed.</summary>
    Observed,
    /// <summary>The selected executable's power settings could not be observed.</summary>
    Unavailable
}
