namespace Molds.Core.Gpu;

/// <summary>
/// Requested behavior tier before Core selects adaptive Desktop/Laptop variants. SmartLaptop
/// may produce a warning while MaximumLaptop is a BlockingReason until the user changes tier
/// or device class. Neither value implies RTD3/ExternalPowerOnly/timer-resolution ownership.
/// </summary>
public enum NvidiaProfileRequestedTier
{
    /// <summary>
    /// The tier is chosen before Desktop or Laptop variant selection.
    /// </summary>
    Smart,
    Maximum
}
